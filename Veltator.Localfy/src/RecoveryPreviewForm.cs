/*
 * Shows a recovery plan as checkable rows so the user can confirm which matched files to link.
 * Rows whose IsMatch is true start checked. An ItemCheck handler refuses to check any other row,
 * so only matches can ever be selected. Link selected closes with OK only when at least one
 * checked row yields a track id. The caller then reads SelectedTrackIds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy {
    internal sealed class RecoveryPreviewForm : Form {
        /// <summary>
        /// Never null: the constructor substitutes an empty plan.
        /// </summary>
        private readonly RecoveryPreviewPlan plan;
        private readonly ListView entries = new ListView();

        /// <summary>
        /// Maps checked items through their Tag to the row's track Id, drops rows without a track,
        /// and merges ids that differ only by case.
        /// </summary>
        public List<string> SelectedTrackIds {
            get {
                return entries.CheckedItems.Cast<ListViewItem>().Select(item => {
                    var row = item.Tag as RecoveryPreviewRow;
                    return row != null && row.Track != null ? row.Track.Id : "";
                }).Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public RecoveryPreviewForm(RecoveryPreviewPlan source) {
            AutoScaleDimensions = new SizeF(96f, 96f);
            plan = source ?? new RecoveryPreviewPlan();
            Text = "Review audio links";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false; MaximizeBox = true;
            MinimumSize = new Size(760, 420); ClientSize = new Size(900, 540);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LocalfyThemeEngine.Current.Panel; ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9f); WindowChrome.UseDarkTitleBar(this);
            var title = new Label { Text = "Review exact-match links", Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 16), ForeColor = ForeColor };
            // The unresolved figure is derived rather than stored: with 10 rows and 7 matches, it
            // shows 3.
            var summary = new Label {
                Text = plan.MatchCount + " exact matches ready · " + (plan.Rows.Count - plan.MatchCount) + " still unresolved · " + plan.Unreadable + " unreadable · " + plan.Inaccessible + " inaccessible",
                AutoEllipsis = true, Location = new Point(20, 49), Size = new Size(860, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = LocalfyThemeEngine.Current.Muted
            };
            entries.Location = new Point(18, 84); entries.Size = new Size(864, 355);
            entries.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            entries.View = View.Details; entries.FullRowSelect = true; entries.HideSelection = false; entries.MultiSelect = false; entries.CheckBoxes = true;
            entries.BackColor = LocalfyThemeEngine.Current.Background; entries.ForeColor = ForeColor; entries.BorderStyle = BorderStyle.None;
            entries.Columns.Add("Track", 180); entries.Columns.Add("Selected file", 300); entries.Columns.Add("Action", 180); entries.Columns.Add("Result", 155);
            // Splits the usable width 20/36/23 percent, with Result taking the remainder and at
            // least 90. For example, 900 usable pixels gives 180, 324 and 207, leaving 189.
            entries.SizeChanged += delegate {
                int width = Math.Max(400, entries.ClientSize.Width - 4);
                entries.Columns[0].Width = (int)(width * 0.20);
                entries.Columns[1].Width = (int)(width * 0.36);
                entries.Columns[2].Width = (int)(width * 0.23);
                entries.Columns[3].Width = Math.Max(90, width - entries.Columns[0].Width - entries.Columns[1].Width - entries.Columns[2].Width);
            };
            // ItemCheck runs before a check state changes, so setting NewValue to Unchecked
            // cancels the change. A row with no Tag row, or one that is not a match, therefore
            // stays unchecked when clicked. The index bounds check guards the Items lookup.
            entries.ItemCheck += delegate(object sender, ItemCheckEventArgs e) {
                var row = e.Index >= 0 && e.Index < entries.Items.Count ? entries.Items[e.Index].Tag as RecoveryPreviewRow : null;
                if (row == null || !row.IsMatch) e.NewValue = CheckState.Unchecked;
            };
            entries.BeginUpdate();
            foreach (RecoveryPreviewRow row in plan.Rows) {
                // A row without a track shows "Unknown track", while a track with a null title
                // shows "Untitled track".
                string titleText = row.Track != null ? row.Track.Title ?? "Untitled track" : "Unknown track";
                // Tag is read both by SelectedTrackIds and by the ItemCheck handler above.
                var item = new ListViewItem(titleText) { Checked = row.IsMatch, Tag = row };
                item.SubItems.Add(row.SourcePath ?? ""); item.SubItems.Add(row.DestinationPath ?? ""); item.SubItems.Add(row.Status ?? "Unresolved");
                entries.Items.Add(item);
            }
            entries.EndUpdate();
            var footer = new Label {
                Text = "Only byte-identical audio is eligible. Localfy will use the selected file in its current location; it will not copy the audio. The catalog changes only after you choose Link selected.",
                AutoEllipsis = true, Location = new Point(19, 452), Size = new Size(610, 54),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = LocalfyThemeEngine.Current.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            var apply = new MotionButton("Link selected", true, false, false) { Location = new Point(728, 488), Size = new Size(154, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            apply.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            apply.Click += delegate {
                // Keeps the dialog open when no checked row resolves to a track id.
                if (SelectedTrackIds.Count == 0) { MessageBox.Show(this, "Select at least one exact match.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                DialogResult = DialogResult.OK; Close();
            };
            var cancel = new MotionButton("Cancel", false, false, false) { Location = new Point(640, 488), Size = new Size(80, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            Controls.Add(title); Controls.Add(summary); Controls.Add(entries); Controls.Add(footer); Controls.Add(cancel); Controls.Add(apply);
            // Enter runs the Link selected validation, and Escape cancels.
            AcceptButton = apply; CancelButton = cancel;
            // Right-aligns Link selected and Cancel with an 18-pixel margin and a 10-pixel gap,
            // and widens the footer up to Cancel with a minimum width of 220.
            Resize += delegate {
                apply.Left = ClientSize.Width - apply.Width - 18; cancel.Left = apply.Left - cancel.Width - 10; footer.Width = Math.Max(220, cancel.Left - footer.Left - 10);
            };
        }
    }
}
