/*
 * The pieces AudioPlaybackEngine and its facade hand around: the WASAPI output session opened on
 * one render device, the catalog that opens and lists those devices, the event data of a track
 * transition in the sample pipeline, and the media item the facade reports for the current track.
 * A device id is the endpoint id Windows gives it; an empty id means the Windows default device.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Veltator.Localfy
{
    /// <summary>
    /// One render device as the settings dialog lists it.
    /// </summary>
    internal sealed class AudioOutputDevice
    {
        public string Id = "";
        public string Name = "";
        public bool IsDefault;
    }

    internal static class AudioOutputDeviceCatalog
    {
        /// <summary>
        /// Shared-mode latency; the sample pipeline is pulled in blocks of about this length.
        /// </summary>
        private const int LatencyMilliseconds = 200;

        /// <summary>
        /// Opens a shared-mode WASAPI output on the device with this id, or on the default render
        /// device when the id is blank. A device that is known but not active (unplugged,
        /// disabled) fails like a missing one, so the engine can fall back to the default.
        /// </summary>
        public static AudioOutputSession Open(string deviceId)
        {
            var enumerator = new MMDeviceEnumerator();
            MMDevice device = null;
            try
            {
                device = string.IsNullOrWhiteSpace(deviceId)
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDevice(deviceId.Trim());
                if (device.State != DeviceState.Active) throw new InvalidOperationException("The audio device \"" + device.FriendlyName + "\" is not connected.");
                var output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyMilliseconds);
                return new AudioOutputSession(enumerator, device, output);
            }
            catch
            {
                if (device != null) device.Dispose();
                enumerator.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The active render devices, the default one marked. Throws when the device API itself
        /// is unavailable.
        /// </summary>
        public static List<AudioOutputDevice> List()
        {
            var result = new List<AudioOutputDevice>();
            using (var enumerator = new MMDeviceEnumerator())
            {
                string defaultId = "";
                try
                {
                    using (MMDevice defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) defaultId = defaultDevice.ID;
                }
                catch
                {
                    // No default device: the list is still shown, without a mark.
                }
                foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    using (device)
                    {
                        result.Add(new AudioOutputDevice { Id = device.ID, Name = device.FriendlyName, IsDefault = string.Equals(device.ID, defaultId, StringComparison.OrdinalIgnoreCase) });
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Owns the output with the device and enumerator it was opened from; disposing releases all
    /// three, the output first.
    /// </summary>
    internal sealed class AudioOutputSession : IDisposable
    {
        private readonly MMDeviceEnumerator enumerator;
        private readonly MMDevice device;
        private bool disposed;

        public AudioOutputSession(MMDeviceEnumerator enumerator, MMDevice device, WasapiOut output)
        {
            this.enumerator = enumerator;
            this.device = device;
            Output = output;
        }

        public WasapiOut Output { get; private set; }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { Output.Dispose(); } catch { }
            try { device.Dispose(); } catch { }
            try { enumerator.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Raised when the pipeline moves on to the queued next track: the new track's id, queue
    /// index, position and duration, and the duration of the track that ended.
    /// </summary>
    internal sealed class AudioTrackTransitionEventArgs : EventArgs
    {
        public AudioTrackTransitionEventArgs(string trackId, int queueIndex, double previousDurationSeconds, double positionSeconds, double durationSeconds)
        {
            TrackId = trackId ?? "";
            QueueIndex = queueIndex;
            PreviousDurationSeconds = previousDurationSeconds;
            PositionSeconds = positionSeconds;
            DurationSeconds = durationSeconds;
        }

        public string TrackId { get; private set; }
        public int QueueIndex { get; private set; }
        public double PreviousDurationSeconds { get; private set; }
        public double PositionSeconds { get; private set; }
        public double DurationSeconds { get; private set; }
    }

    /// <summary>
    /// The facade's current media. The main form reads sourceURL and duration by name through
    /// late binding, so these lower-case members must stay public.
    /// </summary>
    internal sealed class AudioPlaybackMediaItem
    {
        private readonly string source;
        private readonly double seconds;

        public AudioPlaybackMediaItem(string sourceUrl, double durationSeconds)
        {
            source = sourceUrl ?? "";
            seconds = durationSeconds;
        }

        public string sourceURL { get { return source; } }
        public double duration { get { return seconds; } }
    }
}
