/*
 * Builds the right-click menus for track rows and cards, and runs the repair and metadata flows
 * those menus and the library health dialog start. Missing files are restored by hashing candidate
 * files and comparing them with each track's stored hash. Both the single-file relink and the
 * folder scan build a RecoveryPreviewPlan, show it, and pass the rows the user ticks to
 * ApplyRecoveryPreview, which checks each source again before changing anything. Album details
 * from an online lookup are applied to every track of the album at once. In both repair and album
 * flows, the old track fields are captured first and restored if SaveCatalog throws, so the
 * in-memory catalog and the saved one stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Vorbis;
using Concentus.Oggfile;
using Concentus.Structs;

namespace Veltator.Localfy
{
    sealed partial class MainForm : Form
    {
        // Every recovery operation runs in memory first and commits one validated catalog save.
        private ContextMenuStrip CreateTrackMenu()
        {
            // Builds the menu once; the Opening handlers below recompute labels, enabled states
            // and the playlist submenu each time it opens, so they follow the current selection
            // and catalog.
            ContextMenuStrip m = new ContextMenuStrip { BackColor = Panel, ForeColor = UiText, ShowImageMargin = false, Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors()) };
            m.Items.Add("Play", null, delegate { PlaySelected(); });
            m.Items.Add("Play next", null, delegate { QueueSelected(true); });
            m.Items.Add("Add to queue", null, delegate { QueueSelected(false); });
            // Radio from a track passes the track's Id plus the track itself, while artist and
            // album radio pass only the name as the key.
            m.Items.Add("Start Local Radio from this track…", null, delegate { Track t = SelectedTrack(); if (t != null) ShowLocalRadio("Track", t.Id, t); });
            m.Items.Add("Start Local Radio from this artist…", null, delegate { Track t = SelectedTrack(); if (t != null) ShowLocalRadio("Artist", t.Artist, null); });
            m.Items.Add("Start Local Radio from this album…", null, delegate { Track t = SelectedTrack(); if (t != null) ShowLocalRadio("Album", t.Album, null); });
            ToolStripMenuItem favorite = new ToolStripMenuItem("Add to Liked Songs");
            favorite.Click += delegate { Track t = SelectedTrack(); if (t != null) ToggleFavorite(t); };
            m.Opening += delegate { Track t = SelectedTrack(); favorite.Text = t != null && t.IsFavorite ? "Remove from Liked Songs" : "Add to Liked Songs"; };
            m.Items.Add(favorite);
            m.Items.Add("Find album details and cover online…", null, delegate { Track t = SelectedTrack(); if (t != null) LookupAlbumOnline(t); });

            ToolStripMenuItem locate = new ToolStripMenuItem("Locate missing file…", null, delegate { RelinkSelectedTrack(); });
            // Enabled only for a track whose path is blank or no longer exists on disk.
            m.Opening += delegate { Track t = SelectedTrack(); locate.Enabled = t != null && (String.IsNullOrWhiteSpace(t.Path) || !File.Exists(t.Path)); };
            m.Items.Add(locate);

            ToolStripMenuItem artist = new ToolStripMenuItem("Open artist");
            artist.Click += delegate
            {
                Track t = SelectedTrack();
                if (t == null) return;
                // Collects every catalog track with the same artist, ignoring case; the first one
                // becomes the detail view's representative track.
                List<Track> tracks = catalog.Tracks.Where(item => String.Equals(item.Artist, t.Artist, StringComparison.OrdinalIgnoreCase)).ToList();
                if (tracks.Count == 0) return;
                ShowCollection("Artists");
                OpenCollectionDetail("Artist", t.Artist, t.Artist, tracks[0], tracks, "");
            };

            ToolStripMenuItem album = new ToolStripMenuItem("Open album");
            album.Click += delegate { OpenAlbumForTrack(SelectedTrack()); };

            m.Items.Add(artist);
            m.Items.Add(album);
            m.Items.Add("Edit track details", null, delegate { EditSelected(); });

            ToolStripMenuItem bulkEdit = new ToolStripMenuItem("Bulk edit selected tracks…", null, delegate { BulkEditSelected(); });
            // Bulk edit needs at least two selected tracks; with one or none it stays disabled.
            m.Opening += delegate { bulkEdit.Enabled = SelectedTracks().Count > 1; };
            m.Items.Add(bulkEdit);

            ToolStripMenuItem add = new ToolStripMenuItem("Add to playlist");
            m.Opening += delegate
            {
                // Rebuilt on every opening so added or renamed playlists appear; smart playlists
                // are left out, and the item is disabled when no other playlist exists.
                add.DropDownItems.Clear();
                foreach (Playlist playlist in catalog.Playlists.Where(item => !item.IsSmart))
                {
                    add.DropDownItems.Add(playlist.Name, null, delegate { AddSelectedToPlaylist(playlist); });
                }
                add.Enabled = catalog.Playlists.Any(item => !item.IsSmart);
            };
            m.Items.Add(add);
            m.Items.Add("Remove from Localfy", null, delegate { RemoveSelected(); });
            return m;
        }

        private void RelinkSelectedTrack() { RelinkTrack(SelectedTrack()); }

        /// <summary>
        /// Lets the user point at a file for one track and links it only when its content hash
        /// equals the track's stored hash.
        /// </summary>
        private void RelinkTrack(Track track)
        {
            if (track == null) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Locate the original audio file";
                dialog.Filter = "Audio files|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string chosenHash = HashFile(dialog.FileName);
                    // A track with no stored hash can never be relinked here, because there is
                    // nothing to compare the chosen file with.
                    if (String.IsNullOrWhiteSpace(track.Hash) || !String.Equals(chosenHash, track.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this, "That file does not match the imported track. Choose the same audio file that was originally added.", "File does not match", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    RecoveryPreviewPlan plan = new RecoveryPreviewPlan();
                    // A one-row plan, so the same preview dialog and apply path as the folder scan
                    // are reused; the file is linked in place, not copied.
                    plan.Rows.Add(new RecoveryPreviewRow { Track = track, SourcePath = Path.GetFullPath(dialog.FileName), DestinationPath = "Use original file · no audio copy", Status = "Exact content match · ready to link", IsMatch = true });
                    using (RecoveryPreviewForm preview = new RecoveryPreviewForm(plan))
                    {
                        if (DialogMotion.ShowDialog(preview, this) != DialogResult.OK) return;
                        string relinkError;
                        int linked = ApplyRecoveryPreview(plan, preview.SelectedTrackIds, out relinkError);
                        // Turning the error string into an exception sends it to the catch below,
                        // which shows one error box for hashing, preview and save failures alike.
                        if (!String.IsNullOrWhiteSpace(relinkError)) throw new IOException(relinkError);
                        status.Text = linked == 1 ? "Track linked to its original file" : "No tracks linked";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Localfy could not restore this track.\r\n\r\n" + ex.GetBaseException().Message, "Could not locate track", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reopens the health dialog after every relink or folder repair, so the lists shown always
        /// reflect the catalog after the last change.
        /// </summary>
        private void ShowLibraryHealth()
        {
            while (true)
            {
                // Recomputed on each pass; a track counts as missing when its path is blank or the
                // file is gone.
                List<Track> missing = catalog.Tracks.Where(item => String.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path)).ToList();
                List<DuplicateGroup> duplicateGroups = LibraryIntelligence.FindDuplicateGroups(catalog.Tracks);
                using (LibraryHealthForm form = new LibraryHealthForm(missing, duplicateGroups))
                {
                    DialogResult result = DialogMotion.ShowDialog(form, this);
                    if (result == DialogResult.Yes && form.SelectedMissingTrack != null)
                    {
                        // Yes with a chosen track means a single relink; the dialog is then
                        // rebuilt whether or not it succeeded.
                        RelinkTrack(form.SelectedMissingTrack);
                        continue;
                    }
                    // Retry with a chosen folder means a folder scan; cancelling the preview also
                    // returns to the health dialog.
                    if (result == DialogResult.Retry && !String.IsNullOrWhiteSpace(form.SelectedFolder))
                    {
                        RecoveryPreviewPlan plan = BuildRecoveryPreview(form.SelectedFolder);
                        using (RecoveryPreviewForm preview = new RecoveryPreviewForm(plan))
                        {
                            if (DialogMotion.ShowDialog(preview, this) != DialogResult.OK) continue;
                            string error;
                            int recovered = ApplyRecoveryPreview(plan, preview.SelectedTrackIds, out error);
                            // On error ApplyRecoveryPreview has committed nothing, so the warning
                            // says the catalog was not changed.
                            if (!String.IsNullOrWhiteSpace(error)) MessageBox.Show(this, "Localfy did not change the catalog.\r\n\r\n" + error, "Repair was not committed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else status.Text = recovered + (recovered == 1 ? " missing track linked" : " missing tracks linked");
                        }
                        continue;
                    }
                    // Any other result, or Yes or Retry without a selection, closes the loop.
                    break;
                }
            }
        }

        /// <summary>
        /// Scans a folder for files whose content hash equals the stored hash of a missing track,
        /// and returns one preview row per missing track, matched or not.
        /// </summary>
        private RecoveryPreviewPlan BuildRecoveryPreview(string folder)
        {
            RecoveryPreviewPlan plan = new RecoveryPreviewPlan();
            List<Track> missing = catalog.Tracks.Where(item => String.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path)).ToList();
            // Only valid SHA-256 hashes, upper-cased so the ordinal set and dictionary below match
            // regardless of the case they were stored in.
            HashSet<string> needed = new HashSet<string>(missing.Where(item => LibraryIntelligence.IsSha256(item.Hash)).Select(item => item.Hash.ToUpperInvariant()), StringComparer.Ordinal);
            Dictionary<string, List<string>> sourcesByHash = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Folders that cannot be opened are counted in the plan's Inaccessible field rather
            // than stopping the scan.
            List<string> files = EnumerateImportFiles(new[] { folder }, ref plan.Inaccessible);
            string[] audioExtensions = new[] { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma" };
            foreach (string file in files)
            {
                // Only files with these audio extensions are hashed; the check is done on the
                // lower-cased extension so ".MP3" also counts.
                if (!audioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                try
                {
                    // A file that fails to hash only adds one to Unreadable; the scan goes on with
                    // the next file.
                    string hash = HashFile(file).ToUpperInvariant();
                    // Only hashes some missing track needs are kept, so the dictionary holds at
                    // most one entry per missing hash.
                    if (!needed.Contains(hash)) continue;
                    List<string> sources;
                    if (!sourcesByHash.TryGetValue(hash, out sources)) sourcesByHash[hash] = sources = new List<string>();
                    sources.Add(file);
                }
                catch { plan.Unreadable++; }
            }
            foreach (Track track in missing)
            {
                string hash = (track.Hash ?? "").ToUpperInvariant();
                RecoveryPreviewRow row = new RecoveryPreviewRow { Track = track };
                List<string> sources;
                // The row is a match only when the track has a valid hash and at least one scanned
                // file had that hash.
                if (LibraryIntelligence.IsSha256(hash) && sourcesByHash.TryGetValue(hash, out sources) && sources.Count > 0)
                {
                    // With several identical files the choice is stable: paths sorted ignoring
                    // case, first taken, so "a.mp3" wins over "B.mp3".
                    row.SourcePath = sources.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).First();
                    // Relink to the exact original file; no second audio copy is stored
                    // merely to tidy up a missing-file repair.
                    row.DestinationPath = "Use original file · no audio copy";
                    row.Status = sources.Count > 1 ? "Exact match · multiple files found" : "Exact content match";
                    row.IsMatch = true;
                }
                else row.Status = LibraryIntelligence.IsSha256(hash) ? "No exact content match found" : "Track has no stored content hash";
                plan.Rows.Add(row);
            }
            return plan;
        }

        /// <summary>
        /// Commits the ticked, matched rows of a plan in one catalog save and returns how many
        /// tracks were linked, or 0 with error set.
        /// </summary>
        private int ApplyRecoveryPreview(RecoveryPreviewPlan plan, IList<string> selectedIds, out string error)
        {
            error = "";
            // Nothing selected is not an error: it returns 0 with an empty error, which callers
            // report as no tracks linked.
            if (plan == null || selectedIds == null || selectedIds.Count == 0) return 0;
            List<RecoveryChange> changes = new List<RecoveryChange>();
            try
            {
                // Rows are found by track Id; rows not ticked, without a match or without a track
                // are skipped.
                foreach (RecoveryPreviewRow row in plan.Rows.Where(item => item.IsMatch && item.Track != null && selectedIds.Contains(item.Track.Id)))
                {
                    Track track = catalog.Tracks.FirstOrDefault(item => item.Id == row.Track.Id);
                    // Checks each source again against the catalog track's current hash before any
                    // track is changed, so one file changed since preview aborts the whole batch
                    // with nothing changed.
                    if (track == null || !LibraryIntelligence.IsSha256(track.Hash) || !FileMatchesHash(row.SourcePath, track.Hash)) throw new IOException("A selected source changed after preview. Run the scan again before repairing.");
                    string path = Path.GetFullPath(row.SourcePath);
                    changes.Add(new RecoveryChange { Track = track, Path = path, FileName = Path.GetFileName(path), SourcePath = path });
                }
                // All rows were checked and none was selected and matched, so no save is made.
                if (changes.Count == 0) return 0;
                foreach (RecoveryChange change in changes)
                {
                    // Old values, lyrics path included, are saved before assignment because
                    // TryAssociateSidecarLyrics may replace LyricsPath.
                    change.OldPath = change.Track.Path;
                    change.OldFileName = change.Track.FileName;
                    change.OldSourcePath = change.Track.SourcePath;
                    change.OldLyricsPath = change.Track.LyricsPath;
                    change.Track.Path = change.Path;
                    change.Track.FileName = change.FileName;
                    change.Track.SourcePath = change.SourcePath;
                    TryAssociateSidecarLyrics(change.Track, change.SourcePath);
                }
                // A failed save puts every changed track back as it was and rethrows, so the outer
                // catch reports the error and returns 0.
                try { SaveCatalog(); }
                catch
                {
                    foreach (RecoveryChange change in changes) { change.Track.Path = change.OldPath; change.Track.FileName = change.OldFileName; change.Track.SourcePath = change.OldSourcePath; change.Track.LyricsPath = change.OldLyricsPath; }
                    throw;
                }
                // Only after a successful save are the home view and the track list refreshed.
                homeNeedsRefresh = true;
                RefreshTracks();
                return changes.Count;
            }
            catch (Exception ex) { error = ex.GetBaseException().Message; return 0; }
        }

        /// <summary>
        /// Finds duplicate groups, shows them for review, and reports the count taken before the
        /// dialog opened.
        /// </summary>
        private void ShowDuplicateReview()
        {
            List<DuplicateGroup> groups = LibraryIntelligence.FindDuplicateGroups(catalog.Tracks);
            using (DuplicateReviewForm form = new DuplicateReviewForm(groups)) DialogMotion.ShowDialog(form, this);
            status.Text = groups.Count == 0 ? "No duplicate candidates found" : groups.Count + (groups.Count == 1 ? " duplicate group to review" : " duplicate groups to review");
        }

        // These helpers bridge cards, the track grid and menus without adding another
        // visual vocabulary: they expose the same dark Localfy menu and metadata rules.

        private ContextMenuStrip CreateCardMenu(string label, Track track, List<Track> queue)
        {
            ContextMenuStrip m = new ContextMenuStrip { BackColor = Panel, ForeColor = UiText, ShowImageMargin = false, Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors()) };
            // The play queue is the given list, else just the card's track, else an empty list
            // when the card has no track.
            List<Track> cardTracks = queue ?? (track == null ? new List<Track>() : new List<Track> { track }); m.Items.Add("Play", null, delegate { PlayTrack(track, cardTracks); }); m.Items.Add("Play next", null, delegate { QueueTrack(track, true); }); m.Items.Add("Add to queue", null, delegate { QueueTrack(track, false); });
            ToolStripMenuItem favorite = new ToolStripMenuItem("Add to Liked Songs");
            favorite.Click += delegate { ToggleFavorite(track); };
            m.Opening += delegate { favorite.Text = track != null && track.IsFavorite ? "Remove from Liked Songs" : "Add to Liked Songs"; };
            m.Items.Add(favorite);
            // Online lookup and editing both need a concrete track, so cards without one do not
            // show them.
            if (track != null)
            {
                ToolStripMenuItem online = new ToolStripMenuItem("Find album details and cover online…");
                online.Click += delegate { LookupAlbumOnline(track); };
                m.Items.Add(online);
            }
            if (track != null) m.Items.Add("Edit track details", null, delegate { EditTrackDetails(track); });
            ToolStripMenuItem add = new ToolStripMenuItem("Add to playlist");
            // Same playlist submenu rebuild as the track menu, but the item is never disabled, so
            // it may open empty.
            m.Opening += delegate
            {
                add.DropDownItems.Clear();
                foreach (Playlist playlist in catalog.Playlists.Where(item => !item.IsSmart))
                {
                    add.DropDownItems.Add(playlist.Name, null, delegate { AddToPlaylist(cardTracks, playlist); });
                }
            };
            m.Items.Add(add);
            m.Items.Add("Create playlist…", null, delegate { CreatePlaylist(); }); return m;
        }

        /// <summary>
        /// Returns every catalog track of the same album and album artist, both compared ignoring
        /// case.
        /// </summary>
        private List<Track> GetAlbumTracks(Track track)
        {
            if (track == null) return new List<Track>();
            // A blank or "Unknown album" name would join unrelated tracks, so only the track
            // itself is returned.
            if (String.IsNullOrWhiteSpace(track.Album) || String.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase)) return new List<Track> { track };
            // Album artist falls back to the track artist on both sides: a track with empty
            // AlbumArtist and Artist "X" on album "Blue" matches any "blue" track whose album
            // artist, or artist when empty, is "x".
            string albumArtist = String.IsNullOrWhiteSpace(track.AlbumArtist) ? track.Artist : track.AlbumArtist;
            return catalog.Tracks.Where(item => { string candidateArtist = String.IsNullOrWhiteSpace(item.AlbumArtist) ? item.Artist : item.AlbumArtist; return String.Equals(item.Album, track.Album, StringComparison.OrdinalIgnoreCase) && String.Equals(candidateArtist, albumArtist, StringComparison.OrdinalIgnoreCase); }).ToList();
        }

        private void LookupAlbumOnline(Track track)
        {
            if (track == null) return;
            // Without a real album name the track title is used as the search term.
            string album = String.IsNullOrWhiteSpace(track.Album) || String.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase) ? track.Title : track.Album;
            string artist = String.IsNullOrWhiteSpace(track.AlbumArtist) ? track.Artist : track.AlbumArtist;
            using (OnlineAlbumLookupForm lookup = new OnlineAlbumLookupForm(album, artist))
            {
                if (DialogMotion.ShowDialog(lookup, this) != DialogResult.OK || lookup.SelectedMatch == null) return;
                // The chosen release is applied to the whole local album, not just the clicked
                // track.
                ApplyOnlineAlbumMatch(GetAlbumTracks(track), lookup.SelectedMatch, lookup.SelectedCoverBytes, lookup.SelectedCoverExtension);
            }
        }

        // Apply a reviewed MusicBrainz release to a complete local album.
        // Artwork is always an explicit cover the user selected in the dialog.
        private void ApplyOnlineAlbumMatch(List<Track> albumTracks, OnlineAlbumMatch match, byte[] coverBytes, string coverExtension)
        {
            if (albumTracks == null || albumTracks.Count == 0 || match == null) return;
            // Drops nulls and tracks no longer in the catalog, matching by Id ignoring case; if
            // none remain nothing happens.
            List<Track> tracks = albumTracks.Where(item => item != null && catalog.Tracks.Any(current => String.Equals(current.Id, item.Id, StringComparison.OrdinalIgnoreCase))).Distinct().ToList();
            if (tracks.Count == 0) return;
            string newArtworkPath = "";
            try
            {
                // A cover is optional; with no bytes only the text fields change and artwork paths
                // stay as they are.
                if (coverBytes != null && coverBytes.Length > 0)
                {
                    string normalizedExtension; int coverWidth, coverHeight; string coverMessage;
                    if (!OnlineAlbumLookupService.TryValidateCover(coverBytes, out normalizedExtension, out coverWidth, out coverHeight, out coverMessage)) throw new InvalidDataException("The selected cover could not be safely used: " + coverMessage);
                    // The extension returned by the check replaces the one the dialog gave.
                    coverExtension = normalizedExtension;
                    // The artwork folder is created if absent, then its path is checked by
                    // EnsureNoReparsePointsInDirectoryChain before writing.
                    string artworkFolder = Path.Combine(root, "Artwork"); Directory.CreateDirectory(artworkFolder); EnsureNoReparsePointsInDirectoryChain(artworkFolder);
                    newArtworkPath = Path.Combine(artworkFolder, "online-" + Guid.NewGuid().ToString("N") + coverExtension);
                    // Bytes go to a uniquely named temporary file first, with CreateNew so an
                    // existing file is never overwritten, and are flushed to disk before the move.
                    string partialPath = newArtworkPath + ".tmp-" + Guid.NewGuid().ToString("N");
                    try { using (FileStream output = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(coverBytes, 0, coverBytes.Length); output.Flush(true); } RejectReparsePointFile(partialPath); File.Move(partialPath, newArtworkPath); }
                    finally { try { if (File.Exists(partialPath)) File.Delete(partialPath); } catch { } }
                }
                // Only a four-digit year from 1000 to 9999 is written, so a missing or partial
                // year leaves each track's Year as it was.
                int matchedYear = match.FirstReleaseYear;
                // Snapshot of every field the loop below may change, taken before any change, so a
                // failed save can restore them all.
                List<OnlineAlbumTrackSnapshot> undo = tracks.Select(item => new OnlineAlbumTrackSnapshot { Track = item, Album = item.Album, AlbumArtist = item.AlbumArtist, AlbumType = item.AlbumType, FirstReleaseDate = item.AlbumFirstReleaseDate, ReleaseGroupId = item.MusicBrainzReleaseGroupId, Year = item.Year, ArtworkPath = item.ArtworkPath }).ToList();
                try
                {
                    foreach (Track track in tracks)
                    {
                        track.Album = match.Title;
                        if (!String.IsNullOrWhiteSpace(match.Artist)) track.AlbumArtist = match.Artist;
                        if (matchedYear >= 1000 && matchedYear <= 9999) track.Year = matchedYear;
                        if (!String.IsNullOrWhiteSpace(match.PrimaryType)) track.AlbumType = match.PrimaryType;
                        // Release date and release group Id are always replaced, with empty
                        // strings when the match has none.
                        track.AlbumFirstReleaseDate = match.FirstReleaseDate ?? "";
                        track.MusicBrainzReleaseGroupId = match.ReleaseGroupId ?? "";
                        if (!String.IsNullOrWhiteSpace(newArtworkPath)) track.ArtworkPath = newArtworkPath;
                    }
                    SaveCatalog();
                }
                catch { foreach (OnlineAlbumTrackSnapshot item in undo) { item.Track.Album = item.Album; item.Track.AlbumArtist = item.AlbumArtist; item.Track.AlbumType = item.AlbumType; item.Track.AlbumFirstReleaseDate = item.FirstReleaseDate; item.Track.MusicBrainzReleaseGroupId = item.ReleaseGroupId; item.Track.Year = item.Year; item.Track.ArtworkPath = item.ArtworkPath; } throw; }
                // Clears cached images for the old artwork paths, which the tracks no longer point
                // to once a new cover is set.
                foreach (OnlineAlbumTrackSnapshot item in undo) InvalidateArtworkCache(item.ArtworkPath);
                homeNeedsRefresh = true;
                nowPlayingNeedsRefresh = true;
                // When an album detail view is open its title and artist follow the new values
                // before it is rebuilt.
                if (showingCollection && String.Equals(collectionDetailKind, "Album", StringComparison.OrdinalIgnoreCase))
                {
                    collectionDetailTitle = match.Title;
                    if (!String.IsNullOrWhiteSpace(match.Artist)) collectionDetailArtist = match.Artist;
                    RefreshCollectionDetail();
                }
                RefreshTracks();
                Track playing = CurrentTrack();
                // Only if the playing track was part of this album is the player's artwork
                // reloaded.
                if (playing != null && tracks.Any(item => String.Equals(item.Id, playing.Id, StringComparison.OrdinalIgnoreCase))) UpdatePlayerArtwork(playing);
                status.Text = "Album details updated from MusicBrainz" + (String.IsNullOrWhiteSpace(newArtworkPath) ? " · no cover was applied" : " · cover saved to this profile");
            }
            catch (Exception ex)
            {
                // The new cover file is deleted on any failure so no unused image stays in the
                // Artwork folder.
                if (!String.IsNullOrWhiteSpace(newArtworkPath)) { try { if (File.Exists(newArtworkPath)) File.Delete(newArtworkPath); } catch { } }
                MessageBox.Show(this, "Localfy could not apply these album details. Your audio files were not changed.\r\n\r\n" + ex.GetBaseException().Message, "Album update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
