/*
 * Builds a "Localfy Portable" folder from the current library: the running executable, an empty
 * portable.flag beside it, and a Data folder holding profiles.xml, every profile's catalog and
 * playback state, and a copy of each referenced audio, artwork and lyrics file. Catalog paths are
 * rewritten through PortablePathPolicy so they resolve inside the package wherever it is moved.
 * Every copy is compared with its source by SHA-256. The package is assembled in a temporary
 * sibling folder and only renamed to its final name once complete, so a failure leaves no partial
 * package behind; the source library is only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Veltator.Localfy
{
    internal static class PortablePackageBuilder
    {
        public const string PackageFolderName = "Localfy Portable";

        /// <summary>
        /// Returns a short summary naming the package folder and what it holds. Throws when the
        /// package folder already exists, when there are no profiles, or when any copy does not
        /// match its source.
        /// </summary>
        public static string Prepare(string dataRoot, string destinationFolder, string executablePath)
        {
            if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(destinationFolder) || string.IsNullOrWhiteSpace(executablePath))
                throw new ArgumentException("A library folder, a destination folder and the Localfy program are required.");
            string source = Path.GetFullPath(dataRoot);
            string package = Path.Combine(Path.GetFullPath(destinationFolder), PackageFolderName);
            if (Directory.Exists(package) || File.Exists(package))
                throw new IOException("A '" + PackageFolderName + "' folder already exists in " + destinationFolder + ". Choose another folder or remove the old package.");
            string registryPath = Path.Combine(source, "profiles.xml");
            if (!File.Exists(registryPath)) throw new FileNotFoundException("No Localfy profiles were found to copy.");
            ProfileRegistry registry;
            using (FileStream stream = File.OpenRead(registryPath)) registry = ReadXml<ProfileRegistry>(stream);
            if (registry == null || registry.Profiles == null || registry.Profiles.Count == 0)
                throw new InvalidDataException("No Localfy profiles were found to copy.");

            string staging = package + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                string data = Path.Combine(staging, "Data");
                Directory.CreateDirectory(data);
                CopyVerified(executablePath, Path.Combine(staging, Path.GetFileName(executablePath)));
                File.WriteAllBytes(Path.Combine(staging, "portable.flag"), new byte[0]);
                CopyVerified(registryPath, Path.Combine(data, "profiles.xml"));

                // Keyed by full source path, so a file shared by several tracks or profiles is
                // copied once and every track points at the same copy.
                var copies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int audioFiles = 0, missingAudio = 0, profiles = 0;
                foreach (LocalProfile profile in registry.Profiles)
                {
                    Guid id;
                    if (profile == null || !Guid.TryParse(profile.Id, out id)) continue;
                    string profileFolder = Path.Combine(source, "Profiles", profile.Id);
                    string catalogPath = Path.Combine(profileFolder, "catalog.xml");
                    string targetFolder = Path.Combine(data, "Profiles", profile.Id);
                    Directory.CreateDirectory(targetFolder);
                    profiles++;
                    if (File.Exists(Path.Combine(profileFolder, "playback-state.xml")))
                        CopyVerified(Path.Combine(profileFolder, "playback-state.xml"), Path.Combine(targetFolder, "playback-state.xml"));
                    if (!File.Exists(catalogPath)) continue;
                    Catalog catalog = ReadCatalog(catalogPath);
                    foreach (Track track in catalog.Tracks ?? new List<Track>())
                    {
                        if (track == null) continue;
                        string audio = !string.IsNullOrWhiteSpace(track.Path) && File.Exists(track.Path) ? track.Path
                            : !string.IsNullOrWhiteSpace(track.SourcePath) && File.Exists(track.SourcePath) ? track.SourcePath : "";
                        if (audio.Length == 0) { missingAudio++; continue; }
                        int before = copies.Count;
                        track.Path = CopyOnce(audio, Path.Combine(data, "Music"), copies);
                        if (copies.Count > before) audioFiles++;
                        track.SourcePath = track.Path;
                        track.Path = PortablePathPolicy.ToStoredPath(track.Path, data, "*");
                        track.SourcePath = PortablePathPolicy.ToStoredPath(track.SourcePath, data, "*");
                        if (!string.IsNullOrWhiteSpace(track.ArtworkPath) && File.Exists(track.ArtworkPath))
                            track.ArtworkPath = PortablePathPolicy.ToStoredPath(CopyOnce(track.ArtworkPath, Path.Combine(data, "Artwork"), copies), data, "Artwork");
                        if (!string.IsNullOrWhiteSpace(track.LyricsPath) && File.Exists(track.LyricsPath))
                            track.LyricsPath = PortablePathPolicy.ToStoredPath(CopyOnce(track.LyricsPath, Path.Combine(data, "Lyrics"), copies), data, "Lyrics");
                    }
                    using (FileStream output = new FileStream(Path.Combine(targetFolder, "catalog.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        new XmlSerializer(typeof(Catalog)).Serialize(output, catalog);
                        output.Flush(true);
                    }
                }
                Directory.Move(staging, package);
                return package + "\r\n" + profiles + (profiles == 1 ? " profile" : " profiles") + " · " + audioFiles + (audioFiles == 1 ? " audio file" : " audio files") + " copied"
                    + (missingAudio == 0 ? "" : " · " + missingAudio + (missingAudio == 1 ? " track has" : " tracks have") + " no audio file on this PC and keep their old location");
            }
            finally
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }

        /// <summary>
        /// Copies sourcePath into folder under its own name, or "name (2).ext" and so on when a
        /// different file already took that name, and returns the copy's path. A path already
        /// copied returns its earlier copy.
        /// </summary>
        private static string CopyOnce(string sourcePath, string folder, Dictionary<string, string> copies)
        {
            string full = Path.GetFullPath(sourcePath);
            string existing;
            if (copies.TryGetValue(full, out existing)) return existing;
            Directory.CreateDirectory(folder);
            string name = Path.GetFileNameWithoutExtension(full), extension = Path.GetExtension(full);
            string target = Path.Combine(folder, name + extension);
            for (int n = 2; File.Exists(target); n++) target = Path.Combine(folder, name + " (" + n + ")" + extension);
            CopyVerified(full, target);
            copies[full] = target;
            return target;
        }

        /// <summary>
        /// Protected audio is written out as plain audio, since the package must play under
        /// another account. The SHA-256 of the plain source is taken before the copy and must equal
        /// the copy's afterwards.
        /// </summary>
        private static void CopyVerified(string sourcePath, string targetPath)
        {
            string expected = ProtectedLibraryStorage.ComputePlainHash(sourcePath, CancellationToken.None);
            using (FileStream output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                ProtectedLibraryStorage.CopyPlainToStream(sourcePath, output, CancellationToken.None);
                output.Flush(true);
            }
            string actual = ProtectedLibraryStorage.ComputePlainHash(targetPath, CancellationToken.None);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The copy of " + Path.GetFileName(sourcePath) + " did not match its SHA-256 hash.");
        }

        private static Catalog ReadCatalog(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (ProtectedLibraryStorage.IsProtectedCatalog(path)) bytes = ProtectedLibraryStorage.UnprotectCatalog(bytes);
            using (var stream = new MemoryStream(bytes)) return ReadXml<Catalog>(stream) ?? new Catalog();
        }

        private static T ReadXml<T>(Stream source)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(source, settings)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
