/*
 * Message carrying a language name, routed by Messenger to listeners of this type.
 */
namespace ZalriNia.Installer.Bootstrapper.Messages
{
    public class LanguageChangedMessage
    {
        public string Language { get; set; }
    }
}
