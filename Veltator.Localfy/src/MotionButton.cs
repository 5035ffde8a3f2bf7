/*
 * Draws a flat, rounded button whose fill colour eases toward a colour chosen by its state (hover,
 * press, enabled, selection, theme). Every state change calls CurrentTarget to pick the colour and
 * AnimateTo to start a timer-driven blend from the colour currently painted. OnPaint reads only
 * paintedColor, so a fill never jumps when a new change arrives mid-fade. Text that does not fit
 * is measured once per text, font or size change into a smaller cached font that the button owns
 * and disposes. A focus ring appears only after keyboard use, and square buttons force equal width
 * and height in SetBoundsCore.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy {
sealed class MotionButton : Button {
  /// <summary>
  /// With the 16 ms timer interval this gives about eight ticks per transition; progress is read
  /// from the clock, so late ticks shorten the fade rather than stretch it.
  /// </summary>
  const int TransitionDurationMs = 125;
  readonly bool iconButton;
  readonly bool primary;
  readonly bool keepSquare;
  static Color ButtonAccent { get { return LocalfyThemeEngine.Current.Accent; } }
  static Color ButtonSurface { get { return LocalfyThemeEngine.Current.Surface; } }
  static Color ButtonMuted { get { return LocalfyThemeEngine.Current.Muted; } }
  readonly Timer transitionTimer = new Timer();
  Color baseBackColor;
  Color baseForeColor;
  Color fromColor;
  Color targetColor;
  /// <summary>
  /// The colour actually drawn; every transition starts from it, so a state change mid-fade
  /// continues from what is on screen.
  /// </summary>
  Color paintedColor;
  DateTime transitionStarted;
  bool hovered;
  bool pressed;
  bool selected;
  /// <summary>
  /// True while focus came from a left click; keyboard input or losing focus clears it, so the
  /// focus ring only follows keyboard use.
  /// </summary>
  bool mouseFocused;
  bool outlined;
  bool transparentWhenIdle;
  /// <summary>
  /// Owned by this button and disposed on reset; null with fittedTextFontChecked true means Font
  /// itself is drawn, either because it fits or because no size down to 7 pt does.
  /// </summary>
  Font fittedTextFont;
  bool fittedTextFontChecked;

  public MotionButton(string text, bool primary, bool iconButton, bool keepSquare) {
    this.primary = primary;
    this.iconButton = iconButton;
    this.keepSquare = keepSquare;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    FlatStyle = FlatStyle.Flat;
    FlatAppearance.BorderSize = 0;
    FlatAppearance.BorderColor = LocalfyThemeEngine.Current.Background;
    UseVisualStyleBackColor = false;
    Text = text;
    AccessibleRole = AccessibleRole.PushButton;
    Cursor = Cursors.Hand;
    TabStop = true;
    Font = iconButton ? new Font("Segoe MDL2 Assets", 13F) : new Font("Segoe UI", 8.5F, FontStyle.Bold);
    baseBackColor = primary ? ButtonAccent : ButtonSurface;
    baseForeColor = primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text;
    BackColor = baseBackColor;
    ForeColor = baseForeColor;
    paintedColor = baseBackColor;
    transitionTimer.Interval = 16;
    transitionTimer.Tick += OnTransitionTick;
  }

  public void SetBaseStyle(Color backColor, Color foreColor) {
    baseBackColor = backColor;
    baseForeColor = foreColor;
    ForeColor = foreColor;
    AnimateTo(CurrentTarget());
    Invalidate();
  }

  public void RefreshThemePalette() {
    baseBackColor = LocalfyThemeEngine.MapPreviousColor(baseBackColor);
    baseForeColor = LocalfyThemeEngine.MapPreviousColor(baseForeColor);
    BackColor = baseBackColor;
    ForeColor = baseForeColor;
    paintedColor = baseBackColor;
    // Collapsing the transition endpoints onto the remapped base means AnimateTo starts from the
    // new theme colour instead of fading from an old-theme one.
    fromColor = targetColor = paintedColor;
    AnimateTo(CurrentTarget());
    Invalidate();
  }

  public void SetSelected(bool value) {
    selected = value;
    // Deselecting restores default base colours only for icon buttons; other buttons keep the base
    // colours they had.
    if (value) {
      baseBackColor = LocalfyThemeEngine.Current.AccentSurface;
      baseForeColor = LocalfyThemeEngine.Current.AccentBright;
      ForeColor = baseForeColor;
    } else if (iconButton) {
      baseBackColor = primary ? ButtonAccent : LocalfyThemeEngine.Current.Panel;
      baseForeColor = primary ? LocalfyThemeEngine.Current.AccentText : ButtonMuted;
      ForeColor = baseForeColor;
    }
    AnimateTo(CurrentTarget());
    Invalidate();
  }

  public void SetOutlined(bool value) {
    outlined = value;
    Invalidate();
  }

  public void SetTransparentWhenIdle(bool value) {
    transparentWhenIdle = value;
    Invalidate();
  }

  void ResetFittedTextFont() {
    if (fittedTextFont != null) {
      fittedTextFont.Dispose();
      fittedTextFont = null;
    }
    fittedTextFontChecked = false;
  }

  Font GetFittedTextFont(Rectangle bounds) {
    // Icon glyphs are never shrunk; this early return also leaves the cache unchecked, so empty
    // text or an unsized control is retried on the next paint.
    if (iconButton || string.IsNullOrEmpty(Text) || Font == null || bounds.Width <= 0 || bounds.Height <= 0) return Font;
    if (fittedTextFontChecked) return fittedTextFont ?? Font;

    fittedTextFontChecked = true;
    const TextFormatFlags measureFlags = TextFormatFlags.NoPrefix |
      TextFormatFlags.SingleLine |
      TextFormatFlags.NoPadding;
    int availableWidth = Math.Max(0, bounds.Width - 2);
    Size preferred = TextRenderer.MeasureText(
      Text, Font, new Size(int.MaxValue, int.MaxValue), measureFlags);
    if (preferred.Width <= availableWidth && preferred.Height <= bounds.Height) return Font;

    const float minimumSize = 7F;
    const float stepSize = 0.25F;
    // From the default 8.5 pt bold font this tries 8.25, 8.0, 7.75, 7.5, 7.25 and 7.0 pt and keeps
    // the first size that fits on one line; each candidate is disposed, so the winner is created
    // again to outlive the using block.
    for (float size = Font.SizeInPoints - stepSize; size >= minimumSize; size -= stepSize) {
      using (Font candidate = new Font(Font.FontFamily, size, Font.Style,
          GraphicsUnit.Point)) {
        preferred = TextRenderer.MeasureText(
          Text, candidate, new Size(int.MaxValue, int.MaxValue), measureFlags);
        if (preferred.Width <= availableWidth && preferred.Height <= bounds.Height) {
          fittedTextFont = new Font(Font.FontFamily, size, Font.Style,
            GraphicsUnit.Point);
          return fittedTextFont;
        }
      }
    }
    // Nothing fits even at 7 pt: the original font is drawn and clipped, and later paints return
    // it without measuring.
    return Font;
  }

  protected override void OnTextChanged(EventArgs e) {
    base.OnTextChanged(e);
    ResetFittedTextFont();
  }

  protected override void OnFontChanged(EventArgs e) {
    base.OnFontChanged(e);
    ResetFittedTextFont();
  }

  protected override void OnResize(EventArgs e) {
    // The reset runs before the base handler; ResizeRedraw then repaints, and that paint measures
    // against the new size.
    ResetFittedTextFont();
    base.OnResize(e);
  }

  /// <summary>
  /// Priority is disabled, then pressed, then hovered, then idle, so a disabled button ignores the
  /// mouse; primary buttons use their own mixing factors and hover partner colour.
  /// </summary>
  Color CurrentTarget() {
    if (!Enabled) return UiMotion.Blend(baseBackColor, LocalfyThemeEngine.Current.Background, primary ? 0.84F : 0.34F);
    if (pressed) return UiMotion.Blend(baseBackColor, Color.Black, primary ? 0.20F : 0.34F);
    if (hovered) return UiMotion.Blend(baseBackColor, primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.ScrollThumb, primary ? 0.13F : 0.24F);
    return baseBackColor;
  }

  void AnimateTo(Color color) {
    targetColor = color;
    fromColor = paintedColor;
    transitionStarted = DateTime.UtcNow;
    // Jumps straight to the target when motion is off, nothing changes, or the control has no
    // handle or is hidden, since timer ticks would then show nothing.
    if (!UiMotion.Enabled || fromColor == targetColor || !IsHandleCreated || !Visible) {
      transitionTimer.Stop();
      paintedColor = targetColor;
      Invalidate();
      return;
    }
    transitionTimer.Start();
  }

  void OnTransitionTick(object sender, EventArgs e) {
    double elapsed = DateTime.UtcNow.Subtract(transitionStarted).TotalMilliseconds;
    float progress = (float)(elapsed / TransitionDurationMs);
    if (progress >= 1F) {
      paintedColor = targetColor;
      transitionTimer.Stop();
    } else {
      paintedColor = UiMotion.Blend(fromColor, targetColor, UiMotion.EaseOut(progress));
    }
    Invalidate();
  }

  protected override void OnMouseEnter(EventArgs e) {
    base.OnMouseEnter(e);
    hovered = true;
    AnimateTo(CurrentTarget());
  }

  protected override void OnMouseLeave(EventArgs e) {
    base.OnMouseLeave(e);
    hovered = false;
    pressed = false;
    AnimateTo(CurrentTarget());
  }

  protected override void OnMouseDown(MouseEventArgs e) {
    // The flags are set before base handling and Focus, so the repaint caused by gaining focus
    // already sees mouseFocused and draws no ring.
    if (e.Button == MouseButtons.Left) { mouseFocused = true; pressed = true; }
    base.OnMouseDown(e);
    if (e.Button == MouseButtons.Left) { Focus(); AnimateTo(CurrentTarget()); }
  }

  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    pressed = false;
    AnimateTo(CurrentTarget());
  }

  protected override void OnKeyDown(KeyEventArgs e) {
    mouseFocused = false;
    base.OnKeyDown(e);
    Invalidate();
  }

  protected override void OnEnabledChanged(EventArgs e) {
    base.OnEnabledChanged(e);
    AnimateTo(CurrentTarget());
    Invalidate();
  }

  protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

  protected override void OnLostFocus(EventArgs e) {
    base.OnLostFocus(e);
    mouseFocused = false;
    Invalidate();
  }

  protected override void OnBackColorChanged(EventArgs e) {
    base.OnBackColorChanged(e);
    // Before the handle exists the constructor owns the base colours; afterwards an outside
    // BackColor assignment becomes the new base and shows at once without fading.
    if (IsHandleCreated) { transitionTimer.Stop(); baseBackColor = BackColor; paintedColor = BackColor; }
  }

  protected override void OnForeColorChanged(EventArgs e) {
    base.OnForeColorChanged(e);
    if (IsHandleCreated) baseForeColor = ForeColor;
  }

  static void DrawFavoriteIcon(Graphics graphics, Rectangle bounds, Color color, bool filled) {
    // The heart is drawn in a 24-unit box scaled to 82% of the shorter side and centred; for a
    // 32×32 client area size is 26.24, scale about 1.09, offset 2.88 and the outline pen 1.64
    // wide, never under 1.25.
    float size = Math.Min(bounds.Width, bounds.Height) * 0.82F;
    if (size < 2F) return;
    const double sourceSize = 24.0;
    float penWidth = Math.Max(1.25F, size / 16F);
    float scale = (float)(size / sourceSize);
    float left = bounds.Left + (bounds.Width - size) / 2F;
    float top = bounds.Top + (bounds.Height - size) / 2F;
    // Saving and restoring the state keeps this antialiasing change from leaking into the rest of
    // OnPaint.
    GraphicsState state = graphics.Save();
    try {
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using (GraphicsPath path = new GraphicsPath()) {
        using (Matrix transform = new Matrix(scale, 0F, 0F, scale, left, top)) {
          path.AddBezier(12F, 21F, 10F, 19F, 2F, 13F, 2F, 8F);
          path.AddBezier(2F, 8F, 2F, 2F, 9F, 1F, 12F, 6F);
          path.AddBezier(12F, 6F, 15F, 1F, 22F, 2F, 22F, 8F);
          path.AddBezier(22F, 8F, 22F, 13F, 14F, 19F, 12F, 21F);
          path.CloseFigure();
          path.Transform(transform);
          if (filled) {
            using (SolidBrush brush = new SolidBrush(color)) graphics.FillPath(brush, path);
          } else {
            using (Pen pen = new Pen(color, penWidth)) {
              pen.LineJoin = LineJoin.Round;
              graphics.DrawPath(pen, path);
            }
          }
        }
      }
    } finally {
      graphics.Restore(state);
    }
  }

  protected override void OnPaintBackground(PaintEventArgs e) {
    LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
  }

  protected override void OnPaint(PaintEventArgs e) {
    LocalfyGradientPainter.PaintParentBackground(this, e.Graphics);
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    const int inset = 1;
    const int borderWidth = 1;
    // One pixel of inset on each side plus one for the border: a 100×32 button yields a 97×29
    // shape at (1,1).
    Rectangle rect = new Rectangle(inset, inset, Math.Max(0, Width - inset * 2 - borderWidth), Math.Max(0, Height - inset * 2 - borderWidth));
    if (rect.Width > 0 && rect.Height > 0) {
      bool paintFill = !transparentWhenIdle || hovered || pressed || selected;
      // Square buttons use a quarter of the height clamped to 3–9 (7 for a 29-pixel shape), icon
      // buttons a third capped at 10 (9), text buttons a fixed 7.
      using (GraphicsPath path = UiMotion.RoundedPath(rect, keepSquare ? Math.Min(9, Math.Max(3, rect.Height / 4)) : (iconButton ? Math.Min(10, rect.Height / 3) : 7))) {
        // Only an enabled, unselected primary fill gets a left-to-right gradient toward
        // AccentBright, weaker while pressed; other visible states use a solid paintedColor fill.
        if (paintFill && primary && Enabled && !selected) {
          Color end = LocalfyThemeEngine.Blend(paintedColor, LocalfyThemeEngine.Current.AccentBright, pressed ? 0.05F : 0.16F);
          using (LinearGradientBrush brush = new LinearGradientBrush(rect, paintedColor, end, 0F)) e.Graphics.FillPath(brush, path);
        } else if (paintFill) {
          using (SolidBrush brush = new SolidBrush(paintedColor)) e.Graphics.FillPath(brush, path);
        }
      }
      // The outline obeys the same idle-transparency rule as the fill and turns to the accent on
      // hover; non-square buttons use radius 7 here.
      if (outlined && (!transparentWhenIdle || hovered || pressed || selected)) {
        Color borderColor = hovered ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Border;
        using (Pen pen = new Pen(borderColor))
        using (GraphicsPath path = keepSquare ? UiMotion.RoundedPath(rect, Math.Min(9, Math.Max(3, rect.Height / 4))) : UiMotion.RoundedPath(rect, 7))
          e.Graphics.DrawPath(pen, path);
      }
    }
    Color foreColor = Enabled ? baseForeColor : LocalfyThemeEngine.Current.MutedStrong;
    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    if (iconButton) flags |= TextFormatFlags.HorizontalCenter;
    else if ((TextAlign & (ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft)) != 0) flags &= ~TextFormatFlags.HorizontalCenter;
    else if ((TextAlign & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0) flags |= TextFormatFlags.Right;
    else flags |= TextFormatFlags.HorizontalCenter;
    // The fitted font is measured against this same padded rectangle, 5 pixels in horizontally and
    // 2 vertically.
    Rectangle textBounds = ClientRectangle; textBounds.Inflate(-5, -2);
    // These two glyph codes are replaced by the vector heart drawn over the whole client area,
    // filled only for the second code.
    if (iconButton && (Text == "\uE00B" || Text == "\uEB52")) {
      DrawFavoriteIcon(e.Graphics, ClientRectangle, foreColor, Text == "\uEB52");
    } else {
      TextRenderer.DrawText(e.Graphics, Text, GetFittedTextFont(textBounds), textBounds, foreColor,
        flags | TextFormatFlags.PreserveGraphicsClipping);
    }
    // The semi-transparent ring appears only for keyboard focus on an enabled tab stop, 3 pixels
    // inside the edge.
    if (Focused && TabStop && Enabled && !mouseFocused) {
      using (Pen pen = new Pen(Color.FromArgb(150, 211, 225, 243))) {
        Rectangle focus = new Rectangle(3, 3, Math.Max(0, Width - 7), Math.Max(0, Height - 7));
        if (keepSquare) using (GraphicsPath path = UiMotion.RoundedPath(focus, Math.Min(8, Math.Max(3, focus.Height / 4)))) e.Graphics.DrawPath(pen, path);
        else using (GraphicsPath path = UiMotion.RoundedPath(focus, 5)) e.Graphics.DrawPath(pen, path);
      }
    }
  }

  protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
    if (keepSquare && width != height) {
      // When only one dimension is specified that one wins; otherwise the smaller is used, so
      // 40×32 becomes 32×32, and the side is never below 1.
      int square = (specified & BoundsSpecified.Width) != 0 && (specified & BoundsSpecified.Height) == 0 ? width : ((specified & BoundsSpecified.Height) != 0 && (specified & BoundsSpecified.Width) == 0 ? height : Math.Min(width, height));
      width = height = Math.Max(1, square);
    }
    base.SetBoundsCore(x, y, width, height, specified);
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      // The timer stops before disposal, and the fitted font this button created is released.
      transitionTimer.Stop();
      transitionTimer.Dispose();
      ResetFittedTextFont();
    }
    base.Dispose(disposing);
  }
}
}
