/*
 * Drives the playlist sidebar: a context menu and a create menu dispatch to handlers that change
 * the shared catalog in memory. Each change then follows the same order: SaveCatalog persists it,
 * LoadPlaylistNames rebuilds the list, and SelectPlaylistById puts the selection back where
 * needed. Folders and per-group sort orders decide where a playlist lands. Smart playlists are
 * evaluated once, cached by id, and re-sorted by the library's current Sort By choice on each
 * read. Local Radio asks LocalRadioEngine for picks, keeps only those whose files exist, and shows
 * them in a modal dialog that either starts playback or appends to the current queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using NAudio.Wave;
using System.Reflection;
using System.Security;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Veltator.Localfy
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the playlist context menu once. Items whose label or state depends on the
        /// selection are updated in Opening or DropDownOpening handlers, not at build time.
        /// </summary>
        ContextMenuStrip CreatePlaylistMenu()
        {
            var menu = new ContextMenuStrip();
            menu.BackColor = Panel;
            menu.ForeColor = UiText;
            menu.ShowImageMargin = false;
            menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
            menu.Items.Add("Create smart playlist…", null, (s, e) => CreateSmartPlaylist());
            menu.Items.Add("Create playlist folder…", null, (s, e) => CreatePlaylistFolder());
            menu.Items.Add("Import M3U/M3U8…", null, (s, e) => ImportM3uPlaylist());
            menu.Items.Add(new ToolStripSeparator());
            // Plays the first track and passes the whole ordered list as the queue. A null
            // selection or an empty playlist does nothing.
            menu.Items.Add("Play playlist", null, (s, e) => { var p = playlistList.SelectedItem as Playlist; if (p != null) { var tracks = PlaylistTracks(p); if (tracks.Count > 0) PlayTrack(tracks[0], tracks); } });
            menu.Items.Add("Start Local Radio from playlist…", null, (s, e) => { var p = playlistList.SelectedItem as Playlist; if (p != null) ShowLocalRadio("Playlist", p.Id, null); });
            var pinPlaylist = new ToolStripMenuItem();
            // Pinning changes which group the playlist sorts into, so the list is rebuilt and the
            // same playlist is selected again by id.
            pinPlaylist.Click += (s, e) => {
                var p = playlistList.SelectedItem as Playlist;
                if (p == null) return;
                p.IsPinned = !p.IsPinned;
                SaveCatalog();
                LoadPlaylistNames();
                SelectPlaylistById(p.Id);
            };
            // A second Opening handler further down sets the smart-rules item, so both run every
            // time the menu opens.
            menu.Opening += (s, e) => {
                var p = playlistList.SelectedItem as Playlist;
                pinPlaylist.Text = p != null && p.IsPinned ? "Unpin playlist" : "Pin playlist";
                pinPlaylist.Enabled = p != null;
            };
            menu.Items.Add(pinPlaylist);
            var moveToFolder = new ToolStripMenuItem("Move to folder");
            // The submenu is cleared and rebuilt on every open, so it always lists the current
            // folders and checks the playlist's current one.
            moveToFolder.DropDownOpening += (s, e) => {
                moveToFolder.DropDownItems.Clear();
                var p = playlistList.SelectedItem as Playlist;
                // A blank or whitespace FolderId counts as no folder, so "No folder" is checked
                // for it.
                var none = new ToolStripMenuItem("No folder") { Checked = p != null && string.IsNullOrWhiteSpace(p.FolderId) };
                none.Click += (sender, args) => MoveSelectedPlaylistToFolder("");
                moveToFolder.DropDownItems.Add(none);
                foreach (var folder in (catalog.PlaylistFolders ?? new List<PlaylistFolder>()).OrderBy(item => item.SortOrder))
                {
                    // Each folder's Click handler keeps its own copy of the folder, so it moves
                    // the playlist to that folder's Id.
                    var target = folder;
                    var item = new ToolStripMenuItem(target.Name) { Checked = p != null && string.Equals(p.FolderId, target.Id, StringComparison.OrdinalIgnoreCase) };
                    item.Click += (sender, args) => MoveSelectedPlaylistToFolder(target.Id);
                    moveToFolder.DropDownItems.Add(item);
                }
                moveToFolder.Enabled = p != null;
            };
            menu.Items.Add(moveToFolder);
            menu.Items.Add("Rename playlist", null, (s, e) => RenameSelectedPlaylist());
            var editSmart = new ToolStripMenuItem("Edit smart rules…", null, (s, e) => EditSelectedSmartPlaylist());
            menu.Opening += (s, e) => { var sp = playlistList.SelectedItem as Playlist; editSmart.Visible = sp != null && sp.IsSmart; };
            menu.Items.Add(editSmart);
            menu.Items.Add("Export as M3U/M3U8…", null, (s, e) => ExportSelectedPlaylist());
            menu.Items.Add("Delete playlist", null, (s, e) => DeleteSelectedPlaylist());
            return menu;
        }

        /// <summary>
        /// Folder names are trimmed and must be unique, compared without regard to case. A blank or
        /// cancelled prompt creates nothing.
        /// </summary>
        void CreatePlaylistFolder()
        {
            string name = Prompt.Show(this, "Folder name", "Create playlist folder", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if ((catalog.PlaylistFolders ?? new List<PlaylistFolder>()).Any(folder => string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "A playlist folder with that name already exists.", "Name already in use", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (catalog.PlaylistFolders == null)
                catalog.PlaylistFolders = new List<PlaylistFolder>();
            // SortOrder takes the count before the add, so folders are numbered 0, 1, 2 and so on
            // in creation order.
            catalog.PlaylistFolders.Add(new PlaylistFolder { Name = name, SortOrder = catalog.PlaylistFolders.Count });
            SaveCatalog();
            LoadPlaylistNames();
            status.Text = "Playlist folder created · " + name;
        }

        /// <summary>
        /// An empty or unknown folderId leaves the playlist at the top level. The playlist is
        /// placed after every playlist in the destination group that has the same pinned state.
        /// </summary>
        void MoveSelectedPlaylistToFolder(string folderId)
        {
            var playlist = playlistList.SelectedItem as Playlist;
            if (playlist == null) return;
            // Only an Id that matches an existing folder is kept, without regard to case. Anything
            // else becomes "".
            playlist.FolderId = (catalog.PlaylistFolders ?? new List<PlaylistFolder>()).Any(folder => string.Equals(folder.Id, folderId, StringComparison.OrdinalIgnoreCase)) ? folderId : "";
            playlist.SortOrder = NextPlaylistSortOrder(playlist.FolderId, playlist.IsPinned);
            SaveCatalog();
            LoadPlaylistNames();
            SelectPlaylistById(playlist.Id);
            status.Text = string.IsNullOrWhiteSpace(playlist.FolderId) ? "Playlist moved out of its folder" : "Playlist moved to folder";
        }

        /// <summary>
        /// Returns one more than the highest SortOrder among playlists that share the pinned flag
        /// and folder, with null and "" treated as the same folder. For example, unpinned root
        /// playlists with orders 0, 2 and 5 give 6, and an empty group gives -1 + 1 = 0.
        /// </summary>
        int NextPlaylistSortOrder(string folderId, bool pinned)
        {
            return (catalog.Playlists ?? new List<Playlist>())
                .Where(item => item.IsPinned == pinned && string.Equals(item.FolderId ?? "", folderId ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.SortOrder)
                .DefaultIfEmpty(-1)
                .Max() + 1;
        }

        /// <summary>
        /// Returns "" for a null playlist, for a playlist with no folder, or when its FolderId
        /// matches no existing folder.
        /// </summary>
        string PlaylistFolderName(Playlist playlist)
        {
            if (playlist == null || string.IsNullOrWhiteSpace(playlist.FolderId)) return "";
            var folder = (catalog.PlaylistFolders ?? new List<PlaylistFolder>()).FirstOrDefault(item => string.Equals(item.Id, playlist.FolderId, StringComparison.OrdinalIgnoreCase));
            return folder == null ? "" : folder.Name;
        }

        /// <summary>
        /// Requests up to 40 picks for the seed. The dialog lists only picks that have a track with
        /// a path to a file on disk. If none remain, it shows a message and returns without
        /// opening.
        /// </summary>
        void ShowLocalRadio(string seedKind, string seedId, Track startingTrack)
        {
            var picks = LocalRadioEngine.Build(catalog, seedKind, seedId, 40)
                .Where(pick => pick.Track != null && !string.IsNullOrWhiteSpace(pick.Track.Path) && System.IO.File.Exists(pick.Track.Path))
                .ToList();
            if (picks.Count == 0)
            {
                MessageBox.Show(this, "Localfy could not find available library tracks that match this starting point. Add more music or try another seed.", "No Local Radio picks", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // For a track seed the summary shows the track's title. For every other seed kind it
            // shows the raw seed id.
            string seedName = seedKind == "Track" && startingTrack != null ? startingTrack.Title : seedId;
            using (var form = new Form())
            using (var results = new ListView())
            using (var play = MakeButton("Start radio", true))
            using (var queue = MakeButton("Add to queue", false))
            using (var close = MakeButton("Close", false))
            {
                form.Text = "Local Radio";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                form.MinimumSize = new Size(650, 440);
                form.Size = new Size(860, 560);
                form.BackColor = Black;
                form.ForeColor = UiText;
                form.Font = this.Font;

                var heading = new Label { Text = "Local Radio", Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold), ForeColor = UiText, AutoSize = true, Location = new Point(20, 18) };
                var summary = new Label {
                    Text = "From " + seedKind.ToLowerInvariant() + " · " + seedName + " · picks use your local library and listening history",
                    Font = new Font("Segoe UI", 9f), ForeColor = Muted, AutoEllipsis = true,
                    AutoSize = false, Location = new Point(22, 52), Size = new Size(790, 22),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                results.Location = new Point(20, 84);
                results.Size = new Size(800, 374);
                results.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                results.View = View.Details;
                results.FullRowSelect = true;
                results.HideSelection = false;
                results.MultiSelect = false;
                results.BorderStyle = BorderStyle.None;
                results.BackColor = Panel;
                results.ForeColor = UiText;
                results.Font = new Font("Segoe UI", 9f);
                results.Columns.Add("TRACK", 280);
                results.Columns.Add("ARTIST", 190);
                results.Columns.Add("ALBUM", 190);
                results.Columns.Add("WHY THESE PICKS", 250);
                // Splits the usable width 30/20/20 and gives the rest to the reason column. For
                // example, a client width of 1002 gives a total of 1000 and widths of 300, 200,
                // 200 and 300. Below 242 the total is held at 240, so the last column would get 72
                // and is raised to its 80 minimum.
                Action fitColumns = () => {
                    // Does nothing unless all four columns exist, because the indexes below assume
                    // exactly four.
                    if (results.Columns.Count != 4) return;
                    int totalWidth = Math.Max(240, results.ClientSize.Width - 2);
                    int trackWidth = (int)Math.Round(totalWidth * 0.30);
                    int artistWidth = (int)Math.Round(totalWidth * 0.20);
                    int albumWidth = (int)Math.Round(totalWidth * 0.20);
                    results.Columns[0].Width = trackWidth;
                    results.Columns[1].Width = artistWidth;
                    results.Columns[2].Width = albumWidth;
                    results.Columns[3].Width = Math.Max(80, totalWidth - trackWidth - artistWidth - albumWidth);
                };
                results.Resize += (s, e) => fitColumns();

                foreach (var pick in picks)
                {
                    var item = new ListViewItem(pick.Track.Title);
                    item.SubItems.Add(pick.Track.Artist);
                    item.SubItems.Add(pick.Track.Album);
                    item.SubItems.Add(pick.Reason);
                    // The pick is stored on the row, while playback below reads from the picks
                    // list directly.
                    item.Tag = pick;
                    results.Items.Add(item);
                }

                // Puts a seed track at the head of the radio queue if it still exists on disk and
                // is not already among the picks. It then plays from the start of the list and
                // closes the dialog.
                Action<List<Track>> startQueue = tracks => {
                    if (tracks.Count == 0) return;
                    if (seedKind == "Track" && startingTrack != null && File.Exists(startingTrack.Path) && !tracks.Any(item => item.Id == startingTrack.Id))
                        tracks.Insert(0, startingTrack);
                    PlayTrack(tracks[0], tracks);
                    // Whenever a starting track was given, one is taken off the count so the seed
                    // is not reported as a pick. For example, 12 picks plus the inserted seed give
                    // 13 tracks and a message of 12. Math.Max keeps the figure from going below
                    // zero.
                    status.Text = "Local Radio · " + Math.Max(0, tracks.Count - (startingTrack == null ? 0 : 1)) + " library picks";
                    form.Close();
                };
                play.Location = new Point(20, 474);
                play.Size = new Size(130, 34);
                play.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                play.Click += (s, e) => startQueue(picks.Select(pick => pick.Track).ToList());
                queue.Location = new Point(160, 474);
                queue.Size = new Size(130, 34);
                queue.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                // With nothing queued, this acts the same as Start radio. Otherwise it appends
                // every pick to the live queue without interrupting playback.
                queue.Click += (s, e) => {
                    var tracks = picks.Select(pick => pick.Track).ToList();
                    if (tracks.Count == 0) return;
                    if (currentQueue.Count == 0)
                    {
                        startQueue(tracks);
                        return;
                    }
                    currentQueue.AddRange(tracks);
                    status.Text = "Added " + tracks.Count + " Local Radio picks to the queue";
                    RefreshNowPlayingControls();
                    // The next-track buffer is refreshed because appending can change which track
                    // follows the current one.
                    RefreshNextTrackBuffer();
                    form.Close();
                };
                close.Text = "Close";
                close.DialogResult = DialogResult.Cancel;
                close.Location = new Point(734, 474);
                close.Size = new Size(86, 34);
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(heading);
                form.Controls.Add(summary);
                form.Controls.Add(results);
                form.Controls.Add(play);
                form.Controls.Add(queue);
                form.Controls.Add(close);
                // Escape and the Close button both close the dialog with Cancel, and neither
                // starts playback.
                form.CancelButton = close;
                // Layout runs on Resize, on Load and once straight away, so the buttons sit
                // correctly before the first paint and after any later resize.
                form.Resize += (s, e) => LayoutDialogActions(form, results, new Button[] { play, queue, close });
                form.Load += (s, e) => LayoutDialogActions(form, results, new Button[] { play, queue, close });
                LayoutDialogActions(form, results, new Button[] { play, queue, close });
                fitColumns();
                DialogMotion.ShowDialog(form, this);
            }
        }

        /// <summary>
        /// Playlists that are not smart are evaluated fresh on every call. Smart playlists are
        /// evaluated once per id and cached. A null catalog passes null tracks to the engine.
        /// </summary>
        List<Track> PlaylistTracks(Playlist playlist)
        {
            if (playlist == null || !playlist.IsSmart) return SmartPlaylistEngine.Evaluate(playlist, catalog == null ? null : catalog.Tracks);
            List<Track> cached;
            if (!smartPlaylistCache.TryGetValue(playlist.Id, out cached))
                smartPlaylistCache[playlist.Id] = cached = SmartPlaylistEngine.Evaluate(playlist, catalog == null ? null : catalog.Tracks);

            // Smart playlists should use Localfy's current Sort By choice, just like manual playlists and library filters.
            var tracks = new List<Track>(cached);
            // A null catalog defaults to "Recently added". Any sort name not matched below also
            // falls through to newest Added first.
            string sort = catalog == null ? "Recently added" : catalog.SortOrder;
            if (sort == "Recently played")
                tracks = tracks.OrderByDescending(track => track.LastPlayed).ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            else if (sort == "Title A–Z")
                tracks = tracks.OrderBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            else if (sort == "Artist A–Z")
                tracks = tracks.OrderBy(track => track.Artist, StringComparer.CurrentCultureIgnoreCase).ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            else if (sort == "Album A–Z")
                tracks = tracks.OrderBy(track => track.Album, StringComparer.CurrentCultureIgnoreCase).ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            else if (sort == "Most played")
                tracks = tracks.OrderByDescending(track => track.PlayCount).ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            else
                tracks = tracks.OrderByDescending(track => track.Added).ToList();
            return tracks;
        }

        /// <summary>
        /// Trims the new name and ignores a blank or cancelled prompt. The heading text changes
        /// only when the renamed playlist is the one being shown.
        /// </summary>
        void RenameSelectedPlaylist()
        {
            Playlist p = playlistList.SelectedItem as Playlist;
            if (p == null) return;
            string name = Prompt.Show(this, "Playlist name", "Rename playlist", p.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            p.Name = name.Trim();
            SaveCatalog();
            LoadPlaylistNames();
            RefreshTracks();
            if (selectedPlaylistId == p.Id) heading.Text = p.Name;
        }

        /// <summary>
        /// Builds a new menu each time the new-playlist button is pressed and shows it just below
        /// that button.
        /// </summary>
        void ShowPlaylistCreateMenu()
        {
            var menu = new ContextMenuStrip();
            menu.BackColor = Panel;
            menu.ForeColor = UiText;
            menu.ShowImageMargin = false;
            menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
            menu.Items.Add("Create playlist", null, (s, e) => CreatePlaylist());
            menu.Items.Add("Create smart playlist…", null, (s, e) => CreateSmartPlaylist());
            menu.Items.Add("Import M3U/M3U8…", null, (s, e) => ImportM3uPlaylist());
            // Disposal is posted with BeginInvoke, so it runs after the menu's close handling
            // finishes and not inside the menu's own event.
            menu.Closed += (s, e) => BeginInvoke(new MethodInvoker(() => { if (!menu.IsDisposed) menu.Dispose(); }));
            menu.Show(newPlaylistButton, new Point(0, newPlaylistButton.Height));
        }

        /// <summary>
        /// The editor starts with an empty name, no rules and match-all turned on. A name is
        /// checked for duplicates only after the dialog returns OK.
        /// </summary>
        void CreateSmartPlaylist()
        {
            using (var dialog = new SmartPlaylistEditorForm("", true, new List<SmartPlaylistRule>(), catalog.Tracks))
            {
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK) return;
                // Names are compared without regard to case. On a clash the dialog's work is
                // dropped and no playlist is added.
                if (catalog.Playlists.Any(item => string.Equals(item.Name, dialog.PlaylistName, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, "A playlist with that name already exists.", "Name already in use", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A new smart playlist always starts unpinned and outside any folder, placed after
                // the existing unpinned root playlists.
                catalog.Playlists.Add(new Playlist { Name = dialog.PlaylistName, IsSmart = true, MatchAllRules = dialog.MatchAllRules, Rules = dialog.Rules, SortOrder = NextPlaylistSortOrder("", false) });
                SaveCatalog();
                LoadPlaylistNames();
                RefreshTracks();
                status.Text = "Smart playlist created";
            }
        }

        /// <summary>
        /// Returns straight away unless the selection is a smart playlist. The editor is pre-filled
        /// with the playlist's current name, rules and match mode.
        /// </summary>
        void EditSelectedSmartPlaylist()
        {
            Playlist playlist = playlistList.SelectedItem as Playlist;
            if (playlist == null || !playlist.IsSmart) return;
            using (var dialog = new SmartPlaylistEditorForm(playlist.Name, playlist.MatchAllRules, playlist.Rules, catalog.Tracks))
            {
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK) return;
                // The playlist being edited is left out of the duplicate check, so keeping its own
                // name is allowed.
                if (catalog.Playlists.Any(item => item.Id != playlist.Id && string.Equals(item.Name, dialog.PlaylistName, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, "A playlist with that name already exists.", "Name already in use", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                playlist.Name = dialog.PlaylistName;
                playlist.MatchAllRules = dialog.MatchAllRules;
                playlist.Rules = dialog.Rules;
                SaveCatalog();
                LoadPlaylistNames();
                SelectPlaylistById(playlist.Id);
                RefreshTracks();
                status.Text = "Smart playlist rules updated";
            }
        }

        /// <summary>
        /// Selects the first list entry whose Id matches without regard to case. If nothing
        /// matches, the current selection stays as it was.
        /// </summary>
        void SelectPlaylistById(string id)
        {
            for (int i = 0; i < playlistList.Items.Count; i++)
            {
                var playlist = playlistList.Items[i] as Playlist;
                if (playlist != null && string.Equals(playlist.Id, id, StringComparison.OrdinalIgnoreCase)) { playlistList.SelectedIndex = i; break; }
            }
        }

    }
}
