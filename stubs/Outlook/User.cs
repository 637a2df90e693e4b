// Stand-in for the user in front of Outlook: reads each window the add-in opens, notes it, and answers it
// (credentials typed in, OK clicked, messages closed); notifications close themselves.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Outlook
{
    public class User : IDisposable
    {
        private readonly System.Threading.Timer timer;
        private readonly HashSet<Form> seen = new HashSet<Form>();

        public User()
        {
            Windows = new ConcurrentQueue<string>();
            timer = new System.Threading.Timer(state => Look(), null, 200, 200);
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public bool SaveCredentials { get; set; }

        /// <summary>Where a picture of the first window the add-in shows is saved, if set.</summary>
        public string ScreenshotPath { get; set; }

        /// <summary>"FormType: title - texts" of each window seen, in order.</summary>
        public ConcurrentQueue<string> Windows { get; private set; }

        private void Look()
        {
            Form[] forms;
            // OpenForms is read from the timer's thread, off the UI thread, so the collection can
            // change while it is copied; the InvalidOperationException that causes is dropped, and
            // the next tick looks again.
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return; }
            foreach (var form in forms)
            {
                lock (seen)
                {
                    if (!form.Visible || !form.IsHandleCreated || seen.Contains(form)) continue;
                    seen.Add(form);
                }
                form.BeginInvoke((MethodInvoker)(() => Answer(form)));
            }
        }

        private void Answer(Form form)
        {
            var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            var texts = form.Controls.Cast<Control>().Where(c => !(c is ButtonBase) && !string.IsNullOrEmpty(c.Text)).Select(c => c.Text);
            if (field != null) texts = texts.Concat(new[] { (string)field.GetValue(form) });
            Windows.Enqueue(string.Format("{0}: {1} - {2}", form.GetType().Name, form.Text, string.Join(" | ", texts)));

            if (form.GetType().Name == "NotificationForm") return;
            Type("txtUsername", Username, form);
            Type("txtPassword", Password, form);
            var save = form.Controls.Find("chkSaveCredentials", true).OfType<CheckBox>().FirstOrDefault();
            if (save != null && form.GetType().Name == "CredentialsForm") save.Checked = SaveCredentials;
            if (ScreenshotPath != null)
            {
                form.Refresh();
                using (var picture = new Bitmap(form.Width, form.Height))
                {
                    using (var graphics = Graphics.FromImage(picture))
                        graphics.CopyFromScreen(form.Location, Point.Empty, form.Size);
                    picture.Save(ScreenshotPath, ImageFormat.Png);
                }
                ScreenshotPath = null;
            }
            var ok = form.Controls.Find("btnOK", true).OfType<Button>().FirstOrDefault();
            // A form with no btnOK is closed instead, which also ends a ShowDialog call that a
            // host.Run on the UI thread may be waiting on.
            if (ok != null) ok.PerformClick(); else form.Close();
        }

        private static void Type(string name, string text, Form form)
        {
            foreach (var box in form.Controls.Find(name, true).OfType<TextBox>())
                box.Text = text;
        }

        public void Dispose() { timer.Dispose(); }
    }
}
