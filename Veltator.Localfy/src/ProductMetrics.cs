/*
 * Optional product metrics, shared by Localfy and its Setup. Consent is the presence of
 * metrics-enabled under LocalApplicationData\Tallelin\Localfy\Privacy. Beside it live the random
 * installation ID, the queued events (metrics-pending-events.bin), the running session
 * (metrics-active-session.bin) and queued server deletion requests, each encrypted for the current
 * Windows user. An event holds only its type, the installation ID, a session ID for launch, crash
 * and end-of-session events, the app version and the UTC day. Queued events and deletion requests
 * are posted to the endpoint named by the LOCALFY_METRICS_ENDPOINT environment variable; with none
 * set nothing leaves the machine and the queue waits. A session file left by a run that never
 * reached EndSession is reported as a crash on the next Start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Veltator.Localfy
{
    internal static class ProductMetrics
    {
        /// <summary>
        /// Reading needs the same bytes, so changing this makes every queued file unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Localfy product metrics v1");
        private static readonly object Sync = new object();
        private static readonly object SendSync = new object();
        private static string sessionId;
        private static bool pendingDeletionQueueReadable = true;
        private static bool pendingErasureForCurrentInstallId;
        private static bool localEraseIdentifierClearConfirmed;

        private static string PrivacyDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallelin", "Localfy", "Privacy"); } }
        private static string ConsentPath { get { return Path.Combine(PrivacyDirectory, "metrics-enabled"); } }
        private static string InstallIdPath { get { return Path.Combine(PrivacyDirectory, "metrics-install-id.bin"); } }
        private static string PendingEventsPath { get { return Path.Combine(PrivacyDirectory, "metrics-pending-events.bin"); } }
        private static string ActiveSessionPath { get { return Path.Combine(PrivacyDirectory, "metrics-active-session.bin"); } }
        private static string PendingDeletionsPath { get { return Path.Combine(PrivacyDirectory, "metrics-pending-deletions.bin"); } }

        /// <summary>Consent is only the presence of the marker file; its text is never read.</summary>
        public static bool Enabled { get { return File.Exists(ConsentPath); } }

        /// <summary>True while no queued-events file is on disk.</summary>
        public static bool PendingEventsClearConfirmed { get { return !File.Exists(PendingEventsPath); } }

        /// <summary>Whether the last read of the deletion queue succeeded (a missing file reads as empty).</summary>
        public static bool PendingDeletionQueueReadable { get { return pendingDeletionQueueReadable; } }

        /// <summary>Whether the last opt-in found the current installation ID waiting for server deletion.</summary>
        public static bool PendingErasureForCurrentInstallId { get { return pendingErasureForCurrentInstallId; } }

        /// <summary>Whether the last erase left no local installation ID on disk.</summary>
        public static bool LocalEraseIdentifierClearConfirmed { get { return localEraseIdentifierClearConfirmed; } }

        /// <summary>
        /// Turns sharing on or off and returns the state now in effect. Turning it off clears the
        /// queued events and the running session but keeps the installation ID. Turning it on is
        /// refused while old queued events remain, the deletion queue cannot be read or holds the
        /// current ID.
        /// </summary>
        public static bool SetEnabled(bool enabled)
        {
            lock (Sync)
            {
                try
                {
                    if (!enabled)
                    {
                        TryDelete(ConsentPath);
                        TryDelete(PendingEventsPath);
                        TryDelete(ActiveSessionPath);
                        sessionId = null;
                        return Enabled;
                    }
                    if (Enabled) return true;
                    // A file that outlived an earlier opt-out would be sent under the new consent.
                    TryDelete(PendingEventsPath);
                    if (!PendingEventsClearConfirmed) return false;
                    List<string> deletions = ReadPendingDeletions();
                    if (deletions == null) return false;
                    string installId = ReadInstallId();
                    pendingErasureForCurrentInstallId = installId != null && deletions.Contains(installId);
                    if (pendingErasureForCurrentInstallId) return false;
                    if (installId == null) WriteProtected(InstallIdPath, new[] { NewId() });
                    Directory.CreateDirectory(PrivacyDirectory);
                    File.WriteAllText(ConsentPath, "Optional product metrics enabled by the user." + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    if (!IsStorageFailure(ex)) throw;
                }
                return Enabled;
            }
        }

        /// <summary>Setup's name for SetEnabled: the consent chosen in the installer window.</summary>
        public static bool SetConsent(bool enabled)
        {
            return SetEnabled(enabled);
        }

        public static void RecordInstallation()
        {
            QueueEvent("installation", null);
            BeginSend();
        }

        /// <summary>
        /// Starts a session: reports a session left open by an earlier run as a crash, records the
        /// launch and posts what is queued. Deletion requests are retried even with sharing off.
        /// </summary>
        public static void Start()
        {
            lock (Sync)
            {
                try
                {
                    string[] previous = ReadProtected(ActiveSessionPath);
                    if (previous != null && previous.Length > 0 && Enabled) QueueEventCore("crash", previous[0]);
                    TryDelete(ActiveSessionPath);
                    sessionId = null;
                    if (Enabled)
                    {
                        sessionId = NewId();
                        WriteProtected(ActiveSessionPath, new[] { sessionId });
                        QueueEventCore("launch", sessionId);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsStorageFailure(ex)) throw;
                }
            }
            BeginSend();
        }

        /// <summary>Records a clean end of the running session and posts the queue.</summary>
        public static void EndSession()
        {
            lock (Sync)
            {
                if (sessionId == null) return;
                QueueEvent("end", sessionId);
                sessionId = null;
                TryDelete(ActiveSessionPath);
            }
            BeginSend();
        }

        /// <summary>
        /// Records a crash of the running session. The session file is removed so the next Start
        /// does not count the same crash again. It never throws.
        /// </summary>
        public static void RecordCrash()
        {
            try
            {
                lock (Sync)
                {
                    if (sessionId == null) return;
                    QueueEvent("crash", sessionId);
                    sessionId = null;
                    TryDelete(ActiveSessionPath);
                }
            }
            catch { /* A crash handler must never create a second failure. */ }
        }

        /// <summary>
        /// Turns sharing off, queues a server deletion request for the local installation ID and
        /// then removes that ID. Returns whether a deletion request was stored. The ID is kept
        /// when the request could not be stored, so a later erase can still name it.
        /// </summary>
        public static bool EraseSharedData()
        {
            bool requestQueued = false;
            lock (Sync)
            {
                SetEnabled(false);
                localEraseIdentifierClearConfirmed = false;
                try
                {
                    List<string> deletions = ReadPendingDeletions();
                    if (deletions == null) return false;
                    string installId = ReadInstallId();
                    if (installId != null)
                    {
                        if (!deletions.Contains(installId)) deletions.Add(installId);
                        WriteProtected(PendingDeletionsPath, deletions.ToArray());
                        requestQueued = true;
                    }
                    TryDelete(InstallIdPath);
                    localEraseIdentifierClearConfirmed = !File.Exists(InstallIdPath);
                }
                catch (Exception ex)
                {
                    if (!IsStorageFailure(ex)) throw;
                }
            }
            if (requestQueued) BeginSend();
            return requestQueued;
        }

        private static void QueueEvent(string eventType, string session)
        {
            lock (Sync)
            {
                try { if (Enabled) QueueEventCore(eventType, session); }
                catch (Exception ex) { if (!IsStorageFailure(ex)) throw; }
            }
        }

        private static void QueueEventCore(string eventType, string session)
        {
            string installId = ReadInstallId();
            if (installId == null)
            {
                installId = NewId();
                WriteProtected(InstallIdPath, new[] { installId });
            }
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string record = "{\"event\":\"" + eventType + "\",\"installId\":\"" + installId + "\",\"sessionId\":" + (session == null ? "null" : "\"" + session + "\"") + ",\"version\":\"" + version + "\",\"day\":\"" + day + "\"}";
            List<string> queued = (ReadProtected(PendingEventsPath) ?? new string[0]).ToList();
            queued.Add(record);
            WriteProtected(PendingEventsPath, queued.ToArray());
        }

        /// <summary>Posts on a separate thread so neither window waits for the network.</summary>
        private static void BeginSend()
        {
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LOCALFY_METRICS_ENDPOINT"))) return;
            new Thread(SendPending) { IsBackground = false, Name = "Localfy metrics" }.Start();
        }

        private static void SendPending()
        {
            string endpoint = Environment.GetEnvironmentVariable("LOCALFY_METRICS_ENDPOINT");
            lock (SendSync)
            {
                try
                {
                    string[] deletions;
                    string[] events;
                    lock (Sync)
                    {
                        deletions = ReadProtected(PendingDeletionsPath) ?? new string[0];
                        events = Enabled ? ReadProtected(PendingEventsPath) ?? new string[0] : new string[0];
                    }
                    var sentDeletions = new List<string>();
                    foreach (string installId in deletions)
                        if (Post(endpoint, "{\"event\":\"delete\",\"installId\":\"" + installId + "\"}")) sentDeletions.Add(installId);
                    bool eventsSent = events.Length > 0 && Post(endpoint, string.Join("\n", events));
                    lock (Sync)
                    {
                        // Anything queued while the posts ran stays for the next send.
                        if (sentDeletions.Count > 0)
                        {
                            string[] remaining = (ReadProtected(PendingDeletionsPath) ?? new string[0]).Except(sentDeletions).ToArray();
                            if (remaining.Length == 0) TryDelete(PendingDeletionsPath);
                            else WriteProtected(PendingDeletionsPath, remaining);
                        }
                        if (eventsSent && Enabled)
                        {
                            string[] remaining = (ReadProtected(PendingEventsPath) ?? new string[0]).Skip(events.Length).ToArray();
                            if (remaining.Length == 0) TryDelete(PendingEventsPath);
                            else WriteProtected(PendingEventsPath, remaining);
                        }
                    }
                }
                catch { /* Unsent records stay queued for a later start. */ }
            }
        }

        private static bool Post(string endpoint, string body)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Method = "POST";
                request.ContentType = "application/x-ndjson";
                request.UserAgent = "Localfy/1.0.6";
                request.Timeout = 10000;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
            }
            catch (WebException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>Returns the queued IDs, or null (and clears PendingDeletionQueueReadable) when the file cannot be read.</summary>
        private static List<string> ReadPendingDeletions()
        {
            try
            {
                List<string> deletions = (ReadProtected(PendingDeletionsPath) ?? new string[0]).ToList();
                pendingDeletionQueueReadable = true;
                return deletions;
            }
            catch (Exception ex)
            {
                if (!IsStorageFailure(ex)) throw;
                pendingDeletionQueueReadable = false;
                return null;
            }
        }

        private static string ReadInstallId()
        {
            string[] lines = ReadProtected(InstallIdPath);
            return lines != null && lines.Length > 0 && lines[0].Length == 32 ? lines[0] : null;
        }

        /// <summary>Null for a missing file; throws when the file cannot be read or decrypted.</summary>
        private static string[] ReadProtected(string path)
        {
            if (!File.Exists(path)) return null;
            byte[] encrypted = File.ReadAllBytes(path);
            string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
            return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Writes beside the target and then moves it into place, so a reader never sees half a file.</summary>
        private static void WriteProtected(string path, string[] lines)
        {
            Directory.CreateDirectory(PrivacyDirectory);
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Join("\n", lines)), Entropy, DataProtectionScope.CurrentUser);
            string staging = path + ".tmp";
            using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(encrypted, 0, encrypted.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { if (!IsStorageFailure(ex)) throw; }
        }

        private static bool IsStorageFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is System.Security.SecurityException;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
