/*
 * Imports, exports and deletes playlists, toggles favourites with a capped history, queues tracks,
 * accepts dropped files, bulk-edits tracks and saves the current queue. Actions that change the
 * catalog end with SaveCatalog, then LoadPlaylistNames and/or RefreshTracks, so the stored catalog
 * and the visible lists agree. Queue methods share currentQueue and queueIndex with playback, and
 * after changing them they call RefreshNowPlayingControls and RefreshNextTrackBuffer.
 * SelectedTracks and VisibleTracks read whichever list is on screen: collectionDetailList when it
 * is visible, otherwise tracksView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Reads the chosen file and matches its entries against catalog.Tracks, lets the user
        /// review the matches, then adds a new playlist of only the selected matched track ids. Any
        /// exception from reading, reviewing or saving is caught and shown with its base
        /// exception's message.
        /// </summary>
        private void ImportM3uPlaylist()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Import a playlist",
                Filter = "M3U playlists|*.m3u;*.m3u8|All files|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var document = PlaylistInterchange.ReadAndMatch(dialog.FileName, catalog.Tracks);
                using var review = new M3uImportReviewForm(document);
                if (DialogMotion.ShowDialog(review, this) != DialogResult.OK) return;
                var importedName = review.PlaylistName;
                // The name check ignores case. On a clash the user gets one rename prompt,
                // prefilled with, for example, "Road Trip (imported)". A second clash below ends
                // the import instead of prompting again.
                if (catalog.Playlists.Any(item =>
                    string.Equals(item.Name, importedName, StringComparison.OrdinalIgnoreCase)))
                    importedName = Prompt.Show(this, "Choose a different playlist name",
                        "Name already in use", importedName + " (imported)");
                // A blank or whitespace name, including one returned from the rename prompt, ends
                // the import with nothing added.
                if (string.IsNullOrWhiteSpace(importedName)) return;
                if (catalog.Playlists.Any(item =>
                    string.Equals(item.Name, importedName.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, "A playlist with that name already exists.",
                        "Name already in use", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var selected = review.SelectedTrackIds;
                if (selected.Count == 0)
                {
                    MessageBox.Show(this,
                        "Select at least one matched library track to create a playlist.",
                        "No tracks selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // SortOrder comes from NextPlaylistSortOrder with the same arguments used when the
                // queue is saved as a playlist.
                catalog.Playlists.Add(new Playlist
                {
                    Name = importedName.Trim(),
                    TrackIds = selected,
                    SortOrder = NextPlaylistSortOrder("", false)
                });
                // The catalog is saved before the playlist names and tracks are reloaded, so the
                // new playlist appears in the sidebar.
                SaveCatalog();
                LoadPlaylistNames();
                RefreshTracks();
                status.Text = "Imported playlist · " + selected.Count + " matched tracks";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Localfy could not read this M3U playlist.\r\n\r\n" +
                    ex.GetBaseException().Message, "Playlist import failed", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes the playlist selected in playlistList to a file the user chooses, and does
        /// nothing without a selection. The suggested file name is the playlist name passed through
        /// SafeFileName, plus ".m3u8".
        /// </summary>
        private void ExportSelectedPlaylist()
        {
            var playlist = playlistList.SelectedItem as Playlist;
            if (playlist == null) return;
            using var dialog = new SaveFileDialog
            {
                Title = "Export playlist",
                Filter = "M3U8 playlist (*.m3u8)|*.m3u8|M3U playlist (*.m3u)|*.m3u",
                FileName = SafeFileName(playlist.Name) + ".m3u8",
                AddExtension = true,
                DefaultExt = "m3u8",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var outputPath = dialog.FileName;
                // FilterIndex is 1-based, so 2 is the M3U entry. The extension is forced to match
                // the chosen filter: "Mix.m3u8" saved under filter 2 becomes "Mix.m3u", and
                // "Mix.txt" under filter 1 becomes "Mix.m3u8". Both choices are written by
                // WriteM3u8; only the extension differs.
                if (dialog.FilterIndex == 2 &&
                    !string.Equals(System.IO.Path.GetExtension(outputPath), ".m3u",
                    StringComparison.OrdinalIgnoreCase))
                    outputPath = System.IO.Path.ChangeExtension(outputPath, ".m3u");
                else if (dialog.FilterIndex == 1 &&
                    !string.Equals(System.IO.Path.GetExtension(outputPath), ".m3u8",
                    StringComparison.OrdinalIgnoreCase))
                    outputPath = System.IO.Path.ChangeExtension(outputPath, ".m3u8");
                // The count that WriteM3u8 returns is what the status bar reports as exported
                // tracks.
                var exported = PlaylistInterchange.WriteM3u8(outputPath, playlist,
                    PlaylistTracks(playlist));
                status.Text = "Exported playlist · " + exported + " tracks";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Localfy could not export this playlist.\r\n\r\n" +
                    ex.GetBaseException().Message, "Playlist export failed", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character and each control character with an underscore,
        /// then trims whitespace and trailing dots. Null is treated as empty, and an empty or
        /// whitespace result falls back to "Playlist". For example, "Rock/Pop." becomes "Rock_Pop",
        /// and "..." becomes "Playlist".
        /// </summary>
        private static string SafeFileName(string value)
        {
            var invalid = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
            var cleaned = new string((value ?? "")
                .Select(character => invalid.Contains(character) || char.IsControl(character)
                    ? '_' : character).ToArray()).Trim().TrimEnd('.');
            return string.IsNullOrWhiteSpace(cleaned) ? "Playlist" : cleaned;
        }

        /// <summary>
        /// Removes the selected playlist from the catalog after a Yes answer. Only the playlist
        /// entry is removed.
        /// </summary>
        private void DeleteSelectedPlaylist()
        {
            var p = playlistList.SelectedItem as Playlist;
            if (p == null) return;
            if (MessageBox.Show(this, "Delete “" + p.Name + "”? The music files in your library will stay.", "Delete playlist",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // If the deleted playlist is the one being shown, the view goes back to the library
            // first, so the track list is not left on a removed playlist.
            if (selectedPlaylistId == p.Id)
            {
                selectedPlaylistId = "";
                ShowLibrary("Your Library");
            }
            catalog.Playlists.Remove(p);
            SaveCatalog();
            LoadPlaylistNames();
            RefreshTracks();
        }

        /// <summary>
        /// Flips the favourite flag and saves at once. The view refreshes only when
        /// SetTrackFavorite reports a change. The player artwork is updated only when the toggled
        /// track is the current one, matched by Id.
        /// </summary>
        private void ToggleFavorite(Track track)
        {
            if (track == null || !SetTrackFavorite(track, !track.IsFavorite, true)) return;
            RefreshTracks();
            var current = CurrentTrack();
            if (current != null && current.Id == track.Id) UpdatePlayerArtwork(current);
        }

        /// <summary>
        /// Returns false and changes nothing when the track is null or already in the requested
        /// state, so repeated calls add no duplicate history entries. Otherwise it appends a
        /// FavoriteEventRecord with a UTC timestamp, using empty strings for null fields. Pass
        /// persist as false to skip the save here.
        /// </summary>
        private bool SetTrackFavorite(Track track, bool favorite, bool persist)
        {
            if (track == null || track.IsFavorite == favorite) return false;
            track.IsFavorite = favorite;
            if (catalog.FavoriteHistory == null)
                catalog.FavoriteHistory = new List<FavoriteEventRecord>();
            catalog.FavoriteHistory.Add(new FavoriteEventRecord
            {
                TrackId = track.Id ?? "", Title = track.Title ?? "", Artist = track.Artist ?? "",
                ChangedUtc = DateTime.UtcNow, IsFavorite = favorite
            });
            // The history is capped at 10000 entries: it keeps the newest 10000 by ChangedUtc,
            // then puts them back in oldest-first order. At 10001 entries, the single oldest is
            // dropped. The check follows each add, so the list holds at most 10001 entries only
            // briefly.
            if (catalog.FavoriteHistory.Count > 10000)
                catalog.FavoriteHistory = catalog.FavoriteHistory
                    .OrderByDescending(item => item.ChangedUtc).Take(10000)
                    .OrderBy(item => item.ChangedUtc).ToList();
            // Marks the home view as stale. Statistics are recomputed at once only while they are
            // on screen.
            homeNeedsRefresh = true;
            if (persist) SaveCatalog();
            if (showingStatistics) RefreshStatistics();
            return true;
        }

        /// <summary>
        /// With next set, the track goes right after the current position. Math.Min keeps the index
        /// within Count: with queueIndex 4 in a 5-track queue, it inserts at 5, which appends. With
        /// no position (queueIndex -1), or with next false, the track is appended. The next-track
        /// buffer is refreshed because the upcoming track may have changed.
        /// </summary>
        private void QueueTrack(Track track, bool next)
        {
            if (track == null) return;
            if (next && queueIndex >= 0)
                currentQueue.Insert(Math.Min(queueIndex + 1, currentQueue.Count), track);
            else currentQueue.Add(track);
            status.Text = next ? "Added to play next" : "Added to queue";
            RefreshNowPlayingControls();
            RefreshNextTrackBuffer();
        }

        /// <summary>
        /// Uses the same position rule as QueueTrack but inserts the whole list as one block,
        /// keeping its order. A null or empty list is ignored.
        /// </summary>
        private void QueueTracks(List<Track> tracks, bool next)
        {
            if (tracks == null || tracks.Count == 0) return;
            var index = next && queueIndex >= 0 ? Math.Min(queueIndex + 1, currentQueue.Count)
                : currentQueue.Count;
            currentQueue.InsertRange(index, tracks);
            status.Text = next ? "Added to play next" : "Added to queue";
            RefreshNowPlayingControls();
            RefreshNextTrackBuffer();
        }

        private void EnableMusicDrop(Control control)
        {
            control.AllowDrop = true;
            control.DragEnter += OnMusicDragEnter;
            control.DragDrop += OnMusicDragDrop;
        }

        /// <summary>
        /// Any existing directory is accepted as it is, and its contents are left to ImportPaths.
        /// Files are accepted by extension alone, without checking that they exist. GetExtension
        /// includes the leading dot, which matches entries such as ".mp3".
        /// </summary>
        private static bool IsSupportedAudioDropPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (System.IO.Directory.Exists(path)) return true;
            var extension = System.IO.Path.GetExtension(path);
            return SupportedAudioDropExtensions.Contains(extension);
        }

        /// <summary>
        /// Shows the copy effect when at least one dragged path qualifies. Any exception while
        /// reading the drag data gives None instead of escaping the event.
        /// </summary>
        private void OnMusicDragEnter(object sender, DragEventArgs e)
        {
            try
            {
                var paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
                e.Effect = paths != null && paths.Any(IsSupportedAudioDropPath)
                    ? DragDropEffects.Copy : DragDropEffects.None;
            }
            catch { e.Effect = DragDropEffects.None; }
        }

        /// <summary>
        /// When any path qualifies, every dropped path is passed to ImportPaths, not only the
        /// supported ones. Failures go to the status bar, not a dialog.
        /// </summary>
        private void OnMusicDragDrop(object sender, DragEventArgs e)
        {
            try
            {
                var paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null && paths.Any(IsSupportedAudioDropPath)) ImportPaths(paths, false);
            }
            catch (Exception ex)
            {
                status.Text = "Could not import dropped music: " + ex.GetBaseException().Message;
            }
        }

        private Track SelectedTrack()
        {
            return SelectedTracks().FirstOrDefault();
        }

        /// <summary>
        /// Keeps selection order and skips items whose Tag is not a Track. It also skips repeats of
        /// an Id already taken, ignoring case. The result is an empty list, never null, when no
        /// list exists or nothing is selected.
        /// </summary>
        private List<Track> SelectedTracks()
        {
            var tracks = new List<Track>();
            var activeList = collectionDetailList != null && collectionDetailList.Visible
                ? collectionDetailList : tracksView;
            if (activeList == null) return tracks;
            foreach (ListViewItem item in activeList.SelectedItems)
            {
                var track = item.Tag as Track;
                if (track != null && !tracks.Any(existing =>
                    string.Equals(existing.Id, track.Id, StringComparison.OrdinalIgnoreCase)))
                    tracks.Add(track);
            }
            return tracks;
        }

        /// <summary>
        /// Needs at least two selected tracks, and smart playlists are left out of the form's
        /// playlist choices. BulkEditPolicy.Apply receives each field's apply flag with its value,
        /// plus the chosen PlaylistId.
        /// </summary>
        private void BulkEditSelected()
        {
            var selected = SelectedTracks();
            if (selected.Count < 2)
            {
                MessageBox.Show(this, "Select at least two tracks, then open this action again.",
                    "Select multiple tracks", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var form = new BulkEditForm(selected.Count, catalog.Playlists
                .Where(playlist => !playlist.IsSmart).ToList());
            if (DialogMotion.ShowDialog(form, this) != DialogResult.OK) return;
            BulkEditPolicy.Apply(catalog, selected, form.ApplyTitle, form.TitleValue,
                form.ApplyArtist, form.ArtistValue, form.ApplyAlbum, form.AlbumValue,
                form.ApplyAlbumArtist, form.AlbumArtistValue, form.ApplyGenre, form.GenreValue,
                form.ApplyYear, form.YearValue, form.PlaylistId);
            // With an empty queue, playback starts at the first selected track with the selection
            // as the queue. Otherwise the selection is appended to the end.
            if (form.AddToQueue)
            {
                if (currentQueue.Count == 0) PlayTrack(selected[0], selected);
                else
                {
                    currentQueue.AddRange(selected);
                    RefreshNowPlayingControls();
                    RefreshNextTrackBuffer();
                }
            }
            // RefreshCollection runs as well as RefreshTracks, because album and artist edits
            // change how the collection groups tracks.
            SaveCatalog();
            RefreshTracks();
            RefreshCollection();
            status.Text = "Updated " + selected.Count + " tracks · library metadata only";
        }

        /// <summary>
        /// Plays the first selected track with every visible track as the queue, so playback
        /// carries on through the list.
        /// </summary>
        private void PlaySelected()
        {
            var selected = SelectedTrack();
            if (selected != null) PlayTrack(selected, VisibleTracks());
        }

        /// <summary>
        /// Keeps the on-screen order and any repeated tracks. Items whose Tag is not a Track are
        /// skipped.
        /// </summary>
        private List<Track> VisibleTracks()
        {
            var list = new List<Track>();
            var activeList = collectionDetailList != null && collectionDetailList.Visible
                ? collectionDetailList : tracksView;
            foreach (ListViewItem item in activeList.Items)
            {
                if (item.Tag is Track track) list.Add(track);
            }
            return list;
        }

        /// <summary>
        /// Clamps the index into range: -3 plays the first track, and 50 in a 10-track list plays
        /// index 9. An empty list does nothing.
        /// </summary>
        private void PlayVisible(int index)
        {
            var queue = VisibleTracks();
            if (queue.Count > 0) PlayTrack(queue[Math.Max(0, Math.Min(index, queue.Count - 1))], queue);
        }

        /// <summary>
        /// Drops null entries from the new queue. If it differs from the current one, the outgoing
        /// queue goes to recent history before it is replaced, so the capture must come before the
        /// assignment. If t's Id is not found (compared with ==, which is case-sensitive, unlike
        /// QueuesEqual), playback starts at index 0. t must not be null.
        /// </summary>
        private void PlayTrack(Track t, List<Track> queue)
        {
            pendingBookmarkTrackId = "";
            var nextQueue = (queue ?? new List<Track>()).Where(item => item != null).ToList();
            if (!QueuesEqual(currentQueue, nextQueue)) CaptureRecentQueue(true);
            currentQueue = nextQueue;
            queueIndex = currentQueue.FindIndex(x => x.Id == t.Id);
            if (queueIndex < 0) queueIndex = 0;
            StartCurrent();
        }

        /// <summary>
        /// Two queues are equal only with the same length and a matching Id, ignoring case, at
        /// every position. Reordered tracks count as different, and a null list or entry makes the
        /// queues unequal.
        /// </summary>
        private static bool QueuesEqual(IList<Track> left, IList<Track> right)
        {
            if (left == null || right == null || left.Count != right.Count) return false;
            for (var index = 0; index < left.Count; index++)
                if (left[index] == null || right[index] == null ||
                    !string.Equals(left[index].Id, right[index].Id, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Does nothing without a catalog or with an empty queue. The label uses local time as
        /// abbreviated month, day and 12-hour clock. The catalog is saved only when Capture returns
        /// a record and persist is true.
        /// </summary>
        private void CaptureRecentQueue(bool persist = true)
        {
            if (catalog == null || currentQueue == null || currentQueue.Count == 0) return;
            var record = QueueHistoryPolicy.Capture(catalog, currentQueue, CurrentTrack(),
                shuffle, repeatMode, "Queue · " + DateTime.Now.ToString("MMM d, h:mm tt"));
            if (record != null && persist) SaveCatalog();
        }

        /// <summary>
        /// Null entries are dropped before the empty check. The name is trimmed and cut to 100
        /// characters.
        /// </summary>
        private void SaveCurrentQueueSnapshot()
        {
            var linkedQueue = (currentQueue ?? new List<Track>()).Where(track => track != null).ToList();
            if (linkedQueue.Count == 0)
            {
                MessageBox.Show(this, "Add tracks to the queue before saving a snapshot.",
                    "Queue is empty", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var suggestedName = CurrentTrack() == null ? "Saved queue"
                : CurrentTrack().Title + " queue";
            var name = Prompt.Show(this, "Give this queue a name so you can find it later.",
                "Save queue snapshot", suggestedName);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (name.Length > 100) name = name.Substring(0, 100);
            // A user-saved record with the same name, ignoring case, counts as a match. A null
            // RecentQueues list means there is no match.
            var existing = catalog.RecentQueues == null ? null
                : catalog.RecentQueues.FirstOrDefault(record => record != null && record.IsUserSaved &&
                    string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase));
            // Replacing removes the old record, and the new snapshot takes its Id. The limit of 20
            // named snapshots applies only to new names, so a replacement is never blocked by it.
            if (existing != null)
            {
                var result = MessageBox.Show(this,
                    "A saved queue named \"" + name + "\" already exists. Replace its tracks and playback settings?",
                    "Replace saved queue", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes) return;
                catalog.RecentQueues.Remove(existing);
            }
            else if (QueueHistoryPolicy.CountNamed(catalog) >= QueueHistoryPolicy.MaximumNamedQueues)
            {
                MessageBox.Show(this, "You have reached the limit of " + QueueHistoryPolicy.MaximumNamedQueues +
                    " saved queues. Remove one from Saved & recent queues before saving another.",
                    "Saved queue limit reached", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var snapshot = QueueHistoryPolicy.CaptureNamed(catalog, linkedQueue, CurrentTrack(),
                shuffle, repeatMode, name);
            if (snapshot == null) return;
            if (existing != null) snapshot.Id = existing.Id;
            SaveCatalog();
            status.Text = "Queue snapshot saved · " + snapshot.Name;
            // The status bar adds a note when the queue is longer than 5000 tracks.
            if (linkedQueue.Count > QueueHistoryPolicy.MaximumTracksPerQueue)
                status.Text += " · first " + QueueHistoryPolicy.MaximumTracksPerQueue + " tracks saved";
        }

        /// <summary>
        /// Stores the queue's track ids in queue order, repeats included. A name clash, checked
        /// ignoring case, is refused outright with no rename prompt, unlike the import.
        /// </summary>
        private void SaveCurrentQueueAsPlaylist()
        {
            var linkedQueue = currentQueue.Where(track => track != null).ToList();
            if (linkedQueue.Count == 0)
            {
                MessageBox.Show(this, "There are no tracks in the current queue to save.",
                    "Queue is empty", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var suggestedName = CurrentTrack() == null ? "Saved queue" : CurrentTrack().Title + " and more";
            var name = Prompt.Show(this, "Name this playlist", "Save queue as playlist", suggestedName);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (catalog.Playlists.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "A playlist with that name already exists.", "Name already in use",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            catalog.Playlists.Add(new Playlist
            {
                Name = name,
                TrackIds = linkedQueue.Select(track => track.Id).ToList(),
                SortOrder = NextPlaylistSortOrder("", false)
            });
            SaveCatalog();
            LoadPlaylistNames();
            RefreshTracks();
            status.Text = "Queue saved as playlist · " + name;
        }
    }
}
