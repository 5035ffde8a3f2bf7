/*
 * Edits a smart playlist's name, its all-or-any match mode and up to eight rules, and keeps a live
 * preview of how many tracks match. Each rule row is a panel holding a field combo box, a
 * condition combo box, a value box and a Remove button. These are tracked in a list that stays in
 * step with the rules panel's children. Changing the field rebuilds the condition list, and any
 * change reruns the preview through SmartPlaylistEngine on a snapshot of the tracks taken at
 * construction. Save checks the name and the rules in order and copies the results into the saved
 * fields only when all checks pass, so the public properties keep their defaults if the dialog is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class SmartPlaylistEditorForm : Form
    {
        /// <summary>
        /// Holds one rule row's controls. The Remove button is not a field; LayoutRuleRow finds it
        /// as the panel's last child.
        /// </summary>
        private sealed class RuleRow
        {
            public Panel Panel;
            public ComboBox Field;
            public ComboBox Operation;
            public TextBox Value;
        }

        /// <summary>
        /// Fields a rule row can pick, in display order; an incoming rule whose field is not in
        /// this list falls back to Title.
        /// </summary>
        private static readonly string[] Fields = { "Title", "Artist", "Album", "Genre", "Year", "Liked", "PlayCount", "AddedDays", "LastPlayedDays", "NeverPlayed" };
        private readonly TextBox name = new LocalfyTextBox();
        private readonly ComboBox matchMode = new ComboBox();
        private readonly FlowLayoutPanel rulesPanel = new FlowLayoutPanel();
        /// <summary>
        /// A snapshot of the source tracks with nulls removed, used only for the match preview.
        /// </summary>
        private readonly List<Track> tracks;
        private readonly Label matchSummary = new Label();
        private readonly Button addRule = new Button();
        /// <summary>
        /// Kept in the same order as the row panels in rulesPanel; AddRule and the Remove handler
        /// always change both together.
        /// </summary>
        private readonly List<RuleRow> rows = new List<RuleRow>();
        /// <summary>
        /// These hold what Save accepted; until Save succeeds they stay an empty name, match all,
        /// and no rules.
        /// </summary>
        private string savedName = "";
        private bool savedMatchAll = true;
        private List<SmartPlaylistRule> savedRules = new List<SmartPlaylistRule>();

        public SmartPlaylistEditorForm(string playlistName, bool matchAll, IEnumerable<SmartPlaylistRule> initialRules, IEnumerable<Track> sourceTracks)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            // A null source becomes an empty list. Materialising it here keeps every later preview
            // working on the same set of tracks.
            tracks = (sourceTracks ?? Enumerable.Empty<Track>()).Where(track => track != null).ToList();
            Text = "Smart playlist rules";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            MinimumSize = new Size(820, 470);
            ClientSize = new Size(820, 570);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            Label heading = new Label { Text = "Smart playlist", Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(18, 15) };
            Label nameLabel = new Label { Text = "PLAYLIST NAME", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(20, 53) };
            name.Text = playlistName ?? "";
            name.MaxLength = 100;
            name.BackColor = LocalfyThemeEngine.Current.Background;
            name.ForeColor = ForeColor;
            name.BorderStyle = BorderStyle.FixedSingle;
            name.Location = new Point(18, 73);
            name.Size = new Size(390, 27);
            name.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label matchLabel = new Label { Text = "MATCH", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(560, 53), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            matchMode.DropDownStyle = ComboBoxStyle.DropDownList;
            matchMode.Items.AddRange(new object[] { "All rules", "Any rule" });
            // Index 0 means all rules must match and index 1 means any rule.
            matchMode.SelectedIndex = matchAll ? 0 : 1;
            matchMode.BackColor = LocalfyThemeEngine.Current.Background;
            matchMode.ForeColor = ForeColor;
            matchMode.Location = new Point(558, 73);
            matchMode.Size = new Size(242, 27);
            matchMode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            matchMode.SelectedIndexChanged += delegate { UpdateMatchSummary(); };

            Label fieldHeader = Header("FIELD", 20);
            Label operationHeader = Header("CONDITION", 190);
            Label valueHeader = Header("VALUE", 385);
            rulesPanel.Location = new Point(18, 135);
            rulesPanel.Size = new Size(784, 330);
            rulesPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            rulesPanel.AutoScroll = true;
            rulesPanel.FlowDirection = FlowDirection.TopDown;
            rulesPanel.WrapContents = false;
            rulesPanel.BackColor = LocalfyThemeEngine.Current.Panel;
            // Rows are kept 22 pixels narrower than the panel's client area, but never below 620.
            // Resizing a row panel in turn triggers LayoutRuleRow through its own Resize handler.
            rulesPanel.Resize += (sender, e) => { foreach (RuleRow row in rows) row.Panel.Width = Math.Max(620, rulesPanel.ClientSize.Width - 22); };

            addRule.Text = "Add rule";
            addRule.Location = new Point(18, 480);
            addRule.Size = new Size(96, 34);
            addRule.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            StyleButton(addRule, false);
            addRule.Click += delegate
            {
                // Both this check and the Enabled flag that AddRule and Remove keep up to date
                // enforce the limit of eight rows.
                if (rows.Count >= 8)
                {
                    MessageBox.Show(this, "A smart playlist can have up to eight rules.", "Rule limit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                AddRule(null);
            };
            matchSummary.Text = "";
            matchSummary.AutoEllipsis = true;
            matchSummary.Location = new Point(124, 482);
            matchSummary.Size = new Size(410, 30);
            matchSummary.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            matchSummary.ForeColor = LocalfyThemeEngine.Current.Muted;
            matchSummary.TextAlign = ContentAlignment.MiddleLeft;

            MotionButton save = new MotionButton("Save smart playlist", true, false, false)
            {
                Location = new Point(565, 518), Size = new Size(150, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            save.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            save.Click += delegate
            {
                // The checks run in order: name first, then each rule, then at least one rule. The
                // first check that fails shows a message and stops, so nothing is saved.
                if (string.IsNullOrWhiteSpace(name.Text))
                {
                    MessageBox.Show(this, "Enter a name for this smart playlist.", "Playlist name required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    name.Focus();
                    return;
                }
                List<SmartPlaylistRule> collected;
                if (!TryCollectRules(out collected)) return;
                // TryCollectRules succeeds with an empty list when every row has been removed, so
                // this case needs its own check.
                if (collected.Count == 0)
                {
                    MessageBox.Show(this, "Add at least one complete rule.", "Rules required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                savedName = name.Text.Trim();
                // Any index other than 1, including no selection, saves as match all.
                savedMatchAll = matchMode.SelectedIndex != 1;
                savedRules = collected;
                DialogResult = DialogResult.OK;
                Close();
            };
            MotionButton cancel = new MotionButton("Cancel", false, false, false)
            {
                Location = new Point(724, 518), Size = new Size(78, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel
            };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);

            Controls.Add(heading); Controls.Add(nameLabel); Controls.Add(name);
            Controls.Add(matchLabel); Controls.Add(matchMode); Controls.Add(fieldHeader);
            Controls.Add(operationHeader); Controls.Add(valueHeader); Controls.Add(rulesPanel);
            Controls.Add(addRule); Controls.Add(matchSummary); Controls.Add(save); Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;

            // Incoming rules that fail validation are dropped and at most eight are kept. If none
            // are left, one blank Title row is shown so the editor is never empty.
            List<SmartPlaylistRule> initial = (initialRules ?? Enumerable.Empty<SmartPlaylistRule>()).Where(SmartPlaylistEngine.IsValidRule).Take(8).ToList();
            if (initial.Count == 0) AddRule(null);
            else foreach (SmartPlaylistRule rule in initial) AddRule(rule);
            UpdateMatchSummary();
        }

        public string PlaylistName { get { return savedName; } }
        public bool MatchAllRules { get { return savedMatchAll; } }
        /// <summary>
        /// Returns a new list each call, so a caller changing it does not change savedRules itself.
        /// </summary>
        public List<SmartPlaylistRule> Rules { get { return savedRules.ToList(); } }

        private Label Header(string text, int x)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(x, 116) };
        }

        /// <summary>
        /// Builds one row and adds it to both rows and rulesPanel. A null source gives a blank
        /// Title row. Otherwise the source's field, operator and value are applied when they fit.
        /// </summary>
        private void AddRule(SmartPlaylistRule source)
        {
            RuleRow row = new RuleRow();
            row.Panel = new Panel { Height = 38, Width = Math.Max(620, rulesPanel.ClientSize.Width - 22), Margin = new Padding(0, 0, 0, 5), BackColor = LocalfyThemeEngine.Current.Panel };
            row.Field = NewCombo(new Point(0, 4), new Size(160, 28));
            row.Field.Items.AddRange(Fields);
            row.Operation = NewCombo(new Point(168, 4), new Size(180, 28));
            row.Value = new LocalfyTextBox { Location = new Point(356, 5), Size = new Size(280, 27), BackColor = LocalfyThemeEngine.Current.Background, ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle, MaxLength = 256, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Button remove = new Button { Text = "Remove", Location = new Point(644, 3), Size = new Size(74, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = LocalfyThemeEngine.Current.Surface, ForeColor = ForeColor };
            remove.FlatAppearance.BorderSize = 0;
            // The Remove button must be added last, because LayoutRuleRow positions the panel's
            // final child as the Remove button.
            row.Panel.Controls.Add(row.Field); row.Panel.Controls.Add(row.Operation); row.Panel.Controls.Add(row.Value); row.Panel.Controls.Add(remove);
            row.Panel.Resize += delegate { LayoutRuleRow(row); };
            row.Field.SelectedIndexChanged += delegate { ConfigureOperations(row, ""); UpdateMatchSummary(); };
            row.Operation.SelectedIndexChanged += delegate { UpdateValueState(row); UpdateMatchSummary(); };
            row.Value.TextChanged += delegate { UpdateMatchSummary(); };
            remove.Click += delegate
            {
                // The panel is removed from the layout and the list before it is disposed.
                // Removing a row re-enables Add rule once fewer than eight remain.
                rulesPanel.Controls.Remove(row.Panel); rows.Remove(row); row.Panel.Dispose(); UpdateMatchSummary();
                addRule.Enabled = rows.Count < 8;
            };
            // The row is registered before its field is selected, because selecting the field
            // fires the handler that reads this row.
            rows.Add(row);
            rulesPanel.Controls.Add(row.Panel);
            string field = source != null && Fields.Contains(source.Field) ? source.Field : "Title";
            // Setting the field fires its handler, which fills the conditions and selects the
            // first one. The next call then reapplies the source's operator when that field offers
            // it.
            row.Field.SelectedItem = field;
            ConfigureOperations(row, source == null ? "" : source.Operator);
            // The value is set after the conditions are built. The following UpdateValueState
            // clears it again for Liked and NeverPlayed, which take no value.
            row.Value.Text = source == null ? "" : source.Value ?? "";
            UpdateValueState(row);
            LayoutRuleRow(row);
            UpdateMatchSummary();
            addRule.Enabled = rows.Count < 8;
        }

        private ComboBox NewCombo(Point location, Size size)
        {
            return new ComboBox { Location = location, Size = size, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = LocalfyThemeEngine.Current.Background, ForeColor = ForeColor };
        }

        /// <summary>
        /// Lays out one row: the field and condition combo boxes have fixed widths, Remove sits at
        /// the right edge, and the value box fills the gap between. At width 620, Remove goes to x
        /// = 544 and the value box is 180 wide. At 800, Remove goes to 724 and the value box is 360
        /// wide. The value box never shrinks below 96.
        /// </summary>
        private void LayoutRuleRow(RuleRow row)
        {
            int width = Math.Max(620, row.Panel.ClientSize.Width);
            int fieldWidth = 160;
            int operationWidth = 180;
            int removeWidth = 72;
            int gap = 8;
            int removeLeft = Math.Max(fieldWidth + gap + operationWidth + gap + 96 + gap, width - removeWidth - 4);
            int valueWidth = Math.Max(96, removeLeft - (fieldWidth + gap + operationWidth + gap) - gap);
            row.Field.SetBounds(0, 4, fieldWidth, 28);
            row.Operation.SetBounds(fieldWidth + gap, 4, operationWidth, 28);
            row.Value.SetBounds(fieldWidth + gap + operationWidth + gap, 5, valueWidth, 27);
            row.Panel.Controls[row.Panel.Controls.Count - 1].SetBounds(removeLeft, 3, removeWidth, 30);
        }

        /// <summary>
        /// Fills the condition list that fits the selected field. The preferred operator is kept
        /// only when the field offers it. For example, a Year rule with Contains falls back to Is.
        /// </summary>
        private void ConfigureOperations(RuleRow row, string preferred)
        {
            string field = Convert.ToString(row.Field.SelectedItem) ?? "Title";
            string[] operations;
            // Text fields get text comparisons, and Year and PlayCount get numeric ones. The day
            // fields get range conditions, and any other field gets IsNeverPlayed as its only
            // condition.
            if (field == "Title" || field == "Artist" || field == "Album" || field == "Genre")
                operations = new[] { "Contains", "Is", "IsNot" };
            else if (field == "Year" || field == "PlayCount")
                operations = new[] { "Is", "AtLeast", "AtMost" };
            else if (field == "Liked")
                operations = new[] { "IsLiked", "IsNotLiked" };
            else if (field == "AddedDays" || field == "LastPlayedDays")
                operations = new[] { "WithinLastDays", "OlderThanDays" };
            else
                operations = new[] { "IsNeverPlayed" };
            row.Operation.Items.Clear();
            row.Operation.Items.AddRange(operations);
            row.Operation.SelectedItem = operations.Contains(preferred) ? preferred : operations[0];
            UpdateValueState(row);
        }

        /// <summary>
        /// Liked and NeverPlayed take no value, so their value box is disabled and emptied. That
        /// way the rule built from the row carries an empty value for them.
        /// </summary>
        private void UpdateValueState(RuleRow row)
        {
            string field = Convert.ToString(row.Field.SelectedItem) ?? "";
            bool enabled = field != "Liked" && field != "NeverPlayed";
            row.Value.Enabled = enabled;
            row.Value.Visible = true;
            if (!enabled) row.Value.Text = "";
        }

        /// <summary>
        /// Stops at the first row that fails validation, shows a message and moves focus to that
        /// row's value box. The out list then holds only the rows checked before it.
        /// </summary>
        private bool TryCollectRules(out List<SmartPlaylistRule> result)
        {
            result = new List<SmartPlaylistRule>();
            foreach (RuleRow row in rows)
            {
                SmartPlaylistRule rule = new SmartPlaylistRule
                {
                    Field = Convert.ToString(row.Field.SelectedItem),
                    Operator = Convert.ToString(row.Operation.SelectedItem),
                    Value = row.Value.Text.Trim()
                };
                if (!SmartPlaylistEngine.IsValidRule(rule))
                {
                    MessageBox.Show(this, "Complete every rule with a valid value. Numeric rules need a whole number; day ranges must be 1 to 36,500.", "Rule is incomplete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    row.Value.Focus();
                    return false;
                }
                result.Add(rule);
            }
            return true;
        }

        /// <summary>
        /// Builds rules from the rows the same way TryCollectRules does, but skips invalid rows
        /// silently. The count shown therefore reflects only the complete rules. It runs on every
        /// change to match mode, field, condition, value, or the number of rows.
        /// </summary>
        private void UpdateMatchSummary()
        {
            List<SmartPlaylistRule> valid = new List<SmartPlaylistRule>();
            foreach (RuleRow row in rows)
            {
                SmartPlaylistRule rule = new SmartPlaylistRule
                {
                    Field = Convert.ToString(row.Field.SelectedItem),
                    Operator = Convert.ToString(row.Operation.SelectedItem),
                    Value = row.Value.Text.Trim()
                };
                if (SmartPlaylistEngine.IsValidRule(rule)) valid.Add(rule);
            }
            if (valid.Count == 0)
            {
                matchSummary.Text = "Add a complete rule to preview matching tracks.";
                return;
            }
            // A temporary playlist built only to run the preview; it is not returned or saved.
            Playlist preview = new Playlist { IsSmart = true, MatchAllRules = matchMode.SelectedIndex != 1, Rules = valid };
            matchSummary.Text = SmartPlaylistEngine.Evaluate(preview, tracks).Count + " matching tracks · updates from library metadata, likes, and listening history";
        }

        /// <summary>
        /// Only the Add rule button uses this; the Save, Cancel and Remove buttons are styled where
        /// they are created.
        /// </summary>
        private void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface;
            button.ForeColor = primary ? LocalfyThemeEngine.Current.AccentText : ForeColor;
        }
    }
}
