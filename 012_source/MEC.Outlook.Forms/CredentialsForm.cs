/*
 * Collects user name, password and domain, encrypts the first two with Crypto and tests them by
 * asking WCFClient for a client to the service at WebServiceUrl. The caller sets WebServiceUrl
 * before showing the form, then reads AcceptChanges, SuccessAuth, the encrypted values, the domain
 * and the save choice once it has closed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using MEC.Outlook.Core;
using MEC.Outlook.Forms.Properties;

namespace MEC.Outlook.Forms
{
    /// <summary>
    ///   Asks the user's credentials for the client access service and tries them.
    /// </summary>
    public class CredentialsForm : DialogForm
    {
        private readonly TextBox txtUsername;
        private readonly TextBox txtPassword;
        private readonly TextBox txtDomain;
        private readonly CheckBox chkSaveCredentials;

        public CredentialsForm(CultureInfo culture)
        {
            this.Text = Resources.ResourceManager.GetString("Addin_Title", culture);
            this.AddRow(null, new Label { Text = Resources.ResourceManager.GetString("Credentials_Prompt", culture) });
            this.txtUsername = this.AddRow("User name", new TextBox { Name = "txtUsername" });
            this.txtPassword = this.AddRow("Password", new TextBox { Name = "txtPassword", UseSystemPasswordChar = true });
            this.txtDomain = this.AddRow("Domain", new TextBox { Name = "txtDomain" });
            this.chkSaveCredentials = this.AddRow(null, new CheckBox { Name = "chkSaveCredentials", Text = "Remember my credentials" });
            // OK has no DialogResult of its own, so BtnOK_Click closes the form; Cancel closes it
            // through its DialogResult and leaves AcceptChanges false.
            this.AddButtons(true).Click += this.BtnOK_Click;
        }

        public string WebServiceUrl { get; set; }
        public bool AcceptChanges { get; private set; }
        public bool SuccessAuth { get; private set; }
        public bool SaveCredentials { get { return this.chkSaveCredentials.Checked; } }
        public string EncryptedUsername { get; private set; }
        public string EncryptedPassword { get; private set; }
        public string UserDomain { get { return this.txtDomain.Text; } }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // The encrypted values stay on the form even when the check below fails, so the caller
            // can still read them afterwards.
            this.EncryptedUsername = Crypto.Encrypt(this.txtUsername.Text);
            this.EncryptedPassword = Crypto.Encrypt(this.txtPassword.Text);
            try
            {
                var props = new ClientServiceProps { URL = this.WebServiceUrl, EncUsername = this.EncryptedUsername, EncPassword = this.EncryptedPassword, Domain = this.UserDomain };
                // Off the form's thread: the service's reply must not wait for this thread's message loop.
                var client = Task.Factory.StartNew(() => new WCFClient(false).GetClient(props)).Result;
                // A null client counts as rejected credentials; a client that was obtained is
                // disposed at once and not kept.
                this.SuccessAuth = client != null;
                if (client != null)
                    ((IDisposable)client).Dispose();
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: Credentials check failed: {0}", ex));
                // Any exception while creating the client is logged and treated as a rejection
                // rather than passed to the caller.
                this.SuccessAuth = false;
            }
            Log.Write(String.Format("Credentials accepted by the service: {0}", this.SuccessAuth));
            // AcceptChanges becomes true after any OK, whatever SuccessAuth says, so callers need
            // both values.
            this.AcceptChanges = true;
            this.Close();
        }
    }
}
