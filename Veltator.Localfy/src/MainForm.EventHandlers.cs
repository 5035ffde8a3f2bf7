/*
 * Event handlers for the main window's partial class. They connect the sidebar, playlist list,
 * search box, track and collection views, settings panel, playback bar, now-playing view and
 * lyrics pane to methods defined elsewhere in the class. Most handlers forward straight to one
 * method. Handlers with logic of their own cover: dragging to reorder playlists, swallowing a
 * stray double-click after artist navigation, the two progress bars mirroring each other and
 * committing a seek only on release, applying volume at once while saving it later, and the
 * shutdown sequence. Shared state includes selectedPlaylistId, playlistDragIndex,
 * collectionDetailKind, currentDuration and catalog, which handlers change and then persist with
 * SaveCatalog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Clears the list selection and empties selectedPlaylistId before ShowCollection runs, so
        /// the playlists overview opens with no single playlist treated as selected;
        /// OnEmptyStateActionClick clears the same pair.
        /// </summary>
        private void OnPlaylistsHeaderClick(object sender, EventArgs e)
        {
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            ShowCollection("Playlists");
        }

        private void OnStatisticsClick(object sender, EventArgs e)
        {
            ShowStatistics();
        }

        private void OnCreatePlaylistClick(object sender, EventArgs e)
        {
            ShowPlaylistCreateMenu();
        }

        private void OnPlaylistListSelectedIndexChanged(object sender, EventArgs e)
        {
            // The transition is started before OnPlaylistSelected runs, and playlistList is passed
            // as the sender in place of the original one.
            BeginPlaylistSelectionTransition();
            OnPlaylistSelected(playlistList, EventArgs.Empty);
        }

        /// <summary>
        /// A right click selects the row under the pointer so a context menu acts on that row;
        /// IndexFromPoint gives -1 off any item, and then the current selection is kept.
        /// </summary>
        private void OnPlaylistListRightMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            int index = playlistList.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                playlistList.SelectedIndex = index;
            }
        }

        private void OnPlaylistListMouseDown(object sender, MouseEventArgs e)
        {
            // Arms a drag by recording the row under a left press; any other button stores -1,
            // which means no drag is armed. OnPlaylistListMouseMove starts the drag and
            // OnPlaylistListMouseUp disarms it.
            playlistDragIndex = e.Button == MouseButtons.Left ? playlistList.IndexFromPoint(e.Location) : -1;
        }

        private void OnPlaylistListMouseMove(object sender, MouseEventArgs e)
        {
            // The bounds check keeps a stale index from starting a drag if the list shrank after
            // the press.
            if (playlistDragIndex >= 0 && playlistDragIndex < playlistList.Items.Count && e.Button == MouseButtons.Left)
            {
                // The drag payload is the boxed row index. The DragEnter, DragOver and DragDrop
                // handlers only accept int data. DoDragDrop does not return until the drop
                // finishes or is cancelled.
                playlistList.DoDragDrop(playlistDragIndex, DragDropEffects.Move);
            }
        }

        private void OnPlaylistListMouseUp(object sender, MouseEventArgs e)
        {
            playlistDragIndex = -1;
        }

        /// <summary>
        /// Static because it reads only the event data; anything other than an int index, such as
        /// dropped files or text, gets the no-drop effect.
        /// </summary>
        private static void OnPlaylistListDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private static void OnPlaylistListDragOver(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void OnPlaylistListDragDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(int)))
            {
                return;
            }

            // e.X and e.Y are screen coordinates, so they are converted to list coordinates for
            // both the hit test and the half-row test below.
            int sourceIndex = (int)e.Data.GetData(typeof(int));
            Point clientPoint = playlistList.PointToClient(new Point(e.X, e.Y));
            int targetIndex = playlistList.IndexFromPoint(clientPoint);
            // A drop on empty space (-1), on the dragged row itself, or with an index outside the
            // current item count changes nothing.
            if (sourceIndex < 0 || sourceIndex >= playlistList.Items.Count || targetIndex < 0 || targetIndex >= playlistList.Items.Count || sourceIndex == targetIndex)
            {
                return;
            }

            Playlist moving = playlistList.Items[sourceIndex] as Playlist;
            Playlist target = playlistList.Items[targetIndex] as Playlist;
            if (moving == null || target == null)
            {
                return;
            }

            // The moved playlist takes the target's folder and pinned state, so dropping it among
            // another group moves it into that group.
            moving.FolderId = target.FolderId;
            moving.IsPinned = target.IsPinned;

            // Builds the sibling group of the moved playlist: same pinned flag and same folder id,
            // compared case-insensitively with null treated as "". The group is ordered by
            // SortOrder, and name breaks ties so equal SortOrder values still give a fixed order.
            var ordered = catalog.Playlists
                .Where(item => item.IsPinned == moving.IsPinned && string.Equals(item.FolderId ?? "", moving.FolderId ?? "", StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Taking the moved playlist out first means the target's position is measured without
            // it.
            ordered.Remove(moving);

            var targetInOrder = ordered.IndexOf(target);
            // If the target is not in the group, the moved playlist is appended at the end.
            if (targetInOrder < 0)
            {
                targetInOrder = ordered.Count;
            }
            var targetRow = playlistList.GetItemRectangle(targetIndex);
            // A drop in the lower half of the target row inserts after it. Example: row Top 40,
            // Height 24, midpoint 52; Y 55 inserts after, and Y 45 inserts before.
            bool insertAfter = clientPoint.Y >= targetRow.Top + targetRow.Height / 2;
            if (insertAfter)
            {
                targetInOrder++;
            }
            // The index is clamped to 0..Count. Example: after removal the group is [A, B, C] and
            // the target B is at 1; a lower-half drop makes it 2, giving [A, B, moved, C].
            ordered.Insert(Math.Max(0, Math.Min(ordered.Count, targetInOrder)), moving);
            // Renumbers the whole group 0..n-1, so its SortOrder values become contiguous;
            // playlists in other groups keep their values.
            for (int index = 0; index < ordered.Count; index++)
            {
                ordered[index].SortOrder = index;
            }
            SaveCatalog();
            // The id is taken before the list is reloaded, so the moved playlist is reselected by
            // id and not by a row index that has changed.
            string movingId = moving.Id;
            LoadPlaylistNames();
            SelectPlaylistById(movingId);
            status.Text = "Playlist order updated";
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            ShowSettings();
        }

        private void OnSidebarResize(object sender, EventArgs e)
        {
            LayoutSidebar();
        }

        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            // suppressSearchRefresh lets other code set searchBox.Text without this handler
            // refreshing anything.
            if (suppressSearchRefresh)
            {
                return;
            }
            // The first non-blank text typed outside the Search view switches to that view and
            // returns without calling RefreshTracks here. Blank text, or text typed while the
            // Search view is already shown, refreshes the track list. The check compares
            // heading.Text literally.
            if (!string.IsNullOrWhiteSpace(searchBox.Text) && heading.Text != "Search")
            {
                ShowLibrary("Search");
                return;
            }
            RefreshTracks();
        }

        private void OnSearchBoxHandleCreated(object sender, EventArgs e)
        {
            // EM_SETCUEBANNER is the Win32 edit-control message that sets grey placeholder text,
            // and a wParam of 1 keeps it visible while the box has focus. It is sent on
            // HandleCreated because it needs a window handle and must be sent again whenever the
            // handle is recreated.
            SendMessage(searchBox.Handle, EM_SETCUEBANNER, new IntPtr(1), "Search · genre:rock");
        }

        private void OnProfileClick(object sender, EventArgs e)
        {
            ShowProfileMenu();
        }

        private void OnImportMusicClick(object sender, EventArgs e)
        {
            ImportMusic();
        }

        private void OnSearchTracksClick(object sender, EventArgs e)
        {
            SetSearchKind("Tracks");
        }

        private void OnSearchAlbumsClick(object sender, EventArgs e)
        {
            SetSearchKind("Albums");
        }

        private void OnSearchArtistsClick(object sender, EventArgs e)
        {
            SetSearchKind("Artists");
        }

        private void OnSearchPlaylistsClick(object sender, EventArgs e)
        {
            SetSearchKind("Playlists");
        }

        private void OnPlayAllClick(object sender, EventArgs e)
        {
            PlayVisible(0);
        }

        private static void OnTracksViewDrawItem(object sender, DrawListViewItemEventArgs e)
        {
        }

        private void OnTracksViewSelectedIndexChanged(object sender, EventArgs e)
        {
            BeginTrackSelectionTransition();
        }

        private void OnTracksViewMouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Plays from the selected row's index, but only while the track list is visible and a
            // collection grid is not shown.
            if (tracksView.Visible && !showingCollection && tracksView.SelectedItems.Count > 0)
            {
                PlayVisible(tracksView.SelectedItems[0].Index);
            }
        }

        private void OnTracksViewMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // TrackAtAlbumCell finds the track whose album cell is under the pointer; the same
                // test sets the hand cursor in OnTracksViewMouseMove.
                OpenAlbumForTrack(TrackAtAlbumCell(tracksView, e.X, e.Y));
            }
        }

        private void OnTracksViewMouseMove(object sender, MouseEventArgs e)
        {
            tracksView.Cursor = TrackAtAlbumCell(tracksView, e.X, e.Y) == null ? Cursors.Default : Cursors.Hand;
        }

        private void OnTracksViewMouseLeave(object sender, EventArgs e)
        {
            tracksView.Cursor = Cursors.Default;
        }

        private void OnTracksViewMouseDown(object sender, MouseEventArgs e)
        {
            // A right click selects the row under the pointer so a context menu targets it; a
            // click on empty space leaves the selection alone.
            if (e.Button == MouseButtons.Right)
            {
                var item = tracksView.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    item.Selected = true;
                }
            }
        }

        private void OnTracksViewResize(object sender, EventArgs e)
        {
            LayoutTrackColumnHeader();
        }

        private void OnHomeScrollBarValueChanged(object sender, EventArgs e)
        {
            // The scroll value is negated, so a larger bar value moves the content further up.
            homePanel.ScrollContentTo(homeContentPanel, -homeScrollBar.Value);
        }

        private void OnImportFilesClick(object sender, EventArgs e)
        {
            ImportFiles();
        }

        private void OnImportFolderClick(object sender, EventArgs e)
        {
            ImportFolder();
        }

        private void OnCollectionScroll(object sender, ScrollEventArgs e)
        {
            // A scroll-bar scroll checks at once whether more cards should load, while a wheel
            // scroll only schedules that check.
            TryLoadMoreCollectionCards();
        }

        private void OnCollectionMouseWheel(object sender, MouseEventArgs e)
        {
            ScheduleCollectionLoadCheck();
        }

        private void OnCollectionDetailBackClick(object sender, EventArgs e)
        {
            // If the album detail was opened from an artist page, Back returns to that artist page
            // instead of closing the detail view.
            if (collectionDetailReturnToArtist)
            {
                ReturnToArtistDetail();
                return;
            }
            CloseCollectionDetail();
        }

        private void OnCollectionDetailArtistClick(object sender, EventArgs e)
        {
            // Only an album detail with a known artist links to an artist page.
            if (collectionDetailKind != "Album" || string.IsNullOrWhiteSpace(collectionDetailArtist))
            {
                return;
            }
            string artistName = collectionDetailArtist;
            // The artist's tracks are matched case-insensitively on Artist; with no matches the
            // click does nothing.
            var artistTracks = catalog.Tracks.Where(item => string.Equals(item.Artist, artistName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (artistTracks.Count == 0)
            {
                return;
            }
            // The Artists collection is shown first, then the artist detail opens with the first
            // matching track as its representative.
            ShowCollection("Artists");
            OpenCollectionDetail("Artist", artistName, artistName, artistTracks[0], artistTracks, "");
        }

        private void OnCollectionDetailPlayClick(object sender, EventArgs e)
        {
            PlayCollectionDetail();
        }

        private void OnCollectionDetailQueueClick(object sender, EventArgs e)
        {
            // An artist page queues all its tracks in the order OrderArtistTracks gives; any other
            // detail queues the currently visible tracks.
            QueueTracks(string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase) ? OrderArtistTracks(collectionDetailTracks) : VisibleTracks(), false);
        }

        private static void OnCollectionDetailDrawItem(object sender, DrawListViewItemEventArgs e)
        {
        }

        private void OnCollectionDetailMouseDoubleClick(object sender, MouseEventArgs e)
        {
            // On an artist page each row's Tag is a Track standing for an album, and a
            // double-click opens that album, as a single click does. It returns so nothing starts
            // playing.
            if (string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase))
            {
                ListViewItem item = collectionDetailList.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    OpenArtistAlbum(item.Tag as Track);
                }
                return;
            }
            // Opening an album from an artist page with one click can leave the second click of a
            // double-click landing on the new album's list. Such a double-click is swallowed once
            // if it comes within DoubleClickTime + 100 ms of the navigation; for example, a 500 ms
            // setting gives a 600 ms window.
            if (suppressAlbumTrackDoubleClickAfterArtistNavigation)
            {
                double elapsedMs = (DateTime.UtcNow - artistAlbumNavigationTimeUtc).TotalMilliseconds;
                if (elapsedMs <= SystemInformation.DoubleClickTime + 100)
                {
                    suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
                    return;
                }
            }
            // The flag is cleared on every path, so at most one double-click is ever swallowed
            // after each navigation.
            suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
            PlayCollectionDetailSelected();
        }

        private void OnCollectionDetailMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase))
            {
                ListViewItem item = collectionDetailList.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    OpenArtistAlbum(item.Tag as Track);
                }
            }
        }

        private void OnCollectionDetailMouseMove(object sender, MouseEventArgs e)
        {
            // The hand cursor shows only on artist pages over a row, matching where
            // OnCollectionDetailMouseClick reacts.
            bool clickable = string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase)
                && collectionDetailList.GetItemAt(e.X, e.Y) != null;
            collectionDetailList.Cursor = clickable ? Cursors.Hand : Cursors.Default;
        }

        private void OnCollectionDetailMouseLeave(object sender, EventArgs e)
        {
            collectionDetailList.Cursor = Cursors.Default;
        }

        private void OnCollectionDetailMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // A right click selects the row under the pointer, so a context menu targets it.
                var item = collectionDetailList.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    item.Selected = true;
                }
            }
        }

        private void OnCollectionDetailResize(object sender, EventArgs e)
        {
            LayoutCollectionDetail();
        }

        private void OnSettingsScrollBarValueChanged(object sender, EventArgs e)
        {
            // The guard covers the bar's value changing before the settings content panel exists.
            if (settingsContentPanel != null)
            {
                settingsContentPanel.Top = -settingsScrollBar.Value;
            }
        }

        private void OnSettingsProfileClick(object sender, EventArgs e)
        {
            ShowProfileMenu();
        }

        private void OnThemeCustomizerClick(object sender, EventArgs e)
        {
            OpenThemeCustomizer();
        }

        private void OnOpenMusicFolderClick(object sender, EventArgs e)
        {
            try
            {
                // Opens musicRoot in Windows Explorer; any exception is swallowed, so a failure
                // shows no message.
                System.Diagnostics.Process.Start("explorer.exe", musicRoot);
            }
            catch
            {
            }
        }

        private void OnLibraryHealthClick(object sender, EventArgs e)
        {
            ShowLibraryHealth();
        }

        private void OnDuplicateReviewClick(object sender, EventArgs e)
        {
            ShowDuplicateReview();
        }

        private void OnBackupLibraryClick(object sender, EventArgs e)
        {
            BackupLibrary();
        }

        private void OnRestoreLibraryClick(object sender, EventArgs e)
        {
            RestoreLibrary();
        }

        private void OnLibraryProtectionClick(object sender, EventArgs e)
        {
            ShowLibraryProtection();
        }

        private void OnKeyboardShortcutsClick(object sender, EventArgs e)
        {
            ShowKeyboardShortcuts();
        }

        private void OnCrashReportsClick(object sender, EventArgs e)
        {
            ShowCrashReports();
        }

        private void OnProductMetricsClick(object sender, EventArgs e)
        {
            ShowProductMetrics();
        }

        private void OnListeningGoalClick(object sender, EventArgs e)
        {
            ShowListeningGoalSettings();
        }

        private void OnSettingsBookmarksClick(object sender, EventArgs e)
        {
            ShowPlaybackBookmarks();
        }

        private void OnSettingsSleepTimerClick(object sender, EventArgs e)
        {
            ShowSleepTimer();
        }

        private void OnVolumeMatchingClick(object sender, EventArgs e)
        {
            ShowVolumeMatching();
        }

        private void OnAudioOutputClick(object sender, EventArgs e)
        {
            ShowAudioOutputSettings();
        }

        private void OnPlaybackEffectsClick(object sender, EventArgs e)
        {
            ShowPlaybackEffects();
        }

        private void OnPortableModeClick(object sender, EventArgs e)
        {
            ShowPortableMode();
        }

        private void OnClearHistoryClick(object sender, EventArgs e)
        {
            ClearListeningHistory();
        }

        private void OnStatisticsTrendPaint(object sender, PaintEventArgs e)
        {
            DrawStatisticsTrend(e);
        }

        private void OnNowPlayingFavoriteClick(object sender, EventArgs e)
        {
            // Only acts when CurrentTrack returns a track; it is the same as OnFavoriteClick on
            // the player bar.
            Track track = CurrentTrack();
            if (track != null)
            {
                ToggleFavorite(track);
            }
        }

        private void OnNowPlayingShuffleClick(object sender, EventArgs e)
        {
            // Same steps as OnShuffleClick: flip the flag, apply the playback modes, then persist
            // them.
            shuffle = !shuffle;
            ApplyPlaybackModes();
            SavePlaybackState();
        }

        private void OnNowPlayingPreviousClick(object sender, EventArgs e)
        {
            PreviousTrack();
        }

        private void OnNowPlayingPlayClick(object sender, EventArgs e)
        {
            TogglePlay();
        }

        private void OnNowPlayingNextClick(object sender, EventArgs e)
        {
            NextTrack();
        }

        private void OnNowPlayingRepeatClick(object sender, EventArgs e)
        {
            CycleRepeatMode();
        }

        private void OnNowPlayingQueueClick(object sender, EventArgs e)
        {
            ShowQueue();
        }

        private void OnNowPlayingBookmarksClick(object sender, EventArgs e)
        {
            ShowPlaybackBookmarks();
        }

        private void OnNowPlayingSleepTimerClick(object sender, EventArgs e)
        {
            ShowSleepTimer();
        }

        private void OnNowPlayingLyricsClick(object sender, EventArgs e)
        {
            ToggleLyricsView();
        }

        private void OnNowPlayingFullscreenClick(object sender, EventArgs e)
        {
            EnterFullscreenNowPlaying();
        }

        private void OnNowPlayingMiniPlayerClick(object sender, EventArgs e)
        {
            OpenMiniPlayer();
        }

        private void OnNowPlayingExitFullscreenClick(object sender, EventArgs e)
        {
            ExitFullscreenNowPlaying();
        }

        /// <summary>
        /// Seeking comes in pairs: BeginLyricsSeek on press, CommitSeek on release. Value changes
        /// in between only update labels and lyrics.
        /// </summary>
        private void OnNowPlayingProgressMouseDown(object sender, MouseEventArgs e)
        {
            BeginLyricsSeek();
        }

        private void OnNowPlayingProgressValueChanged(object sender, EventArgs e)
        {
            // Writing progressBar.Value runs OnProgressValueChanged, which writes the same value
            // back to this bar and keeps both bars in step.
            progressBar.Value = nowPlayingProgressBar.Value;
            if (currentDuration > 0)
            {
                // Position is scaled from the bar. Example: a duration of 200, value 250 and
                // maximum 1000 gives 200 × 250 / 1000 = 50.
                double position = currentDuration * nowPlayingProgressBar.Value / nowPlayingProgressBar.Maximum;
                nowPlayingElapsedLabel.Text = FormatTime(position);
                elapsedLabel.Text = nowPlayingElapsedLabel.Text;
                UpdateLyricsAtPosition(position, true);
            }
            RefreshMiniPlayerProgress();
        }

        private void OnNowPlayingProgressKeyDown(object sender, KeyEventArgs e)
        {
            // Only keys that move the bar start a seek; OnNowPlayingProgressKeyUp commits on the
            // same set of keys.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
            {
                BeginLyricsSeek();
            }
        }

        private void OnNowPlayingProgressMouseUp(object sender, MouseEventArgs e)
        {
            CommitSeek();
        }

        private void OnNowPlayingProgressKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
            {
                CommitSeek();
            }
        }

        private void OnLyricsScrollBarValueChanged(object sender, EventArgs e)
        {
            if (lyricsContent != null)
            {
                // The scroll value is negated, so the lyrics content moves up as the bar value
                // grows.
                lyricsContent.Top = -lyricsScrollBar.Value;
            }
        }

        private void OnLyricsScrollBarMouseDown(object sender, MouseEventArgs e)
        {
            // Grabbing the lyrics scroll bar stops the automatic lyrics scroll animation so it
            // does not fight the user.
            lyricsScrollAnimating = false;
        }

        private void OnChooseLyricsFileClick(object sender, EventArgs e)
        {
            ChooseLyricsFile();
        }

        private void OnEditLyricsClick(object sender, EventArgs e)
        {
            EditCurrentLyrics();
        }

        private void OnEmptyStateActionClick(object sender, EventArgs e)
        {
            // The empty-state button acts by context, checked in this order: a selected playlist
            // returns to the library; search text is cleared, which runs OnSearchTextChanged; the
            // favorites view returns to Your Library; otherwise it starts an import.
            if (!string.IsNullOrEmpty(selectedPlaylistId))
            {
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                ShowLibrary("Library");
            }
            else if (!string.IsNullOrWhiteSpace(searchBox.Text))
            {
                searchBox.Clear();
                searchBox.Focus();
            }
            else if (showingFavorites)
            {
                ShowLibrary("Your Library");
            }
            else
            {
                ImportMusic();
            }
        }

        private void OnPlayerBarPaint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(LocalfyThemeEngine.Current.Border))
            {
                // Draws a one-pixel separator in the theme's border colour along the bar's top
                // edge.
                e.Graphics.DrawLine(pen, 0, 0, playerBar.ClientSize.Width, 0);
            }
        }

        private void OnPlayerBarResize(object sender, EventArgs e)
        {
            // Resize can fire while controls are still being built, so layout waits until
            // progressBar exists; the two handlers below share this guard.
            if (progressBar != null)
            {
                LayoutPlaybackBar();
            }
        }

        private void OnPlayerControlsResize(object sender, EventArgs e)
        {
            if (progressBar != null)
            {
                LayoutPlaybackBar();
            }
        }

        private void OnPlayerExtrasResize(object sender, EventArgs e)
        {
            if (progressBar != null)
            {
                LayoutPlaybackBar();
            }
        }

        private void OnFavoriteClick(object sender, EventArgs e)
        {
            Track track = CurrentTrack();
            if (track != null)
            {
                ToggleFavorite(track);
            }
        }

        private void OnPreviousClick(object sender, EventArgs e)
        {
            PreviousTrack();
        }

        private void OnPlayClick(object sender, EventArgs e)
        {
            TogglePlay();
        }

        private void OnNextClick(object sender, EventArgs e)
        {
            NextTrack();
        }

        private void OnShuffleClick(object sender, EventArgs e)
        {
            shuffle = !shuffle;
            ApplyPlaybackModes();
            SavePlaybackState();
        }

        private void OnRepeatClick(object sender, EventArgs e)
        {
            CycleRepeatMode();
        }

        private void OnQueueClick(object sender, EventArgs e)
        {
            ShowQueue();
        }

        private void OnLyricsClick(object sender, EventArgs e)
        {
            ToggleLyricsView();
        }

        private void OnMiniPlayerClick(object sender, EventArgs e)
        {
            OpenMiniPlayer();
        }

        private void OnArtworkClick(object sender, EventArgs e)
        {
            ToggleNowPlaying();
        }

        private void OnTrackTitleClick(object sender, EventArgs e)
        {
            ToggleNowPlaying();
        }

        private void OnNowPlayingToggleClick(object sender, EventArgs e)
        {
            ToggleNowPlaying();
        }

        private void OnVolumeSaveTimerTick(object sender, EventArgs e)
        {
            FlushVolumeSave();
        }

        private void OnVolumeBarValueChanged(object sender, EventArgs e)
        {
            // Volume is applied and stored on the catalog at once, but saving is only scheduled.
            // The save timer's tick, mouse-up and key-up all call FlushVolumeSave, so a drag does
            // not save on every step.
            SetMediaVolume(volumeBar.Value);
            catalog.Volume = volumeBar.Value;
            RefreshMiniPlayerControls();
            ScheduleVolumeSave();
        }

        private void OnVolumeBarMouseUp(object sender, MouseEventArgs e)
        {
            FlushVolumeSave();
        }

        private void OnVolumeBarKeyUp(object sender, KeyEventArgs e)
        {
            FlushVolumeSave();
        }

        private void OnProgressMouseDown(object sender, MouseEventArgs e)
        {
            BeginLyricsSeek();
        }

        private void OnProgressValueChanged(object sender, EventArgs e)
        {
            if (currentDuration > 0)
            {
                // Lyrics follow the position from the same scaling as the now-playing bar:
                // duration × value / maximum.
                UpdateLyricsAtPosition(currentDuration * progressBar.Value / progressBar.Maximum, true);
            }
            // nowPlayingProgressBar can be null, and then only the main bar and the mini player
            // are updated.
            if (currentDuration > 0 && nowPlayingProgressBar != null)
            {
                nowPlayingProgressBar.Value = progressBar.Value;
                nowPlayingElapsedLabel.Text = FormatTime(currentDuration * progressBar.Value / progressBar.Maximum);
            }
            RefreshMiniPlayerProgress();
        }

        private void OnProgressKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
            {
                BeginLyricsSeek();
            }
        }

        private void OnProgressMouseUp(object sender, MouseEventArgs e)
        {
            CommitSeek();
        }

        private void OnProgressKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
            {
                CommitSeek();
            }
        }

        private void OnFormResize(object sender, EventArgs e)
        {
            ResizeChrome();
        }

        private void OnFormDpiChanged(object sender, DpiChangedEventArgs e)
        {
            // BeginInvoke defers the relayout until after the DPI change is processed. It needs a
            // live handle, which the guard checks. Only the home or collection view that is
            // currently shown is rebuilt.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    ResizeChrome();
                    if (showingHome)
                    {
                        RefreshHome();
                    }
                    else if (showingCollection)
                    {
                        RefreshCollection();
                    }
                }));
            }
        }

        private void OnFormSizeChanged(object sender, EventArgs e)
        {
            ResizeChrome();
        }

        private void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            // Shutdown order: first record the queue and raise isShuttingDown; then close the mini
            // player after clearing the field so later code sees it gone; then detach playback
            // events and stop every timer so nothing fires while state is saved.
            CaptureRecentQueue(false);
            isShuttingDown = true;
            if (miniPlayer != null)
            {
                MiniPlayerForm child = miniPlayer;
                miniPlayer = null;
                if (!child.IsDisposed)
                {
                    child.Close();
                }
            }
            DetachPlaybackStateEvents();
            EndListeningSession();
            timer.Stop();
            volumeSaveTimer.Stop();
            sleepTimerClock.Stop();
            lyricsAnimationTimer.Stop();
            lyricsPlaybackTimer.Stop();
            // The position is captured before SavePlaybackState so the saved state includes it;
            // errors from closing the media are ignored, and the catalog is saved last.
            CapturePlaybackPosition();
            SavePlaybackState();
            try
            {
                InvokeMedia("close");
            }
            catch
            {
            }
            SaveCatalog();
        }
    }
}
