/*
 * Shows a fixed-size dialog for editing a track's title, artist, album, album artist, genre, year
 * and cover-art path. The constructor fills each box from the given track. AddField lays out most
 * rows at a given vertical offset. The artwork row is built by hand because it shares its line
 * with a file-picker button. The read-only properties return the trimmed box text when they are
 * read, so the caller reads them after the dialog closes. Save checks the year before the dialog
 * can close with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class EditForm : Form
    {
        /// <summary>
        /// Each property reads its box again on every call, so it reflects the current text.
        /// Whitespace-only input comes back as an empty string.
        /// </summary>
        public string TrackTitle { get { return title.Text.Trim(); } }
        public string Artist { get { return artist.Text.Trim(); } }
        public string Album { get { return album.Text.Trim(); } }
        public string AlbumArtist { get { return albumArtist.Text.Trim(); } }
        public string Genre { get { return genre.Text.Trim(); } }
        public string ArtworkPath { get { return artwork.Text.Trim(); } }
        /// <summary>
        /// Year uses the same 1000 to 9999 range as the Save check. Blank or out-of-range text
        /// yields 0, the value the constructor shows as an empty box. For example, "1987 " gives
        /// 1987 and "87" gives 0.
        /// </summary>
        public int Year
        {
            get
            {
                int parsed;
                return int.TryParse(year.Text.Trim(), out parsed) && parsed >= 1000 && parsed <= 9999 ? parsed : 0;
            }
        }

        /// <summary>
        /// The boxes are created once and configured later. Because they are readonly, the
        /// properties always read the same controls that AddField placed.
        /// </summary>
        private readonly TextBox title = new LocalfyTextBox();
        private readonly TextBox artist = new LocalfyTextBox();
        private readonly TextBox album = new LocalfyTextBox();
        private readonly TextBox albumArtist = new LocalfyTextBox();
        private readonly TextBox genre = new LocalfyTextBox();
        private readonly TextBox year = new LocalfyTextBox();
        private readonly TextBox artwork = new LocalfyTextBox();

        public EditForm(Track track)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Track details";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(480, 526);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            // Rows are 60 pixels apart: the label sits at the offset and its 25-pixel box sits 20
            // pixels below it.
            AddField("TITLE", title, track.Title, 12);
            AddField("ARTIST", artist, track.Artist, 72);
            AddField("ALBUM", album, track.Album, 132);
            AddField("ALBUM ARTIST", albumArtist, track.AlbumArtist, 192);
            AddField("GENRE", genre, track.Genre, 252);
            // A stored year of 0 is shown as blank, so an unchanged blank field saves back as 0
            // through Year.
            AddField("YEAR", year, track.Year == 0 ? "" : track.Year.ToString(), 312);

            Label artLabel = new Label
            {
                Text = "COVER ART",
                ForeColor = LocalfyThemeEngine.Current.Muted,
                AutoSize = true,
                Location = new Point(19, 372)
            };
            Controls.Add(artLabel);
            artwork.Text = track.ArtworkPath;
            artwork.BackColor = LocalfyThemeEngine.Current.Background;
            artwork.ForeColor = LocalfyThemeEngine.Current.Text;
            artwork.BorderStyle = BorderStyle.FixedSingle;
            artwork.Location = new Point(18, 392);
            artwork.Size = new Size(342, 25);
            // Paths get a 1024-character limit, while AddField caps the other fields at 512. The
            // box is narrower to leave room for the Choose button.
            artwork.MaxLength = 1024;
            Controls.Add(artwork);
            MotionButton choose = new MotionButton("Choose…", false, false, false)
            {
                Location = new Point(370, 390),
                Size = new Size(92, 29)
            };
            choose.SetBaseStyle(LocalfyThemeEngine.Current.Surface, LocalfyThemeEngine.Current.Text);
            // The picker replaces the path only when the user confirms. Cancelling keeps whatever
            // was typed. The "All files" filter lets any file through, and the file is not opened
            // here.
            choose.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Filter = "Artwork images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
                })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        artwork.Text = dialog.FileName;
                    }
                }
            };
            Controls.Add(choose);

            Label note = new Label
            {
                Text = "Details are saved to this Localfy library. Audio files and embedded tags are left untouched.",
                ForeColor = LocalfyThemeEngine.Current.MutedStrong,
                Font = new Font("Segoe UI", 8F),
                AutoEllipsis = true,
                AutoSize = false,
                Size = new Size(444, 34),
                Location = new Point(19, 424)
            };
            Controls.Add(note);

            MotionButton save = new MotionButton("Save details", true, false, false)
            {
                Location = new Point(346, 476),
                Size = new Size(116, 34)
            };
            save.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            // As in BulkEditForm, the button carries no DialogResult: the form closes with OK only
            // once the year is valid, so an invalid year keeps the dialog open. For example,
            // "20245" shows the message and refocuses the year box, while a blank year closes
            // with Year returning 0.
            save.Click += delegate
            {
                int parsedYear;
                string typedYear = year.Text.Trim();
                if (typedYear.Length > 0
                    && (!int.TryParse(typedYear, out parsedYear) || parsedYear < 1000 || parsedYear > 9999))
                {
                    MessageBox.Show(this, "Enter a four-digit year from 1000 to 9999, or leave it blank.",
                        "Year is not valid", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    year.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(save);
            // With Save as AcceptButton, pressing Enter goes through the same year check.
            AcceptButton = save;
        }

        /// <summary>
        /// Places a label at the given top offset and its box 20 pixels below it. A null value
        /// becomes empty text, and each box is capped at 512 characters.
        /// </summary>
        private void AddField(string label, TextBox box, string value, int top)
        {
            Label field = new Label
            {
                Text = label,
                ForeColor = LocalfyThemeEngine.Current.Muted,
                AutoSize = true,
                Location = new Point(19, top)
            };
            Controls.Add(field);
            box.Text = value ?? "";
            box.MaxLength = 512;
            box.BackColor = LocalfyThemeEngine.Current.Background;
            box.ForeColor = LocalfyThemeEngine.Current.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Location = new Point(18, top + 20);
            box.Size = new Size(444, 25);
            Controls.Add(box);
        }
    }
}
