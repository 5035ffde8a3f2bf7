/*
 * Loads, recovers and saves the library catalog, the profile list and the playback resume state
 * for the main form. Each load reads the main file first. If that fails, it copies the damaged
 * file aside and tries the ".bak" rollback copy. Each save writes a temp file beside the target,
 * refreshes the backup from the file being replaced, then swaps the new file in with File.Replace
 * or File.Move. Catalog bytes may be wrapped by ProtectedLibraryStorage, and in portable mode
 * track paths are converted to stored form only for the length of a write. Results reach the UI
 * through shared fields such as catalogRecoveryNotice, profileRecoveryNotice and status.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using NAudio.CoreAudioApi;
using NAudio.Vorbis;
using NAudio.Wave;
using PlaybackState = Veltator.Localfy.Persistence.PlaybackState;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// With no catalog file, returns an empty normalized catalog. Otherwise it tries the main
        /// file, then the backup, and then either throws (protected library) or opens an empty
        /// catalog (plain library), always after copying the damaged file aside.
        /// </summary>
        private Catalog LoadCatalog()
        {
            if (!File.Exists(catalogPath)) return NormalizeCatalog(new Catalog());
            // Checked before the read so that the failure branch can still tell a protected
            // catalog from a plain one.
            bool wasProtected = ProtectedLibraryStorage.IsProtectedCatalog(catalogPath);
            try
            {
                var loaded = NormalizeCatalog(ReadCatalogDocument(catalogPath));
                if (isPortableMode) ResolvePortableCatalogPaths(loaded);
                return loaded;
            }
            catch (Exception primaryException)
            {
                // The copy is taken before anything rewrites catalogPath, so the unreadable bytes
                // survive the repair.
                string damagedPath = PreserveCorruptFile(catalogPath);
                string backupPath = catalogPath + ".bak";
                if (File.Exists(backupPath))
                {
                    try
                    {
                        var recovered = NormalizeCatalog(ReadCatalogDocument(backupPath));
                        if (isPortableMode) ResolvePortableCatalogPaths(recovered);
                        // A null backup path stops this write from copying the damaged main file
                        // over the .bak that just proved readable. If the main file cannot be
                        // rewritten, the recovered catalog is still opened and the next save
                        // writes it.
                        try { WriteCatalogWithPortablePaths(catalogPath, recovered, null); }
                        catch { }
                        catalogRecoveryNotice =
                            "The library catalog was unreadable and was recovered from its last valid save. The damaged file was preserved at " +
                            damagedPath + ".";
                        return recovered;
                    }
                    catch { }
                }
                // A protected library, judged by the file itself or by the marker file, is never
                // replaced with an empty catalog; the exception leaves both files in place for
                // another attempt.
                if (wasProtected || File.Exists(libraryProtectionMarker))
                {
                    throw new InvalidDataException(
                        "The protected library could not be opened or recovered. Keep the preserved catalog and its backup; " +
                        "sign in with the same Windows account or restore a portable backup before trying again.",
                        primaryException);
                }
                // Only a plain catalog reaches here; the user is shown the base error and where
                // the damaged copy was kept.
                catalogRecoveryNotice =
                    "The library catalog could not be read (" + primaryException.GetBaseException().Message + "). " +
                    "Localfy preserved the original at " + damagedPath + " and opened an empty catalog. " +
                    "Restore a backup or repair that file before importing over it.";
                return NormalizeCatalog(new Catalog());
            }
        }

        /// <summary>
        /// Serves both the main file and its backup. Protected files are read whole and decrypted,
        /// then parsed from memory; plain files are parsed straight from the file stream.
        /// </summary>
        private static Catalog ReadCatalogDocument(string path)
        {
            if (ProtectedLibraryStorage.IsProtectedCatalog(path))
            {
                byte[] stored = File.ReadAllBytes(path);
                byte[] decrypted = ProtectedLibraryStorage.UnprotectCatalog(stored);
                using (var memory = new MemoryStream(decrypted, false))
                {
                    return DeserializeXml<Catalog>(memory);
                }
            }
            using (var stream = File.OpenRead(path))
            {
                return DeserializeXml<Catalog>(stream);
            }
        }

        /// <summary>
        /// Follows the catalog's load-then-backup pattern, then normalizes whatever was loaded.
        /// Null profiles are dropped, bad or duplicate ids are replaced, blank names get a default,
        /// at least one profile exists, and ActiveProfileId points at a listed profile.
        /// </summary>
        private ProfileRegistry LoadProfileRegistry()
        {
            ProfileRegistry registry = null;
            if (File.Exists(profilesPath))
            {
                try
                {
                    using (var stream = File.OpenRead(profilesPath)) registry = DeserializeXml<ProfileRegistry>(stream);
                }
                catch (Exception error)
                {
                    string damagedPath = PreserveCorruptFile(profilesPath);
                    string backupPath = profilesPath + ".bak";
                    if (File.Exists(backupPath))
                    {
                        try
                        {
                            using (var stream = File.OpenRead(backupPath)) registry = DeserializeXml<ProfileRegistry>(stream);
                            profileRecoveryNotice =
                                "The profile list was unreadable and recovered from its last valid save. " +
                                "The damaged file was preserved at " + damagedPath + ".";
                        }
                        catch { registry = null; }
                    }
                    // Reached when there was no backup or the backup also failed. The defaults
                    // below then build a fresh registry.
                    if (registry == null)
                    {
                        profileRecoveryNotice =
                            "The profile list could not be read (" + error.GetBaseException().Message + "). " +
                            "Localfy preserved the original at " + damagedPath + " and opened a default local profile.";
                    }
                }
            }
            if (registry == null) registry = new ProfileRegistry();
            if (registry.Profiles == null) registry.Profiles = new List<LocalProfile>();
            registry.Profiles.RemoveAll(delegate(LocalProfile profile) { return profile == null; });
            var profileIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in registry.Profiles)
            {
                Guid parsed;
                // Duplicates compare case-insensitively. For example, with ids "ab12…" and
                // "AB12…", the second fails Add and gets a new 32-hex-digit id from ToString("N").
                if (!Guid.TryParse(profile.Id, out parsed) || !profileIds.Add(profile.Id))
                    profile.Id = Guid.NewGuid().ToString("N");
                // Records the replacement id too; when the id was kept this Add is a harmless
                // repeat.
                profileIds.Add(profile.Id);
                if (string.IsNullOrWhiteSpace(profile.Name)) profile.Name = "Local profile";
            }
            if (registry.Profiles.Count == 0) registry.Profiles.Add(new LocalProfile { Name = "Local profile" });
            // The active id is matched with ordinal ==, unlike the case-insensitive duplicate
            // check above.
            if (!registry.Profiles.Any(delegate(LocalProfile p) { return p.Id == registry.ActiveProfileId; }))
                registry.ActiveProfileId = registry.Profiles[0].Id;
            // Persist a valid recovered profile list immediately so catalog and profile rollback
            // points cannot diverge if the process stops before the next explicit save.
            if (profileRecoveryNotice != null &&
                profileRecoveryNotice.StartsWith("The profile list was unreadable and recovered", StringComparison.Ordinal))
            {
                // A null backup path keeps the damaged main file from being copied over the good
                // .bak. Write errors are ignored so loading still returns a registry.
                try { WriteXmlAtomic(profilesPath, registry, null); } catch { }
            }
            return registry;
        }

        private void SaveProfileRegistry()
        {
            // Each save refreshes profiles.bak with the previous file; a failure only updates the
            // status text, and only when status exists.
            try { WriteXmlAtomic(profilesPath, profileRegistry, profilesPath + ".bak"); }
            catch (Exception error) { if (status != null) status.Text = "Could not save profiles: " + error.GetBaseException().Message; }
        }

        /// <summary>
        /// A profile id that is not a GUID is replaced by a fresh random one, so the returned path
        /// always stays under root/Profiles/&lt;guid&gt;.
        /// </summary>
        private string ProfileCatalogPath(string profileId)
        {
            Guid parsed;
            if (!Guid.TryParse(profileId, out parsed)) profileId = Guid.NewGuid().ToString("N");
            return Path.Combine(root, "Profiles", profileId, "catalog.xml");
        }

        /// <summary>
        /// Applies the same id rule as ProfileCatalogPath, so both files of a profile share one
        /// folder.
        /// </summary>
        private string ProfilePlaybackStatePath(string profileId)
        {
            Guid parsed;
            if (!Guid.TryParse(profileId, out parsed)) profileId = Guid.NewGuid().ToString("N");
            return Path.Combine(root, "Profiles", profileId, "playback-state.xml");
        }

        /// <summary>
        /// Every regular save rolls the previous catalog file into catalog.bak.
        /// </summary>
        private void SaveCatalog() { WriteCatalogWithPortablePaths(catalogPath, catalog, catalogPath + ".bak"); }

        private bool ProtectCatalogOnSave()
        {
            // Current-user protection would make a portable catalog unreadable on another PC.
            if (isPortableMode) return false;
            // An explicit override, true or false, wins; when it is null, protection follows
            // whether the marker file exists.
            return catalogProtectionOverride ?? File.Exists(libraryProtectionMarker);
        }

        /// <summary>
        /// Serializes to memory first so the whole document can be encrypted before any file on
        /// disk is touched.
        /// </summary>
        private void WriteCatalogDocumentAtomic(string path, Catalog value, string backupPath)
        {
            byte[] plain;
            using (var memory = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(Catalog));
                serializer.Serialize(memory, value);
                plain = memory.ToArray();
            }
            bool protect = ProtectCatalogOnSave();
            byte[] stored = protect ? ProtectedLibraryStorage.ProtectCatalog(plain) : plain;
            WriteCatalogBytesAtomic(path, stored, backupPath, protect);
        }

        /// <summary>
        /// A shared random token pairs the data temp file with the backup temp file. CreateNew
        /// refuses to reuse an existing name, and Flush(true) pushes bytes to disk before anything
        /// is swapped in.
        /// </summary>
        private static void WriteCatalogBytesAtomic(string path, byte[] stored, string backupPath, bool protect)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string token = ".tmp-" + Guid.NewGuid().ToString("N");
            string temp = path + token;
            string backupTemp = string.IsNullOrWhiteSpace(backupPath) ? "" : backupPath + token;
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(stored, 0, stored.Length);
                    output.Flush(true);
                }
                if (File.Exists(path))
                {
                    if (!string.IsNullOrWhiteSpace(backupPath))
                    {
                        byte[] priorStored = File.ReadAllBytes(path);
                        // Example: on the first save after protection is turned on, the old plain
                        // file is encrypted before it becomes catalog.bak, and the reverse happens
                        // when protection is turned off.
                        bool priorProtected = ProtectedLibraryStorage.IsProtectedCatalog(path);
                        // The backup is a rollback point for the file being replaced; keep it in the
                        // same representation as the new file.
                        if (protect && !priorProtected) priorStored = ProtectedLibraryStorage.ProtectCatalog(priorStored);
                        else if (!protect && priorProtected) priorStored = ProtectedLibraryStorage.UnprotectCatalog(priorStored);
                        using (var backup = new FileStream(backupTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            backup.Write(priorStored, 0, priorStored.Length);
                            backup.Flush(true);
                        }
                        // File.Replace needs an existing destination, so the first backup is moved
                        // into place instead.
                        if (File.Exists(backupPath)) File.Replace(backupTemp, backupPath, null);
                        else File.Move(backupTemp, backupPath);
                    }
                    // The main file is replaced only after the backup step has succeeded; if that
                    // step throws, the old file stays in place.
                    File.Replace(temp, path, null);
                }
                else File.Move(temp, path);
            }
            finally
            {
                // After a successful run both temp files have been moved away, so these deletes
                // only clean up after a failure, and their own errors are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                try { if (backupTemp.Length > 0 && File.Exists(backupTemp)) File.Delete(backupTemp); } catch { }
            }
        }

        /// <summary>
        /// Turns the stored track paths back into usable ones after a portable load. Media paths
        /// pass "*" to PortablePathPolicy and artwork and lyrics pass their folder names; null
        /// tracks are skipped.
        /// </summary>
        private void ResolvePortableCatalogPaths(Catalog value)
        {
            if (value == null || value.Tracks == null) return;
            foreach (var track in value.Tracks)
            {
                if (track == null) continue;
                track.Path = PortablePathPolicy.Resolve(track.Path, root, "*");
                track.SourcePath = PortablePathPolicy.Resolve(track.SourcePath, root, "*");
                track.ArtworkPath = PortablePathPolicy.Resolve(track.ArtworkPath, root, "Artwork");
                track.LyricsPath = PortablePathPolicy.Resolve(track.LyricsPath, root, "Lyrics");
            }
        }

        /// <summary>
        /// Rewrites track paths on the live Track objects, writes, then restores every saved path
        /// in finally, even when the write throws. The in-memory catalog therefore keeps its
        /// resolved paths.
        /// </summary>
        private void WriteCatalogWithPortablePaths(string target, Catalog value, string backup)
        {
            if (!isPortableMode || value == null) { WriteCatalogDocumentAtomic(target, value, backup); return; }
            var original = new List<Tuple<Track, string, string, string, string>>();
            try
            {
                // A null Tracks list is treated as empty, so only the document write happens.
                foreach (var track in value.Tracks ?? new List<Track>())
                {
                    if (track == null) continue;
                    original.Add(Tuple.Create(track, track.Path, track.SourcePath, track.ArtworkPath, track.LyricsPath));
                    track.Path = PortablePathPolicy.ToStoredPath(track.Path, root, "*");
                    track.SourcePath = PortablePathPolicy.ToStoredPath(track.SourcePath, root, "*");
                    track.ArtworkPath = PortablePathPolicy.ToStoredPath(track.ArtworkPath, root, "Artwork");
                    track.LyricsPath = PortablePathPolicy.ToStoredPath(track.LyricsPath, root, "Lyrics");
                }
                WriteCatalogDocumentAtomic(target, value, backup);
            }
            finally
            {
                foreach (var saved in original)
                {
                    saved.Item1.Path = saved.Item2;
                    saved.Item1.SourcePath = saved.Item3;
                    saved.Item1.ArtworkPath = saved.Item4;
                    saved.Item1.LyricsPath = saved.Item5;
                }
            }
        }

        /// <summary>
        /// Needs the catalog loaded first, because the saved track id must match a catalog track.
        /// </summary>
        private void LoadPlaybackState()
        {
            if (catalog == null || string.IsNullOrWhiteSpace(playbackStatePath) || !File.Exists(playbackStatePath)) return;
            try
            {
                PlaybackState state;
                using (var stream = File.OpenRead(playbackStatePath))
                    state = DeserializeXml<PlaybackState>(stream);
                if (state == null) return;
                // Shuffle and repeat are applied before the position is checked, so they survive
                // even when the resume position is rejected.
                shuffle = state.Shuffle;
                // Example: a stored value of 3 is ignored and repeatMode keeps its current value.
                if (state.RepeatMode >= 0 && state.RepeatMode <= 2) repeatMode = (RepeatMode)state.RepeatMode;
                // A NaN, infinite or negative position skips restoring the track and position.
                if (double.IsNaN(state.Position) || double.IsInfinity(state.Position) || state.Position < 0) return;
                if (!string.IsNullOrWhiteSpace(state.TrackId) &&
                    catalog.Tracks.Any(delegate(Track track) { return track.Id == state.TrackId; }))
                {
                    catalog.LastTrackId = state.TrackId;
                    catalog.LastPosition = state.Position;
                }
            }
            catch (Exception error)
            {
                string damaged = PreserveCorruptFile(playbackStatePath);
                // Reuses catalogRecoveryNotice, replacing any message an earlier catalog load left
                // there.
                catalogRecoveryNotice =
                    "Playback resume data could not be read (" + error.GetBaseException().Message + "). " +
                    "The damaged file was preserved at " + damaged + ".";
            }
        }

        /// <summary>
        /// Writes without a backup file. Example: a LastPosition of -1 or NaN is saved as 0, and a
        /// null track id is saved as "", which LoadPlaybackState skips.
        /// </summary>
        private void SavePlaybackState()
        {
            if (catalog == null || string.IsNullOrWhiteSpace(playbackStatePath)) return;
            double position = catalog.LastPosition;
            if (double.IsNaN(position) || double.IsInfinity(position) || position < 0d) position = 0d;
            try
            {
                WriteXmlAtomic(playbackStatePath, new PlaybackState
                {
                    TrackId = catalog.LastTrackId ?? "",
                    Position = position,
                    Shuffle = shuffle,
                    RepeatMode = (int)repeatMode
                }, null);
            }
            catch (Exception error)
            {
                if (status != null) status.Text = "Resume position could not be saved: " + error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Follows the same temp, backup and replace sequence as WriteCatalogBytesAtomic. The
        /// difference is that it serializes straight into the temp stream and copies the previous
        /// file's bytes unchanged into the backup.
        /// </summary>
        private static void WriteXmlAtomic<T>(string path, T value, string backupPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string token = ".tmp-" + Guid.NewGuid().ToString("N");
            string temp = path + token;
            string backupTemp = string.IsNullOrWhiteSpace(backupPath) ? "" : backupPath + token;
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(T)).Serialize(output, value);
                    output.Flush(true);
                }
                if (File.Exists(path))
                {
                    if (!string.IsNullOrWhiteSpace(backupPath))
                    {
                        // The source is opened with FileShare.Read so other readers are not
                        // blocked while the backup copy is taken.
                        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var backup = new FileStream(backupTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            source.CopyTo(backup);
                            backup.Flush(true);
                        }
                        if (File.Exists(backupPath)) File.Replace(backupTemp, backupPath, null);
                        else File.Move(backupTemp, backupPath);
                    }
                    File.Replace(temp, path, null);
                }
                else File.Move(temp, path);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                try { if (!String.IsNullOrEmpty(backupTemp) && File.Exists(backupTemp)) File.Delete(backupTemp); } catch { }
            }
        }

        /// <summary>
        /// Always returns text that can go into a user message: either the copy's path or a note
        /// explaining why no copy exists.
        /// </summary>
        private static string PreserveCorruptFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "(file no longer exists)";
            // The local timestamp plus six GUID hex digits keeps repeated failures within the same
            // second from colliding, and overwrite=false refuses to replace an existing file.
            string copyPath = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try { File.Copy(path, copyPath, false); return copyPath; }
            catch { return "(Localfy could not make a copy of " + path + ")"; }
        }
    }
}
