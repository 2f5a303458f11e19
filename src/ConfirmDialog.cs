/*
 * Modal yes/cancel prompt whose confirm button becomes enabled only after a countdown in whole
 * seconds. A one-second timer lowers the remaining count and calls Refresh. Refresh shows the
 * count on the confirm button and, at zero, enables it and stops the timer. Ask returns true only
 * when the dialog closes with Yes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TotalDelete
{
    /// <summary>
    /// A modal dialog that disables its own confirm button until the countdown runs out, so a
    /// destructive step cannot be confirmed by reflex.
    /// </summary>
    internal sealed class ConfirmDialog : Form
    {
        /// <summary>
        /// Remaining seconds; a value of zero or less enables the confirm button as soon as the
        /// dialog is built.
        /// </summary>
        private int left;
        private readonly string yesText;
        private readonly UiButton yes;
        private readonly UiButton no;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can touch the buttons directly.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1000 };

        private ConfirmDialog(string question, string yesLabel, int seconds)
        {
            Text = "TotalDelete — potvrzení";
            left = seconds;
            yesText = yesLabel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 300);

            Theme.Apply(this);
            BackColor = Theme.Surface;

            Panel icon = new Panel { Location = new Point(24, 26), Size = new Size(40, 40) };
            icon.Paint += (sender, e) => Icons.Draw(e.Graphics, "warn", new Rectangle(0, 0, icon.Width, icon.Height), Theme.Danger);
            Controls.Add(icon);

            Label body = new Label
            {
                Text = question,
                Location = new Point(80, 24),
                Size = new Size(456, 196),
                Font = Theme.Font(10.5f),
                ForeColor = Theme.Ink
            };
            Controls.Add(body);

            // The label text is filled in by Refresh, for example "Smazat (5)" when 5 seconds
            // remain.
            yes = new UiButton { Danger = true, Glyph = "trash", AutoSize = false, Size = new Size(250, 40), Location = new Point(156, 238), Enabled = false };
            no = new UiButton { Text = "Zrušit", AutoSize = false, Size = new Size(130, 40), Location = new Point(414, 238) };
            yes.Click += (sender, e) => DialogResult = DialogResult.Yes;
            no.Click += (sender, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(yes);
            Controls.Add(no);

            // Escape (and the close box) cancel: nothing happens without the explicit "Yes".
            AcceptButton = no;
            // Enter also hits the cancel button, so pressing Enter after the countdown still does
            // not confirm.
            CancelButton = no;

            // Lock the button that confirms the destructive action while the countdown counts.
            timer.Tick += (sender, e) => { left--; Refresh(); };
            // The countdown starts only once the dialog is visible, so time spent before display
            // does not count.
            Shown += (sender, e) => { no.Focus(); timer.Start(); };
            // The timer is not one of the form's controls, so it is stopped and disposed here when
            // the form closes.
            FormClosed += (sender, e) => { timer.Stop(); timer.Dispose(); };

            // Called once before showing so the button starts with its counted, disabled label.
            Refresh();
            Theme.Finish(this);
        }

        /// <summary>
        /// This hides Control.Refresh; calls inside the class, including the timer and constructor,
        /// reach this version.
        /// </summary>
        private new void Refresh()
        {
            if (left > 0)
            {
                yes.Text = yesText + " (" + left + ")";
                yes.Enabled = false;
            }
            else
            {
                yes.Text = yesText;
                yes.Enabled = true;
                timer.Stop();
            }
            // Forces the button to repaint with its new text and enabled state.
            yes.Invalidate();
        }

        public static bool Ask(IWin32Window owner, string question, string yesLabel, int seconds)
        {
            using (ConfirmDialog dialog = new ConfirmDialog(question, yesLabel, seconds))
            {
                return dialog.ShowDialog(owner) == DialogResult.Yes;
            }
        }
    }
}
