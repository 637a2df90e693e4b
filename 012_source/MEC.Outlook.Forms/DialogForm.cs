/*
 * Lays controls out from top to bottom for the add-in's dialogs: AddRow places each row 28 pixels
 * below the previous one, starting at 12. AddButtons puts OK, and optionally Cancel, below the
 * last row and sizes the form to fit, so it must come after the last AddRow.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MEC.Outlook.Forms
{
    /// <summary>
    ///   The add-in's dialogs: labelled rows, then OK and Cancel.
    /// </summary>
    public class DialogForm : Form
    {
        private int nextTop = 12;

        protected DialogForm()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(420, 60);
        }

        protected T AddRow<T>(string label, T control) where T : Control
        {
            if (label != null)
                this.Controls.Add(new Label { Text = label, Location = new Point(12, this.nextTop + 3), AutoSize = true });
            // Labelled controls start at x 140 and are 268 wide, unlabelled ones start at 12 and
            // are 396 wide; both end at 408, 12 pixels inside the 420-wide client area.
            control.Location = new Point(label == null ? 12 : 140, this.nextTop);
            control.Width = label == null ? 396 : 268;
            this.Controls.Add(control);
            this.nextTop += 28;
            return control;
        }

        protected Button AddButtons(bool withCancel)
        {
            var ok = new Button { Name = "btnOK", Text = "OK", Location = new Point(withCancel ? 252 : 333, this.nextTop + 8) };
            this.Controls.Add(ok);
            this.AcceptButton = ok;
            if (withCancel)
            {
                var cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, this.nextTop + 8) };
                this.Controls.Add(cancel);
                this.CancelButton = cancel;
            }
            // With four rows, nextTop is 124, the buttons sit at 132 and the client area becomes
            // 420 by 168.
            this.ClientSize = new Size(420, this.nextTop + 44);
            return ok;
        }
    }
}
