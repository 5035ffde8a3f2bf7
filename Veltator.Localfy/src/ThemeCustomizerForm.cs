/*
 * Dialog for the appearance settings: theme card, custom accent, gradient style, gradient
 * intensity and artwork tint. Every change is handed at once to the preview callback, which
 * applies it to the theme engine and restyles the main window; the dialog then restyles itself
 * from the engine too. The dialog saves nothing: the caller reads the five result properties on OK
 * and restores its own captured values on any other result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class ThemeCustomizerForm : Form
    {
        private readonly Action<string, string, int, int, int> preview;
        private readonly List<ThemeSwatchButton> swatches = new List<ThemeSwatchButton>();
        private readonly List<GradientStyleButton> styleButtons = new List<GradientStyleButton>();
        private readonly TextBox accentBox = new LocalfyTextBox();
        private readonly TrackBar intensityBar = new TrackBar();
        private readonly TrackBar tintBar = new TrackBar();
        private readonly Label intensityValue = new Label();
        private readonly Label tintValue = new Label();
        private readonly ThemeGradientPreviewPanel previewPanel = new ThemeGradientPreviewPanel();
        /// <summary>
        /// Set while the constructor fills the controls, so their change events do not call the
        /// preview with the values the caller already applied.
        /// </summary>
        private bool loading = true;

        public string ThemeId { get; private set; }
        /// <summary>
        /// "#RRGGBB", or "" for the theme's own accent.
        /// </summary>
        public string AccentHex { get; private set; }
        public int GradientIntensity { get; private set; }
        public int ArtworkTintPercent { get; private set; }
        public int GradientStyle { get; private set; }

        public ThemeCustomizerForm(string themeId, string accentHex, int gradientIntensity, int artworkTint, int gradientStyle, Action<string, string, int, int, int> preview)
        {
            this.preview = preview;
            // The same ranges the catalog is normalised to.
            ThemeId = LocalfyThemeEngine.NormalizeThemeId(themeId);
            AccentHex = LocalfyThemeEngine.NormalizeAccentHex(accentHex);
            // Clamping keeps each value inside the range of the control that shows it. Intensity
            // is capped at 150 and tint at 100, the same maxima ConfigureBar gives the track bars,
            // because TrackBar throws when Value is set outside Minimum to Maximum. For example,
            // 180 becomes 150 and -5 becomes 0.
            GradientIntensity = Math.Max(0, Math.Min(150, gradientIntensity));
            ArtworkTintPercent = Math.Max(0, Math.Min(100, artworkTint));
            GradientStyle = Math.Max(0, Math.Min(2, gradientStyle));

            AutoScaleDimensions = new SizeF(96F, 96F);
            // The palette is read once here for the starting colours. After a change, ApplyChange
            // restyles the controls through ThemeControlRefresh instead.
            LocalfyPalette theme = LocalfyThemeEngine.Current;
            Text = "Customize theme";
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Dialog;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 600);
            // Every location and size in this constructor is written for 96 DPI, and Dpi scaling
            // enlarges them on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = theme.Background;
            ForeColor = theme.Text;
            Font = new Font("Segoe UI", 9F);
            // WindowChrome waits for the handle to exist before asking DWM, so calling it here
            // does not create the window early.
            WindowChrome.UseDarkTitleBar(this);

            Controls.Add(new Label { Text = "Customize theme", Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = theme.Text, AutoSize = true, Location = new Point(22, 16) });
            Controls.Add(new Label { Text = "Changes show at once. Save keeps them; Cancel returns to the previous look.", ForeColor = theme.Muted, AutoSize = false, AutoEllipsis = true, Size = new Size(592, 20), Location = new Point(24, 52) });

            // Theme cards: three per row, 186 x 58 on a 196 x 68 grid.
            Controls.Add(SectionLabel("THEME", 86));
            string[][] themes = LocalfyThemeEngine.ThemeList();
            for (int i = 0; i < themes.Length; i++)
            {
                // Row i / 3 and column i % 3 place each card. For example, card 4 sits in column 1
                // and row 1, at (222, 174).
                ThemeSwatchButton swatch = new ThemeSwatchButton(themes[i][0], themes[i][1])
                {
                    Location = new Point(24 + (i % 3) * 198, 106 + (i / 3) * 68),
                    Size = new Size(186, 58),
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold)
                };
                swatch.SetPalette(AccentHex);
                // The swatch is declared inside the loop, so each handler reads its own card's
                // ThemeId.
                swatch.Click += delegate { ThemeId = swatch.ThemeId; ApplyChange(); };
                swatches.Add(swatch);
                Controls.Add(swatch);
            }
            // This moves y below the last row of cards, rounding a partial row up. With 7 themes
            // there are 3 rows, so y = 106 + 204 + 4 = 314. With 3 themes there is 1 row, so y =
            // 178.
            int y = 106 + (themes.Length + 2) / 3 * 68 + 4;

            Controls.Add(SectionLabel("ACCENT", y));
            accentBox.Location = new Point(24, y + 22);
            accentBox.Size = new Size(150, 27);
            // Seven characters are exactly "#RRGGBB".
            accentBox.MaxLength = 7;
            accentBox.BackColor = theme.Panel;
            accentBox.ForeColor = theme.Text;
            accentBox.BorderStyle = BorderStyle.FixedSingle;
            accentBox.AccessibleName = "Custom accent colour as #RRGGBB; leave empty for the theme accent";
            accentBox.Text = AccentHex;
            // Half-typed values are ignored until they form a colour; an empty box means the
            // theme's own accent.
            accentBox.TextChanged += delegate
            {
                string normalized = LocalfyThemeEngine.NormalizeAccentHex(accentBox.Text);
                // Text that normalises to empty while the box is not blank counts as unfinished
                // and is ignored, so the last valid accent stays in effect. Only a blank box sends
                // "".
                if (normalized.Length == 0 && accentBox.Text.Trim().Length > 0) return;
                // This skips the preview call and the restyle when the typed text gives the accent
                // already in effect.
                if (normalized == AccentHex) return;
                AccentHex = normalized;
                ApplyChange();
            };
            Controls.Add(accentBox);
            y += 66;

            Controls.Add(SectionLabel("GRADIENT STYLE", y));
            for (int i = 0; i < LocalfyThemeEngine.GradientStyleNames.Length; i++)
            {
                // Each style button's StyleId is its index in GradientStyleNames, and buttons go
                // into 198-pixel columns like the theme cards.
                GradientStyleButton styleButton = new GradientStyleButton(i, LocalfyThemeEngine.GradientStyleNames[i])
                {
                    Location = new Point(24 + i * 198, y + 20),
                    Size = new Size(186, 42)
                };
                styleButton.Click += delegate { GradientStyle = styleButton.StyleId; ApplyChange(); };
                styleButtons.Add(styleButton);
                Controls.Add(styleButton);
            }
            y += 74;

            Controls.Add(SectionLabel("GRADIENT INTENSITY", y));
            // The tint controls form a second column starting at x 334, beside the intensity
            // controls at x 24.
            Controls.Add(SectionLabel("ARTWORK TINT", y, 334));
            // These labels show the current percentage at the right end of each column.
            // UpdateControls rewrites them.
            intensityValue.Location = new Point(244, y); intensityValue.Size = new Size(70, 18);
            tintValue.Location = new Point(546, y); tintValue.Size = new Size(70, 18);
            foreach (Label value in new[] { intensityValue, tintValue })
            {
                value.TextAlign = ContentAlignment.MiddleRight;
                value.ForeColor = theme.TextSecondary;
                Controls.Add(value);
            }
            ConfigureBar(intensityBar, "Gradient intensity", 150, GradientIntensity, new Point(18, y + 20));
            ConfigureBar(tintBar, "Artwork tint", 100, ArtworkTintPercent, new Point(328, y + 20));
            // The handlers are attached after ConfigureBar has set the starting values, so those
            // assignments reach no handler.
            intensityBar.ValueChanged += delegate { GradientIntensity = intensityBar.Value; ApplyChange(); };
            tintBar.ValueChanged += delegate { ArtworkTintPercent = tintBar.Value; ApplyChange(); };
            y += 72;

            previewPanel.Location = new Point(24, y);
            // The preview fills the height left above the buttons at 552, but never less than 40.
            // With 3 themes, y is 390 here and the height is 148. With 7 themes, y is 526 and the
            // 40-pixel floor applies.
            previewPanel.Size = new Size(592, Math.Max(40, 538 - y));
            previewPanel.AccessibleName = "Gradient preview";
            Controls.Add(previewPanel);

            MotionButton cancel = DialogButton("Cancel", false, new Point(414, 552), new Size(96, 34));
            // Each button's DialogResult closes the modal dialog with that result. Because the
            // dialog saves nothing, the caller decides what to keep.
            cancel.DialogResult = DialogResult.Cancel;
            MotionButton save = DialogButton("Save", true, new Point(520, 552), new Size(96, 34));
            save.DialogResult = DialogResult.OK;
            Controls.Add(cancel);
            Controls.Add(save);
            // Enter acts as Save and Escape acts as Cancel.
            AcceptButton = save;
            CancelButton = cancel;

            // This marks the selected card and style and fills in the percentage labels once. Then
            // clearing loading lets later events reach ApplyChange.
            UpdateControls();
            loading = false;
        }

        private static Label SectionLabel(string text, int y, int x = 24)
        {
            // Section labels take the palette that is current when they are created.
            return new Label { Text = text, Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(x, y) };
        }

        private static MotionButton DialogButton(string text, bool primary, Point location, Size size)
        {
            MotionButton button = new MotionButton(text, primary, false, false) { AccessibleName = text, Location = location, Size = size };
            // The primary button is drawn in accent colours and the other in surface colours.
            button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface,
                primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text);
            return button;
        }

        private void ConfigureBar(TrackBar bar, string name, int maximum, int value, Point location)
        {
            bar.Minimum = 0;
            bar.Maximum = maximum;
            bar.TickStyle = TickStyle.None;
            bar.SmallChange = 1;
            bar.LargeChange = 10;
            // Value is set after Maximum, so values up to the new maximum are accepted.
            bar.Value = value;
            bar.Location = location;
            bar.Size = new Size(298, 32);
            bar.BackColor = LocalfyThemeEngine.Current.Background;
            bar.AccessibleName = name;
            Controls.Add(bar);
        }

        /// <summary>
        /// Hands the full set of values to the preview callback, then restyles this dialog from
        /// the palette the callback made current.
        /// </summary>
        private void ApplyChange()
        {
            // During construction, events raised by filling the controls stop here.
            if (loading) return;
            // All five values are sent on every call, whichever control changed. If preview is
            // null, the steps below restyle from the unchanged current palette.
            if (preview != null) preview(ThemeId, AccentHex, GradientIntensity, ArtworkTintPercent, GradientStyle);
            // First the colours of all controls are refreshed. Then UpdateControls restores the
            // selection state and texts. Then Invalidate(true) repaints every child, so the cards
            // and the preview panel draw with the new colours.
            ThemeControlRefresh.Apply(this);
            UpdateControls();
            Invalidate(true);
        }

        private void UpdateControls()
        {
            foreach (ThemeSwatchButton swatch in swatches)
            {
                // Each card is given the custom accent again, so it redraws after the accent
                // changes.
                swatch.SetPalette(AccentHex);
                swatch.SetSelected(swatch.ThemeId == ThemeId);
            }
            foreach (GradientStyleButton styleButton in styleButtons) styleButton.SetSelected(styleButton.StyleId == GradientStyle);
            intensityValue.Text = GradientIntensity + "%";
            tintValue.Text = ArtworkTintPercent + "%";
            // The preview panel receives the tint directly; the gradient colours reach it through
            // the restyle in ApplyChange.
            previewPanel.SetArtworkTintPercent(ArtworkTintPercent);
        }
    }
}
