/*
 * Supplies the main window's theme colours and chooses the per-user folder under local app data
 * that holds saved profiles and the catalog. ResolveUserProfileRoot checks whether the install
 * directory is one of two known program folders. It then uses HasSavedProfileState to prefer
 * whichever profile folder already holds data. SamePath makes those path checks ignore case and
 * trailing separators.
 */
using System;
using System.Drawing;
using System.IO;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// These properties keep no colour of their own; each read returns the value from whichever
        /// theme is current, so a theme switch shows on the next read.
        /// </summary>
        private static Color Black { get { return LocalfyThemeEngine.Current.Background; } }
        private static Color Panel { get { return LocalfyThemeEngine.Current.Panel; } }
        private static Color Surface { get { return LocalfyThemeEngine.Current.Surface; } }
        private static Color Line { get { return LocalfyThemeEngine.Current.Border; } }
        private static Color UiText { get { return LocalfyThemeEngine.Current.Text; } }
        private static Color Muted { get { return LocalfyThemeEngine.Current.Muted; } }
        private static Color AccentBright { get { return LocalfyThemeEngine.Current.AccentBright; } }

        /// <summary>
        /// Lists the same two roots ResolveUserProfileRoot chooses between, with currentProfile
        /// first and legacyProfile second.
        /// </summary>
        internal static string[] GetKnownUserProfileRoots(string localAppData)
        {
            return new string[] {
                Path.Combine(localAppData, "Tallelin", "Localfy"),
                Path.Combine(localAppData, "VELTATOR", "Localfy")
            };
        }

        internal static string ResolveUserProfileRoot(string applicationDirectory, string localAppData)
        {
            string legacyProgram = Path.Combine(localAppData, "Programs", "VELTATOR", "Localfy");
            string currentProgram = Path.Combine(localAppData, "Programs", "Tallelin", "Localfy");
            string legacyProfile = Path.Combine(localAppData, "VELTATOR", "Localfy");
            string currentProfile = Path.Combine(localAppData, "Tallelin", "Localfy");
            string installedProgram = Path.GetFullPath(applicationDirectory);
            // An install in the legacy program folder always uses legacyProfile, even when
            // currentProfile holds saved data.
            if (SamePath(installedProgram, legacyProgram)) return legacyProfile;
            if (SamePath(installedProgram, currentProgram))
            {
                if (HasSavedProfileState(currentProfile)) return currentProfile;
                if (HasSavedProfileState(legacyProfile)) return legacyProfile;
                return currentProfile;
            }
            // Any other install location prefers currentProfile if it holds saved data, then
            // legacyProfile. With neither, it falls back to currentProfile, as on a fresh install.
            if (HasSavedProfileState(currentProfile)) return currentProfile;
            if (HasSavedProfileState(legacyProfile)) return legacyProfile;
            return currentProfile;
        }

        private static bool HasSavedProfileState(string profileRoot)
        {
            // The folder counts only if it holds profiles.xml, catalog.xml or a Profiles
            // subfolder; an existing empty folder does not.
            return Directory.Exists(profileRoot) && (File.Exists(Path.Combine(profileRoot, "profiles.xml")) || File.Exists(Path.Combine(profileRoot, "catalog.xml")) || Directory.Exists(Path.Combine(profileRoot, "Profiles")));
        }

        private static bool SamePath(string first, string second)
        {
            // Blank input never matches and never reaches GetFullPath.
            if (String.IsNullOrWhiteSpace(first) || String.IsNullOrWhiteSpace(second)) return false;
            // Trimming makes "C:\A\" equal "C:\A".
            string left = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string right = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return String.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
