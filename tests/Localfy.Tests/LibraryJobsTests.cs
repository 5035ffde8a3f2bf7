/*
 * Library jobs joined in MainForm.Library.cs: adding music from files, folders and drops, the
 * track lists of Your Library, Search, Liked Songs and playlists, album and artist detail,
 * shortcuts, editing and adding to a playlist from a card menu, smart playlists kept current and
 * restoring a saved queue; then the rules they rest on: duplicate and relink detection on import,
 * the sort order, the empty states and the path-containment test. Each test runs a shown MainForm
 * whose data lives under a private XDG_DATA_HOME (Mono's LocalApplicationData); modal dialogs are
 * answered by a UI timer. The audio files are small files with audio extensions: importing hashes
 * them and never decodes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Each test opens its own form through the harness Open. Open(null) starts the form with no
    /// seeded catalog.
    /// </summary>
    public sealed class LibraryJobsTests : MainFormHarness
    {
        /// <summary>
        /// Hands the harness base the prefix it takes for this class's temporary area.
        /// </summary>
        public LibraryJobsTests() : base("localfy-librarytests-") { }

        // ---------- add music (files and folders) ----------

        [Fact]
        public void ImportingAFolderAddsItsAudioInPlaceAndSavesTheCatalog()
        {
            string folder = Path.Combine(temp, "music");
            string a = WriteFile(Path.Combine(folder, "Alpha.wav"), "alpha audio");
            // The second audio file sits in a subfolder, so importing it shows the folder is
            // walked recursively.
            string c = WriteFile(Path.Combine(folder, "sub", "Gamma.mp3"), "gamma audio");
            // Has no audio extension, so the status message counts it as the one unsupported file
            // skipped.
            WriteFile(Path.Combine(folder, "notes.txt"), "not audio");
            MainForm form = Open(null);

            Call(form, "ImportPaths", new[] { folder }, false);

            // The catalog is read back from disk, so the test checks what was saved rather than
            // what is in memory.
            Catalog saved = ReadCatalog(SavedCatalogPath());
            Assert.Equal(new[] { "Alpha", "Gamma" }, saved.Tracks.Select(track => track.Title).OrderBy(title => title).ToArray());
            Track alpha = saved.Tracks.Single(track => track.Title == "Alpha");
            // Path and SourcePath both point at the file where it lies, and the stored hash
            // matches Sha of its contents.
            Assert.Equal((a, a, "Alpha.wav", Sha(a)), (alpha.Path, alpha.SourcePath, alpha.FileName, alpha.Hash));
            Assert.Equal(c, saved.Tracks.Single(track => track.Title == "Gamma").Path);
            // With two tracks the status reads "2 tracks" in the plural, followed by the count of
            // skipped unsupported files.
            Assert.Equal("Added 2 tracks · 1 unsupported file skipped", StatusText(form));
            // Audio is read in place: nothing is copied into the managed Music folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(DataRoot, "Music")));
            AllDialogsAnswered();
        }

        // ---------- drag and drop ----------

        [Fact]
        public void DroppedFilesAreImportedThroughTheDropHandler()
        {
            string b = WriteFile(Path.Combine(temp, "drop", "Beta.flac"), "beta audio");
            MainForm form = Open(null);
            var data = new DataObject(DataFormats.FileDrop, new[] { b });

            // The drop handler is called directly with the form as sender and with a copy effect
            // both allowed and chosen.
            Call(form, "OnMusicDragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

            Assert.Equal("Beta", Get<Catalog>(form, "catalog").Tracks.Single().Title);
            // With one track the status reads "1 track" in the singular.
            Assert.Equal("Added 1 track", StatusText(form));
            AllDialogsAnswered();
        }

        // ---------- Your Library ----------

        [Fact]
        public void YourLibraryListsEveryTrackNewestFirst()
        {
            Catalog seed = new Catalog();
            // "Old" is added in 2020 and "New" in 2024, so newest-first order puts New above Old.
            seed.Tracks.Add(NewTrack("Old", "Ann", "First", new DateTime(2020, 1, 1)));
            seed.Tracks.Add(NewTrack("New", "Bob", "Second", new DateTime(2024, 1, 1)));
            MainForm form = Open(seed);

            Call(form, "ShowLibrary", "Your Library");

            // Column 1 of each row holds the title.
            Assert.Equal(new[] { "New", "Old" }, Rows(form).Select(row => row[1]).ToArray());
            // Columns are a blank first column, then title, artist and album, then the Added date
            // formatted as "MMM d, yyyy" in the current culture.
            Assert.Equal(new[] { "", "New", "Bob", "Second", new DateTime(2024, 1, 1).ToString("MMM d, yyyy") }, Rows(form)[0]);
            Assert.True(Get<ListView>(form, "tracksView").Visible);
            Assert.False(Get<Panel>(form, "homePanel").Visible);
            // The status shows the track count.
            Assert.Equal("2 tracks", StatusText(form));
        }

        // ---------- search ----------

        [Fact]
        public void TypingASearchOpensSearchAndFiltersTheList()
        {
            Catalog seed = new Catalog();
            Track rock = NewTrack("Loud", "Ann", "First", new DateTime(2021, 1, 1)); rock.Genre = "Rock"; seed.Tracks.Add(rock);
            seed.Tracks.Add(NewTrack("Quiet", "Bob", "Second", new DateTime(2022, 1, 1)));
            MainForm form = Open(seed);

            // Setting the text alone, without a click, switches the heading to Search. The
            // lowercase "rock" in the genre query still matches the Genre value "Rock".
            Get<TextBox>(form, "searchBox").Text = "genre:rock";

            Assert.Equal("Search", Get<Control>(form, "heading").Text);
            Assert.Equal(new[] { "Loud" }, Rows(form).Select(row => row[1]).ToArray());
            Assert.True(Get<Button>(form, "searchTracksTab").Visible);
        }

        // ---------- Liked Songs ----------

        [Fact]
        public void LikedSongsListsOnlyLikedTracks()
        {
            Catalog seed = new Catalog();
            Track liked = NewTrack("Loved", "Ann", "First", new DateTime(2021, 1, 1)); liked.IsFavorite = true; seed.Tracks.Add(liked);
            seed.Tracks.Add(NewTrack("Other", "Bob", "Second", new DateTime(2022, 1, 1)));
            MainForm form = Open(seed);

            Get<Button>(form, "likedSongsButton").PerformClick();

            Assert.Equal(new[] { "Loved" }, Rows(form).Select(row => row[1]).ToArray());
        }

        // ---------- playlist ----------

        [Fact]
        public void SelectingAPlaylistListsItsTracks()
        {
            Catalog seed = new Catalog();
            Track first = NewTrack("In list", "Ann", "First", new DateTime(2021, 1, 1)); seed.Tracks.Add(first);
            seed.Tracks.Add(NewTrack("Not in list", "Bob", "Second", new DateTime(2022, 1, 1)));
            // The playlist holds only the first track's Id, so the second track must not be
            // listed.
            Playlist playlist = new Playlist { Name = "Road" }; playlist.TrackIds.Add(first.Id); seed.Playlists.Add(playlist);
            MainForm form = Open(seed);

            // Selecting the list entry opens the playlist, which sets the heading and rows.
            Get<ListBox>(form, "playlistList").SelectedIndex = 0;

            Assert.Equal("Road", Get<Control>(form, "heading").Text);
            Assert.Equal(new[] { "In list" }, Rows(form).Select(row => row[1]).ToArray());
        }

        // ---------- album detail ----------

        [Fact]
        public void AlbumDetailListsTracksInDiscOrderAndPlaysTheAlbum()
        {
            Catalog seed = new Catalog();
            // "Second song" is the older track but has track number 2. A detail list sorted by
            // Added date would therefore put it first, and the assertion would fail.
            Track second = NewTrack("Second song", "Ann", "First", new DateTime(2021, 1, 1)); second.TrackNumber = 2; seed.Tracks.Add(second);
            // Only "First song" carries a year, yet the album meta shows 2021.
            Track first = NewTrack("First song", "Ann", "First", new DateTime(2022, 1, 1)); first.TrackNumber = 1; first.Year = 2021; seed.Tracks.Add(first);
            // A track by the same artist on another album, which the album detail must leave out.
            seed.Tracks.Add(NewTrack("Elsewhere", "Ann", "Other", new DateTime(2022, 1, 1)));
            MainForm form = Open(seed);

            // Tracks[0] is "Second song". Opening the album from any of its tracks lists the whole
            // album.
            Call(form, "OpenAlbumForTrack", Get<Catalog>(form, "catalog").Tracks[0]);

            ListView detail = Get<ListView>(form, "collectionDetailList");
            Assert.Equal(new[] { "First song", "Second song" }, detail.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray());
            // The meta shows artist, year and track count joined by " · ".
            Assert.Equal("Ann · 2021 · 2 tracks", Get<Control>(form, "collectionDetailMeta").Text);
            Assert.Equal("First", Get<Control>(form, "collectionDetailName").Text);

            Call(form, "PlayCollectionDetail");

            // Playing the detail queues the album in the same track-number order the list shows.
            Assert.Equal(new[] { "First song", "Second song" }, Get<List<Track>>(form, "currentQueue").Select(track => track.Title).ToArray());
        }

        // ---------- artist detail ----------

        [Fact]
        public void ArtistDetailListsOneRowPerAlbumWithSinglesLast()
        {
            Catalog seed = new Catalog();
            // "Unknown album" makes this track a single. Its row is labelled with the track title
            // ("Lone") and kind "Single".
            seed.Tracks.Add(NewTrack("Lone", "Ann", "Unknown album", new DateTime(2023, 1, 1)));
            Track b1 = NewTrack("B one", "Ann", "Blue", new DateTime(2021, 1, 1)); b1.TrackNumber = 1; b1.Year = 2019; seed.Tracks.Add(b1);
            // "blue" in lower case is grouped with b1's "Blue" into one row of two tracks, shown
            // under b1's spelling.
            seed.Tracks.Add(NewTrack("B two", "Ann", "blue", new DateTime(2021, 1, 1)));
            seed.Tracks.Add(NewTrack("A one", "Ann", "Azure", new DateTime(2020, 1, 1)));
            MainForm form = Open(seed);
            Call(form, "ShowCollection", "Artists");
            List<Track> tracks = Get<Catalog>(form, "catalog").Tracks;

            // Opened directly, passing the whole catalog's track list.
            Call(form, "OpenCollectionDetail", "Artist", "Ann", "Ann", tracks[0], tracks, "");

            ListView detail = Get<ListView>(form, "collectionDetailList");
            // Each row is name, kind, year and count. Albums come in name order (Azure before
            // Blue) and the single comes last. Blue's year 2019 comes from b1, the only track that
            // has one.
            Assert.Equal(new[] { "Azure|Album||1 track", "Blue|Album|2019|2 tracks", "Lone|Single||1 track" },
                detail.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text + "|" + item.SubItems[2].Text + "|" + item.SubItems[3].Text + "|" + item.SubItems[4].Text).ToArray());
            // The Blue row's Tag is "B one", the track numbered 1, not "B two".
            Assert.Equal("B one", ((Track)detail.Items[1].Tag).Title);
            // The meta counts 2 albums, 1 single and 4 tracks.
            Assert.Equal("Artist · 2 albums · 1 single · 4 tracks", Get<Control>(form, "collectionDetailMeta").Text);
        }

        // ---------- shortcuts ----------

        [Fact]
        public void NavigationShortcutsSwitchViews()
        {
            MainForm form = Open(null);

            // Ctrl+3, Ctrl+2 and Ctrl+1 are handled and open Your Library, Search and Home in
            // turn.
            Assert.True(Shortcut(form, Keys.Control | Keys.D3));
            Assert.Equal("Your Library", Get<Control>(form, "heading").Text);
            Assert.True(Shortcut(form, Keys.Control | Keys.D2));
            Assert.Equal("Search", Get<Control>(form, "heading").Text);
            Assert.True(Shortcut(form, Keys.Control | Keys.D1));
            Assert.Equal("Home", Get<Control>(form, "heading").Text);
            Assert.True(Get<Panel>(form, "homePanel").Visible);
        }

        // ---------- edit from a card ----------

        [Fact]
        public void CardMenuEditSavesTheNewDetails()
        {
            Catalog seed = new Catalog();
            seed.Tracks.Add(NewTrack("Alpha", "Ann", "First", new DateTime(2021, 1, 1)));
            MainForm form = Open(seed);
            Track track = Get<Catalog>(form, "catalog").Tracks[0];
            // A single-track card passes null for its track list.
            ContextMenuStrip menu = (ContextMenuStrip)Call(form, "CreateCardMenu", "Alpha", track, null);
            // The answer handler returns false to pass over any dialog that is not an EditForm. It
            // then writes the new title into EditForm's title box through reflection and accepts
            // the dialog.
            Answer(dialog =>
            {
                if (!(dialog is EditForm)) return false;
                ((TextBox)typeof(EditForm).GetField("title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).Text = "Alpha 2";
                dialog.DialogResult = DialogResult.OK;
                return true;
            });

            // Clicking the menu item raises the edit dialog that the answer handles. The assertion
            // below then reads the saved file.
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == "Edit track details").PerformClick();

            Assert.Equal("Alpha 2", ReadCatalog(SavedCatalogPath()).Tracks.Single().Title);
            AllDialogsAnswered();
        }

        // ---------- add to playlist from a card ----------

        [Fact]
        public void CardMenuAddsTheCardsTracksToAPlaylistOnce()
        {
            Catalog seed = new Catalog();
            seed.Tracks.Add(NewTrack("Alpha", "Ann", "First", new DateTime(2021, 1, 1)));
            seed.Tracks.Add(NewTrack("Gamma", "Ann", "First", new DateTime(2021, 1, 2)));
            seed.Playlists.Add(new Playlist { Name = "Road" });
            seed.Playlists.Add(new Playlist { Name = "Smart", IsSmart = true });
            MainForm form = Open(seed);
            List<Track> album = Get<Catalog>(form, "catalog").Tracks;
            ContextMenuStrip menu = (ContextMenuStrip)Call(form, "CreateCardMenu", "First", album[0], album);
            // Invoking OnOpening through reflection raises Opening as if the menu were shown,
            // which fills the "Add to playlist" submenu.
            typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, new object[] { new System.ComponentModel.CancelEventArgs() });
            ToolStripMenuItem add = menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Add to playlist");

            // Smart playlists are left out of the submenu, so only "Road" is offered.
            Assert.Equal(new[] { "Road" }, add.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text).ToArray());
            // Clicked twice. The saved playlist still holds each album track once, in album order.
            add.DropDownItems[0].PerformClick();
            add.DropDownItems[0].PerformClick();

            Assert.Equal(album.Select(track => track.Id).ToArray(), ReadCatalog(SavedCatalogPath()).Playlists[0].TrackIds.ToArray());
        }

        // ---------- smart playlist follows its rules and the library ----------

        [Fact]
        public void SmartPlaylistsFollowEditedRulesAndNewLikes()
        {
            Catalog seed = new Catalog();
            Track rock = NewTrack("Loud", "Ann", "First", new DateTime(2021, 1, 1)); rock.Genre = "Rock"; seed.Tracks.Add(rock);
            Track jazz = NewTrack("Smooth", "Bob", "Second", new DateTime(2022, 1, 1)); jazz.Genre = "Jazz"; seed.Tracks.Add(jazz);
            // "Mood" picks tracks whose Genre is Rock. "Liked" picks liked tracks and starts empty
            // because none are liked.
            Playlist mood = new Playlist { Name = "Mood", IsSmart = true }; mood.Rules.Add(new SmartPlaylistRule { Field = "Genre", Operator = "Is", Value = "Rock" }); seed.Playlists.Add(mood);
            Playlist liked = new Playlist { Name = "Liked", IsSmart = true }; liked.Rules.Add(new SmartPlaylistRule { Field = "Liked", Operator = "IsLiked" }); seed.Playlists.Add(liked);
            MainForm form = Open(seed);
            Call(form, "SelectPlaylistById", mood.Id);
            Assert.Equal(new[] { "Loud" }, Rows(form).Select(row => row[1]).ToArray());
            // The editor answer swaps the "Rock" rule value for "Jazz" and saves. This must be
            // queued before EditSelectedSmartPlaylist opens the editor.
            Answer(dialog =>
            {
                if (!(dialog is SmartPlaylistEditorForm)) return false;
                All(dialog).OfType<TextBox>().Single(box => box.Text == "Rock").Text = "Jazz";
                All(dialog).OfType<Button>().Single(button => button.Text == "Save smart playlist").PerformClick();
                return true;
            });

            // After the edit the shown rows follow the new rule, with no reselection needed.
            Call(form, "EditSelectedSmartPlaylist");

            Assert.Equal(new[] { "Smooth" }, Rows(form).Select(row => row[1]).ToArray());
            Call(form, "SelectPlaylistById", liked.Id);
            Assert.Empty(Rows(form));
            Call(form, "ShowLibrary", "Your Library");
            // Row 0 of Your Library is "Smooth", the newest track. Ctrl+L likes it, and "Liked"
            // picks it up the next time it is selected.
            Get<ListView>(form, "tracksView").Items[0].Selected = true;
            Assert.True(Shortcut(form, Keys.Control | Keys.L));
            Call(form, "SelectPlaylistById", liked.Id);
            Assert.Equal(new[] { "Smooth" }, Rows(form).Select(row => row[1]).ToArray());
            AllDialogsAnswered();
        }

        // ---------- saved and recent queues ----------

        [Fact]
        public void RestoringASavedQueueReplacesTheQueueAndModes()
        {
            Catalog seed = new Catalog();
            Track one = NewTrack("One", "Ann", "First", new DateTime(2021, 1, 1)); one.Path = WriteFile(Path.Combine(temp, "q", "one.wav"), "one"); seed.Tracks.Add(one);
            Track two = NewTrack("Two", "Ann", "First", new DateTime(2021, 1, 1)); two.Path = WriteFile(Path.Combine(temp, "q", "two.wav"), "two"); seed.Tracks.Add(two);
            // This track's path points at a file that is never written.
            Track gone = NewTrack("Gone", "Ann", "First", new DateTime(2021, 1, 1)); gone.Path = Path.Combine(temp, "q", "gone.wav"); seed.Tracks.Add(gone);
            // The queue lists Two, Gone and One in that order, with shuffle on and repeat set to
            // Queue.
            seed.RecentQueues.Add(new SavedQueueRecord { Name = "Evening", TrackIds = new List<string> { two.Id, gone.Id, one.Id }, CurrentTrackId = one.Id, Shuffle = true, RepeatMode = (int)RepeatMode.Queue, IsUserSaved = true, SavedUtc = DateTime.UtcNow });
            MainForm form = Open(seed);
            // The answer selects the first saved queue and clicks Restore.
            Answer(dialog =>
            {
                ListView list = All(dialog).OfType<ListView>().FirstOrDefault();
                if (list == null) return false;
                list.Items[0].Selected = true;
                All(dialog).OfType<Button>().Single(button => button.Text == "Restore queue").PerformClick();
                return true;
            });

            // Wrapping null in an array passes it as the one argument instead of as the argument
            // array itself.
            Call(form, "ShowRecentQueues", new object[] { null });

            // "Gone" is missing from the result, and "Two" and "One" keep the saved order.
            Assert.Equal(new[] { "Two", "One" }, Get<List<Track>>(form, "currentQueue").Select(track => track.Title).ToArray());
            Assert.True(Get<bool>(form, "shuffle"));
            Assert.Equal(RepeatMode.Queue, Get<RepeatMode>(form, "repeatMode"));
            AllDialogsAnswered();
        }

        [Fact]
        public void RemovingASavedQueueTakesItsRowOutOfTheList()
        {
            Catalog seed = new Catalog();
            Track one = NewTrack("One", "Ann", "First", new DateTime(2021, 1, 1)); one.Path = WriteFile(Path.Combine(temp, "q", "one.wav"), "one"); seed.Tracks.Add(one);
            seed.RecentQueues.Add(new SavedQueueRecord { Name = "Evening", TrackIds = new List<string> { one.Id }, CurrentTrackId = one.Id, IsUserSaved = true, SavedUtc = DateTime.UtcNow });
            MainForm form = Open(seed);
            // Filled from inside the dialog, because the dialog closes before the assertions run.
            string[] rows = null;
            bool removeEnabled = true;
            Answer(dialog =>
            {
                ListView list = All(dialog).OfType<ListView>().FirstOrDefault();
                if (list == null) return false;
                // BeginInvoke defers the work until the dialog's message loop is running. It
                // removes the selected queue, records the rows left and whether Remove is still
                // enabled, then cancels the dialog.
                dialog.BeginInvoke(new MethodInvoker(() =>
                {
                    list.Items[0].Selected = true;
                    Button remove = All(dialog).OfType<Button>().Single(button => button.Text == "Remove");
                    remove.PerformClick();
                    rows = list.Items.Cast<ListViewItem>().Select(row => row.Text).ToArray();
                    removeEnabled = remove.Enabled;
                    dialog.DialogResult = DialogResult.Cancel;
                }));
                return true;
            });
            // Accepts with OK any other window captioned "Localfy" that is not the main form.
            Answer(dialog =>
            {
                if (dialog.Text != "Localfy" || dialog is MainForm) return false;
                dialog.DialogResult = DialogResult.OK;
                return true;
            });

            Call(form, "ShowRecentQueues", new object[] { null });

            Assert.Empty(rows);
            // With the only row gone, Remove is disabled.
            Assert.False(removeEnabled);
            // The catalog at the form's catalogPath has no recent queues left, so the removal
            // reached disk.
            Assert.Empty(ReadCatalog(Get<string>(form, "catalogPath")).RecentQueues);
            AllDialogsAnswered();
        }

        // ---------- rules: duplicates and relinks on import ----------

        [Fact]
        public void ImportSkipsKnownFilesAndSameContentAndRelinksMissingTracks()
        {
            string folder = Path.Combine(temp, "music");
            string a = WriteFile(Path.Combine(folder, "a.wav"), "alpha audio");
            // Same contents as a.wav under another name, which makes it a content duplicate.
            string copy = WriteFile(Path.Combine(folder, "copy of a.wav"), "alpha audio");
            string moved = WriteFile(Path.Combine(folder, "moved.wav"), "moved audio");
            Catalog seed = new Catalog();
            Track known = NewTrack("Known", "Ann", "First", new DateTime(2021, 1, 1)); known.Path = a; known.Hash = Sha(a); seed.Tracks.Add(known);
            // The old path does not exist, and the hash is given in lower case. The import relinks
            // this track to moved.wav by matching contents.
            Track missing = NewTrack("Missing", "Ann", "First", new DateTime(2021, 1, 1)); missing.Path = Path.Combine(temp, "old", "moved.wav"); missing.Hash = Sha(moved).ToLowerInvariant(); seed.Tracks.Add(missing);
            MainForm form = Open(seed);

            // a.wav is passed both inside the folder and on its own.
            Call(form, "ImportPaths", new[] { folder, a }, false);

            Catalog saved = ReadCatalog(SavedCatalogPath());
            // Nothing new is added: the catalog still holds the two seeded tracks.
            Assert.Equal(2, saved.Tracks.Count);
            // The missing track now points at moved.wav, and its FileName follows the new file.
            Assert.Equal((moved, "moved.wav"), (saved.Tracks[1].Path, saved.Tracks[1].FileName));
            // The status reports no new tracks, one relink and two skipped duplicates.
            Assert.Equal("No new tracks added · 1 track linked to its file · 2 duplicates skipped", StatusText(form));
            // The skipped duplicate is left on disk.
            Assert.True(File.Exists(copy));
        }

        [Fact]
        public void ReimportingAnOriginalRelinksAManagedCopyAndDeletesIt()
        {
            string original = WriteFile(Path.Combine(temp, "originals", "song.mp3"), "song audio");
            MainForm form = Open(null);
            // The managed copy is written after Open, under the Music data folder, and named by
            // its hash with the original extension.
            string managed = WriteFile(Path.Combine(DataRoot, "Music", Sha(original) + ".mp3"), "song audio");
            Track legacy = NewTrack("Song", "Ann", "First", new DateTime(2021, 1, 1)); legacy.Path = managed; legacy.Hash = Sha(original);
            // The legacy track is added straight to the in-memory catalog and points at the
            // managed copy.
            Get<Catalog>(form, "catalog").Tracks.Add(legacy);

            Call(form, "ImportPaths", new[] { original }, false);

            // The track now points at the original, the managed copy is deleted, and the status
            // reports that removal.
            Assert.Equal(original, ReadCatalog(SavedCatalogPath()).Tracks.Single().Path);
            Assert.False(File.Exists(managed));
            Assert.Equal("No new tracks added · 1 track linked to its file · 1 managed copy removed", StatusText(form));
        }

        // ---------- rules: sort order and empty states ----------

        [Fact]
        public void AlbumSortKeepsDiscAndTrackOrderAndPutsSinglesLast()
        {
            Catalog seed = new Catalog { SortOrder = "Album A–Z" };
            // "Unknown album" marks a single. It sorts last even though its title and artist would
            // put it first.
            Track single = NewTrack("Aaa single", "Zed", "Unknown album", new DateTime(2024, 1, 1)); seed.Tracks.Add(single);
            // Album order compares names without regard to case, so "azure" comes before "Blue".
            // Within Blue, disc 1 comes before disc 2, and on disc 1 the numbered track 3 comes
            // before the untagged one.
            Track disc2 = NewTrack("Disc two opener", "Ann", "Blue", new DateTime(2024, 1, 1)); disc2.DiscNumber = 2; disc2.TrackNumber = 1; seed.Tracks.Add(disc2);
            Track untagged = NewTrack("Untagged", "Ann", "Blue", new DateTime(2020, 1, 1)); untagged.DiscNumber = 1; seed.Tracks.Add(untagged);
            Track track3 = NewTrack("Third", "Ann", "Blue", new DateTime(2024, 1, 1)); track3.DiscNumber = 1; track3.TrackNumber = 3; seed.Tracks.Add(track3);
            seed.Tracks.Add(NewTrack("Zulu", "Bob", "azure", new DateTime(2024, 1, 1)));
            MainForm form = Open(seed);

            Call(form, "ShowLibrary", "Your Library");
            string[] albumOrder = Rows(form).Select(row => row[1]).ToArray();
            // Tracks[1] is "Disc two opener". With five plays under "Most played" it moves to the
            // top after RefreshTracks.
            Get<Catalog>(form, "catalog").SortOrder = "Most played";
            Get<Catalog>(form, "catalog").Tracks[1].PlayCount = 5;
            Call(form, "RefreshTracks");

            Assert.Equal(new[] { "Zulu", "Third", "Untagged", "Disc two opener", "Aaa single" }, albumOrder);
            Assert.Equal("Disc two opener", Rows(form)[0][1]);
        }

        [Fact]
        public void EmptyViewsOfferTheMatchingWayOut()
        {
            Catalog seed = new Catalog();
            seed.Tracks.Add(NewTrack("Alpha", "Ann", "First", new DateTime(2021, 1, 1)));
            MainForm form = Open(seed);

            // An empty Liked Songs offers "Browse library". A search with no matches offers "Clear
            // search".
            Get<Button>(form, "likedSongsButton").PerformClick();
            string liked = Get<Control>(form, "emptyAction").Text;
            Get<TextBox>(form, "searchBox").Text = "nothing-matches";
            string search = Get<Control>(form, "emptyAction").Text;

            Assert.Equal(("Browse library", "Clear search"), (liked, search));
            Assert.True(Get<Panel>(form, "emptyPanel").Visible);
            Assert.False(Get<ListView>(form, "tracksView").Visible);
            // The search-view button clears the box, and the one track shows again.
            Get<Button>(form, "emptyAction").PerformClick();
            Assert.Equal("", Get<TextBox>(form, "searchBox").Text);
            Assert.Single(Rows(form));
        }

        // ---------- rules: shortcuts ----------

        [Fact]
        public void SpaceIsLeftToTheSearchBoxAndUnknownKeysPassThrough()
        {
            MainForm form = Open(null);
            Call(form, "ShowLibrary", "Search");
            Get<TextBox>(form, "searchBox").Focus();
            Application.DoEvents();

            Assert.True(Get<TextBox>(form, "searchBox").Focused);
            // Space is not handled while the search box has focus, and Ctrl+9 has no mapping, so
            // both pass through. Ctrl+F is handled.
            Assert.False(Shortcut(form, Keys.Space));
            Assert.False(Shortcut(form, Keys.Control | Keys.D9));
            Assert.True(Shortcut(form, Keys.Control | Keys.F));
        }

        // ---------- rules: path containment ----------

        [Fact]
        public void PathWithinDirectoryNeedsASeparatorAfterTheFolder()
        {
            string music = Path.Combine(temp, "Music");
            // IsPathWithinDirectory is static, so it is called with a null instance.
            Func<string, string, bool> within = (path, directory) => (bool)Call(typeof(MainForm), null, "IsPathWithinDirectory", path, directory);

            // A trailing separator on the directory is accepted.
            Assert.True(within(Path.Combine(music, "x", "a.mp3"), music + Path.DirectorySeparatorChar));
            // Case is ignored when comparing.
            Assert.True(within(Path.Combine(music.ToUpperInvariant(), "a.mp3"), music));
            // A sibling folder that merely starts with the same name ("Music2") is not inside.
            Assert.False(within(Path.Combine(temp, "Music2", "a.mp3"), music));
            // The folder itself does not count as within it, and an empty path is never within.
            Assert.False(within(music, music));
            Assert.False(within("", music));
        }

        // ---------- helpers ----------

        private string SavedCatalogPath()
        {
            // Exactly one catalog.xml must exist anywhere under Profiles.
            return Directory.GetFiles(Path.Combine(DataRoot, "Profiles"), "catalog.xml", SearchOption.AllDirectories).Single();
        }

        private static bool Shortcut(MainForm form, Keys keys)
        {
            var args = new KeyEventArgs(keys);
            // OnShortcut is called directly. Handled reports whether the key combination was
            // consumed.
            Call(form, "OnShortcut", form, args);
            return args.Handled;
        }

        private static string StatusText(MainForm form) { return Get<Control>(form, "status").Text; }

        private static List<string[]> Rows(MainForm form)
        {
            // Each row becomes an array of its sub-item texts, so column 1 is the title.
            return Get<ListView>(form, "tracksView").Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToList();
        }

        private static Track NewTrack(string title, string artist, string album, DateTime added)
        {
            // No Path is set. Tests that need a file on disk assign one themselves.
            return new Track { Title = title, Artist = artist, Album = album, FileName = title + ".wav", Added = added };
        }
    }
}
