/*
 * Lays out the sidebar navigation and the settings cards from the current client size, scaled by
 * uiScale, and runs three modal flows: a shortcuts dialog, library protection and a crash report
 * viewer. Library protection collects managed audio paths from every profile's catalog and asks
 * the user what to do. It then stops playback and clears the playback cache. When enabling, it
 * writes the marker file and rewrites the catalogs before converting audio; when disabling, it
 * converts audio first and only rewrites the catalogs and deletes the marker once every file is
 * done. Audio conversion runs on a worker task behind a progress dialog that cannot close until
 * the task has reported back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Converts a design-pixel value to the current scale, rounding and never returning less
        /// than 1. For example, with uiScale 1.25, S(38) gives 47.5, which rounds to 48, and S(0)
        /// still gives 1.
        /// </summary>
        private int S(int value) => Math.Max(1, (int)Math.Round(value * uiScale));
        private Panel MakePanel(int width, DockStyle dock) => new Panel { Width = width, Dock = dock, BackColor = Panel };
        /// <summary>
        /// Places the sidebar controls at fixed design coordinates passed through S. It switches to
        /// a tighter compact layout when the sidebar is shorter than S(560), and the playlist list
        /// fills whatever space is left above settingsButton.
        /// </summary>
        private void LayoutSidebar()
        {
            // Returns early until these fields are assigned, so a call made before the controls
            // exist does nothing.
            if (sidebarPanel == null || playlistList == null || settingsButton == null) { return; }
            bool compact = sidebarPanel.ClientSize.Height < S(560);
            int navHeight = S(compact ? 34 : 38);
            int fullNavWidth = Math.Max(1, sidebarPanel.ClientSize.Width - S(32));
            int childWidth = Math.Max(1, sidebarPanel.ClientSize.Width - S(46));
            homeButton.SetBounds(S(8), S(compact ? 68 : 78), fullNavWidth, navHeight);
            searchButton.SetBounds(S(8), S(compact ? 104 : 120), fullNavWidth, navHeight);
            libraryButton.SetBounds(S(8), S(compact ? 140 : 162), fullNavWidth, navHeight);
            likedSongsButton.SetBounds(S(8), S(compact ? 176 : 204), fullNavWidth, navHeight);
            // childY is kept in design pixels, and the per-row offsets are added before scaling.
            // At scale 1 in normal mode, albums sit at 246, artists at 282, playlists at 318 and
            // statistics at 356.
            int childY = compact ? 214 : 246;
            albumsButton.SetBounds(S(22), S(childY), childWidth, S(compact ? 30 : 34));
            artistsButton.SetBounds(S(22), S(childY + (compact ? 32 : 36)), childWidth, S(compact ? 30 : 34));
            playlistsButton.SetBounds(S(22), S(childY + (compact ? 64 : 72)), childWidth, S(compact ? 30 : 34));
            statisticsButton.SetBounds(S(8), S(childY + (compact ? 98 : 110)), fullNavWidth, S(compact ? 34 : 36));
            playlistSectionTitle.Location = new Point(S(15), S(compact ? 356 : 411));
            // Right-aligned 58 pixels from the sidebar edge, but never placed left of S(170),
            // which keeps it clear of the section title on narrow sidebars.
            newPlaylistButton.SetBounds(Math.Max(S(170), sidebarPanel.ClientSize.Width - S(58)), S(compact ? 344 : 399), S(34), S(30));
            playlistList.Location = new Point(S(8), S(compact ? 382 : 434));
            playlistList.Width = Math.Max(1, sidebarPanel.ClientSize.Width - S(32));
            // Relies on settingsButton already having been positioned. For example, at scale 1
            // with settingsButton.Top at 700, the list gets 700 - 434 - 8 = 258 pixels.
            int playlistHeight = Math.Max(0, settingsButton.Top - playlistList.Top - S(8));
            playlistList.Height = playlistHeight;
            int itemHeight = S(compact ? 30 : 34);
            if (playlistList.ItemHeight != itemHeight) { playlistList.ItemHeight = itemHeight; }
            // Hidden when not even one row fits, so a zero-height list is never shown.
            playlistList.Visible = playlistHeight >= itemHeight;
        }

        /// <summary>
        /// Builds one settings row with its children in a fixed order: title, description, button.
        /// LayoutSettingsPanel finds them by Controls index 0, 1 and 2, so this order must not
        /// change. The sizes set here are unscaled and are overwritten by LayoutSettingsPanel.
        /// </summary>
        private Panel CreateSettingsCard(string title, string description, string buttonText, EventHandler click)
        {
            var card = new HoverCardPanel
            {
                BackColor = Panel,
                Height = 74,
                Width = 760,
                Margin = Padding.Empty
            };
            card.SetMotionColors(Panel, LocalfyThemeEngine.Current.HoverSurface);
            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = UiText,
                BackColor = Color.Transparent,
                Location = new Point(18, 11),
                Size = new Size(530, 22),
                AutoEllipsis = true
            };
            var descLabel = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 9),
                ForeColor = Muted,
                BackColor = Color.Transparent,
                Location = new Point(18, 37),
                Size = new Size(530, 28),
                AutoEllipsis = true
            };
            var changeButton = MakeButton(buttonText, false);
            changeButton.Size = new Size(112, 34);
            changeButton.Location = new Point(628, 25);
            // A null handler is allowed and leaves the button without a click action.
            if (click != null) { changeButton.Click += click; }
            card.Controls.Add(titleLabel);
            card.Controls.Add(descLabel);
            card.Controls.Add(changeButton);
            WireCardHover(card, card);
            return card;
        }
        /// <summary>
        /// Stacks each section header and its cards vertically inside settingsContentPanel and
        /// sizes that panel to the total height. Scrolling works by moving the content panel up by
        /// the scroll bar's value.
        /// </summary>
        private void LayoutSettingsPanel()
        {
            if (settingsPanel == null || settingsContentPanel == null || settingsScrollBar == null || settingsPanel.ClientSize.Width <= 0) { return; }
            int panelWidth = settingsPanel.ClientSize.Width;
            int panelHeight = settingsPanel.ClientSize.Height;
            int scrollBarWidth = S(12);
            // The content never gets narrower than S(240), even when the settings panel is
            // narrower than that plus the scroll bar.
            int contentWidth = Math.Max(S(240), panelWidth - scrollBarWidth - S(2));
            settingsScrollBar.Bounds = new Rectangle(Math.Max(0, panelWidth - scrollBarWidth), S(2), scrollBarWidth, Math.Max(0, panelHeight - S(4)));
            settingsContentPanel.Width = contentWidth;
            settingsTitle.Location = new Point(0, S(4));
            settingsSubtitle.Location = new Point(S(1), S(39));
            settingsSubtitle.Size = new Size(Math.Max(S(120), contentWidth - S(8)), S(22));
            int y = S(72);
            int cardIndex = 0;
            // Trace at scale 1 with two sections holding 2 and 1 cards: header at 72, cards at 97
            // and 173, then 249 + 5 = 254 for the next header, its card at 279, and y ends at 355
            // + 5 = 360. The content height is then the larger of the panel height and 366.
            for (int sectionIndex = 0; sectionIndex < settingsSectionHeaders.Count; sectionIndex++)
            {
                Label header = settingsSectionHeaders[sectionIndex];
                header.SetBounds(S(2), y, Math.Max(1, contentWidth - S(8)), S(20));
                y += S(25);
                int cardsThisSection = settingsSectionCardCounts[sectionIndex];
                for (int sectionCard = 0; sectionCard < cardsThisSection && cardIndex < settingsCards.Count; sectionCard++)
                {
                    Panel card = settingsCards[cardIndex++];
                    card.SetBounds(0, y, contentWidth - S(2), S(70));
                    // Text labels leave 156 pixels on the right for the button, but stay at least
                    // S(130) wide on very narrow cards.
                    if (card.Controls[0] is Label title) { title.SetBounds(S(16), S(9), Math.Max(S(130), card.ClientSize.Width - S(156)), S(22)); }
                    if (card.Controls[1] is Label description) { description.SetBounds(S(16), S(34), Math.Max(S(130), card.ClientSize.Width - S(156)), S(30)); }
                    Control changeButton = card.Controls[2];
                    // Centers the button vertically in the card; at scale 1 that is (70 - 34) / 2
                    // = 18.
                    changeButton.SetBounds(Math.Max(S(8), card.ClientSize.Width - S(126)), (card.ClientSize.Height - S(34)) / 2, S(110), S(34));
                    y += S(76);
                }
                y += S(5);
            }

            // At least the panel's own height, so the content always fills the visible area even
            // with few cards.
            int contentHeight = Math.Max(panelHeight, y + S(6));
            settingsContentPanel.Height = contentHeight;
            settingsScrollBar.SetMetrics(contentHeight, Math.Max(1, panelHeight));
            // Reapplies the current scroll offset after the metrics change, so the visible part of
            // the content stays in step with the bar.
            settingsContentPanel.Top = -settingsScrollBar.Value;
            // Keeps the bar on top of the content in z-order. The two overlap when the S(240)
            // minimum width is more than the space left of the bar.
            settingsScrollBar.BringToFront();
        }

        private void ShowKeyboardShortcuts()
        {
            // The using block disposes the dialog once DialogMotion.ShowDialog returns.
            using (var dialog = new KeyboardShortcutsForm()) { DialogMotion.ShowDialog(dialog, this); }
        }
        /// <summary>
        /// Asks whether to turn protection on, finish it, or turn it off, then applies the choice.
        /// Any failure after the prompt leaves a partly converted library and shows a warning
        /// rather than throwing.
        /// </summary>
        private void ShowLibraryProtection()
        {
            // Refused outright in portable mode, before any file is inspected.
            if (isPortableMode)
            {
                MessageBox.Show(this, "Library protection is unavailable in portable mode because its key belongs to one Windows account.",
                    "Library protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool currentlyProtected = File.Exists(libraryProtectionMarker);
            List<string> managedFiles;
            // If collecting the paths fails, the method stops before asking the user anything, so
            // nothing has been changed yet.
            try { managedFiles = ManagedAudioPaths(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not inspect the managed library: " + ex.GetBaseException().Message,
                    "Library protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Counts how many managed files are already protected, for the status text in the
            // prompt.
            int protectedCount = managedFiles.Count(ProtectedLibraryStorage.IsProtectedAudio);
            DialogResult choice = currentlyProtected
                ? MessageBox.Show(this, "Library protection is on. " + protectedCount + " of " + managedFiles.Count +
                    " managed audio files are protected.\r\n\r\n" +
                    "Yes: protect any remaining files.\r\nNo: decrypt managed files and turn protection off.\r\nCancel: keep the current setting.\r\n\r\n" +
                    "Original imported files and ZIP backups are not encrypted. Playback uses temporary decrypted files; Localfy attempts cleanup at startup and normal exit. Standard file deletion is not a secure erase.",
                    "Library protection", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information)
                : MessageBox.Show(this, "Protect this PC's Localfy catalogs and managed music using your Windows account?\r\n\r\n" +
                    "Original imported files, older backups, and ZIP exports remain unencrypted. A song is temporarily decrypted for playback. Localfy attempts to clean leftover playback copies on the next launch, but standard file deletion is not a secure erase. Keep a separate backup before changing Windows accounts or resetting your password.",
                    "Enable library protection", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Cancel always exits. When protection is off, only Yes continues. When it is on, Yes
            // means protect the remaining files and No means decrypt everything and turn
            // protection off.
            if (choice == DialogResult.Cancel || (!currentlyProtected && choice != DialogResult.Yes)) { return; }
            bool protect = choice == DialogResult.Yes;
            try
            {
                // Playback is stopped before any file is converted. A failure of the stop command
                // is ignored, but the playing flag and timer are cleared anyway.
                if (isPlaying)
                {
                    try { InvokeMedia("stop"); }
                    catch { }
                    isPlaying = false;
                    timer.Stop();
                }
                ProtectedLibraryStorage.CleanupPlaybackCache();
                // When enabling, the marker and the catalogs are switched first. If audio
                // conversion then stops partway, protection is already on for catalogs and new
                // imports, which is what the incomplete message reports.
                if (protect)
                {
                    Directory.CreateDirectory(root);
                    if (!File.Exists(libraryProtectionMarker)) { File.WriteAllText(libraryProtectionMarker, "Windows current-user library protection enabled.\r\n", new UTF8Encoding(false)); }
                    RewriteProfileCatalogs(true);
                }
                // A false result means the user cancelled. When disabling, the marker and catalogs
                // have not been touched yet at this point, so protection stays on.
                if (!MigrateManagedAudio(managedFiles, protect))
                {
                    MessageBox.Show(this, "The change stopped before all managed files were converted. Library protection remains on for new imports. Open this setting again to finish or turn it off.",
                        "Library protection incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Catalogs are decrypted and the marker removed only after every managed audio
                // file has been decrypted.
                if (!protect)
                {
                    RewriteProfileCatalogs(false);
                    File.Delete(libraryProtectionMarker);
                }
                MessageBox.Show(this, protect ? "Library protection is on. Managed music and catalogs are protected for this Windows account." :
                    "Library protection is off. Managed music and catalogs are readable without this setting.",
                    "Library protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Reached for any exception thrown during the change, including one rethrown from
                // the worker inside MigrateManagedAudio.
                MessageBox.Show(this, "The library was left in a recoverable mixed state. Files already converted can still be opened by Localfy. Reopen this setting to finish.\r\n\r\n" + ex.GetBaseException().Message,
                    "Library protection incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Gathers every existing audio file under musicRoot that is referenced by any profile's
        /// catalog. The active profile uses the in-memory catalog, so unsaved changes count, while
        /// other profiles are read from disk when their catalog file exists. The case-insensitive
        /// set merges tracks shared by several profiles, and the result is sorted to give a stable
        /// order.
        /// </summary>
        private List<string> ManagedAudioPaths()
        {
            EnsureNoReparsePointsInDirectoryChain(musicRoot);
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LocalProfile profile in profileRegistry.Profiles)
            {
                string catalogPath = ProfileCatalogPath(profile.Id);
                Catalog document = profile.Id == activeProfile.Id ? catalog : File.Exists(catalogPath) ? ReadCatalogDocument(catalogPath) : null;
                if (document?.Tracks == null) { continue; }
                foreach (Track track in document.Tracks)
                {
                    if (track == null || string.IsNullOrWhiteSpace(track.Path)) { continue; }
                    string fullPath = Path.GetFullPath(track.Path);
                    // Tracks outside musicRoot or whose file is missing are skipped and never
                    // converted.
                    if (!IsPathWithinDirectory(fullPath, musicRoot) || !File.Exists(fullPath)) { continue; }
                    // Any exception thrown here propagates to ShowLibraryProtection, which aborts
                    // before prompting.
                    RejectReparsePointFile(fullPath);
                    paths.Add(fullPath);
                }
            }
            return paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Sets the override, saves the active catalog, writes every other registered profile's
        /// catalog back in place, then sweeps any remaining catalog files. The override is cleared
        /// in finally whether or not a step throws.
        /// </summary>
        private void RewriteProfileCatalogs(bool protect)
        {
            catalogProtectionOverride = protect;
            try
            {
                SaveCatalog();
                foreach (LocalProfile profile in profileRegistry.Profiles)
                {
                    if (profile.Id == activeProfile.Id) { continue; }
                    string path = ProfileCatalogPath(profile.Id);
                    // Each catalog is read and written back to the same path while the override is
                    // set, with path + ".bak" passed as the third argument.
                    if (File.Exists(path)) { WriteCatalogDocumentAtomic(path, ReadCatalogDocument(path), path + ".bak"); }
                }
                // Also reaches files the registry loop does not cover: backup files, profile
                // folders without a registry entry, and the catalogs at the root.
                RewriteRemainingCatalogFiles(protect);
            }
            finally { catalogProtectionOverride = null; }
        }
        /// <summary>
        /// Converts every catalog.xml and catalog.xml.bak found in the top-level profile folders
        /// and in root itself, checking each file's current state and converting its raw bytes.
        /// </summary>
        private void RewriteRemainingCatalogFiles(bool protect)
        {
            var candidates = new List<string>();
            string profilesRoot = Path.Combine(root, "Profiles");
            if (Directory.Exists(profilesRoot))
            {
                EnsureNoReparsePointsInDirectoryChain(profilesRoot);
                // Only direct children of Profiles are searched; deeper folders are ignored.
                foreach (string directory in Directory.GetDirectories(profilesRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    EnsureNoReparsePointsInDirectoryChain(directory);
                    foreach (string name in new[] { "catalog.xml", "catalog.xml.bak" })
                    {
                        string path = Path.Combine(directory, name);
                        if (File.Exists(path)) { candidates.Add(path); }
                    }
                }
            }
            foreach (string name in new[] { "catalog.xml", "catalog.xml.bak" })
            {
                string path = Path.Combine(root, name);
                if (File.Exists(path)) { candidates.Add(path); }
            }
            // Distinct with a case-insensitive comparer keeps a path from being converted twice.
            foreach (string file in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                EnsureNoReparsePointsInDirectoryChain(Path.GetDirectoryName(file));
                RejectReparsePointFile(file);
                bool currentlyProtected = ProtectedLibraryStorage.IsProtectedCatalog(file);
                // Files already in the target state are skipped, so running this again only
                // converts what is left.
                if (currentlyProtected == protect) { continue; }
                byte[] source = File.ReadAllBytes(file);
                byte[] replacement = protect ? ProtectedLibraryStorage.ProtectCatalog(source) : ProtectedLibraryStorage.UnprotectCatalog(source);
                WriteCatalogBytesAtomic(file, replacement, null, protect);
            }
        }
        /// <summary>
        /// Converts the managed files that are not yet in the target state on a worker task while a
        /// modal progress dialog is shown. It returns true when nothing was pending or every file
        /// finished, false when the worker reports it stopped, and rethrows any failure from the
        /// worker.
        /// </summary>
        private bool MigrateManagedAudio(List<string> managed, bool protect)
        {
            // Filters by each file's current state, so a rerun after a cancel picks up only the
            // files still left.
            List<string> pending = managed.Where(path => protect ? !ProtectedLibraryStorage.IsProtectedAudio(path) : ProtectedLibraryStorage.IsProtectedAudio(path)).ToList();
            if (pending.Count == 0) { return true; }

            // Disposed in finally. ShowDialog only returns after the worker's continuation has
            // closed the dialog, so the token is no longer in use by then.
            var cancellation = new CancellationTokenSource();
            try
            {
                using (var dialog = new Form())
                {
                    dialog.Text = protect ? "Protecting Localfy music" : "Decrypting Localfy music";
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dialog.ClientSize = new Size(490, 150);
                    dialog.MaximizeBox = false;
                    dialog.MinimizeBox = false;
                    dialog.BackColor = Panel;
                    dialog.ForeColor = UiText;
                    dialog.Font = new Font("Segoe UI", 9f);
                    var detail = new Label { Text = "Preparing " + pending.Count.ToString("N0") + " managed files", Left = 20, Top = 20, Width = 450, Height = 24, ForeColor = UiText };
                    // Maximum is the pending count; reported values are clamped to it in the
                    // progress handler.
                    var bar = new ProgressBar { Left = 20, Top = 55, Width = 450, Height = 12, Maximum = pending.Count };
                    var cancel = MakeButton("Cancel", false);
                    cancel.SetBounds(370, 94, 100, 32);
                    dialog.Controls.Add(detail); dialog.Controls.Add(bar); dialog.Controls.Add(cancel);
                    bool finished = false;
                    bool stopped = false;
                    Exception problem = null;
                    // Cancel only requests a stop and disables itself; the dialog stays open until
                    // the worker finishes.
                    cancel.Click += delegate { cancellation.Cancel(); cancel.Enabled = false; detail.Text = "Finishing current file"; };
                    // Any close attempt before the worker finishes is refused and turned into a
                    // cancellation request instead.
                    dialog.FormClosing += delegate(object sender, FormClosingEventArgs args) { args.Cancel = !finished; if (!finished) { cancellation.Cancel(); } };
                    // Progress<int> is created here on the UI thread, so its callback runs there
                    // and can touch the label and bar directly.
                    var progress = new Progress<int>(delegate(int value) { bar.Value = Math.Min(pending.Count, value); detail.Text = "Processed " + value.ToString("N0") + " of " + pending.Count.ToString("N0") + " files"; });
                    // The worker starts on Shown, so the dialog exists before any progress is
                    // reported to it.
                    dialog.Shown += delegate
                    {
                        // The continuation runs on a pool thread, which is why the result is
                        // passed back through BeginInvoke.
                        Task.Run(() => MigrateManagedAudioFiles(pending, protect, cancellation.Token, progress)).ContinueWith(delegate(Task<bool> completed)
                        {
                            // Skips marshalling if the dialog has already been disposed.
                            if (dialog.IsDisposed) { return; }
                            dialog.BeginInvoke(new MethodInvoker(delegate
                            {
                                // Reading Result on a faulted task throws an AggregateException;
                                // GetBaseException unwraps it to the worker's own exception.
                                try { stopped = completed.Result; }
                                catch (Exception ex) { problem = ex.GetBaseException(); }
                                // finished must be set before Close, otherwise the FormClosing
                                // handler would cancel the close.
                                finished = true;
                                dialog.Close();
                            }));
                        });
                    };
                    dialog.ShowDialog(this);
                    // Rethrows the worker's failure on the UI thread, where
                    // ShowLibraryProtection's handler reports it.
                    if (problem != null) { throw problem; }
                    return !stopped;
                }
            }
            finally { cancellation.Dispose(); }
        }
        /// <summary>
        /// Shows the stored crash reports with a consent checkbox and copy, email and delete
        /// actions, all working on CrashReportStore.
        /// </summary>
        private void ShowCrashReports()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Localfy crash reports";
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.Size = new Size(760, 540); dialog.MinimumSize = new Size(620, 430);
                dialog.BackColor = Black; dialog.ForeColor = UiText; dialog.Font = new Font("Segoe UI", 9f);
                dialog.FormBorderStyle = FormBorderStyle.Sizable; dialog.MaximizeBox = false;
                var note = new Label { Text = "Crash reports are off by default and stay encrypted for this Windows account. If enabled, a report may include exception details or stack traces, file paths, and Localfy/.NET/Windows versions. Reports are never uploaded automatically. Review one before copying or emailing it.", Left = 18, Top = 16, Width = 705, Height = 48, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Muted };
                var enabled = new CheckBox { Text = "Save crash reports for this Windows account", Checked = CrashReportStore.Enabled, Left = 18, Top = 68, Width = 320, Height = 28, ForeColor = UiText };
                // Items are full report paths; the Format handler shows only the file name without
                // its extension.
                var reports = new ListBox { Left = 18, Top = 106, Width = 224, Height = 324, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left, BackColor = Surface, ForeColor = UiText, BorderStyle = BorderStyle.FixedSingle, FormattingEnabled = true };
                var details = new TextBox { Left = 252, Top = 106, Width = 472, Height = 324, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Surface, ForeColor = UiText, BorderStyle = BorderStyle.FixedSingle, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 8.5f) };
                var copy = MakeButton("Copy report", false); var email = MakeButton("Email support", false); var delete = MakeButton("Delete report", false); var close = MakeButton("Close", true);
                copy.SetBounds(252, 444, 108, 34); email.SetBounds(368, 444, 116, 34); delete.SetBounds(492, 444, 112, 34); close.SetBounds(612, 444, 112, 34);
                foreach (Button button in new[] { copy, email, delete, close }) { button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; }
                // Rebuilds the list and selects the first report. The selection change then loads
                // that report's text, and an empty list leaves the details box empty.
                Action reload = delegate
                {
                    reports.Items.Clear(); foreach (string path in CrashReportStore.ListReports()) { reports.Items.Add(path); }
                    details.Clear(); if (reports.Items.Count > 0) { reports.SelectedIndex = 0; }
                };
                reports.Format += delegate(object sender, ListControlConvertEventArgs args) { args.Value = Path.GetFileNameWithoutExtension(args.ListItem as string ?? ""); };
                reports.SelectedIndexChanged += delegate
                {
                    string path = reports.SelectedItem as string;
                    try { details.Text = path == null ? "" : CrashReportStore.Read(path); }
                    catch (Exception ex) { details.Text = "This report could not be opened: " + ex.GetBaseException().Message; }
                };
                // Putting the checkbox back after a failed change raises CheckedChanged again;
                // this flag stops that second event from calling SetEnabled.
                bool changingConsent = false;
                enabled.CheckedChanged += delegate
                {
                    if (changingConsent) { return; }
                    try { CrashReportStore.SetEnabled(enabled.Checked); }
                    catch (Exception ex) { changingConsent = true; enabled.Checked = CrashReportStore.Enabled; changingConsent = false; MessageBox.Show(dialog, "Could not change crash reporting: " + ex.GetBaseException().Message, "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                // Copies only when the details box has text, and a clipboard error is shown rather
                // than thrown.
                copy.Click += delegate { if (details.TextLength > 0) { try { Clipboard.SetText(details.Text); } catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Copy failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); } } };
                // Opens the default mail handler with a preset subject. The link carries no report
                // text, so the user has to copy it in separately.
                email.Click += delegate { try { Process.Start("mailto:support@mail.example?subject=Localfy%20crash%20report"); } catch (Exception ex) { MessageBox.Show(dialog, "Could not open your email app: " + ex.GetBaseException().Message, "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                delete.Click += delegate
                {
                    string path = reports.SelectedItem as string;
                    // Needs both a selected report and an explicit Yes before deleting.
                    if (path == null || MessageBox.Show(dialog, "Delete this local crash report?", "Localfy", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
                    try { CrashReportStore.Delete(path); reload(); }
                    catch (Exception ex) { MessageBox.Show(dialog, "Could not delete report: " + ex.GetBaseException().Message, "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                close.Click += delegate { dialog.Close(); };
                dialog.Controls.Add(note); dialog.Controls.Add(enabled); dialog.Controls.Add(reports); dialog.Controls.Add(details);
                dialog.Controls.Add(copy); dialog.Controls.Add(email); dialog.Controls.Add(delete); dialog.Controls.Add(close);
                // The list is filled before the dialog opens, so the first report is already
                // selected when it appears.
                reload(); dialog.ShowDialog(this);
            }
        }
    }
}
