/*
 * The serializable records the catalog keeps besides tracks: manual and smart playlists with
 * their rules, playlist folders, saved and recent queues, and playback bookmarks. Each record is a
 * plain public class with public fields so XmlSerializer can write catalog.xml; NormalizeCatalog
 * repairs whatever a hand-edited or older file leaves missing. A negative SortOrder means "no
 * order yet" and is numbered on load, and an Id that is not a Guid is replaced.
 */
using System;
using System.Collections.Generic;

namespace Veltator.Localfy
{
    /// <summary>
    /// Stored as an int in catalog.xml and playback-state.xml and range-checked to 0..2 on load;
    /// the repeat button cycles Off, Queue, Track.
    /// </summary>
    public enum RepeatMode
    {
        Off = 0,
        Queue = 1,
        Track = 2
    }

    /// <summary>
    /// A manual playlist lists TrackIds in play order; a smart one (IsSmart) ignores them and is
    /// evaluated from Rules by SmartPlaylistEngine, matching every rule when MatchAllRules is set
    /// and any one rule otherwise. An empty FolderId keeps the playlist outside any folder.
    /// </summary>
    [Serializable]
    public class Playlist
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string FolderId = "";
        public bool IsPinned;
        public bool IsSmart;
        public bool MatchAllRules = true;
        public int SortOrder = -1;
        public List<string> TrackIds = new List<string>();
        public List<SmartPlaylistRule> Rules = new List<SmartPlaylistRule>();
    }

    [Serializable]
    public class PlaylistFolder
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public int SortOrder = -1;
    }

    /// <summary>
    /// Field and Operator hold the exact names SmartPlaylistEngine.IsValidRule accepts, for
    /// example Genre Is "Rock" or AddedDays WithinLastDays "30".
    /// </summary>
    [Serializable]
    public class SmartPlaylistRule
    {
        public string Field = "";
        public string Operator = "";
        public string Value = "";
    }

    /// <summary>
    /// A queue kept as track ids only. IsUserSaved marks a named save that history trimming never
    /// removes; SavedUtc is when it was captured, and RepeatMode holds a RepeatMode as an int.
    /// </summary>
    [Serializable]
    public class SavedQueueRecord
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public List<string> TrackIds = new List<string>();
        public string CurrentTrackId = "";
        public DateTime SavedUtc;
        public bool Shuffle;
        public int RepeatMode;
        public bool IsUserSaved;
    }

    /// <summary>
    /// A saved position in one track. TrackTitle is the track's title when the bookmark was made,
    /// shown in the bookmarks list.
    /// </summary>
    [Serializable]
    public class PlaybackBookmark
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string TrackId = "";
        public string TrackTitle = "";
        public double PositionSeconds;
        public string Label = "";
        public string Note = "";
        public DateTime CreatedUtc;
    }

    /// <summary>
    /// The search tabs' kinds; searchKind holds one of these names.
    /// </summary>
    internal static class SearchScope
    {
        public const string Tracks = "Tracks";
    }
}

namespace Veltator.Localfy.Persistence
{
    /// <summary>
    /// The resume record in playback-state.xml. It lives in its own namespace because files that
    /// import NAudio.Wave also see NAudio's PlaybackState enum; the files that read and write this
    /// record name it through a using alias.
    /// </summary>
    [Serializable]
    public class PlaybackState
    {
        public string TrackId = "";
        public double Position;
        public bool Shuffle;
        public int RepeatMode;
    }
}
