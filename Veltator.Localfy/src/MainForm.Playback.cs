/*
 * Plays the queue: it chooses the queue index to play, starts that entry through the audio engine,
 * skips entries that are missing or fail, and preloads the next entry so the engine can switch to
 * it without a gap. PlayAt clamps an index into queueIndex. StartCurrent then ends the previous
 * listening session, tries entries until one starts, and calls RefreshNextTrackBuffer, which asks
 * TryGetNextQueueIndex for the next index under repeat, shuffle and the album-end sleep timer.
 * When the engine switches tracks by itself, OnAudioTrackTransitioned moves to the UI thread and
 * redoes the same bookkeeping. Every start increments playbackGeneration, so callbacks that belong
 * to an earlier start are ignored. A dialog also lists saved and recent queues so they can be
 * restored or removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds a new modal dialog on every call, and the using blocks dispose its controls when
        /// it closes. CaptureRecentQueue(true) runs before the records are read, so anything it
        /// adds to catalog.RecentQueues appears in the list.
        /// </summary>
        private void ShowRecentQueues(IWin32Window owner = null)
        {
            CaptureRecentQueue(true);
            // Null records are dropped. User-saved queues sort ahead of recent ones, and each
            // group is ordered newest first.
            List<SavedQueueRecord> records = (catalog.RecentQueues ?? new List<SavedQueueRecord>()).Where(item => item != null).OrderByDescending(item => item.IsUserSaved).ThenByDescending(item => item.SavedUtc).ToList();
            // Builds a case-insensitive lookup of tracks by id and leaves out tracks with blank
            // ids. When an id appears more than once, only the first track is kept, so
            // ToDictionary cannot throw on a duplicate key.
            var tracksById = catalog.Tracks.Where(track => track != null && !string.IsNullOrWhiteSpace(track.Id)).GroupBy(track => track.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            using (Form form = new Form())
            using (ListView items = new ListView())
            using (Button restore = MakeButton("Restore queue", true))
            using (Button remove = MakeButton("Remove", false))
            using (Button close = MakeButton("Done", false))
            {
                form.Text = "Saved & recent queues"; form.AccessibleName = form.Text; form.StartPosition = FormStartPosition.CenterParent; form.FormBorderStyle = FormBorderStyle.SizableToolWindow; form.MinimumSize = new Size(500, 410); form.Size = new Size(720, 540); form.BackColor = Black; form.ForeColor = UiText; form.Font = Font;
                Label title = new Label { Text = "Your queues", Font = new Font("Segoe UI Semibold", 19, FontStyle.Bold), ForeColor = UiText, AutoSize = true, Location = new Point(20, 16) };
                Label note = new Label { Text = "Save a listening session for later, or restore a recent queue.", ForeColor = Muted, AutoSize = true, Location = new Point(22, 52) };
                items.Location = new Point(20, 82); items.Size = new Size(660, 360); items.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                items.View = View.Details; items.FullRowSelect = true; items.HideSelection = false; items.MultiSelect = false; items.GridLines = true; items.HeaderStyle = ColumnHeaderStyle.Nonclickable; items.BorderStyle = BorderStyle.None; items.BackColor = Panel; items.ForeColor = UiText; items.Font = new Font("Segoe UI", 9F); items.AccessibleName = "Saved and recent queues";
                items.Columns.Add("QUEUE", 250); items.Columns.Add("TRACKS", 90); items.Columns.Add("CURRENT TRACK", 210); items.Columns.Add("SAVED", 130);
                foreach (SavedQueueRecord record in records)
                {
                    List<string> ids = record.TrackIds ?? new List<string>();
                    // Counts the ids that resolve to a catalog track whose file exists right now.
                    // For example, a queue of 12 ids with 2 deleted files shows "10 / 12". An id
                    // listed twice is counted twice.
                    int available = ids.Count(id => tracksById.ContainsKey(id) && File.Exists(tracksById[id].Path));
                    // A null CurrentTrackId is replaced by an empty string because
                    // Dictionary.TryGetValue throws on a null key. The title is shown only if that
                    // track's file still exists.
                    string currentTitle = tracksById.TryGetValue(record.CurrentTrackId ?? "", out Track current) && File.Exists(current.Path) ? current.Title : "Unavailable";
                    // Only timestamps with Utc kind are converted to local time. Local or
                    // Unspecified values are formatted exactly as stored.
                    DateTime saved = record.SavedUtc.Kind == DateTimeKind.Utc ? record.SavedUtc.ToLocalTime() : record.SavedUtc;
                    // The record is stored in Tag so the button handlers can act on it. The
                    // pattern checks below reject the placeholder row, whose Tag is null.
                    ListViewItem row = new ListViewItem(record.Name) { Tag = record, ToolTipText = record.IsUserSaved ? "Saved queue · kept until you remove it" : "Recent queue · retained automatically" };
                    row.SubItems.Add(available + " / " + ids.Count); row.SubItems.Add(currentTitle); row.SubItems.Add(saved.ToString("MMM d, h:mm tt"));
                    items.Items.Add(row);
                }
                // Adds a placeholder row when there are no records. Its null Tag makes restore and
                // remove do nothing when it is selected.
                if (items.Items.Count == 0) { ListViewItem empty = new ListViewItem("No saved or recent queues yet") { Tag = null }; empty.SubItems.Add("—"); empty.SubItems.Add("Play a queue to add recent history"); empty.SubItems.Add("—"); items.Items.Add(empty); }
                // Remove is enabled only when exactly one user-saved record is selected, so recent
                // queues cannot be removed from here. This handler never changes whether restore
                // is enabled.
                Action updateSelection = () => { remove.Enabled = items.SelectedItems.Count == 1 && items.SelectedItems[0].Tag is SavedQueueRecord r && r.IsUserSaved; };
                items.SelectedIndexChanged += (_, __) => updateSelection();
                // Double-click reuses the restore handler. PerformClick only raises Click while
                // the button is enabled.
                items.DoubleClick += (_, __) => { if (restore.Enabled) restore.PerformClick(); };
                // The dialog closes with OK when RestoreSavedQueue returns true or when the record
                // has no current track id. Otherwise it stays open so another queue can be chosen.
                restore.Click += (_, __) => { if (items.SelectedItems.Count == 1 && items.SelectedItems[0].Tag is SavedQueueRecord record) { if (RestoreSavedQueue(record) || string.IsNullOrWhiteSpace(record.CurrentTrackId)) form.DialogResult = DialogResult.OK; } };
                // Runs only after the user confirms. The record is removed from
                // catalog.RecentQueues and its row from the list, the catalog is persisted, and
                // the button state is evaluated again.
                remove.Click += (_, __) => { if (items.SelectedItems.Count == 1 && items.SelectedItems[0].Tag is SavedQueueRecord record && record.IsUserSaved && MessageBox.Show("Remove “" + record.Name + "” from saved queues?", "Localfy", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) { if (catalog.RecentQueues != null) catalog.RecentQueues.Remove(record); items.SelectedItems[0].Remove(); SaveCatalog(); updateSelection(); } };
                restore.Location = new Point(20, 460); restore.Size = new Size(140, 34); restore.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                remove.Location = new Point(170, 460); remove.Size = new Size(90, 34); remove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                // Done returns Cancel and is also the form's CancelButton, so pressing Escape
                // closes the dialog the same way.
                close.DialogResult = DialogResult.Cancel; close.Location = new Point(590, 460); close.Size = new Size(90, 34); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                updateSelection();
                form.Controls.Add(title); form.Controls.Add(note); form.Controls.Add(items); form.Controls.Add(restore); form.Controls.Add(remove); form.Controls.Add(close); form.CancelButton = close;
                // The button and list layout is rerun on every resize, on load, and once before
                // the dialog is shown.
                form.Resize += (_, __) => LayoutDialogActions(form, items, new Button[] { restore, remove, close });
                form.Load += (_, __) => LayoutDialogActions(form, items, new Button[] { restore, remove, close });
                LayoutDialogActions(form, items, new Button[] { restore, remove, close });
                // Falls back to the main form as owner when the caller gives none.
                DialogMotion.ShowDialog(form, owner ?? this);
            }
        }

        /// <summary>
        /// Clamps the index into range before starting. With 5 tracks, 9 becomes 4 and -3 becomes
        /// 0. An empty queue does nothing.
        /// </summary>
        private void PlayAt(int index) { if (currentQueue.Count == 0) return; queueIndex = Math.Max(0, Math.Min(index, currentQueue.Count - 1)); StartCurrent(); }
        private void StartCurrent()
        {
            // The outgoing session is closed first, while the engine still reports the old track's
            // position, and the catalog is saved only if the session changed it.
            bool savedPreviousSession = EndListeningSession();
            if (savedPreviousSession) SaveCatalog();
            // An index out of range returns at this point, after the old session has been closed,
            // and leaves the UI unchanged.
            if (queueIndex < 0 || queueIndex >= currentQueue.Count) return;
            // Incrementing the generation makes OnAudioTrackTransitioned drop any callbacks queued
            // for the previous start. The completion marker is reset so it cannot match the new
            // generation.
            playbackGeneration++;
            completionHandledGeneration = -1;
            lastKnownPlaybackPosition = 0;
            // Each queue index is tried at most once, and the loop runs at most Count times. For
            // example, a 3-track queue whose files are all missing tries three entries and then
            // falls through to the stopped state.
            var attempted = new HashSet<int>();
            string lastError = "";
            int selectedAtStart = queueIndex;
            for (int attempt = 0; attempt < currentQueue.Count && queueIndex >= 0 && queueIndex < currentQueue.Count; attempt++)
            {
                // HashSet.Add returns false for an index already tried, which happens when
                // TryAdvanceAfterFailure wraps back to it.
                if (!attempted.Add(queueIndex)) break;
                var track = currentQueue[queueIndex];
                // A missing file does not throw. It records the error and falls through to
                // advancing.
                if (track == null || string.IsNullOrWhiteSpace(track.Path) || !File.Exists(track.Path)) { lastError = "File is missing"; }
                else try
                {
                    var playablePath = ProtectedLibraryStorage.GetReadablePath(track.Path);
                    // The catalog is saved only when ReadTags returns true.
                    if (ReplayGainTagReader.ReadTags(playablePath, track)) SaveCatalog();
                    LoadLyricsForTrack(track);
                    // This runs before LastTrackId is overwritten, so the captured position is
                    // stored against the outgoing track.
                    CapturePlaybackPosition();
                    // Playback resumes only when the same track is restarted and no suppression is
                    // pending. The suppression flag applies once and is cleared on every attempt.
                    // For example, TogglePlay's restart path sets it so the track begins at 0.
                    double last = !suppressResumeForNextStart && catalog.LastTrackId == track.Id ? catalog.LastPosition : 0;
                    suppressResumeForNextStart = false;
                    catalog.LastTrackId = track.Id; if (last <= 0) catalog.LastPosition = 0;
                    // The progress bars stay disabled until a duration is known.
                    resumePending = last > 0; currentDuration = 0; progressBar.Value = 0; progressBar.Enabled = false;
                    if (nowPlayingProgressBar != null) { nowPlayingProgressBar.Value = 0; nowPlayingProgressBar.Enabled = false; }
                    elapsedLabel.Text = "0:00"; durationLabel.Text = "0:00";
                    nowPlayingElapsedLabel.Text = "0:00"; nowPlayingDurationLabel.Text = "0:00";
                    // Throwing here sends a missing engine into the catch, so the loop records the
                    // initialization message and moves to the next entry.
                    if (audioEngine == null) throw new InvalidOperationException(string.IsNullOrWhiteSpace(mediaInitializationError) ? "Local audio output could not be initialized." : mediaInitializationError);
                    SetMedia("URL", playablePath);
                    // The track id and queue index passed here are the values the engine reports
                    // back in transition events.
                    audioEngine.Start(playablePath, track.Id, queueIndex, catalog.GaplessPlaybackEnabled, catalog.CrossfadeEnabled, catalog.CrossfadeSeconds, catalog.EqualizerEnabled, catalog.EqualizerBandsDb, volumeBar.Value / 100.0f);
                    isPlaying = true; timer.Start(); SetMediaVolume(volumeBar.Value);
                    elapsedLabel.Text = "0:00";
                    durationLabel.Text = "0:00"; playButton.Text = "\uE769";
                    nowTitle.Text = track.Title; nowArtist.Text = track.Artist;
                    BeginListeningSession(track);
                    // The screen that is showing decides which view is refreshed. Home is only
                    // marked for refresh while it is covered by lyrics or now-playing.
                    SavePlaybackState(); UpdatePlayerArtwork(track); if (!showingHome) homeNeedsRefresh = true; if (showingHome && !showingLyrics && !showingNowPlaying) RefreshHome(); else if (showingHome) homeNeedsRefresh = true; else if (!showingSettings && !showingCollection) RefreshTracks(); else if (showingCollection) RefreshCollection(); UpdateLyricsAtPosition(0d, true); UpdateLyricsPlaybackTimer(); RefreshNowPlayingControls(); RefreshNowPlayingProgress();
                    // The notice is set after the refresh, which writes its own status.
                    if (!string.IsNullOrWhiteSpace(audioEngine.OutputDeviceNotice)) status.Text = audioEngine.OutputDeviceNotice;
                    // The next entry is preloaded only after the current one has started.
                    RefreshNextTrackBuffer();
                    ProtectedLibraryStorage.TrimPlaybackCache(audioEngine.CurrentPath, "");
                    return;
                }
                catch (Exception ex) { lastError = string.IsNullOrWhiteSpace(mediaInitializationError) ? ex.GetBaseException().Message : mediaInitializationError; try { InvokeMedia("stop"); } catch { } }
                // Moves queueIndex to another untried entry. A false result ends the loop.
                if (!TryAdvanceAfterFailure(attempted)) break;
            }
            // No entry could be played, so the player is reset to a stopped, empty state.
            isPlaying = false; timer.Stop(); lyricsPlaybackTimer.Stop(); currentDuration = 0; progressBar.Enabled = false; if (nowPlayingProgressBar != null) nowPlayingProgressBar.Enabled = false; progressBar.Value = 0; if (nowPlayingProgressBar != null) nowPlayingProgressBar.Value = 0; elapsedLabel.Text = durationLabel.Text = "0:00"; nowPlayingElapsedLabel.Text = nowPlayingDurationLabel.Text = "0:00"; playButton.Text = "\uE768"; LoadLyricsForTrack(null); UpdatePlayerArtwork(null);
            nowTitle.Text = "Nothing playable in queue"; nowArtist.Text = "Check that the files still exist and use Locate missing file";
            // Lists are refreshed only if skipping moved the index, so the highlighted row follows
            // the new position.
            status.Text = string.IsNullOrWhiteSpace(lastError) ? "No playable tracks remain in this queue" : "Could not play queued track: " + lastError; if (showingLyrics) UpdateLyricsAtPosition(0d, true); if (queueIndex != selectedAtStart) { if (!showingHome) homeNeedsRefresh = true; if (showingHome && !showingLyrics && !showingNowPlaying) RefreshHome(); else if (showingHome) homeNeedsRefresh = true; else if (showingCollection) RefreshCollection(); else RefreshTracks(); }
        }
        /// <summary>
        /// Every path that has no valid next entry clears the engine's preloaded track, so a stale
        /// preload can never play.
        /// </summary>
        private void RefreshNextTrackBuffer()
        {
            if (audioEngine == null) return;
            if (!isPlaying || queueIndex < 0 || queueIndex >= currentQueue.Count)
            {
                audioEngine.ClearNext();
                return;
            }
            int nextIndex;
            if (!TryGetNextQueueIndex(out nextIndex) || nextIndex < 0 || nextIndex >= currentQueue.Count)
            {
                audioEngine.ClearNext();
                return;
            }
            var nextTrack = currentQueue[nextIndex];
            if (nextTrack == null || string.IsNullOrWhiteSpace(nextTrack.Path) || !File.Exists(nextTrack.Path))
            {
                audioEngine.ClearNext();
                return;
            }
            try
            {
                string playablePath = ProtectedLibraryStorage.GetReadablePath(nextTrack.Path);
                // Passing nextIndex lets the transition event identify the queue slot that was
                // preloaded.
                audioEngine.PrepareNext(playablePath, nextTrack.Id, nextIndex);
                // Trims the playback cache while keeping both the current path and the preloaded
                // path.
                ProtectedLibraryStorage.TrimPlaybackCache(audioEngine.CurrentPath, playablePath);
            }
            catch
            {
                audioEngine.ClearNext();
            }
        }

        /// <summary>
        /// Priority order is: repeat-track, then shuffle, then the next index, then wrapping to 0
        /// under repeat-queue. For example, with 4 tracks at index 3, repeat off returns false and
        /// repeat-queue returns 0.
        /// </summary>
        private bool TryGetNextQueueIndex(out int nextIndex)
        {
            nextIndex = -1;
            if (currentQueue == null || currentQueue.Count == 0 || queueIndex < 0 || queueIndex >= currentQueue.Count)
                return false;

            // When the sleep timer is set to stop at album end, both repeat-track and the queue
            // wrap are disabled.
            bool sleepTimerWillStop = sleepTimerClock != null && sleepTimerClock.Enabled && sleepTimerStopAtAlbumEnd;
            if (repeatMode == RepeatMode.Track && !sleepTimerWillStop)
                nextIndex = queueIndex;
            else if (shuffle && currentQueue.Count > 1)
                nextIndex = NextRandomQueueIndex(queueIndex);
            else if (queueIndex + 1 < currentQueue.Count)
                nextIndex = queueIndex + 1;
            else if (repeatMode == RepeatMode.Queue && !sleepTimerWillStop)
                nextIndex = 0;

            // With the album sleep timer, the candidate must belong to the album and must not have
            // been visited yet. Otherwise an unvisited album track is searched for, and if that
            // also fails the result is -1 and nothing is preloaded.
            if (sleepTimerWillStop)
            {
                Track nextTrack = nextIndex >= 0 && nextIndex < currentQueue.Count ? currentQueue[nextIndex] : null;
                string nextTrackId = nextTrack == null ? "" : (nextTrack.Id ?? "");
                if (!SleepTimerMatchesAlbum(nextTrack) || string.IsNullOrWhiteSpace(nextTrackId) || sleepTimerAlbumVisitedTrackIds.Contains(nextTrackId))
                    nextIndex = FindNextUnvisitedAlbumTrack(queueIndex);
                nextTrack = nextIndex >= 0 && nextIndex < currentQueue.Count ? currentQueue[nextIndex] : null;
                nextTrackId = nextTrack == null ? "" : (nextTrack.Id ?? "");
                if (!SleepTimerMatchesAlbum(nextTrack) || string.IsNullOrWhiteSpace(nextTrackId) || sleepTimerAlbumVisitedTrackIds.Contains(nextTrackId))
                    nextIndex = -1;
            }

            return nextIndex >= 0 && nextIndex < currentQueue.Count;
        }

        private void OnAudioTrackTransitioned(object sender, AudioTrackTransitionEventArgs e)
        {
            // The engine event may arrive on another thread. The generation is captured before
            // BeginInvoke so work queued before a new StartCurrent is discarded.
            if (e == null || isShuttingDown || IsDisposed || !IsHandleCreated) return;
            int generation = playbackGeneration;
            try
            {
                BeginInvoke((MethodInvoker)(delegate()
                {
                    if (generation != playbackGeneration || isShuttingDown || IsDisposed || audioEngine == null) return;

                    int transitionIndex = e.QueueIndex;
                    // The reported index is trusted only if that slot still holds the same id.
                    // Otherwise the first queue entry with that id is used, for example after an
                    // earlier entry was removed and the indexes shifted.
                    if (transitionIndex < 0 || transitionIndex >= currentQueue.Count || !string.Equals(currentQueue[transitionIndex].Id, e.TrackId, StringComparison.OrdinalIgnoreCase))
                        transitionIndex = currentQueue.FindIndex(item => item != null && string.Equals(item.Id, e.TrackId, StringComparison.OrdinalIgnoreCase));
                    // The track is no longer in the queue, so playback stops instead of guessing a
                    // position.
                    if (transitionIndex < 0 || transitionIndex >= currentQueue.Count)
                    {
                        audioEngine.Stop();
                        isPlaying = false;
                        timer.Stop();
                        lyricsPlaybackTimer.Stop();
                        status.Text = "The queue changed during a track transition. Select a track to continue.";
                        RefreshNowPlayingControls();
                        return;
                    }

                    Track nextTrack = currentQueue[transitionIndex];
                    // Ends the previous session with its duration passed as both position and
                    // duration. When the event gives no positive duration, currentDuration is used
                    // instead.
                    bool savedPreviousSession = EndListeningSessionAt(e.PreviousDurationSeconds > 0 ? e.PreviousDurationSeconds : currentDuration, e.PreviousDurationSeconds > 0 ? e.PreviousDurationSeconds : currentDuration);
                    if (savedPreviousSession) SaveCatalog();

                    queueIndex = transitionIndex;
                    completionHandledGeneration = -1;
                    // Negative positions are clamped to 0. The persisted resume point then refers
                    // to the new track.
                    lastKnownPlaybackPosition = Math.Max(0, e.PositionSeconds);
                    currentDuration = Math.Max(0, e.DurationSeconds);
                    if (currentDuration > 0) nextTrack.DurationSeconds = currentDuration;
                    resumePending = false;
                    suppressResumeForNextStart = false;
                    pendingBookmarkTrackId = "";
                    pendingBookmarkPosition = 0;
                    catalog.LastTrackId = nextTrack.Id;
                    catalog.LastPosition = lastKnownPlaybackPosition;

                    elapsedLabel.Text = FormatTime(lastKnownPlaybackPosition);
                    durationLabel.Text = FormatTime(currentDuration);
                    nowPlayingElapsedLabel.Text = elapsedLabel.Text;
                    nowPlayingDurationLabel.Text = durationLabel.Text;
                    // Scales the position onto the bar. For example, Maximum 1000, position 30 and
                    // duration 240 give 125.
                    int value = currentDuration > 0
                        ? Math.Max(0, Math.Min(progressBar.Maximum, (int)(lastKnownPlaybackPosition * progressBar.Maximum / currentDuration)))
                        : 0;
                    progressBar.Value = value;
                    progressBar.Enabled = currentDuration > 0;
                    if (nowPlayingProgressBar != null)
                    {
                        nowPlayingProgressBar.Value = value;
                        nowPlayingProgressBar.Enabled = currentDuration > 0;
                    }

                    LoadLyricsForTrack(nextTrack);
                    BeginListeningSession(nextTrack);
                    // Rebases the new recorder at the handover position rather than at zero.
                    if (listeningSession != null) listeningSession.ResetPositionBaseline(lastKnownPlaybackPosition);
                    nowTitle.Text = nextTrack.Title;
                    nowArtist.Text = nextTrack.Artist;
                    playButton.Text = "\uE769";
                    isPlaying = true;
                    timer.Start();
                    SetMediaVolume(volumeBar.Value);
                    SavePlaybackState();
                    UpdatePlayerArtwork(nextTrack);
                    if (!showingHome) homeNeedsRefresh = true;
                    if (showingHome && !showingLyrics && !showingNowPlaying) RefreshHome();
                    else if (showingHome) homeNeedsRefresh = true;
                    else if (!showingSettings && !showingCollection) RefreshTracks();
                    else if (showingCollection) RefreshCollection();
                    UpdateLyricsAtPosition(lastKnownPlaybackPosition, true);
                    UpdateLyricsPlaybackTimer();
                    RefreshNowPlayingControls();
                    RefreshNowPlayingProgress();
                    // Preloads the entry after this one, so gapless handover keeps chaining.
                    RefreshNextTrackBuffer();
                }));
            }
            catch
            {
                // The application is closing or the owning handle is gone.
            }
        }
        /// <summary>
        /// On failure, shuffle picks uniformly among the untried indexes. Otherwise the search
        /// walks forward and wraps past the end only under repeat-queue.
        /// </summary>
        private bool TryAdvanceAfterFailure(HashSet<int> attempted) {
            // A queue of one track has nothing else to try.
            if (currentQueue.Count < 2 || queueIndex < 0) return false;
            if (shuffle) { var choices = Enumerable.Range(0, currentQueue.Count).Where(index => !attempted.Contains(index)).ToList(); if (choices.Count == 0) return false; queueIndex = choices[playbackRandom.Next(choices.Count)]; return true; }
            for (int step = 1; step < currentQueue.Count; step++) { int next = queueIndex + step; if (next >= currentQueue.Count) { if (repeatMode != RepeatMode.Queue) return false; next %= currentQueue.Count; } if (!attempted.Contains(next)) { queueIndex = next; return true; } }
            return false;
        }
        private int NextRandomQueueIndex(int current)
        {
            if (currentQueue.Count < 2) return current;
            // A current index out of range allows any index to be chosen.
            if (current < 0 || current >= currentQueue.Count) return playbackRandom.Next(currentQueue.Count);
            // Draws from Count-1 values and shifts values at or above current up by one, so the
            // current index is never chosen and every other index is equally likely. For example,
            // with Count 5 and current 2, a draw of 0 to 3 maps 2 to 3 and 3 to 4.
            int next = playbackRandom.Next(currentQueue.Count - 1);
            if (next >= current) next++;
            return next;
        }
        /// <summary>
        /// Cycles Off, then Queue, then Track, then back to Off, and persists the new mode.
        /// </summary>
        private void CycleRepeatMode() { repeatMode = repeatMode == RepeatMode.Off ? RepeatMode.Queue : repeatMode == RepeatMode.Queue ? RepeatMode.Track : RepeatMode.Off; ApplyPlaybackModes(); SavePlaybackState(); }
        /// <summary>
        /// Updates the selected state of the shuffle and repeat buttons, plus the repeat button's
        /// text, accessible name and tooltip, to match the current modes.
        /// </summary>
        private void ApplyPlaybackModes() { MotionButton repeatMotion = repeatButton as MotionButton; if (shuffleButton != null) { MotionButton shuffleMotion = shuffleButton as MotionButton; if (shuffleMotion != null) shuffleMotion.SetSelected(shuffle); } if (repeatButton != null) { if (repeatMotion != null) repeatMotion.SetSelected(repeatMode != RepeatMode.Off); repeatButton.Text = repeatMode == RepeatMode.Track ? "1" : "\uE8EE"; repeatButton.AccessibleName = repeatMode == RepeatMode.Off ? "Repeat off" : repeatMode == RepeatMode.Queue ? "Repeat queue" : "Repeat track"; if (tips != null) tips.SetToolTip(repeatButton, repeatButton.AccessibleName); } RefreshNowPlayingControls(); }
        private void CapturePlaybackPosition()
        {
            try
            {
                // An idle engine reports 0, so nothing is captured until a track is loaded in it.
                if (media == null || controls == null || string.IsNullOrWhiteSpace(catalog.LastTrackId) || audioEngine == null || string.IsNullOrEmpty(audioEngine.CurrentPath)) return;
                // Reads currentPosition through late-bound reflection. Any failure is swallowed,
                // and only finite non-negative values replace LastPosition.
                double pos = Convert.ToDouble(controls.GetType().InvokeMember("currentPosition", BindingFlags.GetProperty, null, controls, null));
                if (!double.IsNaN(pos) && !double.IsInfinity(pos) && pos >= 0) catalog.LastPosition = pos;
            }
            catch
            {
            }
        }

        private void BeginListeningSession(Track track)
        {
            // Each track gets a fresh recorder, and a null track clears it.
            listeningSession = track == null ? null : new ListeningSessionRecorder(catalog, track);
        }

        private bool UpdateListeningSession(double position)
        {
            if (!isPlaying || listeningSession == null) return false;
            // The catalog is saved and views refreshed only when the recorder reports a change.
            bool changed = listeningSession.Update(position, currentDuration);
            if (changed)
            {
                SaveCatalog();
                homeNeedsRefresh = true;
                if (showingStatistics) RefreshStatistics();
                else if (showingHome && !showingLyrics && !showingNowPlaying) RefreshHome();
                else if (showingHome) homeNeedsRefresh = true;
                else if (showingCollection) RefreshCollection();
                else if (catalog.SortOrder == "Recently played" || catalog.SortOrder == "Most played") RefreshTracks();
            }
            return changed;
        }

        private bool EndListeningSession()
        {
            if (listeningSession == null) return false;
            return EndListeningSessionAt(ReadPlaybackPosition(), currentDuration);
        }

        private bool EndListeningSessionAt(double position, double durationSeconds)
        {
            if (listeningSession == null) return false;
            // The recorder is dropped whether or not anything changed, so a session can end only
            // once. Callers are responsible for saving the catalog.
            bool changed = listeningSession.End(position, durationSeconds);
            listeningSession = null;
            if (changed)
            {
                homeNeedsRefresh = true;
                if (showingStatistics) RefreshStatistics();
            }
            return changed;
        }

        /// <summary>
        /// Before pausing, the session is brought up to the current position and rebased there, and
        /// it is rebased again on resume. When the engine's PlayState is 8, the current track
        /// restarts from 0 through StartCurrent. Errors are swallowed, and the display is refreshed
        /// in every case.
        /// </summary>
        private void TogglePlay() { if (queueIndex < 0) { PlayVisible(0); return; } double pos = ReadPlaybackPosition(); try { if (isPlaying) { UpdateListeningSession(pos); if (listeningSession != null) listeningSession.ResetPositionBaseline(pos); InvokeMedia("pause"); isPlaying = false; timer.Stop(); playButton.Text = "\uE768"; lyricsPlaybackTimer.Stop(); if (showingLyrics) CompleteLyricsAnimations(); } else if (audioEngine != null && audioEngine.PlayState == 8 && queueIndex >= 0 && queueIndex < currentQueue.Count) { catalog.LastPosition = 0; suppressResumeForNextStart = true; StartCurrent(); return; } else {
                    if (listeningSession != null) listeningSession.ResetPositionBaseline(pos);
                    InvokeMedia("play"); isPlaying = true; timer.Start(); playButton.Text = "\uE769"; } } catch { } UpdateProgressDisplay(pos); RefreshNowPlayingControls(); UpdateLyricsAtPosition(pos, true); UpdateLyricsPlaybackTimer(); }
        private void UpdateProgressDisplay(double position)
        {
            if (currentDuration > 0 && !double.IsNaN(position) && !double.IsInfinity(position))
            {
                double actual = Math.Max(0, Math.Min(currentDuration, position));
                // The bar and labels are skipped while seeking, so a dragged thumb is not
                // overwritten. The position is first clamped to the range from 0 to
                // currentDuration.
                if (!seeking) {
                    int value = Math.Max(0, Math.Min(progressBar.Maximum, (int)(actual * progressBar.Maximum / currentDuration)));
                    progressBar.Value = value;
                    elapsedLabel.Text = FormatTime(actual); durationLabel.Text = FormatTime(currentDuration);
                    if (nowPlayingProgressBar != null) { nowPlayingProgressBar.Value = value; nowPlayingElapsedLabel.Text = elapsedLabel.Text; nowPlayingDurationLabel.Text = durationLabel.Text; }
                }
            }
            RefreshNowPlayingProgress();
        }
    }
}
