/*
 * Stand-in for NAudio.Vorbis.VorbisWaveReader from the NAudio.Vorbis package, which the package
 * feed does not serve. Localfy only opens a file by path and then uses it as a WaveStream (length,
 * position, reading) or as an ISampleProvider. The decoding is NVorbis's; this class only exposes
 * its float samples in NAudio's shapes.
 */
using System;
using NAudio.Wave;

namespace NAudio.Vorbis
{
    /// <summary>
    /// Decodes an Ogg Vorbis file to IEEE float samples at the file's own rate and channel count.
    /// Position and Length count bytes of that float output.
    /// </summary>
    public class VorbisWaveReader : WaveStream, ISampleProvider
    {
        private readonly object sync = new object();
        private NVorbis.VorbisReader reader;
        private readonly WaveFormat waveFormat;
        private float[] scratch = new float[0];

        public VorbisWaveReader(string fileName)
        {
            reader = new NVorbis.VorbisReader(fileName);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat { get { return waveFormat; } }

        public override bool CanSeek { get { return reader != null; } }

        public override long Length { get { return reader == null ? 0 : reader.TotalSamples * waveFormat.BlockAlign; } }

        public override long Position
        {
            get { lock (sync) return reader == null ? 0 : reader.SamplePosition * waveFormat.BlockAlign; }
            set
            {
                lock (sync)
                {
                    if (reader == null) throw new ObjectDisposedException("VorbisWaveReader");
                    long sample = Math.Max(0, Math.Min(reader.TotalSamples, value / waveFormat.BlockAlign));
                    reader.SamplePosition = sample;
                }
            }
        }

        /// <summary>
        /// Whole float samples only: a request for 10 bytes reads 2 samples (8 bytes).
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int samples = count / sizeof(float);
            if (scratch.Length < samples) scratch = new float[samples];
            int read = Read(scratch, 0, samples);
            Buffer.BlockCopy(scratch, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        /// <summary>
        /// Reads whole frames; returns 0 at the end of the stream.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (reader == null) return 0;
                count -= count % waveFormat.Channels;
                if (count <= 0) return 0;
                return Math.Max(0, reader.ReadSamples(buffer, offset, count));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (sync)
                {
                    if (reader != null) reader.Dispose();
                    reader = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
