/*
 * Settable progress state for a running apply: a percentage, a status message and the current file
 * name.
 */
namespace ZalriNia.Installer.Bootstrapper
{
    public interface IApplyProgress
    {
        int Progress { get; set; }
        string Message { get; set; }
        string Filename { get; set; }

    }
}
