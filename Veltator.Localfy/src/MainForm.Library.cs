/*
 * Adds music to the library and fills the library's lists. Import expands the chosen files and
 * folders on a worker thread, hashes each audio file and sorts it into new, duplicate or relinked
 * tracks while ImportProgressForm shows progress and can cancel. Nothing in the catalog changes
 * until the worker has finished: the results are then applied on the UI thread in one save, rolled
 * back if that save fails, and managed copies made redundant by a relink are deleted afterwards.
 * RefreshTracks decides which surface of the main area shows for the current view and fills the
 * track list for Your Library, Search, Liked Songs and playlists, filtered by the search box and
 * ordered by the catalog's sort order. The collection detail lists an album's tracks or an
 * artist's albums. OnShortcut handles the window-wide keys listed in KeyboardShortcutsForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Yes in the choice dialog picks files, No picks a folder, and Cancel does nothing.
        /// </summary>
        private void ImportMusic()
        {
            DialogResult choice;
            using (ImportChoiceForm form = new ImportChoiceForm()) choice = DialogMotion.ShowDialog(form, this);
            if (choice == DialogResult.Yes) ImportFiles();
            else if (choice == DialogResult.No) ImportFolder();
        }

        private void ImportFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Add music files";
                dialog.Multiselect = true;
                dialog.Filter = "Audio files|" + string.Join(";", SupportedAudioDropExtensions.Select(extension => "*" + extension)) + "|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ImportPaths(dialog.FileNames, false);
            }
        }

        private void ImportFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose a folder of music. Its subfolders are included.";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
                ImportPaths(new[] { dialog.SelectedPath }, false);
            }
        }

        /// <summary>
        /// Imports files and folders. Audio is read in place and the original files are left
        /// untouched; every caller passes copyToLibrary false. A cancelled or failed run changes
        /// nothing.
        /// </summary>
        private void ImportPaths(string[] paths, bool copyToLibrary)
        {
            if (paths == null || paths.Length == 0) return;
            ImportWorkResult work = new ImportWorkResult();
            // Existing tracks are read here on the UI thread, so the worker never enumerates the
            // live catalog. A file that already is some track's Path is a duplicate without being
            // hashed; content matches are found through the hash table.
            HashSet<string> referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Track> tracksByHash = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
            foreach (Track track in catalog.Tracks.Where(item => item != null))
            {
                AddReferencedImportPath(referencedPaths, track.Path);
                if (LibraryIntelligence.IsSha256(track.Hash) && !tracksByHash.ContainsKey(track.Hash)) tracksByHash[track.Hash] = track;
            }
            bool cancelled = false;
            Exception failure = null;
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            using (ImportProgressForm progress = new ImportProgressForm())
            {
                progress.CancelRequested += delegate { cancellation.Cancel(); };
                int lastReport = 0;
                // Reports are posted to the dialog at most every 100 ms; the first one always goes.
                Action<ImportProgressSnapshot> report = snapshot =>
                {
                    if (lastReport != 0 && unchecked(Environment.TickCount - lastReport) < 100) return;
                    lastReport = Environment.TickCount | 1;
                    try { progress.BeginInvoke(new MethodInvoker(delegate { progress.Report(snapshot); })); } catch (InvalidOperationException) { }
                };
                ThreadStart run = delegate
                {
                    try { RunImport(paths, copyToLibrary, referencedPaths, tracksByHash, work, report, cancellation.Token); }
                    catch (OperationCanceledException) { cancelled = true; }
                    catch (Exception ex) { failure = ex; }
                    finally { try { progress.BeginInvoke(new MethodInvoker(progress.Finish)); } catch (InvalidOperationException) { } }
                };
                // The worker starts once the dialog has a window handle to post to. An STA thread
                // lets the Windows Media Player tag reader run there.
                progress.Shown += delegate
                {
                    Thread worker = new Thread(run) { IsBackground = true, Name = "Localfy import" };
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                };
                DialogMotion.ShowDialog(progress, this);
                cancelled |= cancellation.IsCancellationRequested;
            }
            if (cancelled || failure != null)
            {
                if (cancelled) status.Text = "Import cancelled · your library was not changed";
                else MessageBox.Show(this, "Localfy could not add this music. Your library was not changed.\r\n\r\n" + failure.GetBaseException().Message, "Add music", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Old values are kept for the rollback and for removing redundant managed copies:
            // track, Path, FileName, SourcePath and LyricsPath.
            List<Tuple<Track, string, string, string, string>> previousPaths = new List<Tuple<Track, string, string, string, string>>();
            foreach (KeyValuePair<string, Track> relink in work.UpdatedTracks)
            {
                Track track = relink.Value;
                previousPaths.Add(Tuple.Create(track, track.Path, track.FileName, track.SourcePath, track.LyricsPath));
                track.Path = relink.Key;
                track.FileName = Path.GetFileName(relink.Key);
                TryAssociateSidecarLyrics(track, relink.Key);
            }
            foreach (Track track in work.AddedTracks)
            {
                TryAssociateSidecarLyrics(track, track.SourcePath);
                catalog.Tracks.Add(track);
            }
            if (work.AddedTracks.Count > 0 || previousPaths.Count > 0)
            {
                try { SaveCatalog(); }
                catch (Exception ex)
                {
                    foreach (Track track in work.AddedTracks) catalog.Tracks.Remove(track);
                    foreach (Tuple<Track, string, string, string, string> item in previousPaths) { item.Item1.Path = item.Item2; item.Item1.FileName = item.Item3; item.Item1.SourcePath = item.Item4; item.Item1.LyricsPath = item.Item5; }
                    MessageBox.Show(this, "Localfy could not save the library, so no music was added.\r\n\r\n" + ex.GetBaseException().Message, "Add music", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Only after the save no longer names them are the old managed copies deleted.
                if (!copyToLibrary) RemoveRedundantManagedAudioCopies(work, previousPaths);
                homeNeedsRefresh = true;
            }
            RefreshTracks();
            status.Text = FormatImportSummary(work);
        }

        /// <summary>
        /// The worker half of ImportPaths. It only fills work; the catalog is not touched.
        /// </summary>
        private void RunImport(string[] paths, bool copyToLibrary, HashSet<string> referencedPaths, Dictionary<string, Track> tracksByHash, ImportWorkResult work, Action<ImportProgressSnapshot> report, CancellationToken cancellationToken)
        {
            report(new ImportProgressSnapshot { Scanning = true, Stage = "Finding music" });
            int inaccessible = 0;
            List<string> files;
            try { files = EnumerateImportFiles(paths, ref inaccessible, (visited, found, path) => report(new ImportProgressSnapshot { Scanning = true, Current = found, Stage = "Finding music", Item = Path.GetFileName(path) }), cancellationToken); }
            finally { work.Inaccessible = inaccessible; }
            work.Total = files.Count;
            HashSet<string> importedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (LocalTrackMetadataReader reader = new LocalTrackMetadataReader())
            {
                for (int index = 0; index < files.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string file = files[index];
                    report(new ImportProgressSnapshot { Current = index, Total = files.Count, Stage = "Adding music", Item = Path.GetFileName(file) });
                    if (!SupportedAudioDropExtensions.Contains(Path.GetExtension(file))) { work.Unsupported++; continue; }
                    if (referencedPaths.Contains(file)) { work.Duplicates++; continue; }
                    try
                    {
                        string hash = HashFile(file, cancellationToken);
                        Track existing;
                        if (!importedHashes.Add(hash)) { work.Duplicates++; continue; }
                        if (tracksByHash.TryGetValue(hash, out existing))
                        {
                            // Same audio as a track whose file is gone, or whose file is only a
                            // managed copy: the track is pointed at this file. Any other match
                            // is a duplicate.
                            bool missing = string.IsNullOrWhiteSpace(existing.Path) || !File.Exists(existing.Path);
                            if (!work.UpdatedTracks.Values.Contains(existing) && (missing || (!copyToLibrary && IsPathWithinDirectory(existing.Path, musicRoot))))
                            {
                                work.UpdatedTracks[file] = existing;
                                work.Relinked++;
                            }
                            else work.Duplicates++;
                            continue;
                        }
                        Track track = new Track { Hash = hash, FileName = Path.GetFileName(file), Title = Path.GetFileNameWithoutExtension(file), Path = file, SourcePath = file };
                        reader.Read(file, track);
                        work.AddedTracks.Add(track);
                        work.Added++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { work.Failed++; }
                }
            }
        }

        /// <summary>
        /// For example "Added 2 tracks · 1 duplicate skipped · 3 unsupported files skipped".
        /// Counts of zero are left out.
        /// </summary>
        private static string FormatImportSummary(ImportWorkResult work)
        {
            List<string> parts = new List<string>();
            parts.Add(work.Added == 0 ? "No new tracks added" : "Added " + work.Added + (work.Added == 1 ? " track" : " tracks"));
            if (work.Relinked > 0) parts.Add(work.Relinked + (work.Relinked == 1 ? " track linked to its file" : " tracks linked to their files"));
            if (work.Duplicates > 0) parts.Add(work.Duplicates + (work.Duplicates == 1 ? " duplicate skipped" : " duplicates skipped"));
            if (work.Unsupported > 0) parts.Add(work.Unsupported + (work.Unsupported == 1 ? " unsupported file skipped" : " unsupported files skipped"));
            if (work.Failed > 0) parts.Add(work.Failed + (work.Failed == 1 ? " file could not be read" : " files could not be read"));
            if (work.Inaccessible > 0) parts.Add(work.Inaccessible + " not accessible");
            if (work.RemovedCopies > 0) parts.Add(work.RemovedCopies + (work.RemovedCopies == 1 ? " managed copy removed" : " managed copies removed"));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// True when path lies inside directory, at any depth; the directory itself does not count.
        /// Both are made absolute and compared ignoring case, so "C:\Music\a.mp3" lies within
        /// "c:\music\". Blank or invalid paths give false.
        /// </summary>
        private static bool IsPathWithinDirectory(string path, string directory)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory)) return false;
            try
            {
                string folder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the surface that belongs to the current view and fills it. Lyrics and Now Playing
        /// cover every other surface while open. Settings and statistics keep their own panels;
        /// home is rebuilt through RefreshHome and collections through RefreshCollection; every
        /// other view is a track list.
        /// </summary>
        private void RefreshTracks()
        {
            // Tracks or rules may have changed, so smart playlists are evaluated again.
            smartPlaylistCache.Clear();
            bool overlay = showingLyrics || showingNowPlaying;
            bool search = heading.Text == "Search";
            lyricsPanel.Visible = showingLyrics;
            if (showingLyrics) lyricsPanel.BringToFront();
            else if (showingNowPlaying) { nowPlayingPanel.BringToFront(); if (nowPlayingNeedsRefresh) RefreshNowPlayingTrack(); }
            settingsPanel.Visible = showingSettings && !overlay;
            statisticsPanel.Visible = showingStatistics && !overlay;
            bool trackView = !overlay && !showingSettings && !showingStatistics && !showingHome && !showingCollection;
            homePanel.Visible = showingHome && !overlay && !showingSettings && !showingStatistics;
            collectionPanel.Visible = showingCollection && !overlay && !showingSettings && !showingStatistics;
            // The toolbar carries the search tabs, so it also shows over a searched collection.
            toolbarPanel.Visible = trackView || (collectionPanel.Visible && search);
            UpdateSearchTabs(search);
            toolbarKind.Visible = !search;
            if (!trackView)
            {
                tracksView.Visible = false;
                emptyPanel.Visible = false;
                if (homePanel.Visible) RefreshHome();
                if (collectionPanel.Visible) RefreshCollection();
                return;
            }

            Playlist playlist = string.IsNullOrEmpty(selectedPlaylistId) ? null : catalog.Playlists.FirstOrDefault(item => item.Id == selectedPlaylistId);
            IEnumerable<Track> source = playlist != null ? PlaylistTracks(playlist)
                : showingFavorites ? catalog.Tracks.Where(track => track.IsFavorite) : catalog.Tracks;
            TrackSearchQuery query = TrackSearchQuery.Parse(searchBox.Text.Trim());
            if (!query.IsEmpty) source = source.Where(query.MatchesTrack);
            // Smart playlists come back from PlaylistTracks already in the sort order.
            List<Track> tracks = playlist != null && playlist.IsSmart ? source.ToList() : SortTracks(source, catalog.SortOrder);

            HashSet<string> selectedIds = new HashSet<string>(tracksView.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag as Track).Where(track => track != null).Select(track => track.Id), StringComparer.OrdinalIgnoreCase);
            int topIndex = 0;
            try { if (tracksView.TopItem != null) topIndex = tracksView.TopItem.Index; } catch { }
            tracksView.BeginUpdate();
            tracksView.Items.Clear();
            trackImages.Images.Clear();
            foreach (Image image in trackArtworkSources) image.Dispose();
            trackArtworkSources.Clear();
            // Tracks with the same cover share one image; tracks without one share the mark.
            Dictionary<string, int> imageIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            int artworkSize = trackImages.ImageSize.Width;
            List<ListViewItem> rows = new List<ListViewItem>(tracks.Count);
            foreach (Track track in tracks)
            {
                string key = ArtworkCacheKey(track, artworkSize);
                int imageIndex;
                if (!imageIndexes.TryGetValue(key, out imageIndex))
                {
                    Image artwork = CreateArtwork(track, artworkSize);
                    trackArtworkSources.Add(artwork);
                    trackImages.Images.Add(artwork);
                    imageIndexes[key] = imageIndex = trackImages.Images.Count - 1;
                }
                ListViewItem row = new ListViewItem("", imageIndex) { Tag = track };
                row.SubItems.Add(track.Title);
                row.SubItems.Add(track.Artist);
                row.SubItems.Add(track.Album);
                row.SubItems.Add(track.Added.ToString("MMM d, yyyy", CultureInfo.CurrentCulture));
                row.Selected = selectedIds.Contains(track.Id ?? "");
                rows.Add(row);
            }
            tracksView.Items.AddRange(rows.ToArray());
            tracksView.EndUpdate();
            try { if (rows.Count > 0) tracksView.TopItem = tracksView.Items[Math.Min(topIndex, rows.Count - 1)]; } catch { }

            bool hasSearch = HasText(searchBox.Text);
            // The texts follow the order in which the empty-state button acts: leave the
            // playlist, clear the search, leave Liked Songs, otherwise add music.
            if (playlist != null) { emptyTitle.Text = playlist.IsSmart ? "No tracks match these rules" : "This playlist is empty"; emptyCopy.Text = playlist.IsSmart ? "Edit the smart rules or add more music." : "Add tracks from a track's menu with Add to playlist."; emptyAction.Text = "Back to library"; }
            else if (hasSearch) { emptyTitle.Text = "No matching tracks"; emptyCopy.Text = "Try other words or a filter such as genre:rock or year:2020-2024."; emptyAction.Text = "Clear search"; }
            else if (showingFavorites) { emptyTitle.Text = "No liked songs yet"; emptyCopy.Text = "Like a track and it will appear here."; emptyAction.Text = "Browse library"; }
            else { emptyTitle.Text = "No tracks yet"; emptyCopy.Text = "Add audio files from your PC to build your library."; emptyAction.Text = "Import music"; }
            tracksView.Visible = rows.Count > 0;
            emptyPanel.Visible = rows.Count == 0;
            if (emptyPanel.Visible) emptyPanel.BringToFront();
            status.Text = rows.Count.ToString("N0", CultureInfo.CurrentCulture) + (rows.Count == 1 ? " track" : " tracks");
        }

        /// <summary>
        /// Orders a track list by one of the sort menu's names. Album A–Z keeps each album in disc
        /// and track order and puts singles after the named albums; an unknown name acts as
        /// "Recently added". Ties keep their input order.
        /// </summary>
        private static List<Track> SortTracks(IEnumerable<Track> tracks, string order)
        {
            StringComparer text = StringComparer.CurrentCultureIgnoreCase;
            if (order == "Recently played") return tracks.OrderByDescending(track => track.LastPlayed).ThenBy(GetTitle, text).ToList();
            if (order == "Title A–Z") return tracks.OrderBy(GetTitle, text).ToList();
            if (order == "Artist A–Z") return tracks.OrderBy(track => track.Artist, text).ThenBy(GetTitle, text).ToList();
            if (order == "Album A–Z") return tracks.OrderBy(GetAlbumSortGroup).ThenBy(GetAlbumSortKey, text).ThenBy(GetDiscNumber).ThenBy(GetTrackNumberSortKey).ThenBy(GetAddedDate).ThenBy(GetTitle, text).ToList();
            if (order == "Most played") return tracks.OrderByDescending(track => track.PlayCount).ThenBy(GetTitle, text).ToList();
            return tracks.OrderByDescending(GetAddedDate).ToList();
        }

        /// <summary>
        /// Redraws the open album or artist detail from collectionDetailTracks, dropping tracks
        /// that have left the catalog. An album lists its tracks in disc and track order; an
        /// artist lists one row per album, each row tagged with the album's first track.
        /// </summary>
        private void RefreshCollectionDetail()
        {
            HashSet<Track> inCatalog = new HashSet<Track>(catalog.Tracks);
            collectionDetailTracks.RemoveAll(track => !inCatalog.Contains(track));
            bool artist = string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase);
            collectionDetailName.Text = collectionDetailTitle;
            collectionDetailList.BeginUpdate();
            collectionDetailList.Items.Clear();
            string[] columns = artist ? new[] { "#", "Title", "Type", "Released", "Tracks" } : new[] { "#", "Title", "Artist", "Album", "Added" };
            for (int index = 0; index < columns.Length && index < collectionDetailList.Columns.Count; index++) collectionDetailList.Columns[index].Text = columns[index];
            Track cover = null;
            if (artist)
            {
                // Named albums group by name; every single is an entry of its own.
                List<ArtistAlbumDetailEntry> entries = collectionDetailTracks
                    .GroupBy(track => GetAlbumSortGroup(track) == 0 ? "album\n" + track.Album.ToUpperInvariant() : "single\n" + track.Id)
                    .Select(group => OrderAlbumTracks(group).ToList())
                    .Select(albumTracks => new ArtistAlbumDetailEntry
                    {
                        FirstTrack = albumTracks[0],
                        Tracks = albumTracks,
                        Title = GetAlbumSortKey(albumTracks[0]),
                        Release = albumTracks.Max(track => track.Year) > 0 ? albumTracks.Max(track => track.Year).ToString(CultureInfo.InvariantCulture) : "",
                        TrackCount = albumTracks.Count + (albumTracks.Count == 1 ? " track" : " tracks"),
                        Type = GetAlbumSortGroup(albumTracks[0]) == 1 ? "Single" : HasText(albumTracks[0].AlbumType) ? albumTracks[0].AlbumType : "Album"
                    })
                    .OrderBy(entry => GetAlbumSortGroup(entry.FirstTrack)).ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                for (int index = 0; index < entries.Count; index++)
                {
                    ListViewItem row = new ListViewItem((index + 1).ToString(CultureInfo.CurrentCulture)) { Tag = entries[index].FirstTrack };
                    row.SubItems.Add(entries[index].Title); row.SubItems.Add(entries[index].Type); row.SubItems.Add(entries[index].Release); row.SubItems.Add(entries[index].TrackCount);
                    collectionDetailList.Items.Add(row);
                }
                int albums = entries.Count(entry => entry.Type != "Single"), singles = entries.Count - albums;
                collectionDetailMeta.Text = "Artist" + (albums > 0 ? " · " + albums + (albums == 1 ? " album" : " albums") : "") + (singles > 0 ? " · " + singles + (singles == 1 ? " single" : " singles") : "") + " · " + collectionDetailTracks.Count + (collectionDetailTracks.Count == 1 ? " track" : " tracks");
                cover = entries.Select(entry => entry.FirstTrack).FirstOrDefault();
            }
            else
            {
                List<Track> tracks = OrderAlbumTracks(collectionDetailTracks).ToList();
                for (int index = 0; index < tracks.Count; index++)
                {
                    Track track = tracks[index];
                    ListViewItem row = new ListViewItem((track.TrackNumber > 0 ? track.TrackNumber : index + 1).ToString(CultureInfo.CurrentCulture)) { Tag = track };
                    row.SubItems.Add(track.Title); row.SubItems.Add(track.Artist); row.SubItems.Add(track.Album); row.SubItems.Add(track.Added.ToString("MMM d, yyyy", CultureInfo.CurrentCulture));
                    collectionDetailList.Items.Add(row);
                }
                int year = tracks.Count == 0 ? 0 : tracks.Max(track => track.Year);
                collectionDetailMeta.Text = collectionDetailArtist + (collectionDetailSingle ? " · Single" : (year > 0 ? " · " + year : "") + " · " + tracks.Count + (tracks.Count == 1 ? " track" : " tracks"));
                cover = tracks.FirstOrDefault();
            }
            collectionDetailList.EndUpdate();
            if (collectionDetailArtwork.Image != null) collectionDetailArtwork.Image.Dispose();
            bool sourceArtwork = false;
            collectionDetailArtwork.Image = cover == null ? null : CreateArtwork(cover, S(120), out sourceArtwork);
            AmbientGradientPanel header = collectionDetailHeader as AmbientGradientPanel;
            if (header != null && sourceArtwork) header.SetAmbientAccent(LocalfyThemeEngine.Blend(LocalfyThemeEngine.Current.Accent, SampleArtworkAccent(collectionDetailArtwork.Image), LocalfyThemeEngine.ArtworkTintPercent / 100f), true);
            else ResetCollectionDetailAccent();
        }

        /// <summary>
        /// Plays the detail from its first track: the album in list order, or every track of the
        /// artist in OrderArtistTracks order, the same queue the Add to queue button uses.
        /// </summary>
        private void PlayCollectionDetail()
        {
            List<Track> queue = string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase) ? OrderArtistTracks(collectionDetailTracks) : VisibleTracks();
            if (queue.Count > 0) PlayTrack(queue[0], queue);
        }

        /// <summary>
        /// Plays the first selected row with the same queue as PlayCollectionDetail, so playback
        /// carries on through the album or artist.
        /// </summary>
        private void PlayCollectionDetailSelected()
        {
            Track selected = collectionDetailList.SelectedItems.Count == 0 ? null : collectionDetailList.SelectedItems[0].Tag as Track;
            if (selected == null) return;
            PlayTrack(selected, string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase) ? OrderArtistTracks(collectionDetailTracks) : VisibleTracks());
        }

        /// <summary>
        /// The window-wide keys (KeyPreview is on). Space is left to the search box while it has
        /// focus; a handled key is not passed on to the focused control.
        /// </summary>
        private void OnShortcut(object sender, KeyEventArgs e)
        {
            bool handled = true;
            if (e.Control && e.KeyCode == Keys.D1) ShowHome();
            else if (e.Control && e.KeyCode == Keys.D2) { ShowLibrary("Search"); searchBox.Focus(); }
            else if (e.Control && e.KeyCode == Keys.D3) { playlistList.ClearSelected(); selectedPlaylistId = ""; ShowLibrary("Your Library"); }
            else if (e.Control && e.KeyCode == Keys.D4) ToggleNowPlaying();
            else if (e.Control && e.KeyCode == Keys.F) { searchBox.Focus(); searchBox.SelectAll(); }
            else if (e.Control && e.KeyCode == Keys.I) ImportMusic();
            else if (e.Control && e.KeyCode == Keys.L) ToggleFavorite(SelectedTrack());
            else if (e.Control && e.KeyCode == Keys.M) OpenMiniPlayer();
            else if (e.Control && e.KeyCode == Keys.Y) ToggleLyricsView();
            else if (e.Control && e.KeyCode == Keys.Left) PreviousTrack();
            else if (e.Control && e.KeyCode == Keys.Right) NextTrack();
            else if (e.KeyCode == Keys.F11) { if (isFullscreenNowPlaying) ExitFullscreenNowPlaying(); else EnterFullscreenNowPlaying(); }
            else if (e.KeyCode == Keys.Escape && isFullscreenNowPlaying) ExitFullscreenNowPlaying();
            else if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None && !searchBox.Focused) TogglePlay();
            else if (e.KeyCode == Keys.MediaPlayPause) TogglePlay();
            else if (e.KeyCode == Keys.MediaNextTrack) NextTrack();
            else if (e.KeyCode == Keys.MediaPreviousTrack) PreviousTrack();
            else handled = false;
            if (handled) { e.Handled = true; e.SuppressKeyPress = true; }
        }

        /// <summary>
        /// Runs the card menu's add-to-playlist closure (CardMenuContext.AddToPlaylistAction,
        /// LocalfyApp.cs) for the card's tracks.
        /// </summary>
        private void AddToPlaylist(List<Track> cardTracks, Playlist target)
        {
            if (cardTracks.Count == 0 || target == null) return;
            new CardMenuContext.AddToPlaylistAction { context = new CardMenuContext { cardTracks = cardTracks, form = this }, target = target }.OnClick(this, EventArgs.Empty);
            status.Text = "Added to " + target.Name;
        }

        /// <summary>
        /// Saved queues first, then recent ones, each newest first; null records are skipped.
        /// </summary>
        private IEnumerable<SavedQueueRecord> IterateRecentQueues()
        {
            return (catalog.RecentQueues ?? new List<SavedQueueRecord>()).Where(item => item != null).OrderByDescending(item => item.IsUserSaved).ThenByDescending(item => item.SavedUtc).ToList();
        }

        /// <summary>
        /// Replaces the live queue and playback modes with a saved queue and starts it. Returns
        /// false, leaving the live queue alone, when none of its tracks can be played now.
        /// </summary>
        private bool RestoreSavedQueue(SavedQueueRecord chosen)
        {
            if (chosen == null) return false;
            int requestedIndex;
            // QueueHistoryPolicy.Restore builds the track list and the start index. An
            // empty result means nothing can be played, so the live queue is left alone.
            List<Track> restored = QueueHistoryPolicy.Restore(chosen, catalog.Tracks, out requestedIndex);
            if (restored.Count == 0)
            {
                MessageBox.Show(this, "None of the tracks in this queue are currently available. Reconnect the music folder, then try again.", "Queue unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            int requested = chosen.TrackIds == null ? 0 : chosen.TrackIds.Count;
            // This is called while currentQueue still holds the outgoing queue, so that
            // queue is recorded before it is replaced. An identical queue is not recorded
            // again.
            if (!QueuesEqual(currentQueue, restored)) CaptureRecentQueue(true);
            currentQueue = restored;
            // A negative index from the restore is clamped to the first track.
            queueIndex = Math.Max(0, requestedIndex);
            shuffle = chosen.Shuffle;
            // A stored mode number that is not a defined RepeatMode value falls back to
            // Off.
            repeatMode = Enum.IsDefined(typeof(RepeatMode), chosen.RepeatMode) ? (RepeatMode)chosen.RepeatMode : RepeatMode.Off;
            ApplyPlaybackModes();
            StartCurrent();
            SaveCatalog();
            // For example, if 12 ids were stored and 9 tracks came back, the status reads
            // "3 unavailable tracks skipped".
            status.Text = restored.Count == requested
                ? "Queue restored · " + chosen.Name
                : "Queue restored · " + (requested - restored.Count) + " unavailable tracks skipped";
            return true;
        }
    }
}
