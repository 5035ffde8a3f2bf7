/*
 * Plays local tracks by building a sample chain of SeamlessSampleProvider, then
 * EqualizerSampleProvider, then MasterVolumeSampleProvider, and handing it to a WASAPI output
 * session opened through AudioOutputDeviceCatalog. Two locks split the work: outputLifecycle
 * serializes calls that create, replace or tear down the output, and sync guards the fields.
 * Readers and quick setters take a snapshot under sync and then call the component outside the
 * lock. A generation counter lets a background PrepareNext drop its preloaded track once Stop,
 * ClearNext or a newer PrepareNext supersedes it. Pipeline track changes are re-raised on the
 * thread pool, and errors from the current output are kept in OutputError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Veltator.Localfy
{
    /// <summary>
    /// Locks are always taken as outputLifecycle then sync, never the reverse. StartCore calls Stop
    /// while already holding outputLifecycle, which works because Monitor locks are reentrant.
    /// </summary>
    internal sealed class AudioPlaybackEngine : IDisposable
    {
        public const int OutputSampleRate = 44100;

        /// <summary>
        /// Raised on a thread-pool thread, not on the caller's thread; exceptions thrown by
        /// subscribers are swallowed.
        /// </summary>
        public event EventHandler<AudioTrackTransitionEventArgs> TrackTransitioned;
        private readonly object sync = new object();
        private readonly object outputLifecycle = new object();
        private WasapiOut output;
        private AudioOutputSession outputSession;
        private SeamlessSampleProvider transitions;
        private EqualizerSampleProvider equalizer;
        private MasterVolumeSampleProvider masterVolume;
        /// <summary>
        /// Bumped by PrepareNext, ClearNext and StopCore; a background preload compares its
        /// captured value with the current one to see whether it has been superseded.
        /// </summary>
        private int prepareGeneration;
        private bool disposed;
        /// <summary>
        /// Set by Stop and by a failed Start, and cleared by Start, Resume and a device switch; it
        /// makes PlayState report stopped and blocks PrepareNext from attaching a track.
        /// </summary>
        private bool explicitlyStopped;
        /// <summary>
        /// Kept apart from the device's PlaybackState because a replacement output created during a
        /// paused device switch is never started, so its own state reads Stopped rather than
        /// Paused.
        /// </summary>
        private bool paused;
        private string preferredOutputDeviceId = "";
        /// <summary>
        /// Device actually in use; left empty when Start fell back to the default, so a later
        /// request for the saved id is not treated as a no-op.
        /// </summary>
        private string activeOutputDeviceId = "";
        private string outputDeviceNotice = "";
        private Exception outputError;

        /// <summary>
        /// When nothing is loaded these return 0, an empty path or -1.
        /// </summary>
        public double PositionSeconds { get { lock (sync) return transitions == null ? 0.0 : transitions.PositionSeconds; } }
        public double DurationSeconds { get { lock (sync) return transitions == null ? 0.0 : transitions.DurationSeconds; } }
        public string CurrentPath { get { lock (sync) return transitions == null ? "" : transitions.CurrentPath; } }
        public int CurrentQueueIndex { get { lock (sync) return transitions == null ? -1 : transitions.CurrentQueueIndex; } }
        public bool IsPaused { get { lock (sync) return output != null && (paused || output.PlaybackState == PlaybackState.Paused); } }
        public bool IsPlaying { get { lock (sync) return output != null && output.PlaybackState == PlaybackState.Playing; } }
        public bool HasEnded { get { lock (sync) return transitions != null && transitions.Ended; } }
        public Exception OutputError { get { lock (sync) return outputError; } }
        public string PreferredOutputDeviceId { get { lock (sync) return preferredOutputDeviceId; } }
        public string OutputDeviceNotice { get { lock (sync) return outputDeviceNotice; } }

        /// <summary>
        /// Numeric state codes: 1 stopped, 2 paused, 3 playing, 8 ended.
        /// </summary>
        public int PlayState
        {
            get
            {
                lock (sync)
                {
                    if (explicitlyStopped || output == null) return 1; // Stopped
                    if (paused || output.PlaybackState == PlaybackState.Paused) return 2; // Paused
                    if (output.PlaybackState == PlaybackState.Playing) return 3; // Playing
                    // Reached when an output exists but is neither paused nor playing, meaning it
                    // stopped on its own; for example, after the last queued track runs out this
                    // returns 8, and after a device error mid-track it returns 1.
                    return (transitions != null && transitions.Ended) ? 8 : 1;
                }
            }
        }

        public void Start(string path, string trackId, int queueIndex, bool gaplessEnabled, bool crossfadeEnabled, int crossfadeSeconds, bool equalizerEnabled, float[] bands, float volume)
        {
            lock (outputLifecycle)
            {
                StartCore(path, trackId, queueIndex, gaplessEnabled, crossfadeEnabled, crossfadeSeconds, equalizerEnabled, bands, volume);
            }
        }

        private void StartCore(string path, string trackId, int queueIndex, bool gaplessEnabled, bool crossfadeEnabled, int crossfadeSeconds, bool equalizerEnabled, float[] bands, float volume)
        {
            // Stop tears down any previous output and pipeline and bumps the generation, so
            // preloads pending for the old track are dropped.
            ThrowIfDisposed();
            Stop();
            var source = TrackAudioSource.Open(path, trackId, queueIndex);
            var pipeline = new SeamlessSampleProvider(source, gaplessEnabled, crossfadeEnabled, crossfadeSeconds);
            var eq = new EqualizerSampleProvider(pipeline);
            eq.SetBands(bands, equalizerEnabled);
            var mixer = new MasterVolumeSampleProvider(eq, volume);
            AudioOutputSession session = null;
            WasapiOut wasapi = null;

            try
            {
                string preferredDeviceId;
                // The id is read under sync, but the device is opened outside the lock because
                // opening can be slow or throw.
                lock (sync) preferredDeviceId = preferredOutputDeviceId;
                var selectionNotice = "";
                try
                {
                    session = OpenOutputSession(preferredDeviceId, mixer);
                }
                catch (Exception)
                {
                    // With no saved device there is nothing to fall back from, so the original
                    // error propagates. Otherwise the default device is tried, and if that also
                    // fails the outer catch cleans up.
                    if (string.IsNullOrWhiteSpace(preferredDeviceId)) throw;
                    session = OpenOutputSession("", mixer);
                    selectionNotice = "Saved audio device unavailable; using Windows default for this session. Reconnect it or choose another device in Settings.";
                }
                wasapi = session.Output;
                lock (sync)
                {
                    this.transitions = pipeline;
                    this.equalizer = eq;
                    this.masterVolume = mixer;
                    this.output = wasapi;
                    this.outputSession = session;
                    // After a fallback the active id is empty, so asking for the saved device
                    // later will retry it instead of matching and returning early.
                    activeOutputDeviceId = string.IsNullOrWhiteSpace(selectionNotice) ? preferredDeviceId : "";
                    outputDeviceNotice = selectionNotice;
                    outputError = null;
                    this.explicitlyStopped = false;
                    this.paused = false;
                }
                // Subscribed before Play so the first transition of this pipeline is forwarded.
                pipeline.TrackTransitioned += OnTrackTransitioned;
                wasapi.Play();
            }
            catch
            {
                lock (sync)
                {
                    // Resets only if the fields still refer to this attempt. When opening failed,
                    // session is null and the fields Stop already cleared are null too, so the
                    // same reset runs and marks the engine stopped.
                    if (ReferenceEquals(outputSession, session))
                    {
                        output = null;
                        outputSession = null;
                        transitions = null;
                        equalizer = null;
                        masterVolume = null;
                        activeOutputDeviceId = "";
                        paused = false;
                        explicitlyStopped = true;
                    }
                }
                if (wasapi != null)
                {
                    // OpenOutputSession hooked PlaybackStopped; it is unhooked before the session
                    // is disposed.
                    try { wasapi.PlaybackStopped -= OnPlaybackStopped; } catch { }
                }
                pipeline.TrackTransitioned -= OnTrackTransitioned;
                if (session != null) session.Dispose();
                pipeline.Dispose();
                // The pipeline, which owns the opened source, is disposed and the original
                // exception is rethrown.
                throw;
            }
        }

        public void SetPreferredOutputDeviceId(string deviceId)
        {
            // Null becomes empty, which selects the default device, and ids are capped at 2048
            // characters.
            var requested = (deviceId ?? "").Trim();
            if (requested.Length > 2048) requested = requested.Substring(0, 2048);
            lock (outputLifecycle)
            {
                ThrowIfDisposed();
                WasapiOut oldOutput;
                AudioOutputSession oldSession;
                SeamlessSampleProvider currentTransitions;
                MasterVolumeSampleProvider currentVolume;
                bool shouldResume;
                bool shouldKeepPaused;
                string oldDeviceId;
                string oldActiveDeviceId;

                lock (sync)
                {
                    oldDeviceId = preferredOutputDeviceId;
                    oldActiveDeviceId = activeOutputDeviceId;
                    oldOutput = output;
                    oldSession = outputSession;
                    currentTransitions = transitions;
                    currentVolume = masterVolume;
                    // Resume after switching if the device is playing, or if it stopped by itself
                    // while the track was neither ended, paused nor stopped by the user, such as
                    // after a device error.
                    shouldResume = oldOutput != null &&
                        (oldOutput.PlaybackState == PlaybackState.Playing ||
                         (!explicitlyStopped && !paused && currentTransitions != null &&
                          !currentTransitions.Ended && oldOutput.PlaybackState == PlaybackState.Stopped));
                    shouldKeepPaused = oldOutput != null && (paused || oldOutput.PlaybackState == PlaybackState.Paused);
                    // With nothing playing, the id is only stored and takes effect on the next
                    // Start.
                    if (oldOutput == null || currentTransitions == null || currentVolume == null)
                    {
                        preferredOutputDeviceId = requested;
                        outputDeviceNotice = "";
                        return;
                    }
                    // Case-insensitive no-op check; both ids must match, so a session that fell
                    // back to the default still retries the saved device.
                    if (string.Equals(requested, activeOutputDeviceId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(requested, preferredOutputDeviceId, StringComparison.OrdinalIgnoreCase)) return;
                }

                // The new output reads from the same volume provider, so position, queue,
                // equalizer and volume carry over. If opening throws, nothing has changed yet and
                // the exception simply propagates.
                var replacementSession = OpenOutputSession(requested, currentVolume);
                WasapiOut replacementOutput = null;
                var replacementActive = false;
                var committed = false;
                try
                {
                    replacementOutput = replacementSession.Output;
                    if (oldOutput != null)
                    {
                        // The old output is stopped before the new one can play, so two devices
                        // never pull from the shared provider at once.
                        oldOutput.Stop();
                        replacementActive = true;
                    }
                    lock (sync)
                    {
                        // Aborts if the output or pipeline no longer matches the snapshot taken
                        // above.
                        if (!ReferenceEquals(output, oldOutput) || !ReferenceEquals(transitions, currentTransitions))
                            throw new InvalidOperationException("Playback changed while the audio output was being updated. Try again.");
                        output = replacementOutput;
                        outputSession = replacementSession;
                        preferredOutputDeviceId = requested;
                        activeOutputDeviceId = requested;
                        outputDeviceNotice = "";
                        outputError = null;
                        explicitlyStopped = false;
                        // The pause carries over on the flag, so a later Resume plays the idle
                        // replacement output.
                        paused = shouldKeepPaused;
                        committed = true;
                    }
                    // A paused or stopped session leaves the replacement initialized but idle.
                    if (shouldResume) replacementOutput.Play();
                }
                catch
                {
                    // Play on the replacement failed after commit, so the old output, session and
                    // ids are restored.
                    if (committed)
                    {
                        lock (sync)
                        {
                            output = oldOutput;
                            outputSession = oldSession;
                            preferredOutputDeviceId = oldDeviceId;
                            activeOutputDeviceId = oldActiveDeviceId;
                            paused = shouldKeepPaused;
                        }
                    }
                    // Restarts the old output when it had been playing and is not playing now, for
                    // example because it was stopped at the top of this attempt.
                    if ((replacementActive || (oldOutput != null && shouldResume)) &&
                        shouldResume && oldOutput != null && oldOutput.PlaybackState != PlaybackState.Playing)
                    {
                        try { oldOutput.Play(); } catch { }
                    }
                    if (replacementOutput != null)
                    {
                        try { replacementOutput.PlaybackStopped -= OnPlaybackStopped; } catch { }
                    }
                    replacementSession.Dispose();
                    throw;
                }

                // After success the old output is unhooked so its final stop event is ignored, and
                // its session is released.
                if (oldOutput != null) oldOutput.PlaybackStopped -= OnPlaybackStopped;
                if (oldSession != null) oldSession.Dispose();
            }
        }

        public void PrepareNext(string path, string trackId, int queueIndex)
        {
            // Incremented before the early return, so even an empty path invalidates any earlier
            // preload still loading.
            var generation = Interlocked.Increment(ref prepareGeneration);
            SeamlessSampleProvider current;
            lock (sync) current = transitions;
            if (current == null || string.IsNullOrWhiteSpace(path)) return;

            Task.Factory.StartNew(delegate
            {
                TrackAudioSource next = null;
                // Opening runs on a thread-pool task; if it fails, no next track is set and
                // nothing is reported.
                try { next = TrackAudioSource.Open(path, trackId, queueIndex); }
                catch { return; }

                // CompareExchange with equal values is an atomic read. Example: call A captures 5
                // and call B captures 6; when A's load finishes it sees 6, not 5, and disposes its
                // track.
                if (generation != Interlocked.CompareExchange(ref prepareGeneration, 0, 0))
                {
                    next.Dispose();
                    return;
                }

                var accepted = false;
                lock (sync)
                {
                    // The track is attached only if the engine is not disposed or stopped, the
                    // pipeline is still the one captured and no newer PrepareNext or ClearNext came
                    // since the check above; otherwise it is disposed below.
                    if (!disposed && !explicitlyStopped && ReferenceEquals(current, transitions) && generation == Interlocked.CompareExchange(ref prepareGeneration, 0, 0))
                    {
                        current.SetNext(next);
                        accepted = true;
                    }
                }
                if (!accepted) next.Dispose();
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        public void ClearNext()
        {
            // The bump makes any in-flight preload discard itself, and the call below clears a
            // track that was already attached.
            Interlocked.Increment(ref prepareGeneration);
            SeamlessSampleProvider currentTransitions;
            lock (sync) currentTransitions = transitions;
            if (currentTransitions != null) currentTransitions.ClearNext();
        }

        /// <summary>
        /// This and the setters below snapshot the component under sync and call it outside the
        /// lock; with nothing loaded they do nothing.
        /// </summary>
        public void SetTransitionSettings(bool gaplessEnabled, bool crossfadeEnabled, int seconds)
        {
            SeamlessSampleProvider currentTransitions;
            lock (sync) currentTransitions = transitions;
            if (currentTransitions != null) currentTransitions.SetTransitionSettings(gaplessEnabled, crossfadeEnabled, seconds);
        }

        public void SetEqualizer(bool enabled, float[] bands)
        {
            EqualizerSampleProvider currentEqualizer;
            lock (sync) currentEqualizer = equalizer;
            if (currentEqualizer != null) currentEqualizer.SetBands(bands, enabled);
        }

        public void SetVolume(float volume)
        {
            MasterVolumeSampleProvider currentVolume;
            lock (sync) currentVolume = masterVolume;
            if (currentVolume != null) currentVolume.Volume = volume;
        }

        public void Seek(double seconds)
        {
            SeamlessSampleProvider currentTransitions;
            lock (sync) currentTransitions = transitions;
            if (currentTransitions != null) currentTransitions.Seek(seconds);
        }

        public void Pause()
        {
            lock (outputLifecycle)
            {
                WasapiOut currentOutput;
                lock (sync) currentOutput = output;
                // The device is paused only while playing. The flag is set only if the output was
                // not replaced meanwhile and has not stopped, so an ended track is not marked
                // paused.
                if (currentOutput != null && currentOutput.PlaybackState == PlaybackState.Playing)
                    currentOutput.Pause();
                lock (sync)
                {
                    if (ReferenceEquals(output, currentOutput) && currentOutput != null && currentOutput.PlaybackState != PlaybackState.Stopped)
                        paused = true;
                }
            }
        }

        public void Resume()
        {
            lock (outputLifecycle)
            {
                WasapiOut currentOutput;
                bool shouldResume;
                lock (sync)
                {
                    currentOutput = output;
                    // Resumes when either the flag or the device says paused. explicitlyStopped is
                    // cleared even when there is nothing to resume.
                    shouldResume = paused ||
                        (currentOutput != null && currentOutput.PlaybackState == PlaybackState.Paused);
                    explicitlyStopped = false;
                }
                if (currentOutput != null && shouldResume && currentOutput.PlaybackState != PlaybackState.Playing)
                    currentOutput.Play();
                lock (sync)
                {
                    // The flag is cleared whenever the same output is still current, whether or
                    // not Play was needed.
                    if (ReferenceEquals(output, currentOutput) && currentOutput != null)
                        paused = false;
                }
            }
        }

        public void Stop()
        {
            lock (outputLifecycle)
            {
                StopCore();
            }
        }

        private void StopCore()
        {
            WasapiOut currentOutput;
            AudioOutputSession currentOutputSession;
            SeamlessSampleProvider currentTransitions;
            lock (sync)
            {
                // Everything is detached under sync first, so readers see the stopped state at
                // once and a running preload fails its ReferenceEquals check. Stopping and
                // disposal happen outside the lock.
                Interlocked.Increment(ref prepareGeneration);
                explicitlyStopped = true;
                paused = false;
                currentOutput = output;
                currentOutputSession = outputSession;
                currentTransitions = transitions;
                output = null;
                outputSession = null;
                transitions = null;
                equalizer = null;
                masterVolume = null;
                outputError = null;
                activeOutputDeviceId = "";
            }

            if (currentOutput != null)
            {
                try { currentOutput.PlaybackStopped -= OnPlaybackStopped; } catch { }
                try { currentOutput.Stop(); } catch { }
                // Disposing the session releases the output; the output is disposed directly only
                // when no session was recorded.
                if (currentOutputSession != null) currentOutputSession.Dispose();
                else { try { currentOutput.Dispose(); } catch { } }
            }
            if (currentTransitions != null)
            {
                currentTransitions.TrackTransitioned -= OnTrackTransitioned;
                currentTransitions.Dispose();
            }
        }

        private void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            // Normal stops are ignored and only errors are recorded. An error counts only if its
            // sender is the current output, so errors from a replaced or torn-down output are
            // dropped.
            if (e == null || e.Exception == null) return;
            lock (sync)
            {
                if (ReferenceEquals(output, sender)) outputError = e.Exception;
            }
        }

        private void OnTrackTransitioned(object sender, AudioTrackTransitionEventArgs e)
        {
            // The delegate is copied once and invoked on the thread pool, so a slow or throwing
            // subscriber cannot hold up the pipeline thread that raised the event.
            var handler = TrackTransitioned;
            if (handler != null && e != null)
                ThreadPool.QueueUserWorkItem(_ => { try { handler(this, e); } catch { } });
        }

        /// <summary>
        /// An empty deviceId is used for the default device, as in the fallback in StartCore. The
        /// stop handler is hooked before Init, and the sample chain is wrapped as a wave provider
        /// for WASAPI.
        /// </summary>
        private AudioOutputSession OpenOutputSession(string deviceId, ISampleProvider source)
        {
            AudioOutputSession session = null;
            try
            {
                session = AudioOutputDeviceCatalog.Open(deviceId);
                session.Output.PlaybackStopped += OnPlaybackStopped;
                session.Output.Init(new SampleToWaveProvider(source));
                return session;
            }
            catch
            {
                // On failure the handler is unhooked and the partly opened session is disposed
                // before rethrowing, so callers never own a half-built session.
                if (session != null)
                {
                    try { session.Output.PlaybackStopped -= OnPlaybackStopped; } catch { }
                    session.Dispose();
                }
                throw;
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("AudioPlaybackEngine");
        }

        public void Dispose()
        {
            // Calling it again does nothing. The flag is set under outputLifecycle, so later Start
            // or device switches throw, and a pending preload sees it under sync and disposes its
            // track.
            lock (outputLifecycle)
            {
                if (disposed) return;
                disposed = true;
                StopCore();
            }
        }
    }
}
