/*
 * Holds the per-track library record and a search query language over it, plus small result types
 * for duplicate grouping and recovery previews. Parse splits the text into whitespace tokens,
 * honouring quotes, and turns each artist:, album:, genre:, format:, year: or is:liked token into
 * a filter; every other token becomes a free-text term. MatchesTrack requires every filter and
 * every text term to match, and MatchesPlaylistName only answers for purely textual queries. All
 * text comparisons are case-insensitive substring tests.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    [Serializable]
    public class Track
    {
        /// <summary>
        /// The default Id is a new GUID in the "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N"), Hash = "";
        public string FileName = "", Title = "", Artist = "Unknown artist", Album = "Unknown album";
        public string AlbumArtist = "", AlbumType = "", AlbumFirstReleaseDate = "", MusicBrainzReleaseGroupId = "", Genre = "";
        /// <summary>
        /// A Year of 0 counts as unknown: year filters reject it and free text never matches
        /// against it.
        /// </summary>
        public int Year = 0, PlayCount = 0;
        public bool IsFavorite = false;
        public string ArtworkPath = "";
        public string Path = "";
        public string SourcePath = "";
        public string LyricsPath = "";
        public int DiscNumber = 0, TrackNumber = 0;
        public bool HasTrackReplayGain = false;
        public double TrackReplayGainDb = 0;
        public bool HasAlbumReplayGain = false;
        public double AlbumReplayGainDb = 0;
        public bool ReplayGainTagsScanned = false;
        public DateTime Added = DateTime.Now;
        public DateTime LastPlayed = DateTime.MinValue;
        /// <summary>
        /// The length last reported by playback, in seconds; 0 until the track has been played.
        /// </summary>
        public double DurationSeconds = 0;
    }

    internal sealed class TrackSearchQuery
    {
        /// <summary>
        /// Inclusive bounds; a single year is stored with Minimum equal to Maximum.
        /// </summary>
        private struct YearRange
        {
            public int Minimum;
            public int Maximum;
        }

        /// <summary>
        /// A format filter whose value isn't in this set is not a filter at all, and the whole
        /// token becomes a free-text term.
        /// </summary>
        private static readonly HashSet<string> SupportedFormats = new HashSet<string>(
            new[] { "mp3", "m4a", "aac", "wav", "flac", "ogg", "opus", "wma" },
            StringComparer.OrdinalIgnoreCase);

        private readonly List<string> textTerms = new List<string>();
        private readonly List<string> artistTerms = new List<string>();
        private readonly List<string> albumTerms = new List<string>();
        private readonly List<string> genreTerms = new List<string>();
        private readonly List<string> formats = new List<string>();
        private readonly List<YearRange> years = new List<YearRange>();
        private bool likedOnly;

        public bool IsEmpty
        {
            get
            {
                return textTerms.Count == 0 && artistTerms.Count == 0 && albumTerms.Count == 0
                    && genreTerms.Count == 0 && formats.Count == 0 && years.Count == 0 && !likedOnly;
            }
        }

        /// <summary>
        /// True for any field filter; free-text terms alone don't count, and this is what turns off
        /// playlist-name matching.
        /// </summary>
        public bool HasStructuredFilters
        {
            get
            {
                return artistTerms.Count > 0 || albumTerms.Count > 0 || genreTerms.Count > 0
                    || formats.Count > 0 || years.Count > 0 || likedOnly;
            }
        }

        public static TrackSearchQuery Parse(string query)
        {
            TrackSearchQuery parsed = new TrackSearchQuery();
            // A null query is parsed as empty and yields a query whose IsEmpty is true.
            foreach (string token in Tokenize(query ?? ""))
            {
                if (token.Length == 0) continue;
                if (!TryAddFilter(parsed, token)) parsed.textTerms.Add(token);
            }
            return parsed;
        }

        /// <summary>
        /// Every supplied term must match; filters are deliberately boolean ANDs so a bounded query
        /// can be used safely over an arbitrarily large library.
        /// </summary>
        public bool MatchesTrack(Track track)
        {
            if (track == null) return false;
            string title = track.Title ?? "";
            string artist = track.Artist ?? "";
            string albumArtist = track.AlbumArtist ?? "";
            string album = track.Album ?? "";
            string genre = track.Genre ?? "";

            foreach (string term in artistTerms)
                if (!Contains(artist, term) && !Contains(albumArtist, term)) return false;
            foreach (string term in albumTerms)
                if (!Contains(album, term)) return false;
            foreach (string term in genreTerms)
                if (!Contains(genre, term)) return false;
            foreach (YearRange range in years)
                if (track.Year < range.Minimum || track.Year > range.Maximum || track.Year == 0) return false;
            if (likedOnly && !track.IsFavorite) return false;
            if (formats.Count > 0)
            {
                // The format is the file extension without its dot, taken from Path or, failing
                // that, SourcePath.
                string format = GetFormat(track);
                foreach (string expected in formats)
                    if (!string.Equals(format, expected, StringComparison.OrdinalIgnoreCase)) return false;
            }

            foreach (string term in textTerms)
            {
                // A text term passes if it appears in the title, artist, album artist, album,
                // genre or, when known, the year written in invariant digits.
                if (!Contains(title, term) && !Contains(artist, term) && !Contains(albumArtist, term)
                    && !Contains(album, term) && !Contains(genre, term)
                    && !(track.Year > 0 && Contains(track.Year.ToString(CultureInfo.InvariantCulture), term)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps playlist search meaningful while reserving field syntax for track metadata.
        /// A structured query therefore declines playlist-name matching instead of treating `year:2024` as a name.
        /// </summary>
        public bool MatchesPlaylistName(string name)
        {
            // Any field filter, or a query with no text at all, makes this return false.
            if (HasStructuredFilters || textTerms.Count == 0) return false;
            foreach (string term in textTerms)
                if (!Contains(name ?? "", term)) return false;
            return true;
        }

        private static bool TryAddFilter(TrackSearchQuery parsed, string token)
        {
            int separator = token.IndexOf(':');
            // The colon must have text on both sides, so "artist:" or ":rock" stays a plain text
            // term.
            if (separator <= 0 || separator >= token.Length - 1) return false;
            // The field name is trimmed and lowercased, so "Artist:" works; unknown fields such as
            // "title:x" fall through to a plain text term.
            string field = token.Substring(0, separator).Trim().ToLowerInvariant();
            string value = token.Substring(separator + 1).Trim();
            if (value.Length == 0) return false;

            if (field == "artist") { parsed.artistTerms.Add(value); return true; }
            if (field == "album") { parsed.albumTerms.Add(value); return true; }
            if (field == "genre") { parsed.genreTerms.Add(value); return true; }
            if (field == "format")
            {
                // Leading dots are stripped and case is folded, so "format:.FLAC" becomes "flac".
                string format = value.TrimStart('.').ToLowerInvariant();
                if (!SupportedFormats.Contains(format)) return false;
                parsed.formats.Add(format);
                return true;
            }
            if (field == "year")
            {
                YearRange range;
                if (!TryParseYearRange(value, out range)) return false;
                parsed.years.Add(range);
                return true;
            }
            // "is" only accepts "liked", in any case; any other value leaves the token as text.
            if (field == "is" && string.Equals(value, "liked", StringComparison.OrdinalIgnoreCase))
            {
                parsed.likedOnly = true;
                return true;
            }
            return false;
        }

        private static bool TryParseYearRange(string value, out YearRange range)
        {
            range = new YearRange();
            int dash = value.IndexOf('-');
            int minimum, maximum;
            if (dash < 0)
            {
                // NumberStyles.None rejects signs, spaces and separators, so only plain digit
                // strings parse.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out minimum)) return false;
                maximum = minimum;
            }
            else
            {
                // A range needs digits on both sides of exactly one dash: "1990-1999" passes,
                // while "-1999", "1990-" and "1-2-3" do not.
                if (dash == 0 || dash == value.Length - 1 || value.IndexOf('-', dash + 1) >= 0) return false;
                if (!int.TryParse(value.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out minimum)
                    || !int.TryParse(value.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out maximum))
                    return false;
            }
            // Years must lie within 1 to 9999 with the lower bound first; "year:1999-1990" is
            // rejected and kept as text.
            if (minimum < 1 || maximum > 9999 || minimum > maximum) return false;
            range.Minimum = minimum;
            range.Maximum = maximum;
            return true;
        }

        private static List<string> Tokenize(string query)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int index = 0; index < query.Length; index++)
            {
                char character = query[index];
                // Quote marks toggle quoting and are dropped, so artist:"Miles Davis" becomes the
                // single token artist:Miles Davis; a quote left open runs to the end of the input.
                if (character == '"') { quoted = !quoted; continue; }
                // Inside quotes, a backslash before a quote yields a literal quote and consumes
                // both characters; backslashes elsewhere are kept as typed.
                if (quoted && character == '\\' && index + 1 < query.Length && query[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                    continue;
                }
                if (char.IsWhiteSpace(character) && !quoted)
                {
                    if (current.Length > 0) { tokens.Add(current.ToString()); current.Length = 0; }
                    continue;
                }
                current.Append(character);
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        private static string GetFormat(Track track)
        {
            string extension = GetExtension(track.Path);
            if (extension.Length == 0) extension = GetExtension(track.SourcePath);
            return extension.TrimStart('.');
        }

        private static string GetExtension(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            // An exception from Path.GetExtension, such as for invalid path characters, is treated
            // as no extension.
            try { return Path.GetExtension(path) ?? ""; }
            catch { return ""; }
        }

        private static bool Contains(string value, string term)
        {
            // Null or empty text never matches, even for a term that would otherwise match
            // everything.
            return !string.IsNullOrEmpty(value) && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    internal sealed class DuplicateGroup
    {
        public string Kind = "";
        /// <summary>
        /// Reads the first track's title each time and gives an empty string for an empty group.
        /// </summary>
        public string Title { get { return Tracks.Count == 0 ? "" : Tracks[0].Title; } }
        public List<Track> Tracks = new List<Track>();
    }

    internal sealed class RecoveryPreviewRow
    {
        public Track Track;
        public bool IsMatch;
        public string SourcePath = "";
        public string DestinationPath = "";
        public string Status = "";
    }

    internal sealed class RecoveryPreviewPlan
    {
        public List<RecoveryPreviewRow> Rows = new List<RecoveryPreviewRow>();
        public int Unreadable;
        public int Inaccessible;
        /// <summary>
        /// Counted afresh on every read by scanning all rows.
        /// </summary>
        public int MatchCount { get { return Rows.Count(row => row.IsMatch); } }
    }
}
