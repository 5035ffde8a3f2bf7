/*
 * Builds the main window and loads everything it shows before it first appears. It picks a data
 * root: a Data folder beside the executable when a portable marker file is present, otherwise a
 * per-user location. It then loads the profile registry and the active profile's catalog, applies
 * the catalog's theme and restores playback state, in that order, because the controls built
 * afterwards read the theme, volume and profile name. It then creates every view (sidebar, header,
 * toolbar, track list, home, collections, settings, statistics, Now Playing, lyrics, empty state
 * and player bar) and wires their events to other MainForm members that share fields such as
 * catalog, selectedPlaylistId and the showing* flags. It ends by starting the timers, with
 * shutdown split between FormClosing, which saves, and FormClosed, which releases resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        public MainForm()
        {
            // The folder of the running assembly anchors both the portable marker check and the
            // portable Data folder.
            string appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Portable mode depends only on whether the marker file exists. Its contents are never
            // read here.
            isPortableMode = File.Exists(Path.Combine(appDirectory, "portable.flag"));
            // Every later path (Music, profiles.xml, catalogs, the protection marker) is combined
            // from root, so root must be assigned before any of them.
            root = isPortableMode ? Path.Combine(appDirectory, "Data") : ResolveUserProfileRoot(appDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Text = "Localfy";
            // If the icon cannot be extracted, the exception is swallowed and the form opens with
            // the default icon rather than failing to start.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            WindowChrome.UseDarkTitleBar(this);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 620);
            Size = new Size(1220, 800);
            BackColor = Black;
            ForeColor = UiText;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // DPI auto-scaling against a 96 DPI base means the pixel coordinates and sizes written
            // throughout this constructor are 100% scale values, and WinForms scales them on
            // higher-DPI displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            // KeyPreview lets the form-level KeyDown handler (OnShortcut, attached near the end)
            // see keys before the focused child control does.
            KeyPreview = true;
            AllowDrop = true;
            musicRoot = Path.Combine(root, "Music");
            // CreateDirectory does nothing when the folder already exists, so this is safe to run
            // on every start.
            Directory.CreateDirectory(musicRoot);
            libraryProtectionMarker = Path.Combine(root, "library-protection.enabled");
            profilesPath = Path.Combine(root, "profiles.xml");
            profileRegistry = LoadProfileRegistry();
            // If the registry's ActiveProfileId matches none of its profiles, the first profile is
            // used. Profiles[0] throws on an empty list, so LoadProfileRegistry must return at
            // least one profile.
            activeProfile = profileRegistry.Profiles.FirstOrDefault(p => p.Id == profileRegistry.ActiveProfileId) ?? profileRegistry.Profiles[0];
            // The chosen id is written back so that a stale id is corrected in the registry saved
            // a few lines below.
            profileRegistry.ActiveProfileId = activeProfile.Id;
            catalogPath = ProfileCatalogPath(activeProfile.Id);
            playbackStatePath = ProfilePlaybackStatePath(activeProfile.Id);
            // The catalog's per-profile folder is created before the copy below, because File.Copy
            // does not create missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(catalogPath));
            string legacyCatalogPath = Path.Combine(root, "catalog.xml");
            // A catalog.xml at the data root is copied into the profile only when the profile has
            // no catalog of its own. The overwrite flag is false, and the root file is left where
            // it is.
            if (!File.Exists(catalogPath) && File.Exists(legacyCatalogPath)) {
                File.Copy(legacyCatalogPath, catalogPath, false);
            }
            // The catalog is loaded after the copy, so a profile that has just received the root
            // catalog reads it here.
            catalog = LoadCatalog();
            // The theme is applied from catalog values before any control exists, because controls
            // created below read LocalfyThemeEngine.Current directly, for example for Border and
            // AccentSurface.
            LocalfyThemeEngine.SetTheme(catalog.ThemeId, catalog.CustomAccentHex);
            LocalfyThemeEngine.SetGradientIntensity(catalog.GradientIntensity);
            LocalfyThemeEngine.SetArtworkTintPercent(catalog.ArtworkTintPercent);
            LocalfyThemeEngine.SetGradientStyle(catalog.GradientStyle);
            // These are assigned again after the theme calls so the form holds the Black and
            // UiText values as they stand once the catalog theme is active.
            BackColor = Black;
            ForeColor = UiText;
            LoadPlaybackState();
            // The profile name is reconciled in one direction only. A non-blank catalog name
            // overwrites the registry entry, and a blank one is filled from the registry. For
            // example, catalog "Work" with registry "Profile 1" leaves both as "Work".
            if (!string.IsNullOrWhiteSpace(catalog.ProfileName)) {
                activeProfile.Name = catalog.ProfileName;
            } else {
                catalog.ProfileName = activeProfile.Name;
            }
            // This save persists both the corrected active id and the reconciled name.
            SaveProfileRegistry();

            Panel side = MakePanel(244, DockStyle.Left);
            sidebarPanel = side;
            side.Padding = new Padding(14, 18, 14, 10);
            // Draws a one-pixel border at the sidebar's right edge (x = Width - 1) in the current
            // theme's Border colour. The pen is created and disposed on each paint.
            side.Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen pen = new Pen(LocalfyThemeEngine.Current.Border)) {
                    e.Graphics.DrawLine(pen, side.ClientSize.Width - 1, 0, side.ClientSize.Width - 1, side.ClientSize.Height);
                }
            };

            LocalfyBrandMark logo = new LocalfyBrandMark();
            logo.Location = new Point(17, 17);
            logo.Size = new Size(32, 32);
            side.Controls.Add(logo);

            Label brand = new Label();
            brand.Text = "LOCALFY";
            brand.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);
            brand.ForeColor = UiText;
            brand.BackColor = Color.Transparent;
            brand.AutoSize = true;
            brand.Location = new Point(54, 20);
            side.Controls.Add(brand);

            // Top-level navigation buttons sit at x 8, are 220 wide and step 42 px down (68, 110,
            // 152, 194). The Albums, Artists and Playlists sub-items further down are indented to
            // x 22, 206 wide, and step 36 px.
            homeButton = MakeNavButton("Home", "\uE80F");
            homeButton.Location = new Point(8, 68);
            homeButton.Size = new Size(220, 38);
            // Home starts with the active-navigation colours because the heading also starts as
            // "Home".
            homeButton.BackColor = LocalfyThemeEngine.Current.AccentSurface;
            homeButton.ForeColor = AccentBright;
            homeButton.Click += delegate { ShowHome(); };
            side.Controls.Add(homeButton);

            searchButton = MakeNavButton("Search", "\uE721");
            searchButton.Location = new Point(8, 110);
            searchButton.Size = new Size(220, 38);
            searchButton.Click += delegate {
                ShowLibrary("Search");
                // Focus moves only after ShowLibrary has switched to the Search view, so typing
                // goes straight into the search box.
                searchBox.Focus();
            };
            side.Controls.Add(searchButton);

            libraryButton = MakeNavButton("Your Library", "\uE8B7");
            libraryButton.Location = new Point(8, 152);
            libraryButton.Size = new Size(220, 38);
            libraryButton.Click += delegate {
                // Clearing the ListBox selection raises SelectedIndexChanged and so runs
                // OnPlaylistSelected. The selected id is then blanked so no playlist remains
                // selected when the library view opens.
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                ShowLibrary("Your Library");
            };
            side.Controls.Add(libraryButton);

            likedSongsButton = MakeNavButton("Liked Songs", "\uE00B");
            likedSongsButton.Location = new Point(8, 194);
            likedSongsButton.Size = new Size(220, 38);
            // Liked Songs has no Show method of its own. It sets showingFavorites, clears every
            // other showing flag, hides the home, collection and statistics panels, and only then
            // calls RefreshTracks, which has to see the updated flags.
            likedSongsButton.Click += delegate {
                HideLyricsForNavigation();
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                showingFavorites = true;
                showingHome = false;
                showingCollection = false;
                showingSettings = false;
                showingStatistics = false;
                heading.Text = "Liked Songs";
                homePanel.Visible = false;
                collectionPanel.Visible = false;
                statisticsPanel.Visible = false;
                SetActiveNavigation("Liked Songs");
                RefreshTracks();
            };
            side.Controls.Add(likedSongsButton);

            albumsButton = MakeNavButton("Albums", "\uE93C");
            albumsButton.Location = new Point(22, 236);
            albumsButton.Size = new Size(206, 34);
            // The three collection entries use the same pattern: drop any playlist selection, then
            // open ShowCollection with a kind string.
            albumsButton.Click += delegate {
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                ShowCollection("Albums");
            };
            side.Controls.Add(albumsButton);

            artistsButton = MakeNavButton("Artists", "\uE77B");
            artistsButton.Location = new Point(22, 272);
            artistsButton.Size = new Size(206, 34);
            artistsButton.Click += delegate {
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                ShowCollection("Artists");
            };
            side.Controls.Add(artistsButton);

            playlistsButton = MakeNavButton("Playlists", "\uE8A5");
            playlistsButton.Location = new Point(22, 308);
            playlistsButton.Size = new Size(206, 34);
            playlistsButton.Click += delegate {
                playlistList.ClearSelected();
                selectedPlaylistId = "";
                ShowCollection("Playlists");
            };
            side.Controls.Add(playlistsButton);

            statisticsButton = MakeNavButton("Listening Stats", "\uE9D2");
            statisticsButton.Location = new Point(8, 346);
            statisticsButton.Size = new Size(220, 36);
            statisticsButton.Click += delegate { ShowStatistics(); };
            side.Controls.Add(statisticsButton);

            playlistSectionTitle = new Label();
            playlistSectionTitle.Text = "YOUR PLAYLISTS";
            playlistSectionTitle.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            playlistSectionTitle.ForeColor = Muted;
            playlistSectionTitle.AutoSize = true;
            playlistSectionTitle.Location = new Point(15, 401);
            side.Controls.Add(playlistSectionTitle);

            // Plus-only button. The list is the separate, scrollable library of playlists.
            newPlaylistButton = MakeButton("＋", false);
            newPlaylistButton.Font = new Font("Segoe UI", 14F, FontStyle.Regular);
            newPlaylistButton.Location = new Point(194, 389);
            newPlaylistButton.Size = new Size(34, 30);
            newPlaylistButton.FlatAppearance.BorderSize = 0;
            newPlaylistButton.AccessibleName = "Create or import playlist";
            newPlaylistButton.AccessibleRole = AccessibleRole.PushButton;
            newPlaylistButton.Click += delegate { ShowPlaylistCreateMenu(); };
            side.Controls.Add(newPlaylistButton);

            // Each item is owner-drawn at a fixed 34 px. IntegralHeight is off so the list keeps
            // exactly 260 px instead of shrinking to a whole number of rows.
            playlistList = new ListBox();
            playlistList.Location = new Point(8, 424);
            playlistList.Size = new Size(220, 260);
            playlistList.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            playlistList.BackColor = Panel;
            playlistList.ForeColor = UiText;
            playlistList.BorderStyle = BorderStyle.None;
            playlistList.Font = new Font("Segoe UI", 9F);
            playlistList.IntegralHeight = false;
            playlistList.ItemHeight = 34;
            playlistList.DrawMode = DrawMode.OwnerDrawFixed;
            playlistList.DrawItem += DrawPlaylistItem;
            // The selection animation starts before OnPlaylistSelected runs.
            // playlistSelectionTimer, set up at the end of the constructor, repaints it for about
            // 135 ms.
            playlistList.SelectedIndexChanged += delegate { BeginPlaylistSelectionTransition(); OnPlaylistSelected(playlistList, EventArgs.Empty); };
            playlistList.ContextMenuStrip = CreatePlaylistMenu();
            // A right-click selects the playlist under the pointer before the context menu opens,
            // so menu commands act on that row. Right-clicking empty space (index -1) leaves the
            // selection as it was.
            playlistList.MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Right) {
                    int index = playlistList.IndexFromPoint(e.Location);
                    if (index >= 0) {
                        playlistList.SelectedIndex = index;
                    }
                }
            };
            // A second MouseDown handler records the drag source. IndexFromPoint returns -1 over
            // empty space, and any button other than the left one also stores -1, which disables
            // dragging.
            playlistList.MouseDown += delegate(object sender, MouseEventArgs e) {
                playlistDragIndex = e.Button == MouseButtons.Left ? playlistList.IndexFromPoint(e.Location) : -1;
            };
            playlistList.MouseMove += delegate(object sender, MouseEventArgs e) {
                // Dragging starts on the first move with the left button held after a press on a
                // valid row. DoDragDrop runs until the drop completes, and the payload is the row
                // index as a boxed int.
                if (playlistDragIndex < 0 || playlistDragIndex >= playlistList.Items.Count || e.Button != MouseButtons.Left) { return; }
                playlistList.DoDragDrop(playlistDragIndex, DragDropEffects.Move);
            };
            // Releasing the button clears the recorded source so a later move without a press
            // cannot start a drag.
            playlistList.MouseUp += delegate { playlistDragIndex = -1; };
            playlistList.AllowDrop = true;
            // Only payloads carrying an int, such as the row index placed by the drag above, are
            // accepted. Anything else is refused with DragDropEffects.None.
            playlistList.DragEnter += (sender, e) => e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
            playlistList.DragOver += (sender, e) => e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
            playlistList.DragDrop += delegate(object sender, DragEventArgs e) {
                if (!e.Data.GetDataPresent(typeof(int))) { return; }
                int sourceIndex = (int)e.Data.GetData(typeof(int));
                // Drop coordinates arrive in screen space and are converted to list coordinates
                // before hit-testing.
                Point point = playlistList.PointToClient(new Point(e.X, e.Y));
            int targetIndex = playlistList.IndexFromPoint(point);
            // A drop is ignored when either index is off the list or the playlist is dropped onto
            // itself.
            if (sourceIndex < 0 || sourceIndex >= playlistList.Items.Count || targetIndex < 0 || targetIndex >= playlistList.Items.Count || sourceIndex == targetIndex) { return; }

            // Move the dragged playlist into the target's folder and pin scope, then reorder within it.
            Playlist moving = playlistList.Items[sourceIndex] as Playlist, target = playlistList.Items[targetIndex] as Playlist;
            if (moving == null || target == null) { return; }
            // The dragged playlist takes the target's folder and pinned state, so dropping onto a
            // playlist in another folder or pin group moves it into that group.
            moving.FolderId = target.FolderId; moving.IsPinned = target.IsPinned;
            // The scope is every catalog playlist with the same pinned state and the same folder.
            // A null FolderId counts as "" and the comparison ignores case. It is ordered by
            // SortOrder, then by name, so ties keep a stable order before renumbering.
            string movingScopeFolderId = moving.FolderId == null ? "" : moving.FolderId;
            List<Playlist> scoped = catalog.Playlists.Where(item => item.IsPinned == moving.IsPinned && string.Equals(item.FolderId == null ? "" : item.FolderId, movingScopeFolderId, StringComparison.OrdinalIgnoreCase)).OrderBy(item => item.SortOrder).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The dragged playlist is removed first so the target's index is measured without it.
            // If the target is not found, the insertion point falls back to the end of the scope.
            scoped.Remove(moving);
            int targetScopedIndex = scoped.IndexOf(target);
            if (targetScopedIndex < 0) { targetScopedIndex = scoped.Count; }
            // A drop in the lower half of the target row inserts after it. For example, a 34 px
            // row at Top 100 has its midpoint at 117, so a drop at Y 120 turns target index 1 in
            // [A, B, C] into index 2, giving [A, B, moved, C].
            Rectangle targetBounds = playlistList.GetItemRectangle(targetIndex); bool dropBelow = point.Y >= targetBounds.Top + targetBounds.Height / 2; if (dropBelow) { targetScopedIndex++; }
            scoped.Insert(Math.Max(0, Math.Min(scoped.Count, targetScopedIndex)), moving);
            // SortOrder is renumbered 0..n-1 within the scope only, and playlists outside the
            // folder and pin group keep their values.
            for (int index = 0; index < scoped.Count; index++) { scoped[index].SortOrder = index; }
            // The id is captured before LoadPlaylistNames rebuilds the list, because the rebuild
            // loses the selection. SelectPlaylistById then restores it.
            SaveCatalog(); string selectedId = moving.Id; LoadPlaylistNames(); SelectPlaylistById(selectedId); status.Text = "Playlist order updated";
            };
            side.Controls.Add(playlistList);

            settingsButton = MakeNavButton("Settings", "\uE713");
            // Docked to the bottom, the Settings button stays pinned under the absolutely
            // positioned controls whatever the sidebar's height.
            settingsButton.Dock = DockStyle.Bottom;
            settingsButton.Height = 40;
            settingsButton.Click += delegate { ShowSettings(); };
            side.Controls.Add(settingsButton);
            // LayoutSidebar runs on every sidebar resize and once now, after PerformLayout has
            // applied the docking, so the first layout uses real sizes.
            side.Resize += delegate { LayoutSidebar(); };
            side.PerformLayout();
            LayoutSidebar();

            mainPanel = new AmbientGradientPanel(0.045F, 18F, 0.88F, 0.02F);
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.BackColor = Black;
            // The fill panel is added before the sidebar, and the bottom player bar is added
            // later. WinForms docks controls in reverse order of addition, so the bottom and left
            // docks are placed first and mainPanel fills what remains.
            Controls.Add(mainPanel);
            Controls.Add(side);

            headerPanel = new AmbientGradientPanel(0.16F, 0F, 0.88F, 0.04F);
            headerPanel.BackColor = Black;
            mainPanel.Controls.Add(headerPanel);
            // The heading's text also serves as the current view's name. The search box handler
            // compares it with "Search" to decide whether a view switch is needed.
            heading = new AnimatedHeadingLabel();
            heading.Text = "Home";
            heading.Font = new Font("Segoe UI Semibold", 25F, FontStyle.Bold);
            heading.ForeColor = UiText;
            heading.AutoSize = true;
            heading.Location = new Point(0, 0);
            headerPanel.Controls.Add(heading);

            // One search control: field plus a built-in magnifier glyph.
            var searchShell = new RoundedSurfacePanel();
            searchShell.BackColor = Surface;
            searchShell.Location = new Point(420, 3);
            searchShell.Size = new Size(360, 36);
            searchShell.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The local variable hides the field of the same name, so the panel is stored through
            // this. for later layout.
            this.searchShell = searchShell;
            var searchGlyph = new Label();
            searchGlyph.Text = "\uE721";
            searchGlyph.Font = new Font("Segoe MDL2 Assets", 11F);
            searchGlyph.ForeColor = Muted;
            searchGlyph.TextAlign = ContentAlignment.MiddleCenter;
            searchGlyph.Location = new Point(10, 0);
            searchGlyph.Size = new Size(28, 36);
            searchBox = new LocalfyTextBox();
            searchBox.BorderStyle = BorderStyle.None;
            searchBox.BackColor = Surface;
            searchBox.ForeColor = UiText;
            searchBox.Font = new Font("Segoe UI", 9F);
            searchBox.Location = new Point(40, 8);
            searchBox.Size = new Size(300, 20);
            searchBox.AccessibleName = "Search your local music library";
            searchBox.AccessibleDescription = "Search tracks, albums, artists, and playlists in the current local profile. In any Search tab, combine words with filters such as genre:rock, year:2020-2024, format:flac, or is:liked. Put phrases in quotes.";
            searchBox.AccessibleRole = AccessibleRole.Text;
            // suppressSearchRefresh lets code set the text without side effects. Otherwise,
            // non-blank text typed outside the Search view switches to it, and any other change,
            // including clearing the box, refreshes the current list in place.
            searchBox.TextChanged += delegate {
                if (suppressSearchRefresh) { return; }
                if (!string.IsNullOrWhiteSpace(searchBox.Text) && heading.Text != "Search") {
                    ShowLibrary("Search");
                } else {
                    RefreshTracks();
                }
            };
            // The cue banner is set in HandleCreated because EM_SETCUEBANNER needs a window handle
            // and must be sent again if the handle is recreated. A wParam of 1 keeps the cue
            // visible while the box has focus.
            // Where user32 lacks the message (Mono), the box simply shows no cue.
            searchBox.HandleCreated += delegate { try { SendMessage(searchBox.Handle, EM_SETCUEBANNER, new IntPtr(1), "Search · genre:rock"); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { } };
            searchShell.Controls.Add(searchGlyph);
            searchShell.Controls.Add(searchBox);
            headerPanel.Controls.Add(searchShell);
            // The label uses catalog.ProfileName, which was reconciled with the registry at
            // start-up.
            profileButton = MakeButton(ProfileLabel(catalog.ProfileName), false);
            profileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            profileButton.Location = new Point(802, 3);
            profileButton.Size = new Size(118, 36);
            profileButton.AccessibleName = "Manage local profiles";
            profileButton.Click += delegate { ShowProfileMenu(); };
            headerPanel.Controls.Add(profileButton);
            importButton = MakeButton("Add music", true);
            importButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            importButton.Location = new Point(650, 3);
            importButton.Size = new Size(136, 36);
            importButton.AccessibleName = "Add music files or folders";
            importButton.Click += delegate { ImportMusic(); };
            headerPanel.Controls.Add(importButton);

            toolbarPanel = new AmbientGradientPanel(0.055F, 0F, 0.72F, 0.5F);
            toolbarPanel.BackColor = Black;
            mainPanel.Controls.Add(toolbarPanel);

            toolbarKind = new Label();
            toolbarKind.Text = "TRACKS";
            toolbarKind.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            toolbarKind.ForeColor = Muted;
            toolbarKind.AutoSize = true;
            toolbarKind.Location = new Point(1, 12);
            toolbarPanel.Controls.Add(toolbarKind);

            // The status label is fixed at 400 x 18 with ellipsis, so long messages, such as the
            // one set after a playlist reorder, are cut off rather than resizing the toolbar.
            status = new AnimatedFeedbackLabel();
            status.Text = "0 tracks";
            status.Font = new Font("Segoe UI", 8F);
            status.ForeColor = Muted;
            status.AutoSize = false;
            status.AutoEllipsis = true;
            status.Size = new Size(400, 18);
            status.Location = new Point(58, 12);
            toolbarPanel.Controls.Add(status);

            searchTracksTab = MakeButton("Tracks", false);
            searchTracksTab.Size = new Size(66, 29);
            searchTracksTab.Location = new Point(0, 4);
            // Each search tab passes its kind string to SetSearchKind, which is the single place
            // the search kind changes.
            searchTracksTab.Click += delegate { SetSearchKind("Tracks"); };
            toolbarPanel.Controls.Add(searchTracksTab);
            searchAlbumsTab = MakeButton("Albums", false);
            searchAlbumsTab.Size = new Size(68, 29);
            searchAlbumsTab.Location = new Point(70, 4);
            searchAlbumsTab.Click += delegate { SetSearchKind("Albums"); };
            toolbarPanel.Controls.Add(searchAlbumsTab);
            searchArtistsTab = MakeButton("Artists", false);
            searchArtistsTab.Size = new Size(68, 29);
            searchArtistsTab.Location = new Point(142, 4);
            searchArtistsTab.Click += delegate { SetSearchKind("Artists"); };
            toolbarPanel.Controls.Add(searchArtistsTab);
            searchPlaylistsTab = MakeButton("Playlists", false);
            searchPlaylistsTab.Size = new Size(82, 29);
            searchPlaylistsTab.Location = new Point(214, 4);
            searchPlaylistsTab.Click += delegate { SetSearchKind("Playlists"); };
            toolbarPanel.Controls.Add(searchPlaylistsTab);

            playAllButton = MakeButton("Play all", false);
            playAllButton.Size = new Size(82, 29);
            playAllButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            playAllButton.Location = new Point(718, 4);
            // PlayVisible(0) starts from the first row of whatever the visible list currently
            // holds.
            playAllButton.Click += delegate { PlayVisible(0); };
            toolbarPanel.Controls.Add(playAllButton);

            // In Details view a ListView's row height follows the small image list, so 40 x 40
            // images make each track row at least 40 px tall.
            trackImages = new ImageList();
            trackImages.ColorDepth = ColorDepth.Depth32Bit;
            trackImages.ImageSize = new Size(40, 40);
            trackImages.TransparentColor = Color.Transparent;
            tracksView = new ListView();
            tracksView.View = View.Details;
            tracksView.HeaderStyle = ColumnHeaderStyle.None;
            tracksView.FullRowSelect = true;
            tracksView.GridLines = false;
            tracksView.BorderStyle = BorderStyle.None;
            tracksView.BackColor = Black;
            tracksView.ForeColor = UiText;
            tracksView.Font = new Font("Segoe UI", 9F);
            tracksView.HideSelection = false;
            tracksView.MultiSelect = true;
            tracksView.OwnerDraw = true;
            tracksView.SmallImageList = trackImages;
            // The unlabeled 54 px first column holds artwork. The native header is hidden, and the
            // header built by CreateTableHeader below is drawn in its place.
            tracksView.Columns.Add("", 54);
            tracksView.Columns.Add("TITLE", 330);
            tracksView.Columns.Add("ARTIST", 205);
            tracksView.Columns.Add("ALBUM", 205);
            tracksView.Columns.Add("ADDED", 120);
            tracksView.DrawColumnHeader += DrawTrackHeader;
            // With OwnerDraw on in Details view, DrawDefault is turned off here so each cell is
            // painted only by DrawTrackCell.
            tracksView.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) {
                e.DrawDefault = false;
            };
            tracksView.DrawSubItem += DrawTrackCell;
            tracksView.SelectedIndexChanged += delegate { BeginTrackSelectionTransition(); };
            // Double-click plays from the first selected row's index. It does nothing while the
            // list is hidden or a collection view is active.
            tracksView.MouseDoubleClick += delegate(object sender, MouseEventArgs e) {
                if (tracksView.Visible && !showingCollection && tracksView.SelectedItems.Count > 0) {
                    PlayVisible(tracksView.SelectedItems[0].Index);
                }
            };
            // A single left click opens the album only when it lands on an album cell.
            // TrackAtAlbumCell yields null anywhere else, which the hover handler below also uses
            // to choose the cursor.
            tracksView.MouseClick += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { OpenAlbumForTrack(TrackAtAlbumCell(tracksView, e.X, e.Y)); }
            };
            tracksView.MouseMove += delegate(object sender, MouseEventArgs e) {
                tracksView.Cursor = TrackAtAlbumCell(tracksView, e.X, e.Y) == null ? Cursors.Default : Cursors.Hand;
            };
            tracksView.MouseLeave += delegate { tracksView.Cursor = Cursors.Default; };
            tracksView.ContextMenuStrip = CreateTrackMenu();
            // A right-click marks the row under the pointer as selected before the menu opens.
            // Because MultiSelect is on, this adds to an existing selection instead of replacing
            // it.
            tracksView.MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Right) {
                    ListViewItem item = tracksView.GetItemAt(e.X, e.Y);
                    if (item != null) {
                        item.Selected = true;
                    }
                }
            };
            mainPanel.Controls.Add(tracksView);
            tracksColumnHeader = CreateTableHeader(tracksView);
            mainPanel.Controls.Add(tracksColumnHeader);
            tracksColumnHeader.BringToFront();
            tracksView.VisibleChanged += delegate { LayoutTrackColumnHeader(); };

            homePanel = new HomeScrollViewport();
            homePanel.BackColor = Black;
            homePanel.AutoScroll = false;
            homePanel.Visible = true;
            homeContentPanel = new AmbientGradientPanel(0.105F, 22F, 0.86F, 0.04F);
            homeContentPanel.BackColor = Black;
            homeContentPanel.Location = Point.Empty;
            homeScrollBar = new DarkScrollBar(Orientation.Vertical);
            // Home scrolling is manual. The scroll value becomes a negative content offset, so a
            // value of 120 moves the content to y -120 inside the viewport.
            homeScrollBar.ValueChanged += delegate { homePanel.ScrollContentTo(homeContentPanel, -homeScrollBar.Value); };
            homePanel.Controls.Add(homeContentPanel);
            homePanel.Controls.Add(homeScrollBar);
            homeScrollBar.BringToFront();

            // Only starting coordinates are set here. Each title sits 30 px above its 260 px
            // shelf, "Jump back in" and "Recently added" share the same starting spot, and the
            // albums and artists sections follow 308 px apart.
            playedSectionTitle = MakeSectionLabel("Jump back in");
            playedSectionTitle.Location = new Point(0, 4);
            playedShelf = MakeShelf(new Point(0, 34), new Size(800, 260));

            recentSectionTitle = MakeSectionLabel("Recently added");
            recentSectionTitle.Location = new Point(0, 4);
            recentShelf = MakeShelf(new Point(0, 34), new Size(800, 260));

            albumsSectionTitle = MakeSectionLabel("Albums");
            albumsSectionTitle.Location = new Point(0, 302);
            albumShelf = MakeShelf(new Point(0, 332), new Size(800, 260));

            artistsSectionTitle = MakeSectionLabel("Artists");
            artistsSectionTitle.Location = new Point(0, 610);
            artistShelf = MakeShelf(new Point(0, 640), new Size(800, 260));

            // The empty-library card's parts are kept in fields. Only their sizes are fixed here,
            // and their positions are left to the layout code.
            homeEmptyPanel = new AmbientGradientPanel(0.22F, 0F, 0.83F, 0.12F);
            homeEmptyPanel.BackColor = Black;
            var emptyCard = new RoundedSurfacePanel();
            emptyCard.BackColor = Surface;
            emptyCard.Size = new Size(520, 242);
            homeEmptyCard = emptyCard;
            var emptyCardRule = new Panel();
            emptyCardRule.BackColor = Line;
            emptyCardRule.Height = 1;
            homeEmptyRule = emptyCardRule;
            var emptyMark = new LocalfyBrandMark();
            emptyMark.Size = new Size(48, 48);
            homeEmptyMark = emptyMark;
            var emptyCardTitle = new Label();
            emptyCardTitle.Text = "Your library is empty";
            emptyCardTitle.Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold);
            emptyCardTitle.ForeColor = UiText;
            emptyCardTitle.BackColor = Color.Transparent;
            emptyCardTitle.AutoSize = true;
            homeEmptyTitle = emptyCardTitle;
            var emptyCardCopy = new Label();
            emptyCardCopy.Text = "Add audio files or folders to start building your collection.";
            emptyCardCopy.Font = new Font("Segoe UI", 9F);
            emptyCardCopy.ForeColor = Muted;
            emptyCardCopy.BackColor = Color.Transparent;
            emptyCardCopy.AutoSize = false;
            emptyCardCopy.Size = new Size(390, 22);
            emptyCardCopy.AutoEllipsis = true;
            homeEmptyCopy = emptyCardCopy;
            homeEmptyHint = new Label();
            homeEmptyHint.Text = "MP3  ·  AAC  ·  M4A  ·  WAV  ·  FLAC  ·  OGG  ·  OPUS  ·  WMA";
            homeEmptyHint.Font = new Font("Segoe UI", 8.5F);
            homeEmptyHint.ForeColor = LocalfyThemeEngine.Current.TextSecondary;
            homeEmptyHint.BackColor = Color.Transparent;
            homeEmptyHint.AutoSize = false;
            homeEmptyHint.Size = new Size(460, 20);
            homeDropHint = new Label();
            homeDropHint.Text = "You can also drag files or folders into this window.";
            homeDropHint.Font = new Font("Segoe UI", 8.5F);
            homeDropHint.ForeColor = Muted;
            homeDropHint.BackColor = Color.Transparent;
            homeDropHint.AutoSize = false;
            homeDropHint.Size = new Size(460, 20);
            homeImportButton = MakeButton("Choose files", true);
            homeImportButton.Size = new Size(112, 36);
            homeImportButton.Click += delegate { ImportFiles(); };
            homeFolderButton = MakeButton("Choose folder", false);
            homeFolderButton.Size = new Size(122, 36);
            homeFolderButton.Click += delegate { ImportFolder(); };
            // The outline style applies only if MakeButton returned a MotionButton. Any other
            // button type is left as it is.
            MotionButton outlinedFolder = homeFolderButton as MotionButton;
            if (outlinedFolder != null) { outlinedFolder.SetOutlined(true); }
            emptyCard.Controls.Add(homeEmptyRule);
            emptyCard.Controls.Add(homeEmptyMark);
            emptyCard.Controls.Add(homeEmptyTitle);
            emptyCard.Controls.Add(homeEmptyCopy);
            emptyCard.Controls.Add(homeEmptyHint);
            emptyCard.Controls.Add(homeDropHint);
            emptyCard.Controls.Add(homeImportButton);
            emptyCard.Controls.Add(homeFolderButton);
            homeEmptyPanel.Controls.Add(homeEmptyCard);

            homeContentPanel.Controls.Add(playedSectionTitle);
            homeContentPanel.Controls.Add(playedShelf);
            homeContentPanel.Controls.Add(recentSectionTitle);
            homeContentPanel.Controls.Add(recentShelf);
            homeContentPanel.Controls.Add(albumsSectionTitle);
            homeContentPanel.Controls.Add(albumShelf);
            homeContentPanel.Controls.Add(artistsSectionTitle);
            homeContentPanel.Controls.Add(artistShelf);
            homeContentPanel.Controls.Add(homeEmptyPanel);
            WireHomeWheel(homePanel);
            mainPanel.Controls.Add(homePanel);

            collectionPanel = new AmbientGradientPanel(0.09F, 12F, 0.86F, 0.08F);
            collectionPanel.BackColor = Black;
            // Unlike home and settings, the collection view uses the panel's own AutoScroll.
            // Scroll-bar movement checks at once for more cards, and wheel input defers the check
            // through ScheduleCollectionLoadCheck.
            collectionPanel.AutoScroll = true;
            collectionPanel.Visible = false;
            collectionPanel.Scroll += delegate { TryLoadMoreCollectionCards(); };
            collectionPanel.MouseWheel += delegate { ScheduleCollectionLoadCheck(); };
            collectionTitle = new Label();
            collectionTitle.Text = "Albums";
            collectionTitle.Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold);
            collectionTitle.ForeColor = UiText;
            collectionTitle.AutoSize = true;
            collectionTitle.Location = new Point(0, 6);
            collectionSubtitle = new Label();
            collectionSubtitle.Text = "In your library";
            collectionSubtitle.Font = new Font("Segoe UI", 8.5F);
            collectionSubtitle.ForeColor = Muted;
            collectionSubtitle.AutoSize = true;
            collectionSubtitle.Location = new Point(1, 36);
            collectionGrid = new FlowLayoutPanel();
            collectionGrid.Location = new Point(0, 67);
            collectionGrid.Size = new Size(800, 900);
            collectionGrid.BackColor = Black;
            collectionGrid.AutoScroll = false;
            collectionGrid.FlowDirection = FlowDirection.LeftToRight;
            collectionGrid.WrapContents = true;
            collectionGrid.Padding = new Padding(0);
            collectionGrid.Margin = new Padding(0);
            collectionEmpty = new Label();
            collectionEmpty.Text = "No albums in your library yet";
            collectionEmpty.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
            collectionEmpty.ForeColor = Muted;
            collectionEmpty.AutoSize = true;
            collectionEmpty.Location = new Point(0, 92);
            collectionEmpty.Visible = false;
            collectionDetailBackButton = MakeButton("‹  All albums", false);
            collectionDetailBackButton.Visible = false;
            // The back button returns to the artist view when the album was opened from an artist,
            // and otherwise leaves the detail view.
            collectionDetailBackButton.Click += delegate {
                if (collectionDetailReturnToArtist) {
                    ReturnToArtistDetail();
                } else {
                    CloseCollectionDetail();
                }
            };
            collectionDetailHeader = new AmbientGradientPanel(0.12F, 0F, 0.9F, 0.28F);
            collectionDetailHeader.Location = new Point(0, 67);
            collectionDetailHeader.Size = new Size(800, 132);
            collectionDetailHeader.BackColor = Black;
            collectionDetailHeader.Visible = false;
            collectionDetailArtwork = new PictureBox();
            collectionDetailArtwork.Location = new Point(0, 0);
            collectionDetailArtwork.Size = new Size(120, 120);
            collectionDetailArtwork.BackColor = Surface;
            collectionDetailArtwork.SizeMode = PictureBoxSizeMode.Zoom;
            collectionDetailName = new FittedMetadataLabel();
            collectionDetailName.Location = new Point(136, 14);
            collectionDetailName.Size = new Size(470, 38);
            collectionDetailName.Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold);
            collectionDetailName.ForeColor = UiText;
            collectionDetailName.WrapWhenNeeded = true;
            collectionDetailMeta = new FittedMetadataLabel();
            collectionDetailMeta.Location = new Point(138, 55);
            collectionDetailMeta.Size = new Size(470, 23);
            collectionDetailMeta.Font = new Font("Segoe UI", 9F);
            collectionDetailMeta.ForeColor = Muted;
            // Clicking the meta line of an album jumps to that album's artist. It does nothing
            // outside album detail or when the artist is blank, matches tracks by artist ignoring
            // case, and passes the first match alongside the full list.
            collectionDetailMeta.Click += delegate {
                if (collectionDetailKind != "Album" || string.IsNullOrWhiteSpace(collectionDetailArtist)) { return; }
                string artist = collectionDetailArtist;
                List<Track> artistTracks = catalog.Tracks.Where(item => string.Equals(item.Artist, artist, StringComparison.OrdinalIgnoreCase)).ToList();
                if (artistTracks.Count == 0) { return; }
                ShowCollection("Artists");
                OpenCollectionDetail("Artist", artist, artist, artistTracks[0], artistTracks, "");
            };
            collectionDetailMeta.Cursor = Cursors.Hand;
            collectionDetailPlayButton = MakeButton("Play", true);
            collectionDetailPlayButton.Location = new Point(138, 88);
            collectionDetailPlayButton.Size = new Size(90, 34);
            collectionDetailPlayButton.Click += delegate { PlayCollectionDetail(); };
            collectionDetailQueueButton = MakeButton("Add to queue", false);
            collectionDetailQueueButton.Location = new Point(238, 88);
            collectionDetailQueueButton.Size = new Size(120, 34);
            // In artist detail the queue receives OrderArtistTracks(collectionDetailTracks). In
            // every other detail kind it receives VisibleTracks().
            collectionDetailQueueButton.Click += delegate { QueueTracks(string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase) ? OrderArtistTracks(collectionDetailTracks) : VisibleTracks(), false); };
            collectionDetailHeader.Controls.Add(collectionDetailArtwork);
            collectionDetailHeader.Controls.Add(collectionDetailName);
            collectionDetailHeader.Controls.Add(collectionDetailMeta);
            collectionDetailHeader.Controls.Add(collectionDetailPlayButton);
            collectionDetailHeader.Controls.Add(collectionDetailQueueButton);
            collectionDetailList = new ListView();
            collectionDetailList.Location = new Point(0, 210);
            collectionDetailList.Size = new Size(800, 390);
            collectionDetailList.BackColor = Black;
            collectionDetailList.ForeColor = UiText;
            collectionDetailList.BorderStyle = BorderStyle.None;
            collectionDetailList.View = View.Details;
            collectionDetailList.FullRowSelect = true;
            collectionDetailList.HideSelection = false;
            collectionDetailList.MultiSelect = true;
            collectionDetailList.GridLines = false;
            collectionDetailList.ShowGroups = true;
            collectionDetailList.OwnerDraw = true;
            collectionDetailList.Visible = false;
            collectionDetailList.Font = new Font("Segoe UI", 9F);
            collectionDetailList.ContextMenuStrip = CreateTrackMenu();
            collectionDetailList.Columns.Add("#", 44);
            collectionDetailList.Columns.Add("Title", 380);
            collectionDetailList.Columns.Add("Artist", 190);
            collectionDetailList.Columns.Add("Album", 210);
            collectionDetailList.Columns.Add("Added", 110);
            collectionDetailList.DrawColumnHeader += DrawCollectionDetailHeader;
            collectionDetailList.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) {
                e.DrawDefault = false;
            };
            collectionDetailList.DrawSubItem += DrawCollectionDetailCell;
            // In artist detail a double-click opens the row's album instead of playing anything.
            collectionDetailList.MouseDoubleClick += delegate(object sender, MouseEventArgs e) {
                if (string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase)) {
                    ListViewItem item = collectionDetailList.GetItemAt(e.X, e.Y);
                    if (item != null) { OpenArtistAlbum(item.Tag as Track); }
                    return;
                }
                // The artist list's second click opens the album; never play that album until a
                // deliberate double-click on one of its tracks begins a new playback.
                if (suppressAlbumTrackDoubleClickAfterArtistNavigation &&
                    (DateTime.UtcNow - artistAlbumNavigationTimeUtc).TotalMilliseconds <= SystemInformation.DoubleClickTime + 100) {
                    suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
                    return;
                }
                // The flag is cleared on both paths, so at most one double-click is ever swallowed
                // per album navigation.
                suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
                PlayCollectionDetailSelected();
            };
            // In artist detail a single left click on a row already opens its album. The
            // double-click that follows it is what the suppression window above guards against.
            collectionDetailList.MouseClick += delegate(object sender, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left || !string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase)) { return; }
                ListViewItem item = collectionDetailList.GetItemAt(e.X, e.Y); if (item != null) { OpenArtistAlbum(item.Tag as Track); }
            };
            collectionDetailList.MouseMove += delegate(object sender, MouseEventArgs e) {
                bool open = string.Equals(collectionDetailKind, "Artist", StringComparison.OrdinalIgnoreCase) && collectionDetailList.GetItemAt(e.X, e.Y) != null;
                collectionDetailList.Cursor = open ? Cursors.Hand : Cursors.Default;
            };
            collectionDetailList.MouseLeave += delegate { collectionDetailList.Cursor = Cursors.Default; };
            collectionDetailList.MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Right) {
                    ListViewItem item = collectionDetailList.GetItemAt(e.X, e.Y);
                    if (item != null) { item.Selected = true; }
                }
            };
            collectionPanel.Controls.Add(collectionTitle);
            collectionPanel.Controls.Add(collectionSubtitle);
            collectionPanel.Controls.Add(collectionGrid);
            collectionPanel.Controls.Add(collectionEmpty);
            collectionPanel.Controls.Add(collectionDetailBackButton);
            collectionPanel.Controls.Add(collectionDetailHeader);
            collectionPanel.Controls.Add(collectionDetailList);
            mainPanel.Controls.Add(collectionPanel);
            // The detail list is laid out again each time it is shown or hidden, so it fits the
            // panel at that moment.
            collectionDetailList.VisibleChanged += delegate { LayoutCollectionDetail(); };

            settingsPanel = new AmbientGradientPanel(0.08F, 0F, 0.9F, 0.08F);
            settingsPanel.BackColor = Black;
            settingsPanel.AutoScroll = false;
            settingsPanel.Visible = false;
            settingsContentPanel = new AmbientGradientPanel(0.055F, 12F, 0.88F, 0.12F);
            settingsContentPanel.BackColor = Black;
            settingsContentPanel.Location = Point.Empty;
            settingsScrollBar = new DarkScrollBar(Orientation.Vertical);
            // Settings scroll manually, the same way home does, by moving the content panel's Top
            // to minus the scroll value.
            settingsScrollBar.ValueChanged += delegate {
                if (settingsContentPanel != null) { settingsContentPanel.Top = -settingsScrollBar.Value; }
            };
            settingsTitle = new Label();
            settingsTitle.Text = "Localfy on this PC";
            settingsTitle.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
            settingsTitle.ForeColor = UiText;
            settingsTitle.BackColor = Color.Transparent;
            settingsTitle.AutoSize = true;
            settingsTitle.Location = new Point(0, 4);
            settingsSubtitle = new Label();
            settingsSubtitle.Text = "Your Localfy library and preferences";
            settingsSubtitle.Font = new Font("Segoe UI", 9F);
            settingsSubtitle.ForeColor = Muted;
            settingsSubtitle.BackColor = Color.Transparent;
            settingsSubtitle.AutoSize = true;
            settingsSubtitle.Location = new Point(1, 38);
            settingsContentPanel.Controls.Add(settingsTitle);
            settingsContentPanel.Controls.Add(settingsSubtitle);
            // Cards are created in a fixed order, and the grouping block below consumes them in
            // that same order. Inserting or removing a card means the section counts must change
            // too.
            settingsCards.Add(CreateSettingsCard("Local profiles", "Switch, rename, or create profiles on this PC.", "Manage", delegate { ShowProfileMenu(); }));
            settingsCards.Add(CreateSettingsCard("Appearance", ThemeDescription(), "Customize", delegate { OpenThemeCustomizer(); }));
            settingsCards.Add(CreateSettingsCard("Localfy-managed audio", "Legacy imports and restored backups are stored here. New music stays in its original location.", "Open folder", delegate {
                // If Explorer cannot be started, the exception is swallowed and the click simply
                // does nothing.
                try { Process.Start("explorer.exe", musicRoot); } catch { }
            }));
            settingsCards.Add(CreateSettingsCard("Library health", "Review missing tracks, duplicate candidates, and safe repair options.", "Review", delegate { ShowLibraryHealth(); }));
            settingsCards.Add(CreateSettingsCard("Duplicate review", "Compare exact and possible matches. Localfy never deletes these automatically.", "Review", delegate { ShowDuplicateReview(); }));
            settingsCards.Add(CreateSettingsCard("Back up library", "Export this profile, playlists, history, artwork, and audio files into a ZIP archive.", "Back up", delegate { BackupLibrary(); }));
            settingsCards.Add(CreateSettingsCard("Restore library", "Restore a backup after saving a safety copy of the current library.", "Restore", delegate { RestoreLibrary(); }));
            settingsCards.Add(CreateSettingsCard("Library protection", "Optional encryption for library details and managed music on this Windows account.", "Configure", delegate { ShowLibraryProtection(); }));
            settingsCards.Add(CreateSettingsCard("Keyboard shortcuts", "Playback, navigation, search, and library shortcuts.", "View", delegate { ShowKeyboardShortcuts(); }));
            settingsCards.Add(CreateSettingsCard("Crash reports", "Off by default. Review encrypted local reports before sharing with support.", "Configure", delegate { ShowCrashReports(); }));
            // The description is chosen once from ProductMetrics.Enabled. The card is kept in a
            // field so it can still be reached after construction.
            productMetricsSettingsCard = CreateSettingsCard(
                "Product metrics",
                ProductMetrics.Enabled
                    ? "Optional install and usage metrics are on for this Windows account."
                    : "Optional install and usage metrics are off.",
                "Configure",
                delegate { ShowProductMetrics(); });
            settingsCards.Add(productMetricsSettingsCard);
            weeklyListeningGoalSettingsCard = CreateSettingsCard(
                "Weekly listening goal",
                "Set a personal target using on-device listening history.",
                "Set goal",
                delegate { ShowListeningGoalSettings(); });
            settingsCards.Add(weeklyListeningGoalSettingsCard);
            settingsCards.Add(CreateSettingsCard("Playback bookmarks", "Save a position and note in a long track or mix.", "Open", delegate { ShowPlaybackBookmarks(); }));
            settingsCards.Add(CreateSettingsCard("Sleep timer", "Stop playback after a duration or at the end of this album.", "Configure", delegate { ShowSleepTimer(); }));
            settingsCards.Add(CreateSettingsCard("Volume matching", "Use ReplayGain tags at playback time; audio files are never changed.", "Configure", delegate { ShowVolumeMatching(); }));
            settingsCards.Add(CreateSettingsCard("Audio output", "Choose headphones, speakers, or another Windows playback device for this profile.", "Choose", delegate { ShowAudioOutputSettings(); }));
            settingsCards.Add(CreateSettingsCard("Playback effects", "Gapless playback, optional crossfade, and a 10-band equalizer.", "Configure", delegate { ShowPlaybackEffects(); }));
            settingsCards.Add(CreateSettingsCard("Portable mode", "Prepare a folder with Localfy and a copy of this profile and library.", "Prepare", delegate { ShowPortableMode(); }));

            {
                string[] topLevelTitles = new string[] {
                    "PROFILE & APPEARANCE",
                    "LIBRARY",
                    "BACKUP & RESTORE",
                    "HELP",
                    "PLAYBACK & PORTABILITY"
                };
                // nextCard is shared across all sections. Each heading is followed by the next
                // settingsSectionCardCounts[section] cards. The counts must not sum to more than
                // the eighteen cards created above or indexing throws, and any cards beyond the
                // sum are never added.
                int nextCard = 0;
                for (int section = 0; section < topLevelTitles.Length; section++) {
                    // Inside this block the local heading hides the form's heading field. The
                    // braces keep that local from leaking into the rest of the constructor.
                    Label heading = new Label();
                    heading.Text = topLevelTitles[section];
                    heading.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
                    heading.ForeColor = Muted;
                    heading.BackColor = Color.Transparent;
                    heading.AutoSize = false;
                    heading.TextAlign = ContentAlignment.MiddleLeft;
                    heading.UseMnemonic = false;
                    settingsSectionHeaders.Add(heading);
                    settingsContentPanel.Controls.Add(heading);
                    for (int cardInSection = 0; cardInSection < settingsSectionCardCounts[section]; cardInSection++) {
                        settingsContentPanel.Controls.Add(settingsCards[nextCard++]);
                    }
                }
            }
            settingsPanel.Controls.Add(settingsContentPanel);
            settingsPanel.Controls.Add(settingsScrollBar);
            settingsScrollBar.BringToFront();
            mainPanel.Controls.Add(settingsPanel);

            statisticsPanel = new AmbientGradientPanel(0.13F, 0F, 0.88F, 0.08F);
            statisticsPanel.BackColor = Black;
            statisticsPanel.AutoScroll = false;
            statisticsPanel.Visible = false;
            var statisticsTitle = new Label();
            statisticsTitle.Text = "Listening history";
            statisticsTitle.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
            statisticsTitle.ForeColor = UiText;
            statisticsTitle.BackColor = Color.Transparent;
            statisticsTitle.AutoSize = true;
            statisticsTitle.Location = new Point(0, 4);
            var statisticsSubtitle = new Label();
            statisticsSubtitle.Text = "Tracked after meaningful playback · recent history keeps up to 10,000 sessions";
            statisticsSubtitle.Font = new Font("Segoe UI", 9F);
            statisticsSubtitle.ForeColor = Muted;
            statisticsSubtitle.BackColor = Color.Transparent;
            statisticsSubtitle.AutoSize = false;
            statisticsSubtitle.AutoEllipsis = true;
            statisticsSubtitle.Location = new Point(1, 40);
            statisticsSubtitle.Size = new Size(480, 20);
            this.statisticsSubtitle = statisticsSubtitle;
            statisticsClearButton = MakeButton("Clear history", false);
            statisticsClearButton.Size = new Size(112, 34);
            statisticsClearButton.Click += delegate { ClearListeningHistory(); };
            statisticsPanel.Controls.Add(statisticsTitle);
            statisticsPanel.Controls.Add(statisticsSubtitle);
            statisticsPanel.Controls.Add(statisticsClearButton);

            string[] metricTitles = new string[] { "TRACKED PLAYS", "TIME LISTENED", "TRACKS IN HISTORY" };
            // The loop length comes from statisticsMetrics, so metricTitles must have at least
            // that many entries. Each value label is kept in statisticsMetricValues for later
            // updates.
            for (int index = 0; index < statisticsMetrics.Length; index++) {
                var metric = new RoundedSurfacePanel();
                metric.BackColor = Surface;
                var titleLabel = new Label();
                titleLabel.Text = metricTitles[index];
                titleLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
                titleLabel.ForeColor = Muted;
                titleLabel.BackColor = Color.Transparent;
                titleLabel.AutoSize = false;
                titleLabel.TextAlign = ContentAlignment.MiddleLeft;
                var valueLabel = new Label();
                valueLabel.Text = "0";
                valueLabel.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
                valueLabel.ForeColor = UiText;
                valueLabel.BackColor = Color.Transparent;
                valueLabel.AutoSize = false;
                valueLabel.TextAlign = ContentAlignment.MiddleLeft;
                valueLabel.AutoEllipsis = true;
                metric.Controls.Add(titleLabel);
                metric.Controls.Add(valueLabel);
                statisticsMetrics[index] = metric;
                statisticsMetricValues[index] = valueLabel;
                statisticsPanel.Controls.Add(metric);
            }

            var trendCard = new RoundedSurfacePanel();
            trendCard.BackColor = Surface;
            statisticsTrendCard = trendCard;
            var trendHeading = new Label();
            trendHeading.Text = "Listening time · past 7 days";
            trendHeading.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            trendHeading.ForeColor = UiText;
            trendHeading.BackColor = Color.Transparent;
            trendHeading.AutoSize = false;
            trendHeading.TextAlign = ContentAlignment.MiddleLeft;
            statisticsTrendHeading = trendHeading;
            var trendGraph = new Panel();
            trendGraph.BackColor = Surface;
            statisticsTrendGraph = trendGraph;
            // The trend graph has no content of its own. Every repaint is delegated to
            // DrawStatisticsTrend.
            trendGraph.Paint += delegate (object sender, PaintEventArgs e) { DrawStatisticsTrend(e); };
            trendCard.Controls.Add(trendHeading);
            trendCard.Controls.Add(trendGraph);
            string[] trendModes = new string[] { "Day", "Week", "Month", "Favorites" };
            for (int index = 0; index < trendModes.Length; index++) {
                // The mode is copied into a local declared inside the loop. A for loop's index
                // variable is shared across iterations, so a lambda that captured index would see
                // its final value.
                string selectedMode = trendModes[index];
                statisticsTrendButtons[index] = MakeButton(selectedMode, false);
                statisticsTrendButtons[index].Click += delegate {
                    statisticsTrendMode = selectedMode;
                    RefreshStatistics();
                };
                trendCard.Controls.Add(statisticsTrendButtons[index]);
            }
            statisticsPanel.Controls.Add(statisticsTrendCard);

            // Each list card's parts are unpacked into separate fields so the refresh code can
            // reach the heading, content, scroll bar and empty label directly.
            StatisticsListCard topListCard = CreateStatisticsListCard("Most played");
            statisticsTopCard = topListCard.Panel;
            statisticsTopHeading = topListCard.Heading;
            statisticsTopContent = topListCard.Content;
            statisticsTopScrollBar = topListCard.ScrollBar;
            statisticsTopEmpty = topListCard.Empty;
            StatisticsListCard recentListCard = CreateStatisticsListCard("Recently played");
            statisticsRecentCard = recentListCard.Panel;
            statisticsRecentHeading = recentListCard.Heading;
            statisticsRecentContent = recentListCard.Content;
            statisticsRecentScrollBar = recentListCard.ScrollBar;
            statisticsRecentEmpty = recentListCard.Empty;
            string[] topModes = new string[] { "Tracks", "Artists", "Albums" };
            for (int index = 0; index < topModes.Length; index++) {
                string selectedMode = topModes[index];
                statisticsTopModeButtons[index] = MakeButton(selectedMode, false);
                statisticsTopModeButtons[index].Click += delegate {
                    statisticsTopMode = selectedMode;
                    RefreshStatistics();
                };
                statisticsTopCard.Controls.Add(statisticsTopModeButtons[index]);
            }
            string[] recentModes = new string[] { "Plays", "Favorites" };
            for (int index = 0; index < recentModes.Length; index++) {
                string selectedMode = recentModes[index];
                statisticsRecentModeButtons[index] = MakeButton(selectedMode, false);
                statisticsRecentModeButtons[index].Click += delegate {
                    statisticsRecentMode = selectedMode;
                    RefreshStatistics();
                };
                statisticsRecentCard.Controls.Add(statisticsRecentModeButtons[index]);
            }
            statisticsPanel.Controls.Add(statisticsTopCard);
            statisticsPanel.Controls.Add(statisticsRecentCard);
            mainPanel.Controls.Add(statisticsPanel);

            nowPlayingPanel = new ArtworkBackdropPanel(0.34F, 0F, 0.72F, 0.35F);
            nowPlayingPanel.BackColor = Black;
            nowPlayingPanel.Visible = false;
            nowPlayingPanel.TabStop = false;
            nowPlayingArtwork = new PictureBox();
            nowPlayingArtwork.BackColor = Surface;
            nowPlayingArtwork.SizeMode = PictureBoxSizeMode.Zoom;
            nowPlayingArtwork.TabStop = false;
            nowPlayingArtwork.AccessibleName = "Current track artwork";
            nowPlayingTitle = new FittedMetadataLabel();
            nowPlayingTitle.Text = "Nothing playing";
            nowPlayingTitle.Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold);
            nowPlayingTitle.ForeColor = UiText;
            nowPlayingTitle.WrapWhenNeeded = true;
            nowPlayingTitle.BackColor = Color.Transparent;
            nowPlayingArtist = new FittedMetadataLabel();
            nowPlayingArtist.Text = "Select a track from your library";
            nowPlayingArtist.Font = new Font("Segoe UI", 12F);
            nowPlayingArtist.ForeColor = LocalfyThemeEngine.Current.TextSecondary;
            nowPlayingArtist.WrapWhenNeeded = true;
            nowPlayingArtist.BackColor = Color.Transparent;
            nowPlayingAlbum = new FittedMetadataLabel();
            nowPlayingAlbum.Text = "";
            nowPlayingAlbum.Font = new Font("Segoe UI", 9F);
            nowPlayingAlbum.ForeColor = Muted;
            nowPlayingAlbum.WrapWhenNeeded = true;
            nowPlayingAlbum.BackColor = Color.Transparent;
            nowPlayingFavoriteButton = MakeIconButton("\uE00B", "Add to Liked Songs", false, false);
            // The font that MakeIconButton assigned is kept, replaced with a larger glyph font,
            // and then disposed so it is not leaked.
            Font nowPlayingFavoriteFont = nowPlayingFavoriteButton.Font; nowPlayingFavoriteButton.Font = new Font("Segoe MDL2 Assets", 17F); if (nowPlayingFavoriteFont != null) { nowPlayingFavoriteFont.Dispose(); }
            ((MotionButton)nowPlayingFavoriteButton).SetTransparentWhenIdle(true);
            nowPlayingFavoriteButton.Click += delegate { Track currentTrack = CurrentTrack(); if (currentTrack != null) { ToggleFavorite(currentTrack); } };
            nowPlayingShuffleButton = MakeIconButton("\uE8B1", "Shuffle", false, false);
            // Shuffle toggles at once, both button sets are refreshed through ApplyPlaybackModes,
            // and the mode is saved immediately, the same as the player bar's shuffle button.
            nowPlayingShuffleButton.Click += delegate {
                shuffle = !shuffle;
                ApplyPlaybackModes();
                SavePlaybackState();
            };
            nowPlayingPreviousButton = MakeIconButton("\uE892", "Previous track", false, false);
            nowPlayingPreviousButton.Click += delegate { PreviousTrack(); };
            nowPlayingPlayButton = MakeIconButton("\uE768", "Play or pause", true, true);
            nowPlayingPlayButton.Click += delegate { TogglePlay(); };
            nowPlayingNextButton = MakeIconButton("\uE893", "Next track", false, false);
            nowPlayingNextButton.Click += delegate { NextTrack(); };
            nowPlayingRepeatButton = MakeIconButton("\uE8EE", "Repeat off", false, false);
            nowPlayingRepeatButton.Click += delegate { CycleRepeatMode(); };
            nowPlayingQueueButton = MakeButton("Queue", false);
            nowPlayingQueueButton.AccessibleName = "Open playback queue";
            nowPlayingQueueButton.Click += delegate { ShowQueue(); };
            nowPlayingBookmarksButton = MakeButton("Bookmarks", false);
            nowPlayingBookmarksButton.AccessibleName = "Open playback bookmarks";
            nowPlayingBookmarksButton.Click += delegate { ShowPlaybackBookmarks(); };
            nowPlayingSleepButton = MakeButton("Sleep timer", false);
            nowPlayingSleepButton.AccessibleName = "Configure the sleep timer";
            nowPlayingSleepButton.Click += delegate { ShowSleepTimer(); };
            nowPlayingLyricsButton = MakeButton("Lyrics", false);
            nowPlayingLyricsButton.AccessibleName = "Show synchronized lyrics";
            nowPlayingLyricsButton.Click += delegate { ToggleLyricsView(); };
            nowPlayingFullscreenButton = MakeButton("Full screen", false);
            nowPlayingFullscreenButton.AccessibleName = "Open full-screen Now Playing";
            nowPlayingFullscreenButton.Click += delegate { EnterFullscreenNowPlaying(); };
            nowPlayingMiniButton = MakeButton("Mini player", false);
            nowPlayingMiniButton.AccessibleName = "Open the mini player";
            nowPlayingMiniButton.Click += delegate { OpenMiniPlayer(); };
            fullscreenExitButton = MakeButton("Exit full screen", false);
            fullscreenExitButton.AccessibleName = "Exit full-screen Now Playing";
            fullscreenExitButton.Visible = false;
            fullscreenExitButton.Click += delegate { ExitFullscreenNowPlaying(); };
            nowPlayingElapsedLabel = new Label();
            nowPlayingElapsedLabel.Text = "0:00";
            nowPlayingElapsedLabel.Font = new Font("Segoe UI", 8F);
            nowPlayingElapsedLabel.ForeColor = Muted;
            nowPlayingElapsedLabel.AutoSize = false;
            nowPlayingElapsedLabel.TextAlign = ContentAlignment.MiddleRight;
            nowPlayingDurationLabel = new Label();
            nowPlayingDurationLabel.Text = "0:00";
            nowPlayingDurationLabel.Font = new Font("Segoe UI", 8F);
            nowPlayingDurationLabel.ForeColor = Muted;
            nowPlayingDurationLabel.AutoSize = false;
            nowPlayingDurationLabel.TextAlign = ContentAlignment.MiddleLeft;
            nowPlayingTimelineSurface = new RoundedSurfacePanel();
            nowPlayingTimelineSurface.BackColor = Color.Transparent;
            nowPlayingTimelineSurface.ShowSurface = false;
            nowPlayingTimelineSurface.Visible = true;
            nowPlayingTimelineSurface.TabStop = false;
            nowPlayingElapsedLabel.BackColor = Color.Transparent;
            nowPlayingDurationLabel.BackColor = Color.Transparent;
            nowPlayingProgressBar = new PlaybackSeekBar();
            nowPlayingProgressBar.Minimum = 0;
            // Seek bars run from 0 to 1000, so their value is thousandths of the track.
            nowPlayingProgressBar.Maximum = 1000;
            nowPlayingProgressBar.Value = 0;
            nowPlayingProgressBar.BackColor = Color.Transparent;
            nowPlayingProgressBar.AutoSize = false;
            nowPlayingProgressBar.AccessibleName = "Seek through the current track";
            nowPlayingProgressBar.MouseDown += delegate { BeginLyricsSeek(); };
            // Dragging only previews the position: it mirrors the value to the player bar, updates
            // elapsed labels and lyrics, and never seeks. For example, a 200 s track at value 250
            // gives 50 s, shown as "0:50".
            nowPlayingProgressBar.Scroll += delegate {
                progressBar.Value = nowPlayingProgressBar.Value;
                if (currentDuration > 0d) {
                    double target = currentDuration * nowPlayingProgressBar.Value / nowPlayingProgressBar.Maximum;
                    nowPlayingElapsedLabel.Text = FormatTime(target);
                    elapsedLabel.Text = nowPlayingElapsedLabel.Text;
                    UpdateLyricsAtPosition(target, true);
                }
                RefreshMiniPlayerProgress();
            };
            // The keys checked are the ones a track bar moves with: the arrows, PageUp (Prior),
            // PageDown (Next), Home and End. The key-down starts a lyrics seek, and the matching
            // key-up commits it through CommitSeek.
            nowPlayingProgressBar.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) { BeginLyricsSeek(); } };
            // The actual seek happens once, on release, through CommitSeek, rather than on every
            // Scroll event.
            nowPlayingProgressBar.MouseUp += delegate { CommitSeek(); };
            nowPlayingProgressBar.KeyUp += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) { CommitSeek(); } };
            nowPlayingTimelineSurface.Controls.Add(nowPlayingElapsedLabel);
            nowPlayingTimelineSurface.Controls.Add(nowPlayingProgressBar);
            nowPlayingTimelineSurface.Controls.Add(nowPlayingDurationLabel);
            nowPlayingPanel.Controls.Add(nowPlayingArtwork);
            nowPlayingPanel.Controls.Add(nowPlayingTitle);
            nowPlayingPanel.Controls.Add(nowPlayingArtist);
            nowPlayingPanel.Controls.Add(nowPlayingAlbum);
            nowPlayingPanel.Controls.Add(nowPlayingFavoriteButton);
            nowPlayingPanel.Controls.Add(nowPlayingShuffleButton);
            nowPlayingPanel.Controls.Add(nowPlayingPreviousButton);
            nowPlayingPanel.Controls.Add(nowPlayingPlayButton);
            nowPlayingPanel.Controls.Add(nowPlayingNextButton);
            nowPlayingPanel.Controls.Add(nowPlayingRepeatButton);
            nowPlayingPanel.Controls.Add(nowPlayingQueueButton);
            nowPlayingPanel.Controls.Add(nowPlayingSleepButton);
            nowPlayingPanel.Controls.Add(nowPlayingBookmarksButton);
            nowPlayingPanel.Controls.Add(nowPlayingLyricsButton);
            nowPlayingPanel.Controls.Add(nowPlayingFullscreenButton);
            nowPlayingPanel.Controls.Add(nowPlayingMiniButton);
            nowPlayingPanel.Controls.Add(nowPlayingTimelineSurface);
            mainPanel.Controls.Add(nowPlayingPanel);
            mainPanel.Controls.Add(fullscreenExitButton);

            lyricsPanel = new AmbientGradientPanel(0.18F, 0F, 0.52F, 0.24F);
            lyricsPanel.BackColor = Black;
            lyricsPanel.Visible = false;

            lyricsTrackTitle = new FittedMetadataLabel();
            lyricsTrackTitle.Text = "Nothing playing";
            lyricsTrackTitle.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
            lyricsTrackTitle.ForeColor = UiText;
            lyricsTrackTitle.TextAlign = ContentAlignment.MiddleCenter;
            lyricsTrackTitle.WrapWhenNeeded = true;
            lyricsTrackArtist = new FittedMetadataLabel();
            lyricsTrackArtist.Text = "";
            lyricsTrackArtist.Font = new Font("Segoe UI", 9F);
            lyricsTrackArtist.ForeColor = Muted;
            lyricsTrackArtist.TextAlign = ContentAlignment.MiddleCenter;
            lyricsTrackArtist.WrapWhenNeeded = true;

            lyricsViewport = new AmbientGradientPanel(0.1F, 0F, 0.5F, 0.22F);
            lyricsViewport.BackColor = Black;
            lyricsContent = new AmbientGradientPanel(0.075F, 0F, 0.52F, 0.3F);
            lyricsContent.BackColor = Black;
            lyricsContent.Location = Point.Empty;
            lyricsScrollBar = new DarkScrollBar(Orientation.Vertical);
            lyricsScrollBar.ValueChanged += delegate {
                if (lyricsContent != null) { lyricsContent.Top = -lyricsScrollBar.Value; }
            };
            // Grabbing the lyrics scroll bar cancels any running auto-scroll so the user's drag is
            // not overridden.
            lyricsScrollBar.MouseDown += delegate {
                lyricsScrollAnimating = false;
            };
            lyricsViewport.Controls.Add(lyricsContent);
            lyricsViewport.Controls.Add(lyricsScrollBar);
            lyricsScrollBar.BringToFront();

            lyricsEmptyState = new AmbientGradientPanel(0.12F, 0F, 0.5F, 0.38F);
            lyricsEmptyState.BackColor = Black;
            lyricsEmptyTitle = new Label();
            lyricsEmptyTitle.Text = "No lyrics for this track";
            lyricsEmptyTitle.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            lyricsEmptyTitle.ForeColor = UiText;
            lyricsEmptyTitle.BackColor = Color.Transparent;
            lyricsEmptyTitle.TextAlign = ContentAlignment.MiddleCenter;
            lyricsEmptyTitle.AutoSize = false;
            lyricsEmptyCopy = new Label();
            lyricsEmptyCopy.Text = "Localfy looks for a matching .lrc file beside your music. You can also choose one here.";
            lyricsEmptyCopy.Font = new Font("Segoe UI", 9F);
            lyricsEmptyCopy.ForeColor = Muted;
            lyricsEmptyCopy.BackColor = Color.Transparent;
            lyricsEmptyCopy.TextAlign = ContentAlignment.MiddleCenter;
            lyricsEmptyCopy.AutoSize = false;
            lyricsEmptyCopy.AutoEllipsis = true;
            lyricsChooseButton = MakeButton("Choose .lrc file", true);
            lyricsChooseButton.Size = new Size(132, 36);
            lyricsChooseButton.Click += delegate { ChooseLyricsFile(); };
            lyricsEditButton = MakeButton("Edit LRC", false);
            lyricsEditButton.Size = new Size(96, 32);
            lyricsEditButton.Visible = false;
            lyricsEditButton.Click += delegate { EditCurrentLyrics(); };
            lyricsEmptyState.Controls.Add(lyricsEmptyTitle);
            lyricsEmptyState.Controls.Add(lyricsEmptyCopy);
            lyricsEmptyState.Controls.Add(lyricsChooseButton);
            lyricsPanel.Controls.Add(lyricsTrackTitle);
            lyricsPanel.Controls.Add(lyricsTrackArtist);
            lyricsPanel.Controls.Add(lyricsEditButton);
            lyricsPanel.Controls.Add(lyricsViewport);
            lyricsPanel.Controls.Add(lyricsEmptyState);
            mainPanel.Controls.Add(lyricsPanel);

            emptyPanel = new AmbientGradientPanel(0.17F, 0F, 0.72F, 0.17F);
            emptyPanel.BackColor = Black;
            var emptyRule = new Panel();
            emptyRule.BackColor = AccentBright;
            emptyRule.Size = new Size(28, 2);
            emptyTitle = new Label();
            emptyTitle.Text = "No tracks yet";
            emptyTitle.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            emptyTitle.ForeColor = UiText;
            emptyTitle.BackColor = Color.Transparent;
            emptyTitle.AutoSize = true;
            emptyTitle.TextAlign = ContentAlignment.MiddleCenter;
            emptyCopy = new Label();
            emptyCopy.Text = "Add audio files from your PC to build your library.";
            emptyCopy.Font = new Font("Segoe UI", 9F);
            emptyCopy.ForeColor = Muted;
            emptyCopy.BackColor = Color.Transparent;
            emptyCopy.AutoSize = true;
            emptyCopy.TextAlign = ContentAlignment.MiddleCenter;
            emptyAction = MakeButton("Import music", true);
            emptyAction.Size = new Size(126, 34);
            // One button serves several empty states, checked in this order: leave the selected
            // playlist, then clear a non-blank search, then leave Liked Songs for the library, and
            // only otherwise import music. For example, an empty search inside Liked Songs clears
            // the search first.
            emptyAction.Click += delegate {
                if (!string.IsNullOrEmpty(selectedPlaylistId)) {
                    playlistList.ClearSelected();
                    selectedPlaylistId = "";
                    ShowLibrary("Library");
                    return;
                }
                if (!string.IsNullOrWhiteSpace(searchBox.Text)) {
                    searchBox.Clear();
                    searchBox.Focus();
                    return;
                }
                if (showingFavorites) {
                    ShowLibrary("Your Library");
                    return;
                }
                ImportMusic();
            };
            emptyPanel.Controls.Add(emptyRule);
            emptyPanel.Controls.Add(emptyTitle);
            emptyPanel.Controls.Add(emptyCopy);
            emptyPanel.Controls.Add(emptyAction);
            mainPanel.Controls.Add(emptyPanel);

            playerBar = new ArtworkBackdropPanel(0.045F, 18F, 0.88F, 0.02F);
            // Added after both mainPanel and the sidebar, the player bar is docked first and spans
            // the full window width beneath them.
            playerBar.Dock = DockStyle.Bottom;
            playerBar.Height = 112;
            playerBar.BackColor = Panel;
            playerBar.Padding = Padding.Empty;
            playerBar.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(LocalfyThemeEngine.Current.Border)) { e.Graphics.DrawLine(pen, 0, 0, playerBar.ClientSize.Width, 0); } };
            Controls.Add(playerBar);

            playerArtwork = new PictureBox();
            playerArtwork.Location = new Point(16, 22);
            playerArtwork.Size = new Size(60, 60);
            playerArtwork.BackColor = Surface;
            playerArtwork.SizeMode = PictureBoxSizeMode.Zoom;
            nowTitle = new FittedMetadataLabel();
            nowTitle.Text = "Nothing playing";
            nowTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            nowTitle.ForeColor = UiText;
            nowTitle.Size = new Size(220, 22);
            nowTitle.Location = new Point(82, 20);
            nowTitle.WrapWhenNeeded = true;
            nowTitle.BackColor = Color.Transparent;
            nowArtist = new FittedMetadataLabel();
            nowArtist.Text = "Select a track to play";
            nowArtist.Font = new Font("Segoe UI", 8F);
            nowArtist.ForeColor = Muted;
            nowArtist.Size = new Size(220, 20);
            nowArtist.Location = new Point(83, 43);
            nowArtist.BackColor = Color.Transparent;
            nowAlbum = new FittedMetadataLabel();
            nowAlbum.Text = "";
            nowAlbum.Font = new Font("Segoe UI", 7.5F);
            nowAlbum.ForeColor = Muted;
            nowAlbum.Size = new Size(220, 16);
            nowAlbum.Location = new Point(83, 61);
            nowAlbum.BackColor = Color.Transparent;
            nowAlbum.Visible = false;
            playbackActivityMark = new PlaybackActivityMark();
            // The guard stops relayout before progressBar exists, because it is only created
            // further down and LayoutPlaybackBar depends on the bar's controls.
            nowTitle.TextChanged += delegate { if (progressBar != null) { LayoutPlaybackBar(); } };
            nowArtist.TextChanged += delegate { if (progressBar != null) { LayoutPlaybackBar(); } };
            nowAlbum.TextChanged += delegate { if (progressBar != null) { LayoutPlaybackBar(); } };
            favoriteButton = MakeIconButton("\uE00B", "Add to Liked Songs", false, false);
            // The same font swap as the Now Playing favourite button: keep the original, assign a
            // larger glyph font, and dispose the original.
            Font playerFavoriteFont = favoriteButton.Font; favoriteButton.Font = new Font("Segoe MDL2 Assets", 15F); if (playerFavoriteFont != null) { playerFavoriteFont.Dispose(); }
            ((MotionButton)favoriteButton).SetTransparentWhenIdle(true);
            favoriteButton.Visible = false;
            favoriteButton.Click += delegate { Track currentTrack = CurrentTrack(); if (currentTrack != null) { ToggleFavorite(currentTrack); } };
            playerBar.Controls.Add(favoriteButton);
            playerBar.Controls.Add(playerArtwork);
            playerBar.Controls.Add(nowTitle);
            playerBar.Controls.Add(nowArtist);
            playerBar.Controls.Add(nowAlbum);
            playerBar.Controls.Add(playbackActivityMark);
            previousButton = MakeIconButton("\uE892", "Previous track", false, false);
            previousButton.Click += delegate { PreviousTrack(); };
            playerBar.Controls.Add(previousButton);
            playButton = MakeIconButton("\uE768", "Play or pause", true, true);
            playButton.Click += delegate { TogglePlay(); };
            playerBar.Controls.Add(playButton);
            nextButton = MakeIconButton("\uE893", "Next track", false, false);
            nextButton.Click += delegate { NextTrack(); };
            playerBar.Controls.Add(nextButton);
            shuffleButton = MakeIconButton("\uE8B1", "Shuffle", false, false);
            shuffleButton.Click += delegate {
                shuffle = !shuffle;
                ApplyPlaybackModes();
                SavePlaybackState();
            };
            playerBar.Controls.Add(shuffleButton);
            repeatButton = MakeIconButton("\uE8EE", "Repeat off", false, false);
            repeatButton.AccessibleName = "Repeat off";
            repeatButton.Click += delegate { CycleRepeatMode(); };
            playerBar.Controls.Add(repeatButton);
            // Runs once both shuffle and repeat buttons of the player bar and Now Playing view
            // exist, so the restored modes are reflected on all of them.
            ApplyPlaybackModes();
            queueButton = MakeIconButton("\uE8FD", "Queue", false, false);
            queueButton.Click += delegate { ShowQueue(); };
            playerBar.Controls.Add(queueButton);
            lyricsButton = MakeButton("Lyrics", false);
            lyricsButton.AccessibleName = "Show synchronized lyrics";
            lyricsButton.Click += delegate { ToggleLyricsView(); };
            playerBar.Controls.Add(lyricsButton);
            miniPlayerButton = MakeButton("Mini", false);
            miniPlayerButton.AccessibleName = "Open the mini player";
            miniPlayerButton.Click += delegate { OpenMiniPlayer(); };
            playerBar.Controls.Add(miniPlayerButton);
            nowPlayingButton = MakeButton("Now Playing", false);
            nowPlayingButton.AccessibleName = "Open expanded Now Playing view";
            nowPlayingButton.Click += delegate { ToggleNowPlaying(); };
            playerBar.Controls.Add(nowPlayingButton);
            playerArtwork.Cursor = Cursors.Hand;
            playerArtwork.Click += delegate { ToggleNowPlaying(); };
            nowTitle.Cursor = Cursors.Hand;
            nowTitle.Click += delegate { ToggleNowPlaying(); };
            volumeGlyph = new Label();
            volumeGlyph.Text = "\uE767";
            volumeGlyph.Font = new Font("Segoe MDL2 Assets", 11F);
            volumeGlyph.ForeColor = Muted;
            volumeGlyph.TextAlign = ContentAlignment.MiddleCenter;
            volumeGlyph.Size = new Size(22, 34);
            volumeGlyph.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            playerBar.Controls.Add(volumeGlyph);
            volumeBar = new TrackBar();
            volumeBar.Minimum = 0;
            volumeBar.Maximum = 100;
            // TrackBar.Value throws when set outside Minimum and Maximum, so the stored volume is
            // clamped first, for example 130 becomes 100. It is set before the ValueChanged
            // handler is attached, so no save is triggered.
            volumeBar.Value = Math.Max(0, Math.Min(100, catalog.Volume));
            volumeBar.TickStyle = TickStyle.None;
            volumeBar.Width = 116;
            volumeBar.Height = 34;
            volumeBar.AutoSize = false;
            volumeBar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            volumeBar.Location = new Point(640, 23);
            volumeBar.BackColor = Panel;
            // Each change is applied to playback and the catalog at once, but writing to disk is
            // only scheduled. The 350 ms timer collapses rapid changes into one save, and
            // releasing the mouse or key flushes immediately.
            volumeBar.ValueChanged += delegate {
                SetMediaVolume(volumeBar.Value);
                catalog.Volume = volumeBar.Value;
                RefreshMiniPlayerControls();
                ScheduleVolumeSave();
            };
            volumeBar.MouseUp += delegate { FlushVolumeSave(); };
            volumeBar.KeyUp += delegate { FlushVolumeSave(); };
            playerBar.Controls.Add(volumeBar);
            volumeSaveTimer.Interval = 350;
            volumeSaveTimer.Tick += delegate { FlushVolumeSave(); };
            elapsedLabel = new Label();
            elapsedLabel.Text = "0:00";
            elapsedLabel.Font = new Font("Segoe UI", 8F);
            elapsedLabel.ForeColor = Muted;
            elapsedLabel.AutoSize = false;
            elapsedLabel.TextAlign = ContentAlignment.MiddleRight;
            elapsedLabel.Size = new Size(42, 18);
            elapsedLabel.BackColor = Color.Transparent;
            durationLabel = new Label();
            durationLabel.Text = "0:00";
            durationLabel.Font = new Font("Segoe UI", 8F);
            durationLabel.ForeColor = Muted;
            durationLabel.AutoSize = false;
            durationLabel.TextAlign = ContentAlignment.MiddleLeft;
            durationLabel.Size = new Size(42, 18);
            durationLabel.BackColor = Color.Transparent;
            progressBar = new PlaybackSeekBar();
            progressBar.Minimum = 0;
            progressBar.Maximum = 1000;
            progressBar.Value = 0;
            progressBar.Height = 16;
            progressBar.BackColor = Color.Transparent;
            progressBar.AutoSize = false;
            // The player bar's seek bar starts disabled, unlike the Now Playing one.
            progressBar.Enabled = false;
            progressBar.AccessibleName = "Seek through the current track";
            progressBar.MouseDown += delegate {
                BeginLyricsSeek();
            };
            // The player bar's preview mirrors into the Now Playing bar only when a duration is
            // known, because the time calculation is meaningless at 0.
            progressBar.Scroll += delegate {
                if (currentDuration > 0d) {
                    UpdateLyricsAtPosition(currentDuration * progressBar.Value / progressBar.Maximum, true);
                }
                if (currentDuration > 0d && nowPlayingProgressBar != null) {
                    nowPlayingProgressBar.Value = progressBar.Value;
                    nowPlayingElapsedLabel.Text = FormatTime(currentDuration * progressBar.Value / progressBar.Maximum);
                }
                RefreshMiniPlayerProgress();
            };
            progressBar.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) { BeginLyricsSeek(); } };
            progressBar.MouseUp += delegate { CommitSeek(); };
            progressBar.KeyUp += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) { CommitSeek(); } };
            playerBar.Controls.Add(elapsedLabel);
            playerBar.Controls.Add(progressBar);
            playerBar.Controls.Add(durationLabel);

            tips = new ToolTip();
            tips.AutomaticDelay = 450;
            tips.AutoPopDelay = 5000;
            tips.InitialDelay = 450;
            tips.ReshowDelay = 100;
            // Tooltips advertise the shortcuts handled by OnShortcut, such as Ctrl+1 to Ctrl+4,
            // Ctrl+F, Ctrl+I, Ctrl+M, F11 and Space.
            tips.SetToolTip(homeButton, "Home · Ctrl+1");
            tips.SetToolTip(searchButton, "Search · Ctrl+2");
            tips.SetToolTip(libraryButton, "Your Library · Ctrl+3");
            tips.SetToolTip(likedSongsButton, "Liked Songs");
            tips.SetToolTip(albumsButton, "Browse albums");
            tips.SetToolTip(artistsButton, "Browse artists");
            tips.SetToolTip(playlistsButton, "Browse playlists");
            tips.SetToolTip(statisticsButton, "Listening Stats");
            tips.SetToolTip(settingsButton, "Settings");
            tips.SetToolTip(newPlaylistButton, "Create a manual or smart playlist, or import M3U/M3U8");
            tips.SetToolTip(searchBox, "Search · Ctrl+F · Filters: genre:rock, year:2020-2024, format:flac, is:liked · Quote phrases");
            tips.SetToolTip(importButton, "Add audio files or folders · Ctrl+I");
            tips.SetToolTip(profileButton, "Switch or manage local profiles");
            tips.SetToolTip(tracksView, "Click an album name to open the album. Double-click a track to play it.");
            tips.SetToolTip(collectionDetailList, "Click an album name to open that album. Double-click a track to play it.");
            tips.SetToolTip(playerArtwork, "Open Now Playing");
            tips.SetToolTip(nowTitle, "Open Now Playing");
            tips.SetToolTip(playbackActivityMark, "Playback activity");
            tips.SetToolTip(nowPlayingArtwork, "Album artwork");
            tips.SetToolTip(nowPlayingFavoriteButton, "Add to Liked Songs");
            tips.SetToolTip(nowPlayingQueueButton, "View and reorder the playback queue");
            tips.SetToolTip(nowPlayingLyricsButton, "Synchronized lyrics for the current track");
            tips.SetToolTip(nowPlayingFullscreenButton, "Show the current track full screen · F11");
            tips.SetToolTip(nowPlayingMiniButton, "Open the compact playback window · Ctrl+M");
            tips.SetToolTip(fullscreenExitButton, "Exit full screen · Esc or F11");
            tips.SetToolTip(nowPlayingProgressBar, "Seek through the current track");
            tips.SetToolTip(nowAlbum, "Current album");
            tips.SetToolTip(favoriteButton, "Add to Liked Songs");
            tips.SetToolTip(shuffleButton, "Shuffle");
            tips.SetToolTip(previousButton, "Previous track");
            tips.SetToolTip(playButton, "Play or pause · Space");
            tips.SetToolTip(nextButton, "Next track");
            tips.SetToolTip(repeatButton, "Repeat off");
            tips.SetToolTip(queueButton, "Open queue");
            tips.SetToolTip(lyricsButton, "Synchronized lyrics");
            tips.SetToolTip(nowPlayingButton, "Open expanded Now Playing · Ctrl+4");
            tips.SetToolTip(miniPlayerButton, "Open the compact playback window · Ctrl+M");
            tips.SetToolTip(lyricsChooseButton, "Choose a timestamped .lrc file for the current track");
            tips.SetToolTip(volumeGlyph, "Volume");
            tips.SetToolTip(volumeBar, "Volume");
            tips.SetToolTip(progressBar, "Seek");
            sortButton = MakeButton(SortButtonText(), false);
            sortButton.Font = new Font("Segoe UI", 8.5F);
            sortButton.Size = new Size(148, 29);
            sortButton.Click += ShowSortMenu;
            toolbarPanel.Controls.Add(sortButton);
            tips.SetToolTip(sortButton, "Choose a sort order");
            // File drops are enabled on each surface separately because WinForms raises drag
            // events on the control under the pointer and does not pass them on to its parent. The
            // empty card's children are wired in a loop for the same reason.
            EnableMusicDrop(this);
            EnableMusicDrop(mainPanel);
            EnableMusicDrop(homePanel);
            EnableMusicDrop(homeContentPanel);
            EnableMusicDrop(homeEmptyPanel);
            EnableMusicDrop(recentShelf);
            EnableMusicDrop(playedShelf);
            EnableMusicDrop(albumShelf);
            EnableMusicDrop(artistShelf);
            EnableMusicDrop(collectionPanel);
            EnableMusicDrop(collectionGrid);
            EnableMusicDrop(tracksView);
            EnableMusicDrop(emptyPanel);
            EnableMusicDrop(homeEmptyCard);
            foreach (Control card in homeEmptyCard.Controls) { EnableMusicDrop(card); }
            Resize += delegate { ResizeChrome(); };
            // Mono's WinForms has no DpiChanged event; there the layout follows Resize alone.
            try { SubscribeDpiChanged(); } catch (TypeLoadException) { }
            // One more layout runs once the form is shown at its final size.
            Shown += delegate { ResizeChrome(); };
            this.KeyDown += new KeyEventHandler(OnShortcut);
            // Shutdown saves in order. The queue is captured and isShuttingDown is set before
            // anything else. The mini player field is cleared before closing it, so code reacting
            // to that close finds no mini player. Timers are stopped before the playback position
            // is captured, so no tick alters state mid-save. Media close errors are ignored, and
            // the catalog is saved last.
            FormClosing += delegate {
                CaptureRecentQueue(false);
                isShuttingDown = true;
                if (miniPlayer != null) {
                    MiniPlayerForm currentMiniPlayer = miniPlayer;
                    miniPlayer = null;
                    if (!currentMiniPlayer.IsDisposed) { currentMiniPlayer.Close(); }
                }
                DetachPlaybackStateEvents();
                EndListeningSession();
                timer.Stop();
                volumeSaveTimer.Stop();
                sleepTimerClock.Stop();
                lyricsAnimationTimer.Stop();
                lyricsPlaybackTimer.Stop();
                CapturePlaybackPosition();
                SavePlaybackState();
                try { InvokeMedia("close"); } catch { }
                SaveCatalog();
            };
            // FormClosed releases what FormClosing left. The audio engine's event is detached
            // before the engine is disposed, and each COM object is released with
            // FinalReleaseComObject, ignoring failures, then nulled.
            FormClosed += delegate {
                DetachPlaybackStateEvents();
                timer.Dispose();
                volumeSaveTimer.Dispose();
                sleepTimerClock.Dispose();
                tips.Dispose();
                lyricsAnimationTimer.Stop(); lyricsAnimationTimer.Dispose();
                lyricsPlaybackTimer.Stop(); lyricsPlaybackTimer.Dispose();
                trackSelectionTimer.Stop(); trackSelectionTimer.Dispose(); playlistSelectionTimer.Stop(); playlistSelectionTimer.Dispose();
                foreach (Label line in lyricLineLabels) { DisposeLyricsLabelFont(line); }
                lyricInactiveFont.Dispose(); lyricActiveFont.Dispose();
                // Artwork images are disposed and the list cleared. The picture boxes are nulled
                // after disposal so nothing paints a disposed image.
                foreach (Image source in trackArtworkSources) { source.Dispose(); }
                trackArtworkSources.Clear();
                if (playerArtwork.Image != null) { playerArtwork.Image.Dispose(); playerArtwork.Image = null; }
                if (nowPlayingArtwork.Image != null) { nowPlayingArtwork.Image.Dispose(); nowPlayingArtwork.Image = null; }
                ClearArtworkCache();
                if (audioEngine != null) {
                    audioEngine.TrackTransitioned -= OnAudioTrackTransitioned;
                    audioEngine.Dispose();
                    audioEngine = null;
                }
                ProtectedLibraryStorage.CleanupPlaybackCache();
                try { if (controls != null && Marshal.IsComObject(controls)) { Marshal.FinalReleaseComObject(controls); } } catch { }
                try { if (media != null && Marshal.IsComObject(media)) { Marshal.FinalReleaseComObject(media); } } catch { }
                controls = null;
                media = null;
            };
            // Content is loaded only after every control exists, and media is initialised before
            // the main timer that polls it is created.
            LoadPlaylistNames();
            RefreshTracks();
            InitializeMedia();
            timer = new Timer();
            timer.Interval = 800;
            timer.Tick += new EventHandler(OnTimer);
            sleepTimerClock.Interval = 1000;
            sleepTimerClock.Tick += new EventHandler(OnSleepTimerTick);
            // Selection animations tick every 16 ms and stop once 135 ms have passed, which is
            // about eight or nine repaints. The from and to indices are reset to -1 at the end so
            // drawing returns to the static style.
            trackSelectionTimer.Interval = 16;
            trackSelectionTimer.Tick += delegate {
                if ((DateTime.UtcNow - trackSelectionStarted).TotalMilliseconds >= 135d)
                {
                    trackSelectionTimer.Stop();
                    trackSelectionFromIndex = trackSelectionToIndex = -1;
                }
                if (!tracksView.IsDisposed) { tracksView.Invalidate(); }
            };
            playlistSelectionTimer.Interval = 16;
            playlistSelectionTimer.Tick += delegate {
                if ((DateTime.UtcNow - playlistSelectionStarted).TotalMilliseconds >= 135d)
                {
                    playlistSelectionTimer.Stop();
                    playlistSelectionFromIndex = playlistSelectionToIndex = -1;
                }
                if (!playlistList.IsDisposed) { playlistList.Invalidate(); }
            };
            lyricsAnimationTimer.Interval = 24;
            lyricsAnimationTimer.Tick += new EventHandler(OnLyricsAnimationTimer);
            lyricsPlaybackTimer.Interval = LyricsPlaybackSyncIntervalMs;
            lyricsPlaybackTimer.Tick += new EventHandler(OnLyricsPlaybackTimer);
            UpdatePlayerArtwork(null);
            ResizeChrome();
            RefreshNowPlayingControls();
            RefreshNowPlayingProgress();
            // Non-blank recovery notices from the profile and catalog loads are joined with line
            // breaks. The message is shown from Shown, after the ResizeChrome handler attached
            // earlier, so the box has a visible owner. When both notices are blank, no handler is
            // added.
            string recoveryNotice = string.Join("\r\n", new string[] { profileRecoveryNotice, catalogRecoveryNotice }.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray());
            if (!string.IsNullOrWhiteSpace(recoveryNotice)) {
                Shown += delegate {
                    MessageBox.Show(this, recoveryNotice, "Localfy recovered library data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SubscribeDpiChanged()
        {
            DpiChanged += delegate(object sender, DpiChangedEventArgs e) {
                if (IsHandleCreated && !IsDisposed) {
                    // The relayout is posted with BeginInvoke so it runs after the current
                    // DPI-change message has been handled. Home or collection content is then
                    // rebuilt for the new scale. The handle and disposal check skips this during
                    // teardown.
                    BeginInvoke(new MethodInvoker(delegate {
                        ResizeChrome();
                        if (showingHome) { RefreshHome(); }
                        else if (showingCollection) { RefreshCollection(); }
                    }));
                }
            };
        }
    }
}
