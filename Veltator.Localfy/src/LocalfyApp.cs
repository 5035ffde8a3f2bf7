/*
 * Shows the playback history dialog, paints the compact player's backdrop and adds a set of tracks
 * to a playlist. The dialog lists queue records with their date, track count and saved or recent
 * kind. Restore and Remove are enabled by the selected row, and Restore is only enabled when at
 * least one of that queue's tracks exists on disk. Restoring replaces the live queue and its
 * playback modes, then saves the catalog. The backdrop panel owns a private copy of the cover art
 * and draws it under shading; child controls can reuse the same drawing through RenderBackground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Concentus.Oggfile;
using Concentus.Structs;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Veltator.Localfy.Language;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        private void ShowRecentQueues()
        {
            // This runs before IterateRecentQueues is read, so the list already includes whatever
            // it records.
            CaptureRecentQueue(true);

            using (Form dialog = new Form())
            {
                ConfigureDialog(dialog, Localized("queueHistoryTitle", "Playback history"), 670, 430);
                ListView items = new ListView
                {
                    View = View.Details,
                    FullRowSelect = true,
                    MultiSelect = false,
                    HideSelection = false,
                    OwnerDraw = true,
                    Font = Font,
                    BackColor = Color.FromArgb(0x1c, 0x1c, 0x20),
                    ForeColor = Color.FromArgb(0xe8, 0xe8, 0xec),
                    BorderStyle = BorderStyle.FixedSingle
                };
                items.Columns.Add(Localized("columnName", "Name"), 220);
                items.Columns.Add(Localized("columnLastPlayed", "Last played"), 160);
                items.Columns.Add(Localized("queueHistoryTracks", "Tracks"), 90);
                items.Columns.Add(Localized("queueHistoryKind", "Kind"), 180);

                // Each row's Tag holds its record, which the button handlers and the selection
                // handler read back.
                foreach (SavedQueueRecord queue in IterateRecentQueues())
                {
                    ListViewItem item = new ListViewItem(queue.Name ?? Localized("defaultQueueName", "Queue"));
                    // DateTime.MinValue is treated as an unknown date and shown as a dash.
                    item.SubItems.Add(queue.SavedUtc == DateTime.MinValue ? "-" : queue.SavedUtc.ToLocalTime().ToString("d", CultureInfo.CurrentUICulture));
                    item.SubItems.Add((queue.TrackIds == null ? 0 : queue.TrackIds.Count).ToString(CultureInfo.CurrentUICulture));
                    item.SubItems.Add(queue.IsUserSaved ? Localized("queueSaved", "Saved") : Localized("queueRecent", "Recent"));
                    item.Tag = queue;
                    items.Items.Add(item);
                }

                // The lookup is built once when the dialog opens. Track ids match
                // case-insensitively, a later track with the same id replaces an earlier one, and
                // tracks without an id are skipped.
                Dictionary<string, Track> tracksById = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
                foreach (Track track in catalog.Tracks ?? new List<Track>())
                {
                    if (track != null && !string.IsNullOrEmpty(track.Id)) tracksById[track.Id] = track;
                }
                // A null id is looked up as an empty string, which never matches because empty ids
                // were never added. An id only counts when its track has a path and that file
                // exists right now.
                Func<string, bool> available = delegate(string id)
                {
                    Track track;
                    return tracksById.TryGetValue(id ?? "", out track) && !string.IsNullOrWhiteSpace(track.Path) && File.Exists(track.Path);
                };
                Button restore = DialogButton(Localized("queueHistoryRestore", "Restore"), true);
                restore.Enabled = false;
                restore.Click += delegate(object sender, EventArgs args)
                {
                    SavedQueueRecord chosen = items.SelectedItems.Count == 0 ? null : items.SelectedItems[0].Tag as SavedQueueRecord;
                    if (chosen == null || !RestoreSavedQueue(chosen)) return;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };

                // The variable is declared before the Remove handler so that handler can call the
                // delegate, which is only assigned further down.
                Action updateSelection = null;
                Button remove = DialogButton(Localized("queueHistoryRemove", "Remove"));
                remove.Enabled = false;
                remove.Click += delegate(object sender, EventArgs args)
                {
                    SavedQueueRecord chosen = items.SelectedItems.Count == 0 ? null : items.SelectedItems[0].Tag as SavedQueueRecord;
                    if (chosen == null) return;
                    // Only user-saved queues ask for confirmation. Recent entries are removed at
                    // once.
                    if (chosen.IsUserSaved && MessageBox.Show(dialog, "Remove the saved queue \"" + chosen.Name + "\"? Its track files will not be changed.", "Remove saved queue", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Every record with this id is removed, compared case-insensitively, so
                    // duplicate ids all go in one step.
                    catalog.RecentQueues.RemoveAll(delegate(SavedQueueRecord item) { return item != null && string.Equals(item.Id, chosen.Id, StringComparison.OrdinalIgnoreCase); });
                    SaveCatalog();
                    items.Items.Remove(items.SelectedItems[0]);
                    // After the row is removed nothing is selected, so both buttons are disabled
                    // again.
                    updateSelection();
                    status.Text = chosen.IsUserSaved
                        ? "Saved queue removed"
                        : "Recent queue removed";
                };

                updateSelection = delegate()
                {
                    SavedQueueRecord chosen = items.SelectedItems.Count == 0 ? null : items.SelectedItems[0].Tag as SavedQueueRecord;
                    restore.Enabled = chosen != null;
                    remove.Enabled = chosen != null;
                    if (chosen != null)
                    {
                        // Restore first follows the selection, then is narrowed to queues with at
                        // least one playable track. Remove stays enabled even when every file is
                        // missing.
                        List<string> ids = chosen.TrackIds ?? new List<string>();
                        int restorable = ids.Count(available);
                        restore.Enabled = restorable > 0;
                    }
                };
                items.SelectedIndexChanged += delegate { updateSelection(); };

                Button close = DialogButton(Localized("close", "Close"));
                close.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                dialog.Controls.Add(items);
                dialog.Controls.Add(restore);
                dialog.Controls.Add(remove);
                dialog.Controls.Add(close);
                // Double-click goes through the same enabled check as the button, so it never
                // restores a queue with no playable tracks.
                items.DoubleClick += delegate { if (restore.Enabled) restore.PerformClick(); };
                // Layout runs on Shown and on every Resize so the buttons follow the dialog's
                // final size.
                dialog.Resize += delegate { LayoutDialogActions(dialog, items, restore, remove, close); };
                dialog.Shown += delegate { LayoutDialogActions(dialog, items, restore, remove, close); };
                updateSelection();
                ApplyDarkMode(dialog);
                dialog.ShowDialog(this);
            }
        }
    }

    internal sealed class MiniPlayerBackdropPanel : System.Windows.Forms.Panel, ILocalfyGradientSurface
    {
        private Image artwork;

        public MiniPlayerBackdropPanel()
        {
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.ResizeRedraw |
                     System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = LocalfyThemeEngine.Current.Background;
        }

        /// <summary>
        /// The panel draws from its own Bitmap copy, so the caller may dispose its image
        /// afterwards. If the copy throws, artwork becomes null and the themed gradient is drawn
        /// instead.
        /// </summary>
        public void SetArtwork(Image source)
        {
            Image clone = null;
            if (source != null)
            {
                try { clone = new Bitmap(source); }
                catch { }
            }
            // The old image is disposed only after the field points at the new one, so a paint
            // never sees a disposed image.
            Image old = artwork;
            artwork = clone;
            if (old != null) old.Dispose();
            Invalidate();
        }

        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            RenderBackground(e.Graphics, Point.Empty);
        }

        /// <summary>
        /// Shifting by the negative child location lets a child control paint the part of this
        /// backdrop that lies behind it. The panel itself passes Point.Empty.
        /// </summary>
        public void RenderBackground(System.Drawing.Graphics graphics, System.Drawing.Point childLocation)
        {
            if (graphics == null || Width <= 0 || Height <= 0) return;
            // Saving and restoring the graphics state keeps the transform and interpolation mode
            // from leaking to the caller.
            GraphicsState state = graphics.Save();
            try
            {
                graphics.TranslateTransform(-childLocation.X, -childLocation.Y);
                Rectangle bounds = new Rectangle(0, 0, Width, Height);
                if (artwork != null && artwork.Width > 0 && artwork.Height > 0)
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Taking the larger ratio makes the image cover the whole panel, cropping the
                    // overflow evenly. For example, a 500x500 image on a 300x120 panel gets scale
                    // 0.6, draws at 300x300, and its top sits at y = -90.
                    float scale = Math.Max(bounds.Width / (float)artwork.Width, bounds.Height / (float)artwork.Height);
                    float drawWidth = artwork.Width * scale;
                    float drawHeight = artwork.Height * scale;
                    RectangleF target = new RectangleF((bounds.Width - drawWidth) / 2f, (bounds.Height - drawHeight) / 2f, drawWidth, drawHeight);
                    graphics.DrawImage(artwork, target);
                    // A light scrim with alpha 54 is laid over the artwork before the vertical
                    // shading.
                    using (SolidBrush scrim = new SolidBrush(Color.FromArgb(54, 4, 8, 15)))
                    {
                        graphics.FillRectangle(scrim, bounds);
                    }
                }
                else
                {
                    using (LinearGradientBrush fallback = new LinearGradientBrush(bounds,
                        LocalfyThemeEngine.Current.Panel, LocalfyThemeEngine.Current.Background, LinearGradientMode.Vertical))
                    {
                        graphics.FillRectangle(fallback, bounds);
                    }
                    // With no artwork, a faint accent tint with alpha 22 is laid over the themed
                    // Panel-to-Background gradient.
                    SolidBrush wash = new SolidBrush(Color.FromArgb(22, LocalfyThemeEngine.Current.Accent.R,
                        LocalfyThemeEngine.Current.Accent.G, LocalfyThemeEngine.Current.Accent.B));
                    try { graphics.FillRectangle(wash, bounds); } finally { if (wash != null) wash.Dispose(); }
                }

                // One continuous gradient with a near-zero mid section keeps the
                // artwork clear in the middle while avoiding a hard bottom edge.
                using (LinearGradientBrush flow = new LinearGradientBrush(bounds, Color.Black, Color.Black, LinearGradientMode.Vertical))
                {
                    // Alpha starts at 82 at the top, dips to 12 at 28 percent, then rises through
                    // 45 and 150 to 226 at the bottom.
                    ColorBlend blend = new ColorBlend();
                    blend.Positions = new float[] { 0f, 0.28f, 0.52f, 0.72f, 1f };
                    blend.Colors = new Color[]
                    {
                        Color.FromArgb(82, 3, 7, 13),
                        Color.FromArgb(12, 3, 7, 13),
                        Color.FromArgb(45, 3, 7, 13),
                        Color.FromArgb(150, 3, 7, 13),
                        Color.FromArgb(226, 3, 7, 13)
                    };
                    flow.InterpolationColors = blend;
                    graphics.FillRectangle(flow, bounds);
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // Smaller sizes would give an empty or negative border rectangle.
            if (Width < 2 || Height < 2) return;
            // One pixel is taken off the width and height so the right and bottom strokes fall
            // inside the control.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The corner radius is Height / 12, clamped to 6..16. For example, a height of 120
            // gives 10, and a height of 48 gives 4, which is raised to 6.
            using (GraphicsPath path = UiMotion.RoundedPath(rect, Math.Max(6, Math.Min(16, Height / 12))))
            using (Pen border = new Pen(Color.FromArgb(118, LocalfyThemeEngine.Current.Border)))
            {
                e.Graphics.DrawPath(border, path);
            }
        }

        /// <summary>
        /// The parent form draws the grips and the drag strip over this docked panel. Where the
        /// form answers WM_NCHITTEST (0x0084) with a frame or caption code, above HTCLIENT (1),
        /// the panel answers HTTRANSPARENT (-1), so Windows hands the hit-test on to the form.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x0084 && Parent != null)
            {
                System.Windows.Forms.Message parentHit = System.Windows.Forms.Message.Create(Parent.Handle, m.Msg, m.WParam, m.LParam);
                Parent.WindowTarget.OnMessage(ref parentHit);
                if (parentHit.Result.ToInt64() > 1) { m.Result = (IntPtr)(-1); return; }
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            // The artwork is released only on an explicit dispose, not from a finalizer.
            if (disposing)
            {
                if (artwork != null) artwork.Dispose();
                artwork = null;
            }
            base.Dispose(disposing);
        }
    }

    internal sealed partial class MainForm : Form
    {
        private sealed partial class CardMenuContext
        {
            public List<Track> cardTracks;
            public MainForm form;
            internal sealed partial class AddToPlaylistAction
            {
                public CardMenuContext context;
                public Playlist target;
                /// <summary>
                /// Each track id in context.cardTracks is appended to target.TrackIds unless the list
                /// already holds it. The check is case-sensitive, and a repeated id in the source
                /// is added only once. The catalog is then saved and the track view refreshed.
                /// </summary>
                public void OnClick(object sender, EventArgs args)
                {
                    foreach (Track track in context.cardTracks)
                    {
                        if (!target.TrackIds.Contains(track.Id)) target.TrackIds.Add(track.Id);
                    }
                    context.form.SaveCatalog();
                    context.form.RefreshTracks();
                }
            }
        }
    }
}
