/*
 * Holds a tall content control and scrolls it by moving the control's Top, with the whole subtree
 * composited so the move repaints as one frame.
 */
using System.Windows.Forms;

namespace Veltator.Localfy
{
    // The home content canvas can be much taller than the available screen.  WS_EX_COMPOSITED
    // lets DWM buffer the nested owner-drawn children together instead of revealing a visible
    // half-drawn frame while the content is moved.
    internal sealed class HomeScrollViewport : Panel
    {
        public HomeScrollViewport()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return parameters;
            }
        }

        public void ScrollContentTo(Control content, int top)
        {
            // A null content or one already at the requested Top is ignored, so unchanged scroll
            // positions cost no repaint.
            if (content == null || content.Top == top)
            {
                return;
            }
            content.Top = top;
            // Passing true invalidates the child controls too, not just the panel.
            Invalidate(true);
        }
    }
}
