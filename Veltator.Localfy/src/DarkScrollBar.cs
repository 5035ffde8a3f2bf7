/*
 * Draws and drives a themed scroll bar for either axis. Callers describe content with SetMetrics,
 * move it with ScrollBy or Value, and redraw their content on ValueChanged. The track and thumb
 * geometry is recomputed from the current size and value on every paint and mouse event, so
 * nothing layout-related is cached. The thumb's colour fades between resting and active over about
 * 125 ms using a 16 ms timer, and it switches as the pointer enters, leaves, presses and releases.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class DarkScrollBar : Control
    {
        /// <summary>
        /// Fixed at construction; it picks whether X/Width or Y/Height is the scrolling axis in
        /// every geometry calculation.
        /// </summary>
        private readonly Orientation orientation;
        /// <summary>
        /// Quiet bars draw a 2 px track and 4 px thumb instead of 4 px and 6 px.
        /// </summary>
        private readonly bool quiet;
        /// <summary>
        /// Largest allowed Value, equal to content length minus viewport length and never negative;
        /// zero means nothing to scroll.
        /// </summary>
        private int maximum;
        private int value;
        /// <summary>
        /// Starts at 1 and is never allowed below 1, so the thumb-length ratio always has a
        /// positive denominator.
        /// </summary>
        private int viewport = 1;
        private bool dragging;
        private bool hovered;
        /// <summary>
        /// The colour currently painted; the start and target fields are the two ends of the fade
        /// that produces it.
        /// </summary>
        private Color thumbColor = LocalfyThemeEngine.Current.ScrollThumb;
        private Color thumbStartColor = LocalfyThemeEngine.Current.ScrollThumb;
        private Color thumbTargetColor = LocalfyThemeEngine.Current.ScrollThumb;
        private readonly Timer thumbMotionTimer = new Timer();
        private DateTime thumbMotionStarted;
        /// <summary>
        /// Pointer position and Value captured at mouse down, so each drag move is measured from
        /// the press rather than accumulated.
        /// </summary>
        private int dragStart;
        private int dragValue;

        public event EventHandler ValueChanged;

        public DarkScrollBar(Orientation orientation) : this(orientation, false) { }

        public DarkScrollBar(Orientation orientation, bool quiet)
        {
            this.orientation = orientation;
            this.quiet = quiet;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = LocalfyThemeEngine.Current.Background;
            AccessibleRole = AccessibleRole.ScrollBar;
            TabStop = false;
            Cursor = Cursors.Hand;
            thumbMotionTimer.Interval = 16;
            thumbMotionTimer.Tick += (_, __) =>
            {
                // Progress is elapsed time over 125 ms, clamped to 1; the fade is time-based, so
                // late ticks skip ahead instead of slowing the animation.
                float progress = Math.Min(1f, (float)DateTime.UtcNow.Subtract(thumbMotionStarted).TotalMilliseconds
                    / 125f);
                thumbColor = UiMotion.Blend(thumbStartColor, thumbTargetColor, UiMotion.EaseOut(progress));
                Invalidate();
                if (progress >= 1f)
                {
                    // Snaps exactly to the target, because easing and blending may leave a
                    // rounding difference at progress 1.
                    thumbColor = thumbTargetColor;
                    thumbMotionTimer.Stop();
                }
            };
        }

        public int Value
        {
            get { return value; }
            set
            {
                // Clamps to the range 0 to maximum and raises ValueChanged only on a real change,
                // so assigning the same value twice fires one event at most.
                int clamped = Math.Max(0, Math.Min(maximum, value));
                if (this.value == clamped)
                {
                    return;
                }
                this.value = clamped;
                Invalidate();
                EventHandler handler = ValueChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public void SetMetrics(int contentLength, int viewportLength)
        {
            // Example: content 1000 and viewport 400 give maximum 600; if Value was 700 it is
            // pulled back to 600 on the next line.
            viewport = Math.Max(1, viewportLength);
            maximum = Math.Max(0, contentLength - viewport);
            Visible = maximum > 0;
            // Assigning the current value to itself re-clamps it against the new maximum, and
            // raises ValueChanged if it had to move.
            Value = value;
            Invalidate();
        }

        public void ScrollBy(int distance)
        {
            Value += distance;
        }

        public void RefreshThemePalette()
        {
            thumbMotionTimer.Stop();
            thumbColor = LocalfyThemeEngine.MapPreviousColor(thumbColor);
            thumbStartColor = LocalfyThemeEngine.MapPreviousColor(thumbStartColor);
            thumbTargetColor = LocalfyThemeEngine.MapPreviousColor(thumbTargetColor);
            // Picks the new palette's active or resting colour from the hover and drag state and
            // applies it at once without a fade.
            thumbTargetColor = hovered || dragging
                ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.ScrollThumb;
            thumbColor = thumbStartColor = thumbTargetColor;
            Invalidate();
        }

        private Rectangle TrackBounds()
        {
            // The track is inset 4 px at both ends along the axis and centred across it.
            int trackThickness = quiet ? 2 : 4;
            if (orientation == Orientation.Vertical)
            {
                return new Rectangle(Math.Max(0, Width / 2 - trackThickness / 2), 4, trackThickness, Math.Max(0, Height - 8));
            }
            return new Rectangle(4, Math.Max(0, Height / 2 - trackThickness / 2), Math.Max(0, Width - 8), trackThickness);
        }

        private Rectangle ThumbBounds()
        {
            Rectangle track = TrackBounds();
            int trackLength = orientation == Orientation.Vertical ? track.Height : track.Width;
            // Thumb length is track length scaled by viewport/(viewport+maximum), i.e. viewport
            // over content, kept at least 22 px and no longer than the track. Example: track 392,
            // viewport 400, maximum 600 gives round(156.8) = 157, travel 235, and Value 300 gives
            // offset round(117.5) = 118.
            int thumbLength = Math.Min(trackLength, Math.Max(22,
                (int)Math.Round(trackLength * (double)this.viewport / (this.viewport + maximum))));
            int travel = Math.Max(0, trackLength - thumbLength);
            int offset = maximum == 0 ? 0 : (int)Math.Round(travel * (double)value / maximum);
            // The thumb is thicker than the track so it stands out on both sides of it.
            int thickness = quiet ? 4 : 6;

            if (orientation == Orientation.Vertical)
            {
                return new Rectangle(Math.Max(0, Width / 2 - thickness / 2), track.Y + offset, thickness, thumbLength);
            }
            return new Rectangle(track.X + offset, Math.Max(0, Height / 2 - thickness / 2), thumbLength, thickness);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clears with BackColor instead of letting the base class paint, so every frame starts
            // from a known fill.
            e.Graphics.Clear(BackColor);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (maximum <= 0) return;

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle track = TrackBounds();
            Rectangle thumb = ThumbBounds();
            using (SolidBrush trackBrush = new SolidBrush(LocalfyThemeEngine.Current.ScrollTrack))
            using (SolidBrush thumbBrush = new SolidBrush(thumbColor))
            using (System.Drawing.Drawing2D.GraphicsPath trackPath = Rounded(track))
            using (System.Drawing.Drawing2D.GraphicsPath thumbPath = Rounded(thumb))
            {
                e.Graphics.FillPath(trackBrush, trackPath);
                e.Graphics.FillPath(thumbBrush, thumbPath);
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath Rounded(Rectangle bounds)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                path.AddRectangle(Rectangle.Empty);
                return path;
            }
            // The corner diameter is the short side capped at 10, so a 6 px thumb gets fully
            // rounded ends.
            int size = Math.Min(Math.Min(bounds.Width, bounds.Height), 10);
            path.AddArc(bounds.X, bounds.Y, size, size, 180, 90);
            path.AddArc(bounds.Right - size, bounds.Y, size, size, 270, 90);
            path.AddArc(bounds.Right - size, bounds.Bottom - size, size, size, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - size, size, size, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void SetThumbActive(bool active)
        {
            Color target = active ? LocalfyThemeEngine.Current.AccentBright
                : LocalfyThemeEngine.Current.ScrollThumb;
            // Nothing happens if the wanted colour is already the target, so repeated enter or
            // move events don't restart the fade.
            if (target == thumbTargetColor)
            {
                return;
            }
            thumbTargetColor = target;
            // The fade restarts from the colour currently shown, so reversing direction mid-fade
            // does not jump.
            thumbStartColor = thumbColor;
            thumbMotionStarted = DateTime.UtcNow;
            // With motion off, or no handle, or hidden, the colour is applied immediately instead
            // of animating something that cannot be seen.
            if (!UiMotion.Enabled || !IsHandleCreated || !Visible)
            {
                thumbColor = thumbTargetColor;
                thumbMotionTimer.Stop();
                Invalidate();
                return;
            }
            thumbMotionTimer.Start();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            SetThumbActive(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            // Leaving the control while dragging keeps the thumb active until the button is
            // released.
            SetThumbActive(dragging);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || maximum <= 0) return;

            Rectangle thumb = ThumbBounds();
            int position = orientation == Orientation.Vertical ? e.Y : e.X;
            int thumbStart = orientation == Orientation.Vertical ? thumb.Y : thumb.X;
            int thumbLength = orientation == Orientation.Vertical ? thumb.Height : thumb.Width;
            // A press on the thumb starts a drag; capturing the mouse keeps move and up events
            // arriving even after the pointer leaves the bar.
            if (position >= thumbStart && position <= thumbStart + thumbLength)
            {
                dragging = true;
                SetThumbActive(true);
                dragStart = position;
                dragValue = value;
                Capture = true;
            }
            else
            {
                // A press on the track pages one viewport toward the pointer minus a 24 px
                // overlap, at least 1; viewport 400 pages by 376.
                ScrollBy((position < thumbStart ? -1 : 1) * Math.Max(1, viewport - 24));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;

            Rectangle track = TrackBounds();
            Rectangle thumb = ThumbBounds();
            int position = orientation == Orientation.Vertical ? e.Y : e.X;
            int trackLength = orientation == Orientation.Vertical ? track.Height : track.Width;
            int thumbLength = orientation == Orientation.Vertical ? thumb.Height : thumb.Width;
            // Travel is kept at least 1 so a thumb filling the whole track cannot cause a divide
            // by zero.
            int travel = Math.Max(1, trackLength - thumbLength);
            // Converts pixel movement to value units by maximum/travel; with maximum 600 and
            // travel 235, dragging 47 px moves the value by 120.
            Value = dragValue + (int)Math.Round((position - dragStart) * (double)maximum / travel);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ends any drag on any button release and returns the thumb to its hover colour.
            dragging = false;
            Capture = false;
            SetThumbActive(hovered);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                thumbMotionTimer.Stop();
                thumbMotionTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
