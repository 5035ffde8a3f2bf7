/*
 * Builds a library health dialog that shows missing tracks and then duplicate groups in one list,
 * capped at 1000 rows in total. Missing tracks fill the cap first. Because missing rows come first
 * and in order, a list index below the missing count is also an index into the missing list. The
 * dialog reports the user's choice through distinct results: Yes with SelectedMissingTrack after
 * Locate, Retry with SelectedFolder after a folder is picked, and Cancel from Close or Escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy {
    internal sealed class LibraryHealthForm : Form {
        /// <summary>
        /// Set only on the path that closes with DialogResult.Retry.
        /// </summary>
        public string SelectedFolder { get; private set; }
        /// <summary>
        /// Set only on the path that closes with DialogResult.Yes.
        /// </summary>
        public Track SelectedMissingTrack { get; private set; }

        public LibraryHealthForm(IList<Track> missing, IList<DuplicateGroup> duplicates) {
            AutoScaleDimensions = new SizeF(96f, 96f);
            // Copies the inputs into lists, treating null as empty, so Count and indexing stay
            // stable while the dialog is open.
            var missingRows = missing == null ? new List<Track>() : missing.ToList();
            var duplicateRows = duplicates == null ? new List<DuplicateGroup>() : duplicates.ToList();
            Text = "Library health";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false; MaximizeBox = true;
            MinimumSize = new Size(760, 420); ClientSize = new Size(900, 540);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LocalfyThemeEngine.Current.Panel; ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9f); WindowChrome.UseDarkTitleBar(this);

            var title = new Label { Text = "Library health", Font = new Font("Segoe UI Semibold", 17f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 16), ForeColor = ForeColor };
            var summary = new Label {
                Text = missingRows.Count + " missing tracks · " + duplicateRows.Count + " duplicate groups · exact audio matching only",
                AutoEllipsis = true, Location = new Point(20, 50), Size = new Size(860, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = LocalfyThemeEngine.Current.Muted
            };
            var list = new ListView {
                Location = new Point(18, 88), Size = new Size(864, 360),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                BackColor = LocalfyThemeEngine.Current.Background, ForeColor = ForeColor, BorderStyle = BorderStyle.None
            };
            list.Columns.Add("Check", 130); list.Columns.Add("Track / group", 245); list.Columns.Add("Location or artist · album", 370); list.Columns.Add("Items", 80);
            list.SizeChanged += delegate {
                int width = Math.Max(400, list.ClientSize.Width - 4);
                // Splits the usable width 16/28/46 percent, with the Items column taking the rest
                // and at least 45. For example, 900 usable pixels gives 144, 252 and 414, leaving
                // 90.
                list.Columns[0].Width = (int)(width * 0.16); list.Columns[1].Width = (int)(width * 0.28); list.Columns[2].Width = (int)(width * 0.46);
                list.Columns[3].Width = Math.Max(45, width - list.Columns[0].Width - list.Columns[1].Width - list.Columns[2].Width);
            };
            list.BeginUpdate();
            // Shows at most 1000 missing tracks, and they occupy indices 0 onward.
            foreach (Track track in missingRows.Take(1000)) {
                list.Items.Add(new ListViewItem(new[] { "Missing file", track.Title ?? "Untitled track", track.Path ?? "No managed path", "1" }));
            }
            // Duplicate groups get only the rows left under the 1000 cap. For example, 950 missing
            // tracks leave room for 50 groups, while 1200 missing tracks leave none.
            foreach (DuplicateGroup group in duplicateRows.Take(Math.Max(0, 1000 - Math.Min(1000, missingRows.Count)))) {
                // The first track supplies the title and the "artist · album" detail. An empty
                // group falls back to the group's own Title with a blank detail.
                Track first = group.Tracks.FirstOrDefault();
                string groupTitle = first == null ? group.Title : first.Title;
                string detail = first == null ? "" : (first.Artist ?? "") + " · " + (first.Album ?? "");
                list.Items.Add(new ListViewItem(new[] { group.Kind, groupTitle, detail, group.Tracks.Count.ToString() }));
            }
            list.EndUpdate();

            var locate = new MotionButton("Locate selected…", false, false, false) { Location = new Point(493, 492), Size = new Size(142, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Enabled = false, AccessibleName = "Locate the selected missing audio file" };
            locate.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            // Locate is enabled only when the selected row lies in the missing-track block, that
            // is, below missingRows.Count.
            list.SelectedIndexChanged += delegate { locate.Enabled = list.SelectedIndices.Count > 0 && list.SelectedIndices[0] < missingRows.Count; };
            locate.Click += delegate {
                // Repeats the range check, so a click with no selection or with a duplicate row
                // selected returns without closing.
                int index = list.SelectedIndices.Count == 0 ? -1 : list.SelectedIndices[0];
                if (index < 0 || index >= missingRows.Count) return;
                SelectedMissingTrack = missingRows[index]; DialogResult = DialogResult.Yes; Close();
            };
            var note = new Label {
                Text = "Duplicate entries are review hints only. Localfy does not merge or delete tracks. Folder scans find exact-hash matches; review and confirm links before updating the library.",
                AutoEllipsis = true,
                Location = new Point(19, 461), Size = new Size(620, 44),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = LocalfyThemeEngine.Current.Muted
            };
            // Scanning a folder is offered only when at least one track is missing.
            var preview = new MotionButton("Preview folder repair…", true, false, false) { Location = new Point(645, 492), Size = new Size(146, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Enabled = missingRows.Count > 0 };
            preview.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            preview.Click += delegate {
                // Cancelling the folder picker leaves this dialog open, and the using block
                // disposes the picker either way.
                using (var dialog = new FolderBrowserDialog { Description = "Choose a folder to scan for exact copies of missing tracks" }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) { SelectedFolder = dialog.SelectedPath; DialogResult = DialogResult.Retry; Close(); }
                }
            };
            var close = new MotionButton("Close", false, false, false) { Location = new Point(800, 492), Size = new Size(82, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            close.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            Controls.Add(title); Controls.Add(summary); Controls.Add(list); Controls.Add(note);
            // No AcceptButton is set, so Enter never picks an action; Escape maps to Close.
            Controls.Add(locate); Controls.Add(preview); Controls.Add(close); CancelButton = close;
            // Right-aligns the three buttons with 10-pixel gaps and lets the note fill the space
            // left of Locate, with a minimum width of 220.
            Resize += delegate {
                summary.Width = Math.Max(200, ClientSize.Width - 40);
                close.Left = ClientSize.Width - close.Width - 18;
                preview.Left = close.Left - preview.Width - 10;
                locate.Left = preview.Left - locate.Width - 10;
                note.Width = Math.Max(220, locate.Left - note.Left - 14);
            };
        }
    }
}
