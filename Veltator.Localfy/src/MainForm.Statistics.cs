/*
 * Builds the statistics view from the catalog's listening and favorite history: RefreshStatistics
 * fills the metric labels, the top and recent lists and the mode buttons, then invalidates the
 * trend graph, whose paint handler DrawStatisticsTrend asks GetStatisticsTrendBuckets for totals
 * per day, week or month. The mode strings statisticsTopMode, statisticsRecentMode and
 * statisticsTrendMode are shared state that the buttons' Text values are compared against.
 * Clearing history asks for confirmation, wipes the stats through ListeningStatsPolicy, restarts
 * the session recorder, saves and redraws. The rest supplies styled control factories, the sort
 * menu that persists catalog.SortOrder, owner-drawn playlist rows with an animated selection fade,
 * and a restricted XML loader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        private void RefreshStatistics()
        {
            // Does nothing until both the catalog and the panel exist, so it is harmless to call
            // during startup.
            if (catalog == null || statisticsPanel == null) return;

            // Null history lists are treated as empty, so every count below reads zero instead of
            // throwing.
            List<ListeningRecord> listeningHistory = catalog.ListeningHistory ?? new List<ListeningRecord>();
            List<FavoriteEventRecord> favoriteHistory = catalog.FavoriteHistory ?? new List<FavoriteEventRecord>();

            statisticsMetricValues[0].Text = catalog.TrackedPlayCount.ToString("N0", CultureInfo.CurrentCulture);
            statisticsMetricValues[1].Text = FormatListeningTime(catalog.TotalListenedSeconds);
            // Unique tracks counts distinct non-blank TrackIds, ignoring case, so "a1" and "A1"
            // count once.
            statisticsMetricValues[2].Text = listeningHistory.Select(item => item.TrackId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0", CultureInfo.CurrentCulture);

            // Each content panel suspends layout and hides every existing row panel before new
            // rows are added; layout resumes after both lists and the scroll values are set.
            statisticsTopContent.SuspendLayout();
            foreach (Panel staleRow in statisticsTopContent.Controls.OfType<Panel>()) staleRow.Visible = false;
            statisticsRecentContent.SuspendLayout();
            foreach (Panel staleRow in statisticsRecentContent.Controls.OfType<Panel>()) staleRow.Visible = false;

            var topItems = new List<ListeningTrackSummary>();
            // Any mode other than "Artists" or "Albums" groups by TrackId and drops records with a
            // blank TrackId. The album key joins album and artist with a newline, so the same
            // album name by two artists stays separate. In album and track modes, Title and Detail
            // come from the group's most recent record as stored, not from the placeholder key.
            if (statisticsTopMode == "Artists")
                topItems = listeningHistory.GroupBy(item => string.IsNullOrWhiteSpace(item.Artist) ? "Unknown artist" : item.Artist, StringComparer.OrdinalIgnoreCase).Select(group => new ListeningTrackSummary { Title = group.Key, Detail = group.Select(item => item.TrackId).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0") + " tracks", Count = group.Count() }).ToList();
            else if (statisticsTopMode == "Albums")
                topItems = listeningHistory.GroupBy(item => (string.IsNullOrWhiteSpace(item.Album) ? "Unknown album" : item.Album) + "\n" + (string.IsNullOrWhiteSpace(item.Artist) ? "Unknown artist" : item.Artist), StringComparer.OrdinalIgnoreCase).Select(group => { var first = group.OrderByDescending(item => item.StartedUtc).First(); return new ListeningTrackSummary { Title = first.Album, Detail = first.Artist, Count = group.Count() }; }).ToList();
            else
                topItems = listeningHistory.Where(item => !string.IsNullOrWhiteSpace(item.TrackId)).GroupBy(item => item.TrackId, StringComparer.OrdinalIgnoreCase).Select(group => { var first = group.OrderByDescending(item => item.StartedUtc).First(); return new ListeningTrackSummary { Title = first.Title, Detail = first.Artist, Count = group.Count() }; }).ToList();
            // Ranking is by play count, highest first, with ties ordered by title ignoring case.
            // For example, counts 5, 3, 3 with titles "b" and "A" at 3 give the order 5, "A", "b".
            // Only the first 100 are shown.
            topItems = topItems.OrderByDescending(item => item.Count).ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).Take(100).ToList();

            // The heading reuses the mode text in lower case, so "Artists" reads "Top artists".
            statisticsTopHeading.Text = "Top " + statisticsTopMode.ToLowerInvariant();
            int topRow = 0;
            foreach (ListeningTrackSummary item in topItems)
                AddStatisticsRow(statisticsTopContent, topRow++, item.Title, item.Detail, item.Count.ToString("N0", CultureInfo.CurrentCulture) + (item.Count == 1 ? " play" : " plays"));

            int recentRow = 0;
            // Any recent mode other than "Favorites" lists play sessions.
            if (statisticsRecentMode == "Favorites")
            {
                statisticsRecentHeading.Text = "Favorite activity";
                foreach (FavoriteEventRecord favored in favoriteHistory.OrderByDescending(value => value.ChangedUtc).Take(100))
                {
                    // Timestamps marked Utc are converted to local time. Local or Unspecified
                    // values are shown as stored. The same rule is used in the trend buckets.
                    DateTime favoritedLocal = favored.ChangedUtc.Kind == DateTimeKind.Utc ? favored.ChangedUtc.ToLocalTime() : favored.ChangedUtc;
                    AddStatisticsRow(statisticsRecentContent, recentRow++, favored.Title, favored.Artist + (favored.IsFavorite ? "  ·  added to favorites" : "  ·  removed from favorites"), favoritedLocal.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture));
                }
                statisticsRecentEmpty.Text = "Favorite changes will appear here";
            }
            else
            {
                statisticsRecentHeading.Text = "Recently played";
                foreach (ListeningRecord recent in listeningHistory.OrderByDescending(value => value.StartedUtc).Take(100))
                {
                    DateTime startedLocal = recent.StartedUtc.Kind == DateTimeKind.Utc ? recent.StartedUtc.ToLocalTime() : recent.StartedUtc;
                    AddStatisticsRow(statisticsRecentContent, recentRow++, recent.Title, recent.Artist + (recent.Completed ? "  ·  completed" : ""), startedLocal.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture));
                }
                statisticsRecentEmpty.Text = "No tracked listening sessions yet";
            }

            // Both scroll bars go back to the top because the lists were just rebuilt.
            statisticsTopEmpty.Text = "No tracked listening sessions yet";
            statisticsTopScrollBar.Value = 0;
            statisticsRecentScrollBar.Value = 0;
            statisticsTopContent.ResumeLayout(false);
            statisticsRecentContent.ResumeLayout(false);

            SetStatisticsButtonState(statisticsTrendButtons[0], statisticsTrendMode == "Day");
            // A button is highlighted when its Text equals the current mode string exactly, so
            // button captions and mode values must match character for character.
            for (int trendIndex = 0; trendIndex < statisticsTrendButtons.Length; trendIndex++) SetStatisticsButtonState(statisticsTrendButtons[trendIndex], statisticsTrendMode == statisticsTrendButtons[trendIndex].Text);
            for (int topIndex = 0; topIndex < statisticsTopModeButtons.Length; topIndex++) SetStatisticsButtonState(statisticsTopModeButtons[topIndex], statisticsTopMode == statisticsTopModeButtons[topIndex].Text);
            for (int recentIndex = 0; recentIndex < statisticsRecentModeButtons.Length; recentIndex++) SetStatisticsButtonState(statisticsRecentModeButtons[recentIndex], statisticsRecentMode == statisticsRecentModeButtons[recentIndex].Text);
            // The Favorites chart always covers six months because GetStatisticsTrendBuckets uses
            // month buckets for it.
            statisticsTrendHeading.Text = statisticsTrendMode == "Favorites" ? "Favorite additions · past 6 months" : "Listening time · past " + (statisticsTrendMode == "Day" ? "7 days" : statisticsTrendMode == "Week" ? "8 weeks" : "6 months");
            // Clear stays enabled while any trace of activity remains: history rows, the tracked
            // totals, or any track with a play count or a last-played time.
            statisticsClearButton.Enabled = listeningHistory.Count > 0 || favoriteHistory.Count > 0 || catalog.TrackedPlayCount > 0 || catalog.TotalListenedSeconds > 0 || catalog.Tracks.Any(item => item.PlayCount > 0 || item.LastPlayed > DateTime.MinValue);
            // Layout runs before the graph is invalidated, so the chart repaints at its final
            // size.
            LayoutStatisticsPanel();
            statisticsTrendGraph.Invalidate();
        }

        /// <summary>
        /// Returns consecutive, non-overlapping buckets that end with the current period: 7 days, 8
        /// Monday-based weeks, or 6 calendar months (also used for Favorites). The values are
        /// listened seconds, or for Favorites the number of favorite additions.
        /// </summary>
        private List<ListeningTrendBucket> GetStatisticsTrendBuckets()
        {
            DateTime today = DateTime.Today;
            int count = statisticsTrendMode == "Day" ? 7 : statisticsTrendMode == "Week" ? 8 : 6;
            DateTime start;
            // Week start goes back ((int)DayOfWeek + 6) % 7 days to Monday. On a Wednesday (3)
            // that is 9 % 7 = 2 days, and on a Sunday (0) it is 6 days. It then goes back 49 more
            // days, so there are eight whole weeks. For months, 15 March gives 1 March minus 5
            // months, which is 1 October of the previous year.
            if (statisticsTrendMode == "Day") start = today.AddDays(-(count - 1));
            else if (statisticsTrendMode == "Week") { start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); start = start.AddDays(-7 * (count - 1)); }
            else start = new DateTime(today.Year, today.Month, 1).AddMonths(-(count - 1));

            var buckets = new List<ListeningTrendBucket>();
            for (int index = 0; index < count; index++)
            {
                DateTime bucketStart = statisticsTrendMode == "Day" ? start.AddDays(index) : statisticsTrendMode == "Week" ? start.AddDays(index * 7) : start.AddMonths(index);
                // Day buckets are labelled with the short weekday name. Week and month buckets
                // show their first date, for example "Oct 1".
                string label = statisticsTrendMode == "Day" ? bucketStart.ToString("ddd", CultureInfo.CurrentCulture) : bucketStart.ToString("MMM d", CultureInfo.CurrentCulture);
                buckets.Add(new ListeningTrendBucket { Label = label, Value = 0 });
            }

            // Only events where IsFavorite is true are counted, one per event. Removals and events
            // outside the six months are ignored.
            if (statisticsTrendMode == "Favorites")
            {
                foreach (FavoriteEventRecord item in (catalog.FavoriteHistory ?? new List<FavoriteEventRecord>()).Where(value => value.IsFavorite))
                {
                    DateTime local = item.ChangedUtc.Kind == DateTimeKind.Utc ? item.ChangedUtc.ToLocalTime() : item.ChangedUtc;
                    for (int index = 0; index < buckets.Count; index++)
                    {
                        DateTime bucketStart = start.AddMonths(index);
                        DateTime bucketEnd = bucketStart.AddMonths(1);
                        // Bucket ends are exclusive, so an event at exactly midnight on the 1st
                        // falls into the new month. Because the buckets do not overlap, the search
                        // stops at the first match.
                        if (local >= bucketStart && local < bucketEnd) { buckets[index].Value += 1; break; }
                    }
                }
                return buckets;
            }

            // Each session adds its ListenedSeconds to the bucket that contains its local start
            // time. A session that runs past midnight still counts wholly toward the day it began.
            foreach (ListeningRecord item in catalog.ListeningHistory ?? new List<ListeningRecord>())
            {
                DateTime local = item.StartedUtc.Kind == DateTimeKind.Utc ? item.StartedUtc.ToLocalTime() : item.StartedUtc;
                for (int index = 0; index < buckets.Count; index++)
                {
                    DateTime bucketStart = statisticsTrendMode == "Day" ? start.AddDays(index) : statisticsTrendMode == "Week" ? start.AddDays(index * 7) : start.AddMonths(index);
                    DateTime bucketEnd = statisticsTrendMode == "Day" ? bucketStart.AddDays(1) : statisticsTrendMode == "Week" ? bucketStart.AddDays(7) : bucketStart.AddMonths(1);
                    if (local >= bucketStart && local < bucketEnd) { buckets[index].Value += item.ListenedSeconds; break; }
                }
            }
            return buckets;
        }

        private void DrawStatisticsTrend(PaintEventArgs e)
        {
            Rectangle bounds = statisticsTrendGraph.ClientRectangle;
            // The background is cleared first, so a graph that is too small or empty still paints
            // the surface color.
            e.Graphics.Clear(Surface);
            if (bounds.Width <= S(20) || bounds.Height <= S(18)) return;
            List<ListeningTrendBucket> buckets = GetStatisticsTrendBuckets();
            if (buckets.Count == 0) return;

            // The scale floor of 1 keeps the bar height division finite when every bucket is zero.
            double max = Math.Max(1, buckets.Max(item => item.Value));
            int left = S(6), right = S(4), top = S(5), labelHeight = S(19);
            int width = Math.Max(1, bounds.Width - left - right), height = Math.Max(1, bounds.Height - top - labelHeight);
            float slot = (float)width / buckets.Count;
            // Bar width is 42% of the slot, kept between S(5) and S(28). With a 100-pixel slot
            // that gives 42, which is clamped to S(28).
            int barWidth = Math.Max(S(5), (int)Math.Min(S(28), slot * 0.42f));
            using (Pen axisPen = new Pen(Line)) e.Graphics.DrawLine(axisPen, left, top + height, bounds.Width - right, top + height);

            using (SolidBrush barBrush = new SolidBrush(AccentBright))
            using (Font smallFont = new Font("Segoe UI", 7f, FontStyle.Regular))
            using (Font valueFont = new Font("Segoe UI", 7f, FontStyle.Regular))
            using (SolidBrush textBrush = new SolidBrush(Muted))
            {
                for (int index = 0; index < buckets.Count; index++)
                {
                    ListeningTrendBucket bucket = buckets[index];
                    // Bars scale linearly to the tallest bucket: height 100, value 30 and max 120
                    // give 25. Any non-zero value gets at least S(2), so a tiny total still shows.
                    int barHeight = bucket.Value <= 0 ? 0 : Math.Max(S(2), (int)Math.Round(height * bucket.Value / max));
                    // The bar's left edge is offset by half the unused slot width so the bar sits
                    // in the middle of its slot.
                    int barLeft = left + (int)Math.Round(index * slot + (slot - barWidth) / 2f);
                    if (barHeight > 0)
                    {
                        e.Graphics.FillRectangle(barBrush, barLeft, top + height - barHeight, barWidth, barHeight);
                        // Listening values are shown as whole minutes with a minimum of 1. For
                        // example, 30 seconds rounds to 0 and is shown as "1m", and 150 seconds
                        // rounds to "2m" (Math.Round rounds halves to even). Favorite counts are
                        // shown as plain integers.
                        string valueText = statisticsTrendMode == "Favorites" ? bucket.Value.ToString("0", CultureInfo.CurrentCulture) : Math.Max(1, (int)Math.Round(bucket.Value / 60)).ToString("0", CultureInfo.CurrentCulture) + "m";
                        // The value label sits S(15) above the bar top, but never above the
                        // control's top edge.
                        TextRenderer.DrawText(e.Graphics, valueText, valueFont, new Rectangle(left + (int)(index * slot), Math.Max(0, top + height - barHeight - S(15)), Math.Max(1, (int)slot), S(14)), Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                    }
                    TextRenderer.DrawText(e.Graphics, bucket.Label, smallFont, new Rectangle(left + (int)(index * slot), top + height + S(2), Math.Max(1, (int)Math.Ceiling(slot)), labelHeight - S(2)), Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                }
            }
            statisticsTrendGraph.AccessibleName = statisticsTrendMode + " local activity chart";
            // Screen readers get every bucket's raw value in invariant format with up to two
            // decimals, seconds for listening, unlike the minutes drawn on screen.
            statisticsTrendGraph.AccessibleDescription = string.Join(", ", buckets.Select(item => item.Label + ": " + item.Value.ToString("0.##", CultureInfo.InvariantCulture)).ToArray());
        }

        private static string FormatListeningTime(double seconds)
        {
            // A corrupt session row can otherwise arrive as NaN or an enormous finite
            // value. Bound the minute count before integer casting.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0) return "0 min";
            // Whole minutes are capped at long.MaxValue / 60 before the cast, so huge inputs
            // cannot overflow. For example, 3725 seconds gives floor(62.08) = 62 minutes.
            long totalMinutes = (long)Math.Min(long.MaxValue / 60d, Math.Floor(seconds / 60d));
            if (totalMinutes < 60) return totalMinutes.ToString("N0", CultureInfo.CurrentCulture) + " min";
            long hours = totalMinutes / 60;
            long minutes = totalMinutes % 60;
            // Minutes are padded to two digits, so 62 minutes reads "1 hr 02 min".
            return hours.ToString("N0", CultureInfo.CurrentCulture) + " hr " + minutes.ToString("00", CultureInfo.CurrentCulture) + " min";
        }

        private void ClearListeningHistory()
        {
            // The Enabled check means the command does nothing when RefreshStatistics found
            // nothing to clear, even if it is invoked some other way.
            if (catalog == null || !statisticsClearButton.Enabled) return;
            DialogResult result = MessageBox.Show(this,
                "Clear this profile’s listening and favorite activity, statistics, and play counts? Your music, playlists, and current favorites will remain. Localfy keeps a backup of the previous catalog.",
                "Clear listening history", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            // Order matters here: the stats are cleared, then the recorder is rebuilt, then the
            // catalog is saved, so the saved catalog holds the reset state. The home view is
            // marked stale and the statistics panel is rebuilt from the emptied catalog.
            ListeningStatsPolicy.Clear(catalog);
            ResetListeningSessionAfterClear();
            SaveCatalog();
            homeNeedsRefresh = true;
            RefreshStatistics();
            status.Text = "Listening history cleared";
        }

        private void ResetListeningSessionAfterClear()
        {
            Track current = CurrentTrack();
            // Builds a new recorder for the track now playing, or none if nothing is current, and
            // gives it the present playback position as its baseline.
            listeningSession = current == null ? null : new ListeningSessionRecorder(catalog, current);
            if (listeningSession != null)
                listeningSession.ResetPositionBaseline(ReadPlaybackPosition());
        }
        private static void WireCardHover(HoverCardPanel card, Control current)
        {
            // The hover handlers are attached to the card and, through recursion, to every
            // descendant control, so moving over child labels keeps the card lit.
            current.MouseEnter += delegate { card.SetHovered(true); };
            current.MouseLeave += delegate
            {
                // Moving from the card onto one of its children raises MouseLeave on the card. The
                // cursor position is checked so the highlight only turns off when the pointer has
                // really left the card's area.
                if (!card.ClientRectangle.Contains(card.PointToClient(Cursor.Position))) card.SetHovered(false);
            };
            foreach (Control child in current.Controls) WireCardHover(card, child);
        }

        private static Label MakeSectionLabel(string text)
        {
            return new Label { Text = text, Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), ForeColor = UiText, AutoSize = true };
        }

        private static HomeShelf MakeShelf(Point location, Size size)
        {
            return new HomeShelf { Location = location, Size = size, BackColor = Black, Padding = Padding.Empty, Margin = Padding.Empty };
        }

        private NavigationButton MakeNavButton(string text, string glyph)
        {
            return new NavigationButton
            {
                Text = text,
                AccessibleName = text,
                AccessibleRole = AccessibleRole.PushButton,
                IconGlyph = glyph,
                BackColor = Panel,
                ForeColor = Muted,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = true
            };
        }

        private Button MakeIconButton(string glyph, string accessibleName, bool primary, bool keepSquare = false)
        {
            MotionButton button = new MotionButton(glyph, primary, true, keepSquare) { AccessibleName = accessibleName };
            // Primary buttons take the accent colors of the theme active at creation time. Others
            // use the Panel background and Muted text.
            button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : Panel, primary ? LocalfyThemeEngine.Current.AccentText : Muted);
            return button;
        }

        private Button MakeButton(string text, bool primary)
        {
            MotionButton button = new MotionButton(text, primary, false, false) { AccessibleName = text, AccessibleRole = AccessibleRole.PushButton };
            button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : Surface, primary ? LocalfyThemeEngine.Current.AccentText : UiText);
            return button;
        }

        private string SortButtonText()
        {
            // A blank SortOrder is shown as "Recently added".
            string order = string.IsNullOrWhiteSpace(catalog.SortOrder) ? "Recently added" : catalog.SortOrder;
            return order + "  ▼";
        }

        private void ShowSortMenu(object sender, EventArgs e)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.BackColor = Panel;
            menu.ForeColor = UiText;
            menu.ShowImageMargin = false;
            menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
            menu.Font = new Font("Segoe UI", 9F);
            string[] options = new string[] { "Recently added", "Recently played", "Title A–Z", "Artist A–Z", "Album A–Z", "Most played" };
            foreach (string option in options)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(option);
                // The check mark uses an exact ordinal match between SortOrder and the option
                // text.
                item.Checked = String.Equals(catalog.SortOrder, option, StringComparison.Ordinal);
                item.ForeColor = UiText;
                item.BackColor = Panel;
                item.Click += delegate
                {
                    // Each click persists the choice immediately, then updates the button caption
                    // and re-sorts the track list.
                    catalog.SortOrder = option;
                    SaveCatalog();
                    sortButton.Text = SortButtonText();
                    RefreshTracks();
                };
                menu.Items.Add(item);
            }
            // Overflow menus may be closed by outside clicks, pressing Escape, or choosing
            // an item. Always release the transient items and native dropdown handles.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(delegate { if (!menu.IsDisposed) menu.Dispose(); })); };
            // The menu opens directly below the sort button's left edge.
            menu.Show(sortButton, new Point(0, sortButton.Height));
        }

        private void DrawPlaylistItem(object sender, DrawItemEventArgs e)
        {
            // Out-of-range indexes, including the -1 sent for an empty list, and items that are
            // not Playlist are skipped without drawing.
            if (e.Index < 0 || e.Index >= playlistList.Items.Count) return;
            Playlist playlist = playlistList.Items[e.Index] as Playlist;
            if (playlist == null) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color rowBackground = selected ? LocalfyThemeEngine.Current.SelectionSurface : Panel;
            if (playlistSelectionTimer.Enabled)
            {
                // Elapsed time over a 135 ms span gives the progress passed to UiMotion.EaseOut.
                // The newly selected row fades from Panel to the selection color, and the row just
                // left fades back the other way.
                float blend = UiMotion.EaseOut((float)(DateTime.UtcNow - playlistSelectionStarted).TotalMilliseconds / 135f);
                if (selected && e.Index == playlistSelectionToIndex) rowBackground = UiMotion.Blend(Panel, LocalfyThemeEngine.Current.SelectionSurface, blend);
                else if (!selected && e.Index == playlistSelectionFromIndex) rowBackground = UiMotion.Blend(LocalfyThemeEngine.Current.SelectionSurface, Panel, blend);
            }
            using (SolidBrush background = new SolidBrush(rowBackground))
                e.Graphics.FillRectangle(background, e.Bounds);

            // Artwork comes from the playlist's first track, which is null for an empty playlist.
            // The image is disposed right after it is drawn.
            Track first = PlaylistTracks(playlist).FirstOrDefault();
            // The icon is at most S(28), at least 1 pixel, and is centred vertically in the row.
            int iconSize = Math.Max(1, Math.Min(S(28), e.Bounds.Height - S(6)));
            int x = e.Bounds.X + S(2), y = e.Bounds.Y + (e.Bounds.Height - iconSize) / 2;
            using (Image icon = CreateArtwork(first, iconSize)) e.Graphics.DrawImage(icon, x, y, iconSize, iconSize);

            // The selected row already uses the accent surface, so foreground artwork
            // and text must not carry a separate non-transparent fill behind them.
            Color textColor = selected ? UiText : LocalfyThemeEngine.Current.TextSecondary;
            int textX = x + iconSize + S(10);
            string folder = PlaylistFolderName(playlist);
            // The prefixes build a label such as "★ Work · Smart · Focus" for a pinned smart
            // playlist named Focus in folder Work.
            string text = (playlist.IsPinned ? "★ " : "") + (String.IsNullOrWhiteSpace(folder) ? "" : folder + " · ") + (playlist.IsSmart ? "Smart · " : "") + playlist.Name;
            // Keep list-sized text out of the global Form.Font resource so the UI
            // language's shell font remains intact and GDI font handles are not held.
            using (Font rowFont = new Font("Segoe UI", 8.5F, FontStyle.Regular))
                TextRenderer.DrawText(e.Graphics, text, rowFont, new Rectangle(textX, e.Bounds.Y, Math.Max(0, e.Bounds.Right - textX - S(4)), e.Bounds.Height), textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The focus rectangle is drawn last, so it sits on top of the row content.
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus) e.DrawFocusRectangle();
        }

        private void BeginPlaylistSelectionTransition()
        {
            int currentIndex = playlistList.SelectedIndex;
            // Reselecting the same index starts no transition.
            if (currentIndex == lastPlaylistSelectionIndex) return;
            playlistSelectionFromIndex = lastPlaylistSelectionIndex; playlistSelectionToIndex = currentIndex; lastPlaylistSelectionIndex = currentIndex;
            // Maximized/restored native size notifications can transiently hide the form.
            // Snap immediately rather than spending input-blocking frames behind an app
            // that the user cannot see in that short-lived state.
            if (!UiMotion.Enabled || !IsHandleCreated || !Visible) { playlistSelectionFromIndex = playlistSelectionToIndex = -1; playlistSelectionTimer.Stop(); playlistList.Invalidate(); return; }
            // The start time is recorded before the timer starts, because DrawPlaylistItem
            // measures the fade progress from it.
            playlistSelectionStarted = DateTime.UtcNow; playlistSelectionTimer.Start(); playlistList.Invalidate();
        }

        // A replaced catalog file must not be able to request DTDs or external entities,
        // so the reader prohibits DTD processing, has no resolver and caps the document size.
        private static T DeserializeXml<T>(Stream source)
        {
            // Documents with a DOCTYPE, or longer than the character cap, make the reader throw.
            // XmlSerializer.Deserialize then reports this as an InvalidOperationException, which
            // callers receive instead of a partial object.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 134217728L;
            using (XmlReader reader = XmlReader.Create(source, settings))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
