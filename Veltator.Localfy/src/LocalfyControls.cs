/*
 * Small owner-drawn controls used by the main window: sidebar navigation buttons with a glyph and
 * an active state, cards that light up on hover, the animated "now playing" bars, the dialogs'
 * text box and a double-buffered lyric line. Colours are read from LocalfyThemeEngine when
 * painting, except the BackColor/ForeColor a caller assigns, which ThemeControlRefresh moves to
 * the new palette after a theme switch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    /// <summary>
    /// Sidebar entry: a glyph from "Segoe MDL2 Assets" followed by the text. SetActive switches
    /// between the resting colours (Panel, Muted) and the active ones (AccentSurface,
    /// AccentBright) that the window also gives Home at start-up.
    /// </summary>
    internal sealed class NavigationButton : Button
    {
        private const int TransitionDurationMs = 125;
        private readonly Timer hoverTimer = new Timer { Interval = 16 };
        private bool active, hovered, pressed;
        /// <summary>
        /// How far the hover fill is shown, from 0 (resting) to 1 (fully hovered).
        /// </summary>
        private float hoverAmount, hoverStart;
        private DateTime hoverStarted;

        public NavigationButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            TextAlign = ContentAlignment.MiddleLeft;
            hoverTimer.Tick += delegate
            {
                float progress = (float)(DateTime.UtcNow - hoverStarted).TotalMilliseconds / TransitionDurationMs;
                if (progress >= 1f) hoverTimer.Stop();
                hoverAmount = hoverStart + ((hovered ? 1f : 0f) - hoverStart) * UiMotion.EaseOut(progress);
                Invalidate();
            };
        }

        /// <summary>
        /// The glyph drawn left of the text, e.g. "\uE80F" for Home.
        /// </summary>
        public string IconGlyph { get; set; } = "";

        public void SetActive(bool active)
        {
            this.active = active;
            LocalfyPalette palette = LocalfyThemeEngine.Current;
            BackColor = active ? palette.AccentSurface : palette.Panel;
            ForeColor = active ? palette.AccentBright : palette.Muted;
            AccessibleDescription = active ? "Current page" : null;
            Invalidate();
        }

        private void SetHovered(bool value)
        {
            if (hovered == value) return;
            hovered = value;
            if (!UiMotion.Enabled || !IsHandleCreated || !Visible)
            {
                hoverAmount = hovered ? 1f : 0f;
                Invalidate();
                return;
            }
            hoverStart = hoverAmount;
            hoverStarted = DateTime.UtcNow;
            hoverTimer.Start();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); SetHovered(true); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); pressed = false; SetHovered(false); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            LocalfyPalette palette = LocalfyThemeEngine.Current;
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            if (rect.Width < 4 || rect.Height < 4) return;
            // The active fill stays; hover only lightens an inactive button toward HoverSurface.
            Color fill = active ? BackColor : UiMotion.Blend(BackColor, palette.HoverSurface, hoverAmount);
            if (pressed) fill = UiMotion.Blend(fill, palette.Accent, 0.14f);
            int radius = Math.Max(4, Math.Min(8, Height / 5));
            using (GraphicsPath path = UiMotion.RoundedPath(rect, radius))
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            if (active)
            {
                // A 3 px accent bar on the left edge, half the button's height, marks the page.
                Rectangle bar = new Rectangle(0, Height / 4, 3, Math.Max(2, Height / 2));
                using (GraphicsPath path = UiMotion.RoundedPath(bar, 1))
                using (SolidBrush brush = new SolidBrush(palette.Accent))
                    g.FillPath(brush, path);
            }
            // Hovering brightens resting text toward Text; the glyph box is two thirds of the
            // height wide and starts a third of the height in.
            Color text = active || !Enabled ? ForeColor : UiMotion.Blend(ForeColor, palette.Text, hoverAmount);
            if (!Enabled) text = palette.MutedStrong;
            int glyphLeft = Height / 3, glyphWidth = Height * 2 / 3;
            if (!string.IsNullOrEmpty(IconGlyph))
                using (Font glyphFont = new Font("Segoe MDL2 Assets", Font.Size + 1.5f))
                    TextRenderer.DrawText(g, IconGlyph, glyphFont, new Rectangle(glyphLeft, 0, glyphWidth, Height), text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int textLeft = glyphLeft + glyphWidth + Height / 4;
            TextRenderer.DrawText(g, Text, Font, new Rectangle(textLeft, 0, Math.Max(1, Width - textLeft - 6), Height), text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues)
            {
                Rectangle focus = rect; focus.Inflate(-3, -3);
                using (Pen pen = new Pen(palette.AccentBright, 1f) { DashStyle = DashStyle.Dot }) g.DrawRectangle(pen, focus);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { hoverTimer.Stop(); hoverTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The text box Localfy's dialogs use for typed fields.
    /// </summary>
    internal sealed class LocalfyTextBox : TextBox
    {
    }

    /// <summary>
    /// A card that eases its fill from its BackColor toward a hover colour while the pointer is
    /// over it. The hover colour is HoverSurface unless SetMotionColors gives one, and is tinted
    /// toward the card's artwork accent once SetArtworkAccent has been called.
    /// </summary>
    internal sealed class HoverCardPanel : Panel
    {
        private const int TransitionDurationMs = 140;
        private readonly Timer motionTimer = new Timer { Interval = 16 };
        private Color hoverColor;
        private bool hasHoverColor;
        private Color artworkAccent;
        private bool hasArtworkAccent;
        private bool hovered;
        private float hoverAmount, hoverStart;
        private DateTime hoverStarted;

        public HoverCardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            motionTimer.Tick += delegate
            {
                float progress = (float)(DateTime.UtcNow - hoverStarted).TotalMilliseconds / TransitionDurationMs;
                if (progress >= 1f) motionTimer.Stop();
                hoverAmount = hoverStart + ((hovered ? 1f : 0f) - hoverStart) * UiMotion.EaseOut(progress);
                // Children with a transparent background show the card fill, so they repaint too.
                Invalidate(true);
            };
        }

        public void SetMotionColors(Color normal, Color hover)
        {
            BackColor = normal;
            hoverColor = hover;
            hasHoverColor = true;
            Invalidate(true);
        }

        public void SetArtworkAccent(Color accent)
        {
            artworkAccent = accent;
            hasArtworkAccent = true;
            if (hoverAmount > 0) Invalidate(true);
        }

        public void SetHovered(bool hovered)
        {
            if (this.hovered == hovered) return;
            this.hovered = hovered;
            if (!UiMotion.Enabled || !IsHandleCreated || !Visible)
            {
                hoverAmount = hovered ? 1f : 0f;
                Invalidate(true);
                return;
            }
            hoverStart = hoverAmount;
            hoverStarted = DateTime.UtcNow;
            motionTimer.Start();
        }

        /// <summary>
        /// Moves a hover colour given through SetMotionColors to the new palette; BackColor is
        /// moved by ThemeControlRefresh itself.
        /// </summary>
        public void RefreshThemePalette()
        {
            if (hasHoverColor) hoverColor = LocalfyThemeEngine.MapPreviousColor(hoverColor);
            Invalidate(true);
        }

        private Color CurrentFill()
        {
            Color hover = hasHoverColor ? hoverColor : LocalfyThemeEngine.Current.HoverSurface;
            if (hasArtworkAccent) hover = UiMotion.Blend(hover, artworkAccent, 0.16f);
            return UiMotion.Blend(BackColor, hover, hoverAmount);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = UiMotion.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            using (SolidBrush brush = new SolidBrush(CurrentFill()))
                e.Graphics.FillPath(brush, path);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { motionTimer.Stop(); motionTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Four equalizer bars beside the player-bar title. While playing, every AdvanceFrame moves
    /// the bars to the next heights of a fixed pattern, drawn in AccentBright; paused or stopped,
    /// they rest low in Muted.
    /// </summary>
    internal sealed class PlaybackActivityMark : Control
    {
        /// <summary>
        /// Bar heights as fractions of the mark's height, one row per frame.
        /// </summary>
        private static readonly float[][] Frames =
        {
            new[] { 0.45f, 0.85f, 0.60f, 0.30f },
            new[] { 0.75f, 0.40f, 0.95f, 0.55f },
            new[] { 0.35f, 0.70f, 0.50f, 0.90f },
            new[] { 0.90f, 0.55f, 0.30f, 0.65f },
            new[] { 0.55f, 1.00f, 0.75f, 0.40f },
            new[] { 0.65f, 0.30f, 0.85f, 0.75f }
        };
        private const float RestingHeight = 0.22f;
        private bool playing;
        private int frame;

        public PlaybackActivityMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.Animation;
            AccessibleName = "Playback activity";
            AccessibleDescription = "Paused";
        }

        public void SetPlaying(bool playing)
        {
            if (this.playing == playing) return;
            this.playing = playing;
            AccessibleDescription = playing ? "Playing" : "Paused";
            Invalidate();
        }

        /// <summary>
        /// Steps the bars once; it does nothing while paused or when motion is turned off, so the
        /// bars then hold still.
        /// </summary>
        public void AdvanceFrame()
        {
            if (!playing || !UiMotion.Enabled) return;
            frame = (frame + 1) % Frames.Length;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle area = ClientRectangle;
            if (area.Width < 4 || area.Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float[] heights = Frames[frame];
            int count = heights.Length;
            // Bars and gaps share the width 2:1, so a 16 px mark gives 3 px bars with 1 px gaps.
            float barWidth = Math.Max(1f, area.Width * 2f / (count * 3 - 1));
            float gap = barWidth / 2f;
            Color color = playing ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.Muted;
            using (SolidBrush brush = new SolidBrush(color))
            {
                for (int i = 0; i < count; i++)
                {
                    float height = Math.Max(2f, area.Height * (playing ? heights[i] : RestingHeight));
                    RectangleF bar = new RectangleF(area.X + i * (barWidth + gap), area.Bottom - height, barWidth, height);
                    using (GraphicsPath path = UiMotion.RoundedPath(Rectangle.Round(bar), Math.Max(1, (int)(barWidth / 2f))))
                        e.Graphics.FillPath(brush, path);
                }
            }
        }
    }

    /// <summary>
    /// A Label painted through a back buffer, so lyric lines restyled and moved every frame do
    /// not flicker.
    /// </summary>
    internal sealed class BufferedLyricLabel : Label
    {
        public BufferedLyricLabel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }
    }
}
