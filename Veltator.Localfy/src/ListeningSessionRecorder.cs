/*
 * Counts the seconds one track is actually listened to and writes them into the catalog. The main
 * form feeds it playback positions from its timer; only small forward steps count, so seeks,
 * resumes and track changes add nothing (ListeningStatsPolicy.TryGetPositionDelta). Once the
 * listened time reaches ListeningStatsPolicy.MinimumPlaySeconds the session counts as a play: the
 * track's PlayCount and LastPlayed, the catalog's TrackedPlayCount and a new ListeningRecord are
 * written. From then on the record and TotalListenedSeconds grow with every counted step.
 * Callers own saving the catalog and call it on the UI thread.
 */
using System;
using System.Collections.Generic;

namespace Veltator.Localfy
{
    internal sealed class ListeningSessionRecorder
    {
        private readonly Catalog catalog;
        private readonly Track track;
        private readonly DateTime startedUtc = DateTime.UtcNow;
        /// <summary>
        /// The position of the last reading; a session starts at 0.
        /// </summary>
        private double previousPosition;
        private double listenedSeconds;
        /// <summary>
        /// Created when the session first counts as a play; null before that.
        /// </summary>
        private ListeningRecord record;
        private bool ended;

        public ListeningSessionRecorder(Catalog catalog, Track track)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (track == null) throw new ArgumentNullException("track");
            this.catalog = catalog;
            this.track = track;
        }

        /// <summary>
        /// Makes the next reading start from this position, after a seek, pause or resume.
        /// </summary>
        public void ResetPositionBaseline(double positionSeconds)
        {
            if (double.IsNaN(positionSeconds) || double.IsInfinity(positionSeconds)) return;
            previousPosition = Math.Max(0, positionSeconds);
        }

        /// <summary>
        /// Adds the step since the last reading when it counts as listening. Returns true only when
        /// this reading made the session a play, which is when the catalog needs saving; later
        /// seconds are added to the catalog in memory and saved with the next save.
        /// </summary>
        public bool Update(double positionSeconds, double durationSeconds)
        {
            if (ended) return false;
            double delta;
            ListeningStatsPolicy.TryGetPositionDelta(previousPosition, positionSeconds, out delta);
            if (!double.IsNaN(positionSeconds) && !double.IsInfinity(positionSeconds)) previousPosition = Math.Max(0, positionSeconds);
            listenedSeconds += delta;
            if (record != null)
            {
                Account(durationSeconds);
                return false;
            }
            if (listenedSeconds < ListeningStatsPolicy.MinimumPlaySeconds(durationSeconds)) return false;

            record = new ListeningRecord
            {
                TrackId = track.Id ?? "",
                Title = track.Title ?? "",
                Artist = track.Artist ?? "",
                Album = track.Album ?? "",
                StartedUtc = startedUtc
            };
            if (catalog.ListeningHistory == null) catalog.ListeningHistory = new List<ListeningRecord>();
            catalog.ListeningHistory.Add(record);
            // The oldest records go first once the history is full.
            int excess = catalog.ListeningHistory.Count - ListeningStatsPolicy.MaximumHistoryRecords;
            if (excess > 0) catalog.ListeningHistory.RemoveRange(0, excess);
            track.PlayCount++;
            track.LastPlayed = DateTime.Now;
            catalog.TrackedPlayCount++;
            Account(durationSeconds);
            return true;
        }

        /// <summary>
        /// Takes the last reading, marks the record completed when playback reached the end (within
        /// one timer step), and closes the session. Returns true when the catalog changed.
        /// </summary>
        public bool End(double positionSeconds, double durationSeconds)
        {
            if (ended) return false;
            bool counted = Update(positionSeconds, durationSeconds);
            ended = true;
            if (record == null) return counted;
            if (durationSeconds > 0 && !double.IsInfinity(durationSeconds))
                record.Completed = positionSeconds >= durationSeconds - ListeningStatsPolicy.MaximumPositionStepSeconds;
            return true;
        }

        /// <summary>
        /// Brings the record and the catalog total up to the listened time; AccountedSeconds is the
        /// part of it already added to TotalListenedSeconds.
        /// </summary>
        private void Account(double durationSeconds)
        {
            if (durationSeconds > 0 && !double.IsNaN(durationSeconds) && !double.IsInfinity(durationSeconds)) record.DurationSeconds = durationSeconds;
            double added = listenedSeconds - record.AccountedSeconds;
            if (added > 0) catalog.TotalListenedSeconds += added;
            record.ListenedSeconds = listenedSeconds;
            record.AccountedSeconds = listenedSeconds;
        }
    }
}
