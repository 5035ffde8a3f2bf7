/*
 * Player jobs: embedded audio libraries, crash reports and their viewer, listening statistics and
 * clearing them, the sleep timer, resuming after a restart, choosing the output device and its
 * fallback, seek-bar keys, play next / add to queue, Local Radio, liking, removing a track, the
 * online album lookup without network, relinking, backup and restore and the weekly goal. MainForm
 * jobs run on a shown MainForm whose data lives under a private XDG_DATA_HOME (Mono's
 * LocalApplicationData); modal dialogs are answered by a UI timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Runs on the MainFormHarness base. Most cases open a real MainForm and reach its private
    /// members by name, so a renamed field or method fails here with a lookup error rather than a
    /// compile error. The rest call static policies or services such as LocalRadioEngine,
    /// SleepTimerFadePolicy and ListeningGoalPolicy directly, with no window.
    /// </summary>
    public sealed class ExistingJobsTests : MainFormHarness
    {
        /// <summary>
        /// This prefix is the one WithCrashStore compares against below when it removes empty
        /// folders, so the two strings must stay equal.
        /// </summary>
        public ExistingJobsTests() : base("localfy-jobtests-") { }

        // ---------- embedded audio libraries ----------

        [Fact]
        public void BundledAudioLibrariesAreEmbeddedAndResolvedOncePerName()
        {
            // Each of the five libraries must be embedded under the exact name
            // "Localfy.AudioDependencies.<name>.dll"; a resource renamed in the project breaks
            // this check.
            string[] names = typeof(Program).Assembly.GetManifestResourceNames();
            foreach (string library in new[] { "NAudio.Core", "NAudio.Wasapi", "Concentus", "NVorbis", "NLayer" })
                Assert.Contains("Localfy.AudioDependencies." + library + ".dll", names);

            // A full display name with version, culture and token has to resolve by its simple
            // name alone, and the result must be a real NAudio.Core that exposes
            // NAudio.Wave.WaveFormat.
            var first = (Assembly)Resolve("NAudio.Core, Version=2.2.1.0, Culture=neutral, PublicKeyToken=e279aa5131008a41");
            Assert.Equal("NAudio.Core", first.GetName().Name);
            Assert.NotNull(first.GetType("NAudio.Wave.WaveFormat"));
            // A lower-case short name returns the very same Assembly object. So the lookup ignores
            // case, and the assembly is loaded once and reused rather than loaded again for each
            // request.
            Assert.Same(first, Resolve("naudio.core"));
        }

        /// <summary>
        /// Both an unknown assembly and an empty name must give null. In an AssemblyResolve
        /// handler, null lets the runtime go on with its normal probing.
        /// </summary>
        [Theory]
        [InlineData("NoSuch.Audio, Version=1.0.0.0")]
        [InlineData("")]
        public void BundledAudioResolverLeavesUnknownOrMalformedNamesToTheRuntime(string name)
        {
            // Resolve goes through reflection, so a handler that throws on the empty name would
            // fail this case rather than return null.
            Assert.Null(Resolve(name));
        }

        // ---------- crash capture, viewer ----------

        [Fact]
        public void CrashCaptureWritesAReadableScrubbedReportOnlyWithConsent()
        {
            // Consent gates every capture. The first Capture, made before SetEnabled(true), must
            // leave the store empty.
            WithCrashStore(directory =>
            {
                // The message embeds a real path under the user profile, so the report has to show
                // %USERPROFILE% in place of that folder.
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var error = new InvalidOperationException("boom in " + Path.Combine(profile, "Music", "a.mp3"));
                CrashReportStore.Capture(error, "Unit source");
                Assert.Empty(CrashReportStore.ListReports());

                CrashReportStore.SetEnabled(true);
                // A null exception is ignored. Single below proves that only the second capture
                // produced a file.
                CrashReportStore.Capture(null, "Unit source");
                CrashReportStore.Capture(error, "Unit source");
                string report = Assert.Single(CrashReportStore.ListReports());
                // The raw file bytes must not contain the message as UTF-8 text, so reports are
                // not stored as plain text; Read is what turns them back into readable text.
                Assert.DoesNotContain("boom", Encoding.UTF8.GetString(File.ReadAllBytes(report)));
                string text = CrashReportStore.Read(report);
                Assert.Contains("Source: Unit source", text);
                Assert.Contains("boom in %USERPROFILE%" + Path.DirectorySeparatorChar + "Music", text);

                // Turning consent off deletes the "enabled" marker file but leaves reports that
                // already exist.
                CrashReportStore.SetEnabled(false);
                Assert.False(File.Exists(Path.Combine(directory, "enabled")));
                Assert.Single(CrashReportStore.ListReports());
            });
        }

        [Fact]
        public void CrashCaptureKeepsTheTwentyNewestReports()
        {
            WithCrashStore(directory =>
            {
                // Twenty-one old reports are named 000 to 020 in the third field. With the new
                // capture there are 22, and trimming to 20 must remove exactly the two oldest
                // names, 000 and 001, while 002 stays.
                for (int index = 0; index < 21; index++)
                    File.WriteAllBytes(Path.Combine(directory, "20000101-000000-0" + index.ToString("00") + "-00000000.lcr"), new byte[] { 1 });
                CrashReportStore.SetEnabled(true);
                CrashReportStore.Capture(new Exception("newest"), "Unit source");
                List<string> kept = CrashReportStore.ListReports();
                Assert.Equal(20, kept.Count);
                // ListReports returns the newest first, so kept[0] must be the report just
                // captured.
                Assert.Contains("newest", CrashReportStore.Read(kept[0]));
                Assert.False(File.Exists(Path.Combine(directory, "20000101-000000-000-00000000.lcr")));
                Assert.False(File.Exists(Path.Combine(directory, "20000101-000000-001-00000000.lcr")));
                Assert.True(File.Exists(Path.Combine(directory, "20000101-000000-002-00000000.lcr")));
            });
        }

        /// <summary>
        /// There are three refusals by location: a file in the store's parent folder, a file inside
        /// the folder with the wrong extension, and an .lcr in a sibling folder whose path is the
        /// store path plus "2". That last one catches a plain string-prefix check. The fourth case
        /// lies inside the folder but is 1 048 577 bytes, one byte over 1 MiB.
        /// </summary>
        [Theory]
        [InlineData("../outside.lcr", true)]
        [InlineData("report.txt", true)]
        [InlineData("../CrashReports2/x.lcr", true)]
        [InlineData("big.lcr", false)]
        public void CrashReportStoreRefusesFilesOutsideItsFolderAndOversizedReports(string relative, bool outside)
        {
            WithCrashStore(directory =>
            {
                string path = Path.GetFullPath(Path.Combine(directory, relative));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Files the store must refuse by location get 16 bytes; the in-folder file gets
                // the oversized length, so only its size can be the reason for refusal.
                File.WriteAllBytes(path, new byte[outside ? 16 : 1048577]);
                try
                {
                    // An oversized report must fail with InvalidDataException, not the
                    // InvalidOperationException used for a bad location, so the two refusals stay
                    // distinguishable.
                    if (!outside) { Assert.Throws<InvalidDataException>(() => CrashReportStore.Read(path)); return; }
                    Assert.Throws<InvalidOperationException>(() => CrashReportStore.Read(path));
                    Assert.Throws<InvalidOperationException>(() => CrashReportStore.Delete(path));
                    // Delete must refuse before touching the disk; the outside file still exists
                    // afterwards.
                    Assert.True(File.Exists(path));
                }
                finally { File.Delete(path); }
            });
        }

        [Fact]
        public void CrashReportViewerShowsTheNewestReportAndExplainsOneThatCannotBeOpened()
        {
            WithCrashStore(directory =>
            {
                CrashReportStore.SetEnabled(true);
                CrashReportStore.Capture(new Exception("viewer check"), "Viewer source");
                // The hand-made three-byte file is named to sort after any real timestamp, so it
                // is the newest entry and the viewer opens it first, even though it is not a
                // readable report.
                File.WriteAllBytes(Path.Combine(directory, "29991231-235959-999-ffffffff.lcr"), new byte[] { 1, 2, 3 });
                MainForm form = Open(null);
                string newest = null, older = null;
                // The handler reads the details box twice: once for the entry selected on open,
                // and again after selecting index 1, the real report captured above.
                Answer(dialog =>
                {
                    if (dialog.Text != "Localfy crash reports") return false;
                    ListBox reports = All(dialog).OfType<ListBox>().Single();
                    TextBox details = All(dialog).OfType<TextBox>().Single();
                    newest = details.Text;
                    reports.SelectedIndex = 1;
                    older = details.Text;
                    dialog.Close();
                    return true;
                });
                // ShowCrashReports shows the dialog modally, so the answer handler above runs
                // while this call is still in progress.
                Call(form, "ShowCrashReports");
                Assert.StartsWith("This report could not be opened", newest);
                Assert.Contains("Source: Viewer source", older);
                AllDialogsAnswered();
            });
        }

        // ---------- listening statistics ----------

        [Fact]
        public void StatisticsShowPlaysTimeAndUniqueTracksAndClearingEmptiesThem()
        {
            // TotalListenedSeconds 3725 is 1 h 2 min 5 s and must show as "1 hr 02 min", so the
            // time comes from this total and not from the history, which sums to only 180 s.
            var alpha = NewTrack("Alpha", "Ann", "First");
            var seed = new Catalog { TrackedPlayCount = 3, TotalListenedSeconds = 3725 };
            alpha.PlayCount = 3;
            seed.Tracks.Add(alpha);
            // The history holds the track id, the same id in upper case, and an unrelated id. The
            // unique count is "2", so ids are compared without regard to case.
            foreach (string id in new[] { alpha.Id, alpha.Id.ToUpperInvariant(), Guid.NewGuid().ToString("N") })
                seed.ListeningHistory.Add(new ListeningRecord { TrackId = id, Title = "Alpha", ListenedSeconds = 60 });
            seed.FavoriteHistory.Add(new FavoriteEventRecord { TrackId = alpha.Id, IsFavorite = true });
            MainForm form = Open(seed);
            Call(form, "ShowStatistics");
            Label[] values = Get<Label[]>(form, "statisticsMetricValues");
            Assert.Equal(new[] { "3", "1 hr 02 min", "2" }, values.Select(label => label.Text).ToArray());
            var clear = Get<Control>(form, "statisticsClearButton");
            Assert.True(clear.Enabled);

            // Answering No must leave all three history records in place.
            Answer(CloseWith(DialogResult.No));
            Call(form, "ClearListeningHistory");
            Assert.Equal(3, Get<Catalog>(form, "catalog").ListeningHistory.Count);

            // After Yes, the figures drop to zero and the clear button is disabled, since there is
            // nothing left to clear.
            Answer(CloseWith(DialogResult.Yes));
            Call(form, "ClearListeningHistory");
            Assert.Equal(new[] { "0", "0 min", "0" }, values.Select(label => label.Text).ToArray());
            Assert.False(clear.Enabled);
            Catalog saved = ReadCatalog(Get<string>(form, "catalogPath"));
            Assert.Empty(saved.ListeningHistory);
            Assert.Empty(saved.FavoriteHistory);
            // Clearing resets more than the history lists: the tracked play count, each track's
            // PlayCount and its LastPlayed must also be back at zero and DateTime.MinValue in the
            // saved catalog.
            Assert.Equal((0L, 0, DateTime.MinValue), (saved.TrackedPlayCount, saved.Tracks[0].PlayCount, saved.Tracks[0].LastPlayed));
            AllDialogsAnswered();
        }

        // ---------- sleep timer ----------

        [Fact]
        public void SleepTimerFromTheDialogCountsDownAndStopsAtTheDeadline()
        {
            MainForm form = Open(null);
            Answer(dialog =>
            {
                if (!(dialog is SleepTimerForm)) return false;
                // The combo entry at index 5 together with the numeric value 1 must yield a
                // one-minute timer, as the status text checked below shows.
                All(dialog).OfType<ComboBox>().Single().SelectedIndex = 5;
                All(dialog).OfType<NumericUpDown>().Single().Value = 1;
                dialog.DialogResult = DialogResult.OK;
                return true;
            });
            Call(form, "ShowSleepTimer");
            Assert.Equal("Sleep timer set · 1 minutes", Get<Control>(form, "status").Text);
            Assert.True(Get<System.Windows.Forms.Timer>(form, "sleepTimerClock").Enabled);
            Assert.Equal("1 min", Call(form, "SleepTimerRemainingLabel"));

            // The deadline is moved one second into the past and the tick handler is called by
            // hand, so expiry is checked without waiting a minute.
            Set(form, "sleepTimerDeadlineUtc", DateTime.UtcNow.AddSeconds(-1));
            Call(form, "OnSleepTimerTick", null, EventArgs.Empty);
            Assert.False(Get<System.Windows.Forms.Timer>(form, "sleepTimerClock").Enabled);
            // On expiry, the deadline goes back to DateTime.MinValue and the remaining-time label
            // becomes empty.
            Assert.Equal(DateTime.MinValue, Get<DateTime>(form, "sleepTimerDeadlineUtc"));
            Assert.Equal("Sleep timer finished · playback stopped", Get<Control>(form, "status").Text);
            Assert.Equal("", Call(form, "SleepTimerRemainingLabel"));
            AllDialogsAnswered();
        }

        [Fact]
        public void EndOfAlbumTimerStopsBeforeATrackFromAnotherAlbum()
        {
            MainForm form = Open(null);
            List<Track> queue = Get<List<Track>>(form, "currentQueue");
            // A2 differs from A1 only in the case of its artist and album, and B1 has album "Blue"
            // but artist Y. With queueIndex at 1 (A2), the next track, B1, has the album name but
            // a different artist.
            queue.AddRange(new[] { NewTrack("A1", "X", "Blue"), NewTrack("A2", "x", "blue"), NewTrack("B1", "Y", "Blue") });
            Set(form, "queueIndex", 1);
            Answer(ChooseEndOfAlbum);
            Call(form, "ShowSleepTimer");
            // The status shows the album name as the current track stores it ("blue"), not as the
            // first track spells it.
            Assert.Equal("Sleep timer set · stop at the end of blue", Get<Control>(form, "status").Text);
            Call(form, "NextTrack");
            // NextTrack must stop instead of advancing: the index stays on A2 and the timer clock
            // is switched off.
            Assert.Equal(1, Get<int>(form, "queueIndex"));
            Assert.False(Get<System.Windows.Forms.Timer>(form, "sleepTimerClock").Enabled);
            Assert.Equal("Playback stopped at the end of the album", Get<Control>(form, "status").Text);
            AllDialogsAnswered();
        }

        [Fact]
        public void EndOfAlbumTimerSetDuringPlaybackStopsBeforeThePreloadedNextAlbum()
        {
            Catalog seed = new Catalog();
            // Two real WAV tones on different albums are used, so the player has a next track from
            // another album ready while the first one plays.
            seed.Tracks.Add(new Track { Title = "Gamma", Album = "Second", Path = Tone("gamma.wav", 2) });
            seed.Tracks.Add(new Track { Title = "Beta", Album = "First", Path = Tone("beta.wav", 1) });
            MainForm form = OpenAndPlay(seed);
            Answer(ChooseEndOfAlbum);

            // The end-of-album timer is set while playback is already running. Pump then waits
            // until playback stops by itself.
            Call(form, "ShowSleepTimer");
            Pump(() => !Get<bool>(form, "isPlaying"), 5);

            // Index 0 means the second album's track never became current, even though it may
            // already have been prepared.
            Assert.Equal(0, Get<int>(form, "queueIndex"));
            Assert.Equal("Playback stopped at the end of the album", Get<Control>(form, "status").Text);
            AllDialogsAnswered();
        }

        // ---------- resume after a restart, output device, seek-bar keys ----------

        [Fact]
        public void RestartResumesTheSavedPositionAlsoAfterAStartWithoutPlaying()
        {
            Catalog seed = new Catalog();
            // A six-second tone is long enough for the seek to 2.5 s and a resume check with some
            // slack.
            seed.Tracks.Add(new Track { Title = "Beta", Path = Tone("beta.wav", 6) });
            MainForm form = OpenAndPlay(seed);
            Get<AudioPlaybackEngine>(form, "audioEngine").Seek(2.5);
            form.Close();
            // An extra start and close that never plays is inserted. It must not overwrite the
            // saved position with zero.
            Open(null).Close();

            form = OpenAndPlay(null);
            AudioPlaybackEngine engine = Get<AudioPlaybackEngine>(form, "audioEngine");
            // Pump waits for resumePending to clear, the point at which the saved position has
            // been applied.
            Pump(() => !Get<bool>(form, "resumePending"), 3);

            // The range is 2.4 to 3.4 s: the saved 2.5 s, minus a small rounding margin, plus up
            // to about 0.9 s of playback after the resume.
            Assert.InRange(engine.PositionSeconds, 2.4, 3.4);
        }

        [Fact]
        public void PlayingOnAMissingSavedOutputDeviceShowsTheFallbackNotice()
        {
            // This saved id has the form of an endpoint id but does not match the only listed
            // device, so opening it fails and playback must fall back.
            Catalog seed = new Catalog { AudioOutputDeviceId = "{0.0.0.00000000}.{unplugged}" };
            seed.Tracks.Add(new Track { Title = "Alpha", Path = Tone("alpha.wav", 2) });
            MainForm form = Open(seed);
            Call(form, "ShowLibrary", "Your Library");
            List<Track> tracks = Get<Catalog>(form, "catalog").Tracks;

            // PlayTrack is called with the loaded catalog's own track list as the queue, as the
            // library view would pass it.
            Call(form, "PlayTrack", tracks[0], tracks);

            Assert.StartsWith("Saved audio device unavailable", Get<Control>(form, "status").Text);
        }

        [Fact]
        public void ChoosingAnOutputDeviceInSettingsSavesIt()
        {
            MainForm form = Open(null);
            // Exactly one output device must be listed, and its id is what the settings dialog is
            // expected to save.
            string device = AudioOutputDeviceCatalog.List().Single().Id;
            Answer(dialog =>
            {
                if (!(dialog is AudioOutputSettingsForm)) return false;
                // Index 1 must be that device; the assertion below requires the saved id to equal
                // it.
                All(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
                dialog.AcceptButton.PerformClick();
                return true;
            });

            Call(form, "ShowAudioOutputSettings");

            Assert.Equal(device, ReadCatalog(Get<string>(form, "catalogPath")).AudioOutputDeviceId);
            AllDialogsAnswered();
        }

        [Fact]
        public void ArrowKeysOnEitherSeekBarMovePlayback()
        {
            Catalog seed = new Catalog();
            seed.Tracks.Add(new Track { Title = "Beta", Path = Tone("beta.wav", 6) });
            MainForm form = OpenAndPlay(seed);
            PlaybackSeekBar bar = Get<PlaybackSeekBar>(form, "progressBar"), nowPlayingBar = Get<PlaybackSeekBar>(form, "nowPlayingProgressBar");
            // The keys are sent only after both seek bars are enabled, which happens once the
            // track is loaded.
            Pump(() => bar.Enabled && nowPlayingBar.Enabled, 3);
            Call(form, "TogglePlay");
            AudioPlaybackEngine engine = Get<AudioPlaybackEngine>(form, "audioEngine");
            // Each press sends ten key-downs and then one key-up through the bar's protected
            // handlers. The result is the change in engine position, positive forward and negative
            // back.
            Func<PlaybackSeekBar, Keys, double> press = (seekBar, key) =>
            {
                double before = engine.PositionSeconds;
                for (int i = 0; i < 10; i++) Call(typeof(PlaybackSeekBar), seekBar, "OnKeyDown", new KeyEventArgs(key));
                Call(typeof(PlaybackSeekBar), seekBar, "OnKeyUp", new KeyEventArgs(key));
                return engine.PositionSeconds - before;
            };

            // Ten steps of 1 % of a 6 s track.
            Assert.InRange(press(bar, Keys.Up), 0.5, 0.7);
            // Down on the now-playing bar moves back by the same ten steps, so 0.5 to 0.7 s,
            // negated.
            Assert.InRange(press(nowPlayingBar, Keys.Down), -0.7, -0.5);
            // The arrows reach the focused bar instead of moving the focus.
            Assert.All(new[] { Keys.Left, Keys.Right, Keys.Up, Keys.Down }, key => Assert.True((bool)Call(typeof(PlaybackSeekBar), bar, "IsInputKey", key)));
            // Ctrl+M through the form's shortcut handler creates the mini player, whose "progress"
            // bar must seek the same way.
            Call(form, "OnShortcut", form, new KeyEventArgs(Keys.Control | Keys.M));
            MiniPlayerForm mini = Get<MiniPlayerForm>(form, "miniPlayer");
            Assert.InRange(press(Get<PlaybackSeekBar>(mini, "progress"), Keys.Up), 0.5, 0.7);

            // The mini player's surface hands the hit-test of its drag strip and edges on to the
            // window (HTTRANSPARENT), and keeps the rest.
            Control surface = Get<Control>(mini, "surface");
            // The function builds a WM_NCHITTEST (0x0084) message for the surface handle. lParam
            // packs screen Y into the high word and X into the low 16 bits. The message goes
            // straight to the control's window target, and the result is read back.
            Func<Point, long> hitTest = point =>
            {
                Point screen = mini.PointToScreen(point);
                Message message = Message.Create(surface.Handle, 0x0084, IntPtr.Zero, (IntPtr)((screen.Y << 16) | (screen.X & 0xffff)));
                surface.WindowTarget.OnMessage(ref message);
                return message.Result.ToInt64();
            };
            // The points (60, 10), near the top, and (2, 200), at the left edge, must both return
            // -1.
            Assert.Equal(new long[] { -1, -1 }, new[] { hitTest(new Point(60, 10)), hitTest(new Point(2, 200)) });
            // A point well inside the surface, (200, 250), must not return -1, so clicks there
            // stay with the surface's own controls.
            Assert.NotEqual(-1, hitTest(new Point(200, 250)));
        }

        /// <summary>Opens the window and plays its library from the first track.</summary>
        private MainForm OpenAndPlay(Catalog seed)
        {
            // The whole loaded library becomes the queue, and playback starts at its first entry.
            MainForm form = Open(seed);
            List<Track> tracks = Get<Catalog>(form, "catalog").Tracks;
            Call(form, "PlayTrack", tracks[0], tracks);
            return form;
        }

        /// <summary>Answers the sleep timer dialog with "At end of current album".</summary>
        private static bool ChooseEndOfAlbum(Form dialog)
        {
            // Any other dialog gets false, so this handler leaves it unanswered.
            if (!(dialog is SleepTimerForm)) return false;
            // Index 6 is the end-of-album choice; unlike the duration entry at index 5, it takes
            // no minute value.
            All(dialog).OfType<ComboBox>().Single().SelectedIndex = 6;
            dialog.DialogResult = DialogResult.OK;
            return true;
        }

        /// <summary>
        /// There are four cases. Zero minutes is raised to 1. Three and thirty minutes are kept.
        /// 5000 is capped at 720, which is 12 hours. With fade on, the ramp is the duration in
        /// seconds capped at 300: 60, 180, then 300 for 30 min. With fade off, the ramp is 0.
        /// </summary>
        [Theory]
        [InlineData(0, true, 1, 60)]
        [InlineData(3, true, 3, 180)]
        [InlineData(30, true, 30, 300)]
        [InlineData(5000, false, 720, 0)]
        public void SleepTimerDurationIsClampedAndTheFadeRampIsAtMostFiveMinutes(int minutes, bool fade, int expectedMinutes, int expectedRamp)
        {
            MainForm form = Open(null);
            Call(form, "StartDurationSleepTimer", minutes, fade);
            // The time left is measured after the call, so it can be just under the requested
            // value. Hence the range runs from 0.1 min below up to the exact value.
            double left = (Get<DateTime>(form, "sleepTimerDeadlineUtc") - DateTime.UtcNow).TotalMinutes;
            Assert.InRange(left, expectedMinutes - 0.1, expectedMinutes);
            Assert.Equal(expectedRamp, Get<int>(form, "sleepTimerFadeRampSeconds"));
            Assert.Equal(fade, Get<bool>(form, "sleepTimerFadeEnabled"));
        }

        /// <summary>
        /// The cases show how the fade works. Volume 80 with 5 s left of a 10 s ramp gives 40, that
        /// is 80 × 5 / 10. With 10 s left it stays 80, and with a 0 s ramp there is no fade at all.
        /// NaN remaining gives 0, as does 0 s left at volume 150. With 20 s left, outside the ramp,
        /// volume 150 comes back as 100, so the result never exceeds 100 here.
        /// </summary>
        [Theory]
        [InlineData(80, 5.0, 10, 40)]
        [InlineData(80, 10.0, 10, 80)]
        [InlineData(80, 5.0, 0, 80)]
        [InlineData(80, double.NaN, 10, 0)]
        [InlineData(150, 0.0, 10, 0)]
        [InlineData(150, 20.0, 10, 100)]
        public void SleepTimerFadeScalesTheLastSecondsOfTheRamp(int volume, double remaining, int ramp, int expected)
        {
            Assert.Equal(expected, SleepTimerFadePolicy.Apply(volume, remaining, ramp));
        }

        /// <summary>
        /// In row one, the album is equal ignoring case, and with an empty album artist the track
        /// artist "x" stands in for "X". In row two, album artist "Y" takes precedence over artist
        /// "X", so there is no match. In row three, "Unknown album" with the same artist does not
        /// match by name. In row four, the starting track's own id matches whatever its artist.
        /// </summary>
        [Theory]
        [InlineData("Blue", "X", "blue", "", "x", false, true)]
        [InlineData("Blue", "X", "Blue", "Y", "X", false, false)]
        [InlineData("Unknown album", "X", "Unknown album", "", "X", false, false)]
        [InlineData("Unknown album", "X", "Unknown album", "", "Z", true, true)]
        public void EndOfAlbumTimerMatchesAlbumAndEffectiveArtistOrTheStartingTrack(string album, string artist, string trackAlbum, string trackAlbumArtist, string trackArtist, bool sameId, bool expected)
        {
            MainForm form = Open(null);
            var track = NewTrack("T", trackArtist, trackAlbum);
            track.AlbumArtist = trackAlbumArtist;
            Set(form, "sleepTimerStopAtAlbumEnd", true);
            Set(form, "sleepTimerAlbumName", album);
            Set(form, "sleepTimerAlbumArtist", artist);
            // The stored track id is either the tested track's own id or a fresh one, which
            // isolates the starting-track rule in the last row.
            Set(form, "sleepTimerAlbumTrackId", sameId ? track.Id : Guid.NewGuid().ToString("N"));
            Assert.Equal(expected, Call(form, "SleepTimerMatchesAlbum", track));
        }

        // ---------- queue ----------

        [Theory]
        [InlineData(1, "Play next", 2)]
        [InlineData(2, "Play next", 3)]
        [InlineData(-1, "Play next", 3)]
        [InlineData(0, "Add to queue", 3)]
        public void CardMenuPlacesATrackAfterTheCurrentOneOrAtTheEnd(int queueIndex, string item, int expectedIndex)
        {
            // The queue is A, B, C. Play next inserts at queueIndex + 1: from index 1 at 2, from
            // index 2 at 3. With no current track (-1) it lands at the end, index 3. Add to queue
            // always appends, at index 3.
            MainForm form = Open(null);
            List<Track> queue = Get<List<Track>>(form, "currentQueue");
            queue.AddRange(new[] { NewTrack("A", "Ann", "X"), NewTrack("B", "Ann", "X"), NewTrack("C", "Ann", "X") });
            Set(form, "queueIndex", queueIndex);
            var added = NewTrack("New", "Bo", "Y");
            // The card menu is built for a track that is not in the catalog, so only the queue is
            // changed.
            var menu = (ContextMenuStrip)Call(form, "CreateCardMenu", "New", added, null);
            menu.Items.Cast<ToolStripItem>().Single(entry => entry.Text == item).PerformClick();
            Assert.Equal(4, queue.Count);
            Assert.Same(added, queue[expectedIndex]);
        }

        // ---------- Local Radio ----------

        [Fact]
        public void LocalRadioRanksAlbumArtistGenreAndHistoryLinksAndDropsTheRest()
        {
            // The library around seed Alpha (Ann, First, Rock) is set up as follows. Beta shares
            // album, artist and genre. Gamma shares only the artist and has 40 plays. Theta shares
            // the album name and genre but has another artist. Eps is liked, with three history
            // plays. Zeta shares nothing. Eta shares everything, but its file does not exist.
            var catalog = new Catalog();
            Track seed = Existing(catalog, "Alpha", "Ann", "First", "Rock");
            Existing(catalog, "Beta", "Ann", "First", "Rock");
            Existing(catalog, "Gamma", "Ann", "Second", "Pop").PlayCount = 40;
            Existing(catalog, "Theta", "Zed", "First", "Rock");
            Track liked = Existing(catalog, "Eps", "Cy", "Y", "Jazz");
            liked.IsFavorite = true;
            Existing(catalog, "Zeta", "Dee", "Z", "Folk");
            Existing(catalog, "Eta", "Ann", "First", "Rock").Path = Path.Combine(temp, "gone.wav");
            for (int index = 0; index < 3; index++) catalog.ListeningHistory.Add(new ListeningRecord { TrackId = liked.Id });

            // The seed id is passed in upper case and the kind in lower case, so both lookups
            // ignore case.
            List<RadioPick> picks = LocalRadioEngine.Build(catalog, "track", seed.Id.ToUpperInvariant(), 40);
            // Theta scores only as a genre match. An album name alone, under another artist, does
            // not make it "From the same album". Zeta, with no link, and Eta, with no file, are
            // left out.
            Assert.Equal(new[] { "Beta:78:From the same album", "Gamma:52:More by Ann", "Theta:18:Similar genre: Rock", "Eps:12:From your listening history" },
                picks.Select(pick => pick.Track.Title + ":" + pick.Score + ":" + pick.Reason).ToArray());
        }

        /// <summary>
        /// An artist seed "ann" returns only Dee; every Ann track and the track with an empty path
        /// are excluded. An album seed "First" returns only Ann2, so no track of album First
        /// appears. The playlist holds every track but Ann1, so only Ann1 is suggested. A mood seed
        /// naming an artist returns nothing.
        /// </summary>
        [Theory]
        [InlineData("Artist", "ann", "Dee")]
        [InlineData("Album", "First", "Ann2")]
        [InlineData("Playlist", "mix", "Ann1")]
        [InlineData("Mood", "Ann", "")]
        public void LocalRadioSeedKindsNeverSuggestTheirOwnSeeds(string kind, string id, string expected)
        {
            var catalog = new Catalog();
            Track first = Existing(catalog, "Ann1", "Ann", "First", "Rock");
            Existing(catalog, "Ann2", "Ann", "Second", "Rock");
            Existing(catalog, "Dee", "Dee", "First", "Rock");
            Existing(catalog, "Far", "Far", "Far", "Folk");
            // An empty path makes Near ineligible in every row, even though it shares artist Ann.
            Existing(catalog, "Near", "Ann", "Second", "Pop").Path = "";
            catalog.Playlists.Add(new Playlist { Id = "mix", Name = "Mix", TrackIds = catalog.Tracks.Where(track => track != first).Select(track => track.Id).ToList() });
            string titles = string.Join(",", LocalRadioEngine.Build(catalog, kind, id, 40).Select(pick => pick.Track.Title).OrderBy(title => title).ToArray());
            Assert.Equal(expected, titles);
        }

        /// <summary>
        /// Alpha's only linked track, Beta, has no file, and Far and Away share nothing with the
        /// seed. A limit of 0 still yields one pick with score 0 and the fresh-pick reason. With a
        /// limit of 40, exactly the two unrelated tracks are returned.
        /// </summary>
        [Fact]
        public void LocalRadioOffersFreshPicksWhenEveryLinkedFileIsMissingAndReturnsAtLeastOne()
        {
            var catalog = new Catalog();
            Track seed = Existing(catalog, "Alpha", "Ann", "First", "Rock");
            Existing(catalog, "Beta", "Ann", "First", "Rock").Path = Path.Combine(temp, "missing.wav");
            Existing(catalog, "Far", "Far", "Far", "Folk");
            Existing(catalog, "Away", "Away", "Away", "Jazz");
            List<RadioPick> picks = LocalRadioEngine.Build(catalog, "Track", seed.Id, 0);
            RadioPick pick = Assert.Single(picks);
            Assert.Equal((0, "A fresh pick from your library"), (pick.Score, pick.Reason));
            Assert.Equal("Away", pick.Track.Title);
            Assert.Equal(2, LocalRadioEngine.Build(catalog, "Track", seed.Id, 40).Count);
        }

        // ---------- like / unlike ----------

        [Fact]
        public void LikeFromTheCardMenuTogglesTheTrackAndLogsEachChange()
        {
            var seed = new Catalog();
            seed.Tracks.Add(NewTrack("Alpha", "Ann", "First"));
            MainForm form = Open(seed);
            Catalog catalog = Get<Catalog>(form, "catalog");
            Track track = catalog.Tracks[0];
            // The card menu is built for the catalog's own track object, so the toggle changes
            // what the form saves.
            var menu = (ContextMenuStrip)Call(form, "CreateCardMenu", "Alpha", track, null);
            ToolStripItem like = menu.Items.Cast<ToolStripItem>().Single(entry => entry.Text == "Add to Liked Songs");
            like.PerformClick();
            Assert.True(track.IsFavorite);
            Assert.True(ReadCatalog(Get<string>(form, "catalogPath")).Tracks[0].IsFavorite);
            // Asking to like an already liked track returns false and adds no history entry. The
            // history below therefore holds only the two clicks.
            Assert.False((bool)Call(form, "SetTrackFavorite", track, true, true));
            // The same menu item is clicked again and now removes the like, so the item toggles
            // whatever its caption says.
            like.PerformClick();
            Assert.False(track.IsFavorite);
            Assert.Equal(new[] { true, false }, catalog.FavoriteHistory.Select(item => item.IsFavorite).ToArray());
            // Every history entry copies the track's id, title and artist at the moment of the
            // change.
            Assert.All(catalog.FavoriteHistory, item => Assert.Equal((track.Id, "Alpha", "Ann"), (item.TrackId, item.Title, item.Artist)));
        }

        [Fact]
        public void FavoriteHistoryKeepsTheNewestTenThousandChanges()
        {
            MainForm form = Open(null);
            Catalog catalog = Get<Catalog>(form, "catalog");
            DateTime start = DateTime.UtcNow.AddDays(-30);
            // The list starts full, with 10 000 entries at one-second steps, oldest first.
            for (int index = 0; index < 10000; index++)
                catalog.FavoriteHistory.Add(new FavoriteEventRecord { Title = "old" + index, ChangedUtc = start.AddSeconds(index) });
            var track = NewTrack("Newest", "Ann", "First");
            // A track that is not in the catalog can still be liked. The result is true because
            // its state changed.
            Assert.True((bool)Call(form, "SetTrackFavorite", track, true, false));
            Assert.Equal(10000, catalog.FavoriteHistory.Count);
            // Adding one entry at the limit drops exactly the oldest, "old0". The count stays 10
            // 000, and the new entry is last.
            Assert.Equal("old1", catalog.FavoriteHistory[0].Title);
            Assert.Equal("Newest", catalog.FavoriteHistory.Last().Title);
        }

        // ---------- remove from Localfy ----------

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        [InlineData(false, false, false)]
        public void RemoveDeletesOnlyUnsharedAudioInsideTheManagedMusicFolder(bool managed, bool usedByAnotherProfile, bool deleted)
        {
            // There are three cases. A file in DataRoot/Music used by this profile alone is
            // deleted. The same file also listed in another profile's catalog is kept. A file
            // outside the managed folder is kept.
            string music = Path.Combine(DataRoot, "Music");
            string audio = WriteFile(Path.Combine(managed ? music : Path.Combine(temp, "outside"), "a.wav"), "audio");
            var track = NewTrack("Alpha", "Ann", "First");
            track.Path = track.SourcePath = audio;
            var seed = new Catalog();
            seed.Tracks.Add(track);
            seed.Playlists.Add(new Playlist { Name = "Mix", TrackIds = { track.Id } });
            MainForm form = Open(seed);
            if (usedByAnotherProfile)
            {
                var other = new LocalProfile { Name = "Other" };
                Get<ProfileRegistry>(form, "profileRegistry").Profiles.Add(other);
                var otherCatalog = new Catalog();
                otherCatalog.Tracks.Add(new Track { Title = "Shared", Path = audio });
                // The other profile is added to the registry and its catalog is written where the
                // form looks for that profile's catalog. This is how the removal can find the
                // shared file.
                WriteCatalog((string)Call(form, "ProfileCatalogPath", other.Id), otherCatalog);
            }
            Call(form, "ShowLibrary", "Your Library");
            ListView list = Get<ListView>(form, "tracksView");
            // The row is selected by the track id stored in the item's Tag, because RemoveSelected
            // works on the list's selection.
            list.Items.Cast<ListViewItem>().Single(item => ((Track)item.Tag).Id == track.Id).Selected = true;
            Answer(CloseWith(DialogResult.Yes));
            Call(form, "RemoveSelected");
            // In every case, the track leaves the catalog and its id leaves the playlist. Only the
            // file on disk depends on the case.
            Assert.Equal(!deleted, File.Exists(audio));
            Catalog saved = ReadCatalog(Get<string>(form, "catalogPath"));
            Assert.Empty(saved.Tracks);
            Assert.Empty(saved.Playlists[0].TrackIds);
            AllDialogsAnswered();
        }

        // ---------- online album lookup (local data only) ----------

        [Fact]
        public void AlbumLookupMatchUpdatesTheWholeLocalAlbumAndSavesTheCover()
        {
            var seed = new Catalog();
            // "two" differs from "one" only in case, so it must count as the same album. "other"
            // has the album name but artist Zed, so it must be left alone.
            Track one = NewTrack("One", "Ann", "First"), two = NewTrack("Two", "ann", "first"), other = NewTrack("Other", "Zed", "First");
            seed.Tracks.AddRange(new[] { one, two, other });
            MainForm form = Open(seed);
            Catalog catalog = Get<Catalog>(form, "catalog");
            // The credits join "Ann" and "Bo" with " & ". The second credit's own name "Bo" must
            // win over its artist name "Robert", giving "Ann & Bo".
            OnlineAlbumMatch match = Parse(SearchReply(ReleaseGroup("0F2C5D33-9A67-4B8E-8C5B-1D2E3F405162", "First Light", "1997-05-21", "Album",
                "<name-credit joinphrase=\" &amp; \"><artist><name>Ann</name></artist></name-credit><name-credit><name>Bo</name><artist><name>Robert</name></artist></name-credit>")))[0];
            var albumTracks = (List<Track>)Call(form, "GetAlbumTracks", catalog.Tracks[0]);
            // PNG bytes are passed with a ".jpg" extension. The saved file must end in ".png", so
            // the extension follows the picture's content, not the caller.
            Call(form, "ApplyOnlineAlbumMatch", albumTracks, match, Picture(ImageFormat.Png), ".jpg");

            foreach (Track track in catalog.Tracks.Take(2))
            {
                // The upper-case release-group id is stored in lower case, and the year 1997 is
                // taken from the first release date.
                Assert.Equal(("First Light", "Ann & Bo", 1997, "Album", "1997-05-21", "0f2c5d33-9a67-4b8e-8c5b-1d2e3f405162"),
                    (track.Album, track.AlbumArtist, track.Year, track.AlbumType, track.AlbumFirstReleaseDate, track.MusicBrainzReleaseGroupId));
                Assert.Equal(Path.Combine(DataRoot, "Artwork"), Path.GetDirectoryName(track.ArtworkPath));
                Assert.EndsWith(".png", track.ArtworkPath);
                Assert.True(File.Exists(track.ArtworkPath));
            }
            Assert.Equal(("First", ""), (catalog.Tracks[2].Album, catalog.Tracks[2].ArtworkPath));
            Assert.Equal("First Light", ReadCatalog(Get<string>(form, "catalogPath")).Tracks[1].Album);

            // A second apply with bytes that are not a picture must show "Album update failed" and
            // change nothing.
            Answer(dialog => dialog.Text == "Album update failed" && CloseWith(DialogResult.OK)(dialog));
            match.Title = "Never applied";
            Call(form, "ApplyOnlineAlbumMatch", albumTracks, match, Encoding.ASCII.GetBytes("not an image"), ".jpg");
            Assert.Equal("First Light", catalog.Tracks[0].Album);
            // Only one file is in Artwork after both applies. So the two album tracks share one
            // cover file, and the failed apply wrote none.
            Assert.Single(Directory.GetFiles(Path.Combine(DataRoot, "Artwork")));
            AllDialogsAnswered();
        }

        [Fact]
        public void SearchReplyParsingSkipsBadIdsTitlesAndRepeatsKeepsTenAndRefusesADocumentType()
        {
            string id = "0f2c5d33-9a67-4b8e-8c5b-1d2e3f405162";
            var groups = new StringBuilder();
            // Six groups come before the twelve extras. Those with a bad id, a blank title, a
            // repeat of an earlier id, or another namespace are skipped. The upper-case id is kept
            // in lower case with its title trimmed. The date with a time part is dropped to "" and
            // year 0, and "97" keeps its title but gets year 0.
            groups.Append(ReleaseGroup("not-a-guid", "Bad id", "", "", ""));
            groups.Append(ReleaseGroup(Guid.NewGuid().ToString(), "  ", "", "", ""));
            groups.Append(ReleaseGroup(id.ToUpperInvariant(), " Kept ", "1997-05-21T00:00", "Album", "<name-credit><name>Ann</name></name-credit>"));
            groups.Append(ReleaseGroup(id, "Repeat", "", "", ""));
            // This element sets its own namespace, so it lies outside the MusicBrainz namespace
            // that SearchReply gives every other group, and it must be ignored.
            groups.Append("<release-group xmlns=\"urn:other\" id=\"" + Guid.NewGuid() + "\"><title>Foreign</title></release-group>");
            groups.Append(ReleaseGroup(Guid.NewGuid().ToString(), "Short date", "97", "", ""));
            for (int index = 0; index < 12; index++) groups.Append(ReleaseGroup(Guid.NewGuid().ToString(), "Extra " + index, "2001", "", ""));

            List<OnlineAlbumMatch> matches = Parse(SearchReply(groups.ToString()));
            // The three parsed groups plus twelve extras make 14 candidates. Only the first ten
            // are kept: Kept, Short date and Extra 0 to 7.
            Assert.Equal(10, matches.Count);
            Assert.Equal((id, "Kept", "", 0, "Ann", "Album"), (matches[0].ReleaseGroupId, matches[0].Title, matches[0].FirstReleaseDate, matches[0].FirstReleaseYear, matches[0].Artist, matches[0].PrimaryType));
            Assert.Equal(("Short date", 0), (matches[1].Title, matches[1].FirstReleaseYear));
            // With no type and no artist, the summary is just the year string "2001".
            Assert.Equal(("Extra 0", 2001, "2001"), (matches[2].Title, matches[2].FirstReleaseYear, matches[2].Summary));

            // Any document with a DOCTYPE must fail with an XmlException before its entity is
            // resolved.
            string withDtd = "<?xml version=\"1.0\"?><!DOCTYPE metadata [<!ENTITY x SYSTEM \"file:///etc/passwd\">]>" + SearchReply("");
            Assert.ThrowsAny<System.Xml.XmlException>(() => Parse(withDtd));
        }

        /// <summary>
        /// Only https is allowed. A trailing-dot host is the same host. A user name in the address
        /// is refused. The cover hosts are allowed only for cover downloads. "notarchive.org" shows
        /// that a host must match archive.org as a whole domain label, not as a plain string
        /// suffix.
        /// </summary>
        [Theory]
        [InlineData("https://musicbrainz.org/ws/2/release-group/", false, true)]
        [InlineData("https://musicbrainz.org./ws/2/", false, true)]
        [InlineData("http://musicbrainz.org/ws/2/", false, false)]
        [InlineData("https://user@musicbrainz.org/ws/2/", false, false)]
        [InlineData("https://coverartarchive.org/release-group/x", false, false)]
        [InlineData("https://coverartarchive.org/release-group/x", true, true)]
        [InlineData("https://ia800.us.archive.org/x.jpg", true, true)]
        [InlineData("https://notarchive.org/x.jpg", true, false)]
        public void OnlineRequestsAndRedirectsStayOnHttpsApprovedHosts(string address, bool coverDownload, bool allowed)
        {
            // ValidateRemoteUri is static and private, so it is reached by reflection with a null
            // target.
            Action check = () => Call(typeof(OnlineAlbumLookupService), null, "ValidateRemoteUri", new Uri(address), coverDownload);
            if (allowed) check();
            else Assert.Throws<InvalidOperationException>(check);
        }

        [Theory]
        [InlineData("png", ".png")]
        [InlineData("jpeg", ".jpg")]
        [InlineData("bmp", "")]
        [InlineData("text", "")]
        [InlineData("empty", "")]
        public void CoverCheckAcceptsOnlyDecodableJpegAndPng(string kind, string expected)
        {
            // Each kind becomes real encoded bytes of a 4×3 image, or else text bytes or an empty
            // array.
            byte[] bytes = kind == "png" ? Picture(ImageFormat.Png) : kind == "jpeg" ? Picture(ImageFormat.Jpeg) : kind == "bmp" ? Picture(ImageFormat.Bmp)
                : kind == "text" ? Encoding.ASCII.GetBytes("not an image") : new byte[0];
            string extension, error;
            int width, height;
            bool valid = OnlineAlbumLookupService.TryValidateCover(bytes, out extension, out width, out height, out error);
            // PNG maps to ".png" and JPEG to ".jpg". BMP, text and empty input are invalid with an
            // empty extension.
            Assert.Equal((expected != "", expected), (valid, extension));
            // The error text is empty exactly when the cover is valid.
            Assert.Equal(valid, error == "");
        }

        // ---------- relink ----------

        [Theory]
        [InlineData(true, true, 1)]
        [InlineData(false, true, 0)]
        [InlineData(true, false, 0)]
        public void RelinkAppliesOnlyASelectedSourceWhoseContentHashMatches(bool sameContent, bool selected, int expectedLinked)
        {
            // The chosen file has the same content as the original or different content, and the
            // track's hash is taken from the original. So only the same-content case can match.
            string original = WriteFile(Path.Combine(temp, "original.wav"), "original audio");
            string chosen = WriteFile(Path.Combine(temp, "found", "chosen.wav"), sameContent ? "original audio" : "other audio");
            var track = NewTrack("Alpha", "Ann", "First");
            track.Hash = Sha(original);
            // The stored paths point at a file that does not exist, the state relinking is for.
            track.Path = track.SourcePath = Path.Combine(temp, "gone.wav");
            var seed = new Catalog();
            seed.Tracks.Add(track);
            MainForm form = Open(seed);
            Track loaded = Get<Catalog>(form, "catalog").Tracks[0];
            var plan = new RecoveryPreviewPlan();
            plan.Rows.Add(new RecoveryPreviewRow { Track = loaded, SourcePath = chosen, IsMatch = true });
            // The third slot receives the method's out parameter, the error text, read back from
            // args[2] after the call.
            var args = new object[] { plan, selected ? new List<string> { loaded.Id } : new List<string> { "other" }, null };
            Assert.Equal(expectedLinked, Call(form, "ApplyRecoveryPreview", args));
            // A changed file that is selected gives the "changed after preview" message. A row
            // that is not selected is skipped with no message, even when its content differs.
            Assert.Equal(sameContent || !selected ? "" : "A selected source changed after preview. Run the scan again before repairing.", args[2]);
            Assert.Equal(expectedLinked == 1 ? chosen : track.Path, loaded.Path);
            // A relink saves the new file name, "chosen.wav". Otherwise the track keeps its
            // original name.
            Assert.Equal(expectedLinked == 1 ? "chosen.wav" : track.FileName, ReadCatalog(Get<string>(form, "catalogPath")).Tracks[0].FileName);
        }

        // ---------- backup, restore ----------

        [Fact]
        public void BackupHoldsTheCatalogWithArchivePathsAndEachAudioFileOnce()
        {
            // Alpha and Beta have the same content, so the archive holds only two audio entries,
            // each named by content hash.
            MainForm form = Open(LibraryOfThree(out string sharedHash, out string otherHash));
            string zip = Path.Combine(temp, "out", "b.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            Call(form, "CreateBackupArchive", zip);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Any playback-state.xml entry is filtered out before comparing, so this check
                // passes with or without it.
                Assert.Equal(new[] { "catalog.xml", "Music/" + otherHash + ".wav", "Music/" + sharedHash + ".wav" }.OrderBy(name => name, StringComparer.Ordinal),
                    archive.Entries.Select(entry => entry.FullName).Where(name => name != "playback-state.xml").OrderBy(name => name, StringComparer.Ordinal));
                Catalog inside;
                using (Stream stream = archive.GetEntry("catalog.xml").Open()) inside = (Catalog)new XmlSerializer(typeof(Catalog)).Deserialize(stream);
                // Inside the archive, all three catalog paths are rewritten to "Music/<hash>.wav",
                // and the two shared tracks point at one entry.
                Assert.Equal(new[] { sharedHash, sharedHash, otherHash }.Select(hash => "Music/" + hash + ".wav"), inside.Tracks.Select(track => track.Path));
                Assert.All(inside.Tracks, track => Assert.Equal(track.Path, track.SourcePath));
            }
            // The archive gets its own rewritten catalog; the form's live catalog keeps real file
            // paths.
            Assert.False(Get<Catalog>(form, "catalog").Tracks[0].Path.StartsWith("Music/"));
            // Only b.zip is left in the target folder, so no working file is left beside it.
            Assert.Equal(new[] { "b.zip" }, Directory.GetFiles(Path.GetDirectoryName(zip)).Select(Path.GetFileName));
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("changed")]
        public void BackupRefusesATrackWithoutItsVerifiedAudioAndLeavesNoFile(string fault)
        {
            // In the "missing" case the file does not exist. In the "changed" case it exists, but
            // its content no longer matches the stored hash.
            Catalog seed = LibraryOfThree(out _, out _);
            if (fault == "missing") seed.Tracks[2].Path = seed.Tracks[2].SourcePath = Path.Combine(temp, "gone.wav");
            else File.WriteAllText(seed.Tracks[2].Path, "edited since import");
            MainForm form = Open(seed);
            string zip = Path.Combine(temp, "out", "b.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // Both faults must fail with FileNotFoundException naming the track, Gamma, and leave
            // no archive behind.
            var error = Assert.Throws<FileNotFoundException>(() => Call(form, "CreateBackupArchive", zip));
            Assert.Contains("Gamma", error.Message);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(zip)));
        }

        [Fact]
        public void RestorePutsTheAudioIntoTheManagedFolderAndKeepsASafetyBackup()
        {
            Catalog seed = LibraryOfThree(out string sharedHash, out string otherHash);
            // Two covers with one file name, from two folders.
            seed.Tracks[0].ArtworkPath = WriteFile(Path.Combine(temp, "art1", "cover.jpg"), "first cover");
            // The second cover has the same file name as the first but different content, so
            // restoring must keep both apart.
            seed.Tracks[2].ArtworkPath = WriteFile(Path.Combine(temp, "art2", "cover.jpg"), "second cover");
            MainForm source = Open(seed);
            string zip = Path.Combine(temp, "b.zip");
            Call(source, "CreateBackupArchive", zip);

            // UseDataHome switches the harness to a second, empty data home, so the restore runs
            // against another library.
            UseDataHome("restore");
            var existing = new Catalog();
            existing.Tracks.Add(NewTrack("Before", "Old", "Old"));
            string musicBefore = WriteFile(Path.Combine(DataRoot, "Music", "before.wav"), "kept audio");
            existing.Tracks[0].Path = existing.Tracks[0].SourcePath = musicBefore;
            existing.Tracks[0].Hash = Sha(musicBefore);
            // A file already sits under Gamma's hash name with other content. The restore must
            // neither overwrite it nor link Gamma to it.
            string squatter = WriteFile(Path.Combine(DataRoot, "Music", otherHash + ".wav"), "same name, other audio");
            MainForm target = Open(existing);
            Call(target, "RestoreFromArchive", zip);

            Catalog restored = Get<Catalog>(target, "catalog");
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, restored.Tracks.Select(track => track.Title));
            string music = Path.Combine(DataRoot, "Music");
            foreach (Track track in restored.Tracks)
            {
                Assert.Equal(music, Path.GetDirectoryName(track.Path));
                // Every restored track must sit directly in the managed Music folder, and its file
                // must hash to the stored value.
                Assert.Equal(track.Hash, Sha(track.Path), StringComparer.OrdinalIgnoreCase);
            }
            // Alpha and Gamma get their own cover back and Beta has none, so the two "cover.jpg"
            // files did not overwrite each other.
            Assert.Equal(new[] { "first cover", "", "second cover" }, restored.Tracks.Select(track => track.ArtworkPath == "" ? "" : File.ReadAllText(track.ArtworkPath)));
            Assert.Equal(("kept audio", "same name, other audio"), (File.ReadAllText(musicBefore), File.ReadAllText(squatter)));
            Assert.NotEqual(squatter, restored.Tracks[2].Path);
            // Four files remain: the earlier before.wav, the squatter, the shared audio and
            // Gamma's audio under another name.
            Assert.Equal(4, Directory.GetFiles(music).Length);
            // Before replacing the library, the restore writes one safety-backup zip into
            // DataRoot, holding the old library's audio.
            string safety = Assert.Single(Directory.GetFiles(DataRoot, "safety-backup-*.zip"));
            using (ZipArchive archive = ZipFile.OpenRead(safety)) Assert.NotNull(archive.GetEntry("Music/" + Sha(musicBefore) + ".wav"));
            Assert.Equal("Beta", ReadCatalog(Get<string>(target, "catalogPath")).Tracks[1].Title);
            AllDialogsAnswered();
        }

        [Fact]
        public void RestoringASafetySnapshotKeepsTheTracksThatWereAlreadyMissing()
        {
            Catalog seed = LibraryOfThree(out _, out _);
            // Gamma's file does not exist. With the extra true argument the archive is still
            // created, whereas the plain backup above refuses it.
            string gone = seed.Tracks[2].Path = seed.Tracks[2].SourcePath = Path.Combine(temp, "gone.wav");
            MainForm source = Open(seed);
            string zip = Path.Combine(temp, "safety.zip");
            Call(source, "CreateBackupArchive", zip, true);

            UseDataHome("restore");
            MainForm target = Open(null);
            Call(target, "RestoreFromArchive", zip);

            List<Track> restored = Get<Catalog>(target, "catalog").Tracks;
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, restored.Select(track => track.Title));
            // Tracks with audio in the snapshot are placed again and checked against their hash.
            Assert.Equal(Sha(restored[0].Path), restored[0].Hash, StringComparer.OrdinalIgnoreCase);
            // The missing track keeps its old path unchanged, neither dropped nor rewritten to a
            // Music path.
            Assert.Equal(gone, restored[2].Path);
            AllDialogsAnswered();
        }

        [Theory]
        [InlineData("traversal", "unsafe path")]
        [InlineData("backslash", "unsafe path")]
        [InlineData("nested", "unexpected file")]
        [InlineData("unexpected", "unexpected file")]
        [InlineData("folder", "unexpected folder")]
        [InlineData("duplicate", "duplicate file names")]
        [InlineData("ratio", "unsafe compression ratio")]
        [InlineData("no-catalog", "not a Localfy backup")]
        [InlineData("missing-audio", "missing from the backup and this PC")]
        [InlineData("hash-mismatch", "does not match the catalog")]
        [InlineData("outside-music", "outside Localfy's managed music folder")]
        public void RestoreRefusesUnsafeOrInconsistentArchivesBeforeTouchingTheLibrary(string fault, string reason)
        {
            // Each archive holds a valid catalog, the audio entry and one faulty extra entry.
            // "duplicate" clashes with "Music/a.wav" only by case. "ratio" adds 4 MiB of zeros
            // compressed at Optimal. The last three change the catalog or leave out the audio
            // instead.
            MainForm form = Open(null);
            string zip = Path.Combine(temp, "bad.zip");
            var track = new Track { Title = "Alpha", Path = "Music/a.wav", Hash = Sha256Text("audio") };
            if (fault == "hash-mismatch") track.Hash = Sha256Text("different");
            // Here the catalog path is an absolute file outside the managed folder, and the
            // archive has no audio entry for it.
            if (fault == "outside-music") track.Path = WriteFile(Path.Combine(temp, "elsewhere", "a.wav"), "audio");
            var catalog = new Catalog();
            catalog.Tracks.Add(track);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                if (fault != "no-catalog")
                    using (Stream stream = archive.CreateEntry("catalog.xml").Open()) new XmlSerializer(typeof(Catalog)).Serialize(stream, catalog);
                if (fault != "missing-audio" && fault != "outside-music") Entry(archive, "Music/a.wav", "audio");
                string extra = fault == "traversal" ? "Music/../evil.wav" : fault == "backslash" ? "Music\\b.wav" : fault == "nested" ? "Music/sub/b.wav"
                    : fault == "unexpected" ? "notes.txt" : fault == "folder" ? "Extra/" : fault == "duplicate" ? "music/A.wav" : null;
                // A name ending in "/" is created as an empty folder entry, and any other name as
                // a one-byte file.
                if (extra != null) Entry(archive, extra, extra.EndsWith("/") ? null : "x");
                if (fault == "ratio") using (Stream stream = archive.CreateEntry("Artwork/zero.png", CompressionLevel.Optimal).Open()) stream.Write(new byte[4 << 20], 0, 4 << 20);
            }
            string stage = Path.Combine(temp, "stage");
            Directory.CreateDirectory(stage);
            // Record.Exception lets a run that throws nothing fail with the readable "(no error)"
            // text instead of a null dereference.
            Exception error = Record.Exception(() => Call(form, "ExtractAndValidateBackup", zip, stage));
            Assert.Contains(reason, error == null ? "(no error)" : error.Message);
            // Validation must fail before anything is written to the managed Music folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(DataRoot, "Music")));
        }

        // ---------- weekly listening goal ----------

        [Fact]
        public void WeeklyGoalFromTheDialogIsSavedAndShownInTheStatus()
        {
            MainForm form = Open(null);
            Answer(dialog =>
            {
                if (!(dialog is ListeningGoalForm)) return false;
                // 120 minutes must be saved, reported in the status, and shown on the settings
                // card as "2 hr 00 min".
                All(dialog).OfType<NumericUpDown>().Single().Value = 120;
                dialog.DialogResult = DialogResult.OK;
                return true;
            });
            Call(form, "ShowListeningGoalSettings");
            Assert.Equal(120, ReadCatalog(Get<string>(form, "catalogPath")).WeeklyListeningGoalMinutes);
            Assert.Equal("Weekly listening goal updated · 120 minutes", Get<Control>(form, "status").Text);
            Assert.Equal("0 min of 2 hr 00 min this week · 120 min remaining", Get<Control>(form, "weeklyListeningGoalSettingsCard").Controls[1].Text);
            AllDialogsAnswered();
        }

        [Fact]
        public void WeeklyGoalCountsOnlyThisMondayBasedWeekInWholeMinutes()
        {
            // The reference time is a Wednesday afternoon, and the week must begin on the Monday
            // before it at local midnight.
            DateTime wednesday = new DateTime(2026, 12, 16, 15, 0, 0, DateTimeKind.Local);
            var catalog = new Catalog { WeeklyListeningGoalMinutes = 0 };
            // On Monday this record has ListenedSeconds 999 but AccountedSeconds 100. Only 100
            // counts: the expected total is 1 minute, and 999 s would already make 16.
            catalog.ListeningHistory.Add(new ListeningRecord { StartedUtc = new DateTime(2026, 12, 14, 0, 30, 0, DateTimeKind.Local).ToUniversalTime(), ListenedSeconds = 999, AccountedSeconds = 100 });
            catalog.ListeningHistory.Add(new ListeningRecord { StartedUtc = new DateTime(2026, 12, 16, 9, 0, 0, DateTimeKind.Local).ToUniversalTime(), ListenedSeconds = 19 });
            // The Sunday just before and the next Monday at midnight lie outside the week and must
            // not count. The null record must be skipped without error.
            catalog.ListeningHistory.Add(new ListeningRecord { StartedUtc = new DateTime(2026, 12, 13, 23, 30, 0, DateTimeKind.Local).ToUniversalTime(), ListenedSeconds = 6000 });
            catalog.ListeningHistory.Add(new ListeningRecord { StartedUtc = new DateTime(2026, 12, 21, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), ListenedSeconds = 6000 });
            catalog.ListeningHistory.Add(null);
            WeeklyGoalProgress progress = ListeningGoalPolicy.Calculate(catalog, wednesday);
            // A goal of 0 is raised to 1 minute. This week counts 100 s + 19 s = 119 s, which is 1
            // whole minute. 1 of 1 gives 100 %.
            Assert.Equal((new DateTime(2026, 12, 14), 1, 1, 100), (progress.WeekStartLocal, progress.GoalMinutes, progress.ListenedMinutes, progress.Percent));
            // The Sunday at 23:59 in the same week still maps to that Monday, so Sunday ends the
            // week.
            Assert.Equal(new DateTime(2026, 12, 14), ListeningGoalPolicy.GetWeekStartLocal(new DateTime(2026, 12, 20, 23, 59, 0)));
        }

        // ---------- helpers ----------

        private static Func<Form, bool> CloseWith(DialogResult result) => dialog => { dialog.DialogResult = result; return true; };

        /// <summary>
        /// The body gets the store's real folder, emptied beforehand. That folder path is read from
        /// the private static DirectoryPath field, since the store offers no other way to get it.
        /// </summary>
        private void WithCrashStore(Action<string> body)
        {
            // The store's folder is fixed when the class first loads; reports and consent already
            // there are moved aside and put back so a developer's own reports survive, and folders
            // made here inside an earlier test's temporary root are removed again.
            string directory = (string)typeof(CrashReportStore).GetField("DirectoryPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string aside = Path.Combine(temp, "crash-aside");
            bool created = !Directory.Exists(directory);
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(aside);
            // Files are moved, not copied, so ListReports inside the body sees only what the test
            // creates.
            foreach (string file in Directory.GetFiles(directory)) File.Move(file, Path.Combine(aside, Path.GetFileName(file)));
            try { body(directory); }
            finally
            {
                // This is the sibling folder left by the "../CrashReports2/x.lcr" case. The delete
                // is not recursive and its failure is ignored, so it only removes an empty folder.
                try { Directory.Delete(directory + "2"); } catch { }
                foreach (string file in Directory.GetFiles(directory)) File.Delete(file);
                foreach (string file in Directory.GetFiles(aside)) File.Move(file, Path.Combine(directory, Path.GetFileName(file)));
                // The loop walks up from the store folder, deleting each empty folder. It stops at
                // the first folder that holds anything or that no longer starts with this
                // harness's temporary prefix.
                for (string folder = directory; created && folder.StartsWith(Path.Combine(Path.GetTempPath(), "localfy-jobtests-")) && !Directory.EnumerateFileSystemEntries(folder).Any(); folder = Path.GetDirectoryName(folder))
                    Directory.Delete(folder);
            }
        }

        /// <summary>
        /// This calls the private static resolver handler as the runtime would, with a null sender
        /// and a fresh ResolveEventArgs.
        /// </summary>
        private static object Resolve(string name) => Call(typeof(Program), null, "ResolveBundledAudioAssembly", null, new ResolveEventArgs(name));

        /// <summary>
        /// The parser takes bytes, so the reply is encoded as UTF-8 before reflection calls the
        /// private static method.
        /// </summary>
        private static List<OnlineAlbumMatch> Parse(string xml) => (List<OnlineAlbumMatch>)Call(typeof(OnlineAlbumLookupService), null, "ParseSearchResults", Encoding.UTF8.GetBytes(xml));

        /// <summary>
        /// The default namespace set here is inherited by every release-group element inserted
        /// without its own xmlns.
        /// </summary>
        private static string SearchReply(string groups) => "<metadata xmlns=\"http://musicbrainz.org/ns/mmd-2.0#\"><release-group-list>" + groups + "</release-group-list></metadata>";

        /// <summary>
        /// Values are inserted as they stand, so callers can pass credit markup as XML and must
        /// escape "&amp;" themselves, as "&amp;amp;" above shows.
        /// </summary>
        private static string ReleaseGroup(string id, string title, string date, string type, string credits) => "<release-group id=\"" + id + "\"><title>" + title
            + "</title><first-release-date>" + date + "</first-release-date><primary-type>" + type + "</primary-type><artist-credit>" + credits + "</artist-credit></release-group>";

        /// <summary>
        /// A 4×3 bitmap is encoded with System.Drawing in the requested format, giving real image
        /// bytes for the cover checks.
        /// </summary>
        private static byte[] Picture(ImageFormat format)
        {
            using (var image = new Bitmap(4, 3))
            using (var stream = new MemoryStream())
            {
                image.Save(stream, format);
                return stream.ToArray();
            }
        }

        /// <summary>Alpha and Beta share one audio file's content, Gamma has its own.</summary>
        private Catalog LibraryOfThree(out string sharedHash, out string otherHash)
        {
            // Alpha and Beta are written with the same text, so their hashes are equal; Gamma's
            // text differs.
            var catalog = new Catalog();
            string[] contents = { "shared audio", "shared audio", "other audio" };
            string[] titles = { "Alpha", "Beta", "Gamma" };
            for (int index = 0; index < 3; index++)
            {
                var track = NewTrack(titles[index], "Ann", "First");
                track.Path = track.SourcePath = WriteFile(Path.Combine(temp, "lib", titles[index] + ".wav"), contents[index]);
                track.FileName = titles[index] + ".wav";
                track.Hash = Sha(track.Path);
                catalog.Tracks.Add(track);
            }
            // Alpha and Gamma stand for the shared and the separate content hash.
            sharedHash = catalog.Tracks[0].Hash;
            otherHash = catalog.Tracks[2].Hash;
            return catalog;
        }

        /// <summary>
        /// The file content is the title itself, so each track's file differs and exists until a
        /// caller replaces its path.
        /// </summary>
        private Track Existing(Catalog catalog, string title, string artist, string album, string genre)
        {
            var track = NewTrack(title, artist, album);
            track.Genre = genre;
            track.Path = WriteFile(Path.Combine(temp, "radio", title + ".wav"), title);
            catalog.Tracks.Add(track);
            return track;
        }

        /// <summary>
        /// The track has no Path; FileName is the title plus ".wav".
        /// </summary>
        private static Track NewTrack(string title, string artist, string album) => new Track { Title = title, Artist = artist, Album = album, FileName = title + ".wav" };

        /// <summary>
        /// A null content leaves the entry with no data, which is how folder entries ending in "/"
        /// are made.
        /// </summary>
        private static void Entry(ZipArchive archive, string name, string content)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name);
            if (content != null) using (var writer = new StreamWriter(entry.Open())) writer.Write(content);
        }

        /// <summary>
        /// The text is hashed as its UTF-8 bytes, so the value matches a file written with the same
        /// text, as long as no byte order mark is written.
        /// </summary>
        private static string Sha256Text(string text) => Sha256(Encoding.UTF8.GetBytes(text));
    }
}
