/*
 * Builds a modal dialog that lists every row of an imported playlist document with a checkbox, and
 * prefills an editable playlist name. Rows that carry a library match start checked. Rows without
 * one start unchecked, and they add nothing even if checked, because only a match's Id is
 * collected. The caller reads PlaylistName and SelectedTrackIds after the form closes with OK.
 * Create playlist only returns OK when the trimmed name is non-empty and at least one checked row
 * yields an id. Column widths and the footer buttons are recomputed whenever the list or the form
 * is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy {
    internal sealed class M3uImportReviewForm : Form {
        /// <summary>
        /// Never null: the constructor substitutes an empty document, so the summary counts and the
        /// Rows loop read from a real object.
        /// </summary>
        private readonly M3uImportDocument document;
        private readonly TextBox playlistName = new LocalfyTextBox();
        private readonly ListView entries = new ListView();

        /// <summary>
        /// Trimmed, so a name of only spaces reads as an empty string.
        /// </summary>
        public string PlaylistName { get { return playlistName.Text.Trim(); } }
        /// <summary>
        /// Walks the checked items and reads the row stored in each Tag. It keeps the match Id,
        /// turns a missing row or match into an empty string, and then drops those empty strings.
        /// Ids that differ only by case, such as "Ab" and "aB", collapse into one, keeping the
        /// first in list order. Two playlist lines that resolve to the same track therefore add it
        /// once.
        /// </summary>
        public List<string> SelectedTrackIds {
            get {
                return entries.CheckedItems.Cast<ListViewItem>().Select(item => {
                    var row = item.Tag as M3uImportRow;
                    return row != null && row.Match != null ? row.Match.Id : "";
                }).Where(id => id.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public M3uImportReviewForm(M3uImportDocument source) {
            AutoScaleDimensions = new SizeF(96f, 96f);
            document = source ?? new M3uImportDocument();
            Text = "Import playlist preview";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false; MaximizeBox = true;
            MinimumSize = new Size(760, 440); ClientSize = new Size(920, 580);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LocalfyThemeEngine.Current.Panel; ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9f); WindowChrome.UseDarkTitleBar(this);

            var title = new Label { Text = "Review playlist import", Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 15), ForeColor = ForeColor };
            var nameHint = new Label { Text = "PLAYLIST NAME", Font = new Font("Segoe UI", 8.0f, FontStyle.Bold), AutoSize = true, Location = new Point(19, 54), ForeColor = LocalfyThemeEngine.Current.Muted };
            // Reads source rather than document, so a null source gets the default name instead of
            // the empty document's Name.
            playlistName.Text = source == null ? "Imported playlist" : source.Name;
            playlistName.MaxLength = 100;
            playlistName.Location = new Point(18, 74); playlistName.Size = new Size(420, 26);
            playlistName.BackColor = LocalfyThemeEngine.Current.Background; playlistName.ForeColor = ForeColor; playlistName.BorderStyle = BorderStyle.FixedSingle;
            var summary = new Label {
                Text = document.MatchedCount + " matched · " + document.UnresolvedCount + " unresolved or skipped. Only existing library tracks can be added; this does not import or copy audio.",
                AutoEllipsis = true,
                Location = new Point(19, 106), Size = new Size(882, 28), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = LocalfyThemeEngine.Current.Muted
            };
            entries.Location = new Point(18, 140); entries.Size = new Size(884, 358);
            entries.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            entries.View = View.Details; entries.FullRowSelect = true; entries.HideSelection = false; entries.CheckBoxes = true; entries.MultiSelect = false;
            entries.BackColor = LocalfyThemeEngine.Current.Background; entries.ForeColor = ForeColor; entries.BorderStyle = BorderStyle.None;
            entries.Columns.Add("Track", 210); entries.Columns.Add("Artist", 150); entries.Columns.Add("Match", 170); entries.Columns.Add("Referenced path", 330);
            // Splits the usable width 24/17/20 percent, with the last column taking the remainder
            // and at least 100. For example, a client width of 904 gives 900 usable: 216, 153 and
            // 180, leaving 351 for the path column.
            entries.SizeChanged += delegate {
                int width = Math.Max(400, entries.ClientSize.Width - 4);
                entries.Columns[0].Width = (int)(width * 0.24);
                entries.Columns[1].Width = (int)(width * 0.17);
                entries.Columns[2].Width = (int)(width * 0.20);
                entries.Columns[3].Width = Math.Max(100, width - entries.Columns[0].Width - entries.Columns[1].Width - entries.Columns[2].Width);
            };
            // Suspends repainting while all rows are added, and is paired with EndUpdate below.
            entries.BeginUpdate();
            foreach (M3uImportRow row in document.Rows) {
                // Title falls back from the match title to the row's hint, then to the file name
                // of the referenced path, for example "C:\Music\a.mp3" gives "a.mp3". A null path
                // yields null here, which becomes "Untitled track" below.
                string rowTitle = row.Match != null ? row.Match.Title : string.IsNullOrWhiteSpace(row.TitleHint) ? System.IO.Path.GetFileName(row.ReferencedPath) : row.TitleHint;
                string artist = row.Match == null ? "" : row.Match.Artist;
                // Tag keeps the source row so SelectedTrackIds can map a checked item back to its
                // match.
                var item = new ListViewItem(rowTitle ?? "Untitled track") { Checked = row.Match != null, Tag = row };
                item.SubItems.Add(artist ?? ""); item.SubItems.Add(row.Status ?? "Unresolved"); item.SubItems.Add(row.ReferencedPath ?? "");
                entries.Items.Add(item);
            }
            entries.EndUpdate();

            var create = new MotionButton("Create playlist", true, false, false) { Location = new Point(744, 526), Size = new Size(158, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            create.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            create.Click += delegate {
                // Counts ids rather than checked boxes, so checking only unmatched rows still
                // shows this message and keeps the dialog open.
                if (string.IsNullOrWhiteSpace(playlistName.Text) || SelectedTrackIds.Count == 0) {
                    MessageBox.Show(this, "Enter a playlist name and keep at least one matched track selected.", "Import needs a name and tracks", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK; Close();
            };
            // The button's DialogResult closes the form with Cancel without a click handler.
            var cancel = new MotionButton("Cancel", false, false, false) { Location = new Point(650, 526), Size = new Size(84, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            var footer = new Label {
                Text = "Checked rows are exact saved paths or exact-content matches linked into the new playlist.",
                AutoEllipsis = true, Location = new Point(19, 526), Size = new Size(610, 34),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = LocalfyThemeEngine.Current.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            Controls.Add(title); Controls.Add(nameHint); Controls.Add(playlistName); Controls.Add(summary); Controls.Add(entries); Controls.Add(footer);
            // Enter runs the Create validation, and Escape cancels.
            Controls.Add(cancel); Controls.Add(create); AcceptButton = create; CancelButton = cancel;
            // Keeps the buttons right-aligned with an 18-pixel margin and a 10-pixel gap, and lets
            // the footer fill the space up to Cancel with a minimum width of 200.
            Resize += delegate {
                create.Left = ClientSize.Width - create.Width - 18;
                cancel.Left = create.Left - cancel.Width - 10;
                footer.Width = Math.Max(200, cancel.Left - footer.Left - 10);
            };
        }
    }
}
