/*
 * Turns library tracks into playlist contents, either from a manual playlist's stored ids or by
 * testing up to eight checked rules against each track. It imports M3U files by resolving each
 * entry line to an absolute local path, then matching that path to a track's saved path, or else
 * the file's SHA-256 hash to a track's stored hash. Export writes M3U8 text to a temporary file
 * that is then swapped over the target. Catalog is the serializable object that holds tracks,
 * playlists and settings. Bulk editing changes tracks in place and can append them to a manual
 * playlist in that same catalog.
 */
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Concentus;
using Concentus.Oggfile;

namespace Veltator.Localfy {
    /// <summary>
    /// Field and operator names are compared as exact, case-sensitive strings, so a rule spelled
    /// "title" instead of "Title" counts as invalid and is dropped before evaluation.
    /// </summary>
    internal static class SmartPlaylistEngine {
        /// <summary>
        /// A rule passes only when its field and operator pair is known and its value parses for
        /// that field. Text fields need 1 to 256 characters after trimming. Year and PlayCount need
        /// a non-negative integer, with Year at most 9999. Day fields need 1 to 36500. Liked and
        /// NeverPlayed ignore the value, so Year AtLeast "2010" passes while Year Is "10000" fails.
        /// </summary>
        public static bool IsValidRule(SmartPlaylistRule rule) {
            if (rule == null) return false;
            string field = rule.Field ?? "";
            string op = rule.Operator ?? "";
            string value = (rule.Value ?? "").Trim();
            if (field == "Title" || field == "Artist" || field == "Album" || field == "Genre")
                return (op == "Contains" || op == "Is" || op == "IsNot") && value.Length > 0 && value.Length <= 256;
            if (field == "Year" || field == "PlayCount") {
                int number;
                // NumberStyles.Integer allows no group separators, so a value like "1,000" is
                // rejected.
                return (op == "Is" || op == "AtLeast" || op == "AtMost") && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) && number >= 0 && (field != "Year" || number <= 9999);
            }
            if (field == "Liked") return op == "IsLiked" || op == "IsNotLiked";
            if (field == "AddedDays" || field == "LastPlayedDays") {
                int days;
                return (op == "WithinLastDays" || op == "OlderThanDays") && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out days) && days >= 1 && days <= 36500;
            }
            // Every other field falls through to here, so only the NeverPlayed and IsNeverPlayed
            // pair can still pass.
            return field == "NeverPlayed" && op == "IsNeverPlayed";
        }
        /// <summary>
        /// A null source counts as an empty library and null entries are dropped before either
        /// branch runs. A null playlist yields an empty list.
        /// </summary>
        public static List<Track> Evaluate(Playlist playlist, System.Collections.Generic.IEnumerable<Track> source) {
            List<Track> tracks = (source ?? Enumerable.Empty<Track>()).Where(delegate(Track track) { return track != null; }).ToList();
            if (playlist == null) return new List<Track>();
            if (!playlist.IsSmart) {
                // For manual playlists, tracks are indexed by Id without regard to case. When ids
                // repeat, the first track wins, and a null Id is keyed as the empty string.
                Dictionary<string, Track> byId = tracks.GroupBy(delegate(Track track) { return track.Id ?? ""; }, StringComparer.OrdinalIgnoreCase).ToDictionary(delegate(IGrouping<string, Track> group) { return group.Key; }, delegate(IGrouping<string, Track> group) { return group.First(); }, StringComparer.OrdinalIgnoreCase);
                List<Track> ordered = new List<Track>();
                HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Walking the stored ids keeps the playlist's order. Repeated ids and ids missing
                // from the library are skipped without notice. For example, ids [a, B, A, x]
                // against a library holding a and b give [a, b].
                foreach (string id in playlist.TrackIds ?? new List<string>()) {
                    Track track;
                    if (!string.IsNullOrWhiteSpace(id) && added.Add(id) && byId.TryGetValue(id, out track)) ordered.Add(track);
                }
                return ordered;
            }
            // Invalid rules are removed before the cap, so the first eight valid rules apply and
            // any later ones are ignored. If no valid rule remains, the result is empty rather
            // than the whole library.
            List<SmartPlaylistRule> rules = (playlist.Rules ?? new List<SmartPlaylistRule>()).Where(IsValidRule).Take(8).ToList();
            if (rules.Count == 0) return new List<Track>();
            return tracks.Where(delegate(Track track) {
                // MatchAllRules false means a track needs any one rule to match, and true means it
                // needs every rule.
                if (!playlist.MatchAllRules) return rules.Any(delegate(SmartPlaylistRule rule) { return Matches(rule, track, DateTime.Now); });
                return rules.All(delegate(SmartPlaylistRule rule) { return Matches(rule, track, DateTime.Now); });
            }).ToList();
        }
        /// <summary>
        /// Values are parsed again here, so an unknown field or operator, or a value that does not
        /// parse, simply yields false.
        /// </summary>
        static bool Matches(SmartPlaylistRule rule, Track track, DateTime now) {
            string value = (rule.Value ?? "").Trim();
            if (rule.Field == "Title") return TextMatch(track.Title, rule.Operator, value);
            if (rule.Field == "Artist") return TextMatch(track.Artist, rule.Operator, value);
            if (rule.Field == "Album") return TextMatch(track.Album, rule.Operator, value);
            if (rule.Field == "Genre") return TextMatch(track.Genre, rule.Operator, value);
            if (rule.Field == "Liked") return rule.Operator == "IsLiked" ? track.IsFavorite : rule.Operator == "IsNotLiked" && !track.IsFavorite;
            // A track that was never played holds DateTime.MinValue in LastPlayed, and that is
            // what this rule tests.
            if (rule.Field == "NeverPlayed") return rule.Operator == "IsNeverPlayed" && track.LastPlayed <= DateTime.MinValue;
            int expected;
            if (rule.Field == "Year" || rule.Field == "PlayCount") {
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expected)) return false;
                int actual = rule.Field == "Year" ? track.Year : track.PlayCount;
                return CompareNumber(actual, expected, rule.Operator);
            }
            if (rule.Field == "AddedDays" || rule.Field == "LastPlayedDays") {
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expected) || expected < 1) return false;
                DateTime date = rule.Field == "AddedDays" ? track.Added : track.LastPlayed;
                // An unset date matches neither day operator, so OlderThanDays never picks up
                // tracks that were never played.
                if (date <= DateTime.MinValue) return false;
                // If now is day 30 and the value is 7, the threshold is day 23. A date on day 25
                // is within the range, a date on day 20 is older, and a date exactly on day 23
                // counts as within.
                DateTime threshold = now.AddDays(-expected);
                return rule.Operator == "WithinLastDays" ? date >= threshold : rule.Operator == "OlderThanDays" && date < threshold;
            }
            return false;
        }
        /// <summary>
        /// Contains searches the untrimmed candidate, while Is and IsNot compare the trimmed
        /// candidate. The caller has already trimmed the value. A null candidate acts as empty, so
        /// "IsNot x" matches tracks with no tag.
        /// </summary>
        static bool TextMatch(string candidate, string operation, string value) {
            candidate = candidate ?? "";
            if (operation == "Contains") return candidate.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            if (operation == "Is") return string.Equals(candidate.Trim(), value, StringComparison.OrdinalIgnoreCase);
            return operation == "IsNot" && !string.Equals(candidate.Trim(), value, StringComparison.OrdinalIgnoreCase);
        }
        static bool CompareNumber(int actual, int expected, string operation) {
            if (operation == "Is") return actual == expected;
            if (operation == "AtLeast") return actual >= expected;
            return operation == "AtMost" && actual <= expected;
        }
    }
    /// <summary>
    /// One non-comment line of a playlist together with its outcome. LineNumber counts from one and
    /// includes blank and directive lines.
    /// </summary>
    internal sealed class M3uImportRow {
        public int LineNumber;
        public string ReferencedPath = "";
        public string TitleHint = "";
        /// <summary>
        /// The status text carries meaning: only rows whose Status begins with "Matched" count as
        /// matches below.
        /// </summary>
        public string Status = "";
        public Track Match;
    }
    internal sealed class M3uImportDocument {
        public string Name = "";
        public List<M3uImportRow> Rows = new List<M3uImportRow>();
        public int MatchedCount { get { return Rows.Count(delegate(M3uImportRow row) { return row.Match != null && row.Status.StartsWith("Matched", StringComparison.Ordinal); }); } }
        /// <summary>
        /// This counts every row without a track, including skipped, missing, ambiguous and
        /// repeated entries.
        /// </summary>
        public int UnresolvedCount { get { return Rows.Count(delegate(M3uImportRow row) { return row.Match == null; }); } }
        /// <summary>
        /// Ids come back in row order with case-insensitive duplicates removed.
        /// </summary>
        public List<string> MatchedTrackIds { get { return Rows.Where(delegate(M3uImportRow row) { return row.Match != null && row.Status.StartsWith("Matched", StringComparison.Ordinal); }).Select(delegate(M3uImportRow row) { return row.Match.Id; }).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); } }
    }
    internal static class PlaylistInterchange {
        /// <summary>
        /// The caps cover the file size in bytes, the number of rows, the length of an entry line,
        /// and the length of an EXTINF title.
        /// </summary>
        const int MaximumPlaylistBytes = 8 * 1024 * 1024, MaximumEntries = 50000, MaximumEntryCharacters = 32768, MaximumTitleCharacters = 512;
        /// <summary>
        /// It throws for non-local, missing or oversized files and once the row count passes the
        /// cap, so a partial document is never returned.
        /// </summary>
        public static M3uImportDocument ReadAndMatch(string playlistPath, IEnumerable<Track> tracks) {
            if (!IsLocalPath(playlistPath)) throw new InvalidDataException("M3U playlists must be stored on a local drive. Network locations are not accessed.");
            FileInfo info = new FileInfo(playlistPath);
            if (!info.Exists) throw new FileNotFoundException("The playlist file could not be found.", playlistPath);
            if (info.Length > MaximumPlaylistBytes) throw new InvalidDataException("This playlist is larger than Localfy's 8 MB import limit.");
            string text;
            // The bytes are read once so they can be decoded a second time if strict UTF-8 fails.
            byte[] bytes = File.ReadAllBytes(playlistPath);
            // The strict UTF-8 decoder throws on invalid bytes, and the text is then decoded again
            // with the system ANSI code page. Byte-order-mark detection is on in both attempts.
            try { using (MemoryStream stream = new MemoryStream(bytes, false)) using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) text = reader.ReadToEnd(); }
            catch (DecoderFallbackException) { using (MemoryStream stream = new MemoryStream(bytes, false)) using (StreamReader reader = new StreamReader(stream, Encoding.Default, true)) text = reader.ReadToEnd(); }
            // Leftover BOM characters are removed, then the text is split on any of the three
            // line-ending styles.
            string[] lines = text.Replace("\uFEFF", "").Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            // Relative entries are resolved against the folder that holds the playlist.
            string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(playlistPath));
            M3uImportDocument document = new M3uImportDocument { Name = Path.GetFileNameWithoutExtension(playlistPath) };
            Dictionary<string, List<Track>> byPath = BuildPathMap(tracks);
            // Hash keys are upper-cased so they line up with HashFile's upper-case hex output.
            Dictionary<string, List<Track>> byHash = (tracks ?? Enumerable.Empty<Track>()).Where(delegate(Track track) { return track != null && LibraryIntelligence.IsSha256(track.Hash); }).GroupBy(delegate(Track track) { return track.Hash.ToUpperInvariant(); }, StringComparer.Ordinal).ToDictionary(delegate(IGrouping<string, Track> group) { return group.Key; }, delegate(IGrouping<string, Track> group) { return group.ToList(); }, StringComparer.Ordinal);
            // Hashes are cached per path, so a file listed several times is read only once.
            Dictionary<string, string> computedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The EXTINF title is carried to the next entry line and cleared after any entry row
            // is made.
            string pendingHint = "";
            for (int i = 0; i < lines.Length; i++) {
                string line = (lines[i] ?? "").Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase)) {
                    // The title is the text after the first comma, cut to 512 characters, so
                    // "#EXTINF:215,Artist - Song" gives "Artist - Song". A line with no comma
                    // gives an empty hint.
                    int comma = line.IndexOf(','); pendingHint = comma >= 0 ? line.Substring(comma + 1, Math.Min(MaximumTitleCharacters, line.Length - comma - 1)).Trim() : "";
                    continue;
                }
                // Other directives are ignored and leave the pending title in place.
                if (line[0] == '#') continue;
                // An overlong entry still becomes a row, shown as its first 240 characters plus an
                // ellipsis. The cap is checked after each row is added, so row 50,001 throws.
                if (line.Length > MaximumEntryCharacters) { document.Rows.Add(new M3uImportRow { LineNumber = i + 1, ReferencedPath = line.Substring(0, 240) + "…", TitleHint = pendingHint, Status = "Path is too long and was skipped" }); pendingHint = ""; if (document.Rows.Count > MaximumEntries) throw new InvalidDataException("This playlist has more than 50,000 entries."); continue; }
                M3uImportRow row = new M3uImportRow { LineNumber = i + 1, ReferencedPath = line, TitleHint = pendingHint };
                pendingHint = "";
                string resolved;
                // Remote, UNC and unresolvable entries become skipped rows and are not matched.
                if (!TryResolvePath(line, baseDirectory, out resolved)) { row.Status = "Remote or invalid path skipped"; document.Rows.Add(row); if (document.Rows.Count > MaximumEntries) throw new InvalidDataException("This playlist has more than 50,000 entries."); continue; }
                row.ReferencedPath = resolved;
                List<Track> pathMatches;
                // Matching tries the saved path first and hashes content only if the path is
                // unknown and the file exists. A path shared by several distinct tracks is
                // ambiguous and gets no hash fallback.
                if (byPath.TryGetValue(resolved, out pathMatches)) {
                    if (pathMatches.Count == 1) { row.Match = pathMatches[0]; row.Status = "Matched saved path"; }
                    else row.Status = "Ambiguous saved path";
                } else if (File.Exists(resolved)) {
                    string hash;
                    // If hashing fails, for example on a locked file, the hash is left empty and
                    // the row reads as not in the library. Failures are not cached, so a repeated
                    // path is tried again.
                    if (!computedHashes.TryGetValue(resolved, out hash)) { try { hash = HashFile(resolved); computedHashes[resolved] = hash; } catch { hash = ""; } }
                    List<Track> hashMatches;
                    if (LibraryIntelligence.IsSha256(hash) && byHash.TryGetValue(hash.ToUpperInvariant(), out hashMatches)) {
                        // Collapsing by Id removes repeated copies of the same track, while
                        // different tracks with identical content stay ambiguous.
                        List<Track> exact = hashMatches.GroupBy(delegate(Track track) { return track.Id; }, StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string, Track> group) { return group.First(); }).ToList();
                        if (exact.Count == 1) { row.Match = exact[0]; row.Status = "Matched exact content"; }
                        else row.Status = "Ambiguous duplicate content";
                    } else row.Status = "File is not in this library";
                } else row.Status = "File is missing";
                // A later line that resolves to an already included track loses its match, so
                // MatchedTrackIds keeps the first occurrence.
                if (row.Match != null && !included.Add(row.Match.Id)) { row.Match = null; row.Status = "Repeated entry skipped"; }
                document.Rows.Add(row);
                if (document.Rows.Count > MaximumEntries) throw new InvalidDataException("This playlist has more than 50,000 entries.");
            }
            return document;
        }
        /// <summary>
        /// It returns how many entries were written, in the order the tracks are given. The
        /// playlist itself is only null-checked.
        /// </summary>
        public static int WriteM3u8(string path, Playlist playlist, IEnumerable<Track> tracks) {
            if (playlist == null) throw new ArgumentNullException("playlist");
            if (!IsLocalPath(path)) throw new InvalidDataException("M3U playlists can only be exported to a local drive.");
            List<Track> ordered = (tracks ?? Enumerable.Empty<Track>()).Where(delegate(Track track) { return track != null; }).ToList();
            string fullDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(fullDirectory);
            // A unique temporary name next to the target, opened with CreateNew, leaves the
            // existing file untouched if writing fails.
            string temporary = path + ".tmp-" + System.Guid.NewGuid().ToString("N");
            int exported = 0;
            try {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                    writer.WriteLine("#EXTM3U");
                    foreach (Track track in ordered) {
                        // SourcePath is used when it is local and exists, and Path otherwise.
                        // Tracks with no local path are skipped and not counted.
                        string entryPath = !string.IsNullOrWhiteSpace(track.SourcePath) && IsLocalPath(track.SourcePath) && File.Exists(track.SourcePath) ? track.SourcePath : track.Path;
                        if (string.IsNullOrWhiteSpace(entryPath) || !IsLocalPath(entryPath)) continue;
                        // This throw aborts the whole export, and the finally block then deletes
                        // the partial temporary file.
                        if (ProtectedLibraryStorage.IsProtectedAudio(entryPath)) throw new InvalidOperationException("This playlist contains protected music whose original source is unavailable. Turn off library protection before exporting the playlist.");
                        // The title is "Artist - Title" with blank parts left out, so a blank
                        // artist gives just the title. Line breaks are flattened so the title
                        // cannot spill into extra lines.
                        string title = string.Join(" - ", new[] { track.Artist, track.Title }.Where(delegate(string value) { return !string.IsNullOrWhiteSpace(value); }).ToArray()).Replace("\r", " ").Replace("\n", " ");
                        writer.WriteLine("#EXTINF:-1," + title);
                        writer.WriteLine(entryPath);
                        exported++;
                    }
                    // Flush(true) pushes the data to disk before the temporary file replaces the
                    // target.
                    writer.Flush(); stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                return exported;
            } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }
        /// <summary>
        /// Each track is listed under both its normalized Path and its SourcePath.
        /// </summary>
        static Dictionary<string, List<Track>> BuildPathMap(IEnumerable<Track> tracks) {
            Dictionary<string, List<Track>> map = new Dictionary<string, List<Track>>(StringComparer.OrdinalIgnoreCase);
            foreach (Track track in tracks ?? Enumerable.Empty<Track>()) {
                if (track == null) continue;
                AddPath(map, track.Path, track);
                AddPath(map, track.SourcePath, track);
            }
            return map;
        }
        static void AddPath(Dictionary<string, List<Track>> map, string path, Track track) {
            string normalized;
            if (!TryNormalizePath(path, out normalized)) return;
            List<Track> list;
            if (!map.TryGetValue(normalized, out list)) map[normalized] = list = new List<Track>();
            // Each list holds only distinct Ids, so more than one entry means genuinely different
            // tracks share the path.
            if (!list.Any(delegate(Track current) { return string.Equals(current.Id, track.Id, StringComparison.OrdinalIgnoreCase); })) list.Add(track);
        }
        /// <summary>
        /// file: URIs are accepted unless they point to UNC paths, rooted paths are kept, and
        /// relative paths are joined to the playlist folder. Any other absolute URI scheme, such as
        /// http, is rejected. Any exception returns false.
        /// </summary>
        static bool TryResolvePath(string value, string playlistFolder, out string resolved) {
            resolved = "";
            try {
                if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
                    Uri uri;
                    if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !uri.IsFile || uri.IsUnc) return false;
                    value = uri.LocalPath;
                } else if (!Path.IsPathRooted(value)) {
                    Uri remote;
                    if (Uri.TryCreate(value, UriKind.Absolute, out remote) && !string.IsNullOrWhiteSpace(remote.Scheme)) return false;
                    if (value.StartsWith("\\\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)) return false;
                    value = Path.Combine(playlistFolder, value);
                }
                // This catches UNC forms produced by a URI's LocalPath or given directly as a
                // rooted path.
                if (value.StartsWith("\\\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)) return false;
                resolved = Path.GetFullPath(value);
                return IsLocalPath(resolved);
            } catch { return false; }
        }
        /// <summary>
        /// A path counts as local when its full form is not UNC, has a root, and its drive type is
        /// not Network, so mapped network drive letters are rejected too. Any exception returns
        /// false.
        /// </summary>
        public static bool IsLocalPath(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path)) return false;
                string full = Path.GetFullPath(path);
                if (full.StartsWith("\\\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal)) return false;
                string root = Path.GetPathRoot(full);
                if (string.IsNullOrWhiteSpace(root)) return false;
                return new DriveInfo(root).DriveType != DriveType.Network;
            } catch { return false; }
        }
        static bool TryNormalizePath(string path, out string normalized) {
            normalized = "";
            // Trailing separators are trimmed so the same location always produces one key.
            try { if (string.IsNullOrWhiteSpace(path)) return false; normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); return true; }
            catch { return false; }
        }
        /// <summary>
        /// The result is 64 upper-case hex characters with no dashes, the same form used for the
        /// hash map's keys.
        /// </summary>
        static string HashFile(string path) {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
    /// <summary>
    /// Field initializers supply the defaults for a new catalog. EqualizerBandsDb holds ten band
    /// gains in dB, all zero at the start.
    /// </summary>
    [Serializable]
    public class Catalog {
        public List<Track> Tracks = new List<Track>();
        public List<Playlist> Playlists = new List<Playlist>();
        public List<PlaylistFolder> PlaylistFolders = new List<PlaylistFolder>();
        public List<SavedQueueRecord> RecentQueues = new List<SavedQueueRecord>();
        public List<PlaybackBookmark> PlaybackBookmarks = new List<PlaybackBookmark>();
        public List<ListeningRecord> ListeningHistory = new List<ListeningRecord>();
        public List<FavoriteEventRecord> FavoriteHistory = new List<FavoriteEventRecord>();

        public long TrackedPlayCount;
        public double TotalListenedSeconds;
        public string ProfileName = "";
        public int Volume = 72;
        public int WeeklyListeningGoalMinutes = 600;
        public bool VolumeMatchingEnabled;
        public string VolumeMatchingMode = "Track";
        public double VolumeMatchingTargetDb = -14.0;
        public double VolumeMatchingPreampDb;
        public bool GaplessPlaybackEnabled = true;
        public bool CrossfadeEnabled;
        public int CrossfadeSeconds = 5;
        public bool EqualizerEnabled;
        public string EqualizerPreset = "Flat";
        public float[] EqualizerBandsDb = new float[10];
        public string AudioOutputDeviceId = "";
        public double LastPosition;
        public string SortOrder = "Recently added";
        public string LastTrackId = "";
        public int GradientStyle;
        public string ThemeId = "classic";
        public string CustomAccentHex = "";
        public int GradientIntensity = 100;
        public int ArtworkTintPercent = 48;
    }
    internal static class BulkEditPolicy {
        /// <summary>
        /// Only fields whose flag is set are written. Null text becomes empty, and the year is
        /// clamped to 0..9999, so 12000 becomes 9999 and -5 becomes 0. Tracks are first reduced to
        /// distinct Ids with the first one winning, and the count returned is how many distinct
        /// tracks were edited in place.
        /// </summary>
        public static int Apply(Catalog catalog, IEnumerable<Track> tracks, bool applyTitle, string title, bool applyArtist, string artist, bool applyAlbum, string album, bool applyAlbumArtist, string albumArtist, bool applyGenre, string genre, bool applyYear, int year, string playlistId) {
            if (catalog == null) throw new ArgumentNullException("catalog");
            List<Track> ordered = (tracks ?? Enumerable.Empty<Track>()).Where(delegate(Track track) { return track != null; }).GroupBy(delegate(Track track) { return track.Id ?? ""; }, StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string, Track> group) { return group.First(); }).ToList();
            foreach (Track track in ordered) {
                if (applyTitle) track.Title = title ?? "";
                if (applyArtist) track.Artist = artist ?? "";
                if (applyAlbum) track.Album = album ?? "";
                if (applyAlbumArtist) track.AlbumArtist = albumArtist ?? "";
                if (applyGenre) track.Genre = genre ?? "";
                if (applyYear) track.Year = Math.Max(0, Math.Min(9999, year));
            }
            if (!string.IsNullOrWhiteSpace(playlistId)) {
                // Only a manual playlist can match, so a smart or unknown id adds nothing and
                // raises no error.
                Playlist playlist = (catalog.Playlists ?? new List<Playlist>()).FirstOrDefault(delegate(Playlist item) { return item != null && !item.IsSmart && string.Equals(item.Id, playlistId, StringComparison.OrdinalIgnoreCase); });
                if (playlist != null) {
                    if (playlist.TrackIds == null) playlist.TrackIds = new List<string>();
                    // Edited tracks are appended in order, skipping blank ids and ids already
                    // present, so the existing order is kept.
                    foreach (Track track in ordered) if (!string.IsNullOrWhiteSpace(track.Id) && !playlist.TrackIds.Contains(track.Id, StringComparer.OrdinalIgnoreCase)) playlist.TrackIds.Add(track.Id);
                }
            }
            return ordered.Count;
        }
    }
}
