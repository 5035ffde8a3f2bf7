/*
 * Advances, rewinds and edits the playback queue, and tints the now-playing views from the cover
 * art. The form state tying it together is `currentQueue`, `queueIndex`, `isPlaying`, `shuffle`,
 * `repeatMode` and, while an album-end sleep timer runs, `sleepTimerAlbumVisitedTrackIds`.
 * `NextTrack` picks the next index from those settings, then lets the album sleep rule veto the
 * move before `StartCurrent` runs. The modal queue dialog reorders, removes and clears entries and
 * keeps `queueIndex` pointing at the same track. `UpdatePlayerArtwork` updates the small player
 * bar and either refreshes the now-playing panel at once or marks it stale until
 * `RefreshNowPlayingTrack` runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Veltator.Localfy;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Works in a fixed order: repeat-track, then shuffle, then step forward, then queue wrap, then
    /// end of queue. With an album-end sleep timer running, repeat-track and queue wrap are skipped
    /// so the timer can finish, and the chosen track must still belong to the album and be
    /// unvisited.
    /// </summary>
    private void NextTrack()
    {
        if (currentQueue.Count == 0) return;
        // Remembered so that, when the sleep timer ends playback, `queueIndex` goes back to the
        // track that just finished rather than resting on the rejected next one.
        var pausedAlbumIndex = queueIndex;
        var albumSleep = sleepTimerClock.Enabled && sleepTimerStopAtAlbumEnd;
        // Replays the same index only when it is a valid position. It zeroes
        // `catalog.LastPosition` and sets `suppressResumeForNextStart`, then saves state before
        // `StartCurrent`.
        if (repeatMode == RepeatMode.Track && !albumSleep && queueIndex >= 0 && queueIndex < currentQueue.Count)
        { catalog.LastPosition = 0; suppressResumeForNextStart = true; SavePlaybackState(); StartCurrent(); return; }
        // Shuffle needs at least two tracks; a one-track queue falls through to the sequential
        // rules. At the end with no wrap, the final branch ends the listening session, saves the
        // catalog when `EndListeningSession` reports true and stops the timers. It leaves
        // `queueIndex` on the last track. The sleep timer is stopped with false there because
        // playback has already halted.
        if (shuffle && currentQueue.Count > 1) queueIndex = NextRandomQueueIndex(queueIndex);
        else if (queueIndex + 1 < currentQueue.Count) queueIndex++;
        else if (repeatMode == RepeatMode.Queue && !albumSleep) queueIndex = 0;
        else { if (EndListeningSession()) SaveCatalog(); isPlaying = false; timer.Stop(); playButton.Text = "\uE768"; lyricsPlaybackTimer.Stop(); if (showingLyrics) CompleteLyricsAnimations(); if (albumSleep) StopSleepTimer(false, "Playback stopped at the end of the album"); RefreshNowPlayingControls(); return; }
        // Example: with queue A1, A2, B1 and A2 (index 1) just finished, the sequential step gives
        // index 2. B1 fails the album match, so the index returns to 1 and the sleep timer stops.
        if (albumSleep)
        {
            var nextTrack = CurrentTrack();
            if (!SleepTimerMatchesAlbum(nextTrack))
            {
                queueIndex = pausedAlbumIndex;
                StopSleepTimer(true, "Playback stopped at the end of the album");
                return;
            }
            var nextTrackId = nextTrack?.Id ?? "";
            // `HashSet.Add` returns false for an Id already seen, which happens when shuffle lands
            // on a played track. A blank Id is treated the same way; both cases send the search to
            // an unvisited album track.
            if (String.IsNullOrWhiteSpace(nextTrackId) || !sleepTimerAlbumVisitedTrackIds.Add(nextTrackId))
            {
                // The search starts from the finished track's position, not from the rejected
                // pick.
                var unseenIndex = FindNextUnvisitedAlbumTrack(pausedAlbumIndex);
                if (unseenIndex < 0)
                {
                    queueIndex = pausedAlbumIndex;
                    StopSleepTimer(true, "Playback stopped at the end of the album");
                    return;
                }
                queueIndex = unseenIndex;
                nextTrack = CurrentTrack();
                nextTrackId = nextTrack?.Id ?? "";
                // Re-checks the substitute; `Add` here is what records it as visited.
                if (!SleepTimerMatchesAlbum(nextTrack) || String.IsNullOrWhiteSpace(nextTrackId) || !sleepTimerAlbumVisitedTrackIds.Add(nextTrackId))
                {
                    queueIndex = pausedAlbumIndex;
                    StopSleepTimer(true, "Playback stopped at the end of the album");
                    return;
                }
            }
        }
        StartCurrent();
    }
    /// <summary>
    /// Scans up to Count−1 positions after `afterIndex`, never `afterIndex` itself. It wraps to the
    /// front only under shuffle or repeat-queue. Example: Count 5 and `afterIndex` 3 check 4, 0, 1,
    /// 2 with wrap, but only 4 without it. It doesn't mark the result visited; `NextTrack` does
    /// that. Returns −1 when nothing qualifies.
    /// </summary>
    private int FindNextUnvisitedAlbumTrack(int afterIndex)
    {
        // A queue of fewer than two entries has no position other than the current one.
        if (currentQueue == null || currentQueue.Count < 2) return -1;
        var wrap = shuffle || repeatMode == RepeatMode.Queue;
        for (var offset = 1; offset < currentQueue.Count; offset++)
        {
            var candidateIndex = afterIndex + offset;
            if (candidateIndex >= currentQueue.Count)
            {
                if (!wrap) break;
                // `offset` is below Count, so for an `afterIndex` inside the queue a single modulo
                // brings the candidate back into range.
                candidateIndex %= currentQueue.Count;
            }
            var candidate = currentQueue[candidateIndex];
            if (SleepTimerMatchesAlbum(candidate) && candidate != null && !String.IsNullOrWhiteSpace(candidate.Id) && !sleepTimerAlbumVisitedTrackIds.Contains(candidate.Id))
                return candidateIndex;
        }
        return -1;
    }
    /// <summary>
    /// Clamped at the start: from index 0, or with nothing playing (−1), it replays index 0 instead
    /// of wrapping to the end.
    /// </summary>
    private void PreviousTrack() { if (currentQueue.Count > 0) PlayAt(queueIndex <= 0 ? 0 : queueIndex - 1); }
    /// <summary>
    /// Play-next inserts right after the current track, e.g. `queueIndex` 2 in a five-track queue
    /// inserts at 3. With nothing playing (−1) it appends instead. `Math.Min` keeps the insert
    /// position inside the list. `RefreshNextTrackBuffer` follows every change so the buffered
    /// follow-up track matches the new order.
    /// </summary>
    private void QueueSelected(bool next)
    {
        var track = SelectedTrack(); if (track == null) return;
        if (next && queueIndex >= 0) currentQueue.Insert(Math.Min(queueIndex + 1, currentQueue.Count), track); else currentQueue.Add(track);
        status.Text = next ? "Added to play next" : "Added to queue"; RefreshNextTrackBuffer();
    }
    /// <summary>
    /// Builds and shows the modal queue editor after recording a recent-queue snapshot. List rows
    /// map one-to-one onto `currentQueue` indices, except that an empty queue shows a single
    /// placeholder row at index 0. That is why every handler checks the selection against
    /// `currentQueue.Count` and not only against the list.
    /// </summary>
    private void ShowQueue()
    {
        CaptureRecentQueue(true);
        using var queueDialog = new Form();
        using var items = new ListBox();
        using var play = MakeButton("Play selected", true);
        using var remove = MakeButton("Remove", false);
        using var clear = MakeButton("Clear queue", false);
        using var saveSnapshot = MakeButton("Save snapshot", false);
        using var saveAs = MakeButton("Save as playlist", false);
        using var recent = MakeButton("Saved & recent", false);
        using var close = MakeButton("Close", false);
        var title = new Label { Text = "Queue", Font = new Font("Segoe UI Semibold", 20, FontStyle.Bold), ForeColor = UiText, AutoSize = true, Location = new Point(20, 18) };
        var sub = new Label { Text = currentQueue.Count + (currentQueue.Count == 1 ? " track in the current queue" : " tracks in the current queue"), ForeColor = Muted, AutoSize = true, Location = new Point(21, 54) };
        items.Location = new Point(20, 83); items.Size = new Size(660, 400);
        items.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        items.BackColor = Panel; items.ForeColor = UiText; items.BorderStyle = BorderStyle.None; items.Font = new Font("Segoe UI", 9.0f);
        items.IntegralHeight = false; items.AllowDrop = true; items.AccessibleName = "Current playback queue";
        // Rebuilds all rows from `currentQueue` and marks the playing row. It disables every
        // queue-bound action when empty, while "Saved & recent" stays usable so a stored queue can
        // be restored.
        Action refill = delegate
        {
            items.Items.Clear();
            if (currentQueue.Count == 0) items.Items.Add("Your queue is empty. Saved queues are still available.");
            else for (var i = 0; i < currentQueue.Count; i++) items.Items.Add((i == queueIndex ? "▶   " : "     ") + currentQueue[i].Title + "   ·   " + currentQueue[i].Artist);
            sub.Text = currentQueue.Count + (currentQueue.Count == 1 ? " track in the current queue" : " tracks in the current queue");
            var hasItems = currentQueue.Count > 0; saveSnapshot.Enabled = saveAs.Enabled = play.Enabled = remove.Enabled = clear.Enabled = hasItems;
        };
        // Row under the last mouse press; −1 when the press missed every row, which stops a drag
        // from starting.
        int dragIndex = -1;
        items.MouseDown += (_, e) => dragIndex = items.IndexFromPoint(e.Location);
        // The drag payload is the source row index as a boxed `int`.
        items.MouseMove += (_, e) =>
        {
            if (dragIndex >= 0 && e.Button == MouseButtons.Left)
                items.DoDragDrop(dragIndex, DragDropEffects.Move);
        };
        items.MouseUp += (_, _) => dragIndex = -1;
        // Only `int` payloads are accepted, so drops from outside, such as files, are refused.
        items.DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        items.DragOver += (_, e) => e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        items.DragDrop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(typeof(int))) return;
            int from = (int)e.Data.GetData(typeof(int));
            int to = items.IndexFromPoint(items.PointToClient(new Point(e.X, e.Y)));
            // `IndexFromPoint` gives −1 below the last row, so a drop there is ignored rather than
            // moving to the end.
            if (to < 0 || from < 0 || from >= currentQueue.Count || to >= currentQueue.Count || from == to) return;
            var moved = currentQueue[from];
            currentQueue.RemoveAt(from);
            currentQueue.Insert(to, moved);
            // Keeps `queueIndex` on the same track. Example: in [a,b,c,d,e] playing c (2), moving
            // 0→3 gives [b,c,d,a,e] and the index drops to 1. Moving 4→1 gives [a,e,b,c,d] and the
            // index rises to 3. A move wholly before or after the playing row changes nothing.
            if (queueIndex == from) queueIndex = to;
            else if (from < queueIndex && to >= queueIndex) queueIndex--;
            else if (from > queueIndex && to <= queueIndex) queueIndex++;
            RefreshNowPlayingControls();
            RefreshNextTrackBuffer();
            refill();
            items.SelectedIndex = to;
        };
        // Opens with the playing row selected when there is one.
        refill(); if (queueIndex >= 0 && queueIndex < items.Items.Count) items.SelectedIndex = queueIndex;
        saveSnapshot.Location = new Point(20, 520); saveSnapshot.Size = new Size(136, 34);
        saveSnapshot.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        saveSnapshot.Click += (_, _) => SaveCurrentQueueSnapshot();
        saveAs.Location = new Point(164, 520); saveAs.Size = new Size(158, 34);
        saveAs.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        saveAs.Click += (_, _) => SaveCurrentQueueAsPlaylist();
        recent.Location = new Point(330, 520); recent.Size = new Size(150, 34);
        recent.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // The recent-queues dialog can replace the queue, so the list is rebuilt when it returns.
        recent.Click += (_, _) => { ShowRecentQueues(queueDialog); refill(); };

        play.Location = new Point(20, 560); play.Size = new Size(118, 34);
        play.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        play.Click += (_, _) => { if (currentQueue.Count > 0 && items.SelectedIndex >= 0 && items.SelectedIndex < currentQueue.Count) PlayAt(items.SelectedIndex); };
        remove.Location = new Point(146, 560); remove.Size = new Size(86, 34);
        remove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // Snapshots the queue before mutating it. Removing a row before the playing one shifts
        // `queueIndex` down, and removing a row after it needs no change. Removing the playing row
        // stops playback and resets every progress, title, lyrics and artwork display to the
        // nothing-playing state with `queueIndex` at −1.
        remove.Click += (_, _) =>
        {
            if (currentQueue.Count == 0 || items.SelectedIndex < 0 || items.SelectedIndex >= currentQueue.Count) return;
            CaptureRecentQueue(true);
            var removed = items.SelectedIndex;
            currentQueue.RemoveAt(removed);
            if (removed < queueIndex) queueIndex--;
            else if (removed == queueIndex)
            {
                if (EndListeningSession()) SaveCatalog();
                // A failing stop call is swallowed so the UI reset below still runs.
                try { InvokeMedia("stop"); } catch { }
                queueIndex = -1; isPlaying = false; timer.Stop(); lyricsPlaybackTimer.Stop();
                currentDuration = 0; pendingBookmarkTrackId = ""; resumePending = false;
                playButton.Text = "\uE768"; progressBar.Value = 0; progressBar.Enabled = false;
                elapsedLabel.Text = durationLabel.Text = "0:00";
                if (nowPlayingProgressBar != null) { nowPlayingProgressBar.Value = 0; nowPlayingProgressBar.Enabled = false; }
                nowPlayingElapsedLabel.Text = nowPlayingDurationLabel.Text = "0:00";
                nowTitle.Text = "Nothing playing"; nowArtist.Text = "Select a track to play";
                LoadLyricsForTrack(null);
                UpdatePlayerArtwork(null);
            }
            RefreshNowPlayingControls();
            RefreshNextTrackBuffer();
            refill();
        };
        clear.Location = new Point(240, 560); clear.Size = new Size(96, 34);
        clear.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // Same reset as removing the playing row, but it empties the whole queue. A snapshot is
        // taken only when there was something to save.
        clear.Click += (_, _) => { if (currentQueue.Count > 0) { CaptureRecentQueue(true); } if (EndListeningSession()) SaveCatalog(); try { InvokeMedia("stop"); } catch { } currentQueue.Clear(); queueIndex = -1; isPlaying = false; timer.Stop(); lyricsPlaybackTimer.Stop(); currentDuration = 0; pendingBookmarkTrackId = ""; resumePending = false; playButton.Text = "\uE768"; progressBar.Value = 0; progressBar.Enabled = false; elapsedLabel.Text = durationLabel.Text = "0:00"; if (nowPlayingProgressBar != null) { nowPlayingProgressBar.Value = 0; nowPlayingProgressBar.Enabled = false; } nowPlayingElapsedLabel.Text = nowPlayingDurationLabel.Text = "0:00"; refill(); nowTitle.Text = "Nothing playing"; nowArtist.Text = "Select a track to play"; LoadLyricsForTrack(null); UpdatePlayerArtwork(null); RefreshNowPlayingControls(); RefreshNextTrackBuffer(); };
        // `DialogResult.Cancel` plus `CancelButton` make both the button and Esc close the dialog.
        close.Text = "Done"; close.DialogResult = DialogResult.Cancel;
        close.Location = new Point(354, 560);
        close.Size = new Size(86, 34); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        queueDialog.Text = "Queue"; queueDialog.StartPosition = FormStartPosition.CenterParent;
        queueDialog.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        queueDialog.MinimumSize=new Size(500,500); queueDialog.Size = new Size(700, 640);
        queueDialog.BackColor = Black; queueDialog.ForeColor = UiText; queueDialog.Font = Font;
        queueDialog.Controls.Add(title); queueDialog.Controls.Add(sub); queueDialog.Controls.Add(items);
        queueDialog.Controls.Add(saveSnapshot); queueDialog.Controls.Add(saveAs); queueDialog.Controls.Add(recent);
        queueDialog.Controls.Add(play); queueDialog.Controls.Add(remove); queueDialog.Controls.Add(clear); queueDialog.Controls.Add(close);
        queueDialog.CancelButton = close;
        // Actions are laid out immediately, on `Load` and on every `Resize`, so the button rows
        // track the sizable window.
        queueDialog.Resize += (_, _) => LayoutDialogActions(queueDialog, items, saveSnapshot, saveAs, recent, play, remove, clear, close);
        queueDialog.Load += (_, _) => LayoutDialogActions(queueDialog, items, saveSnapshot, saveAs, recent, play, remove, clear, close);
        LayoutDialogActions(queueDialog, items, saveSnapshot, saveAs, recent, play, remove, clear, close);
        DialogMotion.ShowDialog(queueDialog, this);
    }
    /// <summary>
    /// Replaces the 64-pixel player artwork. The cover-derived accent is used only when
    /// `CreateArtwork` reports high-quality art; otherwise the theme accent applies and the artwork
    /// backdrop is off. When the now-playing panel is hidden, its refresh is deferred through
    /// `nowPlayingNeedsRefresh` instead of rendering the 420-pixel art.
    /// </summary>
    private void UpdatePlayerArtwork(Track track)
    {
        // The old image is disposed only after the new one is assigned, so the picture box never
        // holds a disposed image.
        var old = playerArtwork.Image;
        playerArtwork.Image = CreateArtwork(track, S(64), out var usingHighQualityArtwork);
        if (old != null) old.Dispose();
        playerBar.SetArtwork(playerArtwork.Image, usingHighQualityArtwork ? SampleArtworkAccent(playerArtwork.Image) : LocalfyThemeEngine.Current.Accent);
        playerBar.UseArtworkBackdrop = usingHighQualityArtwork;
        RefreshMiniPlayerTrack();
        // Blank and "Unknown album" are both shown as no album, and the label hides.
        nowAlbum.Text = track == null || String.IsNullOrWhiteSpace(track.Album) || track.Album == "Unknown album" ? "" : track.Album;
        nowAlbum.Visible = !String.IsNullOrWhiteSpace(nowAlbum.Text);
        UpdateArtworkAmbientAccent(usingHighQualityArtwork ? playerArtwork.Image : null, nowPlayingPanel != null && nowPlayingPanel.Visible);
        if (favoriteButton is MotionButton favoriteControl)
        {
            favoriteControl.SetSelected(false);
            favoriteControl.SetBaseStyle(LocalfyThemeEngine.Current.Panel, track != null && track.IsFavorite ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.Muted);
        }
        favoriteButton.Text = track != null && track.IsFavorite ? "\uEB52" : "\uE00B";
        favoriteButton.AccessibleName = track != null && track.IsFavorite ? "Remove from Liked Songs" : "Add to Liked Songs";
        if (nowPlayingPanel == null || !nowPlayingPanel.Visible) nowPlayingNeedsRefresh = true;
        else RefreshNowPlayingTrack();
    }
    // Keeps the background restrained while visibly absorbing each cover's dominant accent.
    private void UpdateArtworkAmbientAccent(Image artwork, bool animate)
    {
        // The player bar and home panel always animate their change, while the now-playing and
        // lyrics panels animate only when `animate` is set. Null artwork resets all of them.
        // Otherwise the theme accent is blended with the sampled colour using `ArtworkTintPercent`
        // as a fraction, e.g. 35 becomes 0.35.
        var backdrop = playerBar as AmbientGradientPanel;
        var home = homeContentPanel as AmbientGradientPanel;
        // The `as` casts yield null for controls of another type, and null entries are skipped
        // below.
        var panels = new[] { nowPlayingPanel, lyricsPanel as AmbientGradientPanel, lyricsViewport as AmbientGradientPanel,
            lyricsContent as AmbientGradientPanel, lyricsEmptyState as AmbientGradientPanel };
        if (artwork == null)
        {
            if (backdrop != null) backdrop.ResetAmbientAccent(true);
            if (home != null) home.ResetAmbientAccent(true);
            foreach (var panel in panels) if (panel != null) panel.ResetAmbientAccent(animate);
            return;
        }
        var artworkAccent = SampleArtworkAccent(artwork);
        var ambientAccent = LocalfyThemeEngine.Blend(LocalfyThemeEngine.Current.Accent, artworkAccent, LocalfyThemeEngine.ArtworkTintPercent / 100f);
        if (backdrop != null) backdrop.SetAmbientAccent(ambientAccent, true);
        if (home != null) home.SetAmbientAccent(ambientAccent, true);
        foreach (var panel in panels) if (panel != null) panel.SetAmbientAccent(ambientAccent, animate);
    }
    /// <summary>
    /// Shrinks the cover to 14×14 (196 pixels) over the theme background, so transparent areas read
    /// as background. It averages only the vivid pixels, skipping ones that are too dark, too
    /// bright or too grey.
    /// </summary>
    private Color SampleArtworkAccent(Image artwork)
    {
        if (artwork == null) return LocalfyThemeEngine.Current.Accent;
        try
        {
            using var sample = new Bitmap(14, 14, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(sample);
            graphics.Clear(LocalfyThemeEngine.Current.Background);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(artwork, new Rectangle(0, 0, sample.Width, sample.Height));
            double weightedRed = 0, weightedGreen = 0, weightedBlue = 0, totalWeight = 0;
            for (int y = 0; y < sample.Height; y++)
                for (int x = 0; x < sample.Width; x++)
                {
                    var pixel = sample.GetPixel(x, y);
                    var maximum = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
                    var minimum = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B));
                    float brightness = maximum / 255f;
                    float saturation = maximum == 0 ? 0 : (maximum - minimum) / (float)maximum;
                    // Example: (200,50,50) has brightness 0.784 and saturation 0.75, so it passes
                    // with weight 0.75×1.234≈0.93. (100,90,90) has saturation 0.1 and is skipped.
                    if (brightness < 0.12f || brightness > 0.94f || saturation < 0.16f) continue;
                    var weight = saturation * (0.45 + brightness);
                    weightedRed += pixel.R * weight; weightedGreen += pixel.G * weight;
                    weightedBlue += pixel.B * weight; totalWeight += weight;
                }
            // A total below 1 means too few vivid pixels; one strong red pixel alone (≈0.93) still
            // falls back to the theme accent. Any drawing failure also returns the theme accent.
            if (totalWeight < 1) return LocalfyThemeEngine.Current.Accent;
            // A weighted mean of 0–255 channels stays within 0–255, so `FromArgb` gets valid
            // components.
            return Color.FromArgb((int)Math.Round(weightedRed / totalWeight), (int)Math.Round(weightedGreen / totalWeight), (int)Math.Round(weightedBlue / totalWeight));
        }
        catch { return LocalfyThemeEngine.Current.Accent; }
    }
    /// <summary>
    /// Renders the now-playing panel from `CurrentTrack()` and clears the stale flag. With no track
    /// it centres placeholder text and hides the artwork and favourite button. It then re-syncs the
    /// buttons and progress so the panel is fully current after a deferred refresh.
    /// </summary>
    private void RefreshNowPlayingTrack()
    {
        if (nowPlayingPanel == null) return;
        nowPlayingNeedsRefresh = false;
        var track = CurrentTrack();
        var hasTrack = track != null;
        nowPlayingTitle.Text = track == null ? "Nothing playing" : track.Title;
        nowPlayingArtist.Text = track == null ? "Select a track from your library" : track.Artist;
        nowPlayingAlbum.Text = track == null || String.IsNullOrWhiteSpace(track.Album) || track.Album == "Unknown album" ? "" : track.Album;
        nowPlayingTitle.TextAlign = hasTrack ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
        nowPlayingArtist.TextAlign = hasTrack ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
        nowPlayingArtwork.Visible = hasTrack;
        // Stays false when there is no track, so the theme accent and no backdrop are used.
        bool usingHighQualityArtwork = false;
        var artwork = hasTrack ? CreateArtwork(track, S(420), out usingHighQualityArtwork) : null;
        var oldArtwork = nowPlayingArtwork.Image;
        nowPlayingArtwork.Image = artwork;
        if (oldArtwork != null) oldArtwork.Dispose();
        var nowPlayingAccent = usingHighQualityArtwork ? SampleArtworkAccent(nowPlayingArtwork.Image) : LocalfyThemeEngine.Current.Accent;
        nowPlayingPanel.SetArtwork(nowPlayingArtwork.Image, nowPlayingAccent);
        nowPlayingPanel.UseArtworkBackdrop = usingHighQualityArtwork;
        UpdateArtworkAmbientAccent(usingHighQualityArtwork ? nowPlayingArtwork.Image : null, true);
        nowPlayingFavoriteButton.Text = track != null && track.IsFavorite ? "\uEB52" : "\uE00B";
        nowPlayingFavoriteButton.AccessibleName = track != null && track.IsFavorite ? "Remove from Liked Songs" : "Add to Liked Songs";
        if (nowPlayingFavoriteButton is MotionButton favoriteControl)
        {
            favoriteControl.SetSelected(false);
            favoriteControl.SetBaseStyle(LocalfyThemeEngine.Current.Panel, track != null && track.IsFavorite ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.Muted);
        }
        if (tips != null) tips.SetToolTip(nowPlayingFavoriteButton, track != null && track.IsFavorite ? "Remove from Liked Songs" : "Add to Liked Songs");
        nowPlayingFavoriteButton.Visible = hasTrack;
        nowPlayingAlbum.Visible = !String.IsNullOrWhiteSpace(nowPlayingAlbum.Text);
        RefreshNowPlayingControls();
        RefreshNowPlayingProgress();
    }
    /// <summary>
    /// `hasTrack` is also true when the library has tracks, because play can start something
    /// without a current track. Track-specific buttons need an actual current track, and
    /// previous/next need a non-empty queue. Bar controls are null-checked one by one. The
    /// now-playing ones are treated as a set, gated only on `nowPlayingPlayButton`.
    /// </summary>
    private void RefreshNowPlayingControls()
    {
        var track = CurrentTrack();
        var hasTrack = track != null || (catalog != null && catalog.Tracks != null && catalog.Tracks.Count > 0);
        var hasQueue = currentQueue.Count > 0;
        if (playbackActivityMark != null) playbackActivityMark.SetPlaying(isPlaying && track != null);
        if (playButton != null)
        {
            playButton.Text = isPlaying ? "\uE769" : "\uE768";
            playButton.AccessibleName = isPlaying ? "Pause playback" : "Play current track";
            playButton.Enabled = hasTrack;
        }
        if (favoriteButton != null)
        {
            favoriteButton.Enabled = track != null;
            favoriteButton.Visible = track != null;
        }
        if (progressBar != null)
            progressBar.Enabled = track != null && currentDuration > 0;
        if (nowPlayingProgressBar != null)
            nowPlayingProgressBar.Enabled = track != null && currentDuration > 0;
        if (previousButton != null)
            previousButton.Enabled = hasQueue;
        if (nextButton != null)
            nextButton.Enabled = hasQueue;
        if (queueButton != null)
        {
            queueButton.Enabled = true;
            queueButton.AccessibleName = hasQueue ? "Open playback queue" : "Open queue and restore a saved queue";
        }
        if (lyricsButton != null)
            lyricsButton.Enabled = track != null;
        if (miniPlayerButton != null)
            miniPlayerButton.Enabled = hasTrack;
        if (nowPlayingMiniButton != null)
            nowPlayingMiniButton.Enabled = track != null;
        RefreshMiniPlayerControls();
        if (nowPlayingPlayButton == null) return;
        nowPlayingPlayButton.Text = isPlaying ? "\uE769" : "\uE768";
        nowPlayingPlayButton.AccessibleName = isPlaying ? "Pause playback" : "Play current track";
        nowPlayingPlayButton.Enabled = hasTrack;
        if (nowPlayingShuffleButton is MotionButton shuffleControl) shuffleControl.SetSelected(shuffle);
        if (nowPlayingRepeatButton is MotionButton repeatControl) repeatControl.SetSelected(repeatMode != RepeatMode.Off);
        // Repeat-track shows "1"; off and queue share the repeat glyph and differ only by the
        // selected state and accessible name.
        nowPlayingRepeatButton.Text = repeatMode == RepeatMode.Track ? "1" : "\uE8EE";
        nowPlayingRepeatButton.AccessibleName = repeatMode == RepeatMode.Off ? "Repeat off" : repeatMode == RepeatMode.Queue ? "Repeat queue" : "Repeat track";
        nowPlayingPreviousButton.Enabled = hasQueue; nowPlayingNextButton.Enabled = hasQueue;
        nowPlayingFavoriteButton.Enabled = track != null;
        nowPlayingFavoriteButton.Visible = track != null;
        nowPlayingLyricsButton.Enabled = track != null;
        nowPlayingLyricsButton.Visible = track != null;
        nowPlayingFullscreenButton.Enabled = track != null;
        nowPlayingMiniButton.Enabled = track != null;
        nowPlayingQueueButton.Enabled = hasQueue; nowPlayingQueueButton.Visible = hasQueue;
        nowPlayingBookmarksButton.Enabled = track != null; nowPlayingBookmarksButton.Visible = track != null;
        // Stays enabled while the timer runs even without a track, and then shows the remaining
        // time.
        nowPlayingSleepButton.Enabled = track != null || sleepTimerClock.Enabled; nowPlayingSleepButton.Text = sleepTimerClock.Enabled ? "Sleep · " + SleepTimerRemainingLabel() : "Sleep timer";
    }
    /// <summary>
    /// Mirrors the main progress bar and labels. The value isn't copied while `seeking`, so a drag
    /// in progress isn't overwritten.
    /// </summary>
    private void RefreshNowPlayingProgress()
    {
        if (nowPlayingProgressBar == null) return;
        if (!seeking && progressBar != null) nowPlayingProgressBar.Value = progressBar.Value;
        if (elapsedLabel != null) nowPlayingElapsedLabel.Text = elapsedLabel.Text;
        if (durationLabel != null) nowPlayingDurationLabel.Text = durationLabel.Text;
        RefreshMiniPlayerProgress();
    }
    /// <summary>
    /// Flows the action buttons left to right and wraps to a new row when one would overflow. Each
    /// button is its text width plus `S(24)`, at least `S(70)` and at most the width inside the
    /// margins. A wrap happens only when the row already holds a button, so an oversize button
    /// never leaves an empty row. Example at scale 1, width 300: 100-pixel buttons go at 8 and 116,
    /// and a third (224+100 &gt; 292) wraps to 8 one row down. Returns the bottom of the last row.
    /// </summary>
    private int LayoutNowPlayingActions(int width, bool fullscreen)
    {
        var margin = S(fullscreen ? 24 : 8);
        var gap = S(8);
        var left = margin;
        var top = S(fullscreen ? 24 : 4);
        var buttonHeight = S(34);
        fullscreenExitButton.Visible = fullscreen;
        nowPlayingFullscreenButton.Visible = !fullscreen;
        nowPlayingMiniButton.Visible = true;
        var actions = new Button[] { fullscreen ? fullscreenExitButton : nowPlayingFullscreenButton, nowPlayingMiniButton, nowPlayingLyricsButton,
            nowPlayingBookmarksButton, nowPlayingSleepButton, nowPlayingQueueButton };
        foreach (var action in actions)
        {
            var measuredWidth = TextRenderer.MeasureText(action.Text, action.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + S(24);
            var buttonWidth = Math.Min(Math.Max(S(70), measuredWidth), Math.Max(1, width - margin * 2));
            if (left > margin && left + buttonWidth > width - margin) { left = margin; top += buttonHeight + gap; }
            action.SetBounds(left, top, buttonWidth, buttonHeight);
            left += buttonWidth + gap;
        }
        return top + buttonHeight;
    }
}
