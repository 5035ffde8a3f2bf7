/*
 * Stand-in for Concentus.Oggfile.OpusOggReadStream from the Concentus.Oggfile package, which the
 * package feed does not serve. It reads the Ogg pages of an Ogg Opus file (RFC 3533, RFC 7845),
 * joins their segments into packets, checks the OpusHead header for the pre-skip and output gain,
 * and decodes the audio packets with the Concentus decoder it is given. Only the members Localfy
 * calls are here: TotalTime, CanSeek, SeekTo, CurrentTime, DecodeNextPacket and Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Concentus.Oggfile
{
    /// <summary>
    /// Positions are counted in 48 kHz granules, as Ogg Opus defines them: granule 0 is the first
    /// decoded sample, and the first pre-skip samples are dropped.
    /// </summary>
    public class OpusOggReadStream
    {
        private const int GranuleRate = 48000;
        /// <summary>120 ms at 48 kHz, the longest Opus packet.</summary>
        private const int MaxFrameSize = 5760;
        /// <summary>A seek starts decoding 80 ms early so the decoder has settled at the target.</summary>
        private const int SeekPreRoll = 3840;

        private sealed class OggPage
        {
            public long Offset;
            public byte Flags;
            public long Granule;
            public int Serial;
            public byte[] Segments;
            public byte[] Data;
        }

        private readonly IOpusDecoder decoder;
        private readonly Stream stream;
        private readonly short[] pcm;
        /// <summary>Headers of every page of the Opus stream, built once when the stream can seek.</summary>
        private readonly List<OggPage> pageIndex = new List<OggPage>();
        private readonly MemoryStream partialPacket = new MemoryStream();
        private int serial;
        private bool serialKnown;
        private int preSkip;
        private long audioStartOffset = -1;
        private long lastGranule;
        private OggPage page;
        private int segment;
        private int dataOffset;
        /// <summary>Set by a seek: a packet continued from before the first page read is dropped.</summary>
        private bool freshStart;
        private bool dropContinuation;
        /// <summary>Set by a seek into the middle: packets that end on the first page read are dropped.</summary>
        private bool discardFirstPage;
        private int pagesSinceStart;
        /// <summary>Granule of the first sample of the next packet decoded.</summary>
        private long granule;
        /// <summary>Samples before this granule are decoded but not returned (pre-skip, seek pre-roll).</summary>
        private long skipUntil;
        private bool closed;

        public OpusOggReadStream(IOpusDecoder decoder, Stream stream)
        {
            if (decoder == null) throw new ArgumentNullException("decoder");
            if (stream == null) throw new ArgumentNullException("stream");
            this.decoder = decoder;
            this.stream = stream;
            pcm = new short[MaxFrameSize * Math.Max(1, decoder.NumChannels)];
            if (stream.CanSeek) BuildPageIndex();
            ReadHeaders();
        }

        /// <summary>
        /// The last granule position of the stream less the pre-skip; zero when the stream cannot
        /// seek, since the end cannot be read in advance.
        /// </summary>
        public TimeSpan TotalTime
        {
            get { return TimeSpan.FromSeconds(Math.Max(0, lastGranule - preSkip) / (double)GranuleRate); }
        }

        public bool CanSeek { get { return !closed && stream.CanSeek && audioStartOffset >= 0; } }

        /// <summary>The time of the next sample DecodeNextPacket returns.</summary>
        public TimeSpan CurrentTime
        {
            get { return TimeSpan.FromSeconds(Math.Max(0, Math.Max(granule, skipUntil) - preSkip) / (double)GranuleRate); }
        }

        /// <summary>
        /// Moves to the page whose granule lies at least the pre-roll before the target, resets the
        /// decoder, and drops the decoded samples before the target on the following reads.
        /// </summary>
        public void SeekTo(TimeSpan playbackPosition)
        {
            if (!CanSeek) throw new InvalidOperationException("This Opus stream cannot seek.");
            long target = preSkip + (long)Math.Round(Math.Max(0, playbackPosition.TotalSeconds) * GranuleRate);
            target = Math.Min(target, Math.Max(preSkip, lastGranule));
            long preRollGranule = target - SeekPreRoll;
            OggPage start = null;
            foreach (OggPage candidate in pageIndex)
            {
                if (candidate.Offset < audioStartOffset || candidate.Granule < 0) continue;
                if (candidate.Granule > preRollGranule) break;
                start = candidate;
            }
            ResetReading();
            if (start == null)
            {
                stream.Position = audioStartOffset;
                granule = 0;
            }
            else
            {
                // Packets ending on the start page end at its granule; the one running on past it
                // starts there.
                stream.Position = start.Offset;
                granule = start.Granule;
                discardFirstPage = true;
            }
            decoder.ResetState();
            skipUntil = Math.Max(preSkip, target);
        }

        /// <summary>
        /// Decodes packets until one yields samples to return; returns interleaved 16-bit samples
        /// in the decoder's channel count, or null at the end of the stream.
        /// </summary>
        public short[] DecodeNextPacket()
        {
            while (!closed)
            {
                bool endOfStreamPage;
                long pageGranule;
                byte[] packet = ReadPacket(out pageGranule, out endOfStreamPage);
                if (packet == null) return null;
                int frames = decoder.Decode(packet, pcm, MaxFrameSize, false);
                if (frames <= 0) continue;
                long start = granule;
                long end = start + frames;
                granule = end;
                // The last page's granule marks where the audio really ends (end trimming).
                if (endOfStreamPage && pageGranule >= 0 && end > pageGranule) end = Math.Max(start, pageGranule);
                long first = Math.Max(start, skipUntil);
                if (end <= first) continue;
                int channels = decoder.NumChannels;
                var result = new short[(int)(end - first) * channels];
                Array.Copy(pcm, (int)(first - start) * channels, result, 0, result.Length);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Ends reading; the stream itself belongs to the caller.
        /// </summary>
        public void Close()
        {
            closed = true;
            page = null;
            partialPacket.SetLength(0);
            pageIndex.Clear();
        }

        private void BuildPageIndex()
        {
            long start = stream.Position;
            OggPage header;
            while ((header = ReadPage(false)) != null)
            {
                if (!serialKnown) { serial = header.Serial; serialKnown = true; }
                if (header.Serial != serial) continue;
                pageIndex.Add(header);
                if (header.Granule > lastGranule) lastGranule = header.Granule;
            }
            stream.Position = start;
        }

        /// <summary>
        /// Reads OpusHead (version, channels, pre-skip at bytes 10-11, output gain at 16-17) and
        /// OpusTags; audio starts on the page after the tags.
        /// </summary>
        private void ReadHeaders()
        {
            bool endPage;
            long pageGranule;
            byte[] head = ReadPacket(out pageGranule, out endPage);
            if (head == null || head.Length < 19 || Encoding.ASCII.GetString(head, 0, 8) != "OpusHead")
                throw new InvalidDataException("This is not an Ogg Opus file: the OpusHead header is missing.");
            preSkip = head[10] | (head[11] << 8);
            short outputGain = (short)(head[16] | (head[17] << 8));
            if (outputGain != 0) decoder.Gain = outputGain;
            byte[] tags = ReadPacket(out pageGranule, out endPage);
            if (tags == null || tags.Length < 8 || Encoding.ASCII.GetString(tags, 0, 8) != "OpusTags")
                throw new InvalidDataException("This Ogg Opus file has no OpusTags header.");
            if (stream.CanSeek && (page == null || segment >= page.Segments.Length)) audioStartOffset = stream.Position;
            granule = 0;
            skipUntil = preSkip;
        }

        private void ResetReading()
        {
            page = null;
            segment = 0;
            dataOffset = 0;
            partialPacket.SetLength(0);
            freshStart = true;
            dropContinuation = false;
            discardFirstPage = false;
            pagesSinceStart = 0;
        }

        /// <summary>
        /// Joins lacing segments into one packet: a segment shorter than 255 bytes ends it, and a
        /// packet may run on across pages. Pages of other logical streams are skipped.
        /// </summary>
        private byte[] ReadPacket(out long pageGranule, out bool endOfStreamPage)
        {
            pageGranule = -1;
            endOfStreamPage = false;
            while (true)
            {
                if (page == null || segment >= page.Segments.Length)
                {
                    if (!LoadNextPage()) return null;
                    continue;
                }
                int length = page.Segments[segment++];
                if (!dropContinuation) partialPacket.Write(page.Data, dataOffset, length);
                dataOffset += length;
                if (length == 255) continue;
                if (dropContinuation)
                {
                    dropContinuation = false;
                    continue;
                }
                byte[] packet = partialPacket.ToArray();
                partialPacket.SetLength(0);
                if (discardFirstPage && pagesSinceStart == 1) continue;
                pageGranule = page.Granule;
                endOfStreamPage = (page.Flags & 0x04) != 0;
                return packet;
            }
        }

        private bool LoadNextPage()
        {
            while (true)
            {
                OggPage next = ReadPage(true);
                if (next == null) return false;
                if (!serialKnown) { serial = next.Serial; serialKnown = true; }
                if (next.Serial != serial) continue;
                bool continued = (next.Flags & 0x01) != 0;
                if (freshStart)
                {
                    dropContinuation = continued;
                    freshStart = false;
                }
                else if (!continued && partialPacket.Length > 0)
                {
                    // A page was lost: the unfinished packet cannot be completed.
                    partialPacket.SetLength(0);
                }
                page = next;
                segment = 0;
                dataOffset = 0;
                pagesSinceStart++;
                return true;
            }
        }

        /// <summary>
        /// Reads one page header (27 bytes plus the segment table) at the stream's position and
        /// either its body or, for the index, skips over it. Returns null at the end of the stream.
        /// </summary>
        private OggPage ReadPage(bool withData)
        {
            long offset = stream.CanSeek ? stream.Position : -1;
            var header = new byte[27];
            int got = ReadFully(header, header.Length);
            if (got == 0) return null;
            if (got < header.Length) return null;
            if (header[0] != 'O' || header[1] != 'g' || header[2] != 'g' || header[3] != 'S')
                throw new InvalidDataException("Ogg page marker not found.");
            var result = new OggPage
            {
                Offset = offset,
                Flags = header[5],
                Granule = BitConverter.ToInt64(header, 6),
                Serial = BitConverter.ToInt32(header, 14),
                Segments = new byte[header[26]]
            };
            if (ReadFully(result.Segments, result.Segments.Length) < result.Segments.Length) return null;
            int dataLength = 0;
            foreach (byte s in result.Segments) dataLength += s;
            if (withData)
            {
                result.Data = new byte[dataLength];
                if (ReadFully(result.Data, dataLength) < dataLength) return null;
            }
            else
            {
                if (stream.Position + dataLength > stream.Length) return null;
                stream.Seek(dataLength, SeekOrigin.Current);
            }
            return result;
        }

        private int ReadFully(byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0) break;
                total += read;
            }
            return total;
        }
    }
}
