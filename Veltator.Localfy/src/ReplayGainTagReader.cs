/*
 * Reads ReplayGain track and album gain from an audio file's own tags for ReplayGainPolicy, once per
 * track: ID3v2 TXXX frames (MP3 and anything else that starts with an ID3v2 tag), Vorbis comments
 * in Ogg Vorbis, Ogg Opus and FLAC files. Opus files normally carry R128_TRACK_GAIN and
 * R128_ALBUM_GAIN instead, Q7.8 decibels relative to -23 LUFS, which are moved to ReplayGain's
 * -18 LUFS reference by adding 5 dB. Values go through ReplayGainPolicy.TryParseDecibels, so
 * "-6.50 dB" gives -6.5 and values outside -36..+24 dB are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Veltator.Localfy
{
    internal static class ReplayGainTagReader
    {
        /// <summary>
        /// Tags sit at the start of these formats, so no more than 4 MiB of a file is read.
        /// </summary>
        private const int MaximumHeaderBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Reads the gains of a track not scanned yet and marks it scanned. A gain found replaces
        /// the stored one; a gain not found leaves it as it was. Returns true when the track
        /// changed and the catalog should be saved; false for a scanned track or an unreadable
        /// file, which is tried again next time.
        /// </summary>
        public static bool ReadTags(string path, Track track)
        {
            if (track == null || track.ReplayGainTagsScanned || string.IsNullOrWhiteSpace(path)) return false;
            Dictionary<string, string> tags;
            try { tags = ReadTagFields(path); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }

            double gain;
            if (TryGetGain(tags, "REPLAYGAIN_TRACK_GAIN", "R128_TRACK_GAIN", out gain)) { track.HasTrackReplayGain = true; track.TrackReplayGainDb = gain; }
            if (TryGetGain(tags, "REPLAYGAIN_ALBUM_GAIN", "R128_ALBUM_GAIN", out gain)) { track.HasAlbumReplayGain = true; track.AlbumReplayGainDb = gain; }
            track.ReplayGainTagsScanned = true;
            return true;
        }

        private static bool TryGetGain(Dictionary<string, string> tags, string replayGainKey, string r128Key, out double gain)
        {
            string value;
            if (tags.TryGetValue(replayGainKey, out value) && ReplayGainPolicy.TryParseDecibels(value, out gain)) return true;
            int q78;
            if (tags.TryGetValue(r128Key, out value) && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out q78))
                return ReplayGainPolicy.TryParseDecibels((q78 / 256.0 + 5.0).ToString("0.00", CultureInfo.InvariantCulture), out gain);
            gain = 0;
            return false;
        }

        /// <summary>
        /// Text fields by upper-case name, from whichever tag the file starts with. A file of an
        /// unknown kind gives no fields.
        /// </summary>
        private static Dictionary<string, string> ReadTagFields(string path)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] head = ReadBytes(stream, 10);
                if (head.Length < 4) return fields;
                if (head.Length == 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
                {
                    int size = SyncSafe(head, 6);
                    byte[] tag = ReadBytes(stream, Math.Min(size, MaximumHeaderBytes));
                    ReadId3v2(head[3], head[5], tag, fields);
                    // FLAC files may also carry an ID3v2 tag in front of the stream.
                    stream.Position = 10 + size + ((head[5] & 0x10) != 0 ? 10 : 0);
                    head = ReadBytes(stream, 4);
                    if (head.Length < 4) return fields;
                    stream.Position -= 4;
                }
                else stream.Position = 0;

                string marker = Encoding.ASCII.GetString(head, 0, 4);
                if (marker == "fLaC") ReadFlacComments(stream, fields);
                else if (marker == "OggS") ReadOggComments(stream, fields);
            }
            return fields;
        }

        /// <summary>
        /// TXXX (TXX in version 2.2) frames: description and value, e.g. "replaygain_track_gain" =
        /// "-7.21 dB". Version 2.4 frame sizes are sync-safe; version 2.3 applies tag-wide
        /// unsynchronisation when flag 0x80 is set.
        /// </summary>
        private static void ReadId3v2(int version, int flags, byte[] tag, Dictionary<string, string> fields)
        {
            if (version < 2 || version > 4) return;
            if ((flags & 0x80) != 0 && version < 4) tag = RemoveUnsynchronisation(tag);
            int position = 0;
            if ((flags & 0x40) != 0 && version >= 3 && tag.Length >= 4)
                position = version == 4 ? SyncSafe(tag, 0) : 4 + BigEndian(tag, 0, 4);
            int idLength = version == 2 ? 3 : 4;
            int headerLength = version == 2 ? 6 : 10;
            while (position >= 0 && position + headerLength <= tag.Length)
            {
                if (tag[position] == 0) break;
                string id = Encoding.ASCII.GetString(tag, position, idLength);
                int size = version == 2 ? BigEndian(tag, position + 3, 3) : version == 4 ? SyncSafe(tag, position + 4) : BigEndian(tag, position + 4, 4);
                int body = position + headerLength;
                if (size <= 0 || body + size > tag.Length) break;
                if (id == "TXXX" || id == "TXX")
                {
                    string[] parts = DecodeId3Text(tag, body, size).Split(new[] { '\0' }, 2);
                    if (parts.Length == 2) fields[parts[0].Trim()] = parts[1].TrimEnd('\0').Trim();
                }
                position = body + size;
            }
        }

        private static string DecodeId3Text(byte[] data, int offset, int length)
        {
            if (length < 1) return "";
            Encoding encoding;
            switch (data[offset])
            {
                case 1: encoding = Encoding.Unicode; break;
                case 2: encoding = Encoding.BigEndianUnicode; break;
                case 3: encoding = Encoding.UTF8; break;
                default: encoding = Encoding.GetEncoding("ISO-8859-1"); break;
            }
            // Encoding.Unicode drops a little-endian byte order mark; each UTF-16 string carries
            // its own, so a big-endian one switches the decoder.
            int start = offset + 1, count = length - 1;
            if (data[offset] == 1 && count >= 2 && data[start] == 0xFE && data[start + 1] == 0xFF) encoding = Encoding.BigEndianUnicode;
            string text = encoding.GetString(data, start, count);
            return text.Replace("\uFEFF", "").Replace("\uFFFE", "");
        }

        private static byte[] RemoveUnsynchronisation(byte[] data)
        {
            var result = new List<byte>(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                result.Add(data[i]);
                if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0x00) i++;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Walks the metadata blocks after "fLaC" to the VORBIS_COMMENT block (type 4).
        /// </summary>
        private static void ReadFlacComments(Stream stream, Dictionary<string, string> fields)
        {
            stream.Position += 4;
            while (true)
            {
                byte[] header = ReadBytes(stream, 4);
                if (header.Length < 4) return;
                int type = header[0] & 0x7F;
                int length = BigEndian(header, 1, 3);
                if (type == 4)
                {
                    ParseVorbisComments(ReadBytes(stream, Math.Min(length, MaximumHeaderBytes)), 0, fields);
                    return;
                }
                if ((header[0] & 0x80) != 0) return;
                stream.Position += length;
            }
        }

        /// <summary>
        /// The comment header is the second packet of the first logical stream: "\x03vorbis" for
        /// Vorbis, "OpusTags" for Opus. Packets are joined from the lacing values of the pages.
        /// </summary>
        private static void ReadOggComments(Stream stream, Dictionary<string, string> fields)
        {
            var packet = new MemoryStream();
            int packetNumber = 0;
            int serial = 0;
            bool first = true;
            while (stream.Position < stream.Length && stream.Position < MaximumHeaderBytes)
            {
                byte[] header = ReadBytes(stream, 27);
                if (header.Length < 27 || header[0] != 'O' || header[1] != 'g' || header[2] != 'g' || header[3] != 'S') return;
                int pageSerial = BitConverter.ToInt32(header, 14);
                byte[] lacing = ReadBytes(stream, header[26]);
                int bodyLength = 0;
                foreach (byte value in lacing) bodyLength += value;
                byte[] body = ReadBytes(stream, bodyLength);
                if (first) { serial = pageSerial; first = false; }
                if (pageSerial != serial) continue;
                int offset = 0;
                foreach (byte value in lacing)
                {
                    if (packetNumber == 1) packet.Write(body, offset, Math.Min(value, body.Length - offset));
                    offset += value;
                    if (value == 255) continue;
                    if (packetNumber == 1)
                    {
                        byte[] comments = packet.ToArray();
                        if (comments.Length >= 7 && comments[0] == 3 && Encoding.ASCII.GetString(comments, 1, 6) == "vorbis") ParseVorbisComments(comments, 7, fields);
                        else if (comments.Length >= 8 && Encoding.ASCII.GetString(comments, 0, 8) == "OpusTags") ParseVorbisComments(comments, 8, fields);
                        return;
                    }
                    packetNumber++;
                }
            }
        }

        /// <summary>
        /// Little-endian lengths: vendor string, comment count, then "NAME=value" strings in UTF-8.
        /// </summary>
        private static void ParseVorbisComments(byte[] data, int offset, Dictionary<string, string> fields)
        {
            if (offset + 4 > data.Length) return;
            long vendorLength = BitConverter.ToUInt32(data, offset);
            long position = offset + 4 + vendorLength;
            if (position + 4 > data.Length) return;
            long count = BitConverter.ToUInt32(data, (int)position);
            position += 4;
            for (long i = 0; i < count && position + 4 <= data.Length; i++)
            {
                long length = BitConverter.ToUInt32(data, (int)position);
                position += 4;
                if (position + length > data.Length) return;
                string comment = Encoding.UTF8.GetString(data, (int)position, (int)length);
                position += length;
                int equals = comment.IndexOf('=');
                if (equals > 0) fields[comment.Substring(0, equals).Trim()] = comment.Substring(equals + 1).Trim();
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[Math.Max(0, count)];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0) break;
                total += read;
            }
            if (total == buffer.Length) return buffer;
            var shorter = new byte[total];
            Array.Copy(buffer, shorter, total);
            return shorter;
        }

        private static int SyncSafe(byte[] data, int offset)
        {
            return ((data[offset] & 0x7F) << 21) | ((data[offset + 1] & 0x7F) << 14) | ((data[offset + 2] & 0x7F) << 7) | (data[offset + 3] & 0x7F);
        }

        private static int BigEndian(byte[] data, int offset, int length)
        {
            int value = 0;
            for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
