/*
 * Builds the collection view from the catalog as card entries for albums (with singles), artists
 * or playlists, filtered by the parsed search query and ordered by the catalog's sort order, then
 * hands the list to batched card rendering. Opening a card puts the panel into a detail mode held
 * in collectionDetailKind, the detail title and artist, and collectionDetailTracks. While that
 * kind is non-empty, RefreshCollection redraws the detail instead of the grid, and
 * CloseCollectionDetail empties it and rebuilds the grid. Going from an artist to one of their
 * albums saves the artist's title and tracks so ReturnToArtistDetail can reopen them. The artwork
 * cache is a dictionary, an LRU linked list and a byte total, and both cache methods keep all
 * three in step while disposing bitmaps.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Drops every cached entry whose source file equals the path once it is made absolute,
        /// compared with ordinal case-insensitive matching, so "C:\Art\a.jpg" and "c:\art\A.JPG"
        /// count as the same file.
        /// </summary>
        private void InvalidateArtworkCache(string path) {
            if (string.IsNullOrWhiteSpace(path)) return;
            string fullPath;
            // A path that GetFullPath rejects leaves the cache untouched instead of throwing.
            try { fullPath = Path.GetFullPath(path); } catch { return; }
            LinkedListNode<ArtworkCacheEntry> node = artworkCacheLru.First;
            while (node != null) {
                // The successor is read before any removal because a node detached from the list
                // no longer links to the rest of it.
                LinkedListNode<ArtworkCacheEntry> next = node.Next;
                // The loop does not stop at the first match, so every entry made from this file is
                // evicted.
                if (string.Equals(node.Value.FilePath, fullPath, StringComparison.OrdinalIgnoreCase)) {
                    artworkCacheLru.Remove(node);
                    artworkCache.Remove(node.Value.Key);
                    // Keeps artworkCacheBytes equal to the summed ByteSize of the entries still
                    // cached.
                    artworkCacheBytes -= node.Value.ByteSize;
                    node.Value.Bitmap.Dispose();
                }
                node = next;
            }
        }

        /// <summary>
        /// Disposes every cached bitmap, then empties the dictionary, the LRU list and the byte
        /// counter together so none of them refers to a disposed entry.
        /// </summary>
        private void ClearArtworkCache() {
            foreach (ArtworkCacheEntry entry in artworkCacheLru) {
                entry.Bitmap.Dispose();
            }
            artworkCache.Clear();
            artworkCacheLru.Clear();
            artworkCacheBytes = 0;
        }

        private void RefreshCollection() {
            // The smart playlist cache is cleared on every refresh, including one that only
            // redraws an open detail view.
            smartPlaylistCache.Clear();
            if (!string.IsNullOrWhiteSpace(collectionDetailKind)) {
                RefreshCollectionDetail();
                return;
            }
            collectionPanel.AutoScroll = true;
            collectionGrid.Visible = true;
            collectionDetailHeader.Visible = false;
            collectionDetailList.Visible = false;
            collectionDetailBackButton.Visible = false;
            // Each grid rebuild starts scrolled to the top.
            collectionPanel.AutoScrollPosition = Point.Empty;
            // Layout stays suspended while cards are cleared and header controls move, and is
            // resumed without an immediate layout pass.
            collectionGrid.SuspendLayout();
            ClearShelf(collectionGrid);
            collectionCardEntries.Clear();
            // Both counters restart at zero, and the total is set only after the entry list is
            // complete.
            collectionRenderedCardCount = 0;
            collectionTotalCardCount = 0;

            int count = 0;
            string query = searchBox.Text.Trim();
            TrackSearchQuery searchQuery = TrackSearchQuery.Parse(query);
            if (collectionKind == "Albums") {
                // Album groups are keyed by album name, a newline and the album artist, falling
                // back to the track artist, so "Live" by A and "Live" by B become the keys
                // "Live\nA" and "Live\nB" and two separate cards. "Unknown album" tracks are
                // excluded here and listed as singles below.
                List<IGrouping<string, Track>> albumGroups = SortCollectionGroups(catalog.Tracks
                    .Where(t => t.Album != "Unknown album")
                    .GroupBy(t => t.Album + "\n" + (string.IsNullOrWhiteSpace(t.AlbumArtist) ? t.Artist : t.AlbumArtist)));
                foreach (IGrouping<string, Track> group in albumGroups) {
                    Track first = group.First();
                    string artist = string.IsNullOrWhiteSpace(first.AlbumArtist) ? first.Artist : first.AlbumArtist;
                    // An album stays when any one of its tracks matches the search.
                    if (!searchQuery.IsEmpty && !group.Any(searchQuery.MatchesTrack)) continue;
                    collectionCardEntries.Add(new CollectionCardEntry {
                        Title = first.Album,
                        Subtitle = artist,
                        Track = first,
                        Tracks = OrderAlbumTracks(group).ToList(),
                        DetailKind = "Album"
                    });
                    count++;
                }
                // Singles always follow the albums and are sorted by title, whatever the catalog
                // sort order is.
                List<Track> singles = catalog.Tracks
                    .Where(t => t.Album == "Unknown album" && (searchQuery.IsEmpty || searchQuery.MatchesTrack(t)))
                    .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                foreach (Track single in singles) {
                    collectionCardEntries.Add(new CollectionCardEntry {
                        Title = single.Title,
                        Subtitle = single.Artist + " · Single",
                        Track = single,
                        Tracks = new List<Track> { single },
                        DetailKind = "Album"
                    });
                    count++;
                }
                collectionTitle.Text = "Albums";
                // The empty message distinguishes an empty library from a search that matched
                // nothing.
                collectionEmpty.Text = catalog.Tracks.Count == 0 ? "Import music to see albums here" : "No albums match this search";
            } else if (collectionKind == "Artists") {
                // Artists are grouped by track artist, not album artist, and blank artists fall
                // together under "Unknown artist".
                List<IGrouping<string, Track>> artistGroups = SortCollectionGroups(catalog.Tracks
                    .GroupBy(t => string.IsNullOrWhiteSpace(t.Artist) ? "Unknown artist" : t.Artist));
                foreach (IGrouping<string, Track> group in artistGroups) {
                    // An artist stays when any one of their tracks matches the search.
                    if (!searchQuery.IsEmpty && !group.Any(searchQuery.MatchesTrack)) continue;
                    collectionCardEntries.Add(new CollectionCardEntry {
                        Title = group.Key,
                        Subtitle = group.Count() + (group.Count() == 1 ? " track" : " tracks"),
                        Track = group.First(),
                        Tracks = group.OrderBy(item => item.Album, StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.DiscNumber).ThenBy(item => item.TrackNumber <= 0 ? int.MaxValue : item.TrackNumber)
                            .ThenBy(item => item.Added).ToList(),
                        IsArtist = true,
                        DetailKind = "Artist"
                    });
                    count++;
                }
                collectionTitle.Text = "Artists";
                collectionEmpty.Text = catalog.Tracks.Count == 0 ? "Import music to see artists here" : "No artists match this search";
            } else if (collectionKind == "Playlists") {
                // Playlists keep their catalog order and are not passed through
                // SortCollectionGroups.
                foreach (Playlist playlist in catalog.Playlists) {
                    List<Track> playlistTracks = PlaylistTracks(playlist);
                    bool playlistNameMatches = searchQuery.MatchesPlaylistName(playlist.Name);
                    // A playlist stays when its name matches or any of its tracks matches.
                    if (!searchQuery.IsEmpty && !playlistNameMatches && !playlistTracks.Any(searchQuery.MatchesTrack)) continue;
                    collectionCardEntries.Add(new CollectionCardEntry {
                        Title = playlist.Name,
                        Subtitle = playlistTracks.Count + (playlistTracks.Count == 1 ? " track" : " tracks"),
                        Track = playlistTracks.FirstOrDefault(),
                        Tracks = playlistTracks,
                        DetailKind = "Playlist",
                        DetailId = playlist.Id
                    });
                    count++;
                }
                collectionTitle.Text = "Playlists";
                collectionEmpty.Text = catalog.Playlists.Count == 0 ? "Create a playlist from the sidebar" : "No playlists match this search";
            }

            // True only when the heading is "Search". The title then shows, with the subtitle at
            // S(36) and the grid at S(67). Otherwise the title hides, with the subtitle at S(5)
            // and the grid at S(34).
            bool searching = string.Equals(heading.Text, "Search", StringComparison.OrdinalIgnoreCase);
            collectionTitle.Visible = searching;
            collectionSubtitle.Visible = true;
            collectionSubtitle.Location = new Point(S(1), searching ? S(36) : S(5));
            collectionGrid.Top = searching ? S(67) : S(34);

            collectionTotalCardCount = count;
            collectionGrid.ResumeLayout(false);
            UpdateCollectionSubtitle();

            collectionEmpty.Visible = count == 0;
            collectionEmpty.Location = new Point(S(14), searching ? S(92) : S(58));
            // With no cards, the empty label is raised above the grid and the grid is laid out.
            // Otherwise only the first batch of cards is appended here.
            if (count == 0) {
                collectionEmpty.BringToFront();
                LayoutCollectionGrid();
            } else {
                AppendNextCollectionCardBatch();
            }
        }

        /// <summary>
        /// Orders groups by the catalog sort order, with ties broken by group key in
        /// current-culture, case-insensitive order. A null catalog acts as "Recently added", and an
        /// unrecognised order sorts by key alone.
        /// </summary>
        private List<IGrouping<string, Track>> SortCollectionGroups(IEnumerable<IGrouping<string, Track>> groups) {
            string order = catalog == null ? "Recently added" : catalog.SortOrder;
            // A group ranks by its most recent LastPlayed among its tracks, and "Most played"
            // below ranks by the summed play count.
            if (order == "Recently played") return groups.OrderByDescending(group => group.Max(track => track.LastPlayed)).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (order == "Most played") return groups.OrderByDescending(group => group.Sum(track => track.PlayCount)).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (order == "Recently added") return groups.OrderByDescending(group => group.Max(track => track.Added)).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Album keys begin with the album name, so for albums the artist is read from the
            // first track's album artist, falling back to the track artist. For artists the key
            // already is the name.
            if (order == "Artist A–Z") return groups.OrderBy(group => collectionKind == "Albums" ? (string.IsNullOrWhiteSpace(group.First().AlbumArtist) ? group.First().Artist : group.First().AlbumArtist) : group.Key, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (order == "Album A–Z") return groups.OrderBy(group => group.First().Album, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            return groups.OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Tracks sort by disc, then by track number, with zero or negative numbers moved to the
        /// end, then by date added and title. On disc 1, numbers 0, 2 and 1 come out as 1, 2, 0.
        /// </summary>
        private static IOrderedEnumerable<Track> OrderAlbumTracks(IEnumerable<Track> tracks) {
            return tracks.OrderBy(track => track.DiscNumber)
                .ThenBy(track => track.TrackNumber <= 0 ? int.MaxValue : track.TrackNumber)
                .ThenBy(track => track.Added)
                .ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Same ordering as an album but grouped by album name first, giving a flat list for an
        /// artist.
        /// </summary>
        private static List<Track> OrderArtistTracks(IEnumerable<Track> tracks) {
            return tracks.OrderBy(item => item.Album, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.DiscNumber).ThenBy(item => item.TrackNumber <= 0 ? int.MaxValue : item.TrackNumber)
                .ThenBy(item => item.Added).ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private void OpenCollectionDetail(string kind, string title, string artist, Track track, List<Track> tracks, string itemId) {
            // A playlist card switches to the tracks view for that playlist rather than opening a
            // collection detail, and does nothing if the id is not in the catalog.
            if (kind == "Playlist") {
                Playlist playlist = catalog.Playlists.FirstOrDefault(item => item.Id == itemId);
                if (playlist == null) return;
                // Detail mode is cleared so a later RefreshCollection rebuilds the grid.
                collectionDetailKind = "";
                selectedPlaylistId = playlist.Id;
                playlistList.ClearSelected();
                showingCollection = false;
                showingHome = false;
                showingFavorites = false;
                showingSettings = false;
                heading.Text = playlist.Name;
                collectionPanel.Visible = false;
                tracksView.Visible = true;
                toolbarPanel.Visible = true;
                RefreshTracks();
                return;
            }

            // Opening an artist resets the artist-album parent. An album reached from an artist
            // keeps collectionKind as "Artists" so the back button leads to that artist.
            if (string.Equals(kind, "Artist", StringComparison.OrdinalIgnoreCase)) {
                collectionKind = "Artists";
                ResetArtistAlbumParent();
            } else if (string.Equals(kind, "Album", StringComparison.OrdinalIgnoreCase) && !collectionDetailReturnToArtist) {
                collectionKind = "Albums";
            }
            collectionDetailKind = kind;
            collectionDetailTitle = title ?? "";
            collectionDetailArtist = artist ?? "";
            // The detail counts as a single when the given track has a blank album or "Unknown
            // album".
            collectionDetailSingle = kind == "Album" && track != null
                && (string.IsNullOrWhiteSpace(track.Album) || string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase));
            collectionDetailTracks.Clear();
            // Null entries in the supplied list are dropped.
            if (tracks != null) collectionDetailTracks.AddRange(tracks.Where(item => item != null));
            if (collectionDetailTracks.Count == 0 && track != null) collectionDetailTracks.Add(track);
            // Fallback chain: the supplied tracks, then the one track, then a catalog search by
            // artist name for an artist, or by album and album artist for an album.
            if (collectionDetailTracks.Count == 0) {
                collectionDetailTracks.AddRange(catalog.Tracks.Where(item =>
                    kind == "Artist"
                        ? string.Equals(item.Artist, title, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(item.Album, title, StringComparison.OrdinalIgnoreCase) && string.Equals(string.IsNullOrWhiteSpace(item.AlbumArtist) ? item.Artist : item.AlbumArtist, artist, StringComparison.OrdinalIgnoreCase)));
            }
            showingHome = false;
            showingCollection = true;
            showingFavorites = false;
            showingSettings = false;
            collectionGrid.Visible = false;
            collectionEmpty.Visible = false;
            collectionDetailHeader.Visible = true;
            collectionDetailList.Visible = true;
            collectionDetailBackButton.Visible = true;
            // Panel scrolling is off in detail mode and turned back on by RefreshCollection and
            // CloseCollectionDetail.
            collectionPanel.AutoScroll = false;
            collectionPanel.AutoScrollPosition = Point.Empty;
            // The back button names the saved artist when returning to one, otherwise "All
            // artists" or "All albums" depending on collectionKind.
            collectionDetailBackButton.Text = collectionDetailReturnToArtist ? "‹  " + collectionDetailReturnArtistTitle : "‹  All " + (collectionKind == "Artists" ? "artists" : "albums");
            collectionTitle.Visible = false;
            collectionSubtitle.Visible = false;
            RefreshCollectionDetail();
            LayoutCollectionDetail();
            ApplyNativeDarkScrollbars(this);
        }

        /// <summary>
        /// Returns the Track tagged on a row only when the point hits sub-item index 3 of that row.
        /// Other columns and empty space give null.
        /// </summary>
        private static Track TrackAtAlbumCell(ListView list, int x, int y) {
            if (list == null) return null;
            ListViewHitTestInfo hit = list.HitTest(x, y);
            if (hit.Item == null || hit.SubItem == null || hit.Item.SubItems.IndexOf(hit.SubItem) != 3) return null;
            return hit.Item.Tag as Track;
        }

        private void OpenAlbumForTrack(Track track) {
            if (track == null || catalog == null) return;
            // Album membership is decided by album name plus album artist, compared
            // case-insensitively, with the track artist used when the album artist is blank.
            string albumArtist = string.IsNullOrWhiteSpace(track.AlbumArtist) ? track.Artist : track.AlbumArtist;
            bool isSingle = string.IsNullOrWhiteSpace(track.Album) || string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase);
            List<Track> albumTracks = isSingle
                ? new List<Track>(new[] { track })
                : catalog.Tracks.Where(item => string.Equals(item.Album, track.Album, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(string.IsNullOrWhiteSpace(item.AlbumArtist) ? item.Artist : item.AlbumArtist, albumArtist, StringComparison.OrdinalIgnoreCase)).ToList();
            // Falls back to the track itself when no catalog track matches, such as a track not
            // held in the catalog.
            if (albumTracks.Count == 0) albumTracks.Add(track);
            if (searchBox != null && !string.IsNullOrEmpty(searchBox.Text)) {
                // The flag stops the search-changed refresh while the box is cleared, and finally
                // restores it even if Clear throws.
                suppressSearchRefresh = true;
                try { searchBox.Clear(); } finally { suppressSearchRefresh = false; }
            }
            // The album grid is shown first so the detail opens over the Albums collection.
            ShowCollection("Albums");
            OpenCollectionDetail("Album", isSingle ? track.Title : track.Album, albumArtist, track, albumTracks, "");
        }

        private void OpenArtistAlbum(Track track) {
            // Acts only while an artist detail is open, because the artist title and tracks are
            // read from the current detail state.
            if (track == null || catalog == null || !string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase)) return;
            string artistName = collectionDetailTitle;
            // Copied before OpenCollectionDetail clears collectionDetailTracks and refills it with
            // the album's tracks.
            List<Track> artistTracks = new List<Track>(collectionDetailTracks);
            string albumArtist = string.IsNullOrWhiteSpace(track.AlbumArtist) ? track.Artist : track.AlbumArtist;
            bool isSingle = string.IsNullOrWhiteSpace(track.Album) || string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase);
            List<Track> albumTracks = isSingle
                ? new List<Track>(new[] { track })
                : catalog.Tracks.Where(item => string.Equals(item.Album, track.Album, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(string.IsNullOrWhiteSpace(item.AlbumArtist) ? item.Artist : item.AlbumArtist, albumArtist, StringComparison.OrdinalIgnoreCase)).ToList();
            if (albumTracks.Count == 0) albumTracks.Add(track);
            if (searchBox != null && !string.IsNullOrEmpty(searchBox.Text)) {
                suppressSearchRefresh = true;
                try { searchBox.Clear(); } finally { suppressSearchRefresh = false; }
            }
            collectionDetailReturnArtistTitle = artistName;
            collectionDetailReturnArtistTracks.Clear();
            collectionDetailReturnArtistTracks.AddRange(artistTracks);
            // Set before OpenCollectionDetail so that it keeps collectionKind as "Artists" and
            // builds the back button from the saved artist.
            collectionDetailReturnToArtist = true;
            suppressAlbumTrackDoubleClickAfterArtistNavigation = true;
            // The flag and the UTC time of this navigation are recorded together.
            artistAlbumNavigationTimeUtc = DateTime.UtcNow;
            OpenCollectionDetail("Album", isSingle ? track.Title : track.Album, albumArtist, track, albumTracks, "");
            // The label is set again from the local artist name and the header is laid out once
            // more for it.
            collectionDetailBackButton.Text = "‹  " + artistName;
            LayoutCollectionDetail();
        }

        private void ReturnToArtistDetail() {
            string artistName = collectionDetailReturnArtistTitle;
            // Saved values are copied out before the return state is cleared below.
            List<Track> artistTracks = new List<Track>(collectionDetailReturnArtistTracks);
            collectionDetailReturnToArtist = false;
            collectionDetailReturnArtistTitle = "";
            collectionDetailReturnArtistTracks.Clear();
            suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
            Track first = artistTracks.FirstOrDefault();
            // With no saved artist tracks there is nothing to reopen, so the detail closes back to
            // the grid.
            if (first == null) {
                CloseCollectionDetail();
                return;
            }
            collectionKind = "Artists";
            // The artist name serves as both title and artist, and the saved track list is passed
            // in, so no catalog search is needed.
            OpenCollectionDetail("Artist", artistName, artistName, first, artistTracks, "");
        }

        /// <summary>
        /// Clears the artist return state and all detail state, disposes the artwork image, shows
        /// the grid controls again and rebuilds the grid.
        /// </summary>
        private void CloseCollectionDetail() {
            collectionDetailReturnToArtist = false;
            collectionDetailReturnArtistTitle = "";
            collectionDetailReturnArtistTracks.Clear();
            suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
            collectionDetailKind = "";
            collectionDetailTracks.Clear();
            collectionDetailList.Items.Clear();
            // The artwork image is disposed and detached so the picture box never keeps a disposed
            // image.
            if (collectionDetailArtwork.Image != null) {
                collectionDetailArtwork.Image.Dispose();
                collectionDetailArtwork.Image = null;
            }
            ResetCollectionDetailAccent();
            collectionPanel.AutoScroll = true;
            collectionDetailHeader.Visible = false;
            collectionDetailList.Visible = false;
            collectionDetailBackButton.Visible = false;
            collectionGrid.Visible = true;
            collectionSubtitle.Visible = true;
            // collectionDetailKind is empty by now, so RefreshCollection takes the grid path
            // instead of redrawing the detail.
            RefreshCollection();
        }

        private void ResetCollectionDetailAccent() {
            // The accent is reset only when the header is an AmbientGradientPanel; any other
            // header is left as it is.
            AmbientGradientPanel panel = collectionDetailHeader as AmbientGradientPanel;
            if (panel != null) {
                panel.ResetAmbientAccent(false);
            }
        }
    }
}
