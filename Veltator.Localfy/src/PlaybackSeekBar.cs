/*
 * Implements a horizontal seek slider that keeps an integer position clamped between a minimum and
 * a maximum. The position can be set in code, dragged with the left mouse button or stepped with
 * the arrow, page, Home and End keys. Every change goes through SetValue, which clamps, repaints
 * and raises Scroll only for user input, so code that sets Value never gets a Scroll callback.
 * Painting asks the parent to draw the background under the control, then draws the track, the
 * filled part, the thumb and a focus frame in theme colours scaled for the monitor DPI.
 */
using System;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    /// <summary>
    /// The range invariant minimum &lt;= value &lt;= maximum holds after every setter because each
    /// setter re-clamps the current value through SetValue.
    /// </summary>
    internal sealed class PlaybackSeekBar : Control
    {
        private int minimum;
        private int maximum = 1000;
        private int value;
        private bool dragging;
        private bool hovered;

        /// <summary>
        /// Raised only for mouse or keyboard changes that actually move the value, never for
        /// assignments to Value, Minimum or Maximum.
        /// </summary>
        public event EventHandler Scroll;

        public int Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                if (maximum < minimum) maximum = minimum;
                // Re-clamps the existing value into the new range without raising Scroll.
                SetValue(this.value, false);
            }
        }

        public int Maximum
        {
            get { return maximum; }
            set
            {
                // A Maximum below Minimum is stored as Minimum; for example Minimum 10 with
                // Maximum set to 5 gives Maximum 10.
                maximum = Math.Max(minimum, value);
                SetValue(this.value, false);
            }
        }

        public int Value
        {
            get { return value; }
            set { SetValue(value, false); }
        }

        public PlaybackSeekBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.Slider;
            AccessibleName = "Seek through the current track";
        }

        /// <summary>
        /// Returns false and skips both the repaint and Scroll when the clamped value equals the
        /// current one, so repeated mouse moves over the same spot raise no events.
        /// </summary>
        private bool SetValue(int nextValue, bool notify)
        {
            int clamped = Math.Max(minimum, Math.Min(maximum, nextValue));
            if (value == clamped) return false;
            value = clamped;
            Invalidate();
            if (notify && Scroll != null) Scroll(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Horizontal margin kept free at each end so the round caps and the thumb are not clipped;
        /// 6 px at 96 DPI, 9 px at 144 DPI, and never below 6 px.
        /// </summary>
        private int TrackInset
        {
            get { return Math.Max(6, (int)Math.Round(6 * Math.Max(1f, DeviceDpiOf(this) / 96f))); }
        }

        /// <summary>
        /// The control's DeviceDpi; Mono's WinForms has no such property, and there the 96 DPI
        /// design size is used.
        /// </summary>
        internal static int DeviceDpiOf(Control control)
        {
            try { return ReadDeviceDpi(control); }
            catch (MissingMethodException) { return 96; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control)
        {
            return control.DeviceDpi;
        }

        /// <summary>
        /// Maps a mouse X to a value across the inset track; with width 212 at 96 DPI (inset 6,
        /// usable 200) and range 0 to 1000, x = 106 gives 500 and any x left of the inset gives the
        /// minimum.
        /// </summary>
        private int ValueAt(int x)
        {
            int left = TrackInset;
            // The lower bound of 1 prevents division by zero when the control is narrower than
            // both insets.
            int usable = Math.Max(1, ClientSize.Width - left * 2);
            double ratio = Math.Max(0, Math.Min(1, (double)(x - left) / usable));
            return minimum + (int)Math.Round((maximum - minimum) * ratio);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int left = TrackInset;
            // Keeps right at least one pixel past left, so a very narrow control still draws a
            // non-degenerate track.
            int right = Math.Max(left + 1, ClientSize.Width - left);
            int centerY = ClientSize.Height / 2;
            float scale = Math.Max(1f, DeviceDpiOf(this) / 96f);
            float trackHeight = Math.Max(2f, 3f * scale);
            // The thumb radius grows slightly while the control is hovered, dragged or focused.
            float thumb = hovered || dragging || Focused ? 6f * scale : 5f * scale;
            // An empty range (maximum equal to minimum) draws the thumb at the left end instead of
            // dividing by zero.
            float ratio = maximum <= minimum ? 0 : (float)(value - minimum) / (maximum - minimum);
            float x = left + (right - left) * ratio;
            Color track = Enabled ? LocalfyThemeEngine.Current.Border : LocalfyThemeEngine.Current.Surface;
            Color accent = Enabled ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.Muted;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen trackPen = new Pen(track, trackHeight) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawLine(trackPen, left, centerY, right, centerY);
            // The filled part is skipped at the minimum, where it would only be a round cap.
            if (Enabled && x > left)
                using (Pen fillPen = new Pen(accent, trackHeight) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    e.Graphics.DrawLine(fillPen, left, centerY, x, centerY);
            if (Enabled)
            {
                // A translucent halo 1.65 times the thumb radius is drawn under the thumb only
                // while hovered or dragging.
                if (hovered || dragging)
                    using (var halo = new SolidBrush(Color.FromArgb(38, accent)))
                        e.Graphics.FillEllipse(halo, x - (thumb * 1.65f), centerY - (thumb * 1.65f), thumb * 3.3f, thumb * 3.3f);
                using (var handle = new SolidBrush(accent))
                    e.Graphics.FillEllipse(handle, x - thumb, centerY - thumb, thumb * 2f, thumb * 2f);
            }
            if (Focused && TabStop && Enabled)
            {
                var focusRect = ClientRectangle;
                focusRect.Inflate(-1, -1);
                using (var pen = new Pen(Color.FromArgb(145, LocalfyThemeEngine.Current.AccentBright)))
                    e.Graphics.DrawRectangle(pen, focusRect);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // While dragging, the mouse is captured, so leaving the bounds must not clear the
            // hover look until the button is released.
            if (!dragging) { hovered = false; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a drag; other buttons still reach base handlers.
            if (!Enabled || e.Button != MouseButtons.Left) return;
            Focus();
            dragging = true;
            // Capture keeps mouse moves and the release coming here even when the pointer leaves
            // the control mid-drag.
            Capture = true;
            hovered = true;
            // A click jumps straight to the clicked position and raises Scroll before any
            // movement.
            SetValue(ValueAt(e.X), true);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging && Enabled) SetValue(ValueAt(e.X), true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && dragging)
            {
                // The release position is applied once more so the final value matches where the
                // button went up.
                SetValue(ValueAt(e.X), true);
                dragging = false;
                Capture = false;
                // Hover is recomputed from the release point because OnMouseLeave ignored leaving
                // during the drag.
                hovered = ClientRectangle.Contains(e.Location);
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Enabled)
            {
                // Arrow steps are 1 % of the range and page steps 10 %, neither below 1; for range
                // 1000 that is 10 and 100, and for range 50 it is 1 and 5.
                int smallStep = Math.Max(1, (maximum - minimum) / 100);
                int next = value;
                bool handled = true;
                switch (e.KeyCode)
                {
                    case Keys.Left:
                    case Keys.Down: next -= smallStep; break;
                    case Keys.Right:
                    case Keys.Up: next += smallStep; break;
                    case Keys.PageDown: next -= Math.Max(smallStep, (maximum - minimum) / 10); break;
                    case Keys.PageUp: next += Math.Max(smallStep, (maximum - minimum) / 10); break;
                    case Keys.Home: next = minimum; break;
                    case Keys.End: next = maximum; break;
                    default: handled = false; break;
                }
                // Unhandled keys go to the base class untouched, so other shortcuts keep working.
                if (!handled) { base.OnKeyDown(e); return; }
                base.OnKeyDown(e);
                SetValue(next, true);
                e.Handled = true;
                // SuppressKeyPress keeps the key from producing a KeyPress after the slider
                // consumed it.
                e.SuppressKeyPress = true;
            }
            else base.OnKeyDown(e);
        }

        /// <summary>
        /// The arrow keys step the value, so they reach OnKeyDown instead of moving the focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Repaints because the track, fill and thumb colours depend on Enabled.
            Invalidate();
        }

        /// <summary>
        /// Repaints because the focus frame and the larger thumb depend on Focused.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
}
