/*
 * Exercises the library model by calling MainForm's private catalog and resume methods through
 * reflection on a form built without its constructor, and by calling the static policy classes for
 * smart playlists, M3U files, queue history and bookmarks directly. Each test gets its own
 * temporary folder from the constructor and loses it in Dispose, and Host points every path field
 * of the form into that folder. The usual flow builds a Catalog, stores it in the form's catalog
 * field, runs SaveCatalog and then LoadCatalog, and asserts on the returned object. Other tests
 * write broken or hand-made XML straight to catalogPath or playbackStatePath to check the repair
 * and recovery rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Library data model of issue #3: catalog load, repair and save with playlists, folders,
    /// smart rules, queues and bookmarks; smart playlists; M3U import and export; the resume
    /// record; portable paths. Catalog and resume files go through MainForm's own LoadCatalog,
    /// SaveCatalog, LoadPlaybackState and SavePlaybackState on a form whose constructor is skipped
    /// (they only use the path fields set here), so no window is needed.
    /// </summary>
    public class LibraryModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a distinct folder named
        /// with 32 hex digits.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "localfy-model-" + Guid.NewGuid().ToString("N"));

        public LibraryModelTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// Recursive delete; any failure, such as a file still held open, is swallowed so cleanup
        /// can never fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // ---------- the jobs ----------

        [Fact]
        public void Catalog_SavesAndLoadsPlaylistsFoldersRulesQueuesAndBookmarks()
        {
            // Not portable, so paths are written as they stand and no relative conversion takes
            // part.
            var form = Host(false);
            var catalog = new Catalog();
            var alpha = new Track { Title = "Alpha", Artist = "Ann", Genre = "Rock" };
            var beta = new Track { Title = "Beta", Artist = "Bob", Genre = "Jazz" };
            catalog.Tracks.AddRange(new[] { alpha, beta });
            var folder = new PlaylistFolder { Name = "Moods", SortOrder = 0 };
            catalog.PlaylistFolders.Add(folder);
            // TrackIds are given out of catalog order (beta, alpha) so the assertion proves the
            // stored order is kept, not re-sorted.
            catalog.Playlists.Add(new Playlist { Name = "Mix", FolderId = folder.Id, IsPinned = true, SortOrder = 0, TrackIds = { beta.Id, alpha.Id } });
            // A smart playlist holds rules rather than track ids; its contents are recomputed from
            // the loaded tracks at the assertion.
            catalog.Playlists.Add(new Playlist { Name = "Rock", IsSmart = true, MatchAllRules = false, SortOrder = 1, Rules = { new SmartPlaylistRule { Field = "Genre", Operator = "Is", Value = "Rock" } } });
            // Named capture with beta as current track, shuffle on and repeat Track; the round
            // trip expects these back as IsUserSaved true, Shuffle true, RepeatMode 2 and
            // CurrentTrackId beta.
            QueueHistoryPolicy.CaptureNamed(catalog, new[] { alpha, beta }, beta, true, RepeatMode.Track, "Evening");
            catalog.PlaybackBookmarks.Add(PlaybackBookmarkPolicy.Create(alpha, 42.5, 180, "Chorus", "loud part"));
            Set(form, "catalog", catalog);

            // Save then load goes through the real file on disk, so every assertion below checks
            // the serialized form.
            Call(form, "SaveCatalog");
            var loaded = (Catalog)Call(form, "LoadCatalog");

            var mix = loaded.Playlists.Single(p => p.Name == "Mix");
            Assert.Equal(new[] { beta.Id, alpha.Id }, mix.TrackIds);
            Assert.Equal(folder.Id, mix.FolderId);
            Assert.True(mix.IsPinned);
            Assert.Equal("Moods", loaded.PlaylistFolders.Single().Name);
            var rock = loaded.Playlists.Single(p => p.Name == "Rock");
            // Only Alpha has Genre Rock, so with one rule the any-match playlist yields just
            // "Alpha".
            Assert.Equal(new[] { "Alpha" }, SmartPlaylistEngine.Evaluate(rock, loaded.Tracks).Select(t => t.Title));
            var queue = loaded.RecentQueues.Single();
            // RepeatMode is stored in the queue record as an integer; RepeatMode.Track comes back
            // as 2.
            Assert.Equal(("Evening", true, true, 2, beta.Id), (queue.Name, queue.IsUserSaved, queue.Shuffle, queue.RepeatMode, queue.CurrentTrackId));
            Assert.Equal(new[] { alpha.Id, beta.Id }, queue.TrackIds);
            var bookmark = loaded.PlaybackBookmarks.Single();
            // The bookmark also keeps a copy of the track title, checked alongside the label,
            // note, position and track id.
            Assert.Equal(("Chorus", "loud part", 42.5, alpha.Id, "Alpha"), (bookmark.Label, bookmark.Note, bookmark.PositionSeconds, bookmark.TrackId, bookmark.TrackTitle));
        }

        [Fact]
        public void Catalog_UnreadableFileIsKeptAsideAndTheBackupIsLoaded()
        {
            var form = Host(false);
            var catalog = new Catalog();
            catalog.Playlists.Add(new Playlist { Name = "Kept" });
            Set(form, "catalog", catalog);
            Call(form, "SaveCatalog");
            Call(form, "SaveCatalog"); // the second save rolls the first into catalog.xml.bak
            string path = (string)Get(form, "catalogPath");
            // Truncated XML that cannot be parsed, while catalog.xml.bak still holds the valid
            // "Kept" catalog.
            File.WriteAllText(path, "<Catalog><Playlists><Playlist>");

            var loaded = (Catalog)Call(form, "LoadCatalog");

            Assert.Equal("Kept", loaded.Playlists.Single().Name);
            // Exactly one set-aside copy must exist, named catalog.xml.corrupt- followed by a
            // suffix.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "catalog.xml.corrupt-*"));
            Assert.Contains("recovered from its last valid save", (string)Get(form, "catalogRecoveryNotice"));

            // A main file that cannot be rewritten (here its temporary sibling's name is too long)
            // still opens the recovered catalog.
            string unwritable = Path.Combine(dir, new string('c', 230) + ".xml");
            // A valid backup sits beside the long-named file, so the fallback has something to
            // load.
            File.Copy(path + ".bak", unwritable + ".bak");
            File.WriteAllText(unwritable, "<Catalog><Playlists><Playlist>");
            // Retargets the same form; LoadCatalog reads catalogPath from the field each call.
            Set(form, "catalogPath", unwritable);
            // Even though the main file cannot be rewritten from the backup, loading still returns
            // the backup's playlist.
            Assert.Equal("Kept", ((Catalog)Call(form, "LoadCatalog")).Playlists.Single().Name);
        }

        [Fact]
        public void SmartPlaylist_MatchesAllOrAnyOfItsRules()
        {
            // Old rock matches only the Genre rule, New rock matches both, and Jazz matches only
            // Year (2023 is at least 2020).
            var old = new Track { Title = "Old rock", Genre = "Rock", Year = 1975, Added = DateTime.Now.AddDays(-400) };
            var fresh = new Track { Title = "New rock", Genre = "Rock", Year = 2022, IsFavorite = true };
            var jazz = new Track { Title = "Jazz", Genre = "Jazz", Year = 2023 };
            var rules = new List<SmartPlaylistRule>
            {
                new SmartPlaylistRule { Field = "Genre", Operator = "Is", Value = "rock" },
                new SmartPlaylistRule { Field = "Year", Operator = "AtLeast", Value = "2020" }
            };

            // All-rules mode keeps only New rock; any-rule mode keeps all three, in the order the
            // tracks were passed.
            var all = SmartPlaylistEngine.Evaluate(new Playlist { IsSmart = true, MatchAllRules = true, Rules = rules }, new[] { old, fresh, jazz });
            var any = SmartPlaylistEngine.Evaluate(new Playlist { IsSmart = true, MatchAllRules = false, Rules = rules }, new[] { old, fresh, jazz });

            Assert.Equal(new[] { "New rock" }, all.Select(t => t.Title));
            Assert.Equal(new[] { "Old rock", "New rock", "Jazz" }, any.Select(t => t.Title));
        }

        [Fact]
        public void M3u_ExportedPlaylistImportsBackToTheSameTracks()
        {
            // Real files are written so the import can find them on disk; the different fill bytes
            // give each file distinct content.
            var a = new Track { Title = "Alpha", Artist = "Ann", Path = AudioFile("a.wav", 1) };
            // An empty Artist makes the EXTINF title just "Beta", while Alpha gets "Ann - Alpha".
            var b = new Track { Title = "Beta", Artist = "", Path = AudioFile("b.wav", 2) };
            var playlist = new Playlist { Name = "Mix", TrackIds = { b.Id, a.Id } };
            string target = Path.Combine(dir, "out", "mix.m3u8");

            // Evaluate on a non-smart playlist returns its tracks in TrackIds order (b then a),
            // which is the order written.
            int written = PlaylistInterchange.WriteM3u8(target, playlist, SmartPlaylistEngine.Evaluate(playlist, new[] { a, b }));
            // Appends a remote URL and a local path that does not exist to check how unmatched
            // rows are reported.
            File.AppendAllText(target, "http://example.invalid/x.mp3\n" + Path.Combine(dir, "gone.wav") + "\n");
            var document = PlaylistInterchange.ReadAndMatch(target, new[] { a, b });

            Assert.Equal(2, written);
            // Only the first five lines are compared because the appended entries follow; EXTINF
            // duration is written as -1.
            Assert.Equal(new[] { "#EXTM3U", "#EXTINF:-1,Beta", b.Path, "#EXTINF:-1,Ann - Alpha", a.Path }, File.ReadAllLines(target).Take(5));
            Assert.Equal(new[] { b.Id, a.Id }, document.MatchedTrackIds);
            // One status per entry in file order: the two written tracks match by path, the URL is
            // skipped and the missing file is reported.
            Assert.Equal(new[] { "Matched saved path", "Matched saved path", "Remote or invalid path skipped", "File is missing" }, document.Rows.Select(r => r.Status));
        }

        [Fact]
        public void PlaybackState_ResumeTrackPositionShuffleAndRepeatSurviveARestart()
        {
            var form = Host(false);
            var catalog = new Catalog();
            var track = new Track { Title = "Alpha" };
            catalog.Tracks.Add(track);
            catalog.LastTrackId = track.Id;
            catalog.LastPosition = 73.25;
            Set(form, "catalog", catalog);
            // Shuffle and repeat live in form fields, not in the Catalog, so SavePlaybackState
            // must read them from the form.
            Set(form, "shuffle", true);
            Set(form, "repeatMode", RepeatMode.Queue);
            Call(form, "SavePlaybackState");

            // Host uses a fixed profile folder, so the second form reads the very file the first
            // one wrote.
            var restarted = Host(false);
            // The new catalog holds the same track, so the saved track id can be resolved on load.
            var fresh = new Catalog();
            fresh.Tracks.Add(track);
            Set(restarted, "catalog", fresh);
            Call(restarted, "LoadPlaybackState");

            Assert.Equal((track.Id, 73.25), (fresh.LastTrackId, fresh.LastPosition));
            Assert.True((bool)Get(restarted, "shuffle"));
            Assert.Equal(RepeatMode.Queue, (RepeatMode)Get(restarted, "repeatMode"));
            // The resume file is plain XML whose root element is PlaybackState.
            var document = new System.Xml.XmlDocument();
            document.Load((string)Get(form, "playbackStatePath"));
            Assert.Equal("PlaybackState", document.DocumentElement.Name);
        }

        [Fact]
        public void PortableMode_StoresPathsInsideTheDataFolderRelativeAndLoadsThemAbsolute()
        {
            var form = Host(true);
            string music = Path.Combine(dir, "Music", "a.wav");
            // This path lies outside the data folder, so it must be written absolute even in
            // portable mode.
            string outside = Path.Combine(Path.GetTempPath(), "elsewhere", "b.wav");
            // Lyrics sit under Music rather than a Lyrics folder, so the lyrics path stays
            // absolute.
            var track = new Track { Title = "Alpha", Path = music, SourcePath = outside, ArtworkPath = Path.Combine(dir, "Artwork", "a.jpg"), LyricsPath = Path.Combine(dir, "Music", "a.lrc") };
            var catalog = new Catalog();
            catalog.Tracks.Add(track);
            Set(form, "catalog", catalog);

            Call(form, "SaveCatalog");
            string xml = File.ReadAllText((string)Get(form, "catalogPath"));
            var loaded = (Catalog)Call(form, "LoadCatalog");

            // The track file under the data folder is written relative to it, as Music followed by
            // a.wav.
            Assert.Contains("<Path>" + Path.Combine("Music", "a.wav") + "</Path>", xml);
            Assert.Contains("<SourcePath>" + outside + "</SourcePath>", xml);
            Assert.Contains("<ArtworkPath>" + Path.Combine("Artwork", "a.jpg") + "</ArtworkPath>", xml);
            // Lyrics are made relative only inside the Lyrics folder.
            Assert.Contains("<LyricsPath>" + track.LyricsPath + "</LyricsPath>", xml);
            Assert.Equal(music, track.Path); // the live track keeps its full path after the write
            var back = loaded.Tracks.Single();
            // On load each relative path is resolved against the data folder back to the full
            // paths given at the start.
            Assert.Equal((music, outside, track.ArtworkPath, track.LyricsPath), (back.Path, back.SourcePath, back.ArtworkPath, back.LyricsPath));
        }

        // ---------- the rules the jobs rest on ----------

        /// <summary>
        /// A hand-written or older catalog: orders missing, ids repeated or not Guids, a folder that
        /// no longer exists, an invalid rule, a queue with an out-of-range repeat mode and a
        /// bookmark for a track that is gone.
        /// </summary>
        [Fact]
        public void LoadCatalog_RepairsIdsOrdersReferencesAndRanges()
        {
            var form = Host(false);
            string id = Guid.NewGuid().ToString("N");
            string folder = Guid.NewGuid().ToString("N");
            // Nothing has been saved yet, so the profile folder must be created before writing the
            // hand-made file.
            Directory.CreateDirectory(Path.GetDirectoryName((string)Get(form, "catalogPath")));
            // Two folders share one id, the first name has padding and order 3; p1 is not a Guid
            // and lists one id twice (upper and lower case) plus an unknown id.
            File.WriteAllText((string)Get(form, "catalogPath"),
                "<Catalog><Tracks><Track><Id>" + id + "</Id><Title>Alpha</Title></Track></Tracks>" +
                "<PlaylistFolders><PlaylistFolder><Id>" + folder + "</Id><Name>  Moods  </Name><SortOrder>3</SortOrder></PlaylistFolder><PlaylistFolder><Id>" + folder + "</Id></PlaylistFolder></PlaylistFolders>" +
                "<Playlists>" +
                "<Playlist><Id>p1</Id><Name>First</Name><SortOrder>2</SortOrder><TrackIds><string>" + id + "</string><string>" + id.ToUpperInvariant() + "</string><string>missing</string></TrackIds></Playlist>" +
                "<Playlist><Name>Second</Name><FolderId>" + Guid.NewGuid().ToString("N") + "</FolderId></Playlist>" +
                "<Playlist><Name></Name><IsSmart>true</IsSmart><Rules><SmartPlaylistRule><Field>title</Field><Operator>Is</Operator><Value>x</Value></SmartPlaylistRule><SmartPlaylistRule><Field>Year</Field><Operator>AtMost</Operator><Value>1999</Value></SmartPlaylistRule></Rules></Playlist>" +
                "</Playlists>" +
                "<RecentQueues><SavedQueueRecord><Name></Name><TrackIds><string>" + id + "</string><string>" + id + "</string><string>gone</string></TrackIds><CurrentTrackId>gone</CurrentTrackId><RepeatMode>7</RepeatMode><IsUserSaved>true</IsUserSaved></SavedQueueRecord></RecentQueues>" +
                "<PlaybackBookmarks><PlaybackBookmark><TrackId>gone</TrackId></PlaybackBookmark><PlaybackBookmark><TrackId>" + id + "</TrackId><PositionSeconds>-4</PositionSeconds></PlaybackBookmark></PlaybackBookmarks>" +
                "</Catalog>");

            var loaded = (Catalog)Call(form, "LoadCatalog");

            // The first folder with a repeated id keeps it; only the later duplicate is changed.
            Assert.Equal(new[] { folder }, loaded.PlaylistFolders.Select(f => f.Id).Take(1));
            // The padded name is trimmed, the nameless duplicate is renamed and placed after the
            // highest order: 3 + 1 = 4.
            Assert.Equal(("Moods", "Untitled folder", 4), (loaded.PlaylistFolders[0].Name, loaded.PlaylistFolders[1].Name, loaded.PlaylistFolders[1].SortOrder));
            Assert.NotEqual(folder, loaded.PlaylistFolders[1].Id);
            var first = loaded.Playlists[0];
            // The non-Guid id p1 is replaced by a fresh Guid.
            Assert.True(Guid.TryParse(first.Id, out _));
            // The upper-case copy counts as a duplicate and the unknown id is dropped, leaving one
            // id.
            Assert.Equal(new[] { id }, first.TrackIds);
            // Playlists with no stored order are numbered after the highest order in their group.
            Assert.Equal(("", 3), (loaded.Playlists[1].FolderId, loaded.Playlists[1].SortOrder));
            // An empty name becomes "Untitled playlist", and the next free order in that group is
            // 4.
            Assert.Equal(("Untitled playlist", 4), (loaded.Playlists[2].Name, loaded.Playlists[2].SortOrder));
            // The rule with Field "title" is removed and the Year rule stays.
            Assert.Equal(new[] { "Year" }, loaded.Playlists[2].Rules.Select(r => r.Field));
            var queue = loaded.RecentQueues.Single();
            // Empty name becomes "Saved queue", repeat 7 comes back as 2, the unknown current id
            // is cleared, and of id, id, gone only "gone" is removed, so 2 ids remain and the
            // repeated id is kept.
            Assert.Equal(("Saved queue", 2, "", 2), (queue.Name, queue.RepeatMode, queue.CurrentTrackId, queue.TrackIds.Count));
            // A record with no saved time gets one in UTC, close to the time of loading.
            Assert.Equal(DateTimeKind.Utc, queue.SavedUtc.Kind);
            Assert.True(queue.SavedUtc > DateTime.UtcNow.AddMinutes(-5));
            var bookmark = loaded.PlaybackBookmarks.Single();
            // The bookmark for the vanished track is removed and the negative position -4 is
            // raised to 0.
            Assert.Equal((id, 0d), (bookmark.TrackId, bookmark.PositionSeconds));
        }

        [Fact]
        public void RecentQueues_KeepEveryNamedQueueAndTheTenNewestAutomaticOnes()
        {
            var form = Host(false);
            var catalog = new Catalog();
            var tracks = Enumerable.Range(0, 12).Select(i => new Track { Title = "T" + i }).ToList();
            catalog.Tracks.AddRange(tracks);
            // One named queue of two tracks, then twelve automatic one-track queues, Auto 0 to
            // Auto 11.
            QueueHistoryPolicy.CaptureNamed(catalog, tracks.Take(2), null, false, RepeatMode.Off, "Mine");
            for (int i = 0; i < 12; i++) QueueHistoryPolicy.Capture(catalog, tracks.Skip(i).Take(1), null, false, RepeatMode.Off, "Auto " + i);
            // The same queue again refreshes its entry instead of taking a new one.
            QueueHistoryPolicy.Capture(catalog, tracks.Skip(11).Take(1), null, true, RepeatMode.Track, "");
            Set(form, "catalog", catalog);
            Call(form, "SaveCatalog");

            var loaded = (Catalog)Call(form, "LoadCatalog");
            int index;
            // With no current track recorded, Restore reports index 0.
            var restored = QueueHistoryPolicy.Restore(loaded.RecentQueues[0], loaded.Tracks, out index);

            // 1 named + 10 newest automatic = 11; the refresh above took no extra slot.
            Assert.Equal(11, loaded.RecentQueues.Count);
            Assert.Equal(("Mine", true), (loaded.RecentQueues[0].Name, loaded.RecentQueues[0].IsUserSaved));
            Assert.Equal(new[] { "T0", "T1" }, restored.Select(t => t.Title));
            Assert.Equal(0, index);
            // Here the entry after the named queue is the refreshed Auto 11, carrying the new
            // shuffle and repeat values (Track as 2).
            Assert.Equal((true, 2), (loaded.RecentQueues[1].Shuffle, loaded.RecentQueues[1].RepeatMode));
            // The two oldest automatic queues are the ones dropped.
            Assert.DoesNotContain(loaded.RecentQueues, q => q.Name == "Auto 0" || q.Name == "Auto 1");
        }

        [Fact]
        public void PlaybackState_OutOfRangeRepeatAndBadPositionAreIgnored()
        {
            var form = Host(false);
            var track = new Track();
            // Baseline resume values the bad files below must leave untouched.
            var catalog = new Catalog { LastTrackId = "", LastPosition = 5 };
            catalog.Tracks.Add(track);
            Set(form, "catalog", catalog);
            // Starting repeat value, so the test can see whether an out-of-range value in the file
            // replaces it.
            Set(form, "repeatMode", RepeatMode.Track);
            string path = (string)Get(form, "playbackStatePath");
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            File.WriteAllText(path, "<PlaybackState><TrackId>" + track.Id + "</TrackId><Position>-1</Position><Shuffle>true</Shuffle><RepeatMode>3</RepeatMode></PlaybackState>");
            Call(form, "LoadPlaybackState");
            // Repeat 3 is ignored and shuffle is applied, but position -1 stops the whole resume
            // point, so even the known track id is not taken.
            Assert.Equal((RepeatMode.Track, true, "", 5d), ((RepeatMode)Get(form, "repeatMode"), (bool)Get(form, "shuffle"), catalog.LastTrackId, catalog.LastPosition));

            File.WriteAllText(path, "<PlaybackState><TrackId>unknown</TrackId><Position>12</Position><RepeatMode>0</RepeatMode></PlaybackState>");
            Call(form, "LoadPlaybackState");
            // Repeat 0 is valid and becomes Off, while an unknown track id keeps the resume point
            // from being applied.
            Assert.Equal((RepeatMode.Off, "", 5d), ((RepeatMode)Get(form, "repeatMode"), catalog.LastTrackId, catalog.LastPosition));

            File.WriteAllText(path, "not xml");
            Call(form, "LoadPlaybackState");
            // Unparseable XML is reported through the same notice field the catalog recovery uses.
            Assert.Contains("Playback resume data could not be read", (string)Get(form, "catalogRecoveryNotice"));
        }

        [Fact]
        public void PortableMode_RelativePathsThatLeaveTheDataFolderAreNotResolved()
        {
            var form = Host(true);
            string id = Guid.NewGuid().ToString("N");
            string path = (string)Get(form, "catalogPath");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Two levels up leaves the data folder, so this path must not be resolved.
            string up = Path.Combine("..", "..", "x.wav");
            // The source path leaves Music and comes back, so it stays inside the data folder; the
            // artwork path points under Lyrics.
            File.WriteAllText(path, "<Catalog><Tracks><Track><Id>" + id + "</Id><Path>" + up + "</Path><SourcePath>" + Path.Combine("Music", "..", "Music", "y.wav") + "</SourcePath><ArtworkPath>" + Path.Combine("Lyrics", "a.jpg") + "</ArtworkPath></Track></Tracks></Catalog>");

            var track = ((Catalog)Call(form, "LoadCatalog")).Tracks.Single();

            // The escaping path and the artwork path under Lyrics both load as "", while the
            // source path resolves to Music/y.wav under the data folder.
            Assert.Equal(("", Path.Combine(dir, "Music", "y.wav"), ""), (track.Path, track.SourcePath, track.ArtworkPath));
        }

        // ---------- harness ----------

        /// <summary>
        /// A MainForm without its constructor, holding only the fields the catalog and resume
        /// code reads. Finalization is suppressed because the form was never set up.
        /// </summary>
        private MainForm Host(bool portable)
        {
            // Creates the object without running any constructor, so no window handle or controls
            // exist; only fields set below hold values.
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            // The fixed 32-character profile name lets two Host calls in one test share the same
            // catalog and resume files.
            string profile = Path.Combine(dir, "Profiles", "0123456789abcdef0123456789abcdef");
            Set(form, "root", dir);
            Set(form, "isPortableMode", portable);
            Set(form, "catalogPath", Path.Combine(profile, "catalog.xml"));
            Set(form, "playbackStatePath", Path.Combine(profile, "playback-state.xml"));
            // The marker path is set because the catalog code reads this field.
            Set(form, "libraryProtectionMarker", Path.Combine(dir, "library-protection.enabled"));
            return form;
        }

        private string AudioFile(string name, byte fill)
        {
            string path = Path.Combine(dir, "m", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Repeat(fill, 64).ToArray());
            return path;
        }

        private static FieldInfo Field(string name)
        {
            // A renamed or removed field fails with MissingFieldException naming it, rather than a
            // null reference.
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException("MainForm", name);
        }

        private static void Set(MainForm form, string name, object value) { Field(name).SetValue(form, value); }

        private static object Get(MainForm form, string name) { return Field(name).GetValue(form); }

        private static object Call(MainForm form, string name)
        {
            // Type.EmptyTypes picks only the parameterless overload; Invoke returns null for void
            // methods such as SaveCatalog.
            MethodInfo method = typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Reflection wraps any exception thrown inside the method; rethrowing the inner one
            // lets a test see the real error type.
            try { return method.Invoke(form, null); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
    }
}
