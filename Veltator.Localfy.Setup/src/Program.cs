/*
 * Runs a per-user Windows setup dialog that installs an embedded executable and a third-party
 * notices file under Local AppData. When RuntimePrerequisite.IsInstalled reports false, it first
 * downloads, verifies and runs the Microsoft .NET Framework 4.8.1 web installer. Control runs from
 * the button or the Shown event into BeginInstall, then either straight to InstallApplication or
 * through BeginRuntimeDownload, StartRuntimeInstaller and CompleteRuntimeInstaller. The form's
 * download client, installer process and temp-path fields hold the in-progress state, and
 * FormClosing reads them to refuse or defer closing. InstallApplication snapshots files and
 * current-user uninstall keys before writing, swaps staged copies into place, and restores the
 * snapshots if a step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Veltator.Localfy.Setup
{
    /// <summary>
    /// Single dialog that owns both the runtime bootstrap and the app install; all of its work runs
    /// on the UI thread, and status and install are the shared outputs every path writes to.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Uninstall key used only when the destination is exactly the legacy folder (see
        /// SelectUninstallRegistryPath). It is also the key removed after a legacy folder is
        /// promoted, provided its values still match.
        /// </summary>
        private const string LegacyUninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VELTATOR Localfy";
        /// <summary>
        /// Uninstall key written for every destination other than the legacy folder.
        /// </summary>
        private const string BrandedUninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Tallelin Localfy";

        /// <summary>
        /// Copy of one HKCU key's values so rollback can rewrite the key exactly. Existed false
        /// means the key was absent, and RestoreRegistrySnapshot then deletes the key rather than
        /// recreating it.
        /// </summary>
        private sealed class RegistrySnapshot
        {
            /// <summary>
            /// False for a fresh snapshot, and left false when the key could not be opened at
            /// capture time.
            /// </summary>
            public bool Existed;
            /// <summary>
            /// Values and Kinds are filled together under the same names; lookups ignore case, as
            /// registry value names do.
            /// </summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, RegistryValueKind> Kinds = new Dictionary<string, RegistryValueKind>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Dark theme palette; blue is the install button fill.
        /// </summary>
        private readonly Color black = Color.FromArgb(9, 10, 12);
        private readonly Color panel = Color.FromArgb(17, 19, 22);
        private readonly Color blue = Color.FromArgb(66, 139, 238);
        private Label status;
        private Button install;
        private CheckBox productMetricsConsent;
        private ProgressBar dependencyProgress;
        /// <summary>
        /// Non-null only while the runtime download is running. FormClosing and
        /// FinishDependencyFailure treat it as the in-progress flag and cancel it.
        /// </summary>
        private WebClient dependencyDownloadClient;
        /// <summary>
        /// Set just before the elevated installer starts and cleared when its result is handled or
        /// its start fails. While it is set, FormClosing refuses to close the form.
        /// </summary>
        private Process dependencyInstallerProcess;
        /// <summary>
        /// Per-run temp folder holding the downloaded installer; CleanupDependencyDownload deletes
        /// it only when empty and then nulls it.
        /// </summary>
        private string dependencyTempDirectory;
        private string dependencyInstallerPath;
        /// <summary>
        /// Set when the user closes during a download; the download completion handler then
        /// discards the result, cleans up and closes the form.
        /// </summary>
        private bool closeAfterDependencyCancel;

        /// <summary>
        /// Shows the dialog and waits for the user to press the install button.
        /// </summary>
        public SetupForm() : this(false)
        {
        }

        /// <summary>
        /// Builds a fixed-size dark dialog at hard-coded pixel positions. The install destination
        /// is resolved once here and captured by both install triggers. When installImmediately is
        /// true, the install starts as soon as the window is shown.
        /// </summary>
        public SetupForm(bool installImmediately)
        {
            // A 96 DPI baseline with Dpi scaling lets the pixel coordinates below scale on
            // high-DPI displays.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Localfy Setup";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(510, 444);
            BackColor = black;
            ForeColor = Color.FromArgb(238, 240, 243);
            Font = new Font("Segoe UI", 9F);
            SetupWindowChrome.UseDarkTitleBar(this);
            // Uses the setup executable's own icon, falling back to the generic application icon
            // when extraction throws.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch { Icon = SystemIcons.Application; }

            var brand = new Label { Text = "LOCALFY", Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(33, 27) };
            Controls.Add(brand);
            var version = new Label { Text = "WINDOWS  ·  VERSION 1.0.6", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = Color.FromArgb(138, 145, 155), AutoSize = true, Location = new Point(36, 67) };
            Controls.Add(version);
            var rule = new Panel { BackColor = Color.FromArgb(43, 47, 53), Location = new Point(34, 99), Size = new Size(442, 1) };
            Controls.Add(rule);
            var title = new Label { Text = "Install Localfy on this PC", Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = Color.FromArgb(238, 240, 243), AutoSize = true, Location = new Point(35, 121) };
            Controls.Add(title);
            var body = new Label
            {
                Text = "Playback works offline. Localfy's audio libraries are included; Setup installs Microsoft .NET Framework 4.8.1 only if it is missing.",
                Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(155, 161, 170), AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Location = new Point(36, 156), Size = new Size(442, 42)
            };
            Controls.Add(body);
            // GetInstallDestination can throw when both the legacy and branded executables exist
            // with no unambiguous registration. It is not caught here, so the exception leaves the
            // constructor.
            string destination = GetInstallDestination();
            // Counts as an upgrade when an executable already exists at either the chosen or the
            // legacy folder.
            bool isUpgrade = File.Exists(Path.Combine(destination, "Localfy.exe")) || File.Exists(Path.Combine(GetLegacyInstallDestination(), "Localfy.exe"));
            // The consent box starts checked only on an upgrade where ProductMetrics.Enabled is
            // true; fresh installs start unchecked.
            productMetricsConsent = new CheckBox
            {
                Text = "Share optional product metrics with Tallelin",
                Checked = isUpgrade && ProductMetrics.Enabled,
                Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(220, 223, 228), AutoSize = false,
                Location = new Point(36, 201), Size = new Size(442, 25)
            };
            Controls.Add(productMetricsConsent);
            var metricsDisclosure = new Label
            {
                Text = "Optional. Sends random install and session IDs, app version, event type, and UTC date (day only). Crash signals contain no error details; an unclean exit can also mean a forced close or power loss. No account names, music, filenames, paths, or crash text. Counts cover opted-in installs only and are estimates; Cloudflare processes request data including IP. Sessions expire after 90 days; inactive IDs after 180. Turn off sharing anytime; use Erase shared data in Settings to request deletion of linked records.",
                Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(138, 145, 155), AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Location = new Point(36, 227), Size = new Size(442, 84)
            };
            Controls.Add(metricsDisclosure);

            var pathLabel = new Label { Text = "INSTALL LOCATION", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = Color.FromArgb(128, 135, 144), AutoSize = true, Location = new Point(36, 315) };
            Controls.Add(pathLabel);
            // AutoEllipsis shortens long install paths to fit the fixed 442-pixel width.
            var path = new Label { Text = destination, Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(206, 210, 216), AutoSize = false, AutoEllipsis = true, Location = new Point(36, 335), Size = new Size(442, 24) };
            Controls.Add(path);

            status = new Label { Text = "Internet is needed only if .NET is missing. Windows may request administrator approval.", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(138, 145, 155), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(36, 370), Size = new Size(282, 40) };
            Controls.Add(status);
            // Stays hidden until a runtime download begins; FinishDependencyFailure and the
            // completion paths hide it again.
            dependencyProgress = new ProgressBar { Location = new Point(36, 422), Size = new Size(282, 8), Style = ProgressBarStyle.Continuous, Visible = false };
            Controls.Add(dependencyProgress);
            install = new Button { Text = "Install and open", BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand, Location = new Point(338, 370), Size = new Size(138, 39) };
            install.FlatAppearance.BorderSize = 0;
            // The button and the Shown handler both go through BeginInstall with the destination
            // computed above, so they share its guard against running twice.
            install.Click += delegate { BeginInstall(destination); };
            Controls.Add(install);
            // Starting on Shown rather than in the constructor means the form already has a window
            // handle, which the later BeginInvoke and owned message boxes need.
            Shown += delegate { if (installImmediately) BeginInstall(destination); };
            // Closing is blocked or deferred while runtime work is pending; with no pending work
            // the form closes normally.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The elevated installer's Exited callback posts back to this form with
                // BeginInvoke, so the form must stay open until that result is handled.
                if (dependencyInstallerProcess != null)
                {
                    e.Cancel = true;
                    status.Text = "Wait for the Microsoft runtime setup to finish.";
                    return;
                }
                // The close is cancelled for now; the flag makes DownloadFileCompleted clean up
                // the temp files and call Close itself once the cancellation lands.
                if (dependencyDownloadClient != null)
                {
                    e.Cancel = true;
                    closeAfterDependencyCancel = true;
                    status.Text = "Cancelling the runtime download…";
                    // Errors from CancelAsync are ignored; the deferred close then depends on the
                    // completion event arriving.
                    try { dependencyDownloadClient.CancelAsync(); }
                    catch { }
                }
            };
        }

        /// <summary>
        /// Shared entry for the button and the immediate-install path. It checks for a running
        /// copy, then installs directly or downloads the runtime first.
        /// </summary>
        private void BeginInstall(string destination)
        {
            // A disabled button means a download, runtime install or app install is in progress,
            // so repeated clicks and the Shown trigger do nothing.
            if (!install.Enabled) return;
            // Both the destination and legacy executables are checked before anything is
            // downloaded or written.
            if (IsLocalfyRunningAtKnownInstall(destination))
            {
                status.Text = "Close Localfy before installing an update.";
                MessageBox.Show(this, "Close Localfy before running Setup again. Your current installation was left unchanged.", "Close Localfy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When the runtime check passes, no network access is needed and the app installs and
            // launches at once.
            if (RuntimePrerequisite.IsInstalled())
            {
                InstallApplication(destination);
                return;
            }

            status.Text = "Downloading the required runtime from Microsoft…";
            BeginRuntimeDownload(destination);
        }

        /// <summary>
        /// Creates a fresh temp folder, starts an asynchronous download of the runtime web
        /// installer into it, and returns. The completion handler verifies the file and continues
        /// in StartRuntimeInstaller. Any synchronous failure goes to FinishDependencyFailure, which
        /// also undoes the partial state.
        /// </summary>
        private void BeginRuntimeDownload(string destination)
        {
            try
            {
                // The "N" format gives 32 hex digits with no separators, so each run gets a new
                // folder name instead of reusing an older one.
                dependencyTempDirectory = Path.Combine(Path.GetTempPath(), "Localfy-runtime-" + Guid.NewGuid().ToString("N"));
                // The temp root is checked before the folder is created, and the new folder after,
                // so neither the root nor the folder can be a linked directory.
                EnsureNoReparsePointsInDirectoryChain(Path.GetTempPath());
                Directory.CreateDirectory(dependencyTempDirectory);
                EnsureNoReparsePointsInDirectoryChain(dependencyTempDirectory);
                dependencyInstallerPath = Path.Combine(dependencyTempDirectory, "ndp481-web.exe");
                dependencyProgress.Value = 0;
                dependencyProgress.Visible = true;
                // Disabling the button here is what BeginInstall's Enabled check relies on to
                // ignore further clicks.
                install.Enabled = false;
                status.Text = "Downloading .NET Framework from Microsoft…";
                // The OR adds TLS 1.2 to the protocols the process already allows without removing
                // any of them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                dependencyDownloadClient = new WebClient();
                dependencyDownloadClient.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    // Clamped to 0–100 because ProgressBar.Value throws outside its default
                    // Minimum and Maximum of 0 and 100.
                    dependencyProgress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                    status.Text = "Downloading .NET Framework… " + e.ProgressPercentage + "%";
                };
                // WebClient raises this through the synchronization context of the UI thread that
                // started the download, so the handler updates controls directly.
                dependencyDownloadClient.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                {
                    // The field is cleared first so FormClosing and FinishDependencyFailure stop
                    // treating a download as in progress.
                    WebClient client = dependencyDownloadClient;
                    dependencyDownloadClient = null;
                    if (client != null) client.Dispose();
                    // A pending close wins over the outcome; even a completed download is deleted
                    // and never run.
                    if (closeAfterDependencyCancel)
                    {
                        closeAfterDependencyCancel = false;
                        CleanupDependencyDownload();
                        dependencyProgress.Visible = false;
                        Close();
                        return;
                    }
                    if (e.Cancelled)
                    {
                        FinishDependencyFailure("The runtime download was cancelled.");
                        return;
                    }
                    if (e.Error != null)
                    {
                        FinishDependencyFailure("Setup could not download .NET Framework from Microsoft. Check the internet connection and try again.\r\n\r\n" + e.Error.Message);
                        return;
                    }
                    try
                    {
                        // The file must be a regular file and must pass
                        // RuntimePrerequisite.IsTrustedMicrosoftInstaller before it runs. Any
                        // failure throws into the catch below, where FinishDependencyFailure
                        // deletes the file.
                        EnsureRegularFileIfPresent(dependencyInstallerPath);
                        status.Text = "Verifying Microsoft installer…";
                        if (!RuntimePrerequisite.IsTrustedMicrosoftInstaller(dependencyInstallerPath))
                            throw new InvalidDataException("The downloaded prerequisite did not pass Microsoft signature verification. It was not run.");
                        StartRuntimeInstaller(destination);
                    }
                    catch (Exception ex)
                    {
                        FinishDependencyFailure(ex.Message);
                    }
                };
                // The download lands at dependencyInstallerPath inside the per-run folder;
                // progress and completion arrive through the two handlers above.
                dependencyDownloadClient.DownloadFileAsync(new Uri("https://go.microsoft.com/fwlink/?LinkId=2203304"), dependencyInstallerPath);
            }
            catch (Exception ex)
            {
                FinishDependencyFailure(ex.Message);
            }
        }

        /// <summary>
        /// Starts the verified installer elevated and returns at once. The result is handled later
        /// in CompleteRuntimeInstaller on the UI thread. Start failures dispose the process, clear
        /// the field and report through FinishDependencyFailure.
        /// </summary>
        private void StartRuntimeInstaller(string destination)
        {
            Process process = null;
            try
            {
                // The status is set before Start because the elevation prompt may appear while
                // this method is still running.
                status.Text = "Installing .NET Framework. Approve the Windows prompt if it appears…";
                process = new Process();
                // The arguments ask the installer for passive UI with no automatic restart;
                // restart handling is left to CompleteRuntimeInstaller's exit-code branches.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = dependencyInstallerPath,
                    Arguments = "/norestart /passive /showrmui /showfinalerror /ChainingPackage Localfy",
                    WorkingDirectory = dependencyTempDirectory,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // Without EnableRaisingEvents, Exited never fires and the form would stay locked
                // by dependencyInstallerProcess.
                process.EnableRaisingEvents = true;
                process.Exited += delegate
                {
                    // Process.Exited arrives on a worker thread. Do not touch or
                    // dispose the captured Process until the UI thread has
                    // completed its ExitCode/security checks.
                    try
                    {
                        // BeginInvoke throws if the form's handle is gone; the catch then disposes
                        // the process, since no UI-thread handler will.
                        BeginInvoke(new MethodInvoker(delegate { CompleteRuntimeInstaller(destination, process); }));
                    }
                    catch
                    {
                        process.Dispose();
                    }
                };
                // The field is assigned before Start so a close request made during the elevation
                // prompt is already refused.
                dependencyInstallerProcess = process;
                // A false return from Start becomes an IOException and is reported through the
                // general catch below.
                if (!process.Start()) throw new IOException("Windows did not start the Microsoft .NET installer.");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                dependencyInstallerProcess = null;
                if (process != null) { try { process.Dispose(); } catch { } }
                // Native error 1223 is reported to the user as a cancelled approval prompt; any
                // other start error shows the Win32 message.
                if (ex.NativeErrorCode == 1223)
                    FinishDependencyFailure("Windows approval was cancelled. Localfy was not installed.");
                else
                    FinishDependencyFailure("Windows could not start the Microsoft .NET installer.\r\n\r\n" + ex.Message);
            }
            catch (Exception ex)
            {
                dependencyInstallerProcess = null;
                if (process != null) { try { process.Dispose(); } catch { } }
                FinishDependencyFailure("Windows could not start the Microsoft .NET installer.\r\n\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread once the installer exits. It reads the exit code, disposes the
        /// process and clears the field, rechecks the runtime, deletes the temp download, then
        /// picks one of five outcomes.
        /// </summary>
        private void CompleteRuntimeInstaller(string destination, Process process)
        {
            int exitCode;
            try
            {
                // Reading ExitCode can throw. That path still disposes the process and clears the
                // field so the form can close again.
                exitCode = process.ExitCode;
            }
            catch (Exception ex)
            {
                process.Dispose();
                dependencyInstallerProcess = null;
                FinishDependencyFailure("Setup could not confirm the .NET installation result.\r\n\r\n" + ex.Message);
                return;
            }
            process.Dispose();
            dependencyInstallerProcess = null;
            // The runtime is checked again so the branches below combine the exit code with what
            // IsInstalled now reports.
            bool runtimeInstalled = RuntimePrerequisite.IsInstalled();
            CleanupDependencyDownload();
            dependencyProgress.Visible = false;
            // Branches: exit 0 or 1638 with the runtime present installs and launches; 3010 or
            // 1641 with it present installs without launching; 3010 or 1641 without it asks for a
            // restart and installs nothing; 0 without it is a failure asking for a restart; any
            // other code is a failure. Example: exit 3010 with IsInstalled true takes the second
            // branch and calls InstallApplication(destination, false).
            if ((exitCode == 0 || exitCode == 1638) && runtimeInstalled)
            {
                status.Text = "Required Windows component is ready. Continuing with Localfy…";
                InstallApplication(destination);
            }
            else if ((exitCode == 3010 || exitCode == 1641) && runtimeInstalled)
            {
                status.Text = "Localfy installed. Restart Windows before opening it.";
                InstallApplication(destination, false);
            }
            else if (exitCode == 3010 || exitCode == 1641)
            {
                status.Text = "Restart Windows, then run Setup again to finish.";
                // The button is re-enabled so Setup can be tried again; the temp files were
                // already deleted above.
                install.Enabled = true;
                MessageBox.Show(this, "Microsoft .NET Framework setup requires Windows to restart before Localfy can be installed. Restart when ready, then run Localfy Setup again.", "Restart required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (exitCode == 0 && !runtimeInstalled)
                FinishDependencyFailure("Microsoft .NET setup finished, but Windows does not yet report .NET Framework 4.8.1. Restart Windows and run Localfy Setup again.");
            else
                FinishDependencyFailure("Microsoft .NET Framework setup did not complete successfully (exit code " + exitCode + "). Localfy was not installed.");
        }

        /// <summary>
        /// Common failure exit for the runtime path, callable at any stage. It cancels and disposes
        /// a live download, deletes the temp files, hides the progress bar, re-enables the button
        /// and shows the message modally. The null checks on the controls cover calls made before
        /// they exist.
        /// </summary>
        private void FinishDependencyFailure(string message)
        {
            WebClient client = dependencyDownloadClient;
            dependencyDownloadClient = null;
            // Only CancelAsync is inside the try, so Dispose runs even when cancelling throws.
            if (client != null) { try { client.CancelAsync(); } catch { } client.Dispose(); }
            CleanupDependencyDownload();
            if (dependencyProgress != null) dependencyProgress.Visible = false;
            status.Text = "Required component was not installed. Localfy was not installed.";
            if (install != null) install.Enabled = true;
            MessageBox.Show(this, message, "Localfy setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Deletes the downloaded installer, then the temp folder only if it is empty and not
        /// linked; errors are ignored. Both fields are nulled so the next download starts with new
        /// paths.
        /// </summary>
        private void CleanupDependencyDownload()
        {
            if (!string.IsNullOrEmpty(dependencyInstallerPath)) TryDeleteFile(dependencyInstallerPath);
            // A folder that still holds other entries is left in place.
            if (!string.IsNullOrEmpty(dependencyTempDirectory))
            {
                try
                {
                    EnsureNoReparsePointsInDirectoryChain(dependencyTempDirectory);
                    if (Directory.Exists(dependencyTempDirectory) && Directory.GetFileSystemEntries(dependencyTempDirectory).Length == 0) Directory.Delete(dependencyTempDirectory, false);
                }
                catch { }
            }
            dependencyInstallerPath = null;
            dependencyTempDirectory = null;
        }

        /// <summary>
        /// The default install launches the app on success.
        /// </summary>
        private void InstallApplication(string destination)
        {
            InstallApplication(destination, true);
        }

        /// <summary>
        /// Installs as a sequence that can be undone: recheck for a running copy, optionally move a
        /// legacy folder to the destination, validate every path, back up the old state, stage the
        /// payload and notices beside their targets, swap them in, then write the uninstaller,
        /// shortcut and registration. After that it saves metrics consent and optionally launches.
        /// launchAfterInstall is false only after a runtime update that needs a restart.
        /// </summary>
        private void InstallApplication(string destination, bool launchAfterInstall)
        {
            install.Enabled = false; status.Text = "Installing Localfy…";
            string exe = Path.Combine(destination, "Localfy.exe");
            string legacyDestination = GetLegacyInstallDestination();
            string legacyExe = Path.Combine(legacyDestination, "Localfy.exe");
            string noticesPath = Path.Combine(destination, "Third-party notices.txt");
            string uninstallerPath = Path.Combine(destination, "Uninstall.ps1");
            string shortcut = GetShortcutPath();
            string legacyShortcut = GetLegacyShortcutPath();
            string olderShortcut = GetOlderShortcutPath();
            // staging and noticesStaging hold the new files until they are swapped in, and are
            // nulled once consumed. rollback names a copy of the previous executable.
            string staging = null;
            string noticesStaging = null;
            string rollback = null;
            // These flags record how far the install got. The catch block undoes only what they
            // show was touched, and installCompleted turns off all rollback once registration has
            // succeeded.
            bool hadOldExecutable = false;
            bool noticesReplaced = false;
            bool regularFilesReplaced = false;
            bool installCompleted = false;
            bool snapshotsCaptured = false;
            bool legacyWasPromoted = false;
            // Whole-file snapshots, where null means the file was absent; RestoreFileSnapshot
            // deletes the file again in that case.
            byte[] noticesSnapshot = null;
            byte[] uninstallerSnapshot = null;
            byte[] shortcutSnapshot = null;
            byte[] legacyShortcutSnapshot = null;
            byte[] olderShortcutSnapshot = null;
            RegistrySnapshot brandedRegistrySnapshot = null;
            RegistrySnapshot legacyRegistrySnapshot = null;
            // Chosen from the destination: the legacy key only when installing into the legacy
            // folder itself.
            string uninstallRegistryPath = GetUninstallRegistryPath(destination);
            try
            {
                // Checked again here because InstallNow reaches this method without going through
                // BeginInstall.
                if (IsLocalfyRunningAtKnownInstall(destination))
                    throw new IOException("Close Localfy before installing an update. Your current installation was left unchanged.");
                EnsureNoReparsePointsInDirectoryChain(legacyDestination);
                EnsureRegularFileIfPresent(legacyExe);
                // A legacy folder is promoted only when it has the executable and the destination
                // does not. When the destination is the legacy folder itself, exe and legacyExe
                // are the same file, so this branch never runs. The whole folder moves, including
                // any other files in it.
                if (File.Exists(legacyExe) && !File.Exists(exe))
                {
                    EnsureNoReparsePointsInDirectoryChain(destination);
                    // An existing destination must be empty, and it is removed so Directory.Move
                    // can create it; Directory.Move fails when the target already exists.
                    if (Directory.Exists(destination))
                    {
                        if (Directory.GetFileSystemEntries(destination).Length != 0)
                            throw new IOException("The Tallelin install folder already contains files. Setup left the existing VELTATOR installation unchanged.");
                        Directory.Delete(destination, false);
                    }
                    // The parent is checked, created and checked again so the move does not land
                    // under a linked directory.
                    string destinationParent = Path.GetDirectoryName(destination);
                    EnsureNoReparsePointsInDirectoryChain(destinationParent);
                    Directory.CreateDirectory(destinationParent);
                    EnsureNoReparsePointsInDirectoryChain(destinationParent);
                    Directory.Move(legacyDestination, destination);
                    // Set right after the move so the catch block knows it must move the folder
                    // back.
                    legacyWasPromoted = true;
                }
                // The same check–create–check pattern is applied to the destination whether or not
                // it was just promoted.
                EnsureNoReparsePointsInDirectoryChain(destination);
                Directory.CreateDirectory(destination);
                EnsureNoReparsePointsInDirectoryChain(destination);
                // Every target file must be absent or a regular file. The two older shortcut
                // folders are only checked, not created, because nothing is written there.
                EnsureRegularFileIfPresent(exe);
                EnsureRegularFileIfPresent(noticesPath);
                EnsureRegularFileIfPresent(uninstallerPath);
                EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(shortcut));
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(shortcut));
                EnsureRegularFileIfPresent(shortcut);
                EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(legacyShortcut));
                EnsureRegularFileIfPresent(legacyShortcut);
                EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(olderShortcut));
                EnsureRegularFileIfPresent(olderShortcut);
                // A final running check just before the first file is changed.
                if (IsLocalfyRunningAtKnownInstall(destination))
                    throw new IOException("Close Localfy before installing an update. Your current installation was left unchanged.");
                // The old executable is copied, not moved, to a unique name with overwrite
                // disabled; the copy is what rollback puts back.
                hadOldExecutable = File.Exists(exe);
                if (hadOldExecutable)
                {
                    rollback = UniqueSiblingPath(destination, "Localfy.exe.rollback-");
                    File.Copy(exe, rollback, false);
                }
                // All snapshots are read before any write; a file over 1 MiB stops the install
                // here with nothing yet changed.
                noticesSnapshot = ReadRegularFileSnapshot(noticesPath);
                uninstallerSnapshot = ReadRegularFileSnapshot(uninstallerPath);
                shortcutSnapshot = ReadRegularFileSnapshot(shortcut);
                legacyShortcutSnapshot = ReadRegularFileSnapshot(legacyShortcut);
                olderShortcutSnapshot = ReadRegularFileSnapshot(olderShortcut);
                // The legacy key is captured only after a promotion, the only case in which it may
                // be deleted below.
                brandedRegistrySnapshot = CaptureRegistrySnapshot(uninstallRegistryPath);
                if (legacyWasPromoted) legacyRegistrySnapshot = CaptureRegistrySnapshot(LegacyUninstallRegistryPath);
                // From here on, a failure triggers the restore steps in the catch block.
                snapshotsCaptured = true;
                // The payload is written to a new unique file with CreateNew, so no existing file
                // is overwritten. Flush(true) pushes it to disk before the swap.
                staging = UniqueSiblingPath(destination, "Localfy.exe.stage-");
                using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("LocalfyPayload"))
                {
                    if (payload == null) throw new InvalidDataException("Localfy install payload is missing.");
                    // A missing resource stops the install before any target file changes.
                    using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { payload.CopyTo(output); output.Flush(true); }
                }
                noticesStaging = UniqueSiblingPath(destination, "Third-party-notices.txt.stage-");
                using (var notices = Assembly.GetExecutingAssembly().GetManifestResourceStream("LocalfyThirdPartyNotices"))
                {
                    if (notices == null) throw new InvalidDataException("Localfy third-party notices are missing from Setup.");
                    using (var output = new FileStream(noticesStaging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { notices.CopyTo(output); output.Flush(true); }
                }
                EnsureRegularFileIfPresent(exe);
                // File.Replace swaps the staged file over the old one without keeping a backup,
                // since the rollback copy already exists; File.Move is used when there is no old
                // file.
                if (hadOldExecutable) File.Replace(staging, exe, null);
                else File.Move(staging, exe);
                // staging is nulled because the staged name no longer exists after the swap, and
                // regularFilesReplaced tells rollback that the executable changed.
                staging = null; regularFilesReplaced = true;
                EnsureRegularFileIfPresent(noticesPath);
                // The notices file follows the same staged swap, with its own flag for rollback.
                if (File.Exists(noticesPath)) File.Replace(noticesStaging, noticesPath, null);
                else File.Move(noticesStaging, noticesPath);
                noticesStaging = null; noticesReplaced = true;
                // The uninstaller is written before it is registered, and the new shortcut is
                // created before the older ones are removed, so a failure in between never leaves
                // a registration or shortcut set pointing at nothing.
                WriteUninstaller(destination, uninstallRegistryPath);
                CreateShortcut(exe);
                // The older shortcuts are deleted only when they point at the new or the legacy
                // executable.
                RemoveLegacyShortcutIfOwned(legacyShortcut, exe, legacyExe);
                RemoveLegacyShortcutIfOwned(olderShortcut, exe, legacyExe);
                RegisterUninstaller(destination, uninstallRegistryPath);
                if (legacyWasPromoted) RemoveLegacyUninstallRegistrationIfOwned(legacyDestination);
                // After this line no rollback runs: a later exception from metrics or launch still
                // leaves the install in place.
                installCompleted = true;
                // After a promotion, the legacy folder's parent is removed only if it is now
                // empty.
                if (legacyWasPromoted) TryDeleteEmptyDirectory(Path.GetDirectoryName(legacyDestination));
                // desiredMetricsValue is the checkbox state. SetConsent's result is compared
                // against it below, so the code treats that result as the consent state now in
                // effect.
                bool desiredMetricsValue = productMetricsConsent != null && productMetricsConsent.Checked;
                bool metricsSaved = ProductMetrics.SetConsent(desiredMetricsValue);
                bool clearDurable = ProductMetrics.PendingEventsClearConfirmed;
                // Example: the box is unchecked, SetConsent returns false, but
                // PendingEventsClearConfirmed is false. Then metricsValueOk is false,
                // optOutStillCurrent is true, the status reads "Localfy installed.", and the
                // queued-events warning is appended.
                bool metricsValueOk = metricsSaved == desiredMetricsValue && (desiredMetricsValue || clearDurable);
                bool optOutStillCurrent = !desiredMetricsValue && !clearDurable;
                string metricsQueueWarning = optOutStillCurrent
                    ? " Sharing is off, but queued events remain on this PC and will not be sent. Retry in Settings."
                    : string.Empty;
                // The install event is recorded only when an opt-in was saved as requested.
                if (metricsValueOk && desiredMetricsValue) ProductMetrics.RecordInstallation();
                status.Text = metricsValueOk
                    ? "Localfy installed. You can close this window."
                    : metricsSaved
                        ? "Localfy installed, but metrics sharing remains on because Windows could not save the opt-out."
                        : optOutStillCurrent
                            ? "Localfy installed."
                            : "Localfy installed. Metrics sharing remains off because Windows could not save the opt-in.";
                status.Text += metricsQueueWarning;
                // The button stays enabled as "Installed"; its click handler is unchanged, so
                // another click runs the whole install again.
                install.Text = "Installed";
                install.Enabled = true;

                if (launchAfterInstall)
                {
                    // The app is not launched when sharing stayed on against the user's choice of
                    // opting out.
                    if (!metricsValueOk && metricsSaved)
                    {
                        status.Text += " Localfy was not opened because the opt-out was not saved.";
                    }
                    else
                    {
                        try
                        {
                            // A launch failure is reported but does not undo the install.
                            Process.Start(exe);
                            status.Text = metricsValueOk
                                ? "Localfy installed and opened. You can close this window."
                                : "Localfy installed and opened with metrics sharing off.";
                            status.Text += metricsQueueWarning;
                        }
                        catch (Exception ex)
                        {
                            status.Text = metricsValueOk
                                ? "Localfy installed. Open it from the Start menu."
                                : "Localfy installed with metrics sharing off. Open it from the Start menu.";
                            status.Text += metricsQueueWarning;
                            MessageBox.Show(this, "Localfy was installed, but Windows could not open it automatically. You can start it from the Start menu.\r\n\r\n" + ex.Message, "Localfy installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                else
                {
                    // After a restart-required runtime update, the app is not launched; the status
                    // follows the same consent cases as the launch path.
                    status.Text = metricsValueOk
                        ? "Localfy installed. Restart Windows before opening it."
                        : metricsSaved
                            ? "Localfy installed. Restart Windows before opening it; metrics sharing remains on because the opt-out was not saved."
                            : optOutStillCurrent
                                ? "Localfy installed. Restart Windows before opening it."
                                : "Localfy installed. Restart Windows before opening it; metrics sharing remains off because the opt-in was not saved.";
                    status.Text += metricsQueueWarning;
                    MessageBox.Show(this, "Localfy is installed. Restart Windows to complete the Microsoft .NET Framework update, then open Localfy from the Start menu.", "Restart required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Rollback runs only if snapshots exist and registration did not finish. Each
                // restore sits in its own try so one failure does not skip the rest, and every
                // failure is listed in the error message.
                var rollbackErrors = new List<string>();
                if (!installCompleted && snapshotsCaptured)
                {
                    try
                    {
                        // The old executable is put back from the rollback copy, which consumes
                        // that copy, or a newly added executable is deleted.
                        if (regularFilesReplaced)
                        {
                            EnsureRegularFileIfPresent(exe);
                            if (hadOldExecutable && rollback != null && File.Exists(rollback)) File.Replace(rollback, exe, null);
                            else if (!hadOldExecutable && File.Exists(exe)) File.Delete(exe);
                        }
                    }
                    catch (Exception rollbackEx) { rollbackErrors.Add("application: " + rollbackEx.Message); }
                    // The notices are restored only if they were replaced. The other files are
                    // restored from their snapshots unconditionally, which deletes any that did
                    // not exist before.
                    try { if (noticesReplaced) RestoreFileSnapshot(noticesPath, noticesSnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("third-party notices: " + rollbackEx.Message); }
                    try { RestoreFileSnapshot(uninstallerPath, uninstallerSnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("uninstaller: " + rollbackEx.Message); }
                    try { RestoreFileSnapshot(shortcut, shortcutSnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("Start menu shortcut: " + rollbackEx.Message); }
                    try { RestoreFileSnapshot(legacyShortcut, legacyShortcutSnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("legacy Start menu shortcut: " + rollbackEx.Message); }
                    try { RestoreFileSnapshot(olderShortcut, olderShortcutSnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("older Start menu shortcut: " + rollbackEx.Message); }
                    // A null registry snapshot means it was never captured; a captured key that
                    // did not exist is deleted.
                    try { if (brandedRegistrySnapshot != null) RestoreRegistrySnapshot(uninstallRegistryPath, brandedRegistrySnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("uninstall registration: " + rollbackEx.Message); }
                    try { if (legacyRegistrySnapshot != null) RestoreRegistrySnapshot(LegacyUninstallRegistryPath, legacyRegistrySnapshot); }
                    catch (Exception rollbackEx) { rollbackErrors.Add("legacy uninstall registration: " + rollbackEx.Message); }
                }
                // The promoted folder is moved back only when every other restore succeeded, so a
                // folder in a mixed state is not returned to the legacy location.
                if (!installCompleted && legacyWasPromoted && rollbackErrors.Count == 0)
                {
                    try
                    {
                        EnsureNoReparsePointsInDirectoryChain(destination);
                        EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(legacyDestination));
                        // Directory.Move cannot merge folders, so anything now occupying the
                        // legacy path stops the move back.
                        if (Directory.Exists(legacyDestination)) throw new IOException("The original VELTATOR install folder was recreated during rollback.");
                        // Setup's own staging and rollback files are removed first, so they do not
                        // move into the legacy folder.
                        TryDeleteFile(staging); TryDeleteFile(noticesStaging); TryDeleteFile(rollback);
                        // After the move back, the branded parent folder is removed only if it is
                        // left empty.
                        Directory.Move(destination, legacyDestination);
                        TryDeleteEmptyDirectory(Path.GetDirectoryName(destination));
                    }
                    catch (Exception rollbackEx) { rollbackErrors.Add("legacy install folder: " + rollbackEx.Message); }
                }
                status.Text = "Setup could not finish.";
                install.Enabled = true;
                string message = "Localfy could not be installed.\r\n\r\n" + ex.Message;
                // The message lists rollback problems if any; otherwise it confirms the restore
                // only when the executable had actually been swapped.
                if (rollbackErrors.Count > 0) message += "\r\n\r\nRollback needs attention:\r\n" + string.Join("\r\n", rollbackErrors.ToArray());
                else if (regularFilesReplaced) message += "\r\n\r\nThe prior application and installer state were restored.";
                MessageBox.Show(this, message, "Setup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Staging files are deleted if still present; their names are null once consumed.
                TryDeleteFile(staging);
                TryDeleteFile(noticesStaging);
                // The rollback copy is kept only after a failure in which the executable was
                // swapped and the copy was not consumed by the restore, leaving it for manual
                // recovery.
                if (installCompleted) TryDeleteFile(rollback);
                else if (!regularFilesReplaced) TryDeleteFile(rollback);
            }
        }

        /// <summary>
        /// Looks for a process named Localfy whose main module is this exact executable, comparing
        /// full paths without regard to case. Processes whose module cannot be read are skipped and
        /// count as not running.
        /// </summary>
        private static bool IsApplicationRunning(string executablePath)
        {
            string expected = Path.GetFullPath(executablePath);
            // Each Process returned is disposed by the using block, including the one that
            // produces the early return.
            foreach (Process process in Process.GetProcessesByName("Localfy"))
            {
                using (process)
                {
                    try
                    {
                        ProcessModule module = process.MainModule;
                        if (module != null && !string.IsNullOrEmpty(module.FileName) && string.Equals(Path.GetFullPath(module.FileName), expected, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (NotSupportedException) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the destination executable, then the legacy one, unless the two paths are the
        /// same file.
        /// </summary>
        private static bool IsLocalfyRunningAtKnownInstall(string destination)
        {
            string brandedExe = Path.Combine(destination, "Localfy.exe");
            if (IsApplicationRunning(brandedExe)) return true;
            string legacyExe = Path.Combine(GetLegacyInstallDestination(), "Localfy.exe");
            if (PathsEqual(brandedExe, legacyExe)) return false;
            return IsApplicationRunning(legacyExe);
        }

        /// <summary>
        /// Public entry that installs at the freshly resolved destination, skipping BeginInstall's
        /// button guard and runtime check; InstallApplication still refuses to run while the app is
        /// open.
        /// </summary>
        public void InstallNow()
        {
            InstallApplication(GetInstallDestination());
        }

        /// <summary>
        /// Only the shortcut in the current location is created; the two older locations are
        /// handled by RemoveLegacyShortcutIfOwned.
        /// </summary>
        private static void CreateShortcut(string target)
        {
            CreateShortcutAt(GetShortcutPath(), target);
        }

        /// <summary>
        /// Creates or overwrites a .lnk through the WScript.Shell COM object, using late binding.
        /// The folder is validated first, and both COM objects are released in finally even when a
        /// property set or Save throws.
        /// </summary>
        private static void CreateShortcutAt(string shortcut, string target)
        {
            string shortcutParent = Path.GetDirectoryName(shortcut);
            EnsureNoReparsePointsInDirectoryChain(shortcutParent);
            Directory.CreateDirectory(shortcutParent);
            EnsureNoReparsePointsInDirectoryChain(shortcutParent);
            EnsureRegularFileIfPresent(shortcut);
            // Passing true makes GetTypeFromProgID throw if the ProgID is not registered, instead
            // of returning null.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Local music player" });
                // ",0" selects the first icon resource inside the target executable.
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // FinalReleaseComObject drops every runtime reference at once so the shell object
                // does not wait for garbage collection.
                if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Deletes a shortcut only if its resolved target equals the new executable or, when given,
        /// the previous one; shortcuts to anything else are left alone. The containing folder is
        /// then removed if empty, ignoring errors.
        /// </summary>
        private static void RemoveLegacyShortcutIfOwned(string shortcut, string target, string previousTarget = null)
        {
            if (!File.Exists(shortcut)) return;
            EnsureRegularFileIfPresent(shortcut);
            string shortcutTarget = ReadShortcutTarget(shortcut);
            // Both sides are full paths compared without regard to case; ReadShortcutTarget
            // already normalizes its result.
            bool pointsAtTarget = string.Equals(shortcutTarget, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase);
            bool pointsAtPreviousTarget = !string.IsNullOrWhiteSpace(previousTarget)
                && string.Equals(shortcutTarget, Path.GetFullPath(previousTarget), StringComparison.OrdinalIgnoreCase);
            if (!pointsAtTarget && !pointsAtPreviousTarget) return;
            File.Delete(shortcut);
            // The folder is removed only when it holds no entries and has no linked directory in
            // its chain.
            try { string parent = Path.GetDirectoryName(shortcut); EnsureNoReparsePointsInDirectoryChain(parent); if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent, false); }
            catch { }
        }

        /// <summary>
        /// Opens an existing .lnk through WScript.Shell and returns its full target path, or an
        /// empty string when the target is blank, which then matches no full path in the callers.
        /// </summary>
        private static string ReadShortcutTarget(string shortcut)
        {
            Type type = Type.GetTypeFromProgID("WScript.Shell", true); object shell = Activator.CreateInstance(type); object link = null;
            try { link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut }); string target = Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null)); return string.IsNullOrWhiteSpace(target) ? "" : Path.GetFullPath(target); }
            finally { if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Deletes the legacy uninstall key only if it still names Localfy at the legacy folder.
        /// The key is read inside the using block and closed before the delete.
        /// </summary>
        private static void RemoveLegacyUninstallRegistrationIfOwned(string legacyDestination)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(LegacyUninstallRegistryPath, false))
            {
                if (key == null) return;
                // Only a registration naming Localfy at the legacy folder belongs
                // to Setup; an unrelated registration that happens to reuse this
                // key path is not ours to remove.
                string displayName = Convert.ToString(key.GetValue("DisplayName", null));
                // A missing value converts to an empty string, which PathsEqual never matches.
                string installLocation = Convert.ToString(key.GetValue("InstallLocation", null));
                if (!string.Equals(displayName, "Localfy", StringComparison.OrdinalIgnoreCase)
                    || !PathsEqual(installLocation, legacyDestination))
                    return;
            }
            // The false argument keeps DeleteSubKeyTree from throwing if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstallRegistryPath, false);
        }

        /// <summary>
        /// Generates the PowerShell uninstaller with the install folder and registry path embedded
        /// as literals. The script stops unless it runs from that folder, refuses linked paths, and
        /// refuses while the app runs from this folder or a running instance's path cannot be read.
        /// It then deletes three metrics files, any of the three shortcuts that point at this
        /// executable, the three install files, the folder if empty, and the registry key.
        /// </summary>
        private static void WriteUninstaller(string destination, string uninstallRegistryPath)
        {
            // Single-quote escaping keeps a quote in a path from ending the literal: a folder
            // named it's becomes 'it''s'.
            string literalDestination = ToPowerShellSingleQuoted(Path.GetFullPath(destination));
            // The HKCU: drive prefix lets Remove-Item in the script address the registry key as a
            // path.
            string literalRegistryPath = ToPowerShellSingleQuoted("HKCU:\\" + uninstallRegistryPath);
            string script = @"$ErrorActionPreference = 'Stop'
$installRoot = [IO.Path]::GetFullPath($PSScriptRoot)
$expectedRoot = [IO.Path]::GetFullPath(" + literalDestination + @")
if (![String]::Equals($installRoot, $expectedRoot, [StringComparison]::OrdinalIgnoreCase)) { throw 'The uninstall script is not in the registered Localfy install folder.' }
$checkDirectory = [IO.DirectoryInfo]::new($installRoot)
while ($null -ne $checkDirectory) { if (($checkDirectory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The Localfy install path crosses a linked directory; nothing was removed.' }; $checkDirectory = $checkDirectory.Parent }
$rootItem = Get-Item -LiteralPath $installRoot -Force
if (($rootItem.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The Localfy install folder is a link; nothing was removed.' }
foreach ($name in @('Localfy.exe','Third-party notices.txt','Uninstall.ps1')) { $itemPath = Join-Path $installRoot $name; if (Test-Path -LiteralPath $itemPath) { $item = Get-Item -LiteralPath $itemPath -Force; if (($item.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'A Localfy install file is a link; nothing was removed.' } } }
$programsMenu = Join-Path $env:APPDATA 'Microsoft\Windows\Start Menu\Programs'
$menuDirectory = [IO.DirectoryInfo]::new([IO.Path]::GetFullPath($programsMenu))
while ($null -ne $menuDirectory) { if (($menuDirectory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The Start menu path is linked; no shortcuts were removed.' }; $menuDirectory = $menuDirectory.Parent }
$expectedShortcutTarget = [IO.Path]::GetFullPath((Join-Path $installRoot 'Localfy.exe'))
$runningLocalfyProcesses = @(Get-Process -Name 'Localfy' -ErrorAction SilentlyContinue)
foreach ($runningLocalfyProcess in $runningLocalfyProcesses) { $runningPath = $null; try { $runningPath = $runningLocalfyProcess.Path } catch { throw 'Localfy is running and could not be verified; close it before uninstalling. Nothing was removed.' }; if ([String]::IsNullOrWhiteSpace($runningPath)) { throw 'Localfy is running and could not be verified; close it before uninstalling. Nothing was removed.' }; if ([String]::Equals([IO.Path]::GetFullPath($runningPath), $expectedShortcutTarget, [StringComparison]::OrdinalIgnoreCase)) { throw 'Close Localfy before uninstalling. Nothing was removed.' } }
$localAppDataRoot = [IO.Path]::GetFullPath($env:LOCALAPPDATA)
$privacyRoot = [IO.Path]::GetFullPath((Join-Path $localAppDataRoot 'Tallelin\Localfy\Privacy'))
$localAppDataPrefix = $localAppDataRoot.TrimEnd([IO.Path]::DirectorySeparatorChar, [IO.Path]::AltDirectorySeparatorChar) + [IO.Path]::DirectorySeparatorChar
if (!$privacyRoot.StartsWith($localAppDataPrefix, [StringComparison]::OrdinalIgnoreCase)) { throw 'The metrics data path is outside Local AppData; nothing was removed.' }
$metricsFiles = @('metrics-enabled','metrics-pending-events.bin','metrics-active-session.bin')
if (Test-Path -LiteralPath $privacyRoot) { $privacyItem = Get-Item -LiteralPath $privacyRoot -Force; if (!$privacyItem.PSIsContainer -or (($privacyItem.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0)) { throw 'The Localfy privacy data folder is not a normal directory; nothing was removed.' }; $checkDirectory = [IO.DirectoryInfo]::new($privacyRoot); while ($null -ne $checkDirectory) { if (($checkDirectory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The Localfy privacy path crosses a linked directory; nothing was removed.' }; if ([String]::Equals($checkDirectory.FullName, $localAppDataRoot, [StringComparison]::OrdinalIgnoreCase)) { break }; $checkDirectory = $checkDirectory.Parent }; if ($null -eq $checkDirectory) { throw 'The Localfy privacy path is not under Local AppData; nothing was removed.' }; foreach ($name in $metricsFiles) { $metricsPath = Join-Path $privacyRoot $name; if (Test-Path -LiteralPath $metricsPath) { $item = Get-Item -LiteralPath $metricsPath -Force; if ($item.PSIsContainer -or (($item.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0)) { throw 'A Localfy metrics file is not a regular file; nothing was removed.' } } } }
if (Test-Path -LiteralPath $privacyRoot -PathType Container) { foreach ($name in $metricsFiles) { $metricsPath = Join-Path $privacyRoot $name; if (Test-Path -LiteralPath $metricsPath) { Remove-Item -LiteralPath $metricsPath -Force } } }
$shell = New-Object -ComObject WScript.Shell
foreach ($relative in @('Localfy\Localfy.lnk','Tallelin\Localfy.lnk','VELTATOR\Localfy.lnk')) { $shortcut = Join-Path $programsMenu $relative; if (Test-Path -LiteralPath $shortcut) { $item = Get-Item -LiteralPath $shortcut -Force; if (($item.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'A Start menu shortcut is a link; nothing was removed.' }; $link = $shell.CreateShortcut($shortcut); $linkTarget = $link.TargetPath; if (![String]::IsNullOrWhiteSpace($linkTarget) -and [String]::Equals([IO.Path]::GetFullPath($linkTarget), $expectedShortcutTarget, [StringComparison]::OrdinalIgnoreCase)) { Remove-Item -LiteralPath $shortcut -Force } } }
Remove-Item -LiteralPath (Join-Path $installRoot 'Localfy.exe') -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath (Join-Path $installRoot 'Third-party notices.txt') -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath (Join-Path $installRoot 'Uninstall.ps1') -Force -ErrorAction SilentlyContinue
if ((Test-Path -LiteralPath $installRoot) -and @(Get-ChildItem -LiteralPath $installRoot -Force).Count -eq 0) { Remove-Item -LiteralPath $installRoot -Force }
Remove-Item -LiteralPath " + literalRegistryPath + @" -Recurse -Force -ErrorAction SilentlyContinue
Write-Host 'Localfy was removed. Your music library, profiles, settings, and local crash reports were kept. Metrics sharing is off and unsent events were cleared. The local metrics ID and any queued deletion request remain so you can request deletion of server records after reinstall; uninstall does not delete previously received metrics.'
Read-Host 'Press Enter to close' | Out-Null
";
            // Written through a staged swap with a UTF-8 byte-order mark, so a failed write leaves
            // any earlier script intact.
            WriteTextAtomically(Path.Combine(destination, "Uninstall.ps1"), script);
        }

        /// <summary>
        /// Writes the per-user Add/Remove Programs entry. The uninstall command runs the script
        /// through the system Windows PowerShell with the profile skipped and the execution policy
        /// bypassed.
        /// </summary>
        private static void RegisterUninstaller(string destination, string uninstallRegistryPath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstallRegistryPath))
            {
                string uninstaller = Path.Combine(destination, "Uninstall.ps1");
                // The full path to the system copy avoids picking up a different powershell.exe
                // from PATH.
                string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                key.SetValue("DisplayName", "Localfy");
                key.SetValue("DisplayVersion", "1.0.6");
                key.SetValue("Publisher", "Tallelin");
                key.SetValue("InstallLocation", destination);
                key.SetValue("UninstallString", "\"" + powerShell + "\" -NoProfile -ExecutionPolicy Bypass -File \"" + uninstaller + "\"");
                // NoModify and NoRepair are written as DWORD 1.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Current location of the Start menu shortcut; the only one Setup creates.
        /// </summary>
        private static string GetShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Localfy", "Localfy.lnk");
        }

        /// <summary>
        /// Second known shortcut location; removed only when it points at a known executable.
        /// </summary>
        private static string GetLegacyShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Tallelin", "Localfy.lnk");
        }

        /// <summary>
        /// Third known shortcut location, handled the same way as the second.
        /// </summary>
        private static string GetOlderShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "VELTATOR", "Localfy.lnk");
        }

        /// <summary>
        /// Builds the legacy folder path inline, the same path GetLegacyInstallDestination returns,
        /// and picks the key from it.
        /// </summary>
        private static string GetUninstallRegistryPath(string destination)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string legacyDestination = Path.Combine(localAppData, "Programs", "VELTATOR", "Localfy");
            return SelectUninstallRegistryPath(destination, legacyDestination);
        }

        /// <summary>
        /// Example: destination and legacyDestination equal after normalization give
        /// LegacyUninstallRegistryPath; any other destination gives BrandedUninstallRegistryPath.
        /// </summary>
        internal static string SelectUninstallRegistryPath(string destination, string legacyDestination)
        {
            return PathsEqual(destination, legacyDestination) ? LegacyUninstallRegistryPath : BrandedUninstallRegistryPath;
        }

        /// <summary>
        /// Gathers which executables exist and which registration is valid, then lets
        /// SelectInstallDestination decide.
        /// </summary>
        private static string GetInstallDestination()
        {
            string legacy = GetLegacyInstallDestination();
            string branded = GetBrandedInstallDestination();
            bool legacyExists = File.Exists(Path.Combine(legacy, "Localfy.exe"));
            bool brandedExists = File.Exists(Path.Combine(branded, "Localfy.exe"));
            // Returns null when no key matches an existing install, or when the two keys point at
            // different existing installs.
            string registeredPath = ReadRegisteredInstallPath(legacy, branded);
            return SelectInstallDestination(legacy, branded, registeredPath, legacyExists, brandedExists);
        }

        private static string GetLegacyInstallDestination()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Programs", "VELTATOR", "Localfy");
        }

        private static string GetBrandedInstallDestination()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Programs", "Tallelin", "Localfy");
        }

        /// <summary>
        /// Decides where to install: a valid registration of the branded folder wins; the legacy
        /// folder is chosen only when registered and both executables exist. Both existing without
        /// such a registration throws. Every other case returns the branded folder. Example: only
        /// the legacy executable exists and nothing is registered, so the branded folder is
        /// returned and InstallApplication then promotes the legacy folder into it.
        /// </summary>
        internal static string SelectInstallDestination(string legacyPath, string brandedPath, string registeredPath, bool legacyExecutableExists, bool brandedExecutableExists)
        {
            string legacy = Path.GetFullPath(legacyPath);
            string branded = Path.GetFullPath(brandedPath);
            // A registration only counts when the matching executable also exists.
            if (registeredPath != null && brandedExecutableExists && PathsEqual(registeredPath, branded)) return branded;
            if (registeredPath != null && legacyExecutableExists && PathsEqual(registeredPath, legacy)
                && brandedExecutableExists) return legacy;
            // Without a registration to break the tie, two installs stop Setup rather than
            // replacing either.
            if (legacyExecutableExists && brandedExecutableExists)
                throw new MultipleLocalfyInstallationsException("Two Localfy installations were found. Setup will not replace either one; remove the duplicate installation first.");
            if (legacyExecutableExists) return branded;
            return branded;
        }

        /// <summary>
        /// Reads InstallLocation from the branded key, then the legacy key. A value counts only if
        /// it equals one of the two known folders and that folder holds the executable. Conflicting
        /// valid values return null. Listed I/O, access, argument and format errors for a key are
        /// ignored; other exceptions propagate.
        /// </summary>
        private static string ReadRegisteredInstallPath(string legacyPath, string brandedPath)
        {
            string[] registrationKeys = { BrandedUninstallRegistryPath, LegacyUninstallRegistryPath };
            string registeredPath = null;
            foreach (string registryPath in registrationKeys)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, false))
                    {
                        string value = key == null ? null : Convert.ToString(key.GetValue("InstallLocation", null));
                        // A missing key or blank value skips to the next key.
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        string fullValue = Path.GetFullPath(value);
                        bool legacyRegistration = PathsEqual(fullValue, legacyPath)
                            && File.Exists(Path.Combine(legacyPath, "Localfy.exe"));
                        bool brandedRegistration = PathsEqual(fullValue, brandedPath)
                            && File.Exists(Path.Combine(brandedPath, "Localfy.exe"));
                        // Values pointing anywhere other than the two known folders are ignored
                        // rather than trusted as an install path.
                        if (!legacyRegistration && !brandedRegistration) continue;
                        // Two exact, existing Localfy registrations at different
                        // owner-fixed paths may both survive an interrupted rename.
                        // Never choose one as a tie-breaker.
                        if (registeredPath != null && !PathsEqual(registeredPath, fullValue))
                            return null;
                        // The same path found in both keys is not a conflict and stays selected.
                        registeredPath = fullValue;
                    }
                }
                catch (Exception ex)
                {
                    // Only these exception types mean "ignore this key"; anything else rethrows to
                    // the caller.
                    if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)) throw;
                }
            }
            return registeredPath;
        }

        /// <summary>
        /// Doubles every single quote and wraps the result in single quotes; null becomes ''.
        /// </summary>
        private static string ToPowerShellSingleQuoted(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns false for a null or blank input; otherwise it compares full paths with trailing
        /// separators trimmed and case ignored. Example: C:\A\ and c:\a are equal.
        /// </summary>
        private static bool PathsEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            // GetFullPath resolves relative input against the current directory and throws on
            // invalid path characters.
            string normalizedFirst = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string normalizedSecond = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries up to 8 random GUID names in the directory and returns the first one not taken by
        /// a file or folder, throwing after that. The name is not held; the later CreateNew opens
        /// are what refuse a collision.
        /// </summary>
        private static string UniqueSiblingPath(string directory, string prefix)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                string candidate = Path.Combine(directory, prefix + Guid.NewGuid().ToString("N"));
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
            throw new IOException("Setup could not reserve a unique staging filename.");
        }

        /// <summary>
        /// Walks from the drive root down to the full path, and each existing component must be a
        /// directory and not a reparse point. Missing components are allowed, so paths can be
        /// checked before creation. Example: for C:\Users\name\AppData it checks C:\, C:\Users,
        /// C:\Users\name and C:\Users\name\AppData.
        /// </summary>
        private static void EnsureNoReparsePointsInDirectoryChain(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)) throw new IOException("Setup could not validate an installation path.");
            EnsureDirectoryComponentIsSafe(root);
            // Trailing separators are trimmed and empty segments dropped, so a path ending in a
            // separator adds no extra step.
            string relative = fullPath.Substring(root.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (string segment in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                root = Path.Combine(root, segment);
                EnsureDirectoryComponentIsSafe(root);
            }
        }

        /// <summary>
        /// A missing component passes; an existing file where a folder is expected, or a linked
        /// folder, throws.
        /// </summary>
        private static void EnsureDirectoryComponentIsSafe(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                // The Directory bit catches a regular file sitting where a folder is expected.
                if ((attributes & FileAttributes.Directory) == 0) throw new IOException("An installation path component is not a directory.");
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("An installation path crosses a linked directory; Setup stopped without writing through it.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// A missing path passes; a directory or a reparse point at a file path throws.
        /// </summary>
        private static void EnsureRegularFileIfPresent(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) != 0) throw new IOException("A file path is occupied by a directory.");
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("A Localfy install file is a link; Setup stopped without writing through it.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Returns the file's bytes, or null when it is absent. Files over 1 MiB (1,048,576 bytes)
        /// throw before anything is read.
        /// </summary>
        private static byte[] ReadRegularFileSnapshot(string path)
        {
            EnsureRegularFileIfPresent(path);
            if (!File.Exists(path)) return null;
            FileInfo info = new FileInfo(path);
            // The size check comes before the read, so a large file is never loaded into memory.
            if (info.Length > 1024L * 1024L) throw new IOException("An installer metadata file is unexpectedly large; Setup stopped before replacing it.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Puts a file back to its snapshot: null content deletes the file, otherwise the bytes are
        /// written through a staged swap.
        /// </summary>
        private static void RestoreFileSnapshot(string path, byte[] content)
        {
            EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(path));
            EnsureRegularFileIfPresent(path);
            // Null means the file did not exist before the install, so its absence is the restored
            // state.
            if (content == null)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            WriteBytesAtomically(path, content);
        }

        /// <summary>
        /// Encodes as UTF-8 with a leading byte-order mark and writes through the staged swap.
        /// </summary>
        private static void WriteTextAtomically(string path, string content)
        {
            // The leading byte-order mark tells Windows PowerShell 5.1 that the script is UTF-8,
            // so a path with non-ASCII characters reads back as written.
            WriteBytesAtomically(path, Encoding.UTF8.GetBytes("\uFEFF" + content));
        }

        /// <summary>
        /// Writes to a unique sibling with CreateNew, flushes it to disk, then replaces or moves it
        /// over the target in the same folder. The staging file is deleted in finally if the swap
        /// did not consume it.
        /// </summary>
        private static void WriteBytesAtomically(string path, byte[] content)
        {
            string directory = Path.GetDirectoryName(path);
            EnsureNoReparsePointsInDirectoryChain(directory);
            Directory.CreateDirectory(directory);
            EnsureNoReparsePointsInDirectoryChain(directory);
            EnsureRegularFileIfPresent(path);
            // The staging name sits beside the target so the final move or replace stays within
            // one folder.
            string staging = UniqueSiblingPath(directory, Path.GetFileName(path) + ".stage-");
            try
            {
                using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(content, 0, content.Length);
                    output.Flush(true);
                }
                EnsureRegularFileIfPresent(path);
                // The target was checked again just before, so the swap does not write through a
                // link created after the first check.
                if (File.Exists(path)) File.Replace(staging, path, null);
                else File.Move(staging, path);
            }
            finally { TryDeleteFile(staging); }
        }

        /// <summary>
        /// Copies every value of an HKCU key together with its kind. An absent key gives a snapshot
        /// with Existed false and no values.
        /// </summary>
        private static RegistrySnapshot CaptureRegistrySnapshot(string subKey)
        {
            RegistrySnapshot snapshot = new RegistrySnapshot();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, false))
            {
                if (key == null) return snapshot;
                snapshot.Existed = true;
                foreach (string valueName in key.GetValueNames())
                {
                    // DoNotExpandEnvironmentNames keeps %VAR% text unexpanded, so a restored
                    // expandable string matches the original.
                    snapshot.Values[valueName] = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    snapshot.Kinds[valueName] = key.GetValueKind(valueName);
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Returns a key to its snapshot: an absent original is deleted; otherwise every current
        /// value is removed and the saved values are written back with their original kinds.
        /// Subkeys are not touched.
        /// </summary>
        private static void RestoreRegistrySnapshot(string subKey, RegistrySnapshot snapshot)
        {
            if (snapshot == null) return;
            // The false argument means a key that is already missing is not an error.
            if (!snapshot.Existed) { Registry.CurrentUser.DeleteSubKeyTree(subKey, false); return; }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                // Clearing first removes values the install added that were not in the snapshot.
                foreach (string valueName in key.GetValueNames()) key.DeleteValue(valueName, false);
                foreach (KeyValuePair<string, object> entry in snapshot.Values) key.SetValue(entry.Key, entry.Value, snapshot.Kinds[entry.Key]);
            }
        }

        /// <summary>
        /// Deletes a regular file and ignores every error. Null or empty paths are skipped, and a
        /// directory or link at the path makes the check throw into the catch, so it is left in
        /// place.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { EnsureRegularFileIfPresent(path); if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Deletes a folder only when it exists, has no entries and has no linked component in its
        /// chain; errors are ignored.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { EnsureNoReparsePointsInDirectoryChain(path); if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false); }
            catch { }
        }
    }
}
