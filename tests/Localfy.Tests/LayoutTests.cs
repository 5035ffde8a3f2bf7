/*
 * Main-window layout: every view switched to through the window's own navigation
 * gets a non-empty area under the header inside the content panel, the track list keeps its
 * drawn column header on top of its rows, the player bar and header keep their zones apart at the
 * minimum and a wide size, album detail stacks its parts, the track selection fades between
 * rows, and a home refresh deferred behind Now Playing runs once home shows again. A shown
 * MainForm runs under a private XDG_DATA_HOME (Mono's LocalApplicationData).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Each test drives a shown MainForm built by the Open helper below, which seeds four tracks.
    /// Controls are read and methods are called by field or method name through Get and Call.
    /// </summary>
    public sealed class LayoutTests : MainFormHarness
    {
        /// <summary>
        /// Set by Open. Every helper in this class reads controls from it, so each test must call
        /// Open first.
        /// </summary>
        private MainForm form;

        /// <summary>
        /// Hands the harness base the prefix it takes for this class's temporary area.
        /// </summary>
        public LayoutTests() : base("localfy-layouttests-") { }

        [Fact]
        public void EveryViewFillsTheAreaUnderTheHeader()
        {
            Open(1220, 800);
            // Each entry holds the label used in failure messages, the action that switches to the
            // view, and the field name of the panel that should then fill the content area. Lyrics
            // has no button in this list, so it is reached through ToggleLyricsView.
            var views = new List<Tuple<string, Action, string>>
            {
                Tuple.Create<string, Action, string>("Home", () => Click("homeButton"), "homePanel"),
                Tuple.Create<string, Action, string>("Your Library", () => Click("libraryButton"), "tracksView"),
                Tuple.Create<string, Action, string>("Liked Songs", () => Click("likedSongsButton"), "tracksView"),
                Tuple.Create<string, Action, string>("Search", () => Click("searchButton"), "tracksView"),
                Tuple.Create<string, Action, string>("Albums", () => Click("albumsButton"), "collectionPanel"),
                Tuple.Create<string, Action, string>("Artists", () => Click("artistsButton"), "collectionPanel"),
                Tuple.Create<string, Action, string>("Playlists", () => Click("playlistsButton"), "collectionPanel"),
                Tuple.Create<string, Action, string>("Listening Stats", () => Click("statisticsButton"), "statisticsPanel"),
                Tuple.Create<string, Action, string>("Settings", () => Click("settingsButton"), "settingsPanel"),
                Tuple.Create<string, Action, string>("Now Playing", () => Click("nowPlayingButton"), "nowPlayingPanel"),
                Tuple.Create<string, Action, string>("Lyrics", () => Call(form, "ToggleLyricsView"), "lyricsPanel"),
            };
            // The opening size and a smaller 900×620 are both checked, so a view that only fits at
            // the wide size fails.
            foreach (Size size in new[] { new Size(1220, 800), new Size(900, 620) })
            {
                form.Size = size;
                Pump();
                foreach (var view in views)
                {
                    // Each view is entered from home rather than from the view before it. Without
                    // this, toggling views such as Now Playing, whose button is clicked once per
                    // entry, would start from whatever the previous entry left.
                    Click("homeButton");
                    view.Item2();
                    Pump();
                    Control content = Get<Control>(form, view.Item3);
                    Control main = Get<Control>(form, "mainPanel");
                    Control header = Get<Control>(form, "headerPanel");
                    string where = view.Item1 + " at " + size;
                    Assert.True(content.Visible, where + ": " + view.Item3 + " hidden");
                    // The 200×150 minimum rules out a panel that is visible but collapsed to
                    // almost nothing.
                    Assert.True(content.Width > 200 && content.Height > 150, where + ": " + content.Bounds);
                    // The panel must start at or below the header's bottom and end within
                    // mainPanel's client area. For example, at 900×620 a panel whose bottom passes
                    // main.ClientSize.Height fails, and all three bounds are printed.
                    Assert.True(content.Top >= header.Bottom && content.Right <= main.ClientSize.Width && content.Bottom <= main.ClientSize.Height, where + ": " + content.Bounds + " header " + header.Bounds + " main " + main.ClientSize);
                    // Every other view's panel is either hidden or behind an overlay brought to the front.
                    foreach (string other in new[] { "homePanel", "tracksView", "collectionPanel", "statisticsPanel", "settingsPanel", "nowPlayingPanel", "lyricsPanel", "emptyPanel" })
                    {
                        // A view's own panel is the one being checked, so it is not compared with
                        // itself.
                        if (other == view.Item3) continue;
                        Control sibling = Get<Control>(form, other);
                        // In a Controls collection a lower child index is nearer the front. A
                        // visible sibling therefore passes only when the content panel sits in
                        // front of it.
                        Assert.True(!sibling.Visible || main.Controls.GetChildIndex(content) < main.Controls.GetChildIndex(sibling), where + ": " + other + " shows over it");
                    }
                }
                // The Lyrics entry leaves lyrics toggled on, so it is toggled off here and the
                // next size starts from the same state as the first.
                if (Get<bool>(form, "showingLyrics")) Call(form, "ToggleLyricsView");
            }
        }

        [Fact]
        public void TrackListKeepsItsHeaderAboveTheRowsAndFitsColumnsToTheWidth()
        {
            Open(1220, 800);
            Click("libraryButton");
            // Three sizes, including the 1366×768 one the other tests do not use, each checked
            // after a resize and pump.
            foreach (Size size in new[] { new Size(1220, 800), new Size(900, 620), new Size(1366, 768) })
            {
                form.Size = size;
                Pump();
                ListView list = Get<ListView>(form, "tracksView");
                Panel header = Get<Panel>(form, "tracksColumnHeader");
                Control toolbar = Get<Control>(form, "toolbarPanel");
                // The four tracks seeded by Open all appear as rows at every size.
                Assert.Equal(4, list.Items.Count);
                Assert.True(header.Visible && toolbar.Visible);
                // The drawn header sits flush on top of the list: same left edge and width, with
                // its bottom at the list's top, so there is no gap or overlap.
                Assert.Equal(list.Top, header.Bottom);
                Assert.Equal(list.Left, header.Left);
                Assert.Equal(list.Width, header.Width);
                // The toolbar must end above the column header, not over it.
                Assert.True(toolbar.Bottom <= header.Top, "toolbar " + toolbar.Bounds + " header " + header.Bounds);
                int columns = list.Columns.Cast<ColumnHeader>().Sum(column => column.Width);
                // The columns together fill the client width, with at most 40 pixels left over.
                // For example, a client width of 860 accepts sums from 820 to 860.
                Assert.InRange(columns, list.ClientSize.Width - 40, list.ClientSize.Width);
                // No column may be squeezed to 30 pixels or less in order to make the widths fit.
                Assert.True(list.Columns.Cast<ColumnHeader>().All(column => column.Width > 30));
            }
        }

        [Fact]
        public void PlayerBarAndHeaderKeepTheirZonesApart()
        {
            Open(1220, 800);
            // The minimum-size case and a wide case. At each one, every visible part must stay
            // inside its zone and clear of the others.
            foreach (Size size in new[] { new Size(900, 620), new Size(1366, 768) })
            {
                form.Size = size;
                Pump();
                Control bar = Get<Control>(form, "playerBar");
                // Parts hidden at a given size are skipped by AssertApart, so listing every part
                // is safe at both sizes.
                string[] parts = { "playerArtwork", "nowTitle", "nowArtist", "shuffleButton", "previousButton", "playButton", "nextButton", "repeatButton", "queueButton", "lyricsButton", "miniPlayerButton", "nowPlayingButton", "volumeGlyph", "volumeBar", "elapsedLabel", "progressBar", "durationLabel" };
                AssertApart(bar, parts, "player bar at " + size);
                AssertApart(Get<Control>(form, "headerPanel"), new[] { "heading", "searchShell", "importButton", "profileButton" }, "header at " + size);
            }
        }

        [Fact]
        public void AlbumDetailStacksBackButtonHeaderAndTracks()
        {
            Open(1220, 800);
            Click("albumsButton");
            Pump();
            FlowLayoutPanel grid = Get<FlowLayoutPanel>(form, "collectionGrid");
            // Open seeds three albums ("First", "Second" and "Unknown album"), which gives three
            // cards.
            Assert.Equal(3, grid.Controls.Count);
            // The grid is as tall as its cards need, so the panel can scroll to every one.
            Control last = grid.Controls[grid.Controls.Count - 1];
            // The last card lies inside the grid's own bounds, which shows the grid has grown to
            // hold it.
            Assert.True(last.Bottom <= grid.Height && last.Right <= grid.Width, "card " + last.Bounds + " grid " + grid.Size);
            // A rebuild disposes every card it clears.
            Control[] cards = grid.Controls.Cast<Control>().ToArray();
            // The cards captured before the rebuild must all be disposed once RefreshCollection
            // clears them.
            Call(form, "RefreshCollection");
            Assert.All(cards, card => Assert.True(card.IsDisposed));
            Catalog catalog = Get<Catalog>(form, "catalog");
            // Opens album "First" through its first seeded track, "Alpha".
            Call(form, "OpenAlbumForTrack", catalog.Tracks.First(track => track.Album == "First"));
            Pump();
            Control panel = Get<Control>(form, "collectionPanel");
            Control back = Get<Control>(form, "collectionDetailBackButton");
            Control detailHeader = Get<Control>(form, "collectionDetailHeader");
            ListView tracks = Get<ListView>(form, "collectionDetailList");
            Assert.True(back.Visible && detailHeader.Visible && tracks.Visible);
            // Vertical order: back button, then the detail header, then the track list, with no
            // overlap between them.
            Assert.True(back.Bottom <= detailHeader.Top && detailHeader.Bottom <= tracks.Top, back.Bounds + " " + detailHeader.Bounds + " " + tracks.Bounds);
            // The list keeps at least 100 pixels of height and stays inside the collection panel's
            // client area.
            Assert.True(tracks.Height > 100 && tracks.Bottom <= panel.ClientSize.Height && tracks.Right <= panel.ClientSize.Width, tracks.Bounds + " in " + panel.ClientSize);
            AssertApart(detailHeader, new[] { "collectionDetailArtwork", "collectionDetailName", "collectionDetailMeta", "collectionDetailPlayButton", "collectionDetailQueueButton" }, "detail header");
        }

        [Fact]
        public void TrackSelectionFadesFromTheRowLeftToTheRowChosen()
        {
            Open(1220, 800);
            Click("libraryButton");
            ListView list = Get<ListView>(form, "tracksView");
            // Row 0 is selected and pumped first, so the fade that follows starts from an
            // established selection.
            list.Items[0].Selected = true;
            Pump();
            // Clearing and then selecting row 2 passes through an empty selection. The assertions
            // below show the fade still runs from 0 to 2.
            list.SelectedItems.Clear();
            list.Items[2].Selected = true;
            // The passing empty selection between the two rows does not restart the fade.
            Assert.Equal(0, Get<int>(form, "trackSelectionFromIndex"));
            Assert.Equal(2, Get<int>(form, "trackSelectionToIndex"));
            Assert.True(Get<System.Windows.Forms.Timer>(form, "trackSelectionTimer").Enabled);
            // The predicate never becomes true, so the pump runs its whole 0.4 span. By the end
            // the timer must have stopped and the target index must be back at -1.
            Pump(() => false, 0.4);
            Assert.False(Get<System.Windows.Forms.Timer>(form, "trackSelectionTimer").Enabled);
            Assert.Equal(-1, Get<int>(form, "trackSelectionToIndex"));
            // Choosing the same row again starts nothing.
            list.Items[2].Selected = true;
            Assert.False(Get<System.Windows.Forms.Timer>(form, "trackSelectionTimer").Enabled);
        }

        [Fact]
        public void HomeRefreshDeferredBehindNowPlayingRunsWhenHomeShowsAgain()
        {
            Open(1220, 800);
            // Now Playing is shown first so that home is hidden while the refresh is pending.
            Click("nowPlayingButton");
            Pump();
            Catalog catalog = Get<Catalog>(form, "catalog");
            // A fifth track is added straight to the catalog, so only a home rebuild can make it
            // show on the shelf.
            catalog.Tracks.Add(new Track { Title = "Epsilon", Artist = "Dee", Album = "Third", Added = DateTime.Now, Path = Path.Combine(temp, "e.wav") });
            // The flag is set by hand. The recent shelf still shows the four seeded cards, which
            // proves nothing was rebuilt while home was hidden.
            Set(form, "homeNeedsRefresh", true);
            Assert.Equal(4, CardCount("recentShelf"));
            // A second click on Now Playing brings home back; the assertions after it show this.
            // The pending refresh then runs, clears the flag and shows five cards.
            Click("nowPlayingButton");
            Pump();
            Assert.False(Get<bool>(form, "homeNeedsRefresh"));
            Assert.Equal(5, CardCount("recentShelf"));
            Assert.True(Get<Control>(form, "homePanel").Visible);
        }

        // ---------- helpers ----------

        private void Open(int width, int height)
        {
            var catalog = new Catalog();
            // Each row holds a title, an artist and an album. Two tracks share album "First",
            // which gives the album and artist views something to group.
            string[][] rows =
            {
                new[] { "Alpha", "Ann", "First" }, new[] { "Beta", "Ann", "First" },
                new[] { "Gamma", "Bob", "Second" }, new[] { "Delta", "Cleo", "Unknown album" },
            };
            for (int index = 0; index < rows.Length; index++)
            {
                // Each track gets a one-byte file under temp, so its path exists on disk.
                string path = WriteFile(Path.Combine(temp, "t" + index + ".wav"), "\0");
                // The Added dates fall on successive days, so the order is fixed. Only the first
                // track is liked.
                catalog.Tracks.Add(new Track { Title = rows[index][0], Artist = rows[index][1], Album = rows[index][2], Path = path, SourcePath = path, FileName = Path.GetFileName(path), Added = new DateTime(2026, 12, 10 + index), IsFavorite = index == 0 });
            }
            // The form is placed at the origin and resized, then pumped, so its layout settles
            // before any test measures it.
            form = Open(catalog);
            form.Location = Point.Empty;
            form.Size = new Size(width, height);
            Pump();
        }

        /// <summary>
        /// A short pump whose predicate never becomes true, so it always runs for the full 0.05
        /// span.
        /// </summary>
        private static void Pump() => Pump(() => false, 0.05);

        private void Click(string button)
        {
            // The button is looked up by field name. The pump that follows lets the view change's
            // layout land before anything is read.
            Get<Button>(form, button).PerformClick();
            Pump();
        }

        private int CardCount(string shelf)
        {
            // Only HoverCardPanel children are counted, so any other control on the shelf is
            // ignored.
            return Get<Control>(form, shelf).Controls.OfType<HoverCardPanel>().Count();
        }

        /// <summary>
        /// Asserts each visible part lies inside its parent and overlaps none of the others.
        /// </summary>
        private void AssertApart(Control parent, string[] parts, string where)
        {
            // Only parts visible at the current size are checked. Hidden parts can share space
            // without failing the test.
            List<Control> shown = parts.Select(part => Get<Control>(form, part)).Where(control => control.Visible).ToList();
            // ClientRectangle starts at 0,0, which matches child Bounds given in parent
            // coordinates.
            foreach (Control control in shown)
                Assert.True(parent.ClientRectangle.Contains(control.Bounds), where + ": " + control.Name + control.AccessibleName + " " + control.Bounds + " outside " + parent.ClientSize);
            // Each pair is compared once. Rectangle.IntersectsWith uses strict comparisons, so
            // parts that only share an edge count as apart. The failure message names both parts
            // by finding them again in parts.
            for (int first = 0; first < shown.Count; first++)
                for (int second = first + 1; second < shown.Count; second++)
                    Assert.False(shown[first].Bounds.IntersectsWith(shown[second].Bounds), where + ": " + parts[parts.ToList().IndexOf(parts.First(p => Get<Control>(form, p) == shown[first]))] + " " + shown[first].Bounds + " overlaps " + parts.First(p => Get<Control>(form, p) == shown[second]) + " " + shown[second].Bounds);
        }
    }
}
