/*
 * Keeps the imported audio library and the synchronized lyrics pane working together. Import
 * scanning walks the selected paths with an explicit stack, skips reparse points and counts
 * unreadable entries. The copy helpers write to a uniquely named temporary file and then move or
 * replace it into place. After an import, managed copies whose SHA-256 matches the kept track are
 * deleted. Lyrics are located, copied under a per-track storage key in the Lyrics folder, parsed
 * into timed lines and shown as one label per line. Playback position picks the active line, and a
 * shared animation timer eases label styles and the scroll offset until both settle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Deletes the earlier file of each track when it is a duplicate of the track's current
        /// file, adding to the removed-copy count and freed-byte total of work. Each tuple supplies
        /// the track in Item1 and its earlier path in Item2. A path is kept if it lies outside
        /// musicRoot, equals the current path, is missing, is still named by another catalog
        /// track's Path or SourcePath, or is used by another profile. Failures are swallowed per
        /// item, so one bad entry does not stop the rest.
        /// </summary>
        private void RemoveRedundantManagedAudioCopies(ImportWorkResult work, IList<Tuple<Track, string, string, string, string>> previousPaths)
        {
            // Originals outside Localfy are never modified.
            if (work == null || previousPaths == null) return;
            foreach (var item in previousPaths)
            {
                try
                {
                    string oldPath = item.Item2; Track current = item.Item1;
                    // Cheap checks come first. The scan over every catalog track and the profile
                    // check run only when the path and both files qualify. All comparisons ignore
                    // case.
                    if (current == null || String.IsNullOrWhiteSpace(oldPath) || !IsPathWithinDirectory(oldPath, musicRoot) ||
                        String.Equals(oldPath, current.Path, StringComparison.OrdinalIgnoreCase) ||
                        !File.Exists(oldPath) || String.IsNullOrWhiteSpace(current.Path) || !File.Exists(current.Path) ||
                        catalog.Tracks.Any(track => track != null && !String.Equals(track.Id, current.Id, StringComparison.OrdinalIgnoreCase) &&
                        (String.Equals(track.Path, oldPath, StringComparison.OrdinalIgnoreCase) || String.Equals(track.SourcePath, oldPath, StringComparison.OrdinalIgnoreCase))) ||
                        IsUsedByAnotherProfile(oldPath))
                        continue;
                    // Both paths are checked for reparse points before any hashing or deletion; if
                    // either call throws, the catch skips this item.
                    RejectReparsePointFile(oldPath); RejectReparsePointFile(current.Path);
                    // Deletion requires the stored hash to pass IsSha256 and both files on disk to
                    // hash to it now. A copy that changed since import, or a current file that
                    // differs from it, therefore survives. Each file is read in full.
                    string hash = current.Hash ?? ""; if (!LibraryIntelligence.IsSha256(hash) || !String.Equals(HashFile(oldPath), hash, StringComparison.OrdinalIgnoreCase) || !String.Equals(HashFile(current.Path), hash, StringComparison.OrdinalIgnoreCase)) continue;
                    // The length is read before deletion because the file cannot be measured
                    // afterwards.
                    long length = new FileInfo(oldPath).Length;
                    File.Delete(oldPath);
                    // The counters change only if the file is really gone after the delete.
                    if (!File.Exists(oldPath)) { work.RemovedCopies++; work.BytesFreed += length; }
                } catch { }
            }
        }

        /// <summary>
        /// Stores the full form of value, so relative and absolute spellings of one location give
        /// the same string. Blank values are ignored, and a path that GetFullPath rejects is
        /// dropped silently.
        /// </summary>
        private static void AddReferencedImportPath(HashSet<string> paths, string value)
        {
            try { if (!String.IsNullOrWhiteSpace(value)) paths.Add(Path.GetFullPath(value)); } catch { }
        }

        /// <summary>
        /// Overload with no progress reporting and no cancellation.
        /// </summary>
        private List<string> EnumerateImportFiles(IEnumerable<string> paths, ref int inaccessible)
        {
            return EnumerateImportFiles(paths, ref inaccessible, null, CancellationToken.None);
        }

        /// <summary>
        /// Expands files and folders into a de-duplicated list of full file paths. An explicit
        /// stack replaces recursion, so deep trees cannot overflow the call stack, and the last
        /// pushed path is visited first. inaccessible counts paths that no longer exist, failed
        /// folder listings, and files that are unreadable or are reparse files. Folder reparse
        /// points are skipped without being counted. Cancellation throws OperationCanceledException
        /// out of the method, leaving inaccessible with whatever it has counted so far.
        /// </summary>
        private List<string> EnumerateImportFiles(IEnumerable<string> paths, ref int inaccessible, Action<int, int, string> progress, CancellationToken cancellationToken)
        {
            var result = new List<string>();
            // The case-insensitive set keeps a file reached twice, for example once directly and
            // once through its folder, in the result only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<string>();
            // Blank entries are dropped before they are pushed; a null sequence gives an empty
            // result.
            if (paths != null) foreach (string path in paths.Where(item => !String.IsNullOrWhiteSpace(item))) pending.Push(path);
            int visited = 0, files = 0;
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = pending.Pop();
                visited++;
                // Progress fires on every eighth popped path, for example the 8th, 16th and 24th,
                // and reports the paths visited, the files accepted so far and the current path.
                if (progress != null && visited % 8 == 0) progress(visited, result.Count, path);
                try
                {
                    if (File.Exists(path))
                    {
                        string full = Path.GetFullPath(path);
                        if (seen.Add(full)) result.Add(full);
                    }
                    else if (Directory.Exists(path))
                    {
                        var info = new DirectoryInfo(path);
                        // Never follow folder junctions/symlinks.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        string[] childFiles;
                        // A failed file listing counts once and leaves this folder with no files.
                        // The separate directory listing still runs.
                        try { childFiles = Directory.GetFiles(path); }
                        catch { childFiles = new string[0]; inaccessible++; }
                        // One bad subfolder must not hide unrelated files or sibling folders at this level.
                        string[] childDirs;
                        try { childDirs = Directory.GetDirectories(path); }
                        catch { childDirs = new string[0]; inaccessible++; }
                        foreach (string file in childFiles)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            files++;
                            // Per-file progress fires every 128 files and reports visited plus
                            // files as one combined count, so that figure can run ahead of the
                            // popped-path count.
                            if (progress != null && files % 128 == 0) progress(visited + files, result.Count, file);
                            try
                            {
                                FileAttributes fileAttributes = File.GetAttributes(file);
                                // A reparse file can resolve outside the selected folder, so never hash or copy its target.
                                if ((fileAttributes & FileAttributes.ReparsePoint) != 0) { inaccessible++; continue; }
                                string full = Path.GetFullPath(file);
                                if (seen.Add(full)) result.Add(full);
                            }
                            catch { inaccessible++; }
                        }
                        // Subfolders are pushed after this folder's files are handled, so their
                        // contents are listed on later iterations. Pushing in listing order means
                        // the last listed subfolder is walked first.
                        foreach (string child in childDirs) pending.Push(child);
                    }
                    else inaccessible++;
                }
                catch { inaccessible++; }
            }
            return result;
        }

        /// <summary>
        /// Copies source through a temporary file beside destination, so the final name appears
        /// only after the full contents are written and flushed. If destination exists, overwrite
        /// true swaps the new file in with File.Replace, and overwrite false returns, leaving
        /// destination as it was. The finally block deletes the temporary file on every exit,
        /// including exceptions.
        /// </summary>
        private static void CopyFileAtomically(string source, string destination, bool overwrite)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The random GUID suffix keeps concurrent copies to the same destination from sharing
            // a temporary name, and CreateNew fails rather than reuse a file that already exists.
            string temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                    // Flush(true) also flushes the operating system's intermediate buffers to disk
                    // before the rename.
                    output.Flush(true);
                }
                if (File.Exists(destination))
                {
                    if (!overwrite) return;
                    // A null backup name means File.Replace keeps no backup of the previous
                    // destination.
                    File.Replace(temp, destination, null);
                }
                else File.Move(temp, destination);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }

        /// <summary>
        /// Overload without cancellation.
        /// </summary>
        private static bool CopyFileAtomicallyIfMissing(string source, string destination)
        {
            return CopyFileAtomicallyIfMissing(source, destination, CancellationToken.None);
        }

        /// <summary>
        /// Creates destination from source only if it does not exist yet. It returns true when this
        /// call created the file and false when another writer's file was already in place at the
        /// time of the move. The copy runs in 64 KB chunks so that cancellation is checked between
        /// chunks. A cancelled copy throws and leaves neither a temporary file nor a destination.
        /// </summary>
        private static bool CopyFileAtomicallyIfMissing(string source, string destination, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                    output.Flush(true);
                }
                // This final check keeps a cancel that arrives during the last write from
                // publishing the file.
                cancellationToken.ThrowIfCancellationRequested();
                // Moving a completed temporary file leaves the winner of a lost destination race intact.
                try { File.Move(temp, destination); return true; }
                catch (IOException) { if (File.Exists(destination)) return false; throw; }
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }

        /// <summary>
        /// Records audioPath as the track's source. When an .lrc with the same base name sits
        /// beside the audio, it copies that file into the Lyrics folder under the track's storage
        /// key and points LyricsPath there. SourcePath is set before any check, so it changes even
        /// when no lyrics exist, and a null path is stored as an empty string. Errors are ignored
        /// and leave LyricsPath unchanged.
        /// </summary>
        private void TryAssociateSidecarLyrics(Track track, string audioPath)
        {
            if (track == null) return;
            track.SourcePath = audioPath ?? "";
            try
            {
                if (String.IsNullOrWhiteSpace(audioPath)) return;
                // Path.ChangeExtension maps Song.flac to Song.lrc in the same folder.
                string sidecar = Path.ChangeExtension(audioPath, ".lrc");
                if (!File.Exists(sidecar)) return;
                string lyricsFolder = Path.Combine(root, "Lyrics");
                Directory.CreateDirectory(lyricsFolder);
                // Use a stable, duplicate-resistant name; do not expose the original filename in the managed library.
                string managed = Path.Combine(lyricsFolder, LyricsSupport.GetStorageKey(track) + ".lrc");
                // The copy is skipped when the sidecar already is the managed file; otherwise an
                // existing managed copy is overwritten.
                if (!String.Equals(Path.GetFullPath(sidecar), Path.GetFullPath(managed), StringComparison.OrdinalIgnoreCase))
                    File.Copy(sidecar, managed, true);
                track.LyricsPath = managed;
            }
            catch { }
        }

        /// <summary>
        /// Returns the queue entry at queueIndex, or null when the index is negative or past the
        /// end. Callers therefore treat both "nothing selected" and a stale index as no track.
        /// </summary>
        private Track CurrentTrack()
        {
            if (queueIndex < 0 || queueIndex >= currentQueue.Count) return null;
            return currentQueue[queueIndex];
        }

        /// <summary>
        /// Copies sourcePath into the Lyrics folder under the track's storage key and returns the
        /// managed path. It returns an empty string when the track or file is missing or any step
        /// fails. LyricsPath changes only after the copy succeeded or the file already was the
        /// managed copy.
        /// </summary>
        private string StoreLyricsForTrack(Track track, string sourcePath)
        {
            if (track == null || String.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return "";
            try
            {
                string lyricsFolder = Path.Combine(root, "Lyrics");
                Directory.CreateDirectory(lyricsFolder);
                string managed = Path.Combine(lyricsFolder, LyricsSupport.GetStorageKey(track) + ".lrc");
                if (!String.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(managed), StringComparison.OrdinalIgnoreCase))
                    File.Copy(sourcePath, managed, true);
                track.LyricsPath = managed;
                return managed;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lets the user pick a lyrics file for the current track, copies it into the library,
        /// saves the catalog and reloads the lyrics view. The reload order matters:
        /// LoadLyricsForTrack resets the lines and the selection, then UpdateLyricsAtPosition with
        /// keepVisible true highlights and scrolls to the line for the current playback position,
        /// and the playback timer is updated last.
        /// </summary>
        private void ChooseLyricsFile()
        {
            Track track = CurrentTrack();
            if (track == null) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose lyrics for “" + track.Title + "”";
                dialog.Filter = "LRC lyrics|*.lrc|All files|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string managed = StoreLyricsForTrack(track, dialog.FileName);
                // An empty return is the only failure signal StoreLyricsForTrack gives.
                if (String.IsNullOrWhiteSpace(managed))
                {
                    MessageBox.Show(this, "Localfy could not copy that lyrics file into the library.", "Lyrics unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SaveCatalog();
                LoadLyricsForTrack(track);
                UpdateLyricsAtPosition(ReadPlaybackPosition(), true);
                UpdateLyricsPlaybackTimer();
            }
        }

        /// <summary>
        /// Opens the lyrics editor preloaded with the track's matched lyrics, or with empty text
        /// when none match, and saves the result through LyricsWorkshopEngine.SaveBesideTrack. A
        /// read error stops the method before the editor opens, so the editor never starts from an
        /// empty draft in place of text that exists but could not be read.
        /// </summary>
        private void EditCurrentLyrics()
        {
            Track track = CurrentTrack();
            if (track == null) return;
            string existingPath = LyricsSupport.FindMatchingPath(track, root, musicRoot);
            string existingText = "";
            if (!String.IsNullOrWhiteSpace(existingPath))
            {
                try { existingText = File.ReadAllText(existingPath); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Localfy could not read this lyrics file.\r\n\r\n" + ex.GetBaseException().Message, "Lyrics unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            using (var workshop = new LyricsWorkshopForm(track, existingText))
            {
                if (DialogMotion.ShowDialog(workshop, this) != DialogResult.OK) return;
                // Confirmation is asked only when an .lrc already sits beside the managed audio
                // path; declining returns without saving.
                string sidecar = Path.ChangeExtension(track.Path, ".lrc");
                if (File.Exists(sidecar) && MessageBox.Show(this,
                    "Replace the existing lyrics sidecar beside this managed track? The audio file will not be changed.",
                    "Replace lyrics?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                try
                {
                    LyricsWorkshopEngine.SaveBesideTrack(track, workshop.LyricsText);
                    // Same reload sequence as after choosing a file, so the new text is parsed,
                    // highlighted at the current position and scrolled into view.
                    SaveCatalog(); LoadLyricsForTrack(track); UpdateLyricsAtPosition(ReadPlaybackPosition(), true); UpdateLyricsPlaybackTimer();
                    status.Text = "Lyrics saved to this Localfy library · " + track.Title;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Localfy could not save these lyrics. The audio file was left unchanged.\r\n\r\n" + ex.GetBaseException().Message, "Lyrics not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Resets all lyrics view state for track and rebuilds it from the matching .lrc. Timers
        /// stop and style transitions clear first, so no animation tick touches labels that
        /// BuildLyricsRows is about to dispose. activeLyricIndex starts at -2, so a later lookup
        /// that returns -1 or a line index counts as a selection change. A null track leads to the
        /// empty state.
        /// </summary>
        private void LoadLyricsForTrack(Track track)
        {
            lyricsPlaybackTimer.Stop(); lyricsAnimationTimer.Stop(); lyricStyleTransitions.Clear();
            lyricsScrollAnimating = false; lyricsScrollBar.Value = 0;
            lyricsTrack = track;
            lyricsMalformed = false;
            currentLyrics.Clear();
            activeLyricIndex = -2;
            lyricsTrackTitle.Text = track == null ? "Nothing playing" : (String.IsNullOrWhiteSpace(track.Title) ? "Untitled track" : track.Title);
            string artist = track == null || String.IsNullOrWhiteSpace(track.Artist) ? "Unknown artist" : track.Artist;
            // An album named exactly "Unknown album" is hidden just like a blank one, so the
            // subtitle then shows only the artist.
            string album = track == null || String.IsNullOrWhiteSpace(track.Album) || String.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase) ? "" : track.Album;
            lyricsTrackArtist.Text = track == null ? "" : (artist + (album.Length == 0 ? "" : " · " + album));
            if (lyricsEditButton != null) lyricsEditButton.Visible = track != null;

            string path = LyricsSupport.FindMatchingPath(track, root, musicRoot);
            if (!String.IsNullOrWhiteSpace(path))
            {
                // A read or parse exception also clears any lines already added and marks the file
                // malformed.
                try
                {
                    // Captured before StoreLyricsForTrack overwrites LyricsPath, so the comparison
                    // below can tell whether the association really changed.
                    string previousLyricsPath = track.LyricsPath;
                    currentLyrics.AddRange(LyricsSupport.ParseText(File.ReadAllText(path)));
                    // A file that reads but yields no timed lines is marked malformed, which
                    // selects the empty-state message.
                    if (currentLyrics.Count == 0) lyricsMalformed = true;
                    else
                    {
                        // Upgrade older audio-relative or matched paths to one stable file per imported track.
                        string managedPath = StoreLyricsForTrack(track, path);
                        // Persist only an actual association. A failed copy keeps the readable original for this
                        // session without claiming that a managed copy exists.
                        if (!String.IsNullOrWhiteSpace(managedPath) && !String.Equals(previousLyricsPath, managedPath, StringComparison.OrdinalIgnoreCase)) SaveCatalog();
                    }
                }
                catch { currentLyrics.Clear(); lyricsMalformed = true; }
            }
            // The empty state is decided before the rows are built; both depend only on
            // currentLyrics and lyricsMalformed.
            UpdateLyricsEmptyState();
            BuildLyricsRows();
        }

        /// <summary>
        /// Chooses the empty-state text from three cases in priority order: no track, a malformed
        /// file, then no lyrics at all. The viewport and the empty panel are never visible
        /// together, because both depend on whether any lines were parsed.
        /// </summary>
        private void UpdateLyricsEmptyState()
        {
            bool hasTrack = lyricsTrack != null;
            lyricsChooseButton.Enabled = hasTrack;
            if (!hasTrack)
            {
                lyricsEmptyTitle.Text = "Start a track to view its lyrics";
                lyricsEmptyCopy.Text = "Timestamped .lrc files stay on this PC and work offline.";
            }
            else if (lyricsMalformed)
            {
                lyricsEmptyTitle.Text = "This lyrics file couldn’t be read";
                lyricsEmptyCopy.Text = "No valid timestamped lines were found. Choose another .lrc file.";
            }
            else
            {
                lyricsEmptyTitle.Text = "No lyrics for this track";
                lyricsEmptyCopy.Text = "Add a matching .lrc beside the audio or choose a file for this track.";
            }
            lyricsViewport.Visible = currentLyrics.Count > 0;
            lyricsEmptyState.Visible = currentLyrics.Count == 0;
        }

        /// <summary>
        /// Replaces all line labels with one per parsed lyric. Old labels are removed, their fonts
        /// are released through DisposeLyricsLabelFont, and the labels are disposed, so repeated
        /// track changes do not pile up controls or fonts. Every row starts in the inactive style
        /// and gets its final style from a later UpdateLyricsAtPosition.
        /// </summary>
        private void BuildLyricsRows()
        {
            lyricsContent.SuspendLayout();
            foreach (Label label in lyricLineLabels)
            {
                lyricsContent.Controls.Remove(label);
                DisposeLyricsLabelFont(label);
                label.Dispose();
            }
            lyricLineLabels.Clear();
            for (int i = 0; i < currentLyrics.Count; i++)
            {
                var label = new BufferedLyricLabel();
                label.Text = currentLyrics[i].Text;
                label.AccessibleName = currentLyrics[i].Text;
                label.AccessibleRole = AccessibleRole.StaticText;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.AutoSize = false;
                // Long lyric wraps are measured and centered fully, without ellipses.
                label.AutoEllipsis = false;
                // Paint every flicker-prone line as an opaque rectangle. The exact page color keeps the intended
                // backgroundless lyric treatment while allowing vertical scroll areas to clear reliably.
                label.BackColor = Black;
                label.ForeColor = LocalfyThemeEngine.Current.MutedStrong;
                label.Font = lyricInactiveFont;
                // UseMnemonic false shows an ampersand in a lyric literally instead of turning it
                // into an access-key underline.
                label.UseMnemonic = false;
                label.TabStop = false;
                lyricLineLabels.Add(label);
                lyricsContent.Controls.Add(label);
            }
            lyricsContent.ResumeLayout(false);
            LayoutLyrics();
        }

        /// <summary>
        /// Lays out the header, the viewport, the custom scroll bar and the empty state inside
        /// lyricsPanel as one centered column, then positions the rows. Fullscreen now-playing adds
        /// a top inset, so all these pieces shift down together. Widths and heights are clamped to
        /// at least 1, so a tiny or collapsed panel never produces a negative size.
        /// </summary>
        private void LayoutLyrics()
        {
            if (lyricsPanel == null || lyricsViewport == null) return;
            int w = lyricsPanel.ClientSize.Width, h = lyricsPanel.ClientSize.Height;
            // Keep the track information as a centered column.
            int topInset = isFullscreenNowPlaying ? S(62) : 0;
            int column = Math.Min(S(880), Math.Max(1, w - S(36)));
            int columnLeft = Math.Max(0, (w - column) / 2), padding = Math.Min(S(16), Math.Max(0, column / 8));
            int textWidth = Math.Max(1, column - padding * 2);
            lyricsTrackTitle.Location = new Point(columnLeft + padding, topInset + S(5));
            lyricsTrackTitle.Size = new Size(textWidth, S(44));
            // The button width is the smaller of the column and the larger of two candidates:
            // S(48), and a third of the column capped at S(96). When the button is hidden, the
            // artist line takes the full text width.
            int controlLeft = columnLeft + padding, controlWidth = Math.Min(column, Math.Max(S(48), Math.Min(S(96), column / 3)));
            int controlRight = columnLeft + column - padding, controlX = controlRight - controlWidth;
            int artistWidth = lyricsEditButton.Visible ? Math.Max(1, controlX - controlLeft - S(10)) : textWidth;
            lyricsTrackArtist.Location = new Point(controlLeft, topInset + S(49));
            lyricsTrackArtist.Size = new Size(artistWidth, S(26));
            lyricsEditButton.SetBounds(controlX, topInset + S(46), controlWidth, S(32));

            int viewportTop = topInset + S(86), viewportHeight = Math.Max(1, h - viewportTop - S(12));
            lyricsViewport.Location = new Point(columnLeft, viewportTop);
            lyricsViewport.Size = new Size(column, viewportHeight);
            // The scroll bar sits inside the viewport's right edge, and the content panel is
            // narrowed by its width, so lyric rows never draw under it.
            int scrollWidth = Math.Min(S(14), Math.Max(1, lyricsViewport.ClientSize.Width));
            lyricsScrollBar.Location = new Point(Math.Max(0, lyricsViewport.ClientSize.Width - scrollWidth), 0);
            lyricsScrollBar.Size = new Size(scrollWidth, lyricsViewport.ClientSize.Height);
            lyricsContent.Left = 0;
            lyricsContent.Width = Math.Max(1, lyricsViewport.ClientSize.Width - scrollWidth);
            PositionLyricsRows();
            lyricsEmptyState.Location = lyricsViewport.Location;
            lyricsEmptyState.Size = lyricsViewport.Size;
            // The empty-state text and button are placed relative to the panel's center, so they
            // stay centered at any size.
            int centerX = lyricsEmptyState.ClientSize.Width / 2, centerY = lyricsEmptyState.ClientSize.Height / 2;
            int emptyWidth = Math.Max(1, Math.Min(S(560), lyricsEmptyState.ClientSize.Width - S(32)));
            lyricsEmptyTitle.Location = new Point(centerX - emptyWidth / 2, centerY - S(54));
            lyricsEmptyTitle.Size = new Size(emptyWidth, S(32));
            lyricsEmptyCopy.Location = new Point(centerX - emptyWidth / 2, centerY - S(16));
            lyricsEmptyCopy.Size = new Size(emptyWidth, S(42));
            lyricsChooseButton.Location = new Point(centerX - S(66), centerY + S(34));
        }

        /// <summary>
        /// Sizes every row to fit its text, stacks the rows with a fixed gap, and sizes the content
        /// panel and scroll bar from the total. Every row is measured with lyricActiveFont, so a
        /// row keeps its height when it becomes selected and positions stay stable during style
        /// animations. The final Top reapplies the current scroll value after the heights change.
        /// </summary>
        private void PositionLyricsRows()
        {
            if (lyricsViewport == null || lyricsContent == null || lyricsScrollBar == null) return;
            int textWidth = Math.Max(1, lyricsContent.ClientSize.Width - S(32)), lineGap = S(10), totalHeight = 0;
            for (int i = 0; i < lyricLineLabels.Count; i++)
            {
                var label = lyricLineLabels[i];
                label.Width = lyricsContent.ClientSize.Width;
                // Measure long phrases, including the single selected-line emphasis, to reserve complete rows.
                Size measured = TextRenderer.MeasureText(currentLyrics[i].Text, lyricActiveFont, new Size(textWidth, S(600)), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // A row is at least S(56) tall; otherwise it is the measured height plus S(22).
                label.Height = Math.Max(S(56), measured.Height + S(22));
                totalHeight += label.Height + lineGap;
            }
            // The loop adds a gap after every row, and removing the last one leaves gaps only
            // between rows. For example, three 60-pixel rows with a 10-pixel gap sum to 210 in the
            // loop, and the total becomes 200.
            if (lyricLineLabels.Count > 0) totalHeight -= lineGap;

            int viewportHeight = Math.Max(1, lyricsViewport.ClientSize.Height);
            // Short timelines get breathing room above and below the measured visual block.
            int top = totalHeight < viewportHeight ? Math.Max(S(10), (viewportHeight - totalHeight) / 2) : S(16);
            int y = top;
            foreach (var label in lyricLineLabels) { label.Location = new Point(0, y); y += label.Height + lineGap; }
            int trailingSpace = totalHeight < viewportHeight ? top : S(20);
            // Content is never shorter than the viewport, so AnimateLyricsScroll computes a
            // maximum offset of zero for short lyrics.
            lyricsContent.Height = Math.Max(viewportHeight, top + totalHeight + trailingSpace);
            lyricsScrollBar.SetMetrics(lyricsContent.Height, viewportHeight);
            lyricsContent.Top = -lyricsScrollBar.Value;
        }

        /// <summary>
        /// Overload that scrolls at normal speed.
        /// </summary>
        private void UpdateLyricsAtPosition(double positionSeconds, bool keepVisible)
        {
            UpdateLyricsAtPosition(positionSeconds, keepVisible, false);
        }

        /// <summary>
        /// Finds the line for positionSeconds, restyles the rows when the active line changed and
        /// scrolls that line to the viewport center. Seeking or a paused visible pane snaps the
        /// styles, playback with the pane visible animates them, and a hidden pane restyles every
        /// row at once so it is correct when shown. keepVisible forces the scroll even when the
        /// line did not change, and quickSettle shortens the scroll from 280 to 160 ms.
        /// </summary>
        private void UpdateLyricsAtPosition(double positionSeconds, bool keepVisible, bool quickSettle)
        {
            // With no lines there is nothing to select, and activeLyricIndex keeps its previous
            // value.
            if (currentLyrics.Count == 0) return;
            int next = LyricsSupport.FindActiveLine(currentLyrics, positionSeconds);
            if (next == activeLyricIndex && !keepVisible) return;
            // Normal boundary crossings transition only the affected before/selected/after rows.
            bool selectionChanged = next != activeLyricIndex;
            int previous = activeLyricIndex;
            activeLyricIndex = next;
            if (selectionChanged)
            {
                if (showingLyrics && seeking) ApplyLyricsStyleChangesImmediately(previous, next);
                else if (showingLyrics && isPlaying) AnimateLyricsStyles(previous, next);
                else if (showingLyrics) ApplyLyricsStyleChangesImmediately(previous, next);
                else ApplyLyricsStylesImmediately(next);
            }
            if (!showingLyrics || (!selectionChanged && !keepVisible)) return;

            // No scrolling while seeking; BeginLyricsSeek already paused the timer.
            if (seeking) { lyricsScrollAnimating = false; return; }

            // A negative index means the position is before the first timed line, so the view
            // scrolls to the top.
            if (next < 0) { AnimateLyricsScroll(0, quickSettle); return; }
            if (next >= lyricLineLabels.Count) return;
            var label = lyricLineLabels[next];
            // This target puts the line's center at the viewport's center. For a row at Top 900
            // that is 60 tall in a 400-pixel viewport, 900 + 30 - 200 = 730, which
            // AnimateLyricsScroll then clamps.
            int target = label.Top + label.Height / 2 - lyricsViewport.ClientSize.Height / 2;
            AnimateLyricsScroll(target, quickSettle);
        }

        /// <summary>
        /// Restyles every row for selectedIndex without animation and drops any pending
        /// transitions. The animation timer keeps running only if a scroll animation still needs
        /// it.
        /// </summary>
        private void ApplyLyricsStylesImmediately(int selectedIndex)
        {
            lyricStyleTransitions.Clear();
            for (int i = 0; i < lyricLineLabels.Count; i++)
            {
                Color color; float size; FontStyle style;
                GetLyricsTargetStyle(i, selectedIndex, out color, out size, out style);
                SetLyricsLabelStyle(lyricLineLabels[i], color, size, style, true);
            }
            if (!lyricsScrollAnimating) lyricsAnimationTimer.Stop();
        }

        /// <summary>
        /// Snaps only the rows that can differ: rows with unfinished transitions plus the rows
        /// around the old and the new selection. Including unfinished transitions lets an
        /// interrupted fade land on its final style instead of stopping midway. Indices outside the
        /// labels, such as -1 next to row 0, are skipped.
        /// </summary>
        private void ApplyLyricsStyleChangesImmediately(int previousIndex, int selectedIndex)
        {
            var affected = new HashSet<int>();
            foreach (LyricStyleTransition transition in lyricStyleTransitions) affected.Add(transition.Index);
            AddLyricsStyleNeighbors(affected, previousIndex);
            AddLyricsStyleNeighbors(affected, selectedIndex);
            lyricStyleTransitions.Clear();
            foreach (int index in affected)
            {
                if (index < 0 || index >= lyricLineLabels.Count) continue;
                Color color; float size; FontStyle style;
                GetLyricsTargetStyle(index, selectedIndex, out color, out size, out style);
                SetLyricsLabelStyle(lyricLineLabels[index], color, size, style, true);
            }
            if (!lyricsScrollAnimating) lyricsAnimationTimer.Stop();
        }

        /// <summary>
        /// Enters seek mode: stops the playback-driven updates and any scroll animation, then snaps
        /// rows with unfinished transitions to their final style for the current line. Passing the
        /// same index twice restyles only that line's neighbors and any rows still in transition.
        /// </summary>
        private void BeginLyricsSeek()
        {
            seeking = true;
            lyricsPlaybackTimer.Stop();
            lyricsScrollAnimating = false;
            if (showingLyrics) ApplyLyricsStyleChangesImmediately(activeLyricIndex, activeLyricIndex);
        }

        /// <summary>
        /// Starts 280 ms transitions from each affected row's current color, size and style toward
        /// its target, replacing running transitions with new ones that begin where the old ones
        /// stood. With motion disabled, it falls back to snapping. The timer starts only when at
        /// least one row really needs to change.
        /// </summary>
        private void AnimateLyricsStyles(int previousIndex, int selectedIndex)
        {
            if (!UiMotion.Enabled) { ApplyLyricsStyleChangesImmediately(previousIndex, selectedIndex); return; }
            var affected = new HashSet<int>();
            // Indices are collected from running transitions before they are cleared, so a row
            // that was mid-fade joins the new set and continues from its current look.
            for (int i = 0; i < lyricStyleTransitions.Count; i++) affected.Add(lyricStyleTransitions[i].Index);
            AddLyricsStyleNeighbors(affected, previousIndex);
            AddLyricsStyleNeighbors(affected, selectedIndex);
            lyricStyleTransitions.Clear();
            foreach (int index in affected)
            {
                if (index < 0 || index >= lyricLineLabels.Count) continue;
                Label label = lyricLineLabels[index];
                Color targetColor; float targetSize; FontStyle targetStyle;
                GetLyricsTargetStyle(index, selectedIndex, out targetColor, out targetSize, out targetStyle);
                // Rows already at their target style are set directly instead of animated.
                if (label.ForeColor == targetColor && Math.Abs(label.Font.Size - targetSize) < 0.03f && label.Font.Style == targetStyle)
                {
                    SetLyricsLabelStyle(label, targetColor, targetSize, targetStyle, true);
                    continue;
                }
                lyricStyleTransitions.Add(new LyricStyleTransition
                {
                    Index = index,
                    StartColor = label.ForeColor,
                    TargetColor = targetColor,
                    StartSize = label.Font.Size,
                    TargetSize = targetSize,
                    StartStyle = label.Font.Style,
                    TargetStyle = targetStyle
                });
            }
            if (lyricStyleTransitions.Count > 0)
            {
                lyricStyleStartedAt = DateTime.UtcNow; lyricStyleDurationMs = 280; lyricsAnimationTimer.Start();
            }
        }

        /// <summary>
        /// Adds the row and both of its neighbors, because the rows before and after the selection
        /// have their own styles. A negative index adds nothing, and callers filter out neighbors
        /// that fall outside the labels.
        /// </summary>
        private static void AddLyricsStyleNeighbors(HashSet<int> affected, int index)
        {
            if (index < 0) return;
            affected.Add(index - 1); affected.Add(index); affected.Add(index + 1);
        }

        /// <summary>
        /// Maps a row's position relative to the selection to its style. The selected row is bold
        /// at 18 in AccentBright, the row before uses TextSecondary, the row after uses Muted, and
        /// all others use MutedStrong at 16. A negative selectedIndex puts every row in the last
        /// case, matching the MutedStrong color new rows are built with.
        /// </summary>
        private static void GetLyricsTargetStyle(int index, int selectedIndex, out Color color, out float size, out FontStyle style)
        {
            if (selectedIndex >= 0 && index == selectedIndex)
            {
                color = LocalfyThemeEngine.Current.AccentBright; size = 18f; style = FontStyle.Bold;
            }
            else if (selectedIndex >= 0 && index == selectedIndex - 1)
            {
                color = LocalfyThemeEngine.Current.TextSecondary; size = 16f; style = FontStyle.Regular;
            }
            else if (selectedIndex >= 0 && index == selectedIndex + 1)
            {
                color = LocalfyThemeEngine.Current.Muted; size = 16f; style = FontStyle.Regular;
            }
            else
            {
                color = LocalfyThemeEngine.Current.MutedStrong; size = 16f; style = FontStyle.Regular;
            }
        }

        /// <summary>
        /// Clamps target to the range from 0 to the content's overflow, then either jumps there or
        /// starts an eased scroll. It jumps when playback is paused or motion is disabled, and the
        /// timer then stops unless style transitions still need it. For content 1000 tall in a
        /// 400-pixel viewport the maximum is 600, so a target of 730 becomes 600 and -50 becomes 0.
        /// </summary>
        private void AnimateLyricsScroll(int target, bool quickSettle)
        {
            int maximum = Math.Max(0, lyricsContent.Height - lyricsViewport.ClientSize.Height);
            int destination = Math.Max(0, Math.Min(maximum, target));
            if (!isPlaying || !UiMotion.Enabled)
            {
                lyricsScrollAnimating = false;
                lyricsScrollBar.Value = destination;
                if (lyricStyleTransitions.Count == 0) lyricsAnimationTimer.Stop();
                return;
            }
            // No animation starts when the view is already at the destination.
            if (lyricsScrollBar.Value == destination) { lyricsScrollAnimating = false; return; }
            lyricsScrollStart = lyricsScrollBar.Value; lyricsScrollTarget = destination;
            lyricsScrollDurationMs = quickSettle ? 160 : 280;
            lyricsScrollStartedAt = DateTime.UtcNow; lyricsScrollAnimating = true;
            lyricsAnimationTimer.Start();
        }

        /// <summary>
        /// Advances the style and scroll animations on each tick from elapsed wall-clock time, so a
        /// late tick jumps ahead instead of slowing the animation. The timer stops itself when
        /// neither animation has work left.
        /// </summary>
        private void OnLyricsAnimationTimer(object sender, EventArgs e)
        {
            bool active = false;
            if (lyricStyleTransitions.Count > 0)
            {
                // Progress is the elapsed time divided by the duration, clamped to 1; Math.Max
                // keeps a zero duration from dividing by zero.
                float rawStyleProgress = Math.Min(1f, (float)DateTime.UtcNow.Subtract(lyricStyleStartedAt).TotalMilliseconds / Math.Max(1, lyricStyleDurationMs));
                // Smoothstep easing for color and size.
                float styleProgress = rawStyleProgress * rawStyleProgress * (3f - (2f * rawStyleProgress));
                // Iterating backwards lets finished or stale transitions be removed by index
                // without skipping the next entry.
                for (int i = lyricStyleTransitions.Count - 1; i >= 0; i--)
                {
                    LyricStyleTransition transition = lyricStyleTransitions[i];
                    // Transitions whose row no longer exists are dropped.
                    if (transition.Index < 0 || transition.Index >= lyricLineLabels.Count) { lyricStyleTransitions.RemoveAt(i); continue; }
                    Label label = lyricLineLabels[transition.Index];
                    Color interpolatedColor = InterpolateLyricsColor(transition.StartColor, transition.TargetColor, styleProgress);
                    float interpolatedSize = transition.StartSize + (transition.TargetSize - transition.StartSize) * styleProgress;
                    // Font style cannot be blended, so it switches at the halfway point; in a 280
                    // ms transition, the row turns bold or regular at 140 ms.
                    FontStyle interpolatedStyle = rawStyleProgress < 0.5f ? transition.StartStyle : transition.TargetStyle;
                    // The last argument becomes true only on the frame where the transition
                    // completes.
                    SetLyricsLabelStyle(label, interpolatedColor, interpolatedSize, interpolatedStyle, rawStyleProgress >= 1f);
                    if (rawStyleProgress >= 1f) lyricStyleTransitions.RemoveAt(i);
                    else active = true;
                }
            }
            if (lyricsScrollAnimating)
            {
                float progress = Math.Min(1f, (float)DateTime.UtcNow.Subtract(lyricsScrollStartedAt).TotalMilliseconds / Math.Max(1, lyricsScrollDurationMs));
                // This is an ease-out cubic curve. At half time the eased value is 1 - 0.5^3 =
                // 0.875, so most of the distance is covered early; scrolling from 100 to 700, that
                // frame sets 100 + 525 = 625.
                float eased = 1f - (float)Math.Pow(1f - progress, 3);
                lyricsScrollBar.Value = lyricsScrollStart + (int)Math.Round((lyricsScrollTarget - lyricsScrollStart) * eased);
                // The last frame assigns the target exactly, removing any rounding left from the
                // eased step.
                if (progress >= 1f) { lyricsScrollBar.Value = lyricsScrollTarget; lyricsScrollAnimating = false; }
                else active = true;
            }
            if (!active) lyricsAnimationTimer.Stop();
        }
    }
}
