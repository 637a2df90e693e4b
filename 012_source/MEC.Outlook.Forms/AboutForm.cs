/*
 * Shows the add-in's title, assembly version, server and language in a DialogForm with a single OK
 * button that closes it; the version is read from the assembly at construction, while server and
 * language stay blank until Settings is assigned.
 */
using System.Windows.Forms;
using MEC.Outlook.Core;
using MEC.Outlook.Forms.Properties;

namespace MEC.Outlook.Forms
{
    /// <summary>
    ///   The add-in's name, version, server and language.
    /// </summary>
    public class AboutForm : DialogForm
    {
        private readonly Label lblServer;
        private readonly Label lblLanguage;

        public AboutForm()
        {
            this.Text = Resources.Addin_Title;
            this.AddRow(null, new Label { Text = Resources.Addin_Title });
            this.AddRow("Version", new Label { Name = "lblVersion", Text = typeof(AboutForm).Assembly.GetName().Version.ToString() });
            this.lblServer = this.AddRow("Server", new Label { Name = "lblServer" });
            this.lblLanguage = this.AddRow("Language", new Label { Name = "lblLanguage" });
            this.AddButtons(false).Click += (sender, e) => this.Close();
        }

        public AddInSettings Settings
        {
            set
            {
                // Shows the custom location only when UseCustomMElocation is set, otherwise the
                // default location, so a stored but unused custom value never appears here.
                this.lblServer.Text = value.UseCustomMElocation ? value.CustomMElocation : value.DefaultMElocation;
                this.lblLanguage.Text = value.Language;
            }
        }
    }
}
