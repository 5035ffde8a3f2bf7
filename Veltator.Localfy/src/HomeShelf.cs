/*
 * Lays a row of cards side by side and scrolls them horizontally with a quiet DarkScrollBar across
 * the bottom edge. Every change that can affect layout feeds into ArrangeCards: scroll value
 * changes, resizes, Configure, AddCard and ClearCards. It sums the card widths and gaps for the
 * content length, positions the bar and places each card at its running x offset minus the scroll
 * value. The shelf also paints an accent-tinted ambient gradient, which child controls can
 * reproduce through RenderBackground.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class HomeShelf : Panel, ILocalfyGradientSurface
    {
        private readonly DarkScrollBar scrollBar = new DarkScrollBar(Orientation.Horizontal, true);
        private readonly List<Control> cards = new List<Control>();
        /// <summary>
        /// Gap in pixels between neighbouring cards; it is counted once per pair, not after the
        /// last card.
        /// </summary>
        private int gap = 14;
        private int barHeight = 8;

        public HomeShelf()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = LocalfyThemeEngine.Current.Background;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            scrollBar.ValueChanged += (_, __) => ArrangeCards();
            Controls.Add(scrollBar);
            scrollBar.BringToFront();
            Resize += (_, __) => ArrangeCards();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            RenderBackground(e.Graphics, Point.Empty);
        }

        public void RenderBackground(Graphics graphics, Point childLocation)
        {
            GraphicsState state = graphics.Save();
            try
            {
                // Shifting by the child's location lets a child paint the same gradient region
                // that lies behind it, so its background lines up with the shelf.
                graphics.TranslateTransform(-childLocation.X, -childLocation.Y);
                LocalfyGradientPainter.FillAmbient(graphics, ClientRectangle,
                    LocalfyThemeEngine.Current.Background,
                    LocalfyThemeEngine.Current.Accent, 0.07f,
                    0f, 0.86f, 0.36f);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        public void Configure(int cardGap, int scrollbarHeight)
        {
            // Gap is kept non-negative and the bar at least 6 px tall.
            gap = Math.Max(0, cardGap);
            barHeight = Math.Max(6, scrollbarHeight);
            ArrangeCards();
        }

        public void ClearCards(Action<Control> disposeArtwork)
        {
            SuspendLayout();
            // Iterates over a snapshot because each card is removed from Controls inside the loop;
            // the callback runs before Dispose so the caller can release the card's artwork first.
            foreach (Control card in cards.ToArray())
            {
                Controls.Remove(card);
                if (disposeArtwork != null) disposeArtwork(card);
                card.Dispose();
            }
            cards.Clear();
            ResumeLayout(false);
            ArrangeCards();
        }

        public void AddCard(Control card)
        {
            cards.Add(card);
            Controls.Add(card);
            // The new card goes to the front, and ArrangeCards then brings the scroll bar back
            // above every card.
            card.BringToFront();
            ArrangeCards();
        }

        private void ArrangeCards()
        {
            if (scrollBar == null || IsDisposed) return;

            // Example: three 160 px cards with gap 14 give 480 + 2·14 = 508.
            int contentWidth = cards.Count == 0 ? 0 : cards.Sum(c => c.Width) + Math.Max(0, cards.Count - 1) * gap;
            // The bar overlays the bottom barHeight pixels of the shelf; cards are placed at y 0
            // and are not shortened to make room for it.
            scrollBar.Bounds = new Rectangle(0, Math.Max(0, ClientSize.Height - barHeight), ClientSize.Width, barHeight);
            scrollBar.SetMetrics(contentWidth, Math.Max(1, ClientSize.Width));

            // Cards start at minus the scroll value, so Value 100 puts the first card's left edge
            // 100 px off the left side.
            int x = -scrollBar.Value;
            bool moved = false;
            SuspendLayout();
            try
            {
                foreach (Control card in cards)
                {
                    Point location = new Point(x, 0);
                    if (card.Location != location)
                    {
                        card.Location = location;
                        moved = true;
                    }
                    x += card.Width + gap;
                }
            }
            finally
            {
                ResumeLayout(false);
            }
            scrollBar.BringToFront();
            // Repaints children only when at least one card actually moved.
            if (moved) Invalidate(true);
        }
    }
}
