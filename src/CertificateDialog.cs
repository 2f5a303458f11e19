/*
 * Shows a small modal form that asks for the provider, the customer and a free-text note for the
 * erasure certificate. Ask builds the form with the provider field prefilled, shows it over the
 * owner, and copies back the trimmed field values only when the user confirms with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TotalDelete
{
    /// <summary>
    /// Optional, prefilled header for the certificate.
    /// </summary>
    internal sealed class CertificateDialog : Form
    {
        private readonly TextBox provider = new TextBox();
        private readonly TextBox customer = new TextBox();
        private readonly TextBox note = new TextBox();

        /// <summary>
        /// Each label/field pair is placed 70 px below the previous one, so the third label sits at
        /// y 158 and its box at y 180, above the buttons at 244.
        /// </summary>
        private CertificateDialog(string knownProvider)
        {
            Text = "Protokol o výmazu";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 300);

            Theme.Apply(this);
            BackColor = Theme.Surface;

            string[] labels = { "Zhotovitel (kdo výmaz provedl)", "Zákazník / vlastník dat", "Poznámka (zakázka, inventární číslo…)" };
            TextBox[] fields = { provider, customer, note };
            for (int i = 0; i < fields.Length; i++)
            {
                Controls.Add(new Label
                {
                    Text = labels[i],
                    Location = new Point(24, 18 + i * 70),
                    Size = new Size(470, 20),
                    ForeColor = Theme.Muted,
                    Font = Theme.Font(9.25f)
                });
                fields[i].Location = new Point(24, 40 + i * 70);
                fields[i].Size = new Size(472, 26);
                fields[i].Font = Theme.Font(10.5f);
                Controls.Add(fields[i]);
            }
            // The prefill is set after the loop, which has already configured and added the
            // provider box.
            provider.Text = knownProvider;

            UiButton ok = new UiButton { Text = "Uložit PDF…", Primary = true, AutoSize = false, Size = new Size(150, 38), Location = new Point(206, 244) };
            UiButton cancel = new UiButton { Text = "Zrušit", AutoSize = false, Size = new Size(130, 38), Location = new Point(366, 244) };
            ok.Click += (sender, e) => DialogResult = DialogResult.OK;
            cancel.Click += (sender, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Runs after all controls are added.
            Theme.Finish(this);
        }

        /// <summary>Returns false when the user cancels; the values are then not meaningful.</summary>
        public static bool Ask(IWin32Window owner, ref string provider, out string customer, out string note)
        {
            using (CertificateDialog dialog = new CertificateDialog(provider))
            {
                customer = note = "";
                // Any result other than OK, including closing the window, counts as cancel.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                provider = dialog.provider.Text.Trim();
                customer = dialog.customer.Text.Trim();
                note = dialog.note.Text.Trim();
                return true;
            }
        }
    }
}
