/*
 * Offline policies that all work on a shared Catalog: resetting listening statistics, picking
 * related tracks for a radio, keeping recent and named queue snapshots, validating in-track
 * bookmarks, totalling weekly goal progress, matching loudness, and fading for a sleep timer.
 * Every class is stateless, so each method only reads or rewrites the Catalog, Track or plain
 * values it is given, and callers own persistence and threading. The catalog's ListeningRecord
 * list has three readers here: radio scoring counts records per track, the weekly goal sums their
 * seconds, and Clear wipes them along with the per-track counters. Both volume helpers take and
 * return a 0 to 100 level, so loudness gain and sleep fade can be applied one after the other to
 * the same value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Veltator.Localfy
{
    /// <summary>
    /// One listening session of one track, serializable with the catalog. Id defaults to a fresh
    /// 32-digit hex GUID, and StartedUtc defaults to the moment of creation. The weekly goal uses
    /// AccountedSeconds when it is positive and ListenedSeconds otherwise. Radio scoring counts
    /// records by TrackId alone, whatever Completed holds.
    /// </summary>
    [Serializable]
    public class ListeningRecord
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string TrackId = "";
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public DateTime StartedUtc = DateTime.UtcNow;
        public double ListenedSeconds;
        public double AccountedSeconds;
        public double DurationSeconds;
        public bool Completed;
    }

    /// <summary>
    /// A serializable log entry holding a track's IsFavorite flag, stamped with ChangedUtc when the
    /// entry is created.
    /// </summary>
    [Serializable]
    public class FavoriteEventRecord
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string TrackId = "";
        public string Title = "";
        public string Artist = "";
        public DateTime ChangedUtc = DateTime.UtcNow;
        public bool IsFavorite;
    }

    internal static class ListeningStatsPolicy
    {
        // The product boundary is half the track or 30 seconds, whichever is
        // shorter. Zero duration is unknown, not proof that playback occurred.
        public const int MaximumHistoryRecords = 10000;
        /// <summary>
        /// The largest forward step between two position readings that still counts as listening;
        /// anything bigger is treated as a jump.
        /// </summary>
        public const double MaximumPositionStepSeconds = 2.5;

        /// <summary>
        /// The number of seconds a session must reach to count as a play. Example: a 200 s track
        /// gives min(30, 100) = 30, and a 40 s track gives 20. A NaN, infinite, zero or negative
        /// duration falls back to the full 30.
        /// </summary>
        public static double MinimumPlaySeconds(double durationSeconds)
        {
            if (double.IsNaN(durationSeconds)
                || double.IsInfinity(durationSeconds)
                || durationSeconds <= 0.0)
                return 30.0;
            return Math.Min(30.0, durationSeconds * 0.5);
        }

        // A start jump, seek, track change, or clock discontinuity is not time
        // spent listening and therefore cannot advance toward a tracked play.
        public static bool TryGetPositionDelta(double previous,
            double current,
            out double delta)
        {
            // Example: previous 10.0 and current 10.5 give a delta of 0.5 and true. A current of
            // 14.0 gives 4.0, which is over the 2.5 limit, so delta is set to 0 and the result is
            // false. Backward and zero moves fail too. Because every failure zeroes delta, callers
            // can add it unconditionally.
            delta = current - previous;
            if (double.IsNaN(delta)
                || double.IsInfinity(delta)
                || delta <= 0.0
                || delta > MaximumPositionStepSeconds)
            {
                delta = 0.0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets statistics in place. Both histories become new empty lists, the totals are
        /// zeroed, and each non-null track loses its PlayCount and gets DateTime.MinValue as
        /// LastPlayed, which radio ordering then treats as least recently played. A null catalog is
        /// ignored.
        /// </summary>
        public static void Clear(Catalog catalog)
        {
            if (catalog == null) return;
            catalog.ListeningHistory = new List<ListeningRecord>();
            catalog.FavoriteHistory = new List<FavoriteEventRecord>();
            catalog.TrackedPlayCount = 0L;
            catalog.TotalListenedSeconds = 0.0;
            if (catalog.Tracks != null)
            {
                foreach (Track track in catalog.Tracks)
                {
                    if (track == null) continue;
                    track.PlayCount = 0;
                    track.LastPlayed = DateTime.MinValue;
                }
            }
        }
    }

    /// <summary>
    /// One radio suggestion. Score ranks it, and Reason is a short text naming its strongest link
    /// to the seeds.
    /// </summary>
    internal sealed class RadioPick
    {
        public Track Track;
        public int Score;
        public string Reason = "";
    }

    internal static class LocalRadioEngine
    {
        /// <summary>
        /// seedKind chooses how seedId is matched, ignoring case. Track takes the single track with
        /// that Id. Artist and Album take every track with that name. Playlist takes the result of
        /// SmartPlaylistEngine.Evaluate for that playlist over the library. Any other kind gives no
        /// seeds and an empty list. Only tracks with a non-blank Path are ever considered.
        /// </summary>
        public static List<RadioPick> Build(Catalog catalog, string seedKind, string seedId, int maximumResults)
        {
            var result = new List<RadioPick>();
            if (catalog == null || catalog.Tracks == null || string.IsNullOrWhiteSpace(seedId)) return result;
            var library = catalog.Tracks.Where(track => track != null && !string.IsNullOrWhiteSpace(track.Path)).ToList();
            var seeds = new List<Track>();
            if (string.Equals(seedKind, "Track", StringComparison.OrdinalIgnoreCase))
                seeds.AddRange(library.Where(track => string.Equals(track.Id, seedId, StringComparison.OrdinalIgnoreCase)).Take(1));
            else if (string.Equals(seedKind, "Artist", StringComparison.OrdinalIgnoreCase))
                seeds.AddRange(library.Where(track => string.Equals(track.Artist, seedId, StringComparison.OrdinalIgnoreCase)));
            else if (string.Equals(seedKind, "Album", StringComparison.OrdinalIgnoreCase))
                seeds.AddRange(library.Where(track => string.Equals(track.Album, seedId, StringComparison.OrdinalIgnoreCase)));
            else if (string.Equals(seedKind, "Playlist", StringComparison.OrdinalIgnoreCase))
            {
                Playlist playlist = catalog.Playlists == null ? null : catalog.Playlists.FirstOrDefault(item => string.Equals(item.Id, seedId, StringComparison.OrdinalIgnoreCase));
                if (playlist != null) seeds.AddRange(SmartPlaylistEngine.Evaluate(playlist, library));
            }
            if (seeds.Count == 0) return result;

            // Seeds are never suggested back. History is counted per TrackId, so a track listened
            // to often scores higher.
            var seedIds = new HashSet<string>(seeds.Select(track => track.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            var historyCounts = (catalog.ListeningHistory ?? new List<ListeningRecord>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TrackId))
                .GroupBy(item => item.TrackId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            foreach (Track candidate in library)
            {
                if (seedIds.Contains(candidate.Id ?? "")) continue;
                // An album match also needs the same artist, so albums with the same name by
                // different artists do not count.
                bool sameAlbum = seeds.Any(seed => !string.IsNullOrWhiteSpace(seed.Album)
                    && string.Equals(seed.Album, candidate.Album, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(seed.Artist, candidate.Artist, StringComparison.OrdinalIgnoreCase));
                bool sameArtist = seeds.Any(seed => !string.IsNullOrWhiteSpace(seed.Artist)
                    && string.Equals(seed.Artist, candidate.Artist, StringComparison.OrdinalIgnoreCase));
                bool sameGenre = seeds.Any(seed => !string.IsNullOrWhiteSpace(seed.Genre)
                    && string.Equals(seed.Genre, candidate.Genre, StringComparison.OrdinalIgnoreCase));
                // Example: a candidate by a seed's artist (42) that shares its genre (+18), is a
                // favorite (+6), has 3 history records (+min(15, 6) = 6) and a PlayCount of 4 (+4)
                // scores 76. An album match replaces the artist bonus rather than adding to it.
                int score = sameAlbum ? 60 : sameArtist ? 42 : 0;
                if (sameGenre) score += 18;
                if (candidate.IsFavorite) score += 6;
                int repeated;
                if (historyCounts.TryGetValue(candidate.Id ?? "", out repeated)) score += Math.Min(15, repeated * 2);
                score += Math.Min(10, Math.Max(0, candidate.PlayCount));
                // A zero score means no link at all to the seeds, favorites or history, so the
                // candidate is dropped.
                if (score <= 0) continue;
                // The reason follows the same order as the score tiers. It falls back to the
                // history text when only favorite status, history or play count scored.
                string reason = sameAlbum ? "From the same album"
                    : sameArtist ? "More by " + candidate.Artist
                    : sameGenre ? "Similar genre: " + candidate.Genre
                    : "From your listening history";
                result.Add(new RadioPick { Track = candidate, Score = score, Reason = reason });
            }
            // Picks whose files are missing on disk are removed. If none remain, every other
            // non-seed file that exists is offered with score 0, so the radio still has something
            // to play.
            result = result.Where(pick => pick.Track != null && !string.IsNullOrWhiteSpace(pick.Track.Path)
                && File.Exists(pick.Track.Path)).ToList();
            if (result.Count == 0)
            {
                foreach (Track track in library.Where(track => !seedIds.Contains(track.Id ?? "") && !string.IsNullOrWhiteSpace(track.Path) && File.Exists(track.Path)))
                    result.Add(new RadioPick { Track = track, Score = 0, Reason = "A fresh pick from your library" });
            }
            // Highest score comes first, then the track played longest ago (never-played tracks
            // first), then title. maximumResults is clamped to 1..100, so 0 still returns one pick
            // and 500 returns at most 100.
            return result
                .OrderByDescending(pick => pick.Score)
                .ThenBy(pick => pick.Track.LastPlayed)
                .ThenBy(pick => pick.Track.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(Math.Max(1, Math.Min(100, maximumResults)))
                .ToList();
        }
    }

    /// <summary>
    /// Both kinds of snapshot share catalog.RecentQueues: automatic entries with IsUserSaved false,
    /// capped at ten, and named entries with IsUserSaved true, capped at twenty when saving. Tracks
    /// are stored by Id, so Restore has to resolve them against the current library.
    /// </summary>
    internal static class QueueHistoryPolicy
    {
        public const int MaximumRecentQueues = 10;
        public const int MaximumNamedQueues = 20;
        // Preserve the historical field bound for settings files. Named playlists
        // have their own finite cap so a full recent-queue shelf does not hide saves.
        public const int MaximumSavedQueues = MaximumRecentQueues;
        public const int MaximumTracksPerQueue = 5000;

        /// <summary>
        /// Stores the queue as an automatic recent entry and returns it. It returns null when the
        /// queue has no usable ids, and throws for a null catalog.
        /// </summary>
        public static SavedQueueRecord Capture(Catalog catalog,
            IEnumerable<Track> queue,
            Track current,
            bool shuffle,
            RepeatMode repeatMode,
            string name)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            List<string> ids = GetTrackIds(queue);
            if (ids.Count == 0) return null;
            if (catalog.RecentQueues == null)
                catalog.RecentQueues = new List<SavedQueueRecord>();

            // A repeated queue should refresh rather than consume the history.
            SavedQueueRecord existing = catalog.RecentQueues.FirstOrDefault(candidate =>
                candidate != null && !candidate.IsUserSaved && SameTrackIds(candidate.TrackIds, ids));
            SavedQueueRecord record = existing ?? new SavedQueueRecord();
            // Reuse compares ids in order, so the same tracks in a different order make a new
            // entry. The reused record is taken out here and put back at the front below.
            if (existing != null) catalog.RecentQueues.Remove(existing);
            // An unnamed queue is labelled with the local date and time, formatted in the current
            // culture.
            record.Name = string.IsNullOrWhiteSpace(name)
                ? "Queue · " + DateTime.Now.ToString("MMM d, h:mm tt")
                : name.Trim();
            record.TrackIds = ids;
            // When the current track is null or not in the queue, the first id becomes current, so
            // a restore always has a starting point.
            record.CurrentTrackId = current != null && ids.Contains(current.Id, StringComparer.OrdinalIgnoreCase)
                ? current.Id
                : ids[0];
            record.SavedUtc = DateTime.UtcNow;
            record.Shuffle = shuffle;
            record.RepeatMode = (int)repeatMode;
            record.IsUserSaved = false;

            // The rebuild below puts every user-saved entry first, newest first, then the ten
            // newest automatic entries. An eleventh automatic entry is discarded.
            catalog.RecentQueues.Insert(0, record);
            // User-saved queues survive automatic history trimming and are guarded
            // by their separate named-playlist cap on save.
            catalog.RecentQueues = catalog.RecentQueues
                .Where(item => item != null && item.IsUserSaved)
                .OrderByDescending(item => item.SavedUtc)
                .Concat(catalog.RecentQueues
                    .Where(item => item != null && !item.IsUserSaved)
                    .OrderByDescending(item => item.SavedUtc)
                    .Take(MaximumRecentQueues))
                .ToList();
            return record;
        }

        /// <summary>
        /// Saves a user-named queue that trimming never removes. It returns null for an empty queue
        /// or when twenty named queues already exist, so callers must treat null as a refusal.
        /// Unlike Capture, it does not merge identical queues and does no trimming.
        /// </summary>
        public static SavedQueueRecord CaptureNamed(Catalog catalog,
            IEnumerable<Track> queue,
            Track current,
            bool shuffle,
            RepeatMode repeatMode,
            string name)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            List<string> ids = GetTrackIds(queue);
            if (ids.Count == 0) return null;
            if (CountNamed(catalog) >= MaximumNamedQueues) return null;
            SavedQueueRecord record = new SavedQueueRecord
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Saved queue" : name.Trim(),
                TrackIds = ids,
                CurrentTrackId = current != null && ids.Contains(current.Id, StringComparer.OrdinalIgnoreCase)
                    ? current.Id
                    : ids[0],
                SavedUtc = DateTime.UtcNow,
                Shuffle = shuffle,
                RepeatMode = (int)repeatMode,
                IsUserSaved = true
            };
            if (catalog.RecentQueues == null)
                catalog.RecentQueues = new List<SavedQueueRecord>();
            catalog.RecentQueues.Insert(0, record);
            return record;
        }

        /// <summary>
        /// Null entries are skipped, and a null catalog or list counts as zero.
        /// </summary>
        public static int CountNamed(Catalog catalog)
        {
            return catalog == null || catalog.RecentQueues == null ? 0 :
                catalog.RecentQueues.Count(item => item != null && item.IsUserSaved);
        }

        /// <summary>
        /// Null tracks and blank ids are filtered out before the 5000 cap, so the cap counts only
        /// usable ids.
        /// </summary>
        private static List<string> GetTrackIds(IEnumerable<Track> queue)
        {
            // Version 1 persists identifiers only, never local paths or artwork.
            return (queue ?? Enumerable.Empty<Track>())
                .Where(track => track != null && !string.IsNullOrWhiteSpace(track.Id))
                .Select(track => track.Id)
                .Take(MaximumTracksPerQueue)
                .ToList();
        }

        private static bool SameTrackIds(IList<string> left, IList<string> right)
        {
            // Order matters and case does not. A null list never matches.
            if (left == null || right == null || left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
            {
                if (!string.Equals(left[i], right[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// currentIndex is the position of the first restored copy of CurrentTrackId. It is 0 when
        /// that track was not restored but others were, and -1 when nothing was restored or record
        /// is null.
        /// </summary>
        public static List<Track> Restore(SavedQueueRecord record,
            IEnumerable<Track> source,
            out int currentIndex)
        {
            currentIndex = -1;
            List<Track> library = (source ?? Enumerable.Empty<Track>()).Where(track => track != null).ToList();
            // Duplicate ids in the library resolve to the first track with that id, so building
            // the dictionary cannot throw on repeats.
            Dictionary<string, Track> byId = library
                .GroupBy(track => track.Id ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            List<Track> restored = new List<Track>();
            if (record == null) return restored;
            foreach (string id in (record.TrackIds ?? new List<string>()).Take(MaximumTracksPerQueue))
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                Track track;
                if (!byId.TryGetValue(id, out track)) continue;
                // A track whose file is gone is skipped, which shifts later indexes down. A track
                // with a blank Path is kept.
                if (!string.IsNullOrWhiteSpace(track.Path) && !File.Exists(track.Path)) continue;
                if (string.Equals(record.CurrentTrackId, id, StringComparison.OrdinalIgnoreCase)
                    && currentIndex < 0)
                    currentIndex = restored.Count;
                restored.Add(track);
            }
            if (restored.Count > 0 && currentIndex < 0) currentIndex = 0;
            return restored;
        }
    }

    internal static class PlaybackBookmarkPolicy
    {
        public const int MaximumBookmarks = 300;
        /// <summary>
        /// Seven days, in seconds.
        /// </summary>
        public const double MaximumPositionSeconds = 7.0 * 24.0 * 3600.0;

        /// <summary>
        /// A position is valid only inside a known, finite duration: 0 &lt;= position &lt;
        /// duration, and no more than seven days. A zero or unknown duration rejects every
        /// position.
        /// </summary>
        public static bool IsValidPosition(double position, double duration)
        {
            return !double.IsNaN(position) && !double.IsInfinity(position)
                && position >= 0.0 && position <= MaximumPositionSeconds
                && !double.IsNaN(duration) && !double.IsInfinity(duration)
                && duration > 0.0 && position < duration;
        }

        /// <summary>
        /// Example: 65 s gives "1:05" and 3725 s gives "1:02:05". 90000 s gives "25:00:00", because
        /// hours are not folded into days. NaN, infinite or negative input prints "0:00".
        /// </summary>
        public static string FormatPosition(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0) seconds = 0.0;
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (time.TotalHours >= 1.0)
            {
                return ((long)Math.Floor(time.TotalHours)).ToString(CultureInfo.InvariantCulture)
                    + ":" + time.Minutes.ToString("00", CultureInfo.InvariantCulture)
                    + ":" + time.Seconds.ToString("00", CultureInfo.InvariantCulture);
            }
            return time.ToString("m\\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when the track has no Id or the position fails IsValidPosition. A null
        /// label or note becomes empty before trimming. Only the track Id, its title and the position
        /// are stored, not the duration.
        /// </summary>
        public static PlaybackBookmark Create(Track track,
            double position,
            double duration,
            string label,
            string note)
        {
            if (track == null || string.IsNullOrWhiteSpace(track.Id)
                || !IsValidPosition(position, duration))
                return null;
            return new PlaybackBookmark
            {
                TrackId = track.Id,
                TrackTitle = track.Title ?? "",
                PositionSeconds = position,
                Label = (label ?? "").Trim(),
                Note = (note ?? "").Trim(),
                CreatedUtc = DateTime.UtcNow
            };
        }
    }

    internal sealed class WeeklyGoalProgress
    {
        public DateTime WeekStartLocal;
        public int GoalMinutes;
        public int ListenedMinutes;
        /// <summary>
        /// Never drops below zero once the goal has been passed.
        /// </summary>
        public int RemainingMinutes { get { return Math.Max(0, GoalMinutes - ListenedMinutes); } }
        /// <summary>
        /// Example: a goal of 600 with 450 listened gives 75, and 900 listened is capped at 100. A
        /// goal of zero or less gives 0 instead of dividing by zero.
        /// </summary>
        public int Percent
        {
            get
            {
                if (GoalMinutes <= 0) return 0;
                return Math.Max(0, Math.Min(100, (int)Math.Round(ListenedMinutes * 100.0 / GoalMinutes)));
            }
        }
    }

    internal static class ListeningGoalPolicy
    {
        /// <summary>
        /// A record counts in the week its StartedUtc falls in, so a session that crosses Sunday
        /// midnight counts fully in the earlier week. Each record adds between 0 and one week of
        /// seconds. The total is floored to whole minutes, so 119 s counts as 1. A null catalog
        /// gives a 600-minute goal and nothing listened, and any goal below 1 is raised to 1.
        /// </summary>
        public static WeeklyGoalProgress Calculate(Catalog catalog, DateTime localNow)
        {
            DateTime start = GetWeekStartLocal(localNow);
            DateTime weekStartUtc;
            DateTime nextWeekStartUtc;
            GetWeekWindowUtc(localNow, TimeZoneInfo.Local, out weekStartUtc, out nextWeekStartUtc);
            List<ListeningRecord> history = catalog == null
                ? new List<ListeningRecord>()
                : catalog.ListeningHistory ?? new List<ListeningRecord>();
            double seconds = history
                .Where(record => record != null && record.StartedUtc >= weekStartUtc && record.StartedUtc < nextWeekStartUtc)
                .Sum(record => Math.Max(0.0, Math.Min(604800.0,
                    record.AccountedSeconds > 0.0 ? record.AccountedSeconds : record.ListenedSeconds)));
            return new WeeklyGoalProgress
            {
                WeekStartLocal = start,
                GoalMinutes = catalog == null ? 600
                    : Math.Max(1, catalog.WeeklyListeningGoalMinutes),
                ListenedMinutes = (int)Math.Floor(seconds / 60.0)
            };
        }

        /// <summary>
        /// Weeks start on Monday. DayOfWeek numbers Sunday as 0, so adding 6 modulo 7 gives the
        /// days since Monday: Wednesday (3) gives 2 and Sunday (0) gives 6. The time of day is
        /// dropped.
        /// </summary>
        public static DateTime GetWeekStartLocal(DateTime localNow)
        {
            DateTime day = localNow.Date;
            int daysFromMonday = ((int)day.DayOfWeek + 6) % 7;
            return day.AddDays(-daysFromMonday);
        }

        // Query the requested local timestamp so DST transitions resolve against
        // the same offset history as the statistics snapshot.
        public static void GetWeekWindowUtc(DateTime localNow,
            TimeZoneInfo timeZone,
            out DateTime weekStartUtc,
            out DateTime nextWeekStartUtc)
        {
            if (timeZone == null) throw new ArgumentNullException("timeZone");
            // An Unspecified kind lets ConvertTimeToUtc accept the value with any zone, whereas a
            // Local kind with a zone other than TimeZoneInfo.Local throws. The next boundary is
            // added in local time before conversion, so a week with a DST change spans 167 or 169
            // UTC hours.
            DateTime weekStartLocal = DateTime.SpecifyKind(GetWeekStartLocal(localNow), DateTimeKind.Unspecified);
            DateTime nextWeekStartLocal = weekStartLocal.AddDays(7.0);
            weekStartUtc = TimeZoneInfo.ConvertTimeToUtc(weekStartLocal, timeZone);
            nextWeekStartUtc = TimeZoneInfo.ConvertTimeToUtc(nextWeekStartLocal, timeZone);
        }
    }

    internal static class ReplayGainPolicy
    {
        /// <summary>
        /// Finds the first signed decimal number in the text, so "-6.5 dB" gives -6.5 and "gain +3"
        /// gives 3. Exponents are not matched.
        /// </summary>
        private static readonly Regex DecibelPattern =
            new Regex("[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Returns false, with gainDb at 0, for blank text, text with no number, or a value outside
        /// -36 to +24 dB.
        /// </summary>
        public static bool TryParseDecibels(string value, out double gainDb)
        {
            gainDb = 0.0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            Match number = DecibelPattern.Match(value);
            if (!number.Success) return false;
            double parsed;
            if (!double.TryParse(number.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                || double.IsNaN(parsed) || double.IsInfinity(parsed)
                || parsed < -36.0 || parsed > 24.0)
            {
                gainDb = 0.0;
                return false;
            }
            gainDb = parsed;
            return true;
        }

        /// <summary>
        /// Album mode uses the album gain and every other mode uses the track gain; a missing tag
        /// counts as 0 dB before the preamp is added. The sum is clamped to -36..+12 dB and turned
        /// into an amplitude factor of 10^(dB/20). Example: volume 80 at -6 dB gives a factor of
        /// about 0.501 and returns 40, while +6 dB gives about 160, capped at 100.
        /// </summary>
        public static int Apply(int userVolume, Track track, Catalog catalog)
        {
            int clamped = Math.Max(0, Math.Min(100, userVolume));
            if (catalog == null || !catalog.VolumeMatchingEnabled || track == null) return clamped;
            double gain = string.Equals(catalog.VolumeMatchingMode, "Album", StringComparison.OrdinalIgnoreCase)
                ? (track.HasAlbumReplayGain ? track.AlbumReplayGainDb : 0.0)
                : (track.HasTrackReplayGain ? track.TrackReplayGainDb : 0.0);
            gain += catalog.VolumeMatchingPreampDb;
            gain = Math.Max(-36.0, Math.Min(12.0, gain));
            double scale = Math.Pow(10.0, gain / 20.0);
            return Math.Max(0, Math.Min(100, (int)Math.Round(clamped * scale)));
        }
    }

    internal static class SleepTimerFadePolicy
    {
        /// <summary>
        /// Scales the volume linearly over the last fadeRampSeconds. Example: volume 80 with 5 s
        /// left of a 10 s ramp gives 40. A ramp of zero or less turns fading off. A NaN remaining
        /// time fails the first comparison and then mutes.
        /// </summary>
        public static int Apply(int inputVolume, double remainingSeconds, int fadeRampSeconds)
        {
            int clamped = Math.Max(0, Math.Min(100, inputVolume));
            if (fadeRampSeconds <= 0 || remainingSeconds >= fadeRampSeconds) return clamped;
            if (double.IsNaN(remainingSeconds) || remainingSeconds <= 0.0) return 0;
            double fraction = Math.Max(0.0, Math.Min(1.0, remainingSeconds / fadeRampSeconds));
            return Math.Max(0, Math.Min(100, (int)Math.Round(clamped * fraction)));
        }

        // A failed stop pause must not put the unfaded volume back onto audio that
        // is still playing. All other timer paths retain the existing restore.
        public static bool ShouldRestoreVolume(bool stoppingPlayback, bool pauseSucceeded)
        {
            // Restoring is refused only when playback was being stopped and the pause failed.
            return !stoppingPlayback || pauseSucceeded;
        }
    }
}
