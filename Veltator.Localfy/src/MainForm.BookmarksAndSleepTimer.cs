/*
 * Lets a user save playback bookmarks, list them and jump back to them. Also runs a sleep timer
 * that pauses at a deadline or follows one album, restyles synced lyric labels, applies
 * progress-bar seeks and hashes audio files with SHA-256. Bookmarks go to the front of
 * catalog.PlaybackBookmarks and are saved with SaveCatalog. The dialog and the add and jump paths
 * all read the position through ReadPlaybackPosition and write it back through the late-bound
 * currentPosition property. The sleep-timer methods share the sleepTimer* fields and
 * sleepTimerClock, so StopSleepTimer must reset every one of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Media;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// When final is set, one of the two shared lyric fonts is used: bold picks lyricActiveFont
        /// and any other style picks lyricInactiveFont. Otherwise a new font is built only when the
        /// size moves by at least 0.04 pt or the style changes, so 12.00 to 12.03 keeps the current
        /// font. A replaced font is disposed unless it is one of the shared fonts, which this
        /// method never owns.
        /// </summary>
        void SetLyricsLabelStyle(Label label, Color color, float size, FontStyle style, bool final)
        {
            if (label.ForeColor != color) label.ForeColor = color;
            Font target = null;
            if (final)
                target = style == FontStyle.Bold ? lyricActiveFont : lyricInactiveFont;
            Font previous = label.Font;
            if (target != null) {
                if (!ReferenceEquals(previous, target)) {
                    label.Font = target;
                    if (!ReferenceEquals(previous, lyricInactiveFont) && !ReferenceEquals(previous, lyricActiveFont)) previous.Dispose();
                }
            }
            else if (Math.Abs(previous.Size - size) >= 0.04F || previous.Style != style) {
                label.Font = new Font(lyricInactiveFont.FontFamily, size, style, GraphicsUnit.Point);
                if (!ReferenceEquals(previous, lyricInactiveFont) && !ReferenceEquals(previous, lyricActiveFont)) previous.Dispose();
            }
        }
        /// <summary>
        /// Releases a label's own font, for example when the label is discarded, but leaves the two
        /// shared lyric fonts alone because other labels may still hold them.
        /// </summary>
        void DisposeLyricsLabelFont(Label label)
        {
            if (label == null) return;
            Font font = label.Font;
            if (!ReferenceEquals(font, lyricInactiveFont) && !ReferenceEquals(font, lyricActiveFont)) font.Dispose();
        }
        /// <summary>
        /// Blends each RGB channel linearly and returns an opaque colour, because the alpha of both
        /// inputs is dropped. For example, red 100 to 200 at progress 0.25 gives 100 + 25 = 125.
        /// Progress should stay within 0 to 1, since values outside that can push a channel past
        /// 0–255, which Color.FromArgb rejects.
        /// </summary>
        static Color InterpolateLyricsColor(Color from, Color to, float progress)
        {
            int red = from.R + (int)Math.Round((to.R - from.R) * progress);
            int green = from.G + (int)Math.Round((to.G - from.G) * progress);
            int blue = from.B + (int)Math.Round((to.B - from.B) * progress);
            return Color.FromArgb(red, green, blue);
        }
        /// <summary>
        /// Reads currentPosition by late binding on controls. It returns 0 when there are no
        /// controls, when the call throws, or when the value is NaN or infinite, and it clamps
        /// negative values to 0, so callers always get a usable number of seconds.
        /// </summary>
        double ReadPlaybackPosition()
        {
            try { if (controls == null) return 0; double value = Convert.ToDouble(controls.GetType().InvokeMember("currentPosition", System.Reflection.BindingFlags.GetProperty, null, controls, null)); return double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Max(0, value); }
            catch { return 0; }
        }
        void CommitSeek()
        {
            // Maps the progress bar onto the duration, e.g. 240 s with Value 500 of Maximum 1000
            // gives 120 s. With no known duration it keeps the current position and skips the
            // write below.
            double position = currentDuration > 0 ? currentDuration * progressBar.Value / progressBar.Maximum : ReadPlaybackPosition();
            try { if (media != null && currentDuration > 0) controls.GetType().InvokeMember("currentPosition", System.Reflection.BindingFlags.SetProperty, null, controls, new object[] { position }); } catch { }
            // The listening session gets the new position as its baseline, so the jump is measured
            // from the seek point.
            if (listeningSession != null) listeningSession.ResetPositionBaseline(position);
            // The seeking flag is cleared only after the position is written, and the elapsed
            // labels are updated at the same point.
            seeking = false; elapsedLabel.Text = FormatTime(position);
            if (nowPlayingProgressBar != null) { nowPlayingProgressBar.Value = progressBar.Value; nowPlayingElapsedLabel.Text = FormatTime(position); }
            UpdateLyricsAtPosition(position, true, true);
            UpdateLyricsPlaybackTimer();
            RefreshMiniPlayerProgress();
        }
        /// <summary>
        /// Saves a bookmark at the current position after asking for a label and note. The track
        /// and a finite, positive duration must be known first; otherwise the user gets a message
        /// and nothing is stored.
        /// </summary>
        void AddPlaybackBookmark()
        {
            Track track = CurrentTrack();
            double position = ReadPlaybackPosition();
            if (track == null || currentDuration <= 0 || double.IsNaN(currentDuration) || double.IsInfinity(currentDuration)) { MessageBox.Show(this, "Play a track and wait for its duration to load before saving a bookmark.", "Bookmark unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!PlaybackBookmarkPolicy.IsValidPosition(position, currentDuration))
            {
                // MaximumPositionSeconds is seven days, so this chooses between the too-far message and
                // the past-the-end message.
                string message = position > PlaybackBookmarkPolicy.MaximumPositionSeconds
                    ? "Bookmarks support positions up to seven days in a track."
                    : "Choose a position before the end of the track.";
                MessageBox.Show(this, message, "Bookmark unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var form = new PlaybackBookmarkCreateForm(track, position))
            {
                if (DialogMotion.ShowDialog(form, this) != DialogResult.OK) return;
                PlaybackBookmark bookmark = PlaybackBookmarkPolicy.Create(track, position, currentDuration, form.LabelValue, form.NoteValue);
                // PlaybackBookmarkPolicy.Create may decline the input, and in that case nothing is
                // stored or saved.
                if (bookmark == null) return;
                if (catalog.PlaybackBookmarks == null) catalog.PlaybackBookmarks = new List<PlaybackBookmark>();
                // New bookmarks go to the front, so taking 300 keeps the newest 300 and drops the
                // oldest ones.
                catalog.PlaybackBookmarks.Insert(0, bookmark);
                catalog.PlaybackBookmarks = catalog.PlaybackBookmarks.Take(PlaybackBookmarkPolicy.MaximumBookmarks).ToList();
                SaveCatalog(); status.Text = "Playback bookmark saved · " + FormatTime(position);
            }
        }
        /// <summary>
        /// Places the buttons left to right and wraps them into rows pinned to the bottom margin,
        /// then stretches the list to fill the space above them. Each button is as wide as its text
        /// plus 24 (at least 80 and at most the available width), and it is as tall as the larger
        /// of 34 and the font height plus 14.
        /// </summary>
        static void LayoutDialogActions(Form form, Control list, params Button[] actions)
        {
            const int margin = 20, gap = 8; var height = Math.Max(34, actions.Max(button => button.Font.Height + 14));
            var available = Math.Max(1, form.ClientSize.Width - margin * 2);
            var placements = new List<Rectangle>();
            int x = 0, row = 0;
            foreach (var button in actions)
            {
                int preferred = Math.Min(available, Math.Max(80, TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 24));
                // A button wraps only when its row already holds another button, so a single wide
                // button still gets a row of its own.
                if (x > 0 && x + preferred > available) { x = 0; row++; }
                placements.Add(new Rectangle(margin + x, row * (height + gap), preferred, height)); x += preferred + gap;
            }
            // Rows are measured upward from the bottom margin. For example, two rows of height 34
            // with gap 8 take 2 × 42 − 8 = 76 pixels.
            int top = form.ClientSize.Height - margin - ((row + 1) * (height + gap) - gap);
            for (int i = 0; i < actions.Length; i++) { var rect = placements[i]; rect.Offset(0, top); actions[i].Anchor = AnchorStyles.Left | AnchorStyles.Top; actions[i].Bounds = rect; }
            list.SetBounds(margin, list.Top, available, Math.Max(1, top - gap - list.Top));
            var listView = list as ListView;
            if (listView != null && listView.Columns.Count > 0)
            {
                // Columns are rescaled in proportion to their current widths to fit the client
                // width, less the scroll bar. With widths 250, 210, 90 and 190 (total 740) and 370
                // pixels available, they become 125, 105 and 45, and the last column takes what is
                // left.
                int total = listView.Columns.Cast<ColumnHeader>().Sum(column => Math.Max(1, column.Width));
                int columnSpace = Math.Max(1, listView.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                int remaining = columnSpace;
                for (int i = 0; i < listView.Columns.Count; i++)
                {
                    // The last column gets the remainder, so rounding never leaves a gap or forces
                    // a horizontal scroll.
                    int width = i == listView.Columns.Count - 1 ? remaining : Math.Min(remaining, Math.Max(1, (int)Math.Round(columnSpace * listView.Columns[i].Width / (double)total)));
                    listView.Columns[i].Width = Math.Max(1, width); remaining -= width;
                }
            }
        }
        /// <summary>
        /// Shows a modal dialog listing saved bookmarks, newest first, with actions to add one at
        /// the current position, jump to one and remove one. Each change is saved at once and
        /// redrawn through refill.
        /// </summary>
        void ShowPlaybackBookmarks()
        {
            if (catalog.PlaybackBookmarks == null) catalog.PlaybackBookmarks = new List<PlaybackBookmark>();
            using (Form form = new Form())
            {
                form.Text = "Playback bookmarks"; form.StartPosition = FormStartPosition.CenterParent; form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                form.MinimumSize = new Size(620, 400); form.Size = new Size(820, 520); form.BackColor = Black; form.ForeColor = UiText; form.Font = Font;
                var title = new Label { Text = "Playback bookmarks", Font = new Font("Segoe UI Semibold", 19F, FontStyle.Bold), ForeColor = UiText, AutoSize = true, Location = new Point(20, 16) };
                var hint = new Label { Text = "Saved positions stay with this profile and refer to your local tracks.", ForeColor = Muted, AutoSize = true, Location = new Point(22, 50) };
                using (var list = new ListView())
                using (var add = MakeButton("Bookmark current position", true))
                using (var jump = MakeButton("Jump to bookmark", false))
                using (var remove = MakeButton("Remove", false))
                using (var close = MakeButton("Done", false))
                {
                    list.Location = new Point(20, 82); list.Size = new Size(760, 340); list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    list.View = View.Details; list.FullRowSelect = true; list.HideSelection = false; list.MultiSelect = false; list.BorderStyle = BorderStyle.None; list.BackColor = Panel; list.ForeColor = UiText; list.Font = new Font("Segoe UI", 9F);
                    list.Columns.Add("BOOKMARK", 250); list.Columns.Add("TRACK", 210); list.Columns.Add("POSITION", 90); list.Columns.Add("NOTE", 190);
                    Action refill = null; Func<PlaybackBookmark> selected = () => list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as PlaybackBookmark;
                    // OK is set and the dialog closed before jumping, so choosing a bookmark
                    // always ends the dialog, even when the jump then reports a missing file.
                    Action jumpSelected = () => { var bookmark = selected(); if (bookmark == null) return; form.DialogResult = DialogResult.OK; form.Close(); JumpToPlaybackBookmark(bookmark); };
                    // Bookmarks are redrawn sorted by CreatedUtc, whatever order they have in the
                    // catalog. A bookmark without a label is shown by its formatted position, and
                    // the first row is selected so Jump works without a click.
                    refill = () => { list.BeginUpdate(); try { list.Items.Clear(); foreach (var bookmark in catalog.PlaybackBookmarks.OrderByDescending(item => item.CreatedUtc)) list.Items.Add(new ListViewItem(new[] { bookmark.Label ?? "Position " + FormatTime(bookmark.PositionSeconds), bookmark.TrackTitle ?? "", FormatTime(bookmark.PositionSeconds), bookmark.Note ?? "" }) { Tag = bookmark }); if (list.Items.Count > 0) list.Items[0].Selected = true; } finally { list.EndUpdate(); } };
                    add.Location = new Point(20, 436); add.Size = new Size(194, 34); add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                    // This check caps the position at the largest catalog duration among tracks
                    // with the same Id, and uses currentDuration when none match. It then asks for
                    // details, inserts at the front with the same 300-entry cap and refreshes the
                    // list.
                    add.Click += (sender, e) => { var current = CurrentTrack(); double value = ReadPlaybackPosition(); if (current == null || currentDuration <= 0 || value > catalog.Tracks.Where(item => string.Equals(item.Id, current.Id, StringComparison.OrdinalIgnoreCase)).Select(item => item.DurationSeconds).DefaultIfEmpty(currentDuration).Max()) { MessageBox.Show(form, "Play the bookmarked track and let its position finish updating first.", "Bookmark unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } using (var create = new PlaybackBookmarkCreateForm(current, value)) if (DialogMotion.ShowDialog(create, form) == DialogResult.OK) { var newBookmark = PlaybackBookmarkPolicy.Create(current, value, currentDuration, create.LabelValue, create.NoteValue); if (newBookmark != null) { catalog.PlaybackBookmarks.Insert(0, newBookmark); catalog.PlaybackBookmarks = catalog.PlaybackBookmarks.Take(PlaybackBookmarkPolicy.MaximumBookmarks).ToList(); SaveCatalog(); refill(); } } };
                    jump.Location = new Point(224, 436); jump.Size = new Size(148, 34); jump.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                    jump.Click += (sender, e) => jumpSelected();
                    remove.Location = new Point(382, 436); remove.Size = new Size(98, 34); remove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                    // The bookmark is removed by reference, since the row Tag holds the very
                    // object in the catalog list.
                    remove.Click += (sender, e) => { var bookmark = selected(); if (bookmark == null) return; catalog.PlaybackBookmarks.Remove(bookmark); SaveCatalog(); refill(); };
                    // Giving Done a Cancel result and making it the CancelButton lets both a click
                    // and Escape end the modal loop.
                    close.Location = new Point(694, 436); close.Size = new Size(86, 34); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; close.DialogResult = DialogResult.Cancel;
                    list.DoubleClick += (sender, e) => jumpSelected();
                    Action layout = () => { LayoutDialogActions(form, list, add, jump, remove, close); };
                    form.Controls.Add(title); form.Controls.Add(hint); form.Controls.Add(list); form.Controls.Add(add); form.Controls.Add(jump); form.Controls.Add(remove); form.Controls.Add(close); form.CancelButton = close;
                    // Layout runs on every resize and on load, and once before showing, so the
                    // buttons wrap and the list fits from the first frame.
                    form.Resize += (sender, e) => layout(); form.Load += (sender, e) => layout();
                    layout(); refill(); DialogMotion.ShowDialog(form, this);
                    // Controls do not dispose the fonts they are given.
                    title.Font.Dispose(); list.Font.Dispose();
                }
            }
        }
        /// <summary>
        /// Looks up the bookmarked track by Id, ignoring case, and refuses if its file is gone. If
        /// that track is already loaded, it seeks in place; otherwise it queues the track and
        /// starts it, handing the position over through the pending fields.
        /// </summary>
        void JumpToPlaybackBookmark(PlaybackBookmark bookmark)
        {
            if (bookmark == null) return;
            Track track = catalog.Tracks.FirstOrDefault(item => string.Equals(item.Id, bookmark.TrackId, StringComparison.OrdinalIgnoreCase));
            if (track == null || string.IsNullOrWhiteSpace(track.Path) || !File.Exists(track.Path)) { MessageBox.Show(this, "The bookmarked audio file is missing. Use Locate missing file for this track, then try again.", "Track unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Track current = CurrentTrack();
            if (string.Equals(current == null ? "" : current.Id, track.Id, StringComparison.OrdinalIgnoreCase) && currentDuration > 0 && media != null)
            {
                // The target is clamped to between 0 and 0.1 s before the end. For example, a 250
                // s bookmark in a 200 s track goes to 199.9 s.
                double target = Math.Max(0, Math.Min(Math.Max(0, currentDuration - .1), bookmark.PositionSeconds));
                try { controls.GetType().InvokeMember("currentPosition", System.Reflection.BindingFlags.SetProperty, null, controls, new object[] { target }); if (listeningSession != null) listeningSession.ResetPositionBaseline(target); UpdateProgressDisplay(target); UpdateLyricsAtPosition(target, true, true); status.Text = "Jumped to bookmark · " + FormatTime(target); }
                catch (Exception exception) { status.Text = "Could not jump to bookmark: " + exception.GetBaseException().Message; }
                return;
            }
            int existing = currentQueue.FindIndex(item => item != null && string.Equals(item.Id, track.Id, StringComparison.OrdinalIgnoreCase));
            // A track that isn't queued yet is inserted right after the current entry, or at 0 in
            // an empty queue. For example, with 5 entries and queueIndex 2 it goes to index 3, and
            // a queueIndex of −1 gives 0.
            if (existing < 0) { int insertion = currentQueue.Count == 0 ? 0 : Math.Max(0, Math.Min(currentQueue.Count, queueIndex + 1)); currentQueue.Insert(insertion, track); existing = insertion; }
            // The bookmark's track id and position are stored in the pending fields, and
            // suppressResumeForNextStart is set, before StartCurrent is called.
            queueIndex = existing; pendingBookmarkTrackId = track.Id; pendingBookmarkPosition = bookmark.PositionSeconds; suppressResumeForNextStart = true; StartCurrent();
            status.Text = "Opening bookmark · " + track.Title;
        }
        /// <summary>
        /// Abort from the dialog cancels a running timer, and OK starts either the album-end mode
        /// or a countdown. Any other result leaves the timer as it was.
        /// </summary>
        void ShowSleepTimer()
        {
            bool active = sleepTimerClock.Enabled;
            using (var form = new SleepTimerForm(active, SleepTimerRemainingLabel(), sleepTimerStopAtAlbumEnd))
            {
                var result = DialogMotion.ShowDialog(form, this);
                // The preloaded next track is asked for again, as the album rule may now allow a
                // different one.
                if (result == DialogResult.Abort) { StopSleepTimer(false, "Sleep timer cancelled"); RefreshNextTrackBuffer(); return; }
                if (result != DialogResult.OK) return;
                if (form.StopAtAlbumEnd)
                {
                    Track current = CurrentTrack();
                    if (current == null)
                    {
                        MessageBox.Show(this, "Start a track before setting an end-of-album timer.", "No album is playing",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    sleepTimerStopAtAlbumEnd = true;
                    // Album mode has no deadline and no fade, so those fields are cleared to keep
                    // the countdown paths idle.
                    sleepTimerDeadlineUtc = DateTime.MinValue;
                    sleepTimerFadeEnabled = false;
                    sleepTimerFadeRampSeconds = 0;
                    // A countdown's fade may have lowered the volume, so the bar level is applied
                    // again.
                    SetMediaVolume(volumeBar.Value);
                    // The album is identified by album artist, falling back to track artist,
                    // together with album name and the starting track id. The visited set starts
                    // with that track.
                    sleepTimerAlbumArtist = string.IsNullOrWhiteSpace(current.AlbumArtist) ? current.Artist ?? "" : current.AlbumArtist;
                    sleepTimerAlbumName = current.Album ?? "";
                    sleepTimerAlbumTrackId = current.Id ?? "";
                    sleepTimerAlbumVisitedTrackIds.Clear();
                    if (!string.IsNullOrWhiteSpace(current.Id)) sleepTimerAlbumVisitedTrackIds.Add(current.Id);
                    sleepTimerClock.Start();
                    status.Text = "Sleep timer set · stop at the end of " + (string.IsNullOrWhiteSpace(current.Album)
                        ? current.Title : current.Album);
                }
                else
                    StartDurationSleepTimer(form.DurationMinutes, form.FadeEnabled);
                RefreshNowPlayingControls();
                RefreshNextTrackBuffer();
            }
        }
        /// <summary>
        /// Minutes are clamped to 1–720. The fade ramp is the shorter of 300 s and the whole timer:
        /// 3 minutes gives a 180 s ramp, and 30 minutes gives 300 s.
        /// </summary>
        void StartDurationSleepTimer(int minutes, bool fade)
        {
            int bounded = Math.Max(1, Math.Min(720, minutes));
            sleepTimerStopAtAlbumEnd = false;
            sleepTimerAlbumArtist = sleepTimerAlbumName = sleepTimerAlbumTrackId = "";
            sleepTimerAlbumVisitedTrackIds.Clear();
            sleepTimerDeadlineUtc = DateTime.UtcNow.AddMinutes(bounded);
            sleepTimerFadeEnabled = fade;
            sleepTimerFadeRampSeconds = fade ? Math.Min(300, bounded * 60) : 0;
            sleepTimerClock.Start();
            // The volume bar level is passed back through SetMediaVolume once the new timer state
            // is in place.
            SetMediaVolume(volumeBar.Value);
            status.Text = "Sleep timer set · " + bounded + " minutes" + (fade ? " · gradual fade" : "");
        }
        /// <summary>
        /// Rounds up, so 90 seconds left shows "2 min" and a deadline that has passed shows "0
        /// min". It returns an empty string when no timer runs.
        /// </summary>
        string SleepTimerRemainingLabel()
        {
            if (!sleepTimerClock.Enabled) return "";
            if (sleepTimerStopAtAlbumEnd) return "end of album";
            var remaining = sleepTimerDeadlineUtc - DateTime.UtcNow;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            return Math.Ceiling(remaining.TotalMinutes).ToString(CultureInfo.CurrentCulture) + " min";
        }
        void OnSleepTimerTick(object sender, EventArgs e)
        {
            if (!sleepTimerClock.Enabled) return;
            // In album mode the tick only refreshes the display, and the deadline is never read.
            if (sleepTimerStopAtAlbumEnd)
            {
                RefreshNowPlayingControls();
                return;
            }
            double remaining = (sleepTimerDeadlineUtc - DateTime.UtcNow).TotalSeconds;
            if (remaining <= 0) { StopSleepTimer(true, "Sleep timer finished · playback stopped"); return; }
            // Inside the ramp window the volume is reapplied on every tick. For example, with a
            // 300 s ramp and 120 s left it is called each time.
            if (sleepTimerFadeEnabled && sleepTimerFadeRampSeconds > 0 && remaining <= sleepTimerFadeRampSeconds) SetMediaVolume(volumeBar.Value);
            RefreshNowPlayingControls();
        }
        /// <summary>
        /// Stops the timer and clears all of its state. When stopPlayback is set it also pauses and
        /// ends the listening session. If that pause throws, the session, play state and timers are
        /// left running and the status reports it.
        /// </summary>
        void StopSleepTimer(bool stopPlayback, string message)
        {
            // This must be captured before sleepTimerClock.Stop, which clears Enabled.
            bool volumeWasAdjusted = sleepTimerClock.Enabled;
            // Starts true when no pause is needed (no stop was asked for, nothing is playing, or
            // there is no media), so only a real pause that threw counts as failure.
            bool pauseSucceeded = !stopPlayback || !isPlaying || media == null;
            if (stopPlayback && isPlaying && media != null) { try { InvokeMedia("pause"); pauseSucceeded = true; } catch { } }
            sleepTimerClock.Stop();
            sleepTimerDeadlineUtc = DateTime.MinValue;
            sleepTimerFadeEnabled = false;
            sleepTimerFadeRampSeconds = 0;
            sleepTimerStopAtAlbumEnd = false;
            sleepTimerAlbumArtist = sleepTimerAlbumName = sleepTimerAlbumTrackId = "";
            sleepTimerAlbumVisitedTrackIds.Clear();
            if (volumeWasAdjusted && SleepTimerFadePolicy.ShouldRestoreVolume(stopPlayback, pauseSucceeded))
                SetMediaVolume(volumeBar == null ? catalog.Volume : volumeBar.Value);
            if (stopPlayback && !pauseSucceeded)
            {
                status.Text = "Sleep timer finished · playback could not be paused";
                RefreshNowPlayingControls();
                return;
            }
            if (stopPlayback)
            {
                // The catalog is saved only when ending the session reports that it stored
                // something. The lyrics timer is stopped along with the main timer.
                if (EndListeningSession()) SaveCatalog(); isPlaying = false; timer.Stop(); lyricsPlaybackTimer.Stop(); playButton.Text = "\uE768";
                if (showingLyrics) CompleteLyricsAnimations();
            }
            if (!string.IsNullOrWhiteSpace(message)) status.Text = message;
            RefreshNowPlayingControls();
        }
        /// <summary>
        /// Returns true when album mode is off or the track is null.
        /// </summary>
        bool SleepTimerMatchesAlbum(Track track)
        {
            if (!sleepTimerStopAtAlbumEnd || track == null) return true;
            // A blank or "Unknown album" name can't tell albums apart, so matching falls back to
            // the single track id recorded when the timer started.
            bool noAlbumIdentity = string.IsNullOrWhiteSpace(sleepTimerAlbumName)
                || string.Equals(sleepTimerAlbumName, "Unknown album", StringComparison.OrdinalIgnoreCase);
            if (noAlbumIdentity)
                return string.Equals(track.Id, sleepTimerAlbumTrackId, StringComparison.OrdinalIgnoreCase);
            // Album and effective artist are compared ignoring case. A track with no album artist
            // is compared by its artist, for example "X" on album "Blue".
            return string.Equals(track.Album, sleepTimerAlbumName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(string.IsNullOrWhiteSpace(track.AlbumArtist) ? track.Artist : track.AlbumArtist,
                    sleepTimerAlbumArtist, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Protected audio is passed to ProtectedLibraryStorage.ComputePlainHash. Other files are
        /// hashed whole with SHA-256 and returned as 64 upper-case hex digits without dashes.
        /// </summary>
        static string HashFile(string path)
        {
            if (ProtectedLibraryStorage.IsProtectedAudio(path)) return ProtectedLibraryStorage.ComputePlainHash(path, CancellationToken.None);
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        static string HashFile(string path, CancellationToken cancellationToken)
        {
            if (ProtectedLibraryStorage.IsProtectedAudio(path)) return ProtectedLibraryStorage.ComputePlainHash(path, cancellationToken);
            // FileShare.Read lets other readers keep the file open while it is hashed. The output
            // has the same format as the overload without a token.
            using (var sha = SHA256.Create()) using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[65536];
                int read;
                // Reads 64 KiB blocks and checks cancellation after each block and once more
                // before finishing. A cancel throws OperationCanceledException instead of
                // returning a partial hash.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                cancellationToken.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
        static bool FileMatchesHash(string path, string expectedHash)
        {
            // Returns false for a blank path, a missing file or any error while hashing. The
            // comparison ignores case, so a stored lower-case hash still matches.
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path) && string.Equals(HashFile(path), expectedHash, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// Returns the first token split on '/', '\\' or space as a positive integer, or 0. For
        /// example, "3/12" gives 3 and " 07 " gives 7, while "0/10", "-2" and "abc" all give 0.
        /// </summary>
        static int ParseLeadingInteger(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            string first = value.Trim().Split(new[] { '/', '\\', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            int result; return int.TryParse(first, out result) && result > 0 ? result : 0;
        }
    }
}
