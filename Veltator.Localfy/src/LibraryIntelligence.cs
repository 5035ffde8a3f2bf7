/*
 * Library checks that need no network: whether a stored hash is a SHA-256 hex digest, and which
 * tracks look like duplicates. Exact duplicates share the same audio hash. Possible duplicates
 * share title, artist and album (ignoring case and surrounding spaces) but not one audio hash.
 * Nothing here changes a track.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltator.Localfy
{
    internal static class LibraryIntelligence
    {
        /// <summary>
        /// True for exactly 64 hexadecimal digits in either case, as HashFile and
        /// ProtectedLibraryStorage.ComputePlainHash produce. Null, blank, short or padded text is
        /// false.
        /// </summary>
        public static bool IsSha256(string hash)
        {
            if (hash == null || hash.Length != 64) return false;
            foreach (char c in hash)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Exact groups come first, then possible groups, each ordered by title. A track appears in
        /// at most one exact group. Tracks with a blank title never form a possible group, and a
        /// metadata group whose tracks all share one hash is already listed as exact and is not
        /// repeated as possible.
        /// </summary>
        public static List<DuplicateGroup> FindDuplicateGroups(List<Track> tracks)
        {
            List<Track> present = (tracks ?? new List<Track>()).Where(track => track != null).ToList();
            List<DuplicateGroup> exact = present
                .Where(track => IsSha256(track.Hash))
                .GroupBy(track => track.Hash.ToUpperInvariant(), StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => new DuplicateGroup { Kind = "Exact match", Tracks = group.ToList() })
                .ToList();
            List<DuplicateGroup> possible = present
                .Where(track => !string.IsNullOrWhiteSpace(track.Title))
                .GroupBy(track => MetadataKey(track), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                // A track without a valid hash counts as content of its own, since nothing shows
                // it equals the others.
                .Where(group => group.Select(track => IsSha256(track.Hash) ? track.Hash.ToUpperInvariant() : "#" + track.Id).Distinct(StringComparer.Ordinal).Count() > 1)
                .Select(group => new DuplicateGroup { Kind = "Possible match", Tracks = group.ToList() })
                .ToList();
            return exact.OrderBy(group => group.Title ?? "", StringComparer.CurrentCultureIgnoreCase)
                .Concat(possible.OrderBy(group => group.Title ?? "", StringComparer.CurrentCultureIgnoreCase))
                .ToList();
        }

        private static string MetadataKey(Track track)
        {
            return (track.Title ?? "").Trim() + "\u001F" + (track.Artist ?? "").Trim() + "\u001F" + (track.Album ?? "").Trim();
        }
    }
}
