/*
 * Shows a modal PIN prompt laid out in code and returns the typed PIN, or null. An optional red
 * warning label is inserted above the input, which shifts the input and buttons down 38 pixels and
 * enlarges the form by the same amount. Every control and font is disposed when Ask returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Peldador.Pdf.Signing
{
    // Native WinForms modal PIN penceresi.
    internal static class PinDialog
    {
        /// <summary>null = kullanıcı vazgeçti ya da PIN boş bırakıldı.</summary>
        public static string Ask(IWin32Window owner, string signerName, string device,
            string recipientNote, string warning)
        {
            // Controls do not dispose the fonts set on them, so the fonts are disposed here, after
            // the form.
            using (var formFont = new Font("Segoe UI", 9.5f))
            using (var infoFont = new Font("Segoe UI Semibold", 11f))
            using (var warnFont = warning == null ? null : new Font("Segoe UI Semibold", 9.5f))
            using (var form = new Form())
            using (var info = new Label())
            using (var prompt = new Label())
            using (var warn = new Label())
            using (var input = new TextBox())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                form.Text = "E-imza PIN";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScaleDimensions = new SizeF(96, 96);
                // The 38-pixel height difference matches the y shift applied when a warning is
                // shown.
                form.ClientSize = new Size(460, warning == null ? 214 : 252);
                form.Font = formFont;

                info.Text = signerName ?? "";
                info.Font = infoFont;
                info.SetBounds(20, 16, 420, 26);

                // The card line appears only when a device name is given, and recipientNote is
                // appended as-is.
                prompt.Text = (string.IsNullOrEmpty(device) ? "" : "Kart: " + device + "\n") + "Kart PIN'inizi girin. " + recipientNote;
                prompt.SetBounds(20, 44, 420, 64);

                // The input's top is 112 without a warning and 150 with one; the buttons sit 46
                // below it, at 158 or 196.
                int y = 112;
                if (warning != null)
                {
                    warn.Text = warning;
                    warn.ForeColor = Color.FromArgb(193, 18, 31);
                    warn.Font = warnFont;
                    warn.SetBounds(20, y, 420, 36);
                    y += 38;
                }
                // The text is masked and capped at 64 characters, and disabling shortcuts also
                // removes the clipboard keys and context menu.
                input.UseSystemPasswordChar = true;
                input.MaxLength = 64;
                input.ShortcutsEnabled = false;
                input.SetBounds(20, y, 420, 28);

                ok.Text = "İmzala";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(244, y + 46, 110, 32);
                cancel.Text = "Vazgeç";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(360, y + 46, 80, 32);

                form.Controls.AddRange(new Control[] { info, prompt, input, ok, cancel });
                // The warning label is added only when there is a warning; otherwise it stays
                // unparented and is simply disposed.
                if (warning != null) form.Controls.Add(warn);
                // Enter triggers İmzala and Esc triggers Vazgeç.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Focusing the input on Shown lets the user type immediately.
                form.Shown += delegate { form.Activate(); input.Focus(); };

                // With an owner, CenterParent places the dialog over that window.
                var result = owner != null
                    ? form.ShowDialog(owner) == DialogResult.OK ? input.Text : null
                    : form.ShowDialog() == DialogResult.OK ? input.Text : null;
                // The text box is cleared after its value has been read.
                input.Text = string.Empty;
                // Pressing OK with an empty box returns null, exactly like Cancel.
                return result == null ? null : (result.Length == 0 ? null : result);
            }
        }
    }
}
