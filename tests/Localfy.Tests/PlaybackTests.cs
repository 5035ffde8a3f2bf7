/*
 * Builds short test media in a per-instance temporary folder and checks playback at three levels.
 * The first level is AudioPlaybackEngine and its facades playing files through the output. The
 * second is SeamlessSampleProvider and the equalizer and volume providers, read directly as float
 * samples. The third is the tag, listening and dialog classes that feed them. The media helpers
 * write WAV files with NAudio and run external encoders through Encode; ReadLeft, Frequency and
 * Rms turn a captured or decoded signal back into numbers for the assertions. Engine tests set
 * LOCALFY_AUDIO_CAPTURE, which Dispose clears before deleting the folder. Form tests reach private
 * MainForm members by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Playback: the engine playing a track list through the output (off Windows the output
    /// stand-in plays in real time and records to the WAV file LOCALFY_AUDIO_CAPTURE names), the
    /// sample pipeline's transition, crossfade, equalizer and volume rules, ReplayGain tag
    /// reading, listening records and the playback effects dialog. Test media are made here: tones
    /// written with NAudio, and MP3, Ogg Vorbis and Opus encoded by lame, oggenc and opusenc.
    /// </summary>
    public class PlaybackTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder named with
        /// a fresh GUID.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "localfy-playback-" + Guid.NewGuid().ToString("N"));

        public PlaybackTests() { Directory.CreateDirectory(folder); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LOCALFY_AUDIO_CAPTURE", null);
            // Any error while deleting the folder is ignored.
            try { Directory.Delete(folder, true); } catch { }
        }

        // ---- media -------------------------------------------------------------------------

        /// <summary>A 16-bit stereo sine tone at half scale.</summary>
        private string Tone(string name, double seconds, double frequency, int rate = 44100)
        {
            // Writes seconds × rate frames and puts the same sample on both channels; at 44100 Hz,
            // 0.8 s gives 35280 frames. WriteSample converts each float to the 16-bit format.
            string path = Path.Combine(folder, name);
            using (var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 2)))
            {
                int frames = (int)(seconds * rate);
                for (int i = 0; i < frames; i++)
                {
                    float value = (float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / rate));
                    writer.WriteSample(value);
                    writer.WriteSample(value);
                }
            }
            return path;
        }

        /// <summary>A 32-bit float stereo file holding one constant value, for exact mixing checks.</summary>
        private string Level(string name, double seconds, float value)
        {
            string path = Path.Combine(folder, name);
            // IEEE float keeps each value exactly, so the pipeline tests can compare samples with
            // plain equality.
            using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            {
                for (int i = 0; i < (int)(seconds * 44100); i++) { writer.WriteSample(value); writer.WriteSample(value); }
            }
            return path;
        }

        private string Encode(string tool, string arguments, string output)
        {
            // The tool runs in the media folder, so bare output names such as b.mp3 are created
            // there and Path.Combine finds them.
            var start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = folder };
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before WaitForExit. On a non-zero exit code,
                // the error text becomes the failure message.
                string errors = process.StandardError.ReadToEnd();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, tool + " failed: " + errors);
            }
            return Path.Combine(folder, output);
        }

        private string Mp3(string name, double seconds, double frequency, string extra = "")
        {
            string source = Tone(name + ".src.wav", seconds, frequency);
            // Encodes at 128 kbit/s; extra adds options such as tag settings before the input and
            // output names.
            return Encode("lame", "--quiet -b 128 " + extra + " \"" + source + "\" \"" + name + "\"", name);
        }

        private string Vorbis(string name, double seconds, double frequency, string extra = "")
        {
            string source = Tone(name + ".src.wav", seconds, frequency);
            return Encode("oggenc", "-Q " + extra + " -o \"" + name + "\" \"" + source + "\"", name);
        }

        private string Opus(string name, double seconds, double frequency, string extra = "")
        {
            // The source tone is written at 48000 Hz, the sample rate Opus works at.
            string source = Tone(name + ".src.wav", seconds, frequency, 48000);
            return Encode("opusenc", "--quiet " + extra + " \"" + source + "\" \"" + name + "\"", name);
        }

        /// <summary>Reads the left channel of a WAV file as float samples.</summary>
        private static float[] ReadLeft(string path, out int rate)
        {
            // Keeps every channels-th sample starting at index 0, which is the left channel. The
            // loop bound skips any partial frame at the end of a read.
            using (var reader = new WaveFileReader(path))
            {
                rate = reader.WaveFormat.SampleRate;
                int channels = reader.WaveFormat.Channels;
                ISampleProvider samples = reader.ToSampleProvider();
                var all = new List<float>();
                var buffer = new float[8192];
                int read;
                while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i + channels - 1 < read; i += channels) all.Add(buffer[i]);
                return all.ToArray();
            }
        }

        /// <summary>The frequency of a tone estimated from its zero crossings.</summary>
        private static double Frequency(float[] samples, int rate, double from, double seconds)
        {
            // Counts sign changes in the window from from to from + seconds, then halves the count
            // (two crossings per cycle) and divides by the window length. Example: a 300 Hz tone
            // over 0.4 s at 44100 Hz has about 240 crossings, and 240 / 2 / 0.4 = 300.
            int start = (int)(from * rate), end = Math.Min(samples.Length, start + (int)(seconds * rate));
            int crossings = 0;
            for (int i = start + 1; i < end; i++) if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
            return crossings / 2.0 / ((end - start) / (double)rate);
        }

        private static double Rms(float[] samples, int start, int count)
        {
            // Root mean square of count samples starting at start. A half-scale sine gives 0.5/√2
            // ≈ 0.354.
            double sum = 0;
            for (int i = start; i < start + count; i++) sum += samples[i] * samples[i];
            return Math.Sqrt(sum / count);
        }

        private static void WaitFor(Func<bool> condition, double seconds)
        {
            // Polls every 20 ms until the condition holds or the time runs out. It does not fail
            // by itself, so callers assert afterwards.
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(20);
        }

        private static float[] ReadAll(ISampleProvider provider)
        {
            var all = new List<float>();
            // Collects every sample until a read returns 0. 4410 floats is 0.05 s of stereo at
            // 44100 Hz.
            var buffer = new float[4410];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.Take(read));
            return all.ToArray();
        }

        // ---- the engine through the output ------------------------------------------------

        [Fact]
        public void TrackListOfWavMp3VorbisAndOpusPlaysInOrderAndIsRecorded()
        {
            // Four 0.8 s tones in four formats, chained the way MainForm does it: each transition
            // preloads the following entry.
            string[] files = { Tone("a.wav", 0.8, 300), Mp3("b.mp3", 0.8, 500), Vorbis("c.ogg", 0.8, 700), Opus("d.opus", 0.8, 900) };
            string capture = Path.Combine(folder, "played.wav");
            Environment.SetEnvironmentVariable("LOCALFY_AUDIO_CAPTURE", capture);
            var transitions = new List<int>();
            var engine = new AudioPlaybackEngine();
            var facade = new AudioPlaybackMediaFacade(engine);
            try
            {
                // Each transition preloads the entry after the new current one. The list is locked
                // because the test thread also reads it.
                engine.TrackTransitioned += (sender, e) =>
                {
                    lock (transitions) transitions.Add(e.QueueIndex);
                    if (e.QueueIndex + 1 < files.Length) engine.PrepareNext(files[e.QueueIndex + 1], "t" + (e.QueueIndex + 1), e.QueueIndex + 1);
                };
                // The second file is queued before any transition, so the first handover already
                // has something to play.
                engine.Start(files[0], "t0", 0, true, false, 5, false, new float[10], 1f);
                engine.PrepareNext(files[1], "t1", 1);
                // The states compared in these tests are 3 while playing, 2 when paused, 8 after
                // the list ends and 1 after a failed start.
                Assert.Equal(3, engine.PlayState);
                Thread.Sleep(150);
                Assert.InRange(engine.PositionSeconds, 0.05, 0.8);
                // MainForm reads the current item's source and length by name.
                object item = facade.currentMedia;
                Assert.Equal(files[0], item.GetType().InvokeMember("sourceURL", BindingFlags.GetProperty, null, item, null));
                // duration must be the 0.8 s length, to two decimal places.
                Assert.Equal(0.8, (double)item.GetType().InvokeMember("duration", BindingFlags.GetProperty, null, item, null), 2);

                // Four 0.8 s tracks take about 3.2 s; the wait allows up to 10 s.
                WaitFor(() => engine.PlayState == 8, 10);
                Assert.Equal(8, engine.PlayState);
                Assert.Null(engine.OutputError);
                Assert.EndsWith("d.opus", engine.CurrentPath);
                lock (transitions) Assert.Equal(new[] { 1, 2, 3 }, transitions);
            }
            finally { engine.Dispose(); }

            int rate;
            float[] played = ReadLeft(capture, out rate);
            // The capture must last about 3.2 s, the four tracks back to back.
            Assert.InRange(played.Length / (double)rate, 3.1, 3.3);
            double[] expected = { 300, 500, 700, 900 };
            for (int track = 0; track < 4; track++)
                Assert.InRange(Frequency(played, rate, track * 0.8 + 0.2, 0.4), expected[track] * 0.95, expected[track] * 1.05);
        }

        [Fact]
        public void PauseSeekAndVolumeActOnThePlayingOutput()
        {
            string tone = Tone("long.wav", 3.0, 400);
            string capture = Path.Combine(folder, "controls.wav");
            Environment.SetEnvironmentVariable("LOCALFY_AUDIO_CAPTURE", capture);
            var engine = new AudioPlaybackEngine();
            var controls = new AudioPlaybackControlsFacade(engine);
            try
            {
                engine.Start(tone, "t", 0, true, false, 5, false, new float[10], 1f);
                Thread.Sleep(300);
                controls.pause();
                Assert.Equal(2, engine.PlayState);
                double pausedAt = engine.PositionSeconds;
                Thread.Sleep(400);
                // The position must not move while paused.
                Assert.Equal(pausedAt, engine.PositionSeconds);
                controls.play();
                Assert.Equal(3, engine.PlayState);
                // Seeking near the end skips most of the track; the volume drops to a quarter.
                controls.currentPosition = 2.0;
                Assert.InRange(engine.PositionSeconds, 2.0, 2.3);
                new AudioPlaybackSettingsFacade(engine).volume = 25;
                WaitFor(() => engine.PlayState == 8, 5);
                Assert.Equal(8, engine.PlayState);
            }
            finally { engine.Dispose(); }

            int rate;
            float[] played = ReadLeft(capture, out rate);
            // 0.3 s before the pause, one latency period buffered ahead, then the last second: far
            // less than the 3 s track.
            Assert.InRange(played.Length / (double)rate, 1.2, 2.6);
            // rate / 5 left-channel samples is 0.2 s. The opening peaks near the tone's 0.5
            // amplitude, and the closing near 0.125, a quarter of it after the volume change.
            Assert.InRange(played.Take(rate / 5).Max(), 0.48f, 0.51f);
            Assert.InRange(played.Skip(played.Length - rate / 5).Max(), 0.11f, 0.13f);
        }

        [Fact]
        public void OutputDeviceChoiceFallsBackToTheDefaultAndAFailedSwitchKeepsPlaying()
        {
            string tone = Tone("device.wav", 2.0, 400);
            var engine = new AudioPlaybackEngine();
            try
            {
                // A saved device that is gone: playback starts on the default, with a notice.
                engine.SetPreferredOutputDeviceId("{0.0.0.00000000}.{unplugged}");
                engine.Start(tone, "t", 0, true, false, 5, false, new float[10], 1f);
                Assert.Equal(3, engine.PlayState);
                Assert.Contains("Saved audio device unavailable", engine.OutputDeviceNotice);

                // Switching to a listed device replaces the output and clears the notice.
                AudioOutputDevice listed = AudioOutputDeviceCatalog.List().Single();
                engine.SetPreferredOutputDeviceId(listed.Id);
                Assert.Equal("", engine.OutputDeviceNotice);
                Assert.Equal(3, engine.PlayState);

                // A switch to a missing device throws and leaves playback where it was.
                Assert.ThrowsAny<Exception>(() => engine.SetPreferredOutputDeviceId("{missing}"));
                // The failed switch keeps the previous preferred ID.
                Assert.Equal(listed.Id, engine.PreferredOutputDeviceId);
                double before = engine.PositionSeconds;
                Thread.Sleep(300);
                // A position that is still advancing shows the output kept playing.
                Assert.True(engine.PositionSeconds > before);
            }
            finally { engine.Dispose(); }
        }

        [Fact]
        public void StartFailsWithTheReasonForMissingAndUndecodableFiles()
        {
            var engine = new AudioPlaybackEngine();
            try
            {
                // A missing file throws FileNotFoundException and leaves the engine stopped, in
                // state 1.
                Assert.Throws<FileNotFoundException>(() => engine.Start(Path.Combine(folder, "gone.wav"), "t", 0, true, false, 5, false, null, 1f));
                Assert.Equal(1, engine.PlayState);

                // sox writes 0.3 s of a 300 Hz sine as FLAC, and the engine refuses it with a
                // message that names FLAC.
                string flac = Encode("sox", "-n -r 44100 -c 2 x.flac synth 0.3 sine 300", "x.flac");
                var flacError = Assert.Throws<InvalidDataException>(() => engine.Start(flac, "t", 0, true, false, 5, false, null, 1f));
                Assert.StartsWith("Windows could not decode this FLAC file.", flacError.Message);

                string broken = Path.Combine(folder, "broken.mp3");
                // A text file with an mp3 extension gets the general decode message instead.
                File.WriteAllText(broken, "not audio at all");
                var brokenError = Assert.Throws<InvalidDataException>(() => engine.Start(broken, "t", 0, true, false, 5, false, null, 1f));
                Assert.StartsWith("Localfy could not decode this audio file.", brokenError.Message);
                Assert.Equal(1, engine.PlayState);
            }
            finally { engine.Dispose(); }
        }

        [Fact]
        public void FormSkipsAMissingFilePlaysOnRecordsListeningAndResumesTheSavedPosition()
        {
            // XDG_DATA_HOME points into the test folder for the duration of the test and is
            // restored in finally.
            string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            var ghost = new Track { Title = "Ghost", Path = Path.Combine(folder, "gone.wav") };
            var alpha = new Track { Title = "Alpha", Path = Tone("alpha.wav", 1.0, 440) };
            var bravo = new Track { Title = "Bravo", Path = Vorbis("bravo.ogg", 1.0, 660) };
            MainForm form = null;
            try
            {
                form = new MainForm();
                form.Show();
                Application.DoEvents();
                // These are the form's own lists, so filling them here sets up what StartCurrent
                // reads.
                var queue = FormField<List<Track>>(form, "currentQueue");
                var catalog = FormField<Catalog>(form, "catalog");
                catalog.Tracks.AddRange(new[] { ghost, alpha, bravo });
                queue.AddRange(new[] { ghost, alpha, bravo });
                typeof(MainForm).GetField("queueIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 0);
                Func<int> queueIndex = () => FormField<int>(form, "queueIndex");
                Action start = () => typeof(MainForm).GetMethod("StartCurrent", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                var engine = FormField<AudioPlaybackEngine>(form, "audioEngine");
                // pump calls DoEvents while it waits, because the form's timers and UI updates are
                // processed only through this thread's message loop.
                Action<Func<bool>, double> pump = (condition, seconds) =>
                {
                    var clock = Stopwatch.StartNew();
                    while (!condition() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
                };

                // The missing first entry is skipped; Alpha plays and hands over to Bravo by itself.
                start();
                // StartCurrent moves past the missing entry at index 0 before starting Alpha.
                Assert.Equal(1, queueIndex());
                Assert.Equal(alpha.Path, engine.CurrentPath);
                pump(() => queueIndex() == 2, 5);
                Assert.Equal(2, queueIndex());
                Assert.Equal("Bravo", FormField<Control>(form, "nowTitle").Text);
                // Both tracks must be counted once and appear in the history in play order.
                pump(() => engine.PlayState == 8 && alpha.PlayCount == 1 && bravo.PlayCount == 1 && catalog.ListeningHistory.Count == 2, 5);
                Assert.Equal(new[] { "Alpha", "Bravo" }, catalog.ListeningHistory.Select(record => record.Title).ToArray());
                Assert.Equal(2, catalog.TrackedPlayCount);

                // Replaying Alpha with a saved position resumes there once its length is known.
                catalog.LastTrackId = alpha.Id;
                catalog.LastPosition = 0.6;
                typeof(MainForm).GetField("queueIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 1);
                start();
                // The position must reach 0.6 s within 2 s and stay below 0.95 s of Alpha's 1 s
                // length.
                pump(() => engine.PositionSeconds >= 0.6, 2);
                Assert.InRange(engine.PositionSeconds, 0.6, 0.95);

                // A queue with nothing playable says why.
                queue.Clear();
                queue.Add(ghost);
                typeof(MainForm).GetField("queueIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 0);
                start();
                // The status line gives the reason the last entry was skipped.
                Assert.Equal("Could not play queued track: File is missing", FormField<Control>(form, "status").Text);
                Assert.Equal("Nothing playable in queue", FormField<Control>(form, "nowTitle").Text);
            }
            finally
            {
                if (form != null) { form.Close(); form.Dispose(); }
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            }
        }

        private static T FormField<T>(MainForm form, string name)
        {
            // This is the same reflection read as Private, cast to T; a mismatched type throws
            // InvalidCastException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        // ---- pipeline rules ---------------------------------------------------------------

        [Fact]
        public void NextTrackJoinsWithoutAGapOnlyWhenGaplessOrCrossfadeIsOn()
        {
            // Constant levels make every sample predictable: 0.5 s of 0.5 and 0.25 s of -0.25 at
            // 44100 Hz, in stereo.
            string first = Level("one.wav", 0.5, 0.5f), second = Level("two.wav", 0.25, -0.25f);

            // With both flags off, reading stops at the end of the first file and the queued
            // second file is never played.
            using (var plain = new SeamlessSampleProvider(TrackAudioSource.Open(first, "one", 0), false, false, 5))
            {
                plain.SetNext(TrackAudioSource.Open(second, "two", 1));
                float[] samples = ReadAll(plain);
                // 44100 floats is 22050 stereo frames, the first file alone.
                Assert.Equal(44100, samples.Length);
                Assert.True(plain.Ended);
                Assert.Equal(0, plain.CurrentQueueIndex);
            }

            using (var gapless = new SeamlessSampleProvider(TrackAudioSource.Open(first, "one", 0), true, false, 5))
            {
                AudioTrackTransitionEventArgs transition = null;
                gapless.TrackTransitioned += (sender, e) => transition = e;
                gapless.SetNext(TrackAudioSource.Open(second, "two", 1));
                float[] samples = ReadAll(gapless);
                // Every frame of both files, the second straight after the first.
                Assert.Equal(2 * (22050 + 11025), samples.Length);
                // Index 44098 is the left sample of the first file's last frame, and 44100 is the
                // left sample of the second file's first frame.
                Assert.Equal(0.5f, samples[44098]);
                Assert.Equal(-0.25f, samples[44100]);
                Assert.Equal("two", transition.TrackId);
                Assert.Equal(1, transition.QueueIndex);
                // PreviousDurationSeconds reports the outgoing track's 0.5 s.
                Assert.Equal(0.5, transition.PreviousDurationSeconds, 3);
                Assert.Equal(1, gapless.CurrentQueueIndex);
            }
        }

        [Fact]
        public void CrossfadeIsCappedAtAThirdOfEitherTrackAndRampsLinearly()
        {
            // 5 s asked for, but the 0.6 s next track allows only 0.2 s (8820 frames).
            string first = Level("out.wav", 1.2, 0.5f), second = Level("in.wav", 0.6, 0.25f);
            using (var pipeline = new SeamlessSampleProvider(TrackAudioSource.Open(first, "out", 0), false, true, 5))
            {
                AudioTrackTransitionEventArgs transition = null;
                pipeline.TrackTransitioned += (sender, e) => transition = e;
                pipeline.SetNext(TrackAudioSource.Open(second, "in", 1));
                float[] samples = ReadAll(pipeline);
                // 52920 frames is 1.2 s and 26460 is 0.6 s. The fade overlaps the first file's
                // last 8820 frames with the second file's first 8820, so the total is 52920 +
                // 26460 − 8820 frames, two floats each.
                int fade = 8820, overlapStart = 52920 - fade;
                Assert.Equal(2 * (52920 + 26460 - fade), samples.Length);
                // The last frame before the overlap is still pure 0.5.
                Assert.Equal(0.5f, samples[2 * (overlapStart - 1)]);
                // Halfway through the ramp each track contributes half.
                Assert.Equal(0.375f, samples[2 * (overlapStart + fade / 2 - 1)], 3);
                // At the end of the ramp only the incoming 0.25 remains.
                Assert.Equal(0.25f, samples[2 * (overlapStart + fade - 1)], 3);
                Assert.Equal(0.25f, samples[samples.Length - 2]);
                // The transition reports 0.2 s into the new track, the part already played during
                // the fade.
                Assert.Equal(0.2, transition.PositionSeconds, 3);
            }

            // A seek back from inside the overlap starts the queued track again from its beginning.
            using (var pipeline = new SeamlessSampleProvider(TrackAudioSource.Open(first, "out", 0), false, true, 5))
            {
                AudioTrackTransitionEventArgs transition = null;
                pipeline.TrackTransitioned += (sender, e) => transition = e;
                pipeline.SetNext(TrackAudioSource.Open(second, "in", 1));
                // The overlap begins at frame 44100, so reading 48510 frames stops 4410 frames
                // into the fade.
                pipeline.Read(new float[2 * 48510], 0, 2 * 48510);
                pipeline.Seek(0);
                // After seeking to 0, the full length including the overlap is read again, which
                // shows the queued track restarted.
                Assert.Equal(2 * (52920 + 26460 - 8820), ReadAll(pipeline).Length);
                Assert.Equal(0.2, transition.PositionSeconds, 3);
            }

            // Settings are clamped to 1..12 s: 0 behaves as a 1 s fade.
            string longFirst = Level("long1.wav", 3.3, 0.5f), longSecond = Level("long2.wav", 3.3, 0.25f);
            using (var pipeline = new SeamlessSampleProvider(TrackAudioSource.Open(longFirst, "a", 0), false, true, 0))
            {
                pipeline.SetNext(TrackAudioSource.Open(longSecond, "b", 1));
                // 3.3 s is 145530 frames. A third of that is 1.1 s, which does not cut the 1 s
                // fade, so 44100 frames overlap.
                Assert.Equal(2 * (2 * 145530 - 44100), ReadAll(pipeline).Length);
            }
        }

        [Fact]
        public void EqualizerBoostsOnlyItsOwnBandAndPassesAudioThroughWhenOff()
        {
            string tone = Tone("eq.wav", 0.5, 1000);
            Func<bool, float[], double> rmsThroughEqualizer = (enabled, bands) =>
            {
                // Reads the tone through the equalizer and measures RMS, leaving out the first
                // 8820 floats, which is 0.1 s of stereo.
                using (var source = new SeamlessSampleProvider(TrackAudioSource.Open(tone, "eq", 0), false, false, 5))
                {
                    var equalizer = new EqualizerSampleProvider(source);
                    equalizer.SetBands(bands, enabled);
                    float[] samples = ReadAll(equalizer);
                    return Rms(samples, 8820, samples.Length - 8820);
                }
            };
            var flat = new float[10];
            // Index 5 is the 1 kHz band the tone sits in and index 9 the 16 kHz band; 40 dB is
            // past the allowed range.
            var boost1k = new float[10]; boost1k[5] = 12;
            var boost16k = new float[10]; boost16k[9] = 12;
            var beyondRange = new float[10]; beyondRange[5] = 40;
            // With the equalizer off, even a boosted curve passes the tone unchanged, at the
            // half-scale sine RMS of 0.5/√2.
            double reference = rmsThroughEqualizer(false, boost1k);
            Assert.Equal(0.5 / Math.Sqrt(2), reference, 2);
            Assert.Equal(reference, rmsThroughEqualizer(true, flat), 3);
            // +12 dB is about four times the amplitude at the band's centre.
            Assert.InRange(rmsThroughEqualizer(true, boost1k) / reference, 3.6, 4.4);
            // Boosting a far band leaves the 1 kHz tone almost unchanged.
            Assert.InRange(rmsThroughEqualizer(true, boost16k) / reference, 0.95, 1.1);
            // 40 dB gives the same result as 12 dB, so band gains are clamped at 12 dB.
            Assert.Equal(rmsThroughEqualizer(true, boost1k), rmsThroughEqualizer(true, beyondRange), 3);
        }

        [Fact]
        public void MasterVolumeScalesClampsAndHardClips()
        {
            // Float files may hold samples past full scale; the output never passes 1.0.
            string loud = Level("loud.wav", 0.1, 1.3f);
            using (var source = new SeamlessSampleProvider(TrackAudioSource.Open(loud, "v", 0), false, false, 5))
            {
                // A requested volume of 3 is clamped to 1 and NaN to 0. Input samples of 1.3 come
                // out as exactly 1.
                var volume = new MasterVolumeSampleProvider(source, 3f);
                Assert.Equal(1f, volume.Volume);
                Assert.All(ReadAll(volume), value => Assert.Equal(1f, value));
                volume.Volume = float.NaN;
                Assert.Equal(0f, volume.Volume);
            }
            using (var source = new SeamlessSampleProvider(TrackAudioSource.Open(loud, "v", 0), false, false, 5))
            {
                // Half volume scales 1.3 to 0.65, which is below full scale and passes unclipped.
                Assert.All(ReadAll(new MasterVolumeSampleProvider(source, 0.5f)), value => Assert.Equal(0.65f, value, 4));
            }
        }

        // ---- ReplayGain ------------------------------------------------------------------

        [Fact]
        public void ReplayGainIsReadFromVorbisOpusAndId3TagsOnceAndDrivesVolumeMatching()
        {
            // Each encoder writes its own tags: Vorbis comments with -c, Opus comments with
            // --comment, and ID3 TXXX frames with lame --tv.
            string vorbis = Vorbis("rg.ogg", 0.2, 440, "-c \"REPLAYGAIN_TRACK_GAIN=-3.20 dB\" -c \"REPLAYGAIN_ALBUM_GAIN=-2.10 dB\"");
            string opus = Opus("rg.opus", 0.2, 440, "--comment R128_TRACK_GAIN=-512 --comment R128_ALBUM_GAIN=256");
            string mp3 = Mp3("rg.mp3", 0.2, 440, "--tv \"TXXX=replaygain_track_gain=-4.50 dB\" --tv \"TXXX=replaygain_album_gain=+1.25 dB\"");
            string untagged = Tone("plain.wav", 0.2, 440);

            var vorbisTrack = new Track();
            Assert.True(ReplayGainTagReader.ReadTags(vorbis, vorbisTrack));
            Assert.True(vorbisTrack.HasTrackReplayGain && vorbisTrack.HasAlbumReplayGain);
            Assert.Equal(-3.2, vorbisTrack.TrackReplayGainDb, 3);
            Assert.Equal(-2.1, vorbisTrack.AlbumReplayGainDb, 3);

            // R128 gains are Q7.8 dB against -23 LUFS: -512 is -2 dB, +5 dB to ReplayGain's level.
            var opusTrack = new Track();
            Assert.True(ReplayGainTagReader.ReadTags(opus, opusTrack));
            // Track: -512 / 256 = -2 dB, plus 5 gives 3 dB. Album: 256 / 256 = 1 dB, plus 5 gives
            // 6 dB.
            Assert.Equal(3.0, opusTrack.TrackReplayGainDb, 3);
            Assert.Equal(6.0, opusTrack.AlbumReplayGainDb, 3);

            var mp3Track = new Track();
            Assert.True(ReplayGainTagReader.ReadTags(mp3, mp3Track));
            Assert.Equal(-4.5, mp3Track.TrackReplayGainDb, 3);
            Assert.Equal(1.25, mp3Track.AlbumReplayGainDb, 3);

            // Scanned once: a second read changes nothing and asks for no save.
            mp3Track.TrackReplayGainDb = 0;
            // A track already marked scanned makes ReadTags return false and keep the zero set
            // above.
            Assert.False(ReplayGainTagReader.ReadTags(mp3, mp3Track));
            Assert.Equal(0, mp3Track.TrackReplayGainDb);

            // A file without tags is marked scanned and keeps what the track held.
            var plainTrack = new Track { HasAlbumReplayGain = true, AlbumReplayGainDb = -1 };
            Assert.True(ReplayGainTagReader.ReadTags(untagged, plainTrack));
            Assert.True(plainTrack.ReplayGainTagsScanned);
            Assert.False(plainTrack.HasTrackReplayGain);
            // The album gain the track already held is kept.
            Assert.Equal(-1, plainTrack.AlbumReplayGainDb);

            // Volume 80 at -3.2 dB track gain plays at 55; album mode uses -2.1 dB.
            var catalog = new Catalog { VolumeMatchingEnabled = true };
            // These match scaling by 10^(gain/20): 80 × 0.692 ≈ 55.4, rounded to 55. In album
            // mode, 80 × 0.785 ≈ 62.8, rounded to 63.
            Assert.Equal(55, ReplayGainPolicy.Apply(80, vorbisTrack, catalog));
            catalog.VolumeMatchingMode = "Album";
            Assert.Equal(63, ReplayGainPolicy.Apply(80, vorbisTrack, catalog));
        }

        // ---- listening records ---------------------------------------------------------------

        [Fact]
        public void ListeningSessionCountsAPlayAtHalfTheTrackAndRecordsTheListenedTime()
        {
            var track = new Track { Title = "Alpha", Artist = "Ann", Album = "First" };
            var catalog = new Catalog();
            catalog.Tracks.Add(track);
            var session = new ListeningSessionRecorder(catalog, track);

            // A 40 s track counts after 20 s of listening, read in timer steps of half a second.
            double position = 0;
            // Update returns true only on the call that counts the play. Positions 0 to 19.5 stay
            // below half of 40 s.
            for (; position < 19.9; position += 0.5) Assert.False(session.Update(position, 40));
            Assert.Empty(catalog.ListeningHistory);
            Assert.True(session.Update(20.0, 40));
            ListeningRecord record = catalog.ListeningHistory.Single();
            Assert.Equal(track.Id, record.TrackId);
            Assert.Equal("Ann", record.Artist);
            Assert.Equal(1, track.PlayCount);
            Assert.Equal(1, catalog.TrackedPlayCount);
            // The listened time so far is 20 s, built from half-second steps.
            Assert.Equal(20.0, catalog.TotalListenedSeconds, 3);

            // A seek forward adds nothing; the steps after it do.
            Assert.False(session.Update(35.0, 40));
            // ResetPositionBaseline makes 35 s the point that later steps are measured from.
            session.ResetPositionBaseline(35.0);
            Assert.False(session.Update(37.5, 40));
            // End at 40 s closes the record: 20 + (37.5 − 35) + (40 − 37.5) = 25 s listened.
            Assert.True(session.End(40.0, 40));
            Assert.Equal(25.0, record.ListenedSeconds, 3);
            Assert.Equal(25.0, record.AccountedSeconds, 3);
            Assert.Equal(25.0, catalog.TotalListenedSeconds, 3);
            Assert.Equal(40.0, record.DurationSeconds);
            Assert.True(record.Completed);
            // A second End returns false and adds no further play.
            Assert.False(session.End(40.0, 40));
            Assert.Equal(1, track.PlayCount);
        }

        [Fact]
        public void ShortOrSkippingSessionsRecordNothing()
        {
            var track = new Track();
            var catalog = new Catalog();

            // Resuming at 100 s of a 300 s track: the start jump is not listening, and 10 s of
            // listening is short of the 30 s a long track needs.
            var session = new ListeningSessionRecorder(catalog, track);
            // Steps of 0.5 s from 100 to 110 add only 10 s of listening.
            for (double position = 100; position <= 110; position += 0.5) session.Update(position, 300);
            Assert.False(session.End(110, 300));

            // Skipping through in big steps never adds up either.
            session = new ListeningSessionRecorder(catalog, track);
            for (double position = 0; position <= 300; position += 5) session.Update(position, 300);
            Assert.False(session.End(300, 300));

            Assert.Empty(catalog.ListeningHistory);
            Assert.Equal(0, track.PlayCount);
            Assert.Equal(0, catalog.TrackedPlayCount);
            Assert.Equal(0, catalog.TotalListenedSeconds);

            // An unknown length needs the full 30 s; stopping early leaves the record open.
            session = new ListeningSessionRecorder(catalog, track);
            // A length of 0 stands for an unknown length, and the play then counts at 30 s.
            for (double position = 0; position < 29.9; position += 0.5) Assert.False(session.Update(position, 0));
            Assert.True(session.Update(30, 0));
            Assert.True(session.End(31, 0));
            // Stopping at 31 s of an unknown length leaves the record marked not completed.
            Assert.False(catalog.ListeningHistory.Single().Completed);
        }

        // ---- dialogs -------------------------------------------------------------------------

        [Fact]
        public void PlaybackEffectsDialogReturnsTransitionsPresetsAndBands()
        {
            var stored = new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10.5f };
            // A requested crossfade of 30 s is shown as 12, so the dialog clamps it to 12 s.
            using (var dialog = new PlaybackEffectsForm(true, true, 30, true, "Custom", stored))
            {
                dialog.Show();
                Assert.Equal(12, dialog.CrossfadeSeconds);

                ComboBox preset = dialog.Controls.OfType<ComboBox>().Single();
                preset.SelectedItem = "Bass Boost";
                Assert.Equal("Bass Boost", dialog.EqualizerPreset);
                // Choosing Bass Boost loads its curve: 6, 5, 4 and 2 dB on the first four bands,
                // flat elsewhere.
                Assert.Equal(new float[] { 6, 5, 4, 2, 0, 0, 0, 0, 0, 0 }, dialog.EqualizerBands);

                // Moving a band off the preset's curve makes the curve custom.
                TrackBar band = dialog.Controls.OfType<TrackBar>().Last();
                band.Value = -7;
                // Setting Value does not raise Scroll, so the protected OnScroll is called by
                // reflection to run the dialog's scroll handling.
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(band, new object[] { EventArgs.Empty });
                Assert.Equal("Custom", dialog.EqualizerPreset);
                Assert.Equal(-7f, dialog.EqualizerBands[9]);
                dialog.Close();
            }
        }
    }
}
