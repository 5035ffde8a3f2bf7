/*
 * Custom-drawn Windows Forms controls for theme settings: clickable theme cards, a gradient
 * preview panel, and gradient-style buttons. The two button classes share a pattern. Hover, press
 * and selection flags change only the painted look. Mouse input goes through the normal Control
 * click path, while Space and Return raise Click directly, so a form can handle both the same way.
 * Each control keeps a palette from LocalfyThemeEngine, and the preview panel also supplies its
 * gradient to other surfaces through RenderBackground.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    /// <summary>
    /// Card button for one theme id, drawn in that theme's own palette so the user sees it before
    /// choosing it.
    /// </summary>
    internal sealed class ThemeSwatchButton : Control
    {
        /// <summary>
        /// Starts with the theme's palette and no custom accent, and is replaced only by
        /// SetPalette.
        /// </summary>
        private LocalfyPalette palette;
        private bool selected, hovered, pressed;
        public readonly string ThemeId;

        public ThemeSwatchButton(string themeId, string name)
        {
            ThemeId = themeId;
            AccessibleName = name + " theme";
            AccessibleRole = AccessibleRole.PushButton;
            TabStop = true;
            Cursor = Cursors.Hand;
            // The empty accent string asks for the palette without a custom accent; SetPalette
            // later passes the user's accent.
            palette = LocalfyThemeEngine.GetPalette(themeId, "");
            // A card starts unselected, which SetSelected(false) leaves as it is.
            AccessibleDescription = "Select this theme";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void SetPalette(string customAccentHex)
        {
            palette = LocalfyThemeEngine.GetPalette(ThemeId, customAccentHex);
            Invalidate();
        }
        public void SetSelected(bool value)
        {
            // Returns early when nothing changed, so repeated calls neither repaint nor reset the
            // screen-reader description.
            if (selected == value) return;
            selected = value;
            // Screen readers announce this description alongside the name, so it tracks the
            // selection state.
            AccessibleDescription = selected ? "Selected theme" : "Select this theme";
            Invalidate();
        }
        /// <summary>
        /// Raises Click for keyboard use, so keyboard and mouse activation reach the same Click
        /// handlers.
        /// </summary>
        private void Activate() { OnClick(EventArgs.Empty); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        /// <summary>
        /// Clears pressed as well, so leaving the card mid-press does not leave the darker pressed
        /// look behind.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; pressed = false; Invalidate(); }
        /// <summary>
        /// Takes focus on a left press, so the dotted focus rectangle follows mouse use too.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        /// <summary>
        /// Repaints so the dotted focus rectangle appears and goes with the focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // SuppressKeyPress stops the key from also arriving as a KeyPress character after
            // activation.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; Activate(); return; }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Background painting is skipped so OnPaint does all drawing in one double-buffered pass.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinks the card by 1px on each side so the border stroke stays inside the client
            // area.
            Rectangle card = ClientRectangle; card.Inflate(-1, -1);
            // Cards smaller than 8px are left blank, because the fixed offsets below would not
            // fit.
            if (card.Width < 8 || card.Height < 8) return;
            // Hover strengthens both gradient ends: the top blend weight goes from 0.72 to 0.92
            // and the accent in the bottom from 0.07 to 0.18. Pressing then blends another 0.16 of
            // accent into the bottom.
            Color top = LocalfyThemeEngine.Blend(palette.Background, palette.Surface, hovered ? 0.92f : 0.72f);
            Color bottom = LocalfyThemeEngine.Blend(palette.Panel, palette.Accent, hovered ? 0.18f : 0.07f);
            if (pressed) bottom = LocalfyThemeEngine.Blend(bottom, palette.Accent, 0.16f);
            using (GraphicsPath path = UiMotion.RoundedPath(card, 8))
            using (LinearGradientBrush brush = new LinearGradientBrush(card, top, bottom, 25f))
            using (Pen border = new Pen(selected ? palette.AccentBright : hovered ? LocalfyThemeEngine.Blend(palette.Border, palette.Accent, 0.48f) : palette.Border, selected ? 1.6f : 1f))
            {
                graphics.FillPath(brush, path); graphics.DrawPath(border, path);
            }
            // Accent bar 9px in from each side; for a 120px card it is 102px wide. It is never
            // narrower than 18px.
            Rectangle accent = new Rectangle(card.X + 9, card.Y + 7, Math.Max(18, card.Width - 18), 3);
            using (GraphicsPath bar = UiMotion.RoundedPath(accent, 2))
            using (LinearGradientBrush barBrush = new LinearGradientBrush(accent, palette.Accent, LocalfyThemeEngine.Blend(palette.Accent, palette.Text, 0.22f), 0f))
            {
                graphics.FillPath(barBrush, bar);
            }
            // Width ends 21px short of the right edge, which leaves room for the check mark at
            // Right-20 to Right-10.
            Rectangle nameRect = new Rectangle(card.X + 9, card.Y + 13, Math.Max(1, card.Width - 30), 17);
            TextRenderer.DrawText(graphics, palette.Name, Font, nameRect, palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            int y = card.Bottom - 12;
            Color[] swatches = new Color[] { palette.Background, palette.Surface, palette.Accent };
            for (int index = 0; index < swatches.Length; index++)
            {
                // Three 12×5 swatches on a 17px stride, at x offsets 10, 27 and 44, leaving 5px
                // gaps.
                Rectangle swatch = new Rectangle(card.X + 10 + index * 17, y, 12, 5);
                using (SolidBrush brush = new SolidBrush(swatches[index])) graphics.FillRectangle(brush, swatch);
            }
            if (selected)
            {
                Rectangle check = new Rectangle(card.Right - 20, card.Y + 14, 10, 10);
                using (SolidBrush brush = new SolidBrush(palette.Accent)) graphics.FillEllipse(brush, check);
                // Tick polyline drawn inside the 10×10 accent circle.
                using (Pen pen = new Pen(palette.AccentText, 1.35f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) graphics.DrawLines(pen, new Point[] { new Point(check.X + 2, check.Y + 5), new Point(check.X + 4, check.Y + 7), new Point(check.X + 8, check.Y + 3) });
            }
            if (Focused)
            {
                // Dotted focus rectangle drawn 4px inside the card so it does not cover the
                // border.
                Rectangle focus = card; focus.Inflate(-4, -4);
                using (Pen pen = new Pen(palette.AccentBright, 1f) { DashStyle = DashStyle.Dot }) graphics.DrawRectangle(pen, focus);
            }
        }
    }

    /// <summary>
    /// Panel that paints the ambient gradient for the current theme, tinted toward an artwork hue
    /// by a percentage.
    /// </summary>
    internal sealed class ThemeGradientPreviewPanel : Panel, ILocalfyGradientSurface
    {
        /// <summary>
        /// Share of the artwork hue in the blend, from 0 to 100; 48 becomes a weight of 0.48.
        /// </summary>
        private int artworkTintPercent = 48;

        public ThemeGradientPreviewPanel()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // BackColor is read once here; the painted gradient reads the palette again on every
            // paint.
            this.BackColor = LocalfyThemeEngine.Current.Surface;
        }

        public void SetArtworkTintPercent(int value)
        {
            // Clamps the value, so 150 becomes 100 and -5 becomes 0.
            this.artworkTintPercent = Math.Max(0, Math.Min(100, value));
            this.Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            RenderBackground(e.Graphics, Point.Empty);
        }

        /// <summary>
        /// Paints the gradient in panel coordinates onto a Graphics whose origin is at
        /// childLocation. For a child at (20,30), the panel's (0,0) lands at (-20,-30), so the
        /// gradient lines up with the panel behind it.
        /// </summary>
        public void RenderBackground(Graphics graphics, Point childLocation)
        {
            Graphics g = graphics;
            // Saves the graphics state and restores it in finally, so the translation never
            // reaches the caller's later drawing.
            GraphicsState original = g.Save();
            try
            {
                g.TranslateTransform(-childLocation.X, -childLocation.Y);
                // The palette is read at paint time, so a theme change shows after the next
                // invalidate.
                LocalfyPalette palette = LocalfyThemeEngine.Current;
                Color sampledArtworkHue = Color.FromArgb(199, 112, 137);
                // The blend weight is artworkTintPercent / 100: 0 keeps the accent and 100 gives
                // the sampled color.
                Color artworkHue = LocalfyThemeEngine.Blend(palette.Accent, sampledArtworkHue, this.artworkTintPercent / 100f);
                LocalfyGradientPainter.FillAmbient(g, new Rectangle(0, 0, this.Width, this.Height),
                    palette.Surface, artworkHue, 0.36f, 18f, 0.88f, 0.16f);
            }
            finally { g.Restore(original); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The gradient rectangle uses Width and Height, so any resize needs a full repaint.
            this.Invalidate();
        }
    }

    /// <summary>
    /// Button that previews and selects one of three ambient gradient styles, identified by
    /// StyleId.
    /// </summary>
    internal sealed class GradientStyleButton : Control
    {
        /// <summary>
        /// A snapshot of the current palette taken at construction; RefreshThemePalette must be
        /// called after a theme change.
        /// </summary>
        private LocalfyPalette palette;
        private bool selected, hovered, pressed;
        public readonly int StyleId;

        public GradientStyleButton(int styleId, string name)
        {
            // Clamps the id to 0 to 2, so 5 becomes 2 and -1 becomes 0.
            StyleId = Math.Max(0, Math.Min(2, styleId));
            AccessibleName = name + " gradient style";
            AccessibleDescription = "Preview and select the " + name + " ambient gradient style.";
            AccessibleRole = AccessibleRole.PushButton;
            TabStop = true;
            Cursor = Cursors.Hand;
            palette = LocalfyThemeEngine.Current;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void SetSelected(bool value)
        {
            // Returns early when nothing changed, which avoids extra repaints.
            if (selected == value) return;
            selected = value;
            Invalidate();
        }
        public void RefreshThemePalette()
        {
            palette = LocalfyThemeEngine.Current;
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            pressed = false;
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                pressed = true;
                Invalidate();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }
        /// <summary>
        /// Repaints so the dotted focus rectangle appears and goes with the focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Raises Click for Space or Return, matching a mouse click, and suppresses the
                // key's character.
                OnClick(EventArgs.Empty);
                return;
            }
            base.OnKeyDown(e);
        }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle card = ClientRectangle;
            card.Inflate(-1, -1);
            // Cards under 4px are not drawn.
            if (card.Width < 4 || card.Height < 4)
            {
                return;
            }

            // Style 1 passes 0 instead of 28 for the fifth argument. Style 2 raises the next two
            // arguments from 0.72/0.12 to 0.84/0.22. StyleId is also passed through.
            LocalfyGradientPainter.FillAmbient(g, card, palette.Background, palette.Accent,
                0.32f, StyleId == 1 ? 0f : 28f, StyleId == 2 ? 0.84f : 0.72f, StyleId == 2 ? 0.22f : 0.12f, StyleId);
            using (GraphicsPath outline = UiMotion.RoundedPath(card, 7))
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(142, palette.Background)))
            using (Pen border = new Pen(selected ? palette.AccentBright : hovered ? LocalfyThemeEngine.Blend(palette.Border, palette.Accent, 0.62f) : palette.Border, selected ? 1.7f : 1f))
            {
                // A translucent layer of Background (alpha 142) over the rounded card tones down
                // the full-card gradient behind the label.
                g.FillPath(shade, outline);
                g.DrawPath(border, outline);
            }

            // Square sample with side Min(25, card height − 16): a 40px-tall card gives 24 and a
            // 60px one gives 25.
            Rectangle sample = new Rectangle(card.X + 9, card.Y + 8, Math.Min(25, card.Height - 16), Math.Min(25, card.Height - 16));
            using (GraphicsPath sampleOutline = UiMotion.RoundedPath(sample, 5))
            {
                LocalfyGradientPainter.FillAmbient(g, sample, palette.Background,
                    pressed ? palette.AccentBright : palette.Accent, 0.46f, 25f, 0.76f, 0.24f, StyleId);
                using (Pen hairline = new Pen(Color.FromArgb(100, palette.Text))) g.DrawPath(hairline, sampleOutline);
            }
            // The label runs from 8px past the sample to 6px before the card's right edge.
            Rectangle text = new Rectangle(sample.Right + 8, card.Y, Math.Max(1, card.Right - sample.Right - 14), card.Height);
            // The label strips the suffix added in the constructor, which recovers the plain style
            // name.
            TextRenderer.DrawText(g, AccessibleName.Replace(" gradient style", ""), Font, text, palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (selected)
            {
                // An 8×8 check circle in the top-right corner, with its tick drawn inside.
                Rectangle check = new Rectangle(card.Right - 17, card.Y + 5, 8, 8);
                using (SolidBrush brush = new SolidBrush(palette.Accent)) g.FillEllipse(brush, check);
                using (Pen pen = new Pen(palette.AccentText, 1.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new Point[] { new Point(check.X + 1, check.Y + 4), new Point(check.X + 3, check.Y + 6), new Point(check.X + 7, check.Y + 2) });
            }
            if (Focused)
            {
                // Dotted focus rectangle drawn 4px inside the card, as on the theme cards.
                Rectangle focus = card; focus.Inflate(-4, -4);
                using (Pen pen = new Pen(palette.AccentBright, 1f) { DashStyle = DashStyle.Dot }) g.DrawRectangle(pen, focus);
            }
        }
    }
}
