/*
 * Releases the window's timers, fonts, images, audio engine and media-player COM objects when the
 * main form closes, and ends the short list-selection highlight animations once their time is up.
 * Static helpers supply the album and track sort keys, and small nested classes hold plain data
 * for artwork caching, detail cards, statistics, lyric styling and recovery.
 * LocalTrackMetadataReader creates one Windows Media Player object, opens each file as a media
 * item through late-bound calls, and copies its non-blank tags onto a Track. For most tags it
 * tries the WM/ attribute name first and then a plain name. Its Dispose must be called to release
 * that player.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        private static readonly Guid WmpEventSourceInterfaceId = new Guid("6BF52A51-394A-11D3-B153-00C04F79FAA6");
        private void OnMainFormClosed(object sender, FormClosedEventArgs e)
        {
            DetachPlaybackStateEvents(); timer.Dispose(); volumeSaveTimer.Dispose(); sleepTimerClock.Dispose(); tips.Dispose();
            lyricsAnimationTimer.Stop(); lyricsAnimationTimer.Dispose(); lyricsPlaybackTimer.Stop(); lyricsPlaybackTimer.Dispose();
            trackSelectionTimer.Stop(); trackSelectionTimer.Dispose(); playlistSelectionTimer.Stop(); playlistSelectionTimer.Dispose();
            foreach (Label label in lyricLineLabels) DisposeLyricsLabelFont(label);
            // The per-label fonts are released in the loop above before the shared inactive and
            // active fonts are disposed here. The artwork list is cleared after its images are
            // disposed so it holds no disposed Image objects.
            lyricInactiveFont.Dispose(); lyricActiveFont.Dispose(); foreach (Image img in trackArtworkSources) img.Dispose(); trackArtworkSources.Clear();
            // Each picture box image is disposed and then set to null so the control never paints
            // a disposed bitmap.
            if (playerArtwork.Image != null) { playerArtwork.Image.Dispose(); playerArtwork.Image = null; }
            if (nowPlayingArtwork.Image != null) { nowPlayingArtwork.Image.Dispose(); nowPlayingArtwork.Image = null; }
            ClearArtworkCache();
            // TrackTransitioned is unsubscribed before the engine is disposed so the handler
            // cannot run during teardown, and the field is set to null afterwards.
            if (audioEngine != null) { audioEngine.TrackTransitioned -= OnAudioTrackTransitioned; audioEngine.Dispose(); audioEngine = null; } ProtectedLibraryStorage.CleanupPlaybackCache();
            // Each COM release has its own try block, so a failure while releasing controls still
            // lets media be released. FinalReleaseComObject drops every runtime wrapper reference
            // at once rather than one.
            try { if (controls != null && Marshal.IsComObject(controls)) Marshal.FinalReleaseComObject(controls); } catch {}
            try { if (media != null && Marshal.IsComObject(media)) Marshal.FinalReleaseComObject(media); } catch {}
            controls = null;
            media = null;
        }
        /// <summary>
        /// Repaints the track list on every tick until 135 ms have passed since
        /// trackSelectionStarted, then stops the timer and resets both indices to -1. For example,
        /// a tick at 140 ms stops the timer and still invalidates once, so the list is drawn in its
        /// final state.
        /// </summary>
        private void OnTrackSelectionTimerTick(object sender, EventArgs e)
        {
            if (DateTime.UtcNow.Subtract(trackSelectionStarted).TotalMilliseconds >= 135)
            {
                trackSelectionTimer.Stop();
                trackSelectionFromIndex = trackSelectionToIndex = -1;
            }
            // The IsDisposed check covers a tick that arrives after the control is torn down.
            if (!tracksView.IsDisposed) tracksView.Invalidate();
        }
        /// <summary>
        /// Mirrors the track-list tick for the playlist list, using the same 135 ms limit and the
        /// same final repaint.
        /// </summary>
        private void OnPlaylistSelectionTimerTick(object sender, EventArgs e)
        {
            if (DateTime.UtcNow.Subtract(playlistSelectionStarted).TotalMilliseconds >= 135)
            {
                playlistSelectionTimer.Stop();
                playlistSelectionFromIndex = playlistSelectionToIndex = -1;
            }
            if (!playlistList.IsDisposed) playlistList.Invalidate();
        }
        private static bool HasText(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
        /// <summary>
        /// Gives 0 for a real album and 1 for a blank album or "Unknown album" in any letter case,
        /// so an ascending sort puts named albums first.
        /// </summary>
        private static int GetAlbumSortGroup(Track track)
        {
            return !string.IsNullOrWhiteSpace(track.Album) && !string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }
        /// <summary>
        /// Uses the same test as the sort group. For example, Album "unknown ALBUM" with Title
        /// "Intro" gives the key "Intro" in group 1.
        /// </summary>
        private static string GetAlbumSortKey(Track track)
        {
            return string.IsNullOrWhiteSpace(track.Album) || string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase) ? track.Title : track.Album;
        }
        private static int GetDiscNumber(Track track)
        {
            return track.DiscNumber;
        }
        /// <summary>
        /// A track number of 0 or below becomes int.MaxValue, so in an ascending sort track 3 comes
        /// before an untagged track.
        /// </summary>
        private static int GetTrackNumberSortKey(Track track)
        {
            return track.TrackNumber <= 0 ? int.MaxValue : track.TrackNumber;
        }
        private static DateTime GetAddedDate(Track track)
        {
            return track.Added;
        }
        private static string GetTitle(Track track)
        {
            return track.Title;
        }
        private sealed class ArtworkCacheEntry
        {
            public string Key;
            public string FilePath;
            public Bitmap Bitmap;
            public long ByteSize;
            public bool IsSourceArtwork;
        }

        private sealed class ArtistAlbumDetailEntry
        {
            public Track FirstTrack;
            public List<Track> Tracks;
            public string Title;
            public string Release;
            public string TrackCount;
            public string Type;
        }

        private sealed class CollectionCardEntry
        {
            public string Title;
            public string Subtitle;
            public string DetailKind;
            public string DetailId;
            public Track Track;
            public List<Track> Tracks;
            public bool IsArtist;
        }

        private sealed class StatisticsListCard
        {
            public Panel Panel;
            public Label Heading;
            public Panel Content;
            public DarkScrollBar ScrollBar;
            public Label Empty;
        }

        private sealed class ListeningTrackSummary
        {
            public string Title;
            public string Detail;
            public int Count;
        }

        private sealed class ListeningTrendBucket
        {
            public string Label;
            public double Value;
        }

        private sealed class LyricStyleTransition
        {
            public int Index;
            public Color StartColor;
            public Color TargetColor;
            public float StartSize;
            public float TargetSize;
            public FontStyle StartStyle;
            public FontStyle TargetStyle;
        }

        private sealed class LocalTrackMetadataReader : IDisposable
        {
            private object player;

            public LocalTrackMetadataReader()
            {
                try
                {
                    // If the ProgID is not registered, or creating the object throws, player stays
                    // null and every Read becomes a no-op.
                    Type playerType = Type.GetTypeFromProgID("WMPlayer.OCX");
                    if (playerType != null)
                        player = Activator.CreateInstance(playerType);
                }
                catch
                {
                    player = null;
                }
            }

            public void Read(string path, Track track)
            {
                // Returns without changing the track when no player exists or no track was given.
                if (player == null || track == null) return;
                object item = null;
                // Any exception ends reading early and keeps whatever tags were already copied.
                // The finally block always releases the media item.
                try
                {
                    item = player.GetType().InvokeMember("newMedia", System.Reflection.BindingFlags.InvokeMethod, null, player, new object[] { path });
                    // The helper returns the attribute text trimmed, or "" if the call throws, so
                    // a missing attribute counts the same as a blank one.
                    Func<string, string> readAttribute = key =>
                    {
                        try { return Convert.ToString(item.GetType().InvokeMember("getItemInfo", System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { key })).Trim(); }
                        catch { return ""; }
                    };
                    string title = readAttribute("Title"), artist = readAttribute("Author"), album = readAttribute("Album");
                    // Title, artist and album are overwritten only by non-blank values, so
                    // existing values survive untagged files.
                    if (!string.IsNullOrWhiteSpace(title)) track.Title = title;
                    if (!string.IsNullOrWhiteSpace(artist)) track.Artist = artist;
                    if (!string.IsNullOrWhiteSpace(album)) track.Album = album;
                    string albumArtist = readAttribute("WM/AlbumArtist");
                    if (string.IsNullOrWhiteSpace(albumArtist)) albumArtist = readAttribute("Album Artist");
                    if (!string.IsNullOrWhiteSpace(albumArtist)) track.AlbumArtist = albumArtist;
                    string genre = readAttribute("WM/Genre");
                    if (string.IsNullOrWhiteSpace(genre)) genre = readAttribute("Genre");
                    if (!string.IsNullOrWhiteSpace(genre)) track.Genre = genre;
                    int year = ParseLeadingInteger(readAttribute("WM/Year"));
                    if (year == 0) year = ParseLeadingInteger(readAttribute("Year"));
                    // The "Year" name is tried only when "WM/Year" parses to 0. A year is stored
                    // only within 1000 to 9999, so a parsed 0 or 99 leaves Year unchanged.
                    if (year >= 1000 && year <= 9999) track.Year = year;
                    // Unlike Year, the track number is always assigned, so it becomes 0 when
                    // neither attribute parses. Disc number below works the same way.
                    track.TrackNumber = ParseLeadingInteger(readAttribute("WM/TrackNumber"));
                    if (track.TrackNumber == 0) track.TrackNumber = ParseLeadingInteger(readAttribute("Track Number"));
                    track.DiscNumber = ParseLeadingInteger(readAttribute("WM/PartOfSet"));
                    if (track.DiscNumber == 0) track.DiscNumber = ParseLeadingInteger(readAttribute("Disc Number"));
                    // Three attribute names are tried in order, and the first non-blank one is
                    // used even if it then fails to parse.
                    string trackGain = readAttribute("replaygain_track_gain");
                    if (string.IsNullOrWhiteSpace(trackGain)) trackGain = readAttribute("ReplayGain Track Gain");
                    if (string.IsNullOrWhiteSpace(trackGain)) trackGain = readAttribute("WM/ReplayGainTrackGain");
                    double parsedTrackGain;
                    // The flag and decibel value are set only when parsing succeeds. Otherwise any
                    // earlier HasTrackReplayGain state is left untouched, and album gain below
                    // follows the same rule.
                    if (ReplayGainPolicy.TryParseDecibels(trackGain, out parsedTrackGain)) { track.HasTrackReplayGain = true; track.TrackReplayGainDb = parsedTrackGain; }
                    string albumGain = readAttribute("replaygain_album_gain");
                    if (string.IsNullOrWhiteSpace(albumGain)) albumGain = readAttribute("ReplayGain Album Gain");
                    if (string.IsNullOrWhiteSpace(albumGain)) albumGain = readAttribute("WM/ReplayGainAlbumGain");
                    double parsedAlbumGain;
                    if (ReplayGainPolicy.TryParseDecibels(albumGain, out parsedAlbumGain)) { track.HasAlbumReplayGain = true; track.AlbumReplayGainDb = parsedAlbumGain; }
                }
                catch { }
                finally { ReleaseComObject(item); }
            }

            /// <summary>
            /// After Dispose the player is null, so later Read calls return immediately.
            /// </summary>
            public void Dispose()
            {
                ReleaseComObject(player);
                player = null;
            }

            /// <summary>
            /// Errors during release are swallowed so that cleanup in finally blocks and in Dispose
            /// cannot throw.
            /// </summary>
            private static void ReleaseComObject(object value)
            {
                try
                {
                    if (value != null && Marshal.IsComObject(value))
                        Marshal.FinalReleaseComObject(value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Pairs a track's current path, file name and source path with the Old values, plus an old
        /// lyrics path.
        /// </summary>
        private sealed class RecoveryChange
        {
            public Track Track;
            public string Path;
            public string FileName;
            public string SourcePath;
            public string OldPath;
            public string OldFileName;
            public string OldSourcePath;
            public string OldLyricsPath;
        }
    }
}
