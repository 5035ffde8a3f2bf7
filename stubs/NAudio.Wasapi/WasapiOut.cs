/*
 * Stand-in for NAudio.Wave.WasapiOut from the NAudio.Wasapi package, used by builds off Windows,
 * where WASAPI does not exist (and this machine has no sound device). Like the real output it pulls
 * the wave provider on its own thread at the rate a device would consume it, keeping one latency
 * period buffered ahead, and stops by itself when the provider returns no more data. What it plays
 * is written to the WAV file named by the LOCALFY_AUDIO_CAPTURE environment variable, one file for
 * the whole process, so several outputs in a row (new tracks, device switches) land in sequence.
 * Only the members Localfy calls are here.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiOut : IDisposable
    {
        /// <summary>Environment variable naming the WAV file that receives the played audio.</summary>
        public const string CaptureVariable = "LOCALFY_AUDIO_CAPTURE";

        private static readonly object captureSync = new object();
        private static WaveFileWriter captureWriter;
        private static string capturePath;

        private readonly object sync = new object();
        private readonly MMDevice device;
        private readonly int latencyMilliseconds;
        private readonly SynchronizationContext syncContext;
        private IWaveProvider provider;
        private WaveFormat outputFormat;
        private Thread playThread;
        private volatile PlaybackState playbackState = PlaybackState.Stopped;
        private bool disposed;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            if (device == null) throw new ArgumentNullException("device");
            this.device = device;
            latencyMilliseconds = Math.Max(10, latency);
            syncContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Raised when playback stops, after Stop or at the end of the provider's data, with the
        /// exception that stopped it if any; posted to the SynchronizationContext current at
        /// construction when there was one.
        /// </summary>
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState { get { return playbackState; } }

        public WaveFormat OutputWaveFormat { get { return outputFormat; } }

        public void Init(IWaveProvider waveProvider)
        {
            if (waveProvider == null) throw new ArgumentNullException("waveProvider");
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("WasapiOut");
                if (playbackState != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
                provider = waveProvider;
                outputFormat = waveProvider.WaveFormat;
            }
        }

        public void Play()
        {
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("WasapiOut");
                if (provider == null) throw new InvalidOperationException("Must call Init first");
                if (playbackState == PlaybackState.Playing) return;
                if (playbackState == PlaybackState.Paused)
                {
                    playbackState = PlaybackState.Playing;
                    Monitor.PulseAll(sync);
                    return;
                }
                // A previous thread that ended by itself is gone or about to be; wait for it.
                if (playThread != null && playThread != Thread.CurrentThread) playThread.Join();
                playbackState = PlaybackState.Playing;
                playThread = new Thread(PlayThread) { IsBackground = true, Name = "WasapiOut stand-in" };
                playThread.Start();
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (playbackState == PlaybackState.Playing) playbackState = PlaybackState.Paused;
            }
        }

        /// <summary>
        /// Stops and waits for the play thread, which raises PlaybackStopped as it ends.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (sync)
            {
                if (playbackState == PlaybackState.Stopped) return;
                playbackState = PlaybackState.Stopped;
                Monitor.PulseAll(sync);
                thread = playThread;
            }
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }

        public void Dispose()
        {
            Stop();
            lock (sync)
            {
                disposed = true;
                provider = null;
            }
        }

        /// <summary>
        /// Keeps the amount read equal to the playing time elapsed plus one latency period, as a
        /// device's buffer would; paused time does not count.
        /// </summary>
        private void PlayThread()
        {
            Exception error = null;
            try
            {
                IWaveProvider source;
                lock (sync) source = provider;
                WaveFormat format = source.WaveFormat;
                int blockAlign = Math.Max(1, format.BlockAlign);
                int chunkBytes = Math.Max(blockAlign, format.AverageBytesPerSecond * latencyMilliseconds / 1000 / blockAlign * blockAlign);
                var buffer = new byte[chunkBytes];
                var clock = new Stopwatch();
                long bytesRead = 0;
                int wait = Math.Max(5, latencyMilliseconds / 4);
                while (true)
                {
                    lock (sync)
                    {
                        while (playbackState == PlaybackState.Paused)
                        {
                            clock.Stop();
                            Monitor.Wait(sync);
                        }
                        if (playbackState == PlaybackState.Stopped) break;
                    }
                    clock.Start();
                    long due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) + chunkBytes;
                    bool finished = false;
                    while (bytesRead < due)
                    {
                        int wanted = (int)Math.Min(chunkBytes, due - bytesRead);
                        wanted -= wanted % blockAlign;
                        if (wanted <= 0) break;
                        int read = source.Read(buffer, 0, wanted);
                        if (read <= 0)
                        {
                            finished = true;
                            break;
                        }
                        Capture(format, buffer, read);
                        bytesRead += read;
                    }
                    if (finished)
                    {
                        // The buffered tail still plays out before the device reports stopped.
                        long tail = (long)((double)(bytesRead) / format.AverageBytesPerSecond * 1000 - clock.Elapsed.TotalMilliseconds);
                        if (tail > 0) Thread.Sleep((int)Math.Min(tail, latencyMilliseconds));
                        lock (sync)
                        {
                            if (playbackState != PlaybackState.Stopped) playbackState = PlaybackState.Stopped;
                        }
                        break;
                    }
                    Thread.Sleep(wait);
                }
            }
            catch (Exception exception)
            {
                error = exception;
                lock (sync) playbackState = PlaybackState.Stopped;
            }
            RaisePlaybackStopped(error);
        }

        private void RaisePlaybackStopped(Exception error)
        {
            var handler = PlaybackStopped;
            if (handler == null) return;
            var args = new StoppedEventArgs(error);
            if (syncContext == null) handler(this, args);
            else syncContext.Post(_ => handler(this, args), null);
        }

        /// <summary>
        /// Appends to the process-wide capture file; a new file is started when the variable names
        /// another path or the format changes. The header is updated after every block so the file
        /// is readable at any time.
        /// </summary>
        private static void Capture(WaveFormat format, byte[] data, int count)
        {
            string path = Environment.GetEnvironmentVariable(CaptureVariable);
            if (string.IsNullOrWhiteSpace(path)) return;
            lock (captureSync)
            {
                if (captureWriter != null && (!string.Equals(capturePath, path, StringComparison.Ordinal) || !captureWriter.WaveFormat.Equals(format)))
                {
                    captureWriter.Dispose();
                    captureWriter = null;
                }
                if (captureWriter == null)
                {
                    captureWriter = new WaveFileWriter(path, format);
                    capturePath = path;
                }
                captureWriter.Write(data, 0, count);
                captureWriter.Flush();
            }
        }
    }
}
