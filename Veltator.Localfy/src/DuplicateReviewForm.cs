/*
 * Shows a resizable dialog that lists groups of duplicate tracks and changes nothing. The
 * constructor copies the incoming groups once, so the heading, the row loop and the footer all use
 * the same count. Each group becomes one row with four columns: its kind, up to three track
 * titles, the first track's artist and album, and the number of copies. Nothing is kept after
 * construction. The Close button is also the form's cancel button, so pressing Escape closes the
 * dialog the same way.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class DuplicateReviewForm : Form
    {
        public DuplicateReviewForm(IList<DuplicateGroup> groups)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Copying into a list turns a null argument into the empty case. It also lets Count be
            // read several times without enumerating the caller's collection again.
            List<DuplicateGroup> visible = groups == null
                ? new List<DuplicateGroup>()
                : groups.ToList();
            Text = "Duplicate review";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            MinimumSize = new Size(760, 420);
            ClientSize = new Size(880, 520);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            // The heading text depends on the count: 0 gives the no-candidates text, 1 gives "1
            // group to review" and 7 gives "7 groups to review".
            Label heading = new Label
            {
                Text = visible.Count == 0
                    ? "No duplicate candidates found"
                    : visible.Count + (visible.Count == 1 ? " group to review" : " groups to review"),
                Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 16),
                ForeColor = ForeColor
            };
            Label explanation = new Label
            {
                Text = "Exact matches share the same file hash. Possible matches share title, artist and album but have different file content. Review recordings manually; Localfy does not merge or delete anything.",
                AutoEllipsis = true,
                AutoSize = false,
                Location = new Point(19, 48),
                Size = new Size(820, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = LocalfyThemeEngine.Current.Muted
            };
            ListView list = new ListView
            {
                Location = new Point(18, 94),
                Size = new Size(844, 352),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = LocalfyThemeEngine.Current.Background,
                ForeColor = ForeColor,
                BorderStyle = BorderStyle.None,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            list.Columns.Add("Review", 230);
            list.Columns.Add("Tracks", 260);
            list.Columns.Add("Artist · album", 245);
            list.Columns.Add("Copies", 80);
            // BeginUpdate suspends repainting while up to 500 rows are added, and EndUpdate must
            // follow or the list stays frozen.
            list.BeginUpdate();
            // Only the first 500 groups become rows. The footer tests the same 500, so the two
            // limits must be changed together.
            foreach (DuplicateGroup group in visible.Take(500))
            {
                // For example, five tracks titled "A", "B", blank, "D" and "E" give "A · B ·
                // Untitled track · +2".
                string names = string.Join(" · ", group.Tracks
                    .Take(3)
                    .Select(track => string.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title)
                    .ToArray());
                if (group.Tracks.Count > 3)
                {
                    names += " · +" + (group.Tracks.Count - 3);
                }
                // Artist and album come from the first track only. A group with no tracks gets an
                // empty context cell and shows 0 in Copies.
                Track first = group.Tracks.FirstOrDefault();
                string context = first == null
                    ? ""
                    : (string.IsNullOrWhiteSpace(first.Artist) ? "Unknown artist" : first.Artist)
                        + " · " + (string.IsNullOrWhiteSpace(first.Album) ? "Unknown album" : first.Album);
                // The cell order must match the four columns added above.
                list.Items.Add(new ListViewItem(new[] { group.Kind, names, context, group.Tracks.Count.ToString() }));
            }
            list.EndUpdate();

            Label footer = new Label
            {
                Text = visible.Count > 500 ? "Showing the first 500 groups. Nothing has been changed." : "Nothing has been changed.",
                AutoSize = true,
                Location = new Point(19, 468),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                ForeColor = LocalfyThemeEngine.Current.Muted
            };
            // With DialogResult set to Cancel and the button assigned as CancelButton, both the
            // button and Escape close the form with Cancel.
            MotionButton close = new MotionButton("Close", false, false, false)
            {
                Location = new Point(766, 460),
                Size = new Size(96, 34),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };
            close.SetBaseStyle(LocalfyThemeEngine.Current.Surface, LocalfyThemeEngine.Current.Text);

            Controls.Add(heading);
            Controls.Add(explanation);
            Controls.Add(list);
            Controls.Add(footer);
            Controls.Add(close);
            CancelButton = close;
        }
    }
}
