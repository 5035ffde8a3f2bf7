/*
 * Stand-in for the device part of the NAudio.Wasapi package (NAudio.CoreAudioApi), used by builds
 * off Windows, where the Windows audio endpoint API (MMDevice, ole32) does not exist. It lists one
 * render device, the default one, which WasapiOut in this assembly plays to (see WasapiOut.cs).
 * Only the members Localfy calls are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    [Flags]
    public enum DeviceState
    {
        Active = 0x00000001,
        Disabled = 0x00000002,
        NotPresent = 0x00000004,
        Unplugged = 0x00000008,
        All = 0x0000000F
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public enum AudioClientShareMode
    {
        Shared,
        Exclusive
    }

    /// <summary>
    /// An audio endpoint. The only one here stands for this machine's output and plays in real
    /// time through WasapiOut, optionally into the WAV file that LOCALFY_AUDIO_CAPTURE names.
    /// </summary>
    public class MMDevice : IDisposable
    {
        internal const string StandInId = "{0.0.0.00000000}.{localfy-stand-in-output}";

        internal MMDevice(string id, string friendlyName, DataFlow dataFlow, DeviceState state)
        {
            ID = id;
            FriendlyName = friendlyName;
            DataFlow = dataFlow;
            State = state;
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public DataFlow DataFlow { get; }
        public DeviceState State { get; }

        public override string ToString() { return FriendlyName; }

        public void Dispose() { }

        internal static MMDevice CreateStandIn()
        {
            string capture = Environment.GetEnvironmentVariable(NAudio.Wave.WasapiOut.CaptureVariable);
            string name = string.IsNullOrWhiteSpace(capture) ? "Speakers (stand-in, no sound device)" : "Speakers (stand-in, recording to " + System.IO.Path.GetFileName(capture) + ")";
            return new MMDevice(StandInId, name, DataFlow.Render, DeviceState.Active);
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> devices;
        internal MMDeviceCollection(List<MMDevice> devices) { this.devices = devices; }
        public IEnumerator<MMDevice> GetEnumerator() { return devices.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return devices.GetEnumerator(); }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>HRESULT of "Element not found", which Windows returns for an unknown endpoint id.</summary>
        private const int ElementNotFound = unchecked((int)0x80070490);

        /// <summary>
        /// Render devices in the requested states: the stand-in is active, so it is listed when
        /// Active is asked for; there are no capture devices.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var list = new List<MMDevice>();
            if (dataFlow != DataFlow.Capture && (dwStateMask & DeviceState.Active) != 0) list.Add(MMDevice.CreateStandIn());
            return new MMDeviceCollection(list);
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow == DataFlow.Capture) throw new COMException("No audio capture device is present.", ElementNotFound);
            return MMDevice.CreateStandIn();
        }

        public MMDevice GetDevice(string id)
        {
            if (string.Equals(id, MMDevice.StandInId, StringComparison.OrdinalIgnoreCase)) return MMDevice.CreateStandIn();
            throw new COMException("Element not found.", ElementNotFound);
        }

        public void Dispose() { }
    }
}
