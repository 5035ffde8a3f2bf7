using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Library jobs of issue #6: name prompts, bulk edit, bookmarks, lyrics, library health and
    /// duplicates, protection, portable copy and restored playback preferences. The first group
    /// runs each job the way its menu or button does; the rest checks the rules the jobs rest on.
    /// </summary>
    public class MaintenanceTests : MainFormHarness
    {
        public MaintenanceTests() : base("localfy-maintenance-") { }

        // ---------- the jobs ----------

        [Fact]
        public void RenamePlaylist_TakesTheTrimmedNameFromThePrompt()
        {
            // Starts on an empty catalog. The playlist is added straight to the live catalog, so
            // the form knows nothing of it until the list is reloaded.
            MainForm form = StartMainForm();
            var playlist = new Playlist { Name = "Old name" };
            Get<Catalog>(form, "catalog").Playlists.Add(playlist);
            // The playlist must appear in the list before it can be made the selected item.
            Call(form, "LoadPlaylistNames");
            Get<ListBox>(form, "playlistList").SelectedItem = playlist;

            // The prompt must open already holding the current name. The padded entry then checks
            // that the stored name is trimmed.
            On<PromptForm>(p => { Assert.Equal("Old name", Input(p).Text); Input(p).Text = "  Road trip  "; ClickButton(p, "OK"); });
            // This call blocks until the modal prompt closes, so the answer has to be queued
            // before it.
            Call(form, "RenameSelectedPlaylist");
            AllDialogsAnswered();

            Assert.Equal("Road trip", playlist.Name);
        }

        [Fact]
        public void BulkEdit_SetsTickedFieldsOnTheSelectedTracksAndAddsThemToThePlaylist()
        {
            // Each track gets its own file and hash. Only the titles and artists differ.
            MainForm form = StartMainForm(new Track { Title = "One", Artist = "Ann" }, new Track { Title = "Two", Artist = "Bob" });
            Catalog catalog = Get<Catalog>(form, "catalog");
            var mix = new Playlist { Name = "Mix" };
            catalog.Playlists.Add(mix);
            // Lists the whole library so that both tracks are rows that can be selected.
            Call(form, "ShowLibrary", "Your Library");
            foreach (ListViewItem item in Get<ListView>(form, "tracksView").Items) item.Selected = true;

            On<BulkEditForm>(f =>
            {
                // Only ARTIST and YEAR are ticked, so the titles must come through unchanged, as
                // the second assert checks.
                foreach (CheckBox tick in All(f).OfType<CheckBox>().Where(c => c.Text == "ARTIST" || c.Text == "YEAR")) tick.Checked = true;
                Box(f, "ARTIST").Text = "Various";
                // The two-digit year makes the first Apply fail with the "Year is not valid"
                // message. After the message closes, the bulk edit dialog is handled a second time
                // and given 1999.
                Box(f, "YEAR").Text = "87";
                ((ComboBox)All(f).First(c => c is ComboBox)).SelectedIndex = 1;
                ClickButton(f, "Apply");
            });
            OnMessage("Year is not valid", DialogResult.OK);
            On<BulkEditForm>(f => { Box(f, "YEAR").Text = "1999"; ClickButton(f, "Apply"); });
            // Queued handlers are used in order: edit, error message, edit again. A missing or
            // extra step leaves a timed-out dialog or an unused answer.
            Call(form, "BulkEditSelected");
            AllDialogsAnswered();

            Assert.Equal(new[] { "Various", "Various" }, catalog.Tracks.Select(track => track.Artist));
            Assert.Equal(new[] { "One", "Two" }, catalog.Tracks.Select(track => track.Title));
            Assert.Equal(new[] { 1999, 1999 }, catalog.Tracks.Select(track => track.Year));
            // Added in the list's display order, so compared as a set.
            Assert.Equal(catalog.Tracks.Select(track => track.Id).OrderBy(id => id), mix.TrackIds.OrderBy(id => id));
        }

        [Fact]
        public void EditTrackDetails_RefusesAnInvalidYearAndSavesTheCorrectedOneOnOneClick()
        {
            MainForm form = StartMainForm(new Track { Title = "Song" });
            Track track = Get<Catalog>(form, "catalog").Tracks[0];

            // A five-digit year is refused just as a two-digit one is in bulk edit.
            On<EditForm>(f => { Get<TextBox>(f, "year").Text = "20245"; ClickButton(f, "Save details"); });
            OnMessage("Year is not valid", DialogResult.OK);
            // The second pass changes the title as well. A single click must save both fields.
            On<EditForm>(f => { Get<TextBox>(f, "title").Text = "Song 2"; Get<TextBox>(f, "year").Text = "1987"; ClickButton(f, "Save details"); });
            Call(form, "EditTrackDetails", track);
            AllDialogsAnswered();

            Assert.Equal(("Song 2", 1987), (track.Title, track.Year));
        }

        [Fact]
        public void BookmarkAdd_StoresLabelAndNoteAtThePlaybackPosition()
        {
            MainForm form = StartMainForm(new Track { Title = "Talk" });
            Catalog catalog = Get<Catalog>(form, "catalog");
            // Gives the form a current track that is 200 s long while nothing plays. The bookmark
            // prompt therefore offers position 0:00 as its default label.
            PlayingWithoutAudio(form, catalog.Tracks[0], 200);

            On<PlaybackBookmarkCreateForm>(f =>
            {
                Assert.Equal("Position 0:00", Box(f, "Bookmark label").Text);
                // Padding on the label checks that it is trimmed. The note is expected back
                // exactly as typed.
                Box(f, "Bookmark label").Text = " Intro ";
                Box(f, "Bookmark note").Text = "start here";
                ClickButton(f, "Save bookmark");
            });
            Call(form, "AddPlaybackBookmark");
            AllDialogsAnswered();

            PlaybackBookmark bookmark = Assert.Single(catalog.PlaybackBookmarks);
            Assert.Equal(catalog.Tracks[0].Id, bookmark.TrackId);
            Assert.Equal(new[] { "Intro", "start here" }, new[] { bookmark.Label, bookmark.Note });
        }

        [Fact]
        public void LyricsEdit_SavesBesideTheTrackAndShowsTheNewLines()
        {
            MainForm form = StartMainForm(new Track { Title = "Song" });
            Track track = Get<Catalog>(form, "catalog").Tracks[0];
            // The track needs to be current because the lyrics editor works on the queue's current
            // entry.
            PlayingWithoutAudio(form, track, 30);

            // No lyrics file exists yet, so the editor opens empty. Text with no time stamps is
            // refused with the "No timed lines" message before anything is written.
            On<LyricsWorkshopForm>(f => { Assert.Equal("", Box(f, "Lyrics with time stamps").Text); Box(f, "Lyrics with time stamps").Text = "no stamps here"; ClickButton(f, "Save lyrics"); });
            OnMessage("No timed lines", DialogResult.OK);
            On<LyricsWorkshopForm>(f => { Box(f, "Lyrics with time stamps").Text = "[00:02.00]first\r\n[00:04.00]second"; ClickButton(f, "Save lyrics"); });
            Call(form, "EditCurrentLyrics");
            AllDialogsAnswered();

            // The saved text is written next to the audio file under the same name with the .lrc
            // extension, with its line breaks kept.
            Assert.Equal("[00:02.00]first\r\n[00:04.00]second", File.ReadAllText(Path.ChangeExtension(track.Path, ".lrc")));
            // The form re-parses the new lyrics into its current line list, stamps removed.
            Assert.Equal(new[] { "first", "second" }, Get<List<LyricLine>>(form, "currentLyrics").Select(line => line.Text));
            // Loading the lyrics moved them to the managed copy, which the next search finds first.
            Assert.Equal(Path.Combine(Get<string>(form, "root"), "Lyrics", LyricsSupport.GetStorageKey(track) + ".lrc"), track.LyricsPath);
        }

        [Fact]
        public void LibraryHealth_FolderRepairLinksAMovedFileByItsHash()
        {
            MainForm form = StartMainForm(new Track { Title = "Moved" }, new Track { Title = "Lost" });
            string dir = Directory.CreateDirectory(Path.Combine(temp, "dir")).FullName;
            List<Track> tracks = Get<Catalog>(form, "catalog").Tracks;
            string moved = Path.Combine(dir, "found.wav");
            // The first track's file is moved under a new name and the second is deleted. An
            // unrelated file shares the folder, so only the moved file's content can match a
            // stored hash.
            File.Move(tracks[0].Path, moved);
            File.Delete(tracks[1].Path);
            WriteFile(Path.Combine(dir, "other.wav"), "unrelated");

            // The preview has a row for each missing track (2), but only one of them has a match.
            var plan = (RecoveryPreviewPlan)Call(form, "BuildRecoveryPreview", dir);
            Assert.Equal(2, plan.Rows.Count);
            Assert.Equal(1, plan.MatchCount);
            // The third slot receives a value the method writes back through the argument array.
            // Invoke copies such values into the array, which is how the empty text is read
            // afterwards.
            var arguments = new object[] { plan, plan.Rows.Where(row => row.IsMatch).Select(row => row.Track.Id).ToList(), null };
            int linked = (int)Call(form, "ApplyRecoveryPreview", arguments);

            Assert.Equal("", arguments[2]);
            Assert.Equal(1, linked);
            Assert.Equal(moved, tracks[0].Path);
        }

        [Fact]
        public void DuplicateReview_ShowsExactAndPossibleGroups()
        {
            // The first pair has different titles and different file bytes. The second pair's tags
            // differ only by case and a trailing space.
            MainForm form = StartMainForm(
                new Track { Title = "Same" }, new Track { Title = "Same copy" },
                new Track { Title = "Song", Artist = "Ann", Album = "Live" }, new Track { Title = "song ", Artist = "ann", Album = "live" });
            List<Track> tracks = Get<Catalog>(form, "catalog").Tracks;
            // The copy is given the first track's hash in lower case, so the exact group shows
            // that hash comparison ignores case.
            tracks[1].Hash = tracks[0].Hash.ToLowerInvariant();
            string[] rows = null;
            On<DuplicateReviewForm>(f =>
            {
                Assert.Contains(All(f), c => c.Text == "2 groups to review");
                // Each row is read as its first column plus the fourth column, joined with a
                // slash, for comparison with the expected rows.
                rows = ((ListView)All(f).First(c => c is ListView)).Items.Cast<ListViewItem>().Select(item => item.Text + "/" + item.SubItems[3].Text).ToArray();
                f.Close();
            });
            Call(form, "ShowDuplicateReview");
            AllDialogsAnswered();

            Assert.Equal(new[] { "Exact match/2", "Possible match/2" }, rows);
            // The main window's status line reports the same group count after the review closes.
            Assert.Equal("2 duplicate groups to review", Get<Control>(form, "status").Text);
        }

        [Fact]
        public void LibraryProtection_OnThenOffConvertsCatalogAndManagedAudio()
        {
            MainForm form = StartMainForm(new Track { Title = "Kept" });
            Track track = Get<Catalog>(form, "catalog").Tracks[0];
            string plainHash = Sha(track.Path), catalogPath = Get<string>(form, "catalogPath");
            string marker = Get<string>(form, "libraryProtectionMarker");

            // One call shows two dialogs: a confirmation answered Yes, then a message that is
            // dismissed.
            OnMessage("Enable library protection", DialogResult.Yes);
            OnMessage("Library protection", DialogResult.OK);
            Call(form, "ShowLibraryProtection");
            AllDialogsAnswered();

            Assert.True(File.Exists(marker));
            // The file on disk is converted, yet its plain hash still equals the hash of the
            // original bytes.
            Assert.True(ProtectedLibraryStorage.IsProtectedAudio(track.Path));
            Assert.Equal(plainHash, ProtectedLibraryStorage.ComputePlainHash(track.Path, CancellationToken.None));
            // The catalog no longer starts with XML; its first eight bytes are a fixed ASCII
            // header.
            Assert.Equal("LFCAT001", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(catalogPath), 0, 8));

            // The second run answers No at its first prompt. The asserts below show that this
            // turns protection off and restores the plain files.
            OnMessage("Library protection", DialogResult.No);
            OnMessage("Library protection", DialogResult.OK);
            Call(form, "ShowLibraryProtection");
            AllDialogsAnswered();

            Assert.False(File.Exists(marker));
            Assert.Equal(plainHash, Sha(track.Path));
            Assert.StartsWith("<?xml", File.ReadAllText(catalogPath));
        }

        [Fact]
        public void PortableCopy_OfTheRunningLibraryHoldsProgramFlagProfilesAndVerifiedAudio()
        {
            // Track A is seeded inside the managed library.
            MainForm form = StartMainForm(new Track { Title = "A" });
            string dir = Directory.CreateDirectory(Path.Combine(temp, "dir")).FullName;
            string root = Get<string>(form, "root");
            Catalog live = Get<Catalog>(form, "catalog");
            // A file outside the library is copied in as well.
            string outside = WriteFile(Path.Combine(dir, "Elsewhere/b.wav"), "audio-b");
            live.Tracks.Add(new Track { Title = "B", Path = outside, SourcePath = outside });
            // Saving writes track B into the catalog on disk before the package is built from
            // disk.
            Call(form, "SaveCatalog");
            // A two-byte file stands as the program to copy. The package must hold it byte for
            // byte.
            string exe = WriteFile(Path.Combine(dir, "bin/Localfy.exe"), "MZ");

            // The builder reads the library from the data root, not from the form, which is why
            // the catalog was saved first.
            string result = PortablePackageBuilder.Prepare(root, Path.Combine(dir, "Out"), exe);

            string package = Path.Combine(dir, "Out", "Localfy Portable"), data = Path.Combine(package, "Data");
            Assert.StartsWith(package, result);
            Assert.True(File.Exists(Path.Combine(package, "portable.flag")));
            Assert.Equal("MZ", File.ReadAllText(Path.Combine(package, "Localfy.exe")));
            Assert.True(File.Exists(Path.Combine(data, "profiles.xml")));
            // The copied catalog sits under Profiles, in a folder named by the active profile's
            // id.
            string profileId = Get<LocalProfile>(form, "activeProfile").Id;
            Catalog copied = ReadCatalog(Path.Combine(data, "Profiles", profileId, "catalog.xml"));
            // Every copied track path is relative, so the package does not depend on where it is
            // placed.
            Assert.All(copied.Tracks, track => Assert.False(Path.IsPathRooted(track.Path)));
            // Paths resolved against the package's Data folder all land under Data/Music. Their
            // hashes equal the live files' hashes in catalog order, outside file included.
            string[] resolved = copied.Tracks.Select(track => PortablePathPolicy.Resolve(track.Path, data, "*")).ToArray();
            Assert.All(resolved, path => Assert.StartsWith(Path.Combine(data, "Music"), path));
            Assert.Equal(live.Tracks.Select(track => Sha(track.Path)), resolved.Select(Sha));
        }

        // ---------- the rules ----------

        [Fact]
        public void Prompt_ReturnsEmptyWhenCancelled()
        {
            // Clicking Cancel gives the empty string rather than any text the prompt was opened
            // with.
            On<PromptForm>(p => ClickButton(p, "Cancel"));
            Assert.Equal("", Prompt.Show(null, "Name", "Save queue", "Queue"));
            AllDialogsAnswered();
        }

        [Fact]
        public void LrcParsing_HandlesStampsOffsetAndInvalidLines()
        {
            string text = "[ar:Someone]\n[offset:+500]\n[00:10.00][01:10.50]Chorus\r\n[00:05.5]Verse\n" +
                          "no stamp\n[00:75.00]bad seconds\n[1:02:250]colon fraction\n[00:20.00]\n[xx:10.00]junk";
            // The offset of +500 ms subtracts 0.5 s: [00:05.5] gives 5.0, [00:10.00] gives 9.5,
            // [00:20.00] gives 19.5 with empty text, [1:02:250] gives 62.25 − 0.5 = 61.75, and
            // [01:10.50] gives 70.0. A line with two stamps yields one entry per stamp. Lines
            // without a stamp, tags, seconds of 75 and the xx minutes are dropped, and the result
            // is ordered by time.
            List<LyricLine> lines = LyricsSupport.ParseText(text).ToList();
            Assert.Equal(new[] { "Verse", "Chorus", "", "colon fraction", "Chorus" }, lines.Select(line => line.Text));
            Assert.Equal(new[] { 5.0, 9.5, 19.5, 61.75, 70.0 }, lines.Select(line => Math.Round(line.TimeSeconds, 3)));
            // A negative offset delays the lines; a time cannot go below zero.
            Assert.Equal(new[] { 0.0, 2.0 }, LyricsSupport.ParseText("[offset:1000]\n[00:00.50]a\n[00:03.00]b").Select(line => line.TimeSeconds));
            // A −2000 ms offset adds 2 s: 1 + 2 = 3.
            Assert.Equal(new[] { 3.0 }, LyricsSupport.ParseText("[offset:-2000]\n[00:01.00]a").Select(line => line.TimeSeconds));
            // Text with no timed line, and null, both give an empty sequence rather than an error.
            Assert.Empty(LyricsSupport.ParseText("just words\n[ti:Title]"));
            Assert.Empty(LyricsSupport.ParseText(null));
        }

        [Fact]
        public void FindActiveLine_EdgesOfTheTimeline()
        {
            // Lines b and c share 3.0 s, which is the tie case checked below.
            var lines = LyricsSupport.ParseText("[00:01.00]a\n[00:03.00]b\n[00:03.00]c\n[00:09.00]d").ToList();
            // The active line is the last one whose time is at or before the position. Before the
            // first stamp the answer is −1.
            Assert.Equal(-1, LyricsSupport.FindActiveLine(lines, 0.99));
            Assert.Equal(0, LyricsSupport.FindActiveLine(lines, 1.0));
            Assert.Equal(0, LyricsSupport.FindActiveLine(lines, 2.999));
            // Two lines at the same time: the later one in the file is the active one.
            Assert.Equal(2, LyricsSupport.FindActiveLine(lines, 3.0));
            // Any position past the last stamp stays on the last line.
            Assert.Equal(3, LyricsSupport.FindActiveLine(lines, 5000));
            // Empty and null lists both answer −1.
            Assert.Equal(-1, LyricsSupport.FindActiveLine(new List<LyricLine>(), 4));
            Assert.Equal(-1, LyricsSupport.FindActiveLine(null, 4));
        }

        [Fact]
        public void LyricsLocation_PrefersTheAssociatedFileThenManagedCopyThenSidecar()
        {
            string dir = Directory.CreateDirectory(Path.Combine(temp, "dir")).FullName;
            string audio = WriteFile(Path.Combine(dir, "Music/song.wav"), "RIFF");
            var track = new Track { Path = audio };
            string key = LyricsSupport.GetStorageKey(track);
            // The storage key ignores the case of the track id.
            Assert.Equal(key, LyricsSupport.GetStorageKey(new Track { Id = track.Id.ToUpperInvariant() }));
            // An id that is not a GUID still yields 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", LyricsSupport.GetStorageKey(new Track { Id = "not a guid" }));
            // With no lyrics file anywhere, the result is the empty string.
            Assert.Equal("", LyricsSupport.FindMatchingPath(track, dir, Path.Combine(dir, "Music")));
            string sidecar = WriteFile(Path.Combine(dir, "Music/song.lrc"), "[00:01.00]x");
            // Only the .lrc beside the audio exists, so that file is found.
            Assert.Equal(sidecar, LyricsSupport.FindMatchingPath(track, dir, Path.Combine(dir, "Music")));
            string managed = WriteFile(Path.Combine(dir, "Lyrics/" + key + ".lrc"), "[00:01.00]y");
            // Once a managed copy exists under Lyrics, it wins over the sidecar.
            Assert.Equal(managed, LyricsSupport.FindMatchingPath(track, dir, Path.Combine(dir, "Music")));
            track.LyricsPath = WriteFile(Path.Combine(dir, "Other/chosen.lrc"), "[00:01.00]z");
            // An associated file that exists wins over both others.
            Assert.Equal(track.LyricsPath, LyricsSupport.FindMatchingPath(track, dir, Path.Combine(dir, "Music")));
            track.LyricsPath = Path.Combine(dir, "gone.lrc");
            // An associated path whose file is missing is skipped, and the search falls back to
            // the managed copy.
            Assert.Equal(managed, LyricsSupport.FindMatchingPath(track, dir, Path.Combine(dir, "Music")));
            // A null track gives the empty string.
            Assert.Equal("", LyricsSupport.FindMatchingPath(null, dir, dir));
        }

        [Fact]
        public void DuplicateGrouping_ExactByHashPossibleByMetadata()
        {
            // Strings of 64 repeated digits are only needed to pass the SHA-256 shape check.
            string h1 = new string('1', 64), h2 = new string('2', 64);
            var sameHashSameTags = new[] { new Track { Title = "X", Artist = "A", Album = "B", Hash = h1 }, new Track { Title = "X", Artist = "A", Album = "B", Hash = h1 } };
            var noHash = new[] { new Track { Title = "Y", Hash = "" }, new Track { Title = "Y", Hash = "not-a-hash" } };
            // The untitled pair has distinct valid hashes, so only their blank titles could have
            // paired them.
            var untitled = new[] { new Track { Title = "", Hash = h2.Replace('2', '3') }, new Track { Title = " ", Hash = h2.Replace('2', '4') } };
            // Same title but different artists, with distinct hashes, so neither rule applies.
            var otherArtist = new[] { new Track { Title = "Z", Artist = "One", Hash = h2 }, new Track { Title = "Z", Artist = "Two", Hash = h2.Replace('2', '5') } };
            // A null entry is included in the list and must be skipped.
            List<DuplicateGroup> groups = LibraryIntelligence.FindDuplicateGroups(sameHashSameTags.Concat(noHash).Concat(untitled).Concat(otherArtist).Concat(new Track[] { null }).ToList());
            // Same hash and same tags is one exact group, not also a possible one; tracks without a
            // valid hash can only be possible matches; blank titles and different artists never pair.
            Assert.Equal(new[] { "Exact match:X", "Possible match:Y" }, groups.Select(group => group.Kind + ":" + group.Title));
            // The possible group holds both tracks that lack a valid hash.
            Assert.Equal(2, groups[1].Tracks.Count);
            // A null list gives an empty result rather than an error.
            Assert.Empty(LibraryIntelligence.FindDuplicateGroups(null));
        }

        [Fact]
        public void IsSha256_OnlySixtyFourHexDigits()
        {
            // Mixed case is accepted as long as there are exactly 64 hex digits.
            Assert.True(LibraryIntelligence.IsSha256(new string('a', 32) + new string('F', 32)));
            // A real digest from the harness, which is uppercase, also passes.
            Assert.True(LibraryIntelligence.IsSha256(Sha256(System.Text.Encoding.UTF8.GetBytes("x"))));
            Assert.False(LibraryIntelligence.IsSha256(new string('a', 63)));
            Assert.False(LibraryIntelligence.IsSha256(new string('a', 65)));
            Assert.False(LibraryIntelligence.IsSha256(new string('g', 64)));
            // A leading space fails even though the length is 64, so nothing is trimmed before the
            // check.
            Assert.False(LibraryIntelligence.IsSha256(" " + new string('a', 63)));
            Assert.False(LibraryIntelligence.IsSha256(""));
            Assert.False(LibraryIntelligence.IsSha256(null));
        }

        [Fact]
        public void PortableCopy_SharedFilesOnceNameClashesKeptApartAndNoOverwrite()
        {
            string dir = Directory.CreateDirectory(Path.Combine(temp, "dir")).FullName;
            string dataRoot = Path.Combine(dir, "Library");
            // Two files share the name song.wav in different folders and have different content.
            string first = WriteFile(Path.Combine(dir, "Library/Music/song.wav"), "one"), second = WriteFile(Path.Combine(dir, "Elsewhere/song.wav"), "two");
            string exe = WriteFile(Path.Combine(dir, "bin/Localfy.exe"), "MZ");
            var me = new LocalProfile { Name = "Me" };
            var you = new LocalProfile { Name = "You" };
            // The Me profile uses both files plus one that does not exist. You uses only the first
            // file.
            WriteProfiles(dataRoot, me, new Track { Path = first }, new Track { Path = second }, new Track { Path = Path.Combine(dir, "missing.wav") });
            WriteProfiles(dataRoot, you, new Track { Path = first });
            // Each WriteProfiles call replaces profiles.xml with a single profile, so this
            // registry is written last to list both.
            var registry = new ProfileRegistry { ActiveProfileId = me.Id, Profiles = new List<LocalProfile> { me, you } };
            using (var stream = File.Create(Path.Combine(dataRoot, "profiles.xml"))) new XmlSerializer(typeof(ProfileRegistry)).Serialize(stream, registry);

            string result = PortablePackageBuilder.Prepare(dataRoot, Path.Combine(dir, "Out"), exe);

            string music = Path.Combine(dir, "Out", "Localfy Portable", "Data", "Music");
            // The file shared by both profiles is copied once, and the clashing name becomes "song
            // (2).wav". In ordinal order that name comes first, because a space (0x20) sorts
            // before '.' (0x2E).
            Assert.Equal(new[] { "song (2).wav", "song.wav" }, Directory.GetFiles(music).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // The missing.wav track is counted as a track without an audio file, not as an error.
            Assert.Contains("2 profiles · 2 audio files copied · 1 track has no audio file", result);
            // A second package in the same place is refused and leaves nothing half-made.
            Assert.Throws<IOException>(() => PortablePackageBuilder.Prepare(dataRoot, Path.Combine(dir, "Out"), exe));
            // After the refused second run, only the first package folder is left in Out.
            Assert.Equal(new[] { "Localfy Portable" }, Directory.GetDirectories(Path.Combine(dir, "Out")).Select(Path.GetFileName));
        }

        [Fact]
        public void ProtectionMigration_StopsWhenCancelledLeavingTheRestUntouched()
        {
            string dir = Directory.CreateDirectory(Path.Combine(temp, "dir")).FullName;
            string a = WriteFile(Path.Combine(dir, "Music/a.wav"), "aaaa"), b = WriteFile(Path.Combine(dir, "Music/b.wav"), "bbbb");
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled at the first progress report, so file a is converted and
                // the loop stops before file b.
                var progress = new SyncProgress(done => cancellation.Cancel());
                // The call still returns true when it stops because of cancellation.
                Assert.True(Migrate(new List<string> { a, b }, true, cancellation.Token, progress));
            }
            Assert.True(ProtectedLibraryStorage.IsProtectedAudio(a));
            Assert.False(ProtectedLibraryStorage.IsProtectedAudio(b));
            // File b keeps its original bytes.
            Assert.Equal("bbbb", File.ReadAllText(b));
            // Already cancelled before the first file: nothing changes.
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                // An unprotect run whose token is cancelled before it starts leaves file a
                // protected.
                Assert.True(Migrate(new List<string> { a }, false, cancelled.Token, null));
            }
            Assert.True(ProtectedLibraryStorage.IsProtectedAudio(a));
            // No temporary .protecting- or .unprotecting- files are left in the folder after
            // either run.
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(dir, "Music")), path => path.Contains(".protecting-") || path.Contains(".unprotecting-"));
        }

        [Fact]
        public void RestoredPreferences_ComeFromTheBackupStateOrFallBackToOff()
        {
            // Starts on an empty catalog, since only the shuffle and repeat fields are read.
            MainForm form = StartMainForm();
            string stage = Directory.CreateDirectory(Path.Combine(temp, "stage")).FullName;
            // A stored RepeatMode of 2 comes back as RepeatMode.Track, and Shuffle true switches
            // shuffle on.
            WriteFile(Path.Combine(stage, "playback-state.xml"), "<PlaybackState><TrackId /><Position>0</Position><Shuffle>true</Shuffle><RepeatMode>2</RepeatMode></PlaybackState>");
            Call(form, "ApplyRestoredPlaybackPreferences", stage);
            Assert.True(Get<bool>(form, "shuffle"));
            Assert.Equal(RepeatMode.Track, Get<RepeatMode>(form, "repeatMode"));
            // A value of 7 is outside the enum, so the repeat mode falls back to Off.
            WriteFile(Path.Combine(stage, "playback-state.xml"), "<PlaybackState><Shuffle>true</Shuffle><RepeatMode>7</RepeatMode></PlaybackState>");
            Call(form, "ApplyRestoredPlaybackPreferences", stage);
            Assert.Equal(RepeatMode.Off, Get<RepeatMode>(form, "repeatMode"));
            File.Delete(Path.Combine(stage, "playback-state.xml"));
            // With no state file in the stage folder, shuffle goes back to false.
            Call(form, "ApplyRestoredPlaybackPreferences", stage);
            Assert.False(Get<bool>(form, "shuffle"));
        }

        // ---------- helpers ----------

        private static bool Migrate(List<string> pending, bool protect, CancellationToken token, IProgress<int> progress)
        {
            // The worker touches no window state, so it runs on an instance that was never shown.
            var form = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The object never ran a constructor, so its finalizer is suppressed and never runs on
            // the unset fields.
            GC.SuppressFinalize(form);
            // The list, flag, token and progress are passed in that order, because Call picks the
            // method by name and argument count alone.
            return (bool)Call(form, "MigrateManagedAudioFiles", pending, protect, token, progress);
        }

        /// <summary>
        /// Starts the main window on a library holding the given tracks, the way a first start
        /// finds a root catalog.xml. A track without a path gets its own small file in the
        /// managed Music folder, with its SHA-256 as the stored hash.
        /// </summary>
        private MainForm StartMainForm(params Track[] tracks)
        {
            var catalog = new Catalog();
            foreach (Track track in tracks)
            {
                // Tracks that already have a path keep it. The others get a file in the managed
                // Music folder named by the track id.
                if (string.IsNullOrEmpty(track.Path))
                {
                    // The content includes the id, so each seeded file has distinct bytes and a
                    // distinct hash. Path and SourcePath start out equal.
                    track.Path = track.SourcePath = WriteFile(Path.Combine(DataRoot, "Music", track.Id + ".wav"), "audio of " + track.Title + " " + track.Id);
                    track.FileName = Path.GetFileName(track.Path);
                }
                // Every track is hashed, including one given its own path, so stored hashes match
                // the files on disk.
                track.Hash = Sha(track.Path);
                catalog.Tracks.Add(track);
            }
            return Open(catalog);
        }

        /// <summary>
        /// Makes track the current queue entry with a known duration, as playback would, without
        /// starting any audio output.
        /// </summary>
        private static void PlayingWithoutAudio(MainForm form, Track track, double duration)
        {
            // These are the fields playback would set, and no audio device is opened. An index of
            // 0 selects the first queue entry.
            Get<List<Track>>(form, "currentQueue").Add(track);
            Set(form, "queueIndex", 0);
            Set(form, "currentDuration", duration);
        }

        /// <summary>
        /// Takes the first text box in depth-first order, which suits the one-field prompt.
        /// </summary>
        private static TextBox Input(Form form) { return All(form).OfType<TextBox>().First(); }

        private static TextBox Box(Form form, string accessibleName)
        {
            // First throws if no box has that accessible name, so a renamed field fails the test
            // at once.
            return All(form).OfType<TextBox>().First(box => box.AccessibleName == accessibleName);
        }

        private static void ClickButton(Form form, string text)
        {
            // PerformClick raises the button's click the way a user's click would.
            All(form).OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        /// <summary>
        /// Expects a dialog of type T. What the user does in it runs after the answering tick
        /// returns, as it may open the next dialog.
        /// </summary>
        private void On<T>(Action<T> act) where T : Form
        {
            // The answer claims only dialogs of type T. Any other dialog is left for a later
            // answer or for the timeout.
            Answer(f =>
            {
                if (!(f is T)) return false;
                // BeginInvoke posts the action to the dialog's message loop. The timer tick
                // therefore returns first, and a dialog the action opens is answered on a later
                // tick.
                f.BeginInvoke(new MethodInvoker(() => act((T)f)));
                return true;
            });
        }

        /// <summary>
        /// Expects a message box, found by its caption; Mono shows it as a form of its own.
        /// </summary>
        private void OnMessage(string caption, DialogResult result)
        {
            Answer(f =>
            {
                // The main form is never claimed, even when its caption matches.
                if (f.Text != caption || f is MainForm) return false;
                // Setting DialogResult closes the modal message box with that result.
                f.DialogResult = result;
                return true;
            });
        }

        private static void WriteProfiles(string dataRoot, LocalProfile profile, params Track[] tracks)
        {
            // Writes this profile's catalog under Profiles/<id>/catalog.xml. It then writes a
            // profiles.xml that lists only this profile, replacing any earlier registry.
            var catalog = new Catalog();
            catalog.Tracks.AddRange(tracks);
            WriteCatalog(Path.Combine(dataRoot, "Profiles", profile.Id, "catalog.xml"), catalog);
            var registry = new ProfileRegistry { ActiveProfileId = profile.Id, Profiles = new List<LocalProfile> { profile } };
            using (var stream = File.Create(Path.Combine(dataRoot, "profiles.xml"))) new XmlSerializer(typeof(ProfileRegistry)).Serialize(stream, registry);
        }

        /// <summary>
        /// Reports synchronously on the worker's thread, unlike Progress&lt;int&gt;, so the test sees
        /// every value before the call returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            /// <summary>
            /// SyncProgress calls the report action directly on each Report call, so no value is
            /// posted to another thread.
            /// </summary>
            private readonly Action<int> report;
            public SyncProgress(Action<int> report) { this.report = report; }
            public void Report(int value) { report(value); }
        }
    }
}
