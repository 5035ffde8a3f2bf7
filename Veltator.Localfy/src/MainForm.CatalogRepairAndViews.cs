/*
 * Repairs a loaded Catalog in place and switches the main form between the home, library, search
 * and playlist views. NormalizeCatalog works through the catalog in a fixed order: tracks first,
 * then folders, playlists, queues, bookmarks, both histories and settings. Later sections check
 * references against the id sets built by earlier ones. The view methods share the showing* flags,
 * the panels and the selected playlist id. Each one first calls HideLyricsForNavigation so that
 * the lyrics and now-playing overlays never stay open over the new view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Changes the given catalog directly and returns that same instance, or a new Catalog when
        /// given null. Every list comes back non-null with no null entries, every id is unique
        /// within its list, and every number sits inside its fixed range.
        /// </summary>
        private static Catalog NormalizeCatalog(Catalog value)
        {
            Catalog result = value ?? new Catalog();
            if (result.Tracks == null) result.Tracks = new List<Track>();
            // Tracks must be handled first: trackIds, built below, is what playlists, queues and
            // bookmarks are checked against.
            result.Tracks.RemoveAll(track => track == null);
            HashSet<string> trackIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Track track in result.Tracks)
            {
                Guid ignored;
                // A track gets a new id when its id is not a Guid or repeats an earlier one,
                // compared case-insensitively. For two tracks that share one Guid, the first keeps
                // it and the second gets a new one. Playlist or queue entries naming the old id
                // then match only the first track.
                if (!Guid.TryParse(track.Id, out ignored) || !trackIds.Add(track.Id)) track.Id = Guid.NewGuid().ToString("N");
                // Needed when TryParse fails, because the || short-circuits before Add runs, so
                // the new id would otherwise never enter the set.
                trackIds.Add(track.Id);
                track.FileName = track.FileName ?? "";
                track.Path = track.Path ?? "";
                track.SourcePath = track.SourcePath ?? "";
                track.ArtworkPath = track.ArtworkPath ?? "";
                track.LyricsPath = track.LyricsPath ?? "";
                track.AlbumArtist = (track.AlbumArtist ?? "").Trim();
                track.AlbumType = (track.AlbumType ?? "").Trim();
                track.AlbumFirstReleaseDate = (track.AlbumFirstReleaseDate ?? "").Trim();
                track.MusicBrainzReleaseGroupId = (track.MusicBrainzReleaseGroupId ?? "").Trim();
                track.Genre = (track.Genre ?? "").Trim();
                // FileName is already non-null here, so "song.mp3" gives the title "song". An
                // empty FileName gives an empty title, which the next line replaces.
                track.Title = string.IsNullOrWhiteSpace(track.Title) ? Path.GetFileNameWithoutExtension(track.FileName) : track.Title.Trim();
                if (string.IsNullOrWhiteSpace(track.Title)) track.Title = "Untitled track";
                track.Artist = string.IsNullOrWhiteSpace(track.Artist) ? "Unknown artist" : track.Artist.Trim();
                track.Album = string.IsNullOrWhiteSpace(track.Album) ? "Unknown album" : track.Album.Trim();
                track.Hash = track.Hash ?? "";
                track.PlayCount = Math.Max(0, track.PlayCount);
                track.DiscNumber = Math.Max(0, track.DiscNumber);
                track.TrackNumber = Math.Max(0, track.TrackNumber);
                // Year is held to 0..9999: 12000 becomes 9999 and -3 becomes 0.
                track.Year = Math.Max(0, Math.Min(9999, track.Year));
                // A ReplayGain value outside -36..24 dB, or one that is not finite, is dropped
                // entirely: the flag is cleared and the value set to 0, not clamped.
                if (double.IsNaN(track.TrackReplayGainDb) || double.IsInfinity(track.TrackReplayGainDb) || track.TrackReplayGainDb < -36 || track.TrackReplayGainDb > 24) { track.HasTrackReplayGain = false; track.TrackReplayGainDb = 0; }
                if (double.IsNaN(track.AlbumReplayGainDb) || double.IsInfinity(track.AlbumReplayGainDb) || track.AlbumReplayGainDb < -36 || track.AlbumReplayGainDb > 24) { track.HasAlbumReplayGain = false; track.AlbumReplayGainDb = 0; }
                // Uses local time, while the queue, bookmark and history timestamps below are kept
                // in UTC.
                if (track.Added == DateTime.MinValue) track.Added = DateTime.Now;
            }
            // Folders come before playlists because playlists check their FolderId against
            // folderIds.
            if (result.PlaylistFolders == null) result.PlaylistFolders = new List<PlaylistFolder>();
            result.PlaylistFolders.RemoveAll(folder => folder == null);
            HashSet<string> folderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlaylistFolder folder in result.PlaylistFolders)
            {
                Guid ignored;
                if (!Guid.TryParse(folder.Id, out ignored) || !folderIds.Add(folder.Id)) folder.Id = Guid.NewGuid().ToString("N");
                folderIds.Add(folder.Id);
                folder.Name = string.IsNullOrWhiteSpace(folder.Name) ? "Untitled folder" : folder.Name.Trim();
                // The name is trimmed before being cut to 80 characters, so leading spaces do not
                // use up the limit.
                if (folder.Name.Length > 80) folder.Name = folder.Name.Substring(0, 80);
            }
            int folderSortCounter = 0;
            // Folders with a negative SortOrder sort last and are numbered after the highest valid
            // order. With orders 3, -1 and 0, the loop visits 0 and 3, which moves the counter to
            // 4, and then gives the -1 folder the order 4.
            foreach (PlaylistFolder folder in result.PlaylistFolders.OrderBy(item => item.SortOrder < 0 ? int.MaxValue : item.SortOrder))
            {
                if (folder.SortOrder < 0) folder.SortOrder = folderSortCounter++;
                else folderSortCounter = Math.Max(folderSortCounter, folder.SortOrder + 1);
            }
            if (result.Playlists == null) result.Playlists = new List<Playlist>();
            result.Playlists.RemoveAll(playlist => playlist == null);
            HashSet<string> playlistIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Playlist playlist in result.Playlists)
            {
                Guid ignored;
                if (!Guid.TryParse(playlist.Id, out ignored) || !playlistIds.Add(playlist.Id)) playlist.Id = Guid.NewGuid().ToString("N");
                playlistIds.Add(playlist.Id);
                if (string.IsNullOrWhiteSpace(playlist.Name)) playlist.Name = "Untitled playlist";
                if (playlist.TrackIds == null) playlist.TrackIds = new List<string>();
                // Keeps only ids of tracks that still exist and drops case-insensitive duplicates,
                // keeping the first occurrence in its place. An id replaced at the track step no
                // longer matches and leaves the playlist.
                playlist.TrackIds = playlist.TrackIds.Where(trackId => !string.IsNullOrWhiteSpace(trackId) && trackIds.Contains(trackId)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (playlist.Rules == null) playlist.Rules = new List<SmartPlaylistRule>();
                // Keeps the first eight rules that SmartPlaylistEngine.IsValidRule accepts, in
                // their stored order.
                playlist.Rules = playlist.Rules.Where(SmartPlaylistEngine.IsValidRule).Take(8).ToList();
                // A FolderId naming no surviving folder becomes "", which places the playlist
                // outside any folder.
                playlist.FolderId = folderIds.Contains(playlist.FolderId ?? "") ? playlist.FolderId : "";
            }
            // Each pinned-flag and folder pair has its own running cursor, so a playlist missing
            // an order is numbered within its own group only.
            Dictionary<string, int> sortCursorByGroup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Playlist playlist in result.Playlists)
            {
                string key = (playlist.IsPinned ? "1" : "0") + "\u001f" + (playlist.FolderId ?? "");
                int cursor;
                if (!sortCursorByGroup.TryGetValue(key, out cursor)) cursor = 0;
                // The walk follows list order, not sort order. Group entries with orders 2, -1 and
                // 0 give the -1 entry the order 3, and the cursor ends at 4.
                if (playlist.SortOrder < 0) playlist.SortOrder = cursor;
                sortCursorByGroup[key] = Math.Max(cursor, playlist.SortOrder + 1);
            }
            if (result.RecentQueues == null) result.RecentQueues = new List<SavedQueueRecord>();
            result.RecentQueues.RemoveAll(queue => queue == null);
            HashSet<string> queueIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SavedQueueRecord queue in result.RecentQueues)
            {
                Guid ignored;
                if (!Guid.TryParse(queue.Id, out ignored) || !queueIds.Add(queue.Id)) queue.Id = Guid.NewGuid().ToString("N");
                queueIds.Add(queue.Id);
                queue.Name = string.IsNullOrWhiteSpace(queue.Name) ? "Saved queue" : queue.Name.Trim();
                if (queue.Name.Length > 100) queue.Name = queue.Name.Substring(0, 100);
                if (queue.TrackIds == null) queue.TrackIds = new List<string>();
                // Unlike playlists, queues keep repeated track ids, because a queue may list a
                // track more than once. Only unknown or blank ids are dropped, and at most 5000
                // entries are kept.
                queue.TrackIds = queue.TrackIds.Where(trackId => !string.IsNullOrWhiteSpace(trackId) && trackIds.Contains(trackId)).Take(QueueHistoryPolicy.MaximumTracksPerQueue).ToList();
                // The current track is cleared when the filtered queue no longer contains it.
                queue.CurrentTrackId = queue.TrackIds.Contains(queue.CurrentTrackId ?? "", StringComparer.OrdinalIgnoreCase) ? queue.CurrentTrackId : "";
                // A missing time becomes now, a local time is converted to UTC, and an unspecified
                // kind is labelled UTC without shifting its value.
                if (queue.SavedUtc == DateTime.MinValue) queue.SavedUtc = DateTime.UtcNow;
                else if (queue.SavedUtc.Kind == DateTimeKind.Local) queue.SavedUtc = queue.SavedUtc.ToUniversalTime();
                else if (queue.SavedUtc.Kind == DateTimeKind.Unspecified) queue.SavedUtc = DateTime.SpecifyKind(queue.SavedUtc, DateTimeKind.Utc);
                // A time more than one day ahead of now is reset to now, so a bad clock cannot pin
                // an entry to the top of newest-first lists.
                if (queue.SavedUtc > DateTime.UtcNow.AddDays(1)) queue.SavedUtc = DateTime.UtcNow;
                // RepeatMode is held to 0..2.
                queue.RepeatMode = Math.Max(0, Math.Min(2, queue.RepeatMode));
            }
            // Every user-saved queue survives, while only the ten newest automatic ones are kept.
            // The rebuilt list puts the saved queues first, each group ordered newest first.
            List<SavedQueueRecord> savedQueues = result.RecentQueues.Where(queue => queue.IsUserSaved).OrderByDescending(queue => queue.SavedUtc).ToList();
            List<SavedQueueRecord> automaticQueues = result.RecentQueues.Where(queue => !queue.IsUserSaved).OrderByDescending(queue => queue.SavedUtc).Take(QueueHistoryPolicy.MaximumRecentQueues).ToList();
            result.RecentQueues = savedQueues.Concat(automaticQueues).ToList();
            if (result.PlaybackBookmarks == null) result.PlaybackBookmarks = new List<PlaybackBookmark>();
            result.PlaybackBookmarks.RemoveAll(bookmark => bookmark == null);
            foreach (PlaybackBookmark bookmark in result.PlaybackBookmarks)
            {
                Guid ignored;
                // Bookmark ids are only checked for being valid Guids, not for duplicates.
                if (!Guid.TryParse(bookmark.Id, out ignored)) bookmark.Id = Guid.NewGuid().ToString("N");
                // A bookmark for a missing track gets an empty TrackId here, and the filter after
                // the loop then removes it.
                bookmark.TrackId = trackIds.Contains(bookmark.TrackId ?? "") ? bookmark.TrackId : "";
                // A position outside 0..604800, or one that is not finite, is reset to 0 rather
                // than clamped.
                if (double.IsNaN(bookmark.PositionSeconds) || double.IsInfinity(bookmark.PositionSeconds) || bookmark.PositionSeconds < 0 || bookmark.PositionSeconds > PlaybackBookmarkPolicy.MaximumPositionSeconds) bookmark.PositionSeconds = 0;
                bookmark.Label = CleanHistoryText(bookmark.Label, 100);
                bookmark.Note = CleanHistoryText(bookmark.Note, 500);
                if (bookmark.CreatedUtc == DateTime.MinValue) bookmark.CreatedUtc = DateTime.UtcNow;
                else if (bookmark.CreatedUtc.Kind == DateTimeKind.Local) bookmark.CreatedUtc = bookmark.CreatedUtc.ToUniversalTime();
                else if (bookmark.CreatedUtc.Kind == DateTimeKind.Unspecified) bookmark.CreatedUtc = DateTime.SpecifyKind(bookmark.CreatedUtc, DateTimeKind.Utc);
                if (bookmark.CreatedUtc > DateTime.UtcNow.AddDays(1)) bookmark.CreatedUtc = DateTime.UtcNow;
            }
            // Keeps the 300 newest bookmarks that still point at a track.
            result.PlaybackBookmarks = result.PlaybackBookmarks.Where(bookmark => !string.IsNullOrWhiteSpace(bookmark.TrackId)).OrderByDescending(bookmark => bookmark.CreatedUtc).Take(PlaybackBookmarkPolicy.MaximumBookmarks).ToList();
            if (result.ListeningHistory == null) result.ListeningHistory = new List<ListeningRecord>();
            result.ListeningHistory.RemoveAll(record => record == null);
            HashSet<string> listeningIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListeningRecord record in result.ListeningHistory)
            {
                Guid ignored;
                if (!Guid.TryParse(record.Id, out ignored) || !listeningIds.Add(record.Id)) record.Id = Guid.NewGuid().ToString("N");
                listeningIds.Add(record.Id);
                // History TrackIds are only trimmed and cut, never matched against trackIds, so
                // history records outlive the tracks they describe.
                record.TrackId = CleanHistoryText(record.TrackId, 80);
                record.Title = CleanHistoryText(record.Title, 512);
                record.Artist = CleanHistoryText(record.Artist, 512);
                record.Album = CleanHistoryText(record.Album, 512);
                if (record.StartedUtc == DateTime.MinValue) record.StartedUtc = DateTime.UtcNow;
                else if (record.StartedUtc.Kind == DateTimeKind.Local) record.StartedUtc = record.StartedUtc.ToUniversalTime();
                else if (record.StartedUtc.Kind == DateTimeKind.Unspecified) record.StartedUtc = DateTime.SpecifyKind(record.StartedUtc, DateTimeKind.Utc);
                if (record.StartedUtc > DateTime.UtcNow.AddDays(1)) record.StartedUtc = DateTime.UtcNow;
                record.DurationSeconds = SafeHistoryNumber(record.DurationSeconds, 604800);
                record.ListenedSeconds = SafeHistoryNumber(record.ListenedSeconds, 604800);
                // AccountedSeconds never exceeds ListenedSeconds: listened 30 with accounted 50
                // gives 30.
                record.AccountedSeconds = Math.Min(record.ListenedSeconds, SafeHistoryNumber(record.AccountedSeconds, 604800));
                // A record with zero duration cannot stay completed.
                record.Completed = record.Completed && record.DurationSeconds > 0;
            }
            // Keeps the 10000 newest records, then stores them oldest first.
            result.ListeningHistory = result.ListeningHistory.OrderByDescending(record => record.StartedUtc).Take(ListeningStatsPolicy.MaximumHistoryRecords).OrderBy(record => record.StartedUtc).ToList();
            if (result.FavoriteHistory == null) result.FavoriteHistory = new List<FavoriteEventRecord>();
            result.FavoriteHistory.RemoveAll(record => record == null);
            HashSet<string> favoriteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FavoriteEventRecord record in result.FavoriteHistory)
            {
                Guid ignored;
                if (!Guid.TryParse(record.Id, out ignored) || !favoriteIds.Add(record.Id)) record.Id = Guid.NewGuid().ToString("N");
                favoriteIds.Add(record.Id);
                record.TrackId = CleanHistoryText(record.TrackId, 80);
                record.Title = CleanHistoryText(record.Title, 512);
                record.Artist = CleanHistoryText(record.Artist, 512);
                if (record.ChangedUtc == DateTime.MinValue) record.ChangedUtc = DateTime.UtcNow;
                else if (record.ChangedUtc.Kind == DateTimeKind.Local) record.ChangedUtc = record.ChangedUtc.ToUniversalTime();
                else if (record.ChangedUtc.Kind == DateTimeKind.Unspecified) record.ChangedUtc = DateTime.SpecifyKind(record.ChangedUtc, DateTimeKind.Utc);
                if (record.ChangedUtc > DateTime.UtcNow.AddDays(1)) record.ChangedUtc = DateTime.UtcNow;
            }
            // Gets the same trim as listening history: the newest 10000 are kept and stored oldest
            // first.
            result.FavoriteHistory = result.FavoriteHistory.OrderByDescending(record => record.ChangedUtc).Take(ListeningStatsPolicy.MaximumHistoryRecords).OrderBy(record => record.ChangedUtc).ToList();
            if (result.TrackedPlayCount < 0) result.TrackedPlayCount = 0;
            if (double.IsNaN(result.TotalListenedSeconds) || double.IsInfinity(result.TotalListenedSeconds) || result.TotalListenedSeconds < 0) result.TotalListenedSeconds = 0;
            result.Volume = Math.Max(0, Math.Min(100, result.Volume));
            // A goal of zero or below falls back to 600, and other values are held to 1..10080, so
            // 20000 becomes 10080.
            result.WeeklyListeningGoalMinutes = Math.Max(1, Math.Min(10080, result.WeeklyListeningGoalMinutes <= 0 ? 600 : result.WeeklyListeningGoalMinutes));
            // Any mode other than "Album", in any letter case, becomes "Track".
            result.VolumeMatchingMode = string.Equals(result.VolumeMatchingMode, "Album", StringComparison.OrdinalIgnoreCase) ? "Album" : "Track";
            // A target that is not finite becomes -14 first, and the line after then holds every
            // target to -30..-5.
            if (double.IsNaN(result.VolumeMatchingTargetDb) || double.IsInfinity(result.VolumeMatchingTargetDb)) result.VolumeMatchingTargetDb = -14;
            result.VolumeMatchingTargetDb = Math.Max(-30, Math.Min(-5, result.VolumeMatchingTargetDb));
            if (double.IsNaN(result.VolumeMatchingPreampDb) || double.IsInfinity(result.VolumeMatchingPreampDb)) result.VolumeMatchingPreampDb = 0;
            result.VolumeMatchingPreampDb = Math.Max(-12, Math.Min(12, result.VolumeMatchingPreampDb));
            // Zero or below falls back to 5 seconds, and other values are held to 1..12.
            result.CrossfadeSeconds = Math.Max(1, Math.Min(12, result.CrossfadeSeconds <= 0 ? 5 : result.CrossfadeSeconds));
            string[] eqPresets = { "Flat", "Bass Boost", "Treble Boost", "Vocal", "Rock", "Jazz", "Classical", "Custom" };
            // Contains on a string array compares with exact case, so "flat" is replaced by
            // "Flat".
            if (!eqPresets.Contains(result.EqualizerPreset)) result.EqualizerPreset = "Flat";
            // An array of any length other than ten is replaced by ten 0 dB bands, discarding any
            // values it held.
            if (result.EqualizerBandsDb == null || result.EqualizerBandsDb.Length != 10) result.EqualizerBandsDb = new float[10];
            for (int i = 0; i < result.EqualizerBandsDb.Length; i++)
            {
                float band = result.EqualizerBandsDb[i];
                if (float.IsNaN(band) || float.IsInfinity(band)) band = 0;
                // Each band is held to ±12 dB after NaN or infinity has been turned into 0.
                result.EqualizerBandsDb[i] = Math.Max(-12, Math.Min(12, band));
            }
            if (double.IsNaN(result.LastPosition) || double.IsInfinity(result.LastPosition) || result.LastPosition < 0) result.LastPosition = 0;
            string[] sortOrders = { "Recently added", "Recently played", "Title A–Z", "Artist A–Z", "Album A–Z", "Most played" };
            // The sort order must match one of these labels exactly, including the en dash, or it
            // resets to "Recently added".
            if (!sortOrders.Contains(result.SortOrder)) result.SortOrder = "Recently added";
            result.ProfileName = result.ProfileName ?? "";
            result.LastTrackId = result.LastTrackId ?? "";
            result.AudioOutputDeviceId = CleanHistoryText(result.AudioOutputDeviceId, 2048);
            result.ThemeId = LocalfyThemeEngine.NormalizeThemeId(result.ThemeId);
            result.CustomAccentHex = LocalfyThemeEngine.NormalizeAccentHex(result.CustomAccentHex);
            result.GradientIntensity = Math.Max(0, Math.Min(150, result.GradientIntensity));
            result.ArtworkTintPercent = Math.Max(0, Math.Min(100, result.ArtworkTintPercent));
            result.GradientStyle = Math.Max(0, Math.Min(2, result.GradientStyle));
            return result;
        }

        /// <summary>
        /// Treats null as "", trims, then cuts to maxLength, so "  abcdef " with a limit of 3 gives
        /// "abc".
        /// </summary>
        private static string CleanHistoryText(string value, int maxLength)
        {
            string clean = (value ?? "").Trim();
            return clean.Length > maxLength ? clean.Substring(0, maxLength) : clean;
        }

        /// <summary>
        /// Returns 0 for NaN, infinity or a negative value, and otherwise caps the value at
        /// maximum: 700000 with a maximum of 604800 gives 604800.
        /// </summary>
        private static double SafeHistoryNumber(double value, double maximum)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) return 0;
            return Math.Min(maximum, value);
        }

        /// <summary>
        /// Stopping before starting restarts the countdown, so a quick run of volume changes leaves
        /// a single pending tick after the last one.
        /// </summary>
        private void ScheduleVolumeSave()
        {
            volumeSaveTimer.Stop();
            volumeSaveTimer.Start();
        }

        /// <summary>
        /// Stops the timer first so that a pending tick does not fire after the catalog has already
        /// been saved.
        /// </summary>
        private void FlushVolumeSave()
        {
            volumeSaveTimer.Stop();
            SaveCatalog();
        }

        private void LoadPlaylistNames()
        {
            playlistList.BeginUpdate();
            playlistList.Items.Clear();
            // Orders playlists pinned first, then by the PlaylistFolderName value, then by
            // SortOrder, then by name, ignoring case in both text keys.
            foreach (Playlist playlist in catalog.Playlists.OrderByDescending(item => item.IsPinned).ThenBy(item => PlaylistFolderName(item), StringComparer.CurrentCultureIgnoreCase).ThenBy(item => item.SortOrder).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)) playlistList.Items.Add(playlist);
            // Items stay Playlist objects and only display their Name, which is why
            // OnPlaylistSelected can cast SelectedItem back to Playlist.
            playlistList.DisplayMember = "Name";
            playlistList.EndUpdate();
        }

        private void OnPlaylistSelected(object sender, EventArgs e)
        {
            Playlist playlist = playlistList.SelectedItem as Playlist;
            // Returns without changing anything when no Playlist is selected, such as after the
            // selection is cleared.
            if (playlist == null) return;
            HideLyricsForNavigation();
            showingHome = false;
            showingCollection = false;
            showingFavorites = false;
            showingSettings = false;
            showingStatistics = false;
            selectedPlaylistId = playlist.Id;
            heading.Text = playlist.Name;
            // Unlike ShowHome, this hides the home panel before the track list is refreshed.
            homePanel.Visible = false;
            collectionPanel.Visible = false;
            settingsPanel.Visible = false;
            statisticsPanel.Visible = false;
            // Passes an empty name, unlike the "Home", "Search" and "Your Library" names used by
            // the other views.
            SetActiveNavigation("");
            RefreshTracks();
        }

        /// <summary>
        /// Closes whichever overlay is open, lyrics or now-playing, and does nothing when neither
        /// is showing.
        /// </summary>
        private void HideLyricsForNavigation()
        {
            if (showingLyrics)
            {
                lyricsPlaybackTimer.Stop();
                // Finishes running animations before the panel hides, so the labels and scroll
                // position are left at their end state rather than partway through.
                CompleteLyricsAnimations();
                showingLyrics = false;
                lyricsPanel.Visible = false;
                // Its style is reset only when it is a MotionButton.
                MotionButton button = lyricsButton as MotionButton;
                if (button != null) button.SetBaseStyle(Surface, UiText);
            }
            if (showingNowPlaying)
            {
                showingNowPlaying = false;
                nowPlayingPanel.Visible = false;
                UpdateNowPlayingButtonState();
            }
        }

        private void CompleteLyricsAnimations()
        {
            // Stopping the timer first keeps it from changing labels while they are set to their
            // target styles.
            lyricsAnimationTimer.Stop();
            foreach (LyricStyleTransition transition in lyricStyleTransitions)
            {
                // A transition whose index no longer has a label is skipped rather than allowed to
                // throw.
                if (transition.Index >= 0 && transition.Index < lyricLineLabels.Count)
                {
                    SetLyricsLabelStyle(lyricLineLabels[transition.Index], transition.TargetColor, transition.TargetSize, transition.TargetStyle, true);
                }
            }
            lyricStyleTransitions.Clear();
            // Jumps straight to the scroll target only when a scroll animation is running, then
            // clears the flag either way.
            if (lyricsScrollAnimating) lyricsScrollBar.Value = lyricsScrollTarget;
            lyricsScrollAnimating = false;
        }

        /// <summary>
        /// Clears the stored artist view used for returning from an album, so a later album view
        /// cannot go back to an artist from an earlier visit.
        /// </summary>
        private void ResetArtistAlbumParent()
        {
            collectionDetailReturnToArtist = false;
            collectionDetailReturnArtistTitle = "";
            collectionDetailReturnArtistTracks.Clear();
            suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
            artistAlbumNavigationTimeUtc = DateTime.MinValue;
        }
        private void ShowHome()
        {
            HideLyricsForNavigation();
            ResetArtistAlbumParent();
            // The flag is set only while the box is cleared, so the text change raised by Clear
            // happens with suppressSearchRefresh true. RefreshTracks below then does the one
            // refresh.
            if (!string.IsNullOrEmpty(searchBox.Text))
            {
                suppressSearchRefresh = true;
                searchBox.Clear();
                suppressSearchRefresh = false;
            }
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            showingHome = true;
            showingCollection = false;
            showingFavorites = false;
            showingSettings = false;
            showingStatistics = false;
            heading.Text = "Home";
            collectionPanel.Visible = false;
            settingsPanel.Visible = false;
            statisticsPanel.Visible = false;
            SetActiveNavigation("Home");
            RefreshTracks();
            // Runs after RefreshTracks, on the whole form.
            ApplyNativeDarkScrollbars(this);
        }

        /// <summary>
        /// The title drives the mode. "Liked Songs" turns on favourites, "Search" resets searchKind
        /// to "Tracks", and every title other than "Search" marks "Your Library" as active. Unlike
        /// ShowHome, the search text is left as it is.
        /// </summary>
        private void ShowLibrary(string title)
        {
            HideLyricsForNavigation();
            ResetArtistAlbumParent();
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            showingHome = false;
            showingCollection = false;
            showingFavorites = title == "Liked Songs";
            showingSettings = false;
            showingStatistics = false;
            heading.Text = title;
            homePanel.Visible = false;
            collectionPanel.Visible = false;
            settingsPanel.Visible = false;
            statisticsPanel.Visible = false;
            if (title == "Search") searchKind = "Tracks";
            SetActiveNavigation(title == "Search" ? "Search" : "Your Library");
            RefreshTracks();
            ApplyNativeDarkScrollbars(this);
        }

    }
}
