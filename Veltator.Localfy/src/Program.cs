/*
 * Starts the player as one instance per Windows session, with crash handlers and an on-demand
 * loader for embedded audio assemblies in place before the main window opens. Main registers the
 * resolver and both exception handlers first, then claims a named mutex through
 * SingleInstanceLease. Only the instance that holds the mutex goes on to cleanup, metrics and the
 * message loop, and the lease is released when Run returns. CrashReportStore writes reports only
 * while a consent marker file exists, encrypts each report for the current Windows user and keeps
 * the twenty newest.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    [Serializable]
    public class LocalProfile
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in N format: 32 hex digits with no hyphens or
        /// braces.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "Local profile";
    }

    [Serializable]
    public class ProfileRegistry
    {
        public string ActiveProfileId = "";
        public List<LocalProfile> Profiles = new List<LocalProfile>();
    }

    internal sealed class SingleInstanceLease : IDisposable
    {
        private readonly Mutex mutex;
        private bool disposed;

        private SingleInstanceLease(Mutex mutex) { this.mutex = mutex; }

        public static SingleInstanceLease TryAcquire(string name)
        {
            bool createdNew;
            // With initiallyOwned set to true, the calling thread owns the mutex only when
            // createdNew is true; if the name already exists, the handle owns nothing and is
            // closed at once.
            var mutex = new Mutex(true, name, out createdNew);
            if (!createdNew) { mutex.Dispose(); return null; }
            return new SingleInstanceLease(mutex);
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the mutex is never released twice.
            if (disposed) return;
            disposed = true;
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; the handle is still closed in finally.
            try { mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            finally { mutex.Dispose(); }
        }
    }

    internal static class CrashReportStore
    {
        /// <summary>
        /// Read must use the same bytes, so changing this makes existing reports unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Localfy crash report v1");
        private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallelin", "Localfy", "CrashReports");
        /// <summary>
        /// Consent is only the presence of this file; its text is never read.
        /// </summary>
        private static readonly string ConsentPath = Path.Combine(DirectoryPath, "enabled");
        private static readonly object Sync = new object();

        public static bool Enabled { get { return File.Exists(ConsentPath); } }

        public static void SetEnabled(bool enabled)
        {
            // Disabling removes only the marker, and reports already written stay until Delete is
            // called.
            if (enabled)
            {
                Directory.CreateDirectory(DirectoryPath);
                if (!File.Exists(ConsentPath)) File.WriteAllText(ConsentPath, "Local crash reports enabled by the user. No automatic uploads." + Environment.NewLine, new UTF8Encoding(false));
            }
            else if (File.Exists(ConsentPath)) File.Delete(ConsentPath);
        }

        public static void Capture(Exception exception, string source)
        {
            // A non-Exception ExceptionObject reaches here as null through the as-cast in Main and
            // is skipped.
            if (!Enabled || exception == null) return;
            try
            {
                // Serializes captures from the UI-thread and background handlers, so pruning never
                // overlaps a write within this process.
                lock (Sync)
                {
                    Directory.CreateDirectory(DirectoryPath);
                    string report = "Localfy crash report" + Environment.NewLine
                        + "UTC: " + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine
                        + "Source: " + source + Environment.NewLine
                        + "Localfy file version: " + Assembly.GetExecutingAssembly().GetName().Version + Environment.NewLine
                        + ".NET version: " + Environment.Version + Environment.NewLine
                        + "Windows: " + Environment.OSVersion + Environment.NewLine
                        + Environment.NewLine + exception;
                    string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // For example, C:\Users\me\Music in a stack trace becomes %USERPROFILE%\Music.
                    if (!string.IsNullOrWhiteSpace(profile)) report = report.Replace(profile, "%USERPROFILE%");
                    // The cut is at 65536 UTF-16 characters, which is at most about 196 KB of
                    // UTF-8, so the output stays below the 1 MiB limit that Read checks.
                    if (report.Length > 65536) report = report.Substring(0, 65536) + Environment.NewLine + "[Report truncated]";
                    byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(report), Entropy, DataProtectionScope.CurrentUser);
                    // The fixed-width UTC timestamp makes name order match time order, and 8 GUID
                    // characters keep two reports written in the same millisecond distinct.
                    string path = Path.Combine(DirectoryPath, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".lcr");
                    // CreateNew throws rather than overwrite an existing file, and Flush(true)
                    // pushes the bytes to disk before the handle closes.
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(encrypted, 0, encrypted.Length); output.Flush(true); }
                    // Names come back newest first, so with 23 reports the three oldest are
                    // deleted; a file that cannot be deleted is left for a later capture.
                    foreach (var oldReport in ListReports().Skip(20)) { try { File.Delete(oldReport); } catch { } }
                }
            }
            catch { /* A crash reporter must never create a second failure. */ }
        }

        public static List<string> ListReports()
        {
            // A missing folder gives an empty list instead of an exception.
            return Directory.Exists(DirectoryPath) ? Directory.GetFiles(DirectoryPath, "*.lcr", SearchOption.TopDirectoryOnly).OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        }

        public static string Read(string path)
        {
            string full = Path.GetFullPath(path);
            // GetFullPath has already resolved any .. segments, and the trailing separator stops a
            // sibling folder such as CrashReports2 from passing the prefix test.
            string root = Path.GetFullPath(DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !full.EndsWith(".lcr", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This is not a Localfy crash report.");
            byte[] encrypted = File.ReadAllBytes(full);
            if (encrypted.Length > 1048576) throw new InvalidDataException("This crash report is unexpectedly large.");
            // Unprotect succeeds only for the same Windows user and the same entropy, and throws
            // CryptographicException otherwise.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
        }

        public static void Delete(string path)
        {
            // Uses the same folder and extension check as Read, so only report files can be
            // deleted.
            string full = Path.GetFullPath(path);
            string root = Path.GetFullPath(DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !full.EndsWith(".lcr", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This is not a Localfy crash report.");
            File.Delete(full);
        }
    }

    internal static class Program
    {
        private static readonly object bundledAudioAssemblySync = new object();
        /// <summary>
        /// Assembly.Load on bytes creates a distinct assembly on every call, so caching by simple
        /// name keeps one copy and stable type identity across repeated resolve events.
        /// </summary>
        private static readonly Dictionary<string, Assembly> bundledAudioAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        private static void Main()
        {
            // Registered first so bundled dependencies can be resolved during the rest of startup.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBundledAudioAssembly;
            Application.ThreadException += (sender, args) =>
            {
                ProductMetrics.RecordCrash();
                CrashReportStore.Capture(args.Exception, "Windows Forms UI thread");
                // The message box is wrapped so that a failure here cannot prevent the exit with
                // code 1.
                try { MessageBox.Show("Localfy encountered an unexpected error and needs to close. If crash reporting is enabled, you can review the local report in Settings after reopening.", "Localfy error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                catch { }
                Environment.Exit(1);
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                ProductMetrics.RecordCrash();
                CrashReportStore.Capture(args.ExceptionObject as Exception, "Unhandled background or startup error");
            };
            DpiSupport.Enable();
            // SetCompatibleTextRenderingDefault throws once any window exists, so these calls must
            // come before a form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Local\ prefix scopes the mutex to the current logon session, so other sessions
            // can each run their own instance.
            using (SingleInstanceLease lease = SingleInstanceLease.TryAcquire(@"Local\VELTATOR.Localfy"))
            {
                if (lease == null)
                {
                    MessageBox.Show("Localfy is already open. Switch to the running window to continue.", "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A second launch returns above, so this cleanup runs only in the instance that
                // holds the lease.
                ProtectedLibraryStorage.CleanupStalePlaybackFiles();
                ProductMetrics.Start();
                // EndSession runs in every case, and the lease is released after it when the using
                // block ends.
                try { Application.Run(new MainForm()); }
                catch (Exception ex) { ProductMetrics.RecordCrash(); CrashReportStore.Capture(ex, "Startup or application shutdown"); MessageBox.Show("Localfy could not open the library safely. No library files were removed." + Environment.NewLine + Environment.NewLine + ex.GetBaseException().Message, "Localfy could not start", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { ProductMetrics.EndSession(); }
            }
        }

        /// <summary>Loads only Localfy's private, non-UI audio dependencies from embedded resources.</summary>
        private static Assembly ResolveBundledAudioAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyName = new AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(assemblyName)) return null;
                lock (bundledAudioAssemblySync)
                {
                    Assembly existing;
                    if (bundledAudioAssemblies.TryGetValue(assemblyName, out existing)) return existing;
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Localfy.AudioDependencies." + assemblyName + ".dll"))
                    {
                        // Null lets the runtime report its normal load failure.
                        if (resource == null) return null;
                        using (MemoryStream copy = new MemoryStream())
                        {
                            resource.CopyTo(copy);
                            Assembly loaded = Assembly.Load(copy.ToArray());
                            bundledAudioAssemblies[assemblyName] = loaded;
                            return loaded;
                        }
                    }
                }
            }
            catch { /* The normal assembly resolution error remains safer than a second failure. */ }
            // Reached only after a swallowed exception, which hands the failure back to the
            // runtime.
            return null;
        }
    }
}
