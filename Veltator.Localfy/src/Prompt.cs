/*
 * A one-line text input box in the Localfy dialog style, used wherever a name is asked for
 * (playlists, folders, profiles, saved queues). Show returns the typed text as it stands, or an
 * empty string when the box is cancelled or closed, which every caller treats as "do nothing".
 */
using System.Drawing;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal static class Prompt
    {
        /// <summary>
        /// The box starts with defaultValue selected, so typing replaces it. The text is returned
        /// untrimmed; callers trim it themselves.
        /// </summary>
        public static string Show(IWin32Window owner, string prompt, string title, string defaultValue)
        {
            using (var form = new PromptForm(prompt, title, defaultValue))
            {
                return DialogMotion.ShowDialog(form, owner) == DialogResult.OK ? form.Value : "";
            }
        }
    }

    internal sealed class PromptForm : Form
    {
        private readonly TextBox input = new LocalfyTextBox();

        public string Value { get { return input.Text; } }

        public PromptForm(string prompt, string title, string defaultValue)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title ?? "";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 164);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            Label heading = new Label
            {
                Text = title ?? "",
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
                ForeColor = ForeColor,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(18, 14),
                Size = new Size(404, 28)
            };
            Label message = new Label
            {
                Text = prompt ?? "",
                ForeColor = LocalfyThemeEngine.Current.Muted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(19, 44),
                Size = new Size(403, 20)
            };
            input.Text = defaultValue ?? "";
            input.MaxLength = 256;
            input.BackColor = LocalfyThemeEngine.Current.Background;
            input.ForeColor = LocalfyThemeEngine.Current.Text;
            input.BorderStyle = BorderStyle.FixedSingle;
            input.Location = new Point(18, 70);
            input.Size = new Size(404, 25);
            input.AccessibleName = prompt ?? title ?? "";

            MotionButton ok = new MotionButton("OK", true, false, false)
            {
                DialogResult = DialogResult.OK,
                Location = new Point(332, 114),
                Size = new Size(90, 34)
            };
            ok.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            MotionButton cancel = new MotionButton("Cancel", false, false, false)
            {
                DialogResult = DialogResult.Cancel,
                Location = new Point(234, 114),
                Size = new Size(90, 34)
            };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);

            Controls.Add(heading); Controls.Add(message); Controls.Add(input); Controls.Add(cancel); Controls.Add(ok);
            // Enter confirms and Escape cancels, as in the other Localfy dialogs.
            AcceptButton = ok; CancelButton = cancel;
            Shown += delegate { input.Focus(); input.SelectAll(); };
        }
    }
}
