/*
 * Portable mode keeps the library beside the executable, so the drive letter or folder can
 * change between runs. While the catalog is written, every path inside the portable data folder
 * is stored relative to it; on load those relative paths are joined to the current data folder
 * again. The token names the sub-folder a path must lie in ("Artwork", "Lyrics"), and "*" allows
 * anywhere inside the data folder. Paths outside it stay absolute in both directions.
 */
using System;
using System.IO;

namespace Veltator.Localfy
{
    internal static class PortablePathPolicy
    {
        /// <summary>
        /// Turns a stored path back into a full one. Blank and rooted values come back unchanged.
        /// A relative value is joined to dataRoot; if the result leaves the token's folder (for
        /// example "..\..\x.mp3"), the path is not trusted and "" is returned.
        /// </summary>
        public static string Resolve(string storedPath, string dataRoot, string token)
        {
            if (string.IsNullOrWhiteSpace(storedPath) || string.IsNullOrWhiteSpace(dataRoot)) return storedPath ?? "";
            try
            {
                if (Path.IsPathRooted(storedPath)) return storedPath;
                string full = Path.GetFullPath(Path.Combine(dataRoot, storedPath));
                return IsInside(full, AllowedFolder(dataRoot, token)) ? full : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Gives the form written to the catalog: a path inside the token's folder becomes relative
        /// to dataRoot, so "D:\Localfy\Data\Music\a.mp3" is stored as "Music\a.mp3". Anything
        /// else, including blank or unreadable paths, is returned unchanged.
        /// </summary>
        public static string ToStoredPath(string path, string dataRoot, string token)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(dataRoot)) return path ?? "";
            try
            {
                if (!Path.IsPathRooted(path)) return path;
                string full = Path.GetFullPath(path);
                if (!IsInside(full, AllowedFolder(dataRoot, token))) return path;
                string rootFull = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return full.Substring(rootFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { return path; }
        }

        static string AllowedFolder(string dataRoot, string token)
        {
            string folder = string.IsNullOrWhiteSpace(token) || token == "*" ? dataRoot : Path.Combine(dataRoot, token);
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Compares without regard to case, as Windows paths do; the folder itself does not count
        /// as inside, only entries below it.
        /// </summary>
        static bool IsInside(string fullPath, string folder)
        {
            return fullPath.Length > folder.Length + 1
                && fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && (fullPath[folder.Length] == Path.DirectorySeparatorChar || fullPath[folder.Length] == Path.AltDirectorySeparatorChar);
        }
    }
}
