/*
 * Stand-in for NAudio.Wave.MediaFoundationReader from the NAudio.Wasapi package, used by builds off
 * Windows, where Media Foundation (mfplat) does not exist. It decodes what the served managed
 * decoders can: WAV and AIFF through NAudio.Core's readers, MP3 through NLayer. Anything else (FLAC,
 * AAC/M4A, WMA, ...) is refused with the error Media Foundation gives for a byte stream it has no
 * decoder for, as a Windows without its media features does. Only the members Localfy calls are
 * here: the path constructor and the WaveStream members.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        /// <summary>MF_E_UNSUPPORTED_BYTESTREAM_TYPE.</summary>
        private const int UnsupportedByteStreamType = unchecked((int)0xC00D36C4);

        private readonly WaveStream inner;
        private readonly WaveFormat format;

        public MediaFoundationReader(string file)
        {
            if (!File.Exists(file)) throw new FileNotFoundException("The system cannot find the file specified.", file);
            var head = new byte[12];
            int length;
            using (var probe = File.OpenRead(file)) length = probe.Read(head, 0, head.Length);
            if (length >= 12 && Tag(head, 0) == "RIFF" && Tag(head, 8) == "WAVE") inner = new WaveFileReader(file);
            else if (length >= 12 && Tag(head, 0) == "FORM" && (Tag(head, 8) == "AIFF" || Tag(head, 8) == "AIFC")) inner = new AiffFileReader(file);
            else if (LooksLikeMpegAudio(head, length)) inner = new MpegAudioStream(file);
            else throw new COMException("The byte stream type of the given URL is unsupported. (0xC00D36C4)", UnsupportedByteStreamType);
            // Media Foundation hands out plain PCM or float, never the extensible header of the file.
            // Its sub-format tag sits 6 bytes into the extra data (1 = PCM, 3 = float).
            WaveFormat native = inner.WaveFormat;
            var extra = native as WaveFormatExtraData;
            if (native.Encoding != WaveFormatEncoding.Extensible || extra == null || extra.ExtraData.Length < 8) format = native;
            else if (extra.ExtraData[6] == 3) format = WaveFormat.CreateIeeeFloatWaveFormat(native.SampleRate, native.Channels);
            else format = new WaveFormat(native.SampleRate, native.BitsPerSample, native.Channels);
        }

        public override WaveFormat WaveFormat { get { return format; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return inner.Position; } set { inner.Position = value; } }
        public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }

        private static string Tag(byte[] bytes, int offset)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
        }

        /// <summary>An ID3v2 tag, or an MPEG audio frame sync (11 set bits) with a valid layer.</summary>
        private static bool LooksLikeMpegAudio(byte[] head, int length)
        {
            if (length >= 3 && head[0] == 'I' && head[1] == 'D' && head[2] == '3') return true;
            return length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0 && (head[1] & 0x06) != 0;
        }

        /// <summary>
        /// MP3 (MPEG-1/2 layer I-III) decoded by NLayer into IEEE float samples; Position and Length
        /// count bytes of that output.
        /// </summary>
        private sealed class MpegAudioStream : WaveStream
        {
            private readonly NLayer.MpegFile file;
            private readonly WaveFormat format;
            private float[] scratch = new float[0];

            public MpegAudioStream(string path)
            {
                file = new NLayer.MpegFile(path);
                format = WaveFormat.CreateIeeeFloatWaveFormat(file.SampleRate, file.Channels);
            }

            public override WaveFormat WaveFormat { get { return format; } }
            public override long Length { get { return file.Length; } }
            public override bool CanSeek { get { return file.CanSeek; } }
            public override long Position
            {
                get { return file.Position; }
                set { file.Position = Math.Max(0, Math.Min(file.Length, value - value % format.BlockAlign)); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int samples = count / format.BlockAlign * format.Channels;
                if (scratch.Length < samples) scratch = new float[samples];
                int read = file.ReadSamples(scratch, 0, samples);
                if (read <= 0) return 0;
                Buffer.BlockCopy(scratch, 0, buffer, offset, read * sizeof(float));
                return read * sizeof(float);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) file.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
