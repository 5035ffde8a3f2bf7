/*
 * Paints label text that shrinks in 0.25 pt steps, or optionally wraps, until it fits its padded
 * client area. GetFitFont measures once per text, font, size or wrap-setting change, then caches
 * both the chosen font and whether to wrap. OnPaint reads that choice to pick its draw flags.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Veltator.Localfy {
sealed class FittedMetadataLabel : Label {
  const float MinimumFontSize = 6F;
  /// <summary>
  /// Created and disposed here; null means the control's own Font is drawn.
  /// </summary>
  Font fittedFont;
  bool fitChecked;
  bool wrapWhenNeeded;
  /// <summary>
  /// Set by GetFitFont and read by OnPaint, so it is only valid after the fit call.
  /// </summary>
  bool wrapsText;

  public bool WrapWhenNeeded {
    get { return wrapWhenNeeded; }
    set {
      if (wrapWhenNeeded == value) return;
      wrapWhenNeeded = value;
      ResetFit();
      Invalidate();
    }
  }

  public FittedMetadataLabel() {
    AutoSize = false; AutoEllipsis = false; UseMnemonic = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
             ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.Transparent;
  }

  void ResetFit() { if (fittedFont != null) { fittedFont.Dispose(); fittedFont = null; } fitChecked = false; }
  Font GetFitFont(Rectangle bounds) {
    // A completed fit returns the cache; empty text or a zero-size area returns without marking
    // the fit done, so it is retried later.
    if (fitChecked || Font == null || string.IsNullOrEmpty(Text) || bounds.Width <= 0 || bounds.Height <= 0) return fittedFont ?? Font;
    fitChecked = true; wrapsText = false;
    int width = Math.Max(0, bounds.Width - 2);
    Size preferred = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    if (preferred.Width <= width && preferred.Height <= bounds.Height) return Font;
    // Wrapping starts at the full size, so long text first breaks across lines before it shrinks;
    // with a 9 pt font it tries 13 sizes down to 6 pt.
    if (wrapWhenNeeded) for (float size = Font.SizeInPoints; size >= MinimumFontSize; size -= 0.25F) {
      using (Font candidate = new Font(Font.FontFamily, size, Font.Style, GraphicsUnit.Point)) {
        preferred = TextRenderer.MeasureText(Text, candidate, new Size(width, bounds.Height), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        if (preferred.Width <= width && preferred.Height <= bounds.Height) {
          wrapsText = true;
          // Wrapping at the original size needs no new font.
          if (Math.Abs(size - Font.SizeInPoints) < 0.01F) return Font;
          fittedFont = new Font(Font.FontFamily, size, Font.Style, GraphicsUnit.Point);
          return fittedFont;
        }
      }
    }
    // This single-line fallback runs when wrapping is off or fails even at 6 pt; if nothing fits,
    // the original font is drawn and clipped.
    for (float size = Font.SizeInPoints - 0.25F; size >= MinimumFontSize; size -= 0.25F) {
      using (Font candidate = new Font(Font.FontFamily, size, Font.Style, GraphicsUnit.Point)) {
        preferred = TextRenderer.MeasureText(Text, candidate, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (preferred.Width <= width && preferred.Height <= bounds.Height) {
          fittedFont = new Font(Font.FontFamily, size, Font.Style, GraphicsUnit.Point);
          return fittedFont;
        }
      }
    }
    return Font;
  }

  protected override void OnPaintBackground(PaintEventArgs e) {
    LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Rectangle rect = ClientRectangle; rect.Inflate(-2, -1);
    // Must run before the flags below, because it sets wrapsText.
    Font font = GetFitFont(rect);
    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    if (wrapsText) flags |= TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
    else flags |= TextFormatFlags.SingleLine;
    if ((TextAlign & (ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft)) != 0)
      flags &= ~TextFormatFlags.HorizontalCenter;
    else if ((TextAlign & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
      flags |= TextFormatFlags.Right;
    else flags |= TextFormatFlags.HorizontalCenter;
    TextRenderer.DrawText(e.Graphics, Text, font, rect, ForeColor, flags);
  }
  /// <summary>
  /// Each change drops the cached fit and repaints, since this label draws its own text.
  /// </summary>
  protected override void OnTextChanged(EventArgs e) { ResetFit(); base.OnTextChanged(e); Invalidate(); }
  protected override void OnFontChanged(EventArgs e) { ResetFit(); base.OnFontChanged(e); Invalidate(); }
  protected override void OnResize(EventArgs e) { ResetFit(); base.OnResize(e); Invalidate(); }
  protected override void Dispose(bool disposing) { if (disposing) ResetFit(); base.Dispose(disposing); }
}
}
