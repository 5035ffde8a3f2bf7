/*
 * Tests for the setup program, run in-process on Mono with reflection and a redirected per-user
 * home. SelectInstallDestination is checked directly as a pure choice between a legacy and a
 * branded folder. The other tests build an install under a TemporaryHome, drive InstallNow or Main
 * while TestDialogs closes each message box, and then assert on files and registry values. The
 * expected failure is the Start menu shortcut step, which lets each test check that Setup restores
 * earlier files and registry values. TemporaryHome must wrap each test that touches the disk or
 * registry, because it swaps process-wide state and puts it back on Dispose.
 */
extern alias setup;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using setup::Veltator.Localfy.Setup;
using Xunit;

namespace Veltator.Localfy.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Per-user uninstall entries under HKCU for the branded and legacy names; tests create and
        /// read them through Registry.CurrentUser, which TemporaryHome redirects.
        /// </summary>
        private const string BrandedKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Tallelin Localfy";
        private const string LegacyKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VELTATOR Localfy";

        [Fact]
        public void DestinationChoice_UpgradesTheRegisteredFolderAndMovesALoneLegacyInstall()
        {
            string legacy = Path.Combine(Path.GetTempPath(), "lad", "Programs", "VELTATOR", "Localfy");
            string branded = Path.Combine(Path.GetTempPath(), "lad", "Programs", "Tallelin", "Localfy");

            // The fourth and fifth arguments say which folders hold an install; with no
            // registration and neither present, the branded folder is chosen as a full path.
            Assert.Equal(Path.GetFullPath(branded), SetupForm.SelectInstallDestination(legacy, branded, null, false, false));
            // A lone legacy install is installed to the branded folder, which it is moved into.
            Assert.Equal(Path.GetFullPath(branded), SetupForm.SelectInstallDestination(legacy, branded, legacy, true, false));
            // Both present and registered at the legacy folder: that registered install is upgraded in place.
            Assert.Equal(Path.GetFullPath(legacy), SetupForm.SelectInstallDestination(legacy, branded, legacy + Path.DirectorySeparatorChar, true, true));
            // Both present and registered at the branded folder: the branded folder is chosen.
            Assert.Equal(Path.GetFullPath(branded), SetupForm.SelectInstallDestination(legacy, branded, branded, true, true));
        }

        [Fact]
        public void TwoInstalls_WithoutASingleRegistration_AreRefused()
        {
            string legacy = Path.Combine(Path.GetTempPath(), "lad", "Programs", "VELTATOR", "Localfy");
            string branded = Path.Combine(Path.GetTempPath(), "lad", "Programs", "Tallelin", "Localfy");

            // Both folders present with no registration cannot be resolved and must throw.
            Assert.Throws<MultipleLocalfyInstallationsException>(() => SetupForm.SelectInstallDestination(legacy, branded, null, true, true));
            // A registration naming a third folder decides nothing.
            Assert.Throws<MultipleLocalfyInstallationsException>(() => SetupForm.SelectInstallDestination(legacy, branded, Path.Combine(Path.GetTempPath(), "elsewhere"), true, true));

            // Setup started where both are installed says why in a message box and ends.
            using (var home = new TemporaryHome())
            {
                foreach (string maker in new[] { "VELTATOR", "Tallelin" })
                {
                    string folder = Path.Combine(home.LocalAppData, "Programs", maker, "Localfy");
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "Localfy.exe"), "installed");
                }
                // Main is static and non-public, so it is reached by reflection on the setup
                // assembly.
                MethodInfo main = typeof(SetupForm).Assembly.GetType("Veltator.Localfy.Setup.SetupProgram").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);

                // With no owner form, every modal window counts; exactly one box, captioned
                // "Localfy setup", must appear while Main runs with no arguments.
                Assert.Equal(new[] { "Localfy setup" }, TestDialogs.AnswerWhile(null, "OK", () => main.Invoke(null, new object[] { new string[0] })));
            }
        }

        [Fact]
        public void FailedShortcut_RollsBackTheLegacyMoveAndRegistration()
        {
            using (var home = new TemporaryHome())
            {
                string legacy = Path.Combine(home.LocalAppData, "Programs", "VELTATOR", "Localfy");
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "Localfy.exe"), "legacy build");
                File.WriteAllText(Path.Combine(legacy, "Uninstall.ps1"), "legacy uninstaller");
                // Registers the legacy install with an older version so the test can check
                // afterwards that the legacy key still holds these values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LegacyKey))
                {
                    key.SetValue("DisplayName", "Localfy");
                    key.SetValue("DisplayVersion", "1.0.5");
                    key.SetValue("InstallLocation", legacy);
                }

                List<string> captions = InstallWithDialogsAnswered();

                // Mono has no WScript.Shell, so the Start menu shortcut step fails after the
                // payload, notices and uninstaller were written.
                Assert.Equal(new[] { "Setup error" }, captions);
                // After rollback, the legacy files keep their old contents.
                Assert.Equal("legacy build", File.ReadAllText(Path.Combine(legacy, "Localfy.exe")));
                Assert.Equal("legacy uninstaller", File.ReadAllText(Path.Combine(legacy, "Uninstall.ps1")));
                // Only the two original files remain, so no new payload, notices or rollback copy
                // was left in the legacy folder.
                Assert.Equal(new[] { "Localfy.exe", "Uninstall.ps1" }, Directory.GetFiles(legacy).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray());
                // The move into the branded folder was undone, down to the branded parent folder.
                Assert.False(Directory.Exists(Path.Combine(home.LocalAppData, "Programs", "Tallelin")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LegacyKey))
                {
                    Assert.Equal("1.0.5", key.GetValue("DisplayVersion"));
                    Assert.Equal(legacy, key.GetValue("InstallLocation"));
                }
                // The branded uninstall key written during the move must be gone.
                Assert.Null(Registry.CurrentUser.OpenSubKey(BrandedKey));
            }
        }

        [Fact]
        public void FailureBeforeTheSwap_MovesTheLegacyFolderBackWithoutSetupFiles()
        {
            using (var home = new TemporaryHome())
            {
                string legacy = Path.Combine(home.LocalAppData, "Programs", "VELTATOR", "Localfy");
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "Localfy.exe"), "legacy build");
                // Notices over 1 MiB stop Setup after its rollback copy of the executable is made.
                File.WriteAllBytes(Path.Combine(legacy, "Third-party notices.txt"), new byte[1100000]);

                Assert.Equal(new[] { "Setup error" }, InstallWithDialogsAnswered());
                // File system entries are listed, not just files, so a leftover staging folder
                // would fail the test too.
                Assert.Equal(new[] { "Localfy.exe", "Third-party notices.txt" }, Directory.GetFileSystemEntries(legacy).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray());
                Assert.False(Directory.Exists(Path.Combine(home.LocalAppData, "Programs", "Tallelin")));
            }
        }

        [Fact]
        public void Uninstaller_IsUtf8WithAByteOrderMarkForWindowsPowerShell()
        {
            using (var home = new TemporaryHome())
            {
                string folder = Path.Combine(home.Root, "Jörg", "Localfy");
                Directory.CreateDirectory(folder);
                // WriteUninstaller is non-public; it takes the install folder and the uninstall
                // key path and writes Uninstall.ps1 there.
                typeof(SetupForm).GetMethod("WriteUninstaller", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { folder, BrandedKey });
                byte[] script = File.ReadAllBytes(Path.Combine(folder, "Uninstall.ps1"));
                // EF BB BF is the UTF-8 byte order mark; Windows PowerShell reads a script without
                // it in the system code page, which would garble the non-ASCII folder name.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, script.Take(3));
                // The non-ASCII folder name must survive a UTF-8 round trip inside the script.
                Assert.Contains("Jörg", System.Text.Encoding.UTF8.GetString(script));
            }
        }

        [Fact]
        public void FailedShortcut_DuringAnUpgrade_RestoresTheOldFilesAndRegistryValues()
        {
            using (var home = new TemporaryHome())
            {
                string branded = Path.Combine(home.LocalAppData, "Programs", "Tallelin", "Localfy");
                Directory.CreateDirectory(branded);
                File.WriteAllText(Path.Combine(branded, "Localfy.exe"), "1.0.5 build");
                File.WriteAllText(Path.Combine(branded, "Third-party notices.txt"), "old notices");
                File.WriteAllText(Path.Combine(branded, "Uninstall.ps1"), "old uninstaller");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(BrandedKey))
                {
                    key.SetValue("DisplayName", "Localfy");
                    key.SetValue("DisplayVersion", "1.0.5");
                    key.SetValue("InstallLocation", branded);
                }

                List<string> captions = InstallWithDialogsAnswered();

                Assert.Equal(new[] { "Setup error" }, captions);
                Assert.Equal("1.0.5 build", File.ReadAllText(Path.Combine(branded, "Localfy.exe")));
                Assert.Equal("old notices", File.ReadAllText(Path.Combine(branded, "Third-party notices.txt")));
                Assert.Equal("old uninstaller", File.ReadAllText(Path.Combine(branded, "Uninstall.ps1")));
                // No rollback copy or staging file is left beside them.
                Assert.Equal(3, Directory.GetFileSystemEntries(branded).Length);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(BrandedKey))
                {
                    // The value names must be exactly the original three, so no value added during
                    // the upgrade survives rollback.
                    Assert.Equal(new[] { "DisplayName", "DisplayVersion", "InstallLocation" }, key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal).ToArray());
                    Assert.Equal("1.0.5", key.GetValue("DisplayVersion"));
                }
            }
        }

        /// <summary>
        /// Runs the /quiet path (InstallNow) on a shown SetupForm and closes every message box it
        /// raises, returning their captions.
        /// </summary>
        private static List<string> InstallWithDialogsAnswered()
        {
            using (var form = new SetupForm())
            {
                form.Show();
                // The form itself is the owner, so only the dialogs it raises are answered.
                return TestDialogs.AnswerWhile(form, "OK", form.InstallNow);
            }
        }
    }

    internal static class TestDialogs
    {
        /// <summary>
        /// Runs action while a timer answers each modal window other than owner by clicking the
        /// button named answer (or closing it), and returns the captions it answered.
        /// </summary>
        public static List<string> AnswerWhile(Form owner, string answer, Action action)
        {
            var captions = new List<string>();
            // A Windows Forms timer ticks on the UI thread's message loop; a modal dialog shown
            // inside action runs its own loop, so ticks still fire while it is open.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // OpenForms is copied first because clicking or closing a form changes the
                    // collection during the loop.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Modeless forms, such as a shown SetupForm, are left alone.
                        if (open == owner || !open.Modal) continue;
                        captions.Add(open.Text);
                        // Ampersands are removed so a mnemonic label such as "&OK" still matches
                        // answer.
                        Button button = open.Controls.OfType<Button>().FirstOrDefault(candidate => candidate.Text.Replace("&", "") == answer);
                        // With no matching button the window is closed instead; either way its
                        // caption is already recorded.
                        if (button != null) button.PerformClick();
                        else open.Close();
                    }
                };
                timer.Start();
                action();
                // Stopping before the timer is disposed means no tick runs after action returns.
                timer.Stop();
            }
            return captions;
        }
    }

    /// <summary>
    /// Points this process's LocalApplicationData (XDG_DATA_HOME), working folder (Mono has no
    /// Start menu folder, so shortcut paths are relative) and Mono's per-user registry at a new
    /// temporary home, and puts them back on Dispose. Mono reads HOME once per process, so the
    /// registry store is moved through its KeyHandler.
    /// </summary>
    internal sealed class TemporaryHome : IDisposable
    {
        /// <summary>
        /// Null when the runtime has no such type, as on the .NET Framework; the registry is then
        /// left unredirected.
        /// </summary>
        private static readonly Type MonoKeyHandler = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
        private readonly string previousDataHome;
        private readonly string previousDirectory;
        private readonly object previousRegistryStore;
        public readonly string Root;

        public TemporaryHome()
        {
            // Format "N" gives 32 hex digits with no hyphens, so each home is a new folder name.
            Root = Path.Combine(Path.GetTempPath(), "localfy-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(LocalAppData);
            previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            previousDirectory = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
            Environment.CurrentDirectory = Root;
            // Only on Mono: the current user store is saved so Dispose can restore it.
            if (MonoKeyHandler != null)
            {
                previousRegistryStore = MonoKeyHandler.GetProperty("UserStore", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null);
                // Mono's per-user registry lives under .mono/registry, so the store is pointed
                // there inside the new home.
                SetRegistryStore(Path.Combine(Root, ".mono", "registry"));
            }
        }

        public string LocalAppData { get { return Path.Combine(Root, ".local", "share"); } }

        /// <summary>
        /// Swaps Mono's user registry store; callers must check that MonoKeyHandler is not null
        /// first.
        /// </summary>
        private static void SetRegistryStore(object store)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Locking on the handler type keeps other users of these static tables out during the
            // swap.
            lock (MonoKeyHandler)
            {
                // Pending writes go to the old store first, so no flush timer writes there later.
                Hashtable handlers = (Hashtable)MonoKeyHandler.GetField("dir_to_handler", flags).GetValue(null);
                foreach (object handler in handlers.Values.Cast<object>().ToList()) MonoKeyHandler.GetMethod("Flush", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, null);
                // The handler caches are cleared so the next key opened builds a handler against
                // the new store rather than reusing one tied to the old files.
                handlers.Clear();
                ((Hashtable)MonoKeyHandler.GetField("key_to_handler", flags).GetValue(null)).Clear();
                // The store is set through its backing field, while the constructor reads it
                // through the UserStore property.
                MonoKeyHandler.GetField("user_store", flags).SetValue(null, store);
            }
        }

        public void Dispose()
        {
            // The registry is restored first, so it flushes pending writes into the temporary
            // store before that folder is deleted.
            if (MonoKeyHandler != null) SetRegistryStore(previousRegistryStore);
            // The working folder must leave Root before Root is deleted, since it sits inside it.
            Environment.CurrentDirectory = previousDirectory;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            // Deletion is recursive; an IOException here is ignored, so Dispose does not throw
            // once the environment has been restored.
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
