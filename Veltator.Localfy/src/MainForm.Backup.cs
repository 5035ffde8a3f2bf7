/*
 * Backs up the music library to a ZIP and restores the library from one. A backup snapshots the
 * catalog, writes it as catalog.xml and adds each track's hash-verified audio once, plus playback
 * state, artwork, lyrics and, when some audio is missing, a notes file. It writes everything to a
 * staging file and only then swaps that file into place. A restore checks and extracts the archive
 * into a temp stage and saves a safety backup of the current library. It then adds the staged
 * files to managed folders without overwriting anything, and finally swaps in the restored
 * catalog, theme and playback settings. Every file and directory touched is first checked for
 * reparse points, so nothing is read or written through a link.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using NAudio.Wave;
using PlaybackState = Veltator.Localfy.Persistence.PlaybackState;
using Concentus;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// keepAvailableAssetsWhenTracksAreMissing decides whether a track with no readable,
        /// matching audio fails the whole backup (false) or is only listed in
        /// restore-safety-notes.txt (true). RestoreFromArchive passes true for its safety snapshot.
        /// </summary>
        private void CreateBackupArchive(string path, bool keepAvailableAssetsWhenTracksAreMissing)
        {
            // The staging file sits beside the target, so File.Replace or File.Move in the last
            // step stays on one volume. The random suffix keeps concurrent or leftover attempts
            // apart, and the finally block deletes it whenever the swap did not happen.
            string staging = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // Snapshot the catalog first so the ZIP cannot shift while it
                // is being written. Copy only the verified audio file referenced
                // by each track; shared caches and orphaned staging files are
                // not included.
                Dictionary<string, string> sourceByTrackId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // All three maps are keyed by track Id (null becomes ""). Their entries are filled
                // together, so a track is either in all three or in none.
                Dictionary<string, string> entryNameByTrackId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> hashByTrackId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<Track> unavailableTracks = new List<Track>();
                string[] audioExtensions = new string[] { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma" };
                // Track.Path is tried first and SourcePath second, with blank and case-insensitive
                // duplicate values dropped. The first existing, non-linked file whose hash fits
                // wins.
                foreach (Track track in catalog.Tracks)
                {
                    string chosenPath = "";
                    string chosenHash = "";
                    foreach (string candidate in new[] { track.Path, track.SourcePath }
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (!File.Exists(candidate)) continue;
                        try
                        {
                            RejectReparsePointFile(candidate);
                            string candidateHash = HashFile(candidate);
                            // A candidate is only rejected for a hash mismatch when the stored
                            // hash is a valid SHA-256 value. With a blank or malformed stored
                            // hash, the first readable file is accepted, and its computed hash
                            // becomes the one recorded.
                            if (LibraryIntelligence.IsSha256(track.Hash) &&
                                !string.Equals(candidateHash, track.Hash, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            chosenPath = Path.GetFullPath(candidate);
                            chosenHash = candidateHash;
                            break;
                        }
                        catch { }
                    }

                    if (string.IsNullOrWhiteSpace(chosenPath))
                    {
                        unavailableTracks.Add(track);
                        continue;
                    }

                    // The entry extension comes from FileName when it is a known audio type, and
                    // otherwise from the chosen file. For example, FileName "Song.MP3" gives
                    // ".mp3". FileName "Song" with chosen file "x.flac" gives ".flac". If neither
                    // is known, the backup stops.
                    string extension = Path.GetExtension(track.FileName ?? "").ToLowerInvariant();
                    if (!audioExtensions.Contains(extension))
                    {
                        extension = Path.GetExtension(chosenPath).ToLowerInvariant();
                    }
                    if (!audioExtensions.Contains(extension))
                    {
                        throw new InvalidDataException("Localfy cannot identify the audio format for " + (track.Title ?? track.FileName ?? "a library track") + ".");
                    }

                    sourceByTrackId[track.Id ?? ""] = chosenPath;
                    // The entry name is hash plus extension, for example "<hash>.mp3". Tracks with
                    // identical audio therefore share one entry, and a restore can verify content
                    // by name.
                    entryNameByTrackId[track.Id ?? ""] = chosenHash + extension;
                    hashByTrackId[track.Id ?? ""] = chosenHash;
                }

                // All tracks are checked before anything is written. A strict backup therefore
                // fails before the staging ZIP exists, and the error names only the first missing
                // track.
                if (unavailableTracks.Count > 0 && !keepAvailableAssetsWhenTracksAreMissing)
                {
                    throw new FileNotFoundException("Localfy cannot make a complete backup because this track is missing: " + unavailableTracks[0].Title + ". Locate the file or remove the track, then retry.");
                }

                Catalog metadataSnapshot;
                using (MemoryStream snapshot = new MemoryStream())
                {
                    // Serializing and deserializing the catalog makes an independent copy. Paths
                    // can then be rewritten for the archive without changing the live catalog,
                    // which the loop below still reads for real file locations.
                    new XmlSerializer(typeof(Catalog)).Serialize(snapshot, catalog);
                    snapshot.Position = 0;
                    metadataSnapshot = DeserializeXml<Catalog>(snapshot);
                }
                // Each artwork file gets one entry, named after the file. A name that artwork from
                // another folder already took gets a number, so "cover.jpg" becomes "cover-2.jpg".
                Dictionary<string, string> artworkEntryByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Track track in metadataSnapshot.Tracks)
                {
                    string entryName;
                    if (!string.IsNullOrWhiteSpace(track.ArtworkPath) && File.Exists(track.ArtworkPath))
                    {
                        string fullArtworkPath = Path.GetFullPath(track.ArtworkPath);
                        if (!artworkEntryByPath.TryGetValue(fullArtworkPath, out string artworkEntry))
                        {
                            artworkEntry = Path.GetFileName(fullArtworkPath);
                            for (int number = 2; artworkEntryByPath.Values.Contains(artworkEntry, StringComparer.OrdinalIgnoreCase); number++)
                                artworkEntry = Path.GetFileNameWithoutExtension(fullArtworkPath) + "-" + number + Path.GetExtension(fullArtworkPath);
                            artworkEntryByPath[fullArtworkPath] = artworkEntry;
                        }
                        // RestoreFromArchive matches artwork by the file name of this path.
                        track.ArtworkPath = "Artwork/" + artworkEntry;
                    }
                    // Tracks without available audio keep their original paths and hash in the
                    // snapshot. On restore, ExtractAndValidateBackup falls back to that path on
                    // this PC if it lies inside the managed music folder.
                    if (!entryNameByTrackId.TryGetValue(track.Id ?? "", out entryName)) continue;
                    // Path and SourcePath become archive-relative "Music/<entry>".
                    // ExtractAndValidateBackup and RestoreFromArchive look tracks up by
                    // Path.GetFileName of this value.
                    track.Path = "Music/" + entryName;
                    track.SourcePath = track.Path;
                    track.Hash = hashByTrackId[track.Id ?? ""];
                }

                using (ZipArchive archive = ZipFile.Open(staging, ZipArchiveMode.Create))
                {
                    ZipArchiveEntry catalogEntry = archive.CreateEntry("catalog.xml", CompressionLevel.Optimal);
                    using (Stream output = catalogEntry.Open())
                    {
                        new XmlSerializer(typeof(Catalog)).Serialize(output, metadataSnapshot);
                    }

                    if (File.Exists(playbackStatePath))
                    {
                        RejectReparsePointFile(playbackStatePath);
                        // Playback state is copied as-is. On restore, it is only applied if its
                        // TrackId exists in the restored catalog.
                        archive.CreateEntryFromFile(playbackStatePath, "playback-state.xml");
                    }

                    // Keep identical audio only once in the ZIP.
                    HashSet<string> packagedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> packagedArtwork = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Iterates the live catalog because it holds the real source, artwork and
                    // lyrics paths. The dictionaries built above supply the verified audio source
                    // and entry name per Id.
                    foreach (Track track in catalog.Tracks)
                    {
                        string audioSource;
                        string entryName;
                        string expectedHash;
                        if (sourceByTrackId.TryGetValue(track.Id ?? "", out audioSource) &&
                            entryNameByTrackId.TryGetValue(track.Id ?? "", out entryName) &&
                            hashByTrackId.TryGetValue(track.Id ?? "", out expectedHash) &&
                            packagedEntries.Add(entryName))
                        {
                            // Re-hashing before the copy catches a file replaced since the
                            // selection pass. Re-hashing after the copy catches one changed during
                            // it, so the entry is known to match the hash stored in catalog.xml.
                            if (!string.Equals(HashFile(audioSource), expectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("An audio file changed while the backup was being prepared: " + track.Title);
                            }
                            RejectReparsePointFile(audioSource);
                            ZipArchiveEntry audioEntry = archive.CreateEntry("Music/" + entryName, CompressionLevel.Optimal);
                            using (Stream input = audioEntry.Open())
                            {
                                ProtectedLibraryStorage.CopyPlainToStream(audioSource, input, CancellationToken.None);
                            }
                            if (!string.Equals(HashFile(audioSource), expectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("An audio file changed while the backup was being written: " + track.Title);
                            }
                        }

                        // Artwork is added once per entry name chosen above, so tracks that share
                        // a cover add it once. RestoreFromArchive later matches that name with
                        // Path.GetFileName of the snapshot's ArtworkPath.
                        if (!string.IsNullOrWhiteSpace(track.ArtworkPath) &&
                            File.Exists(track.ArtworkPath) &&
                            artworkEntryByPath.TryGetValue(Path.GetFullPath(track.ArtworkPath), out string artworkEntryName) &&
                            packagedArtwork.Add(artworkEntryName))
                        {
                            RejectReparsePointFile(track.ArtworkPath);
                            archive.CreateEntryFromFile(track.ArtworkPath, "Artwork/" + artworkEntryName);
                        }

                        string lyricsPath = LyricsSupport.FindMatchingPath(track, root, musicRoot);
                        if (!string.IsNullOrWhiteSpace(lyricsPath) && File.Exists(lyricsPath))
                        {
                            RejectReparsePointFile(lyricsPath);
                            // Lyrics are stored under LyricsSupport.GetStorageKey(track) + ".lrc".
                            // RestoreFromArchive rebuilds the same name from the restored track to
                            // find them again.
                            archive.CreateEntryFromFile(lyricsPath, "Lyrics/" + LyricsSupport.GetStorageKey(track) + ".lrc");
                        }
                    }

                    if (unavailableTracks.Count > 0)
                    {
                        // The notes entry is only written when tracks were missing, which only
                        // happens with keepAvailableAssetsWhenTracksAreMissing. Restore accepts it
                        // as a known file but does not read it.
                        ZipArchiveEntry notes = archive.CreateEntry("restore-safety-notes.txt", CompressionLevel.NoCompression);
                        using (StreamWriter writer = new StreamWriter(notes.Open()))
                        {
                            writer.WriteLine("This is a pre-restore safety snapshot. The catalog and files that were available are preserved.");
                            writer.WriteLine("The following audio files were already unavailable when the snapshot was created:");
                            foreach (Track track in unavailableTracks)
                            {
                                // The expected name prefers the file name from Path. It falls back
                                // to FileName and then to a placeholder, so each line names the
                                // track even when its path was blank.
                                string expected = Path.GetFileName(track.Path);
                                if (string.IsNullOrWhiteSpace(expected)) expected = track.FileName ?? "(unknown filename)";
                                writer.WriteLine("- " + (track.Title ?? "Untitled") + " [" + expected + "]");
                            }
                        }
                    }
                }

                // Reopening the finished ZIP with FileShare.None and calling Flush(true) pushes
                // its data to disk before the swap. A crash right after the swap should therefore
                // not leave a half-written backup in place.
                using (FileStream completed = new FileStream(staging, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    completed.Flush(true);
                }

                // File.Replace swaps the staged ZIP over an existing backup with no backup copy.
                // File.Move is used when the target does not exist yet. Either way staging no
                // longer exists, so the finally block has nothing to delete.
                if (File.Exists(path)) File.Replace(staging, path, null);
                else File.Move(staging, path);
            }
            finally
            {
                try { if (File.Exists(staging)) File.Delete(staging); } catch { }
            }
        }

        private void RestoreLibrary()
        {
            // Restore is refused while the protection marker file exists, before any dialog or
            // file work starts.
            if (File.Exists(libraryProtectionMarker))
            {
                MessageBox.Show(this, "Turn off library protection before restoring a ZIP backup. This prevents a restore from leaving unprotected music in the managed folder.", "Restore unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Localfy backup|*.zip";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "Restore replaces the current library. A safety backup will be saved first. Continue?", "Restore library", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                try
                {
                    // Missing tracks are counted before the restore replaces the catalog. The
                    // count reflects the library the safety snapshot was made from, which is why
                    // the message can say its notes list them.
                    int unavailableCount = catalog.Tracks.Count(track => string.IsNullOrWhiteSpace(track.Path) || !File.Exists(track.Path));
                    string safetyBackupPath = RestoreFromArchive(dialog.FileName);
                    string safetyMessage = unavailableCount == 0
                        ? "A safety snapshot of the current library was saved."
                        : "A safety snapshot was saved with the catalog and available files; its notes list " + unavailableCount + " missing audio file(s).";
                    MessageBox.Show(this, "Library restored.\r\n\r\n" + safetyMessage + "\r\n" + safetyBackupPath, "Restore complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "Restore failed. Localfy created a safety backup before changing managed files when validation succeeded.\r\n\r\n" + ex.GetBaseException().Message, "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// The order matters. Validation and extraction come first, then the current state is saved
        /// and a safety ZIP is made, then playback stops. Assets are added to managed folders, and
        /// only then is the catalog replaced and saved. The return value is the safety backup path
        /// shown to the user.
        /// </summary>
        private string RestoreFromArchive(string archivePath)
        {
            // Atomic-enough recovery: keep a safety backup, commit additive
            // copies into staging folders, commit them, then swap metadata.
            string stage = Path.Combine(Path.GetTempPath(), "LocalfyRestore-" + Guid.NewGuid().ToString("N"));
            string safetyBackupPath = "";
            try
            {
                Directory.CreateDirectory(stage);
                // The stage, root and music folders are checked for linked directories before the
                // archive is opened, so extraction and commit cannot be redirected elsewhere.
                EnsureNoReparsePointsInDirectoryChain(stage);
                EnsureNoReparsePointsInDirectoryChain(root);
                EnsureNoReparsePointsInDirectoryChain(musicRoot);
                Catalog restored = ExtractAndValidateBackup(archivePath, stage);
                // Ending the session and saving catalog and playback state just before the safety
                // backup means the snapshot holds the current position and settings, not an older
                // saved copy.
                EndListeningSession();
                CapturePlaybackPosition();
                SaveCatalog();
                SavePlaybackState();
                // The file name adds six GUID hex characters after the millisecond timestamp, so
                // two snapshots in the same millisecond still get different names.
                safetyBackupPath = Path.Combine(root, "safety-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
                CreateBackupArchive(safetyBackupPath, true);
                try { InvokeMedia("stop"); } catch { }
                isPlaying = false;
                timer.Stop();
                lyricsPlaybackTimer.Stop();
                var oldCatalog = catalog;
                string sourceMusic = Path.Combine(stage, "Music");
                string sourceArtwork = Path.Combine(stage, "Artwork");
                string artworkRoot = Path.Combine(root, "Artwork");
                Directory.CreateDirectory(artworkRoot);
                string sourceLyrics = Path.Combine(stage, "Lyrics");
                string lyricsRoot = Path.Combine(root, "Lyrics");
                Directory.CreateDirectory(lyricsRoot);
                // The artwork and lyrics folders were just created, so the chain is checked again
                // before CommitRestoreAssets writes into them.
                EnsureNoReparsePointsInDirectoryChain(stage);
                EnsureNoReparsePointsInDirectoryChain(artworkRoot);
                EnsureNoReparsePointsInDirectoryChain(lyricsRoot);
                // Each map goes from a staged file name to the name it got in managed storage. The
                // name may differ when a different file already used it, so tracks are re-pointed
                // through these maps, not by their staged names.
                Dictionary<string, string> committedAudioNames = CommitRestoreAssets(sourceMusic, musicRoot);
                Dictionary<string, string> committedArtworkNames = CommitRestoreAssets(sourceArtwork, artworkRoot);
                Dictionary<string, string> committedLyricsNames = CommitRestoreAssets(sourceLyrics, lyricsRoot);
                // The restored catalog is tied to the active profile, whatever profile name the
                // backup carried.
                restored.ProfileName = activeProfile.Name;
                foreach (Track track in restored.Tracks)
                {
                    string audioName = Path.GetFileName(track.Path);
                    string committedAudioName;
                    // Every restored track must map to committed audio. ExtractAndValidateBackup
                    // copied any audio not in the archive into stage/Music, so each track's file
                    // name should be among the committed names. Only a safety snapshot's tracks
                    // that were already missing have none, and they keep their paths.
                    if (!committedAudioNames.TryGetValue(audioName, out committedAudioName) && !File.Exists(Path.Combine(stage, "restore-safety-notes.txt")))
                    {
                        throw new InvalidDataException("A restored track was not committed to managed storage: " + audioName);
                    }
                    if (committedAudioName != null)
                    {
                        track.Path = Path.Combine(musicRoot, committedAudioName);
                        track.SourcePath = track.Path;
                    }
                    // Lyrics without a committed .lrc under this track's storage key get an empty
                    // LyricsPath rather than a stale path from the backup machine.
                    string lyricsName = LyricsSupport.GetStorageKey(track) + ".lrc";
                    string committedLyricsName;
                    track.LyricsPath = committedLyricsNames.TryGetValue(lyricsName, out committedLyricsName)
                        ? Path.Combine(lyricsRoot, committedLyricsName)
                        : "";
                    if (!string.IsNullOrWhiteSpace(track.ArtworkPath))
                    {
                        string art = Path.GetFileName(track.ArtworkPath);
                        string committedArtworkName;
                        // Artwork is matched by file name only. A name that was not committed
                        // clears ArtworkPath so the track shows no artwork.
                        track.ArtworkPath = committedArtworkNames.TryGetValue(art, out committedArtworkName) ? Path.Combine(artworkRoot, committedArtworkName) : "";
                    }
                }
                catalog = NormalizeCatalog(restored);
                // The restored theme must be applied to the UI separately.
                LocalfyThemeEngine.SetTheme(catalog.ThemeId, catalog.CustomAccentHex);
                LocalfyThemeEngine.SetGradientIntensity(catalog.GradientIntensity);
                LocalfyThemeEngine.SetArtworkTintPercent(catalog.ArtworkTintPercent);
                LocalfyThemeEngine.SetGradientStyle(catalog.GradientStyle);
                ApplyThemeToControls();
                try
                {
                    SaveCatalog();
                }
                catch
                {
                    catalog = oldCatalog;
                    LocalfyThemeEngine.SetTheme(catalog.ThemeId, catalog.CustomAccentHex);
                    LocalfyThemeEngine.SetGradientIntensity(catalog.GradientIntensity);
                    LocalfyThemeEngine.SetArtworkTintPercent(catalog.ArtworkTintPercent);
                    LocalfyThemeEngine.SetGradientStyle(catalog.GradientStyle);
                    ApplyThemeToControls();
                    throw;
                }
                // This reads from the stage, so it has to run before the finally block deletes
                // that folder.
                ApplyRestoredPlaybackPreferences(stage);
                SavePlaybackState();
                homeNeedsRefresh = true;
                // The queue, lyrics, now-playing labels and artwork are reset because they may
                // refer to tracks from the replaced catalog.
                currentQueue.Clear(); queueIndex = -1; LoadLyricsForTrack(null); LoadPlaylistNames();
                nowTitle.Text = "Nothing playing"; nowArtist.Text = "Select a track to play"; playButton.Text = "\uE768"; UpdatePlayerArtwork(null);
                volumeSaveTimer.Stop();
                // The restored volume is clamped to the bar's range before it is used. For
                // example, a stored 150 with Maximum 100 becomes 100, and a stored -5 with Minimum
                // 0 becomes 0.
                volumeBar.Value = Math.Max(volumeBar.Minimum, Math.Min(volumeBar.Maximum, catalog.Volume));
                SetMediaVolume(volumeBar.Value);
                ShowHome();
                return safetyBackupPath;
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide the restore result or the
                // exception already being thrown.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            }
        }

        /// <summary>
        /// Copies every top-level file of sourceDirectory into destinationDirectory without
        /// replacing existing files. It returns a map from each source file name to the name it
        /// ended up under. A missing source directory gives an empty map, which is how backups
        /// without artwork or lyrics work.
        /// </summary>
        private static Dictionary<string, string> CommitRestoreAssets(string sourceDirectory, string destinationDirectory)
        {
            Dictionary<string, string> committed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(sourceDirectory)) return committed;
            EnsureNoReparsePointsInDirectoryChain(sourceDirectory);
            EnsureNoReparsePointsInDirectoryChain(destinationDirectory);
            // The chain is checked before and after creating the destination. Creation may add
            // directories, and the second check covers those.
            Directory.CreateDirectory(destinationDirectory);
            EnsureNoReparsePointsInDirectoryChain(destinationDirectory);
            foreach (string source in Directory.GetFiles(sourceDirectory))
            {
                // Staged files come from extraction into a fresh temp folder. A linked file there
                // is treated as corrupt data, not as something to skip.
                if ((File.GetAttributes(source) & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The restore staging folder contains a linked file.");
                string sourceFileName = Path.GetFileName(source);
                string sourceHash = HashFile(source);
                // Restore must never overwrite a shared file that may be used by
                // a different catalog entry or profile. A same-name file with the
                // same hash is reused; a different file receives a collision-safe
                // copied name.
                string candidateName = sourceFileName;
                string candidatePath = Path.Combine(destinationDirectory, candidateName);
                RejectReparsePointFile(candidatePath);
                // Name choice, for example with "song.mp3": a missing destination, or one with the
                // same hash, keeps "song.mp3". A different file with that name makes it
                // "<hash>.mp3". If that is also taken by different content, it becomes "<hash>-<12
                // hex chars>.mp3", retried until the name is free.
                if (File.Exists(candidatePath) &&
                    !string.Equals(HashFile(candidatePath), sourceHash, StringComparison.OrdinalIgnoreCase))
                {
                    string extension = Path.GetExtension(sourceFileName);
                    // Overlong extensions are replaced with ".bin", which keeps the hash-based
                    // name short.
                    if (extension.Length > 16) extension = ".bin";
                    candidateName = sourceHash + extension.ToLowerInvariant();
                    candidatePath = Path.Combine(destinationDirectory, candidateName);
                    RejectReparsePointFile(candidatePath);
                    if (File.Exists(candidatePath) &&
                        !string.Equals(HashFile(candidatePath), sourceHash, StringComparison.OrdinalIgnoreCase))
                    {
                        do
                        {
                            candidateName = sourceHash + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) + extension.ToLowerInvariant();
                            candidatePath = Path.Combine(destinationDirectory, candidateName);
                            RejectReparsePointFile(candidatePath);
                        }
                        while (File.Exists(candidatePath));
                    }
                }

                // An existing file at this point is expected to have the same hash. Hashing again
                // catches content that changed between the checks above and this step, and throws
                // rather than touching it.
                if (File.Exists(candidatePath))
                {
                    if (!string.Equals(HashFile(candidatePath), sourceHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("A shared Localfy file changed during restore. No existing file was replaced.");
                }
                else
                {
                    // The copy is made with false, and the re-check below confirms a file with the
                    // source's hash is now present. Otherwise the commit stops with an error.
                    CopyFileAtomically(source, candidatePath, false);
                    if (!File.Exists(candidatePath) ||
                        !string.Equals(HashFile(candidatePath), sourceHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("A restored file could not be committed without replacing an existing file.");
                    }
                }
                // Keys are original staged names, matched case-insensitively as Windows file names
                // are. RestoreFromArchive looks tracks up by these keys.
                committed[sourceFileName] = candidateName;
            }
            return committed;
        }

        /// <summary>
        /// A path that does not exist passes silently. That lets callers check destination names
        /// before creating them, but a missing parent directory or file is never reported here.
        /// </summary>
        private static void RejectReparsePointFile(string path)
        {
            try
            {
                System.IO.FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Localfy will not read or write through a linked file.");
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        private static void EnsureNoReparsePointsInDirectoryChain(string path)
        {
            // Walks the full path from its root one component at a time. For example, C:\A\B
            // checks C:\, then C:\A, then C:\A\B. Components that do not exist yet are allowed,
            // since callers may create them afterwards.
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)) throw new IOException("Localfy could not validate a restore directory path.");
            if (Directory.Exists(root) &&
                (File.GetAttributes(root) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("A restore path crosses a linked directory; Localfy did not write through it.");
            }
            string remainder = fullPath.Substring(root.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (remainder.Length == 0) return;
            foreach (string part in remainder.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                root = Path.Combine(root, part);
                // A component that exists as a file would make a later CreateDirectory or write
                // fail or go somewhere unexpected, so it is rejected up front.
                if (File.Exists(root)) throw new IOException("A restore destination path contains a file where a directory is required.");
                if (Directory.Exists(root) &&
                    (File.GetAttributes(root) & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("A restore path crosses a linked directory; Localfy did not write through it.");
                }
            }
        }

        private static void EnsureRestoreDiskSpace(string stageDirectory, string targetDirectory, long expandedBytes)
        {
            // Stage and target are compared by volume root. When both are on one drive, that drive
            // must hold both the extracted stage and the committed copies.
            string stageRoot = Path.GetPathRoot(Path.GetFullPath(stageDirectory));
            string targetRoot = Path.GetPathRoot(Path.GetFullPath(targetDirectory));
            if (string.IsNullOrWhiteSpace(stageRoot) || string.IsNullOrWhiteSpace(targetRoot))
                throw new IOException("Localfy could not determine the restore storage volumes.");
            DriveInfo stageDrive = new DriveInfo(stageRoot);
            DriveInfo targetDrive = new DriveInfo(targetRoot);
            if (!stageDrive.IsReady || !targetDrive.IsReady)
                throw new IOException("A restore storage volume is not ready. Connect the drive and retry.");
            bool sameVolume = string.Equals(stageDrive.Name, targetDrive.Name, StringComparison.OrdinalIgnoreCase);
            // There is 64 MiB of headroom on every requirement. For example, 10 GiB of expanded
            // data on one volume needs 20 GiB + 64 MiB free. On separate volumes, each needs 10
            // GiB + 64 MiB.
            long requiredStage = expandedBytes + (64L * 1024L * 1024L);
            long requiredTarget = sameVolume ? 0 : expandedBytes + (64L * 1024L * 1024L);
            if (sameVolume) requiredStage = (expandedBytes * 2L) + (64L * 1024L * 1024L);
            if (stageDrive.AvailableFreeSpace < requiredStage ||
                (!sameVolume && targetDrive.AvailableFreeSpace < requiredTarget))
            {
                throw new IOException("There is not enough free disk space to stage and safely commit this restore. Free space and retry.");
            }
        }

        /// <summary>
        /// Works in two passes over the archive. The first pass sums declared sizes and checks
        /// ratios, then confirms disk space before anything is written. The second pass checks each
        /// entry's name, type and size immediately before extracting it into the stage. Any
        /// exception leaves a partial stage, which the caller's finally deletes.
        /// </summary>
        private Catalog ExtractAndValidateBackup(string archivePath, string stage)
        {
            // Do not extract until the entire archive passes structural and size
            // checks. This prevents path traversal and ZIP-bomb storage growth.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expandedTotal = 0;
            const long maximumEntryBytes = 16L * 1024L * 1024L * 1024L;      // 16 GiB each
            const long maximumExpandedBytes = 250L * 1024L * 1024L * 1024L;  // 250 GiB total
            using (FileStream archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, false))
            {
                if (archive.Entries.Count > 100000) throw new InvalidDataException("The backup contains too many files.");
                long declaredTotal = 0;
                foreach (ZipArchiveEntry declaredEntry in archive.Entries)
                {
                    // The test declaredTotal > max - Length avoids overflow from adding first. For
                    // example, with 249 GiB already counted, a 2 GiB entry fails because 249 > 250
                    // - 2.
                    if (declaredEntry.Length < 0 || declaredEntry.Length > maximumEntryBytes || declaredTotal > maximumExpandedBytes - declaredEntry.Length)
                        throw new InvalidDataException("The backup is larger than Localfy can safely restore.");
                    // Highly compressible garbage with a declared size is also rejected.
                    if (declaredEntry.Length > 1024L * 1024L && (declaredEntry.CompressedLength == 0 || (double)declaredEntry.Length / Math.Max(1L, declaredEntry.CompressedLength) > 1000d))
                        throw new InvalidDataException("The backup contains a file with an unsafe compression ratio.");
                    declaredTotal += declaredEntry.Length;
                }
                EnsureRestoreDiskSpace(stage, musicRoot, declaredTotal);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName;
                    // Backslashes, colons (drive letters and alternate data streams), NUL and a
                    // leading slash are refused outright. Only forward-slash relative names reach
                    // the component check.
                    if (string.IsNullOrWhiteSpace(name) || name.Contains("\\") || name.Contains(":") || name.Contains("\0") || name.StartsWith("/", StringComparison.Ordinal))
                        throw new InvalidDataException("The backup contains an unsafe path.");
                    string[] rawParts = name.Split(new char[] { '/' });
                    if (rawParts.Any(part => part == ".." || part == "."))
                        throw new InvalidDataException("The backup contains an unsafe path.");
                    // The upper 16 bits of ExternalAttributes hold a Unix mode when the archive
                    // was made on Unix. 0xF000 masks the file-type bits, and 0xA000 is the link
                    // type.
                    int unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (unixMode == 0xA000) // symbolic link
                        throw new InvalidDataException("The backup contains a symbolic link.");
                    bool directory = name.EndsWith("/", StringComparison.Ordinal);
                    if (directory)
                    {
                        // The only directory entries allowed are "Music/", "Artwork/" and
                        // "Lyrics/". Each splits into exactly the folder name and an empty last
                        // part.
                        if (rawParts.Length != 2 || (rawParts[0] != "Music" && rawParts[0] != "Artwork" && rawParts[0] != "Lyrics") || rawParts[1] != "")
                            throw new InvalidDataException("The backup contains an unexpected folder.");
                        continue;
                    }
                    // The set is case-insensitive, so "Music/A.mp3" and "music/a.mp3" count as
                    // duplicates. That matches how they would collide in the stage on Windows.
                    if (!names.Add(name)) throw new InvalidDataException("The backup contains duplicate file names.");
                    // Restore only the entries Localfy uses and refuse unexpected
                    // nested/nonstandard paths instead of extracting them.
                    bool isCatalog = name == "catalog.xml";
                    bool isPlaybackState = name == "playback-state.xml";
                    bool isSafetyNotes = name == "restore-safety-notes.txt";
                    bool isExpectedAsset =
                        rawParts.Length == 2 &&
                        (rawParts[0] == "Music" || rawParts[0] == "Artwork" || rawParts[0] == "Lyrics") &&
                        rawParts[1].Length > 0 &&
                        Path.GetFileName(rawParts[1]) == rawParts[1];
                    if (!isCatalog && !isPlaybackState && !isSafetyNotes && !isExpectedAsset)
                        throw new InvalidDataException("The backup contains an unexpected file.");
                    // The per-entry limits are repeated here because the extraction total is
                    // tracked separately from the first pass's declared total.
                    if (entry.Length < 0 || entry.Length > maximumEntryBytes || expandedTotal > maximumExpandedBytes - entry.Length)
                        throw new InvalidDataException("The backup is larger than Localfy can safely restore.");
                    if (entry.Length > 1024L * 1024L && (entry.CompressedLength == 0 || (double)entry.Length / Math.Max(1L, entry.CompressedLength) > 1000d))
                        throw new InvalidDataException("The backup contains a file with an unsafe compression ratio.");
                    expandedTotal += entry.Length;

                    // Even after the name checks, the resolved path must start with the stage path
                    // plus a separator. This also rejects sibling folders whose names merely begin
                    // with the stage name.
                    string local = Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar));
                    string expectedRoot = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
                    string fullLocal = Path.GetFullPath(local);
                    if (!fullLocal.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The backup contains a path outside its restore folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(fullLocal));
                    using (Stream input = entry.Open())
                    using (var output = new FileStream(fullLocal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long bytesRead = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            bytesRead += read;
                            // The declared Length can be wrong, so bytes actually read are
                            // counted. Output that grows past the declared size, or past the
                            // per-entry cap, stops extraction.
                            if (bytesRead > entry.Length || bytesRead > maximumEntryBytes)
                                throw new InvalidDataException("A backup file expanded beyond its declared size.");
                            output.Write(buffer, 0, read);
                        }
                        // A short read also fails, so a truncated entry never reaches the stage as
                        // if it were complete.
                        if (bytesRead != entry.Length) throw new InvalidDataException("A backup file was incomplete.");
                        output.Flush(true);
                    }
                }
            }
            string catalogPath = Path.Combine(stage, "catalog.xml");
            if (!File.Exists(catalogPath)) throw new InvalidDataException("This is not a Localfy backup.");
            Catalog restored;
            using (FileStream catalogStream = File.OpenRead(catalogPath))
            {
                restored = NormalizeCatalog(DeserializeXml<Catalog>(catalogStream));
            }
            // The track count is capped after deserializing because the loop below hashes a file
            // for every track.
            if (restored.Tracks.Count > 1000000) throw new InvalidDataException("The backup catalog contains too many tracks.");
            Dictionary<string, string> stagedHashesByFileName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Track track in restored.Tracks)
            {
                string expectedFile = Path.GetFileName(track.Path);
                // Path is the usual source of the name. FileName is only used when Path has no
                // file part, and a name holding directory parts is refused.
                if (string.IsNullOrWhiteSpace(expectedFile)) expectedFile = Path.GetFileName(track.FileName);
                if (string.IsNullOrWhiteSpace(expectedFile) || expectedFile != Path.GetFileName(expectedFile))
                    throw new InvalidDataException("A catalog entry does not have a valid audio filename.");
                string stagedPath = Path.Combine(stage, "Music", expectedFile);
                // Audio not in the archive may come from this PC at the track's stored path, but
                // only from inside the managed music folder. This is the path kept in the backup
                // for tracks that were missing when it was made.
                string audioSourcePath = File.Exists(stagedPath) ? stagedPath : track.Path;
                // A safety snapshot also lists the tracks whose audio was already missing when it
                // was made; they are restored as they were, still missing.
                if (!File.Exists(audioSourcePath) && File.Exists(Path.Combine(stage, "restore-safety-notes.txt"))) continue;
                if (!File.Exists(audioSourcePath))
                    throw new FileNotFoundException("A referenced audio file is missing from the backup and this PC: " + expectedFile);
                if (!File.Exists(stagedPath) && !IsPathWithinDirectory(audioSourcePath, musicRoot))
                    throw new InvalidDataException("A referenced audio file is outside Localfy's managed music folder: " + expectedFile);
                // The hash is only checked when the catalog has one. A track with a blank Hash is
                // accepted without a content check.
                if (!string.IsNullOrWhiteSpace(track.Hash) &&
                    !string.Equals(HashFile(audioSourcePath), track.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("An audio file does not match the catalog: " + expectedFile);
                string existingHash;
                // Two tracks may share a file name only if their recorded hashes agree, since both
                // will point at the same committed file.
                if (stagedHashesByFileName.TryGetValue(expectedFile, out existingHash) &&
                    !string.Equals(existingHash, track.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Two different tracks use the same audio filename.");
                stagedHashesByFileName[expectedFile] = track.Hash;
                // Audio taken from this PC is copied into stage/Music, so CommitRestoreAssets
                // handles every track's audio the same way.
                if (!File.Exists(stagedPath)) CopyFileAtomically(audioSourcePath, stagedPath, false);
            }
            string statePath = Path.Combine(stage, "playback-state.xml");
            if (File.Exists(statePath))
            {
                try
                {
                    PlaybackState state;
                    using (FileStream stateStream = File.OpenRead(statePath))
                    {
                        state = DeserializeXml<PlaybackState>(stateStream);
                    }
                    // Saved state is only used when the position is finite and non-negative and
                    // its TrackId exists in the restored catalog. Otherwise the catalog's own last
                    // track and position stay.
                    if (state != null && !double.IsNaN(state.Position) && !double.IsInfinity(state.Position) && state.Position >= 0 && restored.Tracks.Any(track => track.Id == state.TrackId))
                    {
                        restored.LastTrackId = state.TrackId;
                        restored.LastPosition = state.Position;
                    }
                }
                catch { }
            }
            return restored;
        }
    }
}
