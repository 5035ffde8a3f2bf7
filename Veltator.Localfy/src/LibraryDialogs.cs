/*
 * Library dialogs in the Localfy dialog style. BulkEditForm chooses which metadata fields to set on
 * several tracks at once and whether to add them to a playlist or the queue; BulkEditPolicy does the
 * editing. PlaybackBookmarkCreateForm asks for a bookmark's label and note. LyricsWorkshopForm edits
 * the text of a track's .lrc file and only closes with OK when at least one timed line is present.
 * The value properties read their controls on every call, so callers read them after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class BulkEditForm : Form
    {
        /// <summary>
        /// Each checkbox pairs with the text box of the same name in the next three lines, and
        /// AddField places each pair as one row. Ticking a box only decides whether the caller
        /// applies that field; it does not lock or clear the text box.
        /// </summary>
        private readonly CheckBox applyTitle = new CheckBox(), applyArtist = new CheckBox(), applyAlbum = new CheckBox();
        private readonly CheckBox applyAlbumArtist = new CheckBox(), applyGenre = new CheckBox(), applyYear = new CheckBox();
        private readonly TextBox title = new LocalfyTextBox(), artist = new LocalfyTextBox(), album = new LocalfyTextBox();
        private readonly TextBox albumArtist = new LocalfyTextBox(), genre = new LocalfyTextBox(), year = new LocalfyTextBox();
        /// <summary>
        /// Holds PlaylistChoice items. Index 0 is always the "Don't add to a playlist" entry, which
        /// has an empty Id.
        /// </summary>
        private readonly ComboBox playlist = new ComboBox();
        private readonly CheckBox addToQueue = new CheckBox();

        public bool ApplyTitle { get { return applyTitle.Checked; } }
        public bool ApplyArtist { get { return applyArtist.Checked; } }
        public bool ApplyAlbum { get { return applyAlbum.Checked; } }
        public bool ApplyAlbumArtist { get { return applyAlbumArtist.Checked; } }
        public bool ApplyGenre { get { return applyGenre.Checked; } }
        public bool ApplyYear { get { return applyYear.Checked; } }
        /// <summary>
        /// Trim turns text made only of spaces into "". So a ticked field left blank gives an empty
        /// string rather than null.
        /// </summary>
        public string TitleValue { get { return title.Text.Trim(); } }
        public string ArtistValue { get { return artist.Text.Trim(); } }
        public string AlbumValue { get { return album.Text.Trim(); } }
        public string AlbumArtistValue { get { return albumArtist.Text.Trim(); } }
        public string GenreValue { get { return genre.Text.Trim(); } }
        /// <summary>
        /// A blank year box gives 0, which clears the year on the edited tracks.
        /// </summary>
        public int YearValue
        {
            get
            {
                int parsed;
                // Any text that is not a whole number from 1000 to 9999 also gives 0. For example,
                // " 1987 " trims to 1987 and is returned, while "999" or "abc" give 0. The Apply
                // handler uses the same range, so with ApplyYear ticked the dialog only closes
                // with OK when this value is a valid year or the box is blank.
                return int.TryParse(year.Text.Trim(), out parsed) && parsed >= 1000 && parsed <= 9999 ? parsed : 0;
            }
        }
        /// <summary>
        /// The chosen playlist's Id, or an empty string for "Don't add to a playlist".
        /// </summary>
        public string PlaylistId { get { var choice = playlist.SelectedItem as PlaylistChoice; return choice == null ? "" : choice.Id; } }
        /// <summary>
        /// Independent of the playlist choice, so the caller can be asked to do both, one or
        /// neither.
        /// </summary>
        public bool AddToQueue { get { return addToQueue.Checked; } }

        /// <summary>
        /// count only feeds the heading. playlists may be null, and null entries in it are skipped.
        /// </summary>
        public BulkEditForm(int count, List<Playlist> playlists)
        {
            // Coordinates and sizes below are written for 96 DPI. Dpi scaling enlarges them on
            // higher-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Bulk edit";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(500, 602);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            // Picks the plural from count: 1 gives "Edit 1 track", and 3 or 0 give "Edit 3 tracks"
            // or "Edit 0 tracks".
            Controls.Add(new Label { Text = "Edit " + count + (count == 1 ? " track" : " tracks"), Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14), ForeColor = ForeColor });
            Controls.Add(new Label
            {
                Text = "Tick a field to set it on every selected track. Fields left unticked keep each track's own value.",
                ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = false, Location = new Point(19, 48), Size = new Size(462, 36)
            });
            // Rows are 52 pixels apart.
            AddField("TITLE", applyTitle, title, 92);
            // Each checkbox sits at the given top and its text box 22 pixels lower. The YEAR row,
            // starting at 352, therefore ends its box at 399, just above the playlist label at
            // 410.
            AddField("ARTIST", applyArtist, artist, 144);
            AddField("ALBUM", applyAlbum, album, 196);
            AddField("ALBUM ARTIST", applyAlbumArtist, albumArtist, 248);
            AddField("GENRE", applyGenre, genre, 300);
            AddField("YEAR", applyYear, year, 352);
            // Must follow AddField, which sets every box to 512 characters; this narrows only the
            // year box to four.
            year.MaxLength = 4;

            Controls.Add(new Label { Text = "ADD TO PLAYLIST", ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(19, 410) });
            // DropDownList stops free typing. SelectedItem is then always one of the
            // PlaylistChoice items added here, so the cast in PlaylistId succeeds.
            playlist.DropDownStyle = ComboBoxStyle.DropDownList;
            playlist.FlatStyle = FlatStyle.Flat;
            playlist.BackColor = LocalfyThemeEngine.Current.Background;
            playlist.ForeColor = LocalfyThemeEngine.Current.Text;
            playlist.Location = new Point(18, 430);
            playlist.Size = new Size(464, 25);
            // Added before the loop so it is always index 0, whatever the playlist list holds.
            playlist.Items.Add(new PlaylistChoice("", "Don't add to a playlist"));
            // Playlists keep the order they were passed in. Two playlists with the same name both
            // appear, told apart only by their Id.
            foreach (Playlist item in (playlists ?? new List<Playlist>()).Where(item => item != null))
                playlist.Items.Add(new PlaylistChoice(item.Id, item.Name));
            // Index 0 always exists because of the entry added above, so this cannot throw even
            // with no playlists.
            playlist.SelectedIndex = 0;
            Controls.Add(playlist);

            addToQueue.Text = "Add the selected tracks to the queue";
            addToQueue.ForeColor = ForeColor;
            addToQueue.AutoSize = true;
            addToQueue.Location = new Point(19, 470);
            Controls.Add(addToQueue);

            Controls.Add(new Label
            {
                Text = "Details are saved to this Localfy library. Audio files and embedded tags are left untouched.",
                ForeColor = LocalfyThemeEngine.Current.MutedStrong, Font = new Font("Segoe UI", 8F), AutoEllipsis = true, AutoSize = false,
                Size = new Size(462, 34), Location = new Point(19, 504)
            });

            // Constructed without a DialogResult, so clicking it runs only the Click handler
            // below.
            MotionButton apply = new MotionButton("Apply", true, false, false) { Location = new Point(382, 552), Size = new Size(100, 34) };
            apply.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            // Cancel closes with DialogResult.Cancel directly and skips the year check.
            MotionButton cancel = new MotionButton("Cancel", false, false, false) { DialogResult = DialogResult.Cancel, Location = new Point(292, 552), Size = new Size(82, 34) };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            // As in RecoveryPreviewForm, the button carries no DialogResult: the form closes with
            // OK only once the checks pass, and stays open after a message.
            apply.Click += delegate
            {
                int parsedYear;
                string typedYear = year.Text.Trim();
                // The year is checked only when the YEAR box is ticked and something was typed. A
                // blank, ticked year passes and means "clear the year". For example, "85" fails
                // because it is below 1000, and the message leaves the dialog open with focus on
                // the year box.
                if (ApplyYear && typedYear.Length > 0 && (!int.TryParse(typedYear, out parsedYear) || parsedYear < 1000 || parsedYear > 9999))
                {
                    MessageBox.Show(this, "Enter a four-digit year from 1000 to 9999, or leave it blank to clear the year.", "Year is not valid", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    year.Focus();
                    return;
                }
                // Setting the result before Close lets ShowDialog return OK.
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(cancel); Controls.Add(apply);
            // Enter triggers apply's Click, so keyboard submits go through the same year check.
            // Escape maps to cancel.
            AcceptButton = apply; CancelButton = cancel;
        }

        /// <summary>
        /// Lays out one field row. The label text serves as the checkbox caption and as the text
        /// box's accessible name, so screen readers hear the same word.
        /// </summary>
        private void AddField(string label, CheckBox apply, TextBox box, int top)
        {
            apply.Text = label;
            apply.ForeColor = LocalfyThemeEngine.Current.Muted;
            apply.AutoSize = true;
            apply.Location = new Point(19, top);
            Controls.Add(apply);
            // Caps each metadata value at 512 characters. Only the year box is later narrowed.
            box.MaxLength = 512;
            box.BackColor = LocalfyThemeEngine.Current.Background;
            box.ForeColor = LocalfyThemeEngine.Current.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Location = new Point(18, top + 22);
            box.Size = new Size(464, 25);
            box.AccessibleName = label;
            Controls.Add(box);
        }

        /// <summary>
        /// The ComboBox shows ToString, so the name is displayed while Id travels with it. A null
        /// id becomes "", and a blank name shows as "Untitled playlist".
        /// </summary>
        private sealed class PlaylistChoice
        {
            public readonly string Id;
            private readonly string name;
            public PlaylistChoice(string id, string name) { Id = id ?? ""; this.name = string.IsNullOrWhiteSpace(name) ? "Untitled playlist" : name; }
            public override string ToString() { return name; }
        }
    }

    /// <summary>
    /// Performs no validation. The label can be cleared, so LabelValue may come back as "".
    /// </summary>
    internal sealed class PlaybackBookmarkCreateForm : Form
    {
        private readonly TextBox label = new LocalfyTextBox();
        private readonly TextBox note = new LocalfyTextBox();

        public string LabelValue { get { return label.Text.Trim(); } }
        public string NoteValue { get { return note.Text.Trim(); } }

        /// <summary>
        /// The label starts as "Position m:ss", the same wording the bookmark list uses for a
        /// bookmark without a label.
        /// </summary>
        public PlaybackBookmarkCreateForm(Track track, double positionSeconds)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Add bookmark";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 318);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            // Formatted once so the subtitle and the default label show the same text.
            string position = PlaybackBookmarkPolicy.FormatPosition(positionSeconds);
            // A null track or a blank title shows "Untitled track"; the track is used only for
            // this text.
            string trackTitle = track == null || string.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title;
            Controls.Add(new Label { Text = "Bookmark this moment", Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14), ForeColor = ForeColor });
            Controls.Add(new Label { Text = trackTitle + " · " + position, ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, AutoSize = false, Location = new Point(19, 48), Size = new Size(422, 22) });

            Controls.Add(new Label { Text = "LABEL", ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(19, 84) });
            label.Text = "Position " + position;
            // Caps the label at 100 characters. The note below allows 500.
            label.MaxLength = 100;
            label.BackColor = LocalfyThemeEngine.Current.Background;
            label.ForeColor = LocalfyThemeEngine.Current.Text;
            label.BorderStyle = BorderStyle.FixedSingle;
            label.Location = new Point(18, 104);
            label.Size = new Size(424, 25);
            label.AccessibleName = "Bookmark label";
            Controls.Add(label);

            Controls.Add(new Label { Text = "NOTE (OPTIONAL)", ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(19, 144) });
            note.Multiline = true;
            note.MaxLength = 500;
            note.ScrollBars = ScrollBars.Vertical;
            note.BackColor = LocalfyThemeEngine.Current.Background;
            note.ForeColor = LocalfyThemeEngine.Current.Text;
            note.BorderStyle = BorderStyle.FixedSingle;
            note.Location = new Point(18, 164);
            note.Size = new Size(424, 84);
            note.AccessibleName = "Bookmark note";
            Controls.Add(note);

            // Save carries DialogResult.OK, so it closes at once without running any checks.
            MotionButton save = new MotionButton("Save bookmark", true, false, false) { DialogResult = DialogResult.OK, Location = new Point(312, 268), Size = new Size(130, 34) };
            save.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            MotionButton cancel = new MotionButton("Cancel", false, false, false) { DialogResult = DialogResult.Cancel, Location = new Point(222, 268), Size = new Size(82, 34) };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            Controls.Add(cancel); Controls.Add(save);
            // Enter in the multi-line note starts a new line instead of saving, because a
            // multi-line TextBox with AcceptsReturn takes the key first.
            note.AcceptsReturn = true;
            // Enter in the single-line label box saves the bookmark, while Enter in the note is
            // taken by the note itself.
            AcceptButton = save; CancelButton = cancel;
            // Runs on Shown, once the form is visible, so focus lands reliably. The whole default
            // label is selected, so typing replaces it.
            Shown += delegate { label.Focus(); label.SelectAll(); };
        }
    }

    /// <summary>
    /// Unlike the fixed dialogs above, this form can be resized and maximised. Anchors keep the
    /// editor filling the space and the buttons at the bottom right.
    /// </summary>
    internal sealed class LyricsWorkshopForm : Form
    {
        private readonly TextBox editor = new LocalfyTextBox();

        /// <summary>
        /// The edited text with Windows line endings, as typed.
        /// </summary>
        public string LyricsText { get { return editor.Text; } }

        /// <summary>
        /// A null existingText opens an empty editor, and a null track falls back to placeholder
        /// title and artist text.
        /// </summary>
        public LyricsWorkshopForm(Track track, string existingText)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Edit lyrics";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            // Keeps the window large enough that the editor and the bottom buttons do not overlap.
            MinimumSize = new Size(520, 420);
            ClientSize = new Size(680, 580);
            BackColor = LocalfyThemeEngine.Current.Panel;
            ForeColor = LocalfyThemeEngine.Current.Text;
            Font = new Font("Segoe UI", 9F);
            WindowChrome.UseDarkTitleBar(this);

            string trackTitle = track == null || string.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title;
            string artist = track == null || string.IsNullOrWhiteSpace(track.Artist) ? "Unknown artist" : track.Artist;
            Controls.Add(new Label { Text = "Lyrics workshop", Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14), ForeColor = ForeColor });
            Controls.Add(new Label
            {
                Text = trackTitle + " · " + artist, ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, AutoSize = false,
                Location = new Point(19, 48), Size = new Size(642, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });
            Controls.Add(new Label
            {
                Text = "Start each line with its time, for example [01:23.45] First line. Lines without a time stamp are not shown.",
                ForeColor = LocalfyThemeEngine.Current.MutedStrong, AutoEllipsis = true, AutoSize = false,
                Location = new Point(19, 72), Size = new Size(642, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });

            editor.Multiline = true;
            // AcceptsTab is false, so Tab still moves focus out of the editor. WordWrap is off, so
            // each lyric line stays on one row and scrolls sideways instead.
            editor.AcceptsReturn = true;
            editor.AcceptsTab = false;
            editor.WordWrap = false;
            editor.ScrollBars = ScrollBars.Both;
            // Allows up to 1,048,576 characters.
            editor.MaxLength = 1024 * 1024;
            // A monospaced font keeps the bracketed time stamps aligned in a column.
            editor.Font = new Font("Consolas", 10F);
            editor.BackColor = LocalfyThemeEngine.Current.Background;
            editor.ForeColor = LocalfyThemeEngine.Current.Text;
            editor.BorderStyle = BorderStyle.FixedSingle;
            editor.Location = new Point(18, 102);
            editor.Size = new Size(644, 408);
            // Anchored on all four sides, the editor grows and shrinks with the window.
            editor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            editor.AccessibleName = "Lyrics with time stamps";
            // A TextBox only breaks lines at CR LF, so lone LF or CR endings from other editors are
            // converted first.
            editor.Text = (existingText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
            Controls.Add(editor);

            // Constructed without a DialogResult, so the form only closes with OK through the
            // Click handler below.
            MotionButton save = new MotionButton("Save lyrics", true, false, false) { Location = new Point(550, 526), Size = new Size(112, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            save.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText);
            MotionButton cancel = new MotionButton("Cancel", false, false, false) { DialogResult = DialogResult.Cancel, Location = new Point(460, 526), Size = new Size(82, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
            // Text with no timed line would show as an unreadable lyrics file, so it is refused
            // here and the editor stays open.
            save.Click += delegate
            {
                // Parses the current text with the same parser used for lyrics. An empty result,
                // including an empty editor, means no line carries a time stamp.
                if (!LyricsSupport.ParseText(editor.Text).Any())
                {
                    MessageBox.Show(this, "Add at least one line that starts with a time stamp such as [00:12.00].", "No timed lines", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    editor.Focus();
                    return;
                }
                // Setting the result before Close makes ShowDialog return OK, and the caller then
                // reads LyricsText.
                DialogResult = DialogResult.OK; Close();
            };
            // Both buttons are added only after their handlers are attached.
            Controls.Add(cancel); Controls.Add(save);
            // No AcceptButton: Enter belongs to the editor. Escape cancels.
            CancelButton = cancel;
            // The caret starts at the top instead of the whole text being selected, so a first
            // keystroke cannot replace the lyrics.
            Shown += delegate { editor.Focus(); editor.Select(0, 0); };
        }
    }
}
