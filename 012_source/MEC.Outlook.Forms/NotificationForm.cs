/*
 * Shows a topmost tool window, kept out of the taskbar and coloured by its NotificationType.
 * ShowNotification places it at the bottom right of the primary screen's working area and starts a
 * Forms timer whose first tick closes it. For a form opened with Show, closing also disposes it,
 * and through the Dispose override, its timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MEC.Outlook.Forms
{
    /// <summary>
    ///   How a notification reads: Critical is the same as ERROR.
    /// </summary>
    public enum NotificationType
    {
        SUCCESS,
        WARNING,
        ERROR,
        Critical = ERROR
    }

    /// <summary>
    ///   A short notice above the notification area that closes itself.
    /// </summary>
    public class NotificationForm : Form
    {
        private readonly Timer closeTimer = new Timer();

        public NotificationForm(string title, string message, NotificationType type)
        {
            this.Type = type;
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.ClientSize = new Size(320, 80);
            // SUCCESS is green and WARNING is yellow; everything else, ERROR and Critical alike,
            // is pink.
            this.BackColor = type == NotificationType.SUCCESS ? Color.Honeydew : type == NotificationType.WARNING ? Color.LightYellow : Color.MistyRose;
            this.Controls.Add(new Label { Name = "lblMessage", Text = message, Dock = DockStyle.Fill, Padding = new Padding(8), TextAlign = ContentAlignment.MiddleLeft });
            this.closeTimer.Tick += (sender, e) => this.Close();
        }

        public NotificationType Type { get; private set; }

        /// <summary>Shows the notice for the given number of seconds.</summary>
        public void ShowNotification(int seconds)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            this.Location = new Point(area.Right - this.Width - 8, area.Bottom - this.Height - 8);
            // The interval is in milliseconds, so 5 seconds gives 5000; the Forms timer rejects an
            // interval below 1, so seconds must be positive.
            this.closeTimer.Interval = seconds * 1000;
            this.closeTimer.Start();
            this.Show();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) this.closeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
