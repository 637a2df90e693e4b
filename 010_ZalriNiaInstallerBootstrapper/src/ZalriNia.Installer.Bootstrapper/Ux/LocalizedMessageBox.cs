using System.Windows.Forms;
using ZalriNia.Utilities.WPF.Localization;

namespace ZalriNia.Installer.Bootstrapper.Ux
{
    public class LocalizedMessageBox
    {
        /// <summary>
        /// Text comes from the translation first, then defaultValue, then the id in asterisks so
        /// missing text stays visible.
        /// </summary>
        public static DialogResult ShowWarning(string id, string defaultValue = null, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            ILocalizationDictionary dictionary = LocalizationCore.GetCurrentDictionary();
            //find translation by message id
            string str = dictionary.Translate("MessageBoxes", id);

            //if there is no translation found but there is a default value passed, use it
            if (string.IsNullOrEmpty(str))
                str = defaultValue;

            //if still no translation, prepare someone to report this to locolization department
            if (string.IsNullOrEmpty(str))
                str = "**" + id + "**";

            // The icon is always Exclamation; the result is the button the user clicked.
            return MessageBox.Show(str, "LANDETRO ZalriNia", buttons, MessageBoxIcon.Exclamation);
        }
    }
}
