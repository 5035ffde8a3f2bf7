/*
 * Produces the application's mark as a bitmap, as a paintable control, or directly onto any
 * Graphics, and supplies theme colours to menu renderers. Drawing uses a 32-unit grid scaled to
 * the largest centred square in the bounds, so the same shapes appear at any size. Colours come
 * from the current theme whenever a drawing or getter runs, so a theme change shows on the next
 * paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    /// <summary>
    /// Localfy's brand mark is rendered by code so every installer, shortcut and title bar
    /// uses the same design.
    /// </summary>
    internal static class LocalfyBranding
    {
        public static Bitmap CreateMark(int size)
        {
            // Sizes below 1 are raised to 1 px; the 32-bit ARGB format keeps the pixels outside
            // the rounded tile transparent.
            Bitmap bitmap = new Bitmap(Math.Max(1, size), Math.Max(1, size), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                DrawMark(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            return bitmap;
        }

        public static void DrawMark(Graphics graphics, Rectangle bounds)
        {
            float side = Math.Max(1f, Math.Min(bounds.Width, bounds.Height));
            // One unit is 1/32 of the square's side; a 64 px mark gives unit 2, a 14 px corner
            // radius and 5.4 px strokes.
            float unit = side / 32f;
            // Centres the square in non-square bounds, leaving the extra space equally on both
            // sides.
            float x = bounds.X + (bounds.Width - side) / 2f;
            float y = bounds.Y + (bounds.Height - side) / 2f;
            // Anti-aliasing is set on the caller's Graphics and is not restored afterwards.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (GraphicsPath tile = new GraphicsPath())
            using (SolidBrush tileBrush = new SolidBrush(LocalfyThemeEngine.Current.Panel))
            {
                float radius = 7f * unit;
                float diameter = radius * 2f;
                tile.AddArc(x, y, diameter, diameter, 180, 90);
                tile.AddArc(x + side - diameter, y, diameter, diameter, 270, 90);
                tile.AddArc(x + side - diameter, y + side - diameter, diameter, diameter, 0, 90);
                tile.AddArc(x, y + side - diameter, diameter, diameter, 90, 90);
                tile.CloseFigure();
                graphics.FillPath(tileBrush, tile);
            }

            using (Pen white = new Pen(Color.FromArgb(235, 241, 248), 2.7f * unit))
            using (Pen accent = new Pen(LocalfyThemeEngine.Current.AccentBright, 2.7f * unit))
            {
                // Round caps extend each stroke by half its width beyond its endpoints.
                white.StartCap = white.EndCap = LineCap.Round;
                accent.StartCap = accent.EndCap = LineCap.Round;
                // The first two strokes form an L shape, a vertical line and a foot along its
                // bottom; the next three are vertical bars of differing heights sharing the
                // baseline at 22 units.
                graphics.DrawLine(white, x + 8f * unit, y + 7f * unit, x + 8f * unit, y + 24f * unit);
                graphics.DrawLine(white, x + 8f * unit, y + 24f * unit, x + 14f * unit, y + 24f * unit);
                graphics.DrawLine(accent, x + 17f * unit, y + 22f * unit, x + 17f * unit, y + 16f * unit);
                graphics.DrawLine(accent, x + 21f * unit, y + 22f * unit, x + 21f * unit, y + 11f * unit);
                graphics.DrawLine(accent, x + 25f * unit, y + 22f * unit, x + 25f * unit, y + 14f * unit);
            }
        }
    }

    internal sealed class LocalfyBrandMark : Control
    {
        public LocalfyBrandMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = false;
        }

        /// <summary>
        /// Background painting is skipped, so only the mark itself is drawn in this control.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            LocalfyBranding.DrawMark(e.Graphics, ClientRectangle);
        }
    }

    /// <summary>
    /// Each getter reads the current theme when the renderer asks for it, so open menus follow
    /// theme changes without rebuilding the table.
    /// </summary>
    internal sealed class DarkMenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return LocalfyThemeEngine.Current.Panel; } }
        public override Color MenuBorder { get { return LocalfyThemeEngine.Current.Border; } }
        public override Color MenuItemSelected { get { return LocalfyThemeEngine.Current.SelectionSurface; } }
        public override Color MenuItemBorder { get { return LocalfyThemeEngine.Current.SelectionSurface; } }
        /// <summary>
        /// All three margin gradient stops return the panel colour, which turns the image margin
        /// into a flat fill.
        /// </summary>
        public override Color ImageMarginGradientBegin { get { return LocalfyThemeEngine.Current.Panel; } }
        public override Color ImageMarginGradientMiddle { get { return LocalfyThemeEngine.Current.Panel; } }
        public override Color ImageMarginGradientEnd { get { return LocalfyThemeEngine.Current.Panel; } }
    }
}
