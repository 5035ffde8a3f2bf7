using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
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
    public class MaintenanceTests
    {
        // ---------- the jobs ----------

        [Fact]
        public void RenamePlaylist_TakesTheTrimmedNameFromThePrompt()
        {
            using (var home = new TemporaryHome())
            using (var form = StartMainForm())
            {
                var catalog = Get<Catalog>(form, "catalog");
                var playlist = new Playlist { Name = "Old name" };
                catalog.Playlists.Add(playlist);
                Call(form, "LoadPlaylistNames");
                var list = Get<ListBox>(form, "playlistList");
                list.SelectedItem = list.Items.Cast<object>().First(item => item == (object)playlist);

                using (new DialogAnswers(f => Answer<PromptForm>(f, p => { Input(p).Text = "  Road trip  "; ClickButton(p, "OK"); })))
                    Call(form, "RenameSelectedPlaylist");

                Assert.Equal("Road trip", playlist.Name);
            }
        }

        [Fact]
        public void BulkEdit_SetsTickedFieldsAndAddsToThePlaylist()
        {
            var a = new Track { Title = "One", Artist = "Ann", Album = "First" };
            var b = new Track { Title = "Two", Artist = "Bob", Album = "Second" };
            var mix = new Playlist { Name = "Mix" };
            var catalog = new Catalog();
            catalog.Tracks.AddRange(new[] { a, b });
            catalog.Playlists.Add(mix);
            using (var form = new BulkEditForm(2, catalog.Playlists))
            {
                form.Show();
                Box(form, "ARTIST").Text = "Various";
                Box(form, "YEAR").Text = "1999";
                ((ComboBox)All(form).First(c => c is ComboBox)).SelectedIndex = 1;
                ClickButton(form, "Apply");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // The same call MainForm.BulkEditSelected makes with the closed form.
                BulkEditPolicy.Apply(catalog, new List<Track> { a, b }, form.ApplyTitle, form.TitleValue,
                    form.ApplyArtist, form.ArtistValue, form.ApplyAlbum, form.AlbumValue,
                    form.ApplyAlbumArtist, form.AlbumArtistValue, form.ApplyGenre, form.GenreValue,
                    form.ApplyYear, form.YearValue, form.PlaylistId);
            }
            Assert.Equal(new[] { "Various", "Various" }, new[] { a.Artist, b.Artist });
            Assert.Equal(new[] { "One", "Two" }, new[] { a.Title, b.Title });
            Assert.Equal(new[] { 1999, 1999 }, new[] { a.Year, b.Year });
            Assert.Equal(new[] { a.Id, b.Id }, mix.TrackIds);
        }

        [Fact]
        public void BookmarkAdd_StoresLabelNoteAndPosition()
        {
            var track = new Track { Title = "Talk" };
            using (var form = new PlaybackBookmarkCreateForm(track, 65))
            {
                form.Show();
                Assert.Equal("Position 1:05", Box(form, "Bookmark label").Text);
                Box(form, "Bookmark label").Text = " Intro ends ";
                Box(form, "Bookmark note").Text = "start here";
                ClickButton(form, "Save bookmark");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                PlaybackBookmark bookmark = PlaybackBookmarkPolicy.Create(track, 65, 200, form.LabelValue, form.NoteValue);
                Assert.Equal(track.Id, bookmark.TrackId);
                Assert.Equal("Intro ends", bookmark.Label);
                Assert.Equal("start here", bookmark.Note);
                Assert.Equal(65, bookmark.PositionSeconds);
            }
        }

        [Fact]
        public void LyricsEdit_SavesBesideTheTrackAndIsFoundAgain()
        {
            using (var dir = new TempDir())
            {
                string audio = dir.File("Music/song.wav", "RIFF");
                var track = new Track { Path = audio, Title = "Song", LyricsPath = dir.File("Lyrics/old.lrc", "[00:01.00]old") };
                using (var form = new LyricsWorkshopForm(track, "[00:01.00]old"))
                {
                    form.Show();
                    TextBox editor = Box(form, "Lyrics with time stamps");
                    editor.Text = "no stamps here";
                    using (new DialogAnswers(f => f != form && f.Text == "No timed lines" ? CloseWith(f, DialogResult.OK) : false))
                        ClickButton(form, "Save lyrics");
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    editor.Text = "[00:02.00]new first\r\n[00:04.00]new second";
                    ClickButton(form, "Save lyrics");
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                    LyricsWorkshopEngine.SaveBesideTrack(track, form.LyricsText);
                }
                string sidecar = Path.Combine(dir.Root, "Music", "song.lrc");
                Assert.Equal(sidecar, LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                Assert.Equal(new[] { "new first", "new second" }, LyricsSupport.ParseText(File.ReadAllText(sidecar)).Select(line => line.Text));
                Assert.Equal("RIFF", File.ReadAllText(audio));
            }
        }

        [Fact]
        public void DuplicateReview_ShowsExactAndPossibleGroups()
        {
            string hash = new string('A', 64);
            var tracks = new List<Track>
            {
                new Track { Title = "Same file", Hash = hash }, new Track { Title = "Same file copy", Hash = hash.ToLowerInvariant() },
                new Track { Title = "Song", Artist = "Ann", Album = "Live", Hash = new string('B', 64) },
                new Track { Title = "song ", Artist = "ann", Album = "live", Hash = new string('C', 64) },
                new Track { Title = "Alone", Hash = new string('D', 64) }
            };
            List<DuplicateGroup> groups = LibraryIntelligence.FindDuplicateGroups(tracks);
            using (var form = new DuplicateReviewForm(groups))
            {
                form.Show();
                Assert.Contains(All(form), c => c.Text == "2 groups to review");
                ListView list = (ListView)All(form).First(c => c is ListView);
                Assert.Equal(new[] { "Exact match", "Possible match" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
            }
        }

        [Fact]
        public void LibraryProtection_EncryptsAndDecryptsManagedAudio()
        {
            using (var dir = new TempDir())
            {
                string a = dir.File("Music/a.wav", new string('x', 3000)), b = dir.File("Music/b.wav", "short");
                string hashA = Sha(a), hashB = Sha(b);
                var reports = new List<int>();
                var progress = new SyncProgress(reports.Add);
                Assert.False(Migrate(new List<string> { a, b }, true, CancellationToken.None, progress));
                Assert.True(ProtectedLibraryStorage.IsProtectedAudio(a) && ProtectedLibraryStorage.IsProtectedAudio(b));
                Assert.NotEqual(hashA, Sha(a));
                Assert.Equal(hashA, ProtectedLibraryStorage.ComputePlainHash(a, CancellationToken.None));
                Assert.Equal(new[] { 1, 2 }, reports);
                Assert.False(Migrate(new List<string> { a, b }, false, CancellationToken.None, null));
                Assert.Equal(new[] { hashA, hashB }, new[] { Sha(a), Sha(b) });
            }
        }

        [Fact]
        public void PortableCopy_HoldsProgramFlagProfilesAndVerifiedAudio()
        {
            using (var dir = new TempDir())
            {
                string dataRoot = Path.Combine(dir.Root, "Library");
                string audio = dir.File("Library/Music/a.wav", "audio-a");
                string outside = dir.File("Elsewhere/b.wav", "audio-b");
                string exe = dir.File("bin/Localfy.exe", "MZ");
                var profile = new LocalProfile { Name = "Me" };
                WriteProfiles(dataRoot, profile, new Track { Title = "A", Path = audio, SourcePath = audio }, new Track { Title = "B", Path = outside, SourcePath = outside });
                dir.File("Library/Profiles/" + profile.Id + "/playback-state.xml", "<PlaybackState />");

                string result = PortablePackageBuilder.Prepare(dataRoot, Path.Combine(dir.Root, "Out"), exe);

                string package = Path.Combine(dir.Root, "Out", "Localfy Portable");
                Assert.StartsWith(package, result);
                Assert.True(File.Exists(Path.Combine(package, "portable.flag")));
                Assert.Equal("MZ", File.ReadAllText(Path.Combine(package, "Localfy.exe")));
                string data = Path.Combine(package, "Data");
                Assert.True(File.Exists(Path.Combine(data, "profiles.xml")));
                Assert.True(File.Exists(Path.Combine(data, "Profiles", profile.Id, "playback-state.xml")));
                Catalog copied = ReadCatalog(Path.Combine(data, "Profiles", profile.Id, "catalog.xml"));
                string[] resolved = copied.Tracks.Select(track => PortablePathPolicy.Resolve(track.Path, data, "*")).ToArray();
                Assert.All(resolved, path => Assert.StartsWith(Path.Combine(data, "Music"), Path.GetFullPath(path)));
                Assert.Equal(new[] { Sha(audio), Sha(outside) }, resolved.Select(Sha));
                Assert.Equal("audio-a", File.ReadAllText(audio));
            }
        }

        // ---------- the rules ----------

        [Fact]
        public void Prompt_ReturnsTypedTextOrEmptyWhenCancelled()
        {
            using (new DialogAnswers(f => Answer<PromptForm>(f, p => { Assert.Equal("Queue", Input(p).Text); Input(p).Text = "Mine"; ClickButton(p, "OK"); })))
                Assert.Equal("Mine", Prompt.Show(null, "Name", "Save queue", "Queue"));
            using (new DialogAnswers(f => Answer<PromptForm>(f, p => ClickButton(p, "Cancel"))))
                Assert.Equal("", Prompt.Show(null, "Name", "Save queue", "Queue"));
        }

        [Fact]
        public void LrcParsing_HandlesStampsOffsetAndInvalidLines()
        {
            string text = "[ar:Someone]\n[offset:+500]\n[00:10.00][01:10.50]Chorus\r\n[00:05.5]Verse\n" +
                          "no stamp\n[00:75.00]bad seconds\n[1:02:250]colon fraction\n[00:20.00]\n[xx:10.00]junk";
            List<LyricLine> lines = LyricsSupport.ParseText(text).ToList();
            Assert.Equal(new[] { "Verse", "Chorus", "", "colon fraction", "Chorus" }, lines.Select(line => line.Text));
            Assert.Equal(new[] { 5.0, 9.5, 19.5, 61.75, 70.0 }, lines.Select(line => Math.Round(line.TimeSeconds, 3)));
            // A negative offset delays the lines; a time cannot go below zero.
            Assert.Equal(new[] { 0.0, 2.0 }, LyricsSupport.ParseText("[offset:1000]\n[00:00.50]a\n[00:03.00]b").Select(line => line.TimeSeconds));
            Assert.Equal(new[] { 3.0 }, LyricsSupport.ParseText("[offset:-2000]\n[00:01.00]a").Select(line => line.TimeSeconds));
            Assert.Empty(LyricsSupport.ParseText("just words\n[ti:Title]"));
            Assert.Empty(LyricsSupport.ParseText(null));
        }

        [Fact]
        public void FindActiveLine_EdgesOfTheTimeline()
        {
            var lines = LyricsSupport.ParseText("[00:01.00]a\n[00:03.00]b\n[00:03.00]c\n[00:09.00]d").ToList();
            Assert.Equal(-1, LyricsSupport.FindActiveLine(lines, 0.99));
            Assert.Equal(0, LyricsSupport.FindActiveLine(lines, 1.0));
            Assert.Equal(0, LyricsSupport.FindActiveLine(lines, 2.999));
            // Two lines at the same time: the later one in the file is the active one.
            Assert.Equal(2, LyricsSupport.FindActiveLine(lines, 3.0));
            Assert.Equal(3, LyricsSupport.FindActiveLine(lines, 5000));
            Assert.Equal(-1, LyricsSupport.FindActiveLine(new List<LyricLine>(), 4));
            Assert.Equal(-1, LyricsSupport.FindActiveLine(null, 4));
        }

        [Fact]
        public void LyricsLocation_PrefersTheAssociatedFileThenManagedCopyThenSidecar()
        {
            using (var dir = new TempDir())
            {
                string audio = dir.File("Music/song.wav", "RIFF");
                var track = new Track { Path = audio };
                string key = LyricsSupport.GetStorageKey(track);
                Assert.Equal(key, LyricsSupport.GetStorageKey(new Track { Id = track.Id.ToUpperInvariant() }));
                Assert.Matches("^[0-9a-f]{32}$", LyricsSupport.GetStorageKey(new Track { Id = "not a guid" }));
                Assert.Equal("", LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                string sidecar = dir.File("Music/song.lrc", "[00:01.00]x");
                Assert.Equal(sidecar, LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                string managed = dir.File("Lyrics/" + key + ".lrc", "[00:01.00]y");
                Assert.Equal(managed, LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                track.LyricsPath = dir.File("Other/chosen.lrc", "[00:01.00]z");
                Assert.Equal(track.LyricsPath, LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                track.LyricsPath = Path.Combine(dir.Root, "gone.lrc");
                Assert.Equal(managed, LyricsSupport.FindMatchingPath(track, dir.Root, Path.Combine(dir.Root, "Music")));
                Assert.Equal("", LyricsSupport.FindMatchingPath(null, dir.Root, dir.Root));
            }
        }

        [Fact]
        public void DuplicateGrouping_ExactByHashPossibleByMetadata()
        {
            string h1 = new string('1', 64), h2 = new string('2', 64);
            var sameHashSameTags = new[] { new Track { Title = "X", Artist = "A", Album = "B", Hash = h1 }, new Track { Title = "X", Artist = "A", Album = "B", Hash = h1 } };
            var noHash = new[] { new Track { Title = "Y", Hash = "" }, new Track { Title = "Y", Hash = "not-a-hash" } };
            var untitled = new[] { new Track { Title = "", Hash = h2.Replace('2', '3') }, new Track { Title = " ", Hash = h2.Replace('2', '4') } };
            var otherArtist = new[] { new Track { Title = "Z", Artist = "One", Hash = h2 }, new Track { Title = "Z", Artist = "Two", Hash = h2.Replace('2', '5') } };
            List<DuplicateGroup> groups = LibraryIntelligence.FindDuplicateGroups(sameHashSameTags.Concat(noHash).Concat(untitled).Concat(otherArtist).Concat(new Track[] { null }).ToList());
            // Same hash and same tags is one exact group, not also a possible one; tracks without a
            // valid hash can only be possible matches; blank titles and different artists never pair.
            Assert.Equal(new[] { "Exact match:X", "Possible match:Y" }, groups.Select(group => group.Kind + ":" + group.Title));
            Assert.Equal(2, groups[1].Tracks.Count);
            Assert.Empty(LibraryIntelligence.FindDuplicateGroups(null));
        }

        [Fact]
        public void IsSha256_OnlySixtyFourHexDigits()
        {
            Assert.True(LibraryIntelligence.IsSha256(new string('a', 32) + new string('F', 32)));
            Assert.True(LibraryIntelligence.IsSha256(Sha256Hex("x")));
            Assert.False(LibraryIntelligence.IsSha256(new string('a', 63)));
            Assert.False(LibraryIntelligence.IsSha256(new string('a', 65)));
            Assert.False(LibraryIntelligence.IsSha256(new string('g', 64)));
            Assert.False(LibraryIntelligence.IsSha256(" " + new string('a', 63)));
            Assert.False(LibraryIntelligence.IsSha256(""));
            Assert.False(LibraryIntelligence.IsSha256(null));
        }

        [Fact]
        public void PortableCopy_SharedFilesOnceNameClashesKeptApartAndNoOverwrite()
        {
            using (var dir = new TempDir())
            {
                string dataRoot = Path.Combine(dir.Root, "Library");
                string first = dir.File("Library/Music/song.wav", "one"), second = dir.File("Elsewhere/song.wav", "two");
                string exe = dir.File("bin/Localfy.exe", "MZ");
                var me = new LocalProfile { Name = "Me" };
                var you = new LocalProfile { Name = "You" };
                WriteProfiles(dataRoot, me, new Track { Path = first }, new Track { Path = second }, new Track { Path = Path.Combine(dir.Root, "missing.wav") });
                WriteProfiles(dataRoot, you, new Track { Path = first });
                var registry = new ProfileRegistry { ActiveProfileId = me.Id, Profiles = new List<LocalProfile> { me, you } };
                using (var stream = File.Create(Path.Combine(dataRoot, "profiles.xml"))) new XmlSerializer(typeof(ProfileRegistry)).Serialize(stream, registry);

                string result = PortablePackageBuilder.Prepare(dataRoot, Path.Combine(dir.Root, "Out"), exe);

                string music = Path.Combine(dir.Root, "Out", "Localfy Portable", "Data", "Music");
                Assert.Equal(new[] { "song (2).wav", "song.wav" }, Directory.GetFiles(music).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
                Assert.Contains("2 profiles · 2 audio files copied · 1 track has no audio file", result);
                // A second package in the same place is refused and leaves nothing half-made.
                Assert.Throws<IOException>(() => PortablePackageBuilder.Prepare(dataRoot, Path.Combine(dir.Root, "Out"), exe));
                Assert.Equal(new[] { "Localfy Portable" }, Directory.GetDirectories(Path.Combine(dir.Root, "Out")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ProtectionMigration_StopsWhenCancelledLeavingTheRestUntouched()
        {
            using (var dir = new TempDir())
            {
                string a = dir.File("Music/a.wav", "aaaa"), b = dir.File("Music/b.wav", "bbbb");
                using (var cancellation = new CancellationTokenSource())
                {
                    var progress = new SyncProgress(done => cancellation.Cancel());
                    Assert.True(Migrate(new List<string> { a, b }, true, cancellation.Token, progress));
                }
                Assert.True(ProtectedLibraryStorage.IsProtectedAudio(a));
                Assert.False(ProtectedLibraryStorage.IsProtectedAudio(b));
                Assert.Equal("bbbb", File.ReadAllText(b));
                // Already cancelled before the first file: nothing changes.
                using (var cancelled = new CancellationTokenSource())
                {
                    cancelled.Cancel();
                    Assert.True(Migrate(new List<string> { a }, false, cancelled.Token, null));
                }
                Assert.True(ProtectedLibraryStorage.IsProtectedAudio(a));
                Assert.Empty(Directory.GetFiles(Path.Combine(dir.Root, "Music")).Where(path => path.Contains(".protecting-") || path.Contains(".unprotecting-")));
            }
        }

        [Fact]
        public void RestoredPreferences_ComeFromTheBackupStateOrFallBackToOff()
        {
            using (var home = new TemporaryHome())
            using (var form = StartMainForm())
            using (var stage = new TempDir())
            {
                stage.File("playback-state.xml", "<PlaybackState><TrackId /><Position>0</Position><Shuffle>true</Shuffle><RepeatMode>2</RepeatMode></PlaybackState>");
                Call(form, "ApplyRestoredPlaybackPreferences", stage.Root);
                Assert.True(Get<bool>(form, "shuffle"));
                Assert.Equal(RepeatMode.Track, Get<RepeatMode>(form, "repeatMode"));
                stage.File("playback-state.xml", "<PlaybackState><Shuffle>true</Shuffle><RepeatMode>7</RepeatMode></PlaybackState>");
                Call(form, "ApplyRestoredPlaybackPreferences", stage.Root);
                Assert.Equal(RepeatMode.Off, Get<RepeatMode>(form, "repeatMode"));
                File.Delete(Path.Combine(stage.Root, "playback-state.xml"));
                Call(form, "ApplyRestoredPlaybackPreferences", stage.Root);
                Assert.False(Get<bool>(form, "shuffle"));
            }
        }

        // ---------- helpers ----------

        private static bool Migrate(List<string> pending, bool protect, CancellationToken token, IProgress<int> progress)
        {
            // The worker touches no window state, so it runs on an instance that was never shown.
            var form = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            return (bool)typeof(MainForm).GetMethod("MigrateManagedAudioFiles", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { pending, protect, token, progress });
        }

        private static MainForm StartMainForm()
        {
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        private static object Call(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        private static TextBox Input(Form form) { return All(form).OfType<TextBox>().First(); }

        private static TextBox Box(Form form, string accessibleName)
        {
            return All(form).OfType<TextBox>().First(box => box.AccessibleName == accessibleName);
        }

        private static void ClickButton(Form form, string text)
        {
            All(form).OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        private static bool Answer<T>(Form form, Action<T> action) where T : Form
        {
            var typed = form as T;
            if (typed == null || !typed.Visible) return false;
            action(typed);
            return true;
        }

        private static bool CloseWith(Form form, DialogResult result) { form.DialogResult = result; return true; }

        private static string Sha(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        private static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        private static void WriteProfiles(string dataRoot, LocalProfile profile, params Track[] tracks)
        {
            string folder = Path.Combine(dataRoot, "Profiles", profile.Id);
            Directory.CreateDirectory(folder);
            var catalog = new Catalog();
            catalog.Tracks.AddRange(tracks);
            using (var stream = File.Create(Path.Combine(folder, "catalog.xml"))) new XmlSerializer(typeof(Catalog)).Serialize(stream, catalog);
            var registry = new ProfileRegistry { ActiveProfileId = profile.Id, Profiles = new List<LocalProfile> { profile } };
            using (var stream = File.Create(Path.Combine(dataRoot, "profiles.xml"))) new XmlSerializer(typeof(ProfileRegistry)).Serialize(stream, registry);
        }

        private static Catalog ReadCatalog(string path)
        {
            using (var stream = File.OpenRead(path)) return (Catalog)new XmlSerializer(typeof(Catalog)).Deserialize(stream);
        }

        /// <summary>
        /// Reports synchronously on the worker's thread, unlike Progress&lt;int&gt;, so the test sees
        /// every value before the call returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            private readonly Action<int> report;
            public SyncProgress(Action<int> report) { this.report = report; }
            public void Report(int value) { report(value); }
        }

        /// <summary>
        /// Answers modal dialogs opened while it is alive: a UI timer ticks inside the modal loop
        /// and hands each open form to the next answer until that answer reports it handled one.
        /// </summary>
        private sealed class DialogAnswers : IDisposable
        {
            private readonly Queue<Func<Form, bool>> answers;
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

            public DialogAnswers(params Func<Form, bool>[] steps)
            {
                answers = new Queue<Func<Form, bool>>(steps);
                timer.Tick += delegate
                {
                    if (answers.Count == 0) { timer.Stop(); return; }
                    foreach (Form open in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    {
                        if (answers.Count > 0 && answers.Peek()(open)) { answers.Dequeue(); break; }
                    }
                };
                timer.Start();
            }

            public void Dispose() { timer.Stop(); timer.Dispose(); }
        }

        private sealed class TempDir : IDisposable
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "localfy-dialogs-" + Guid.NewGuid().ToString("N"));
            public TempDir() { Directory.CreateDirectory(Root); }

            public string File(string relative, string content)
            {
                string path = Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, content);
                return path;
            }

            public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
        }
    }
}
