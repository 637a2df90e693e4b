/*
 * Edits an AddInSettings object in place: assigning Settings copies its values into the controls,
 * and OK writes the controls back into that same object and sets AcceptChanges. Cancel closes the
 * form through its DialogResult without writing anything, so the caller's object keeps its old
 * values. The title comes from the culture passed in, not from Resources.Culture.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using MEC.Outlook.Core;
using MEC.Outlook.Forms.Properties;

namespace MEC.Outlook.Forms
{
    /// <summary>
    ///   The add-in's settings: server location, authentication, language.
    /// </summary>
    public class SettingsForm : DialogForm
    {
        private readonly Label lblDefaultLocation;
        private readonly CheckBox chkUseCustomLocation;
        private readonly TextBox txtCustomLocation;
        private readonly CheckBox chkWindowsAuth;
        private readonly CheckBox chkIgnoreSSLErrors;
        private readonly CheckBox chkSaveCredentials;
        private readonly ComboBox cboLanguage;
        private AddInSettings settings;

        public SettingsForm(CultureInfo culture)
        {
            this.Text = Resources.ResourceManager.GetString("Addin_Title", culture);
            this.lblDefaultLocation = this.AddRow("Default server", new Label { Name = "lblDefaultLocation" });
            this.chkUseCustomLocation = this.AddRow(null, new CheckBox { Name = "chkUseCustomLocation", Text = "Use this server:" });
            this.txtCustomLocation = this.AddRow("Server", new TextBox { Name = "txtCustomLocation" });
            this.chkWindowsAuth = this.AddRow(null, new CheckBox { Name = "chkWindowsAuth", Text = "Sign in with my Windows account" });
            this.chkIgnoreSSLErrors = this.AddRow(null, new CheckBox { Name = "chkIgnoreSSLErrors", Text = "Ignore certificate errors" });
            this.chkSaveCredentials = this.AddRow(null, new CheckBox { Name = "chkSaveCredentials", Text = "Remember my credentials" });
            this.cboLanguage = this.AddRow("Language", new ComboBox { Name = "cboLanguage" });
            // The combo box keeps its default drop-down style, so the user can type a language
            // outside these five and it is stored as typed.
            this.cboLanguage.Items.AddRange(new object[] { "en-us", "de-de", "fr-fr", "es-es", "it-it" });
            this.AddButtons(true).Click += this.BtnOK_Click;
        }

        public bool AcceptChanges { get; private set; }

        /// <summary>
        /// Settings must be assigned, with a non-null ClientProperties, before OK can be clicked,
        /// because both this setter and BtnOK_Click dereference it.
        /// </summary>
        public AddInSettings Settings
        {
            get { return this.settings; }
            set
            {
                this.settings = value;
                // The default location is only displayed; the form never writes DefaultMElocation
                // back.
                this.lblDefaultLocation.Text = value.DefaultMElocation;
                this.chkUseCustomLocation.Checked = value.UseCustomMElocation;
                this.txtCustomLocation.Text = value.CustomMElocation;
                this.chkWindowsAuth.Checked = value.ClientProperties.IsWindowsAuth;
                this.chkIgnoreSSLErrors.Checked = value.ClientProperties.IgnoreSSLErros;
                this.chkSaveCredentials.Checked = value.SaveCredentials;
                this.cboLanguage.Text = value.Language;
            }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            this.settings.UseCustomMElocation = this.chkUseCustomLocation.Checked;
            this.settings.CustomMElocation = this.txtCustomLocation.Text;
            // ClientProperties.URL takes the custom text whether or not the custom location
            // checkbox is ticked.
            this.settings.ClientProperties.URL = this.txtCustomLocation.Text;
            this.settings.ClientProperties.IsWindowsAuth = this.chkWindowsAuth.Checked;
            this.settings.ClientProperties.IgnoreSSLErros = this.chkIgnoreSSLErrors.Checked;
            this.settings.SaveCredentials = this.chkSaveCredentials.Checked;
            this.settings.Language = this.cboLanguage.Text;
            // AcceptChanges tells the caller the object was changed; it stays false if the form
            // closes any other way.
            this.AcceptChanges = true;
            this.Close();
        }
    }
}
