/*
 * Paints the themed backgrounds that make child controls look see-through: a child asks its parent
 * surface to render the parent background shifted to the child's position, so gradients continue
 * across child bounds. The static painter draws a linear base gradient plus one or two radial
 * glows whose strength comes from a per-panel value and a global percentage. The ambient panel can
 * animate its glow colour toward a new accent on a 16 ms timer and back to the theme accent. The
 * artwork panel swaps the gradient for a small, enlarged and darkened copy of cover art, the
 * rounded panel draws a card over its parent's background, and the heading label nudges its text
 * down and eases it back after each text change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal static class LocalfyGradientPainter
    {
        /// <summary>
        /// A parent implementing ILocalfyGradientSurface renders its own background at the child's
        /// location; any other parent, or no parent, gives a flat fill of the parent BackColor or
        /// the theme background.
        /// </summary>
        public static void PaintParentBackground(Control child, Graphics graphics)
        {
            var parent = child == null ? null : child.Parent;
            var surface = parent as ILocalfyGradientSurface;
            if (surface != null)
            {
                surface.RenderBackground(graphics, child.Location);
                return;
            }

            graphics.Clear(parent == null ? LocalfyThemeEngine.Current.Background : parent.BackColor);
        }

        public static void FillAmbient(Graphics graphics, Rectangle bounds, Color background,
            Color accent, float strength, float angle, float anchorX, float anchorY)
        {
            FillAmbient(graphics, bounds, background, accent, strength, angle, anchorX, anchorY,
                LocalfyThemeEngine.GradientStyle);
        }

        /// <summary>
        /// The strength is scaled by the global intensity percent and clamped to 0..0.5; strength
        /// 0.3 at 100 % gives 0.3, while 0.4 at 200 % is capped at 0.5. The style id is clamped to
        /// 0, 1 or 2.
        /// </summary>
        public static void FillAmbient(Graphics graphics, Rectangle bounds, Color background,
            Color accent, float strength, float angle, float anchorX, float anchorY, int styleId)
        {
            if (graphics == null || bounds.Width <= 0 || bounds.Height <= 0) return;
            float intensity = Math.Max(0, Math.Min(0.5f, strength * LocalfyThemeEngine.GradientIntensityPercent / 100f));
            int style = Math.Max(0, Math.Min(2, styleId));
            graphics.Clear(background);

            // Style 1 tints the base gradient more strongly (0.38 against 0.26 of intensity) to
            // make up for having no glow.
            Color accentTint = LocalfyThemeEngine.Blend(background, accent, intensity * (style == 1 ? 0.38f : 0.26f));
            using (var baseBrush = new LinearGradientBrush(bounds, background, accentTint, angle))
                graphics.FillRectangle(baseBrush, bounds);

            // Style 1, or an intensity so small the glow would be invisible, ends with the base
            // gradient only.
            if (intensity <= 0.01f || style == 1) return;
            if (style == 2)
            {
                // Style 2 draws two glows: one at the anchor and a weaker one at the mirrored
                // anchor (1 - x, 1 - y) with a colour blended toward the theme accent.
                DrawBloom(graphics, bounds, accent, intensity, anchorX, anchorY, 0.40f, 0.72f, 1f);
                Color deepAccent = LocalfyThemeEngine.Blend(accent, LocalfyThemeEngine.Current.Accent, 0.58f);
                DrawBloom(graphics, bounds, deepAccent, intensity, 1 - anchorX, 1 - anchorY, 0.34f, 0.60f, 0.66f);
            }
            else
            {
                DrawBloom(graphics, bounds, accent, intensity, anchorX, anchorY, 0.48f, 0.82f, 1f);
            }
        }

        /// <summary>
        /// Fills an ellipse centred at the anchor, given as a fraction of the bounds clamped to
        /// 0..1, that fades from a faint accent at its centre to fully transparent at its edge.
        /// </summary>
        private static void DrawBloom(Graphics graphics, Rectangle bounds, Color accent,
            float amount, float anchorX, float anchorY, float radiusXRatio, float radiusYRatio,
            float opacityScale)
        {
            float rx = Math.Max(1, bounds.Width * radiusXRatio);
            float ry = Math.Max(1, bounds.Height * radiusYRatio);
            float centerX = bounds.Left + bounds.Width * Math.Max(0, Math.Min(1, anchorX));
            float centerY = bounds.Top + bounds.Height * Math.Max(0, Math.Min(1, anchorY));
            var ellipse = new RectangleF(centerX - rx, centerY - ry, rx * 2f, ry * 2f);
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(ellipse);
                using (var brush = new PathGradientBrush(path))
                {
                    // The centre alpha is (12 + amount * 90) * opacityScale, rounded and capped at
                    // 40; amount 0.3 gives 39, amount 0.5 reaches the cap, and amount 0.3 at
                    // opacity 0.66 gives 26.
                    int centerAlpha = Math.Max(0, Math.Min(40, (int)Math.Round((12 + amount * 90) * opacityScale)));
                    brush.CenterColor = Color.FromArgb(centerAlpha, accent.R, accent.G, accent.B);
                    // A single transparent surround colour makes every edge point fade to zero
                    // alpha.
                    brush.SurroundColors = new[] { Color.FromArgb(0, accent.R, accent.G, accent.B) };
                    graphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Draws a rounded card shaded from the background toward a 10 % accent blend at an 18
        /// degree angle; it does nothing for bounds under 2 px on either side.
        /// </summary>
        public static void FillRoundedSurface(Graphics graphics, Rectangle bounds,
            Color background, Color accent, int radius)
        {
            if (graphics == null || bounds.Width < 2 || bounds.Height < 2) return;
            using (var path = UiMotion.RoundedPath(bounds, radius))
            using (var brush = new LinearGradientBrush(bounds, background,
                LocalfyThemeEngine.Blend(background, accent, 0.10f), 18f))
                graphics.FillPath(brush, path);
        }

    }

    /// <summary>
    /// Also acts as the background source for child controls through RenderBackground.
    /// </summary>
    internal class AmbientGradientPanel : Panel, ILocalfyGradientSurface
    {
        private float strength;
        private float angle;
        private float anchorX;
        private float anchorY;
        private Timer accentTimer;
        /// <summary>
        /// The accent the glow is drawn with right now, which moves from accentStart to
        /// accentTarget while animating.
        /// </summary>
        private Color ambientAccent;
        private Color accentStart;
        private Color accentTarget;
        private DateTime accentStarted;
        /// <summary>
        /// When false, the glow follows the current theme accent instead of any stored colour.
        /// </summary>
        private bool hasAmbientAccent;
        /// <summary>
        /// Set while animating back to the theme accent, so hasAmbientAccent is cleared once that
        /// animation ends.
        /// </summary>
        private bool resetAccentWhenFinished;

        public AmbientGradientPanel(float strength, float angle, float anchorX, float anchorY)
        {
            // Strength and anchors are clamped here once, so the painting code receives values
            // already in range.
            this.strength = Math.Max(0, Math.Min(0.5f, strength));
            this.angle = angle;
            this.anchorX = Math.Max(0, Math.Min(1, anchorX));
            this.anchorY = Math.Max(0, Math.Min(1, anchorY));
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = LocalfyThemeEngine.Current.Background;
        }

        private Color CurrentAmbientAccent
        {
            get { return hasAmbientAccent ? ambientAccent : LocalfyThemeEngine.Current.Accent; }
        }

        /// <summary>
        /// Each change starts from the colour being displayed, so switching target in the middle of
        /// an animation continues from where it is without a jump.
        /// </summary>
        public void SetAmbientAccent(Color accent, bool animate)
        {
            Color start = CurrentAmbientAccent;
            // A request for the target already set is ignored, unless a reset is in progress,
            // which must be overridden.
            if (hasAmbientAccent && !resetAccentWhenFinished && accentTarget.ToArgb() == accent.ToArgb())
                return;
            hasAmbientAccent = true;
            resetAccentWhenFinished = false;
            accentStart = start;
            accentTarget = accent;
            ambientAccent = start;
            // The colour is applied at once when animation is off, globally disabled, or the panel
            // has no window handle or is hidden, since timer ticks would have nothing to show.
            if (!animate || !UiMotion.Enabled || !IsHandleCreated || !Visible)
            {
                ambientAccent = accentTarget;
                if (accentTimer != null) accentTimer.Stop();
                Invalidate();
                return;
            }
            EnsureAccentTimer();
            accentStarted = DateTime.UtcNow;
            accentTimer.Start();
        }

        /// <summary>
        /// Fades back to the theme accent and then drops the stored override; without an override
        /// it only repaints.
        /// </summary>
        public void ResetAmbientAccent(bool animate)
        {
            if (!hasAmbientAccent) { Invalidate(); return; }
            Color start = CurrentAmbientAccent;
            accentStart = start;
            accentTarget = LocalfyThemeEngine.Current.Accent;
            ambientAccent = start;
            resetAccentWhenFinished = true;
            if (!animate || !UiMotion.Enabled || !IsHandleCreated || !Visible)
            {
                // Without animation the override is cleared at once, so the glow follows the theme
                // accent from this point on.
                hasAmbientAccent = false;
                resetAccentWhenFinished = false;
                if (accentTimer != null) accentTimer.Stop();
                Invalidate();
                return;
            }
            EnsureAccentTimer();
            accentStarted = DateTime.UtcNow;
            accentTimer.Start();
        }

        /// <summary>
        /// Creates the timer once and reuses it; the tick handler reads the shared fields on every
        /// tick, so restarting after new start and target values is enough.
        /// </summary>
        private void EnsureAccentTimer()
        {
            if (accentTimer != null) return;
            accentTimer = new Timer { Interval = 16 };
            accentTimer.Tick += delegate
            {
                // Progress is measured by wall-clock time over 240 ms, so slow ticks shorten the
                // animation instead of stretching it.
                double progress = DateTime.UtcNow.Subtract(accentStarted).TotalMilliseconds / 240.0;
                if (progress >= 1)
                {
                    ambientAccent = accentTarget;
                    accentTimer.Stop();
                    // Finishing a reset clears the override so later theme accent changes are
                    // followed.
                    if (resetAccentWhenFinished) { hasAmbientAccent = false; resetAccentWhenFinished = false; }
                }
                else ambientAccent = UiMotion.Blend(accentStart, accentTarget, UiMotion.EaseOut((float)progress));
                // Repaints on every tick, including the last one, so the final colour is shown.
                Invalidate();
            };
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            RenderBackground(e.Graphics, Point.Empty);
        }

        /// <summary>
        /// Shifting the origin by the child location makes a child's (0,0) map to its place in this
        /// panel, so its background is the matching slice of the panel-wide gradient.
        /// </summary>
        public virtual void RenderBackground(Graphics graphics, Point childLocation)
        {
            GraphicsState state = graphics.Save();
            try
            {
                graphics.TranslateTransform(-childLocation.X, -childLocation.Y);
                // The gradient is always laid out over the whole client area, whatever region is
                // being painted.
                LocalfyGradientPainter.FillAmbient(graphics, ClientRectangle, LocalfyThemeEngine.Current.Background,
                    CurrentAmbientAccent, strength, angle, anchorX, anchorY);
            }
            finally { graphics.Restore(state); }
        }

        /// <summary>
        /// Repaints on resize because the gradient and glow positions depend on the full client
        /// size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && accentTimer != null)
            {
                accentTimer.Stop();
                accentTimer.Dispose();
                accentTimer = null;
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class ArtworkBackdropPanel : AmbientGradientPanel
    {
        /// <summary>
        /// A 96x96 copy of the artwork; drawing it enlarged with bilinear filtering is what softens
        /// it.
        /// </summary>
        private Bitmap softenedArtwork;
        private bool useArtworkBackdrop;
        private Color artworkAccent = Color.FromArgb(55, 117, 204);

        public ArtworkBackdropPanel(float strength, float angle, float anchorX, float anchorY)
            : base(strength, angle, anchorX, anchorY)
        {
            TabStop = false;
        }

        public bool UseArtworkBackdrop
        {
            get { return useArtworkBackdrop; }
            set
            {
                if (useArtworkBackdrop == value) return;
                useArtworkBackdrop = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Passing null artwork removes the image but still stores the accent. The old bitmap is
        /// disposed only after the new one is in place, so painting never sees a disposed image.
        /// </summary>
        public void SetArtwork(Image artwork, Color accent)
        {
            Bitmap softened = null;
            if (artwork != null)
            {
                softened = new Bitmap(96, 96, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(softened))
                {
                    // Clearing to black first means transparent areas of the artwork come out
                    // black.
                    g.Clear(Color.Black);
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(artwork, new Rectangle(0, 0, 96, 96));
                }
            }
            var previous = softenedArtwork;
            softenedArtwork = softened;
            artworkAccent = accent;
            if (previous != null) previous.Dispose();
            Invalidate();
        }

        public override void RenderBackground(Graphics graphics, Point childLocation)
        {
            if (!useArtworkBackdrop)
            {
                base.RenderBackground(graphics, childLocation);
                return;
            }

            GraphicsState state = graphics.Save();
            try
            {
                graphics.TranslateTransform(-childLocation.X, -childLocation.Y);
                var rect = ClientRectangle;
                // This early return still restores the graphics state through the finally block.
                if (rect.Width < 2 || rect.Height < 2) return;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (var baseBrush = new SolidBrush(LocalfyThemeEngine.Current.Background))
                    graphics.FillRectangle(baseBrush, rect);
                if (softenedArtwork != null)
                {
                    // Scales to cover: the larger ratio fills both dimensions and crops the
                    // overflow. At 800x450 the scale is 8.34, giving 801x801 drawn at y = -175, so
                    // the top and bottom are cut evenly.
                    float scale = Math.Max(
                        rect.Width / (float)softenedArtwork.Width,
                        rect.Height / (float)softenedArtwork.Height);
                    int drawW = (int)Math.Ceiling(softenedArtwork.Width * scale);
                    int drawH = (int)Math.Ceiling(softenedArtwork.Height * scale);
                    var target = new Rectangle((rect.Width - drawW) / 2, (rect.Height - drawH) / 2, drawW, drawH);
                    using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                    {
                        var matrix = new System.Drawing.Imaging.ColorMatrix();
                        // Matrix33 scales the image alpha to 62 %, so the solid background drawn
                        // first shows through.
                        matrix.Matrix33 = 0.62f;
                        attributes.SetColorMatrix(matrix, System.Drawing.Imaging.ColorMatrixFlag.Default,
                            System.Drawing.Imaging.ColorAdjustType.Bitmap);
                        graphics.DrawImage(softenedArtwork, target,
                            0, 0, softenedArtwork.Width, softenedArtwork.Height,
                            GraphicsUnit.Pixel, attributes);
                    }
                }
                // The layers after the artwork are stacked in order: a dark overlay, a fading
                // accent tint at 28 degrees, side vignettes, and a darkening toward the bottom.
                using (var dim = new SolidBrush(Color.FromArgb(164, 4, 7, 12)))
                    graphics.FillRectangle(dim, rect);
                using (var tint = new LinearGradientBrush(rect,
                    Color.FromArgb(52, artworkAccent), Color.FromArgb(0, artworkAccent), 28f))
                    graphics.FillRectangle(tint, rect);
                using (var vignette = new LinearGradientBrush(rect,
                    Color.Transparent, Color.Transparent, 0f))
                {
                    var blend = new ColorBlend(3);
                    blend.Colors = new[]
                    {
                        Color.FromArgb(78, 0, 0, 0),
                        Color.FromArgb(0, 0, 0, 0),
                        Color.FromArgb(88, 0, 0, 0)
                    };
                    // The horizontal vignette is darkest at both edges and clear at 52 % across.
                    blend.Positions = new[] { 0f, 0.52f, 1f };
                    vignette.InterpolationColors = blend;
                    graphics.FillRectangle(vignette, rect);
                }
                using (var bottom = new LinearGradientBrush(rect,
                    Color.FromArgb(8, 0, 0, 0), Color.FromArgb(76, 0, 0, 0), 90f))
                    graphics.FillRectangle(bottom, rect);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && softenedArtwork != null)
            {
                softenedArtwork.Dispose();
                softenedArtwork = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The card fill is also what children see through RenderBackground, but the border line is
    /// drawn only in OnPaint, so it never appears inside child backgrounds.
    /// </summary>
    internal sealed class RoundedSurfacePanel : Panel, ILocalfyGradientSurface
    {
        private const int CornerRadius = 9;
        private bool showSurface = true;

        public bool ShowSurface
        {
            get { return showSurface; }
            set
            {
                if (showSurface == value) return;
                showSurface = value;
                Invalidate();
            }
        }

        public RoundedSurfacePanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RenderBackground(e.Graphics, Point.Empty);
        }

        public void RenderBackground(Graphics graphics, Point childLocation)
        {
            // Background rendering chains up through nested surfaces: this panel offsets the child
            // location by its own position so the parent paints the right slice, then draws its
            // card on top.
            var parentSurface = Parent as ILocalfyGradientSurface;
            GraphicsState state = graphics.Save();
            try
            {
                if (parentSurface != null)
                    parentSurface.RenderBackground(graphics, new Point(
                        Left + childLocation.X, Top + childLocation.Y));
                else
                    graphics.Clear(Parent == null ? LocalfyThemeEngine.Current.Background : Parent.BackColor);
                GraphicsState localState = graphics.Save();
                try
                {
                    graphics.TranslateTransform(-childLocation.X, -childLocation.Y);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    if (showSurface && Width >= 2 && Height >= 2)
                    {
                        // Width - 1 and Height - 1 keep the right and bottom edges of the
                        // one-pixel border inside the control.
                        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
                        LocalfyGradientPainter.FillRoundedSurface(
                            graphics, bounds, BackColor, LocalfyThemeEngine.Current.Accent, CornerRadius);
                    }
                }
                finally { graphics.Restore(localState); }
            }
            finally { graphics.Restore(state); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border uses the same bounds and radius as the fill, so the outline follows the
            // card edge.
            if (!showSurface || Width < 2 || Height < 2) return;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var border = UiMotion.RoundedPath(rect, CornerRadius))
            using (var pen = new Pen(LocalfyThemeEngine.Current.Border))
                e.Graphics.DrawPath(pen, border);
        }
    }

    /// <summary>
    /// After each text change the text is drawn shifted down by up to 3 px and moves back up over
    /// 150 ms.
    /// </summary>
    internal class AnimatedHeadingLabel : Label
    {
        private const int DurationMs = 150;
        private Color startColor;
        private DateTime started;
        private Size measuredTextSize;
        /// <summary>
        /// The cached text measurement is cleared whenever the text or font changes, so
        /// GetPreferredSize measures again only then.
        /// </summary>
        private bool measuredTextSizeValid;
        private readonly Timer timer = new Timer();
        public AnimatedHeadingLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            timer.Interval = 16;
            timer.Tick += delegate
            {
                // The tick that passes the duration stops the timer but still repaints, so the
                // last frame is drawn at rest with no offset.
                if (DateTime.UtcNow.Subtract(started).TotalMilliseconds >= DurationMs)
                    timer.Stop();
                Invalidate();
            };
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The captured colour is the one in use when the text changed; the colour blend has an
            // effect only if ForeColor changes during the 150 ms.
            startColor = ForeColor;
            measuredTextSizeValid = false;
            base.OnTextChanged(e);
            // With no handle, hidden, or motion disabled, the timer is stopped and the new text is
            // drawn at rest straight away.
            if (IsHandleCreated && Visible && UiMotion.Enabled)
            {
                started = DateTime.UtcNow;
                timer.Start();
            }
            else
                timer.Stop();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            measuredTextSizeValid = false;
            base.OnFontChanged(e);
        }

        /// <summary>
        /// The size is widened to the single-line text width plus 4 px and the text height plus 2
        /// px, and never shrinks below what the base Label asks for.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            var baseSize = base.GetPreferredSize(proposedSize);
            if (Font == null || string.IsNullOrEmpty(Text)) return baseSize;
            if (!measuredTextSizeValid)
            {
                measuredTextSize = TextRenderer.MeasureText(Text, Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                measuredTextSizeValid = true;
            }
            return new Size(Math.Max(baseSize.Width, measuredTextSize.Width + 4), Math.Max(baseSize.Height, measuredTextSize.Height + 2));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            float t = timer.Enabled
                ? UiMotion.EaseOut((float)(DateTime.UtcNow.Subtract(started).TotalMilliseconds / DurationMs))
                : 1f;
            Color color = timer.Enabled ? UiMotion.Blend(startColor, ForeColor, t) : ForeColor;
            // The offset is round((1 - t) * 3), so it goes from 3 px at the start to 0 when t
            // reaches 1.
            int lift = timer.Enabled ? (int)Math.Round((1f - t) * 3) : 0;
            var bounds = ClientRectangle;
            bounds.Offset(0, lift);
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds,
                color,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The toolbar status line: the same nudge-and-settle on every new message as the heading.
    /// </summary>
    internal sealed class AnimatedFeedbackLabel : AnimatedHeadingLabel
    {
    }
}
