/*
 * Timed lyrics in the LRC format. ParseText turns the text of an .lrc file into lines ordered by
 * time: each line may carry several [mm:ss.xx] stamps and is repeated once per stamp, an
 * [offset:±ms] tag moves every stamp (a positive offset shows the lines earlier), and metadata tags
 * and lines without a valid stamp are skipped. FindActiveLine picks the line being sung at a
 * playback position. FindMatchingPath and GetStorageKey locate a track's lyrics: the associated
 * file, the managed copy under <data root>\Lyrics\<key>.lrc, or an .lrc beside the audio.
 * LyricsWorkshopEngine writes edited lyrics beside the track's audio file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Veltator.Localfy
{
    internal sealed class LyricLine
    {
        /// <summary>
        /// Seconds from the start of the track, after the file's offset; never negative.
        /// </summary>
        public double TimeSeconds;
        public string Text = "";
    }

    internal static class LyricsSupport
    {
        /// <summary>
        /// One time stamp at the start of a line: minutes, seconds, and an optional fraction after
        /// a dot or a colon, for example [01:02.50], [1:02] or [01:02:500].
        /// </summary>
        private static readonly Regex StampPattern = new Regex(@"^\[(\d{1,4}):(\d{1,2})(?:[.:](\d{1,3}))?\]", RegexOptions.CultureInvariant);
        private static readonly Regex OffsetPattern = new Regex(@"^\[offset:\s*([+-]?\d{1,7})\s*\]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the first existing file among: the track's LyricsPath (a relative one is tried
        /// under the music folder, then the data root), the managed copy
        /// Lyrics\&lt;storage key&gt;.lrc under the data root, and an .lrc of the same name beside
        /// Path, then beside SourcePath. Gives an empty string when there is none or no track.
        /// </summary>
        public static string FindMatchingPath(Track track, string dataRoot, string musicRoot)
        {
            if (track == null) return "";
            var candidates = new List<string>();
            string stored = track.LyricsPath ?? "";
            if (stored.Trim().Length > 0)
            {
                if (Path.IsPathRooted(stored)) candidates.Add(stored);
                else
                {
                    if (!string.IsNullOrWhiteSpace(musicRoot)) candidates.Add(Path.Combine(musicRoot, stored));
                    if (!string.IsNullOrWhiteSpace(dataRoot)) candidates.Add(Path.Combine(dataRoot, stored));
                }
            }
            if (!string.IsNullOrWhiteSpace(dataRoot)) candidates.Add(Path.Combine(dataRoot, "Lyrics", GetStorageKey(track) + ".lrc"));
            foreach (string audio in new[] { track.Path, track.SourcePath })
            {
                if (string.IsNullOrWhiteSpace(audio)) continue;
                try { candidates.Add(Path.ChangeExtension(audio, ".lrc")); } catch (ArgumentException) { }
            }
            foreach (string candidate in candidates)
            {
                try { if (File.Exists(candidate)) return Path.GetFullPath(candidate); }
                catch (Exception) { }
            }
            return "";
        }

        /// <summary>
        /// A file name without the original title or file name: the track's GUID in "N" form, or,
        /// for an id that is not a GUID, the first 32 hex digits of its SHA-256. The same track
        /// always gets the same key, so backups and restores find the file again.
        /// </summary>
        public static string GetStorageKey(Track track)
        {
            string id = track == null ? "" : track.Id ?? "";
            Guid parsed;
            if (Guid.TryParse(id, out parsed)) return parsed.ToString("N");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
                return BitConverter.ToString(digest, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Lines come back sorted by time; lines with equal times keep their file order. A line
        /// with several stamps, such as "[00:10.00][01:10.00]Chorus", gives one entry per stamp.
        /// </summary>
        public static IEnumerable<LyricLine> ParseText(string lrcText)
        {
            var lines = new List<LyricLine>();
            if (string.IsNullOrEmpty(lrcText)) return lines;
            double offsetSeconds = 0;
            string[] rows = lrcText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in rows)
            {
                Match offset = OffsetPattern.Match(raw.Trim());
                if (offset.Success) offsetSeconds = int.Parse(offset.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
            }
            foreach (string raw in rows)
            {
                string rest = raw.Trim();
                var times = new List<double>();
                Match stamp;
                while ((stamp = StampPattern.Match(rest)).Success)
                {
                    int seconds = int.Parse(stamp.Groups[2].Value, CultureInfo.InvariantCulture);
                    // 75 seconds is not a valid stamp, so the whole line is dropped.
                    if (seconds >= 60) { times.Clear(); break; }
                    double time = int.Parse(stamp.Groups[1].Value, CultureInfo.InvariantCulture) * 60.0 + seconds;
                    string fraction = stamp.Groups[3].Value;
                    // ".5" is half a second, ".50" too, and ".500" as well.
                    if (fraction.Length > 0) time += int.Parse(fraction, CultureInfo.InvariantCulture) / Math.Pow(10, fraction.Length);
                    times.Add(time);
                    rest = rest.Substring(stamp.Length);
                }
                if (times.Count == 0) continue;
                string text = rest.Trim();
                foreach (double time in times) lines.Add(new LyricLine { TimeSeconds = Math.Max(0, time - offsetSeconds), Text = text });
            }
            return lines.Select((line, index) => new { line, index }).OrderBy(item => item.line.TimeSeconds).ThenBy(item => item.index).Select(item => item.line).ToList();
        }

        /// <summary>
        /// The index of the last line whose time has been reached, or -1 before the first line and
        /// for an empty list. Expects the lines in time order, as ParseText returns them.
        /// </summary>
        public static int FindActiveLine(List<LyricLine> lines, double positionSeconds)
        {
            if (lines == null || lines.Count == 0 || double.IsNaN(positionSeconds)) return -1;
            int low = 0, high = lines.Count - 1, found = -1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                if (lines[middle].TimeSeconds <= positionSeconds) { found = middle; low = middle + 1; }
                else high = middle - 1;
            }
            return found;
        }
    }

    internal static class LyricsWorkshopEngine
    {
        /// <summary>
        /// Writes the lyrics as UTF-8 to the .lrc of the same name beside the track's audio file,
        /// through a temporary file that replaces the old one, and points LyricsPath at it. The
        /// audio file itself is never opened. Throws when the track has no audio path.
        /// </summary>
        public static void SaveBesideTrack(Track track, string lyricsText)
        {
            if (track == null || string.IsNullOrWhiteSpace(track.Path))
                throw new InvalidOperationException("This track has no audio file to save lyrics beside.");
            string target = Path.ChangeExtension(Path.GetFullPath(track.Path), ".lrc");
            string temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, lyricsText ?? "", new UTF8Encoding(false));
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
            track.LyricsPath = target;
        }
    }
}
