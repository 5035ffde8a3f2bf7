/*
 * Builds a modal consent dialog for optional product metrics and lays out the listening-statistics
 * page. The dialog reads ProductMetrics state when it is built. Each checkbox change or erase
 * click then calls into ProductMetrics, reads back the resulting flags, rewrites the status label
 * and refreshes the settings card through UpdateProductMetricsCardDescription. A captured
 * changingConsent flag stops the checkbox handler from firing again when the code itself resets
 * the box. The statistics layout stacks metric cards, a trend card and two list cards from top to
 * bottom, each placed from the one above. LayoutStatisticsList sizes the scrolling content panels
 * that AddStatisticsRow fills with reused row panels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Blocks until the dialog closes. Every handler below closes over the local controls and
        /// the changingConsent flag, so all state lives only for one showing of the dialog.
        /// </summary>
        private void ShowProductMetrics()
        {
            // The using block disposes the dialog and its child controls once ShowDialog returns.
            using (Form dialog = new Form())
            {
                dialog.Text = "Localfy product metrics";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(700, 316);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Black;
                dialog.ForeColor = UiText;
                dialog.Font = new Font("Segoe UI", 9F);

                Label info = new Label();
                // The label has a fixed 660 by 136 box and the text wraps inside it. The controls
                // below are placed at absolute Top values starting at 160.
                info.Text = "Optional product metrics estimate opted-in installations, 30-day activity, returning use, and crash or unexpected-exit sessions. If enabled, Localfy sends a random installation ID, a separate random session ID for launch/crash events, UTC event date (day only), app version, and event type. It does not send account names, music, filenames, file paths, or exception text. An unexpected exit can also mean a forced close or power loss, so the crash rate is an estimate rather than a diagnosis. Cloudflare processes standard request data, including your IP address. Sessions expire after 90 days; inactive IDs after 180 days. Turning sharing off clears queued events but keeps the random ID in this Windows account. Use Erase shared data to remove it and request deletion of linked server records. Local crash reports are separate and are not uploaded automatically.";
                info.Left = 18;
                info.Top = 16;
                info.Width = 660;
                info.Height = 136;
                info.ForeColor = Muted;

                CheckBox enabled = new CheckBox();
                enabled.Text = "Share optional product metrics";
                // This is set before the CheckedChanged handler is attached, so the initial value
                // does not call SetEnabled.
                enabled.Checked = ProductMetrics.Enabled;
                enabled.Left = 18;
                enabled.Top = 160;
                enabled.Width = 350;
                enabled.Height = 28;
                enabled.ForeColor = UiText;

                Label state = new Label();
                // Picks the first status from two flags: on; off with queued events cleared; or
                // off with the queued file not confirmed removed.
                state.Text = ProductMetrics.Enabled
                    ? "Sharing is on. Events include only a UTC calendar day, not an exact time. Turning sharing off clears queued events but keeps the local ID; use Erase shared data to remove it. A request already received may still be processed."
                    : ProductMetrics.PendingEventsClearConfirmed
                        ? "Sharing is off. No new metrics are sent unless you enable it. The local ID stays in this Windows account until Erase shared data; a request already received may still be processed."
                        : "Sharing is off, but Localfy could not confirm removal of a previously queued metrics file. It will not be sent while sharing is off. Retry after the file is available; sharing cannot be re-enabled until old queued events are removed.";
                state.Left = 18;
                state.Top = 193;
                state.Width = 660;
                state.Height = 58;
                state.ForeColor = Muted;

                Button erase = MakeButton("Erase shared data", false);
                Button close = MakeButton("Close", true);
                erase.SetBounds(18, 260, 148, 36);
                // Erase is on the left edge and Close ends at x 678, which matches the right edge
                // of the 660-wide labels that start at x 18.
                close.SetBounds(566, 260, 112, 36);

                // Set to true around every programmatic change of enabled.Checked, so the handler
                // returns at once instead of calling SetEnabled for a value it just applied.
                bool changingConsent = false;
                enabled.CheckedChanged += delegate(object sender, EventArgs args)
                {
                    if (changingConsent) return;
                    bool requested = enabled.Checked;
                    // SetEnabled returns the state actually in effect, so a mismatch with the
                    // requested value means the change did not take hold.
                    bool actual = ProductMetrics.SetEnabled(requested);
                    if (actual != requested)
                    {
                        // Read right after SetEnabled, before the checkbox is reverted, so the
                        // message reflects the outcome of this call.
                        bool queuedClearStillConfirmed = ProductMetrics.PendingEventsClearConfirmed;
                        changingConsent = true;
                        // Reverts the box to the real state without calling SetEnabled again.
                        enabled.Checked = actual;
                        changingConsent = false;
                        // If sharing is still on, the opt-out failed. Otherwise the first failing
                        // reason wins, in this order: queued file not cleared, deletion queue
                        // unreadable, pending erasure for this ID, and finally a failed save. For
                        // example, a pending erasure is reported only when the queued clear was
                        // confirmed and the deletion queue was readable.
                        state.Text = actual
                            ? "Sharing is still on because Windows could not save the opt-out. Please retry; Localfy has not confirmed that sharing is off."
                            : !queuedClearStillConfirmed
                                ? "Sharing remains off because a previously queued metrics file could not be removed. It will not be sent while sharing is off. Retry after the file is available; sharing cannot be re-enabled until it is removed."
                                : !ProductMetrics.PendingDeletionQueueReadable
                                    ? "Sharing remains off because a previous deletion request could not be read. Retry after the file is available, or use Erase shared data."
                                    : ProductMetrics.PendingErasureForCurrentInstallId
                                        ? "Sharing remains off because this installation ID has a pending deletion request. Use Erase shared data to finish local cleanup before enabling sharing."
                                        : "Sharing remains off because Windows could not save the opt-in. No metrics will be sent unless you enable sharing successfully.";
                        // Runs on failure too, so the settings card follows whatever
                        // ProductMetrics.Enabled reports now and not what the user clicked.
                        UpdateProductMetricsCardDescription();
                        return;
                    }
                    // Reached only when SetEnabled returned the requested value. The off message
                    // still depends on whether queued events were confirmed cleared.
                    state.Text = actual
                        ? "Sharing is on. Future activity may take a short time to appear in aggregate reports."
                        : ProductMetrics.PendingEventsClearConfirmed
                            ? "Sharing is off. Queued events are cleared; the local ID stays in this Windows account until Erase shared data. A request already received may still be processed; previously received records expire under the published retention period."
                            : "Sharing is off, but Localfy could not confirm removal of a previously queued metrics file. It will not be sent while sharing is off. Retry after the file is available; sharing cannot be re-enabled until it is removed.";
                    UpdateProductMetricsCardDescription();
                };
                erase.Click += delegate(object sender, EventArgs args)
                {
                    // The confirmation is owned by the dialog. Any answer other than Yes leaves
                    // everything unchanged.
                    if (MessageBox.Show(dialog, "Turn off sharing, remove the local metrics ID from this Windows account, and request deletion of linked server records? If offline or not confirmed, Localfy stores an encrypted deletion request and retries it on a later start. Aggregate website visits and installer download counts cannot be linked to this installation.", "Erase shared metrics", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    // The return value is used as whether a server deletion request was queued.
                    // All the flags below are read after the erase, so they describe its outcome.
                    bool requestQueued = ProductMetrics.EraseSharedData();
                    bool actuallyDisabled = !ProductMetrics.Enabled;
                    bool queuedClearSucceeded = ProductMetrics.PendingEventsClearConfirmed;
                    bool localIdentityCleared = ProductMetrics.LocalEraseIdentifierClearConfirmed;
                    bool queueReadable = ProductMetrics.PendingDeletionQueueReadable;
                    // The box is unchecked only when sharing is confirmed off, and the guard flag
                    // keeps SetEnabled from running a second time.
                    if (actuallyDisabled)
                    {
                        changingConsent = true;
                        enabled.Checked = false;
                        changingConsent = false;
                    }
                    // Checked in order: still enabled, unreadable deletion queue, queued file not
                    // cleared (split by whether a request was queued), then combinations of
                    // request queued and local ID cleared. Example: disabled, readable, cleared,
                    // queued and ID removed gives the "local ID was removed" message.
                    state.Text = !actuallyDisabled
                        ? "Localfy could not confirm that metrics sharing is off. The current setting remains on."
                        : !queueReadable
                            ? "Sharing is off. A previous deletion request could not be read, so Localfy kept the local metrics ID for a safe retry. No new sharing can start until the request is readable."
                            : !queuedClearSucceeded
                                ? requestQueued
                                    ? "Sharing is off. The deletion request is stored locally; if it is not confirmed, Localfy retries it on a later start. A previously queued metrics file could not be removed and will not be sent. Retry after the file is available."
                                    : "Sharing is off. A previously queued metrics file could not be removed and will not be sent. No server deletion was queued; existing linked records expire under the retention period."
                                : requestQueued && !localIdentityCleared
                                    ? "Sharing is off. The server deletion request is stored locally, but Windows did not confirm removal of the local metrics ID. The ID remains on this PC; retry Erase shared data after the file becomes available."
                                    : requestQueued
                                        ? "Sharing is off. The local metrics ID was removed and the deletion request is stored locally; if it is not confirmed, Localfy retries it on a later start."
                                        : !localIdentityCleared
                                            ? "Sharing is off, but Localfy could not confirm removal of the local metrics ID and could not queue server deletion. The ID remains on this PC; retry Erase shared data after the file becomes available."
                                            : "Sharing is off. No usable local metrics ID was available to queue server deletion; any linked server records expire under the retention period.";
                    UpdateProductMetricsCardDescription();
                };
                // Closing ends ShowDialog, after which the using block disposes the dialog.
                close.Click += delegate(object sender, EventArgs args) { dialog.Close(); };

                dialog.Controls.Add(info);
                dialog.Controls.Add(enabled);
                dialog.Controls.Add(state);
                dialog.Controls.Add(erase);
                dialog.Controls.Add(close);
                // Modal and owned by the main form, which CenterParent uses to position the
                // dialog.
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Expects the description label to be the second child of the settings card. It does
        /// nothing when the card has not been created or has fewer than two children.
        /// </summary>
        private void UpdateProductMetricsCardDescription()
        {
            if (productMetricsSettingsCard == null) return;
            Control description = productMetricsSettingsCard.Controls.Count > 1 ? productMetricsSettingsCard.Controls[1] : null;
            if (description != null) description.Text = ProductMetrics.Enabled ? "Optional install and usage metrics are on for this Windows account." : "Optional install and usage metrics are off.";
        }

        /// <summary>
        /// Builds a list card whose content panel starts S(44) below the card top, under the
        /// heading. The content panel holds a hidden empty-state label that LayoutStatisticsList
        /// later shows or hides.
        /// </summary>
        private StatisticsListCard CreateStatisticsListCard(string title)
        {
            StatisticsListCard card = new StatisticsListCard();
            card.Panel = new RoundedSurfacePanel { BackColor = Surface };
            // A title of "Most played" is shown as "Top played". Any other title is shown
            // unchanged.
            card.Heading = new Label { Text = title == "Most played" ? "Top played" : title, Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold), ForeColor = UiText, BackColor = Color.Transparent, AutoSize = false, Location = new Point(S(14), S(10)), Size = new Size(S(260), S(26)) };
            card.Content = new Panel { BackColor = Surface, Location = new Point(S(12), S(44)) };
            card.Empty = new Label { Text = "No tracked listening sessions yet", Font = new Font("Segoe UI", 9F), ForeColor = Muted, BackColor = Color.Transparent, AutoEllipsis = true, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(S(8), S(8)), Visible = false };
            card.Content.Controls.Add(card.Empty);
            card.ScrollBar = new DarkScrollBar(Orientation.Vertical);
            // Copied into locals so the scroll handler keeps working with these exact controls
            // even if the card's fields are reassigned.
            var content = card.Content;
            var scrollBar = card.ScrollBar;
            // Scrolling moves the content panel up by Value. For example, a Value of 30 puts its
            // top 30 pixels above S(44), and the card clips the part above.
            scrollBar.ValueChanged += delegate { if (content != null) content.Top = S(44) - scrollBar.Value; };
            card.Panel.Controls.Add(card.Heading);
            card.Panel.Controls.Add(card.Content);
            card.Panel.Controls.Add(card.ScrollBar);
            // Keeps the scrollbar drawn above the content panel, which slides beneath it while
            // scrolling.
            card.ScrollBar.BringToFront();
            return card;
        }

        /// <summary>
        /// Recomputes every position from the panel's client size. It returns early while the width
        /// is zero, such as before the panel has been sized.
        /// </summary>
        private void LayoutStatisticsPanel()
        {
            if (statisticsPanel == null || statisticsPanel.ClientSize.Width <= 0) return;
            int width = statisticsPanel.ClientSize.Width;
            // Assumes the page heading is the first child of the panel.
            Label heading = statisticsPanel.Controls[0] as Label;
            if (heading != null) heading.Location = new Point(0, S(4));
            statisticsSubtitle.Location = new Point(S(1), S(40));
            statisticsSubtitle.Size = new Size(Math.Max(S(100), width - S(132)), S(20));
            // Right-aligns the clear button, clamped at x 0 when the panel is narrower than the
            // button.
            statisticsClearButton.Location = new Point(Math.Max(0, width - statisticsClearButton.Width), S(2));

            // Panels shorter than S(400) move the metric cards up and shrink the trend graph.
            bool tight = statisticsPanel.ClientSize.Height < S(400);
            // Measures the tallest single-line value text. statisticsMetricValues must not be
            // empty, because Max throws on an empty sequence.
            int metricValueHeight = statisticsMetricValues.Max(label => System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font, Size.Empty, System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding).Height);
            // The card height is S(40) plus the text height, with a floor of S(72). For example, a
            // 40-pixel value at scale 1 gives 80.
            int metricGap = S(12), metricTop = S(tight ? 64 : 70), metricHeight = Math.Max(S(72), S(40) + metricValueHeight);
            // Three columns with two gaps. For example, a width of 900 with a gap of 12 gives (900
            // - 24) / 3 = 292.
            int metricWidth = Math.Max(S(90), (width - metricGap * 2) / 3);
            for (int index = 0; index < statisticsMetrics.Length; index++)
            {
                Panel card = statisticsMetrics[index];
                // With the numbers above, the cards start at x 0, 304 and 608.
                card.Location = new Point(index * (metricWidth + metricGap), metricTop);
                card.Size = new Size(metricWidth, metricHeight);
                // The title is taken as the card's first child. The value label comes from the
                // parallel array statisticsMetricValues, which uses the same index.
                Label titleLabel = card.Controls[0] as Label, valueLabel = statisticsMetricValues[index];
                if (titleLabel != null) { titleLabel.Location = new Point(S(14), S(10)); titleLabel.Size = new Size(metricWidth - S(28), S(18)); }
                // The value label starts at S(32) and ends S(6) above the card's bottom. Its
                // height never falls below 1.
                valueLabel.Location = new Point(S(14), S(32)); valueLabel.Size = new Size(metricWidth - S(28), Math.Max(1, metricHeight - S(38)));
            }

            // The trend card sits S(10) below the metric row, and tight mode drops its height from
            // S(104) to S(82).
            int graphTop = metricTop + metricHeight + S(10), graphHeight = S(tight ? 82 : 104);
            statisticsTrendCard.Location = new Point(0, graphTop); statisticsTrendCard.Size = new Size(width, graphHeight);
            statisticsTrendHeading.Location = new Point(S(14), S(6));
            // The widths line up by index with statisticsTrendButtons, so there must be at least
            // as many widths as buttons.
            int[] trendButtonWidths = new[] { S(46), S(56), S(62), S(76) }; int rightPosition = width - S(10);
            // Places buttons from the right: each one ends where the previous started, minus S(4).
            // rightPosition finishes at the left edge of the leftmost button.
            for (int index = statisticsTrendButtons.Length - 1; index >= 0; index--)
            {
                Button button = statisticsTrendButtons[index]; button.Size = new Size(trendButtonWidths[index], S(25));
                button.Location = new Point(rightPosition - button.Width, S(5)); rightPosition -= button.Width + S(4);
                // A button counts as selected when its caption equals statisticsTrendMode, so mode
                // strings must match the button texts exactly.
                SetStatisticsButtonState(button, statisticsTrendMode == button.Text);
            }
            // The heading width stops about S(8) short of the leftmost button, because the heading
            // starts at S(14) and the width is rightPosition minus S(22).
            statisticsTrendHeading.Size = new Size(Math.Max(S(100), rightPosition - S(22)), S(24));
            // The graph fills the card below the S(34) heading row, with minimum sizes of S(120)
            // by S(48).
            statisticsTrendGraph.Location = new Point(S(12), S(34)); statisticsTrendGraph.Size = new Size(Math.Max(S(120), width - S(24)), Math.Max(S(48), graphHeight - S(40)));

            int tableTop = graphTop + graphHeight + S(14), gap = S(12);
            // The top list gets half of the width after the gap, and the recent list gets the
            // rest. For example, a width of 901 with a gap of 12 gives 444 and 445.
            int topWidth = Math.Max(S(120), (width - gap) / 2);
            // The lists fill the remaining height down to an S(8) bottom margin, with a floor of
            // S(1).
            int tableHeight = Math.Max(S(1), statisticsPanel.ClientSize.Height - tableTop - S(8));
            statisticsTopCard.Location = new Point(0, tableTop); statisticsTopCard.Size = new Size(topWidth, tableHeight);
            statisticsRecentCard.Location = new Point(topWidth + gap, tableTop); statisticsRecentCard.Size = new Size(Math.Max(S(120), width - topWidth - gap), tableHeight);

            // Uses the same right-to-left placement as the trend buttons, with S(3) gaps, measured
            // against the card's own client width.
            int[] topModeWidths = new[] { S(58), S(66), S(64) }; int topRight = statisticsTopCard.ClientSize.Width - S(8);
            for (int index = statisticsTopModeButtons.Length - 1; index >= 0; index--)
            {
                Button button = statisticsTopModeButtons[index]; button.Size = new Size(topModeWidths[index], S(24));
                button.Location = new Point(topRight - button.Width, S(9)); topRight -= button.Width + S(3); SetStatisticsButtonState(button, statisticsTopMode == button.Text);
            }
            statisticsTopHeading.Location = new Point(S(12), S(8)); statisticsTopHeading.Size = new Size(Math.Max(S(60), topRight - S(10)), S(26));
            // The recent-mode buttons use the same placement, and each width lines up by index
            // with statisticsRecentModeButtons.
            int[] recentModeWidths = new[] { S(48), S(76) }; int recentRight = statisticsRecentCard.ClientSize.Width - S(8);
            for (int index = statisticsRecentModeButtons.Length - 1; index >= 0; index--)
            {
                Button button = statisticsRecentModeButtons[index]; button.Size = new Size(recentModeWidths[index], S(24));
                button.Location = new Point(recentRight - button.Width, S(9)); recentRight -= button.Width + S(3); SetStatisticsButtonState(button, statisticsRecentMode == button.Text);
            }
            statisticsRecentHeading.Location = new Point(S(12), S(8)); statisticsRecentHeading.Size = new Size(Math.Max(S(60), recentRight - S(10)), S(26));
            // Runs last because it reads the card sizes that were just set.
            LayoutStatisticsList(statisticsTopCard, statisticsTopContent, statisticsTopScrollBar, statisticsTopEmpty);
            LayoutStatisticsList(statisticsRecentCard, statisticsRecentContent, statisticsRecentScrollBar, statisticsRecentEmpty);
        }

        /// <summary>
        /// MotionButton receives its colors through SetBaseStyle, and the return stops the plain
        /// BackColor and ForeColor path from running for it.
        /// </summary>
        private static void SetStatisticsButtonState(Button button, bool selected)
        {
            MotionButton motionButton = button as MotionButton;
            if (motionButton != null) { motionButton.SetBaseStyle(selected ? LocalfyThemeEngine.Current.AccentSurface : Surface, selected ? AccentBright : Muted); return; }
            button.BackColor = selected ? LocalfyThemeEngine.Current.AccentSurface : Surface;
            button.ForeColor = selected ? AccentBright : Muted;
        }

        /// <summary>
        /// Sizes a content panel that can be taller than its viewport and syncs the scrollbar with
        /// it. It does nothing if the card, content or scrollbar is null.
        /// </summary>
        private void LayoutStatisticsList(Panel card, Panel content, DarkScrollBar scrollBar, Label empty)
        {
            if (card == null || content == null || scrollBar == null) return;
            // headerHeight matches the S(44) content offset used in CreateStatisticsListCard and
            // its scroll handler.
            int headerHeight = S(44), outerPadding = S(8), scrollWidth = S(10);
            // Leaves room at the right for the S(10) scrollbar, which sits S(4) from the card
            // edge.
            int contentWidth = Math.Max(1, card.ClientSize.Width - S(22));
            int viewportHeight = Math.Max(1, card.ClientSize.Height - headerHeight - outerPadding);
            // The height is first set to the viewport and then replaced below, once the rows have
            // been measured.
            content.Location = new Point(S(12), headerHeight); content.Width = contentWidth; content.Height = viewportHeight;
            scrollBar.Bounds = new Rectangle(card.ClientSize.Width - scrollWidth - S(4), headerHeight, scrollWidth, viewportHeight);
            int natural = 0;
            // natural is the lowest bottom edge among visible rows. The empty label and hidden
            // reused rows are ignored.
            foreach (Control control in content.Controls) if (!ReferenceEquals(control, empty) && control.Visible) natural = Math.Max(natural, control.Bottom);
            // Adds S(4) of padding. The height never goes below the viewport, so the empty label
            // can be centred in it.
            int contentHeight = Math.Max(viewportHeight, natural + S(4)); content.Height = contentHeight;
            // Only visible Panel rows are resized to the content width.
            foreach (Panel row in content.Controls.OfType<Panel>().Where(item => item.Visible))
            {
                row.Width = Math.Max(1, contentWidth - S(4));
                foreach (Control control in row.Controls)
                {
                    // The first two labels, main and detail, stretch and leave S(104) for the
                    // trailing label. That label is pinned S(92) from the right and is S(84) wide.
                    // This relies on the child order set in AddStatisticsRow.
                    if (control is Label && row.Controls.IndexOf(control) < 2) control.Width = Math.Max(S(80), row.Width - S(104));
                    else if (control is Label) { control.Left = row.Width - S(92); control.Width = S(84); }
                }
            }
            if (empty != null)
            {
                // The empty label is at most S(42) high, centred in the viewport, and shown only
                // when no visible row exists.
                empty.Size = new Size(Math.Max(1, contentWidth - S(16)), Math.Min(S(42), viewportHeight));
                empty.Location = new Point(S(8), Math.Max(0, (viewportHeight - empty.Height) / 2)); empty.Visible = natural == 0;
            }
            // Value is read after SetMetrics, and content.Top is recomputed from it in the same
            // way as in the ValueChanged handler.
            scrollBar.SetMetrics(contentHeight, viewportHeight); content.Top = headerHeight - scrollBar.Value;
            // The bar is hidden whenever the content fits the viewport.
            scrollBar.Visible = scrollBar.Visible && contentHeight > viewportHeight; scrollBar.BringToFront();
        }

        /// <summary>
        /// Reuses row panels cached as a List&lt;Panel&gt; in content.Tag, which is created on
        /// first use. Rows are never removed here, and rows after index are left as they are.
        /// </summary>
        private void AddStatisticsRow(Panel content, int index, string title, string detail, string trailing)
        {
            List<Panel> rows = content.Tag as List<Panel>;
            if (rows == null) { rows = new List<Panel>(); content.Tag = rows; }
            // The row height is S(48), and rows are spaced at height plus S(2).
            int height = S(48), gap = S(2), width = Math.Max(1, content.ClientSize.Width - S(4));
            // Grows the list until index exists. For example, index 3 with one cached row creates
            // rows 1, 2 and 3, and all new rows start hidden.
            while (rows.Count <= index)
            {
                int rowIndex = rows.Count;
                Panel row = new Panel { BackColor = Surface, Location = new Point(0, rowIndex * (height + gap)), Size = new Size(width, height), Visible = false };
                Label mainLabel = new Label { Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = UiText, AutoEllipsis = true, AutoSize = false, Location = new Point(S(8), S(4)), Size = new Size(Math.Max(S(80), width - S(104)), S(19)) };
                Label detailLabel = new Label { Font = new Font("Segoe UI", 8F), ForeColor = Muted, AutoEllipsis = true, AutoSize = false, Location = new Point(S(8), S(24)), Size = new Size(Math.Max(S(80), width - S(104)), S(17)) };
                Label trailingLabel = new Label { Font = new Font("Segoe UI", 8F), ForeColor = Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight, AutoSize = false, Location = new Point(width - S(92), S(4)), Size = new Size(S(84), height - S(8)) };
                // The add order fixes Controls[0], [1] and [2] as main, detail and trailing, which
                // the next lines and LayoutStatisticsList rely on.
                row.Controls.Add(mainLabel); row.Controls.Add(detailLabel); row.Controls.Add(trailingLabel); content.Controls.Add(row); rows.Add(row);
            }
            Panel item = rows[index];
            // The position and size are reset every time because the content width may have
            // changed since the row was created.
            item.Location = new Point(0, index * (height + gap)); item.Size = new Size(width, height);
            // Only the requested row is made visible, which includes it in LayoutStatisticsList's
            // height measurement.
            item.Controls[0].Text = title; item.Controls[1].Text = detail; item.Controls[2].Text = trailing; item.Visible = true;
        }
    }
}
