/*
 * Builds a fixed-size, themed dialog that lists keyboard shortcuts as a two-column table of key
 * and action, read from a static list of pairs. The constructor does all the work: it sets up the
 * form, then a three-row layout of header, scrolling list and footer, then fills the table with
 * one row per pair. The only behaviour after construction is the footer's resize handler, which
 * keeps the Close button in place. Close is both the accept and the cancel button, so Enter, Esc
 * and clicking it all dismiss the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class KeyboardShortcutsForm : Form
    {
        /// <summary>
        /// Each entry is a two-element pair: index 0 is the key text and index 1 is the action
        /// text. The table's row count comes from this array's length, so adding a pair adds a row
        /// with no other change.
        /// </summary>
        private static readonly string[][] ShortcutRows =
        {
            new[] { "Space", "Play or pause" },
            new[] { "Ctrl + ←", "Play the previous track" },
            new[] { "Ctrl + →", "Play the next track" },
            new[] { "Ctrl + L", "Like or unlike the selected track" },
            new[] { "Ctrl + F", "Focus and select library search" },
            new[] { "Ctrl + I", "Add music files or folders" },
            new[] { "Ctrl + 1", "Open Home" },
            new[] { "Ctrl + 2", "Open Search" },
            new[] { "Ctrl + 3", "Open Your Library" },
            new[] { "Ctrl + 4", "Toggle Now Playing" },
            new[] { "Ctrl + M", "Open mini player" },
            new[] { "F11 / Esc", "Toggle / exit full-screen Now Playing" },
            new[] { "Ctrl + Y", "Toggle synchronized lyrics" },
            new[] { "Media keys", "Play or pause, previous track, next track" }
        };

        public KeyboardShortcutsForm()
        {
            // Sizes below are given at 96 DPI and scaled to the actual DPI by the Dpi scale mode
            // set further down.
            AutoScaleDimensions = new SizeF(96F, 96F);
            LocalfyPalette theme = LocalfyThemeEngine.Current;
            Text = "Keyboard shortcuts";
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Dialog;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 548);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = theme.Background;
            ForeColor = theme.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 3,
                BackColor = theme.Background
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The rows are a 66-pixel header, a list that takes all remaining height, and a
            // 48-pixel footer.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = theme.Background };
            Label title = new Label
            {
                Text = "Keyboard shortcuts",
                AccessibleName = "Keyboard shortcuts",
                Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
                ForeColor = theme.Text,
                AutoSize = true,
                Location = new Point(0, 0)
            };
            // The note has a fixed size with AutoEllipsis, so a long sentence is cut off with an
            // ellipsis instead of wrapping into the list row below.
            Label note = new Label
            {
                Text = "Shortcuts work while Localfy is active. Space is ignored when Search has focus.",
                AccessibleName = "Shortcut usage note",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = theme.Muted,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(1, 34),
                Size = new Size(500, 22)
            };
            header.Controls.Add(title);
            header.Controls.Add(note);

            // The table inside is docked to the top and sizes itself to its rows, so this panel
            // scrolls once the rows are taller than it. For example, 14 rows at 34 pixels is 476,
            // more than the roughly 394 pixels left after 548 minus 40 padding, 66 and 48.
            Panel shortcutList = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = theme.Panel,
                AutoScroll = true,
                AccessibleName = "Keyboard shortcut list",
                AccessibleRole = AccessibleRole.Table
            };
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = ShortcutRows.Length,
                BackColor = theme.Panel,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                AccessibleName = "Keyboard shortcuts and actions"
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Each pair gets a fixed 34-pixel row, with the key in column 0 and its action in
            // column 1.
            for (int i = 0; i < ShortcutRows.Length; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                Label key = new Label
                {
                    Text = ShortcutRows[i][0],
                    AccessibleName = "Shortcut: " + ShortcutRows[i][0],
                    AccessibleRole = AccessibleRole.StaticText,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = theme.AccentBright,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(10, 0, 4, 0),
                    UseMnemonic = false
                };
                Label action = new Label
                {
                    Text = ShortcutRows[i][1],
                    AccessibleName = ShortcutRows[i][1],
                    AccessibleRole = AccessibleRole.StaticText,
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = theme.TextSecondary,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(8, 0, 6, 0),
                    UseMnemonic = false
                };
                table.Controls.Add(key, 0, i);
                table.Controls.Add(action, 1, i);
            }
            shortcutList.Controls.Add(table);

            Panel footer = new Panel { Dock = DockStyle.Fill, BackColor = theme.Background };
            MotionButton close = new MotionButton("Close", false, false, false)
            {
                AccessibleName = "Close keyboard shortcuts",
                AccessibleRole = AccessibleRole.PushButton,
                DialogResult = DialogResult.Cancel,
                Size = new Size(96, 34),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            close.SetBaseStyle(theme.Surface, theme.Text);
            // This first position uses the footer's width before layout has run, and the resize
            // handler below corrects it once the footer is sized.
            close.Location = new Point(footer.ClientSize.Width - close.Width, 7);
            footer.Resize += delegate
            {
                // Keeps the button flush right and centres it vertically: a 48-pixel footer and a
                // 34-pixel button give y = 7. Math.Max stops y going negative when the footer is
                // shorter than the button.
                close.Location = new Point(footer.ClientSize.Width - close.Width,
                    Math.Max(0, (footer.ClientSize.Height - close.Height) / 2));
            };
            footer.Controls.Add(close);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(shortcutList, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            // Both keys map to Close, whose DialogResult is Cancel, so the dialog never returns
            // OK.
            CancelButton = close;
            AcceptButton = close;
        }
    }
}
