/*
 * Declares the main window's shared state used by the partial class files: the loaded catalog, the
 * track and playlist views, the status label, the play queue and its position, and the playback
 * modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NAudio.Wave;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        private Catalog catalog;
        private readonly ListView tracksView;
        private readonly ListBox playlistList;
        private bool homeNeedsRefresh;
        private readonly AnimatedFeedbackLabel status;
        private List<Track> currentQueue = new List<Track>();
        /// <summary>
        /// -1 means no current position, so the queueing methods append instead of inserting after
        /// the current track.
        /// </summary>
        private int queueIndex = -1;
        private string selectedPlaylistId = "";
        private bool shuffle;
        private RepeatMode repeatMode = RepeatMode.Off;
        private string pendingBookmarkTrackId = "";
        private bool showingStatistics;
        private ListView collectionDetailList;
        /// <summary>
        /// The dotted file extensions that IsSupportedAudioDropPath accepts for dropped files.
        /// </summary>
        private static readonly HashSet<string> SupportedAudioDropExtensions = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase, ".mp3", ".wav", ".aif", ".aiff", ".m4a",
            ".mp4", ".aac", ".flac", ".ogg", ".oga", ".wma", ".mpa", ".opus", ".alac",
            ".caf", ".mka");
    }
}
