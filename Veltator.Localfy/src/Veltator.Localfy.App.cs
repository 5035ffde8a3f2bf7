/*
 * Builds a 44.1 kHz stereo float sample pipeline from local audio files and joins consecutive
 * tracks. TrackAudioSource opens a decoder for one file, converts its channels and rate to
 * OutputFormat and counts the frames it delivers. SeamlessSampleProvider pulls from a current
 * source and an optional queued next source, swaps them at end of track or across an overlap, and
 * raises TrackTransitioned. EqualizerSampleProvider and MasterVolumeSampleProvider wrap any
 * upstream provider and change samples in place as they are pulled. The facade classes forward a
 * few lower-case members to an AudioPlaybackEngine, while each stateful class guards its fields
 * with its own lock object so control calls and reads can come from different threads.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Veltator.Localfy
{
    /// <summary>
    /// Every field below is read and written under sync, and this class disposes every source it
    /// drops: a replaced or cleared next, the previous current after a switch, and both on Dispose.
    /// </summary>
    internal sealed class SeamlessSampleProvider : ISampleProvider, IDisposable
    {
        private readonly object sync = new object();
        private TrackAudioSource current;
        private TrackAudioSource next;
        private bool gaplessEnabled;
        private bool crossfadeEnabled;
        private int crossfadeSeconds;
        /// <summary>
        /// Frames of the overlap already mixed; the fade is complete once this reaches the fade
        /// length.
        /// </summary>
        private long crossfadeProgress;
        /// <summary>
        /// Set on entering the overlap; a new next, a seek, new settings or a switch all reset it.
        /// </summary>
        private bool crossfadeStarted;
        /// <summary>
        /// Set when current runs out with nothing to switch to, or on Dispose; Read returns 0 until
        /// a Seek clears it.
        /// </summary>
        private bool ended;
        /// <summary>
        /// Scratch buffers for the outgoing and incoming tracks during a crossfade, grown by
        /// EnsureScratch and reused across reads.
        /// </summary>
        private float[] outgoing = new float[0];
        private float[] incoming = new float[0];

        public static readonly WaveFormat OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(AudioPlaybackEngine.OutputSampleRate, 2);

        public SeamlessSampleProvider(TrackAudioSource source, bool gapless, bool crossfade, int seconds)
        {
            if (source == null) throw new ArgumentNullException("source");
            current = source;
            gaplessEnabled = gapless;
            crossfadeEnabled = crossfade;
            // Clamped to 1..12 seconds, so 0 becomes 1 and 20 becomes 12.
            crossfadeSeconds = Math.Max(1, Math.Min(12, seconds));
        }

        /// <summary>
        /// Raised on the thread that calls Read, after sync has been released.
        /// </summary>
        public event EventHandler<AudioTrackTransitionEventArgs> TrackTransitioned;

        public WaveFormat WaveFormat { get { return OutputFormat; } }

        public double PositionSeconds
        {
            get
            {
                lock (sync) return current == null ? 0 : current.PositionSeconds;
            }
        }

        public double DurationSeconds
        {
            get
            {
                lock (sync) return current == null ? 0 : current.DurationSeconds;
            }
        }

        public string CurrentPath
        {
            get
            {
                lock (sync) return current == null ? "" : current.Path;
            }
        }

        public int CurrentQueueIndex
        {
            get
            {
                lock (sync) return current == null ? -1 : current.QueueIndex;
            }
        }

        public bool Ended
        {
            get
            {
                lock (sync) return ended;
            }
        }

        /// <summary>
        /// Resetting the fade state makes the next Read recompute it with the new length; if
        /// current is already inside the overlap, Read restores progress from current.FramesRead.
        /// </summary>
        public void SetTransitionSettings(bool gapless, bool crossfade, int seconds)
        {
            lock (sync)
            {
                gaplessEnabled = gapless;
                crossfadeEnabled = crossfade;
                crossfadeSeconds = Math.Max(1, Math.Min(12, seconds));
                crossfadeStarted = false;
                crossfadeProgress = 0;
            }
        }

        /// <summary>
        /// Null is ignored, so ClearNext is the only way to drop a queued source. A different
        /// source that was already queued is disposed outside the lock.
        /// </summary>
        public void SetNext(TrackAudioSource source)
        {
            if (source == null) return;
            TrackAudioSource previous;
            lock (sync)
            {
                previous = next;
                next = source;
                crossfadeStarted = false;
                crossfadeProgress = 0;
            }
            // The reference check keeps the same source from being disposed when it is queued
            // twice.
            if (previous != null && !object.ReferenceEquals(previous, source)) previous.Dispose();
        }

        public void ClearNext()
        {
            TrackAudioSource previous;
            lock (sync)
            {
                previous = next;
                next = null;
                crossfadeStarted = false;
                crossfadeProgress = 0;
            }
            if (previous != null) previous.Dispose();
        }

        /// <summary>
        /// Clearing ended lets a finished track play again after a seek back. A queued next track
        /// that the overlap already read from goes back to its start, so it plays from there.
        /// </summary>
        public void Seek(double seconds)
        {
            lock (sync)
            {
                if (current == null) return;
                current.Seek(seconds);
                crossfadeStarted = false;
                crossfadeProgress = 0;
                ended = false;
                if (next != null && next.FramesRead > 0) next.Seek(0);
            }
        }

        /// <summary>
        /// Each pass of the loop runs under sync in one of three modes: plain reading, reading up
        /// to the overlap start, or mixing both tracks across the overlap. A transition produced in
        /// a pass is raised after the lock is released. The loop stops at end of playback, when the
        /// buffer is full, or after a pass that wrote nothing and did not switch.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException();
            int written = 0;
            while (written < count)
            {
                int before = written;
                AudioTrackTransitionEventArgs transition = null;
                int read = 0;
                lock (sync)
                {
                    if (ended || current == null) break;
                    // Counted in whole frames: with 1023 samples still to fill, 511 frames are
                    // asked for and the odd sample is left unfilled.
                    int wanted = (count - written) / OutputFormat.Channels;
                    if (wanted <= 0) break;
                    long currentDurationFrames = current.DurationFrames;
                    // The fade length is recomputed on every pass, so SetNext and new settings
                    // take effect at once.
                    long fadeFrames = GetFadeFrames(currentDurationFrames, next == null ? 0 : next.DurationFrames);
                    bool canCrossfade = crossfadeEnabled && next != null && fadeFrames > 0 && currentDurationFrames > 0;
                    // With a 180 s track and a 5 s fade, overlapStart is 7,938,000 − 220,500 =
                    // 7,717,500 frames.
                    long overlapStart = canCrossfade ? currentDurationFrames - fadeFrames : long.MaxValue;
                    long framesUntilOverlap = canCrossfade ? overlapStart - current.FramesRead : long.MaxValue;
                    // The read is capped at framesUntilOverlap, so mixing starts exactly at
                    // overlapStart rather than somewhere inside a larger buffer.
                    if (canCrossfade && !crossfadeStarted && framesUntilOverlap > 0)
                    {
                        int limit = (int)Math.Min(wanted, framesUntilOverlap);
                        read = current.Read(buffer, offset + written, limit * OutputFormat.Channels);
                        if (read > 0) written += read;
                        // Current ran out before the overlap began, so the normal end-of-track
                        // rule applies.
                        if (read == 0) transition = SwitchOrEnd();
                    }
                    else if (canCrossfade)
                    {
                        crossfadeStarted = true;
                        // If current is already past overlapStart (a seek that lands 1000 frames
                        // in, say), progress jumps to 1000. The ramp then resumes at the matching
                        // weight instead of starting again at full outgoing volume.
                        long overlapProgress = Math.Max(0, current.FramesRead - overlapStart);
                        if (crossfadeProgress < overlapProgress) crossfadeProgress = overlapProgress;
                        long remaining = Math.Max(0, fadeFrames - crossfadeProgress);
                        if (remaining == 0) transition = SwitchToNext();
                        else
                        {
                            // Caps the mix so it never runs past the fade length.
                            int limit = (int)Math.Min(wanted, remaining);
                            int scratchSamples = limit * OutputFormat.Channels;
                            EnsureScratch(scratchSamples);
                            // The outgoing audio goes to scratch, not to buffer, because both
                            // tracks must be weighted before anything is written.
                            int outRead = current.Read(outgoing, 0, scratchSamples);
                            if (outRead <= 0) transition = SwitchOrEnd();
                            else
                            {
                                outRead -= outRead % OutputFormat.Channels;
                                int inWanted = outRead;
                                // Next is read for the same sample count so both tracks stay
                                // frame-aligned. These frames are consumed from next, so after the
                                // switch its position already equals the overlap length.
                                int inRead = ReadFully(next, incoming, 0, inWanted);
                                int fadedFrames = outRead / OutputFormat.Channels;
                                // A next track that returns too few samples contributes silence
                                // for the rest of the span.
                                if (inRead < inWanted) Array.Clear(incoming, Math.Max(0, inRead), inWanted - Math.Max(0, inRead));
                                for (int frame = 0; frame < fadedFrames; frame++)
                                {
                                    // Linear ramp t = (progress + frame + 1) / fadeFrames: with 4
                                    // fade frames and progress 0, t is 0.25, 0.5, 0.75, 1.0, so
                                    // the last frame is all incoming. Writing only indices s and
                                    // s+1 relies on OutputFormat being stereo.
                                    float t = (float)Math.Min(1.0, (double)(crossfadeProgress + frame + 1) / Math.Max(1L, fadeFrames));
                                    int s = frame * OutputFormat.Channels;
                                    buffer[offset + written + s] = outgoing[s] * (1f - t) + incoming[s] * t;
                                    buffer[offset + written + s + 1] = outgoing[s + 1] * (1f - t) + incoming[s + 1] * t;
                                }
                                written += outRead;
                                crossfadeProgress += fadedFrames;
                                if (crossfadeProgress >= fadeFrames) transition = SwitchToNext();
                            }
                        }
                    }
                    else
                    {
                        read = current.Read(buffer, offset + written, wanted * OutputFormat.Channels);
                        if (read > 0) written += read;
                        if (read == 0) transition = SwitchOrEnd();
                    }
                }
                // The handler runs without sync held.
                if (transition != null) RaiseTransition(transition);
                // Without this check, a pass that writes nothing and does not switch would spin
                // forever. After a switch the loop continues and fills the rest from the new
                // current.
                if (written == before && transition == null) break;
            }
            return written;
        }

        /// <summary>
        /// Loops because one Read may return fewer samples than asked; stops at the first zero or
        /// negative return.
        /// </summary>
        private static int ReadFully(TrackAudioSource source, float[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = source.Read(buffer, offset + totalRead, count - totalRead);
                if (read <= 0) break;
                totalRead += read;
            }
            return totalRead;
        }

        /// <summary>
        /// Moving to next at end of track needs gapless or crossfade enabled; otherwise playback
        /// ends and next stays queued.
        /// </summary>
        private AudioTrackTransitionEventArgs SwitchOrEnd()
        {
            if ((gaplessEnabled || crossfadeEnabled) && next != null) return SwitchToNext();
            ended = true;
            return null;
        }

        /// <summary>
        /// The caller holds sync. The event args carry the new track's id, queue index, position
        /// and duration plus the previous track's duration. The old source is disposed on a
        /// thread-pool thread, away from the reading thread, and any exception from it is
        /// swallowed.
        /// </summary>
        private AudioTrackTransitionEventArgs SwitchToNext()
        {
            if (next == null)
            {
                ended = true;
                return null;
            }
            TrackAudioSource previous = current;
            current = next;
            next = null;
            crossfadeStarted = false;
            crossfadeProgress = 0;
            var args = new AudioTrackTransitionEventArgs(current.TrackId, current.QueueIndex, previous == null ? 0 : previous.DurationSeconds, current.PositionSeconds, current.DurationSeconds);
            if (previous != null) System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { previous.Dispose(); } catch { } });
            return args;
        }

        /// <summary>
        /// Returns 0, which disables crossfading for the pair, when either duration is unknown.
        /// Otherwise it takes the smaller of the requested length and a third of each track. A 5 s
        /// request is 220,500 frames, but a 9 s next track (396,900 frames) limits it to 132,300
        /// frames, which is 3 s.
        /// </summary>
        private long GetFadeFrames(long currentDurationFrames, long nextDurationFrames)
        {
            if (!crossfadeEnabled || currentDurationFrames <= 0 || nextDurationFrames <= 0) return 0;
            long requested = (long)Math.Round(crossfadeSeconds * (double)AudioPlaybackEngine.OutputSampleRate);
            return Math.Max(0, Math.Min(requested, Math.Min(currentDurationFrames / 3, nextDurationFrames / 3)));
        }

        /// <summary>
        /// The buffers only grow, so short reads after a long one allocate nothing.
        /// </summary>
        private void EnsureScratch(int samples)
        {
            if (outgoing.Length < samples) outgoing = new float[samples];
            if (incoming.Length < samples) incoming = new float[samples];
        }

        private void RaiseTransition(AudioTrackTransitionEventArgs args)
        {
            var handler = TrackTransitioned;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Both sources are detached under the lock and disposed outside it; with current null and
        /// ended set, any later Read returns 0 at once.
        /// </summary>
        public void Dispose()
        {
            TrackAudioSource c, n;
            lock (sync)
            {
                c = current;
                n = next;
                current = null;
                next = null;
                ended = true;
            }
            if (c != null) c.Dispose();
            if (n != null && !object.ReferenceEquals(n, c)) n.Dispose();
        }
    }

    /// <summary>
    /// One opened file converted to OutputFormat, with a frame counter that drives position and
    /// crossfade timing. Read, Seek and Dispose all take sync, so a Dispose from another thread
    /// waits for a Read in progress.
    /// </summary>
    internal sealed class TrackAudioSource : IDisposable
    {
        private readonly object sync = new object();
        private NAudio.Wave.WaveStream reader;
        private ISampleProvider provider;
        /// <summary>
        /// Counts normalized stereo output frames, not decoder frames; Seek sets it from the target
        /// time.
        /// </summary>
        private long framesRead;
        private bool disposed;
        public readonly string Path;
        public readonly string TrackId;
        public readonly int QueueIndex;
        public double DurationSeconds { get; private set; }
        /// <summary>
        /// For example, 3.5 s gives 3.5 × 44,100 = 154,350 frames; an unknown duration gives 0.
        /// </summary>
        public long DurationFrames { get { return DurationSeconds <= 0 ? 0 : (long)Math.Round(DurationSeconds * SeamlessSampleProvider.OutputFormat.SampleRate); } }
        public long FramesRead { get { lock (sync) return framesRead; } }
        public double PositionSeconds
        {
            get
            {
                lock (sync)
                {
                    double seconds = (double)framesRead / SeamlessSampleProvider.OutputFormat.SampleRate;
                    // Clamped so that position stays at the duration if decoding runs past it.
                    return DurationSeconds > 0 ? Math.Max(0, Math.Min(DurationSeconds, seconds)) : Math.Max(0, seconds);
                }
            }
        }

        /// <summary>
        /// For FLAC, the STREAMINFO duration replaces the reader's estimate whenever it parses to a
        /// positive value.
        /// </summary>
        private TrackAudioSource(string path, string trackId, int queueIndex)
        {
            Path = path; TrackId = trackId ?? ""; QueueIndex = queueIndex;
            reader = OpenReader(path);
            DurationSeconds = ReadDuration(reader);
            if (string.Equals(System.IO.Path.GetExtension(path), ".flac", StringComparison.OrdinalIgnoreCase))
            {
                double flacDuration = ReadFlacStreamInfoDuration(path);
                if (flacDuration > 0) DurationSeconds = flacDuration;
            }
            provider = Normalize(reader);
        }

        public static TrackAudioSource Open(string path, string trackId, int queueIndex)
        {
            // A blank or missing path fails here, before any decoder is created.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Audio file not found.", path);
            return new TrackAudioSource(path, trackId, queueIndex);
        }

        private static NAudio.Wave.WaveStream OpenReader(string path)
        {
            string extension = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (extension == ".flac")
            {
                // FLAC has no fallback decoder; the failure is rethrown with the base exception's
                // message appended.
                try { return new NAudio.Wave.MediaFoundationReader(path); }
                catch (Exception exception) { throw new InvalidDataException("Windows could not decode this FLAC file. Confirm that Windows media features are installed; Windows N editions require the Media Feature Pack. " + exception.GetBaseException().Message, exception); }
            }
            // For other extensions, any failure of the first decoder gets one retry with
            // MediaFoundationReader. If that also fails, the exception thrown carries the second
            // message and keeps the first failure as its inner exception.
            try
            {
                if (extension == ".ogg") return new NAudio.Vorbis.VorbisWaveReader(path);
                if (extension == ".opus") return new OpusWaveStream(path);
                return new NAudio.Wave.MediaFoundationReader(path);
            }
            catch (Exception first)
            {
                try { return new NAudio.Wave.MediaFoundationReader(path); }
                catch (Exception second) { throw new InvalidDataException("Localfy could not decode this audio file. " + second.GetBaseException().Message, first); }
            }
        }

        /// <summary>
        /// Uses TotalTime when it is finite and positive, or else Length / AverageBytesPerSecond
        /// (1,764,000 bytes at 176,400 B/s gives 10 s). Any exception gives 0.
        /// </summary>
        private static double ReadDuration(NAudio.Wave.WaveStream stream)
        {
            try
            {
                double d = stream.TotalTime.TotalSeconds;
                if (!Double.IsNaN(d) && !Double.IsInfinity(d) && d > 0) return d;
            }
            catch { }
            try { return stream.WaveFormat.AverageBytesPerSecond > 0 ? (double)stream.Length / stream.WaveFormat.AverageBytesPerSecond : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Expects the fLaC marker followed at once by a STREAMINFO block (type 0, length 34); any
        /// other layout, or any I/O error, returns 0 so the reader's duration stays.
        /// </summary>
        private static double ReadFlacStreamInfoDuration(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] signature = new byte[4];
                    if (!ReadExact(stream, signature, signature.Length) || signature[0] != (byte)'f' || signature[1] != (byte)'L' || signature[2] != (byte)'a' || signature[3] != (byte)'C') return 0;
                    byte[] blockHeader = new byte[4];
                    if (!ReadExact(stream, blockHeader, blockHeader.Length)) return 0;
                    // The low seven bits hold the block type; the top bit is the last-block flag.
                    int type = blockHeader[0] & 0x7F;
                    int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];
                    if (type != 0 || length != 34) return 0;
                    byte[] info = new byte[34];
                    if (!ReadExact(stream, info, info.Length)) return 0;
                    // The sample rate takes 20 bits across bytes 10–12, and the total sample count
                    // takes 36 bits from the low nibble of byte 13 through byte 17. For example,
                    // 13,230,000 samples at 44,100 Hz gives 300 s.
                    int sampleRate = (info[10] << 12) | (info[11] << 4) | ((info[12] & 0xF0) >> 4);
                    ulong totalSamples = ((ulong)(info[13] & 0x0F) << 32) | ((ulong)info[14] << 24) | ((ulong)info[15] << 16) | ((ulong)info[16] << 8) | info[17];
                    if (sampleRate <= 0 || totalSamples == 0) return 0;
                    double seconds = (double)totalSamples / sampleRate;
                    return Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds <= 0 ? 0 : seconds;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns false if the stream ends before count bytes arrive.
        /// </summary>
        private static bool ReadExact(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int next = stream.Read(buffer, read, count - read);
                if (next <= 0) return false;
                read += next;
            }
            return true;
        }

        /// <summary>
        /// Mono is duplicated to stereo and more than two channels are downmixed, both before
        /// resampling, so the resampler only ever handles two channels. The result always matches
        /// OutputFormat.
        /// </summary>
        private static ISampleProvider Normalize(NAudio.Wave.WaveStream stream)
        {
            ISampleProvider p = stream as ISampleProvider ?? stream.ToSampleProvider();
            int channels = p.WaveFormat.Channels;
            if (channels == 1) p = new MonoToStereoSampleProvider(p);
            else if (channels != 2) p = new DownmixStereoSampleProvider(p);
            if (p.WaveFormat.SampleRate != AudioPlaybackEngine.OutputSampleRate) p = new WdlResamplingSampleProvider(p, AudioPlaybackEngine.OutputSampleRate);
            return p;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (disposed || provider == null) return 0;
                int read = provider.Read(buffer, offset, count);
                // Output is always stereo, so every two samples make one frame.
                framesRead += read / 2;
                return read;
            }
        }

        /// <summary>
        /// Clamps the target to [0, duration − 0.02], so 250 s on a 200 s track becomes 199.98 s,
        /// and throws if the reader cannot seek. The byte position comes from AverageBytesPerSecond
        /// and is clamped to Length. The conversion chain is rebuilt from the repositioned reader,
        /// and framesRead is set from the target, not from where the decoder actually lands.
        /// </summary>
        public void Seek(double seconds)
        {
            lock (sync)
            {
                if (disposed || reader == null) return;
                double target = Math.Max(0, DurationSeconds > 0 ? Math.Min(DurationSeconds - 0.02, seconds) : seconds);
                if (!reader.CanSeek) throw new InvalidOperationException("This audio decoder does not support seeking.");
                reader.Position = Math.Max(0, Math.Min(reader.Length, (long)(target * reader.WaveFormat.AverageBytesPerSecond)));
                provider = Normalize(reader);
                framesRead = (long)Math.Round(target * AudioPlaybackEngine.OutputSampleRate);
            }
        }

        /// <summary>
        /// Runs only once; afterwards Read returns 0 and Seek does nothing. The reader is disposed
        /// outside the lock.
        /// </summary>
        public void Dispose()
        {
            NAudio.Wave.WaveStream r;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                r = reader;
                reader = null;
                provider = null;
            }
            if (r != null) r.Dispose();
        }
    }

    /// <summary>
    /// Ten filters per channel at fixed centre frequencies, applied in series to interleaved stereo
    /// samples in place; the code assumes two-channel input.
    /// </summary>
    internal sealed class EqualizerSampleProvider : ISampleProvider
    {
        private readonly object sync = new object();
        private static readonly double[] Frequencies = { 31.25, 62.5, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
        /// <summary>
        /// Indexed [band, channel], so each channel keeps its own filter history.
        /// </summary>
        private readonly BiquadFilter[,] filters = new BiquadFilter[10, 2];
        private readonly float[] gains = new float[10];
        private readonly ISampleProvider source;
        private bool enabled;

        public EqualizerSampleProvider(ISampleProvider source)
        {
            if (source == null) throw new ArgumentNullException("source");
            this.source = source;
            // Every filter starts at 0 dB with Q 1 at the source's sample rate.
            for (int band = 0; band < 10; band++)
                for (int ch = 0; ch < 2; ch++)
                    filters[band, ch] = new BiquadFilter(WaveFormat.SampleRate, Frequencies[band], 1.0, 0.0);
        }

        public WaveFormat WaveFormat { get { return source.WaveFormat; } }

        /// <summary>
        /// Missing and non-finite values become 0 and the rest are clamped to ±12 dB, so 15 becomes
        /// 12. When disabled, every filter is set to 0 dB.
        /// </summary>
        public void SetBands(float[] values, bool isEnabled)
        {
            lock (sync)
            {
                enabled = isEnabled;
                for (int band = 0; band < 10; band++)
                {
                    float value = values != null && values.Length > band ? values[band] : 0;
                    if (float.IsNaN(value) || float.IsInfinity(value)) value = 0;
                    value = Math.Max(-12, Math.Min(12, value));
                    gains[band] = value;
                    for (int ch = 0; ch < 2; ch++) filters[band, ch].SetGain(isEnabled ? value : 0);
                }
            }
        }

        /// <summary>
        /// The upstream read happens outside the lock; only filtering takes sync. Each sample
        /// passes through all ten bands in order, and an odd trailing sample is left untouched.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            if (read <= 0) return read;
            lock (sync)
            {
                // When disabled, the samples pass through unchanged and the filter histories are
                // not advanced.
                if (!enabled) return read;
                for (int i = 0; i + 1 < read; i += 2)
                {
                    buffer[offset + i] = filters[0, 0].Process(buffer[offset + i]);
                    buffer[offset + i + 1] = filters[0, 1].Process(buffer[offset + i + 1]);
                    for (int band = 1; band < 10; band++)
                    {
                        buffer[offset + i] = filters[band, 0].Process(buffer[offset + i]);
                        buffer[offset + i + 1] = filters[band, 1].Process(buffer[offset + i + 1]);
                    }
                }
            }
            return read;
        }
    }

    internal sealed class MasterVolumeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        /// <summary>
        /// Volatile, so a write from a control thread is seen by the reading thread without a lock.
        /// </summary>
        private volatile float volume;

        public MasterVolumeSampleProvider(ISampleProvider source, float value) { this.source = source; Volume = value; }
        public WaveFormat WaveFormat { get { return source.WaveFormat; } }
        /// <summary>
        /// Non-finite values become 0 (silence); the rest are clamped to 0..1.
        /// </summary>
        public float Volume { get { return volume; } set { volume = float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value)); } }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            // One snapshot per buffer keeps a single gain across the whole read.
            float gain = volume;
            for (int i = 0; i < read; i++)
            {
                float v = buffer[offset + i] * gain;
                // Hard clip: a sample of 1.3 at volume 1 is written as 1.0.
                if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                buffer[offset + i] = v;
            }
            return read;
        }
    }

    /// <summary>
    /// Folds any channel count into interleaved stereo at the source's sample rate.
    /// </summary>
    internal sealed class DownmixStereoSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly int inputChannels;
        private float[] scratch = new float[0];
        public DownmixStereoSampleProvider(ISampleProvider source) { this.source = source; inputChannels = source.WaveFormat.Channels; }
        /// <summary>
        /// Builds a new WaveFormat object on every access.
        /// </summary>
        public WaveFormat WaveFormat { get { return WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2); } }
        public int Read(float[] buffer, int offset, int count)
        {
            // A 6-channel source asked for 1024 samples reads 512 frames, which is 3072 input
            // samples.
            int frames = count / 2;
            int wanted = frames * inputChannels;
            if (scratch.Length < wanted) scratch = new float[wanted];
            int read = source.Read(scratch, 0, wanted);
            int inputFrames = read / inputChannels;
            for (int frame = 0; frame < inputFrames; frame++)
            {
                int source0 = frame * inputChannels;
                float left = scratch[source0];
                // With single-channel input, right repeats left.
                float right = inputChannels > 1 ? scratch[source0 + 1] : scratch[source0];
                const float surround = 0.70710677f;
                // The third channel is added to both sides, scaled by the surround constant; the
                // fifth goes to left and the sixth to right at half level. Sums can exceed 1.0,
                // and nothing here limits them.
                if (inputChannels > 2)
                {
                    float center = scratch[source0 + 2] * surround;
                    left += center; right += center;
                }
                if (inputChannels > 4) left += scratch[source0 + 4] * 0.5f;
                if (inputChannels > 5) right += scratch[source0 + 5] * 0.5f;
                buffer[offset + frame * 2] = left;
                buffer[offset + frame * 2 + 1] = right;
            }
            // A partial trailing input frame is dropped.
            return inputFrames * 2;
        }
    }

    /// <summary>
    /// A second-order IIR filter that boosts or cuts around one frequency.
    /// </summary>
    internal sealed class BiquadFilter
    {
        private readonly double sampleRate;
        private readonly double frequency;
        private readonly double q;
        private double b0, b1, b2, a1, a2;
        /// <summary>
        /// x1 and x2 hold the last two inputs and y1 and y2 the last two outputs; SetGain keeps
        /// them, so a gain change does not clear the history.
        /// </summary>
        private double x1, x2, y1, y2;
        public BiquadFilter(double sampleRate, double frequency, double q, double gainDb)
        {
            this.sampleRate = sampleRate; this.frequency = frequency; this.q = q; SetGain(gainDb);
        }
        public void SetGain(double gainDb)
        {
            // With a = 10^(gain/40), 0 dB gives a = 1, so the numerator and denominator
            // coefficients match and the input passes through unchanged; +12 dB gives a ≈ 1.995.
            double a = Math.Pow(10, gainDb / 40.0);
            // The frequency is capped at 0.45 × the sample rate, which is 19,845 Hz at 44.1 kHz,
            // so the 16 kHz band is unaffected.
            double w = 2 * Math.PI * Math.Min(frequency, sampleRate * 0.45) / sampleRate;
            double cw = Math.Cos(w), sw = Math.Sin(w), alpha = sw / (2 * q);
            double a0 = 1 + alpha / a;
            b0 = (1 + alpha * a) / a0; b1 = -2 * cw / a0; b2 = (1 - alpha * a) / a0;
            a1 = -2 * cw / a0; a2 = (1 - alpha / a) / a0;
        }
        public float Process(float input)
        {
            // Direct-form difference equation over the stored history; a non-finite result is
            // returned as 0.
            double output = b0 * input + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = input; y2 = y1; y1 = output;
            return double.IsNaN(output) || double.IsInfinity(output) ? 0f : (float)output;
        }
    }

    /// <summary>
    /// Decodes an Ogg Opus file to 16-bit stereo PCM at 48 kHz; Normalize later converts it to
    /// float and resamples it to 44.1 kHz.
    /// </summary>
    internal sealed class OpusWaveStream : NAudio.Wave.WaveStream
    {
        private readonly System.IO.FileStream stream;
        private readonly Concentus.IOpusDecoder decoder;
        private readonly Concentus.Oggfile.OpusOggReadStream opus;
        private readonly NAudio.Wave.WaveFormat waveFormat;
        private readonly long length;
        private short[] packet = new short[0];
        private int packetOffset;
        private long position;
        private bool disposed;
        public OpusWaveStream(string path)
        {
            stream = System.IO.File.OpenRead(path);
            decoder = Concentus.OpusCodecFactory.CreateDecoder(48000, 2, null);
            opus = new Concentus.Oggfile.OpusOggReadStream(decoder, stream);
            waveFormat = new NAudio.Wave.WaveFormat(48000, 16, 2);
            double seconds = 0;
            try { seconds = opus.TotalTime.TotalSeconds; } catch { }
            // Length in bytes is seconds × 192,000; if TotalTime fails, the length is 0.
            length = Math.Max(0L, (long)(seconds * waveFormat.AverageBytesPerSecond));
        }
        public override NAudio.Wave.WaveFormat WaveFormat { get { return waveFormat; } }
        public override bool CanSeek { get { return !disposed && opus.CanSeek; } }
        public override long Length { get { return length; } }
        public override long Position
        {
            get { return position; }
            // Clamps the value, seeks by time, drops any leftover decoded samples, and sets
            // position from where the decoder actually landed.
            set
            {
                if (!CanSeek) throw new InvalidOperationException("Opus stream is not seekable.");
                long target = Math.Max(0, Math.Min(length, value));
                opus.SeekTo(TimeSpan.FromSeconds((double)target / waveFormat.AverageBytesPerSecond));
                packet = new short[0]; packetOffset = 0;
                position = (long)(opus.CurrentTime.TotalSeconds * waveFormat.AverageBytesPerSecond);
            }
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (disposed) return 0;
            // BlockAlign is 4, so a request for 4098 bytes is trimmed to 4096.
            count -= count % waveFormat.BlockAlign;
            int totalRead = 0;
            while (totalRead < count)
            {
                if (packet == null || packetOffset >= packet.Length)
                {
                    packet = opus.DecodeNextPacket();
                    packetOffset = 0;
                    // A null or empty packet marks the end of the stream.
                    if (packet == null || packet.Length == 0) break;
                }
                // Counts in 16-bit samples, each taking two bytes, and keeps whole frames only.
                int samplesToCopy = Math.Min((count - totalRead) / 2, packet.Length - packetOffset);
                samplesToCopy -= samplesToCopy % waveFormat.Channels;
                if (samplesToCopy <= 0) break;
                Buffer.BlockCopy(packet, packetOffset * 2, buffer, offset + totalRead, samplesToCopy * 2);
                packetOffset += samplesToCopy; totalRead += samplesToCopy * 2; position += samplesToCopy * 2;
            }
            return totalRead;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposed) return;
            disposed = true;
            // Each release is guarded separately, so one failure does not skip the others.
            if (disposing) { try { opus.Close(); } catch { } try { decoder.Dispose(); } catch { } try { stream.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Exposes the engine through nested controls and settings objects with lower-case members. A
    /// path set through URL is returned only while the engine reports no current path.
    /// </summary>
    internal sealed class AudioPlaybackMediaFacade
    {
        private readonly AudioPlaybackEngine engine;
        private readonly AudioPlaybackControlsFacade controlSurface;
        private readonly AudioPlaybackSettingsFacade settingsSurface;
        private string requestedPath = "";
        public AudioPlaybackMediaFacade(AudioPlaybackEngine engine)
        {
            this.engine = engine;
            controlSurface = new AudioPlaybackControlsFacade(engine);
            settingsSurface = new AudioPlaybackSettingsFacade(engine);
        }

        public AudioPlaybackControlsFacade controls { get { return controlSurface; } }
        public AudioPlaybackSettingsFacade settings { get { return settingsSurface; } }
        /// <summary>
        /// Builds a new item on every access.
        /// </summary>
        public AudioPlaybackMediaItem currentMedia { get { return new AudioPlaybackMediaItem(string.IsNullOrWhiteSpace(engine.CurrentPath) ? requestedPath : engine.CurrentPath, engine.DurationSeconds); } }
        public string URL
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(engine.CurrentPath)) return engine.CurrentPath;
                return requestedPath;
            }
            set { requestedPath = value ?? ""; }
        }
        public int playState { get { return engine.PlayState; } }
        public void close() { engine.Dispose(); }
    }

    internal sealed class AudioPlaybackControlsFacade
    {
        private readonly AudioPlaybackEngine engine;
        public AudioPlaybackControlsFacade(AudioPlaybackEngine engine) { this.engine = engine; }
        public double currentPosition
        {
            get { return engine.PositionSeconds; }
            set { engine.Seek(value); }
        }
        public void play() { engine.Resume(); }
        public void pause() { engine.Pause(); }
        public void stop() { engine.Stop(); }
    }

    internal sealed class AudioPlaybackSettingsFacade
    {
        private readonly AudioPlaybackEngine engine;
        private bool automaticStart;
        public AudioPlaybackSettingsFacade(AudioPlaybackEngine engine) { this.engine = engine; }
        public int volume
        {
            get { return 72; }
            // Clamped to 0..100 and scaled, so 50 becomes 0.5 and 150 becomes 1.0.
            set { engine.SetVolume(Math.Max(0, Math.Min(100, value)) / 100f); }
        }
        public bool autoStart
        {
            get { return automaticStart; }
            // Only stored here; nothing shown reads it.
            set { automaticStart = value; }
        }
    }
}
