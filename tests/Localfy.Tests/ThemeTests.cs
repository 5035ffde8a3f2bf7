/*
 * Each test gets a fresh instance, so the constructor and Dispose reset the shared engine before
 * and after every test. Palettes are compared with ToArgb, which compares colours by their channel
 * values alone. Clicks on owner-drawn controls are simulated by invoking Control.OnClick through
 * reflection. The recursive AllControls walk finds controls inside the customizer by type and by a
 * text or id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Theme engine rules, the restyling walk after a theme switch, and the customizer's live
    /// preview as MainForm.OpenThemeCustomizer wires it. The engine is global, so every test
    /// returns it to the default theme.
    /// </summary>
    public class ThemeTests : IDisposable
    {
        /// <summary>
        /// Runs before each test, so a theme left by an earlier test cannot leak in.
        /// </summary>
        public ThemeTests() { ResetEngine(); }
        public void Dispose() { ResetEngine(); }

        private static void ResetEngine()
        {
            // Setting classic twice makes the replaced palette classic as well, so
            // MapPreviousColor cannot map the colours of an earlier test's theme.
            LocalfyThemeEngine.SetTheme("classic", "");
            LocalfyThemeEngine.SetTheme("classic", "");
            // These defaults match the 100, 48, 0 passed to ThemeCustomizerForm later, so that
            // test starts with the engine and dialog in agreement.
            LocalfyThemeEngine.SetGradientIntensity(100);
            LocalfyThemeEngine.SetArtworkTintPercent(48);
            LocalfyThemeEngine.SetGradientStyle(0);
        }

        [Fact]
        public void ThemeIdsSelectTheirOwnPaletteAndUnknownIdsFallBackToClassic()
        {
            LocalfyPalette classic = LocalfyThemeEngine.GetPalette("classic", "");
            // Padding and mixed case still select violet, so ids are trimmed and compared without
            // regard to case.
            LocalfyPalette violet = LocalfyThemeEngine.GetPalette("  Violet ", "");
            Assert.Equal("Violet", violet.Name);
            Assert.NotEqual(classic.Accent.ToArgb(), violet.Accent.ToArgb());
            Assert.NotEqual(classic.Background.ToArgb(), violet.Background.ToArgb());

            // Unknown, null and empty ids all normalise to classic, and GetPalette falls back the
            // same way.
            Assert.Equal("classic", LocalfyThemeEngine.NormalizeThemeId("neon"));
            Assert.Equal("classic", LocalfyThemeEngine.NormalizeThemeId(null));
            Assert.Equal("classic", LocalfyThemeEngine.NormalizeThemeId(""));
            LocalfyPalette unknown = LocalfyThemeEngine.GetPalette("neon", "");
            Assert.Equal(classic.Name, unknown.Name);
            Assert.Equal(classic.Accent.ToArgb(), unknown.Accent.ToArgb());
        }

        [Fact]
        public void AccentHexIsNormalisedAndReplacesTheThemeAccent()
        {
            // Worked cases: lower case becomes upper case, surrounding spaces and a missing '#'
            // are tolerated, and the three-digit "#abc" doubles each digit into "#AABBCC". Five
            // digits or non-hex letters give the empty string.
            Assert.Equal("#1A2B3C", LocalfyThemeEngine.NormalizeAccentHex("#1a2b3c"));
            Assert.Equal("#1A2B3C", LocalfyThemeEngine.NormalizeAccentHex(" 1a2b3c "));
            Assert.Equal("#AABBCC", LocalfyThemeEngine.NormalizeAccentHex("#abc"));
            Assert.Equal("", LocalfyThemeEngine.NormalizeAccentHex("#12345"));
            Assert.Equal("", LocalfyThemeEngine.NormalizeAccentHex("zzzzzz"));
            Assert.Equal("", LocalfyThemeEngine.NormalizeAccentHex(null));

            // A valid custom accent replaces only the accent: the background must equal plain
            // emerald's.
            LocalfyPalette custom = LocalfyThemeEngine.GetPalette("emerald", "ff0000");
            Assert.Equal("#FF0000", custom.CustomAccentHex);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), custom.Accent.ToArgb());
            Assert.Equal(LocalfyThemeEngine.GetPalette("emerald", "").Background.ToArgb(), custom.Background.ToArgb());
            // A bad accent keeps the theme's own accent and reports no custom accent.
            LocalfyPalette invalid = LocalfyThemeEngine.GetPalette("emerald", "#GG0000");
            Assert.Equal("", invalid.CustomAccentHex);
            Assert.Equal(LocalfyThemeEngine.GetPalette("emerald", "").Accent.ToArgb(), invalid.Accent.ToArgb());
            // Text on the accent stays readable: light accents carry dark text, dark ones light.
            Assert.True(LocalfyThemeEngine.GetPalette("classic", "#FFFF00").AccentText.GetBrightness() < 0.2f);
            Assert.True(LocalfyThemeEngine.GetPalette("classic", "#101060").AccentText.GetBrightness() > 0.8f);
        }

        [Fact]
        public void MapPreviousColorMovesRolesOfTheReplacedPaletteOnly()
        {
            // Current is classic here because the constructor reset the engine.
            LocalfyPalette classic = LocalfyThemeEngine.Current;
            LocalfyThemeEngine.SetTheme("rose", "");
            LocalfyPalette rose = LocalfyThemeEngine.Current;
            // Each colour equal to a classic role maps to the same role in rose.
            Assert.Equal(rose.Panel.ToArgb(), LocalfyThemeEngine.MapPreviousColor(classic.Panel).ToArgb());
            Assert.Equal(rose.AccentSurface.ToArgb(), LocalfyThemeEngine.MapPreviousColor(classic.AccentSurface).ToArgb());
            Assert.Equal(rose.Muted.ToArgb(), LocalfyThemeEngine.MapPreviousColor(classic.Muted).ToArgb());
            // A colour matching no role, and Transparent, pass through unchanged.
            Color other = Color.FromArgb(1, 2, 3);
            Assert.Equal(other.ToArgb(), LocalfyThemeEngine.MapPreviousColor(other).ToArgb());
            Assert.Equal(Color.Transparent.ToArgb(), LocalfyThemeEngine.MapPreviousColor(Color.Transparent).ToArgb());

            // Only the palette just replaced counts: after a second switch classic colours stay.
            LocalfyThemeEngine.SetTheme("amber", "");
            // After amber replaces rose, classic colours no longer map, while rose's Panel maps to
            // amber's Panel.
            Assert.Equal(classic.Panel.ToArgb(), LocalfyThemeEngine.MapPreviousColor(classic.Panel).ToArgb());
            Assert.Equal(LocalfyThemeEngine.Current.Panel.ToArgb(), LocalfyThemeEngine.MapPreviousColor(rose.Panel).ToArgb());
        }

        [Fact]
        public void ThemeControlRefreshRestylesAWindowInTheNewTheme()
        {
            LocalfyPalette before = LocalfyThemeEngine.Current;
            // The window starts painted in the classic palette, as if built before the switch.
            using (Form form = new Form { BackColor = before.Background, ForeColor = before.Text })
            {
                Panel card = new Panel { BackColor = before.Panel };
                Label label = new Label { ForeColor = before.Muted, BackColor = Color.Transparent };
                // This label sets no colours, so its ForeColor comes from its parent chain. The
                // check below only passes if the form's ForeColor was remapped.
                Label inherits = new Label();
                MotionButton button = new MotionButton("Play", true, false, false);
                // The button's base style is set to the old accent pair, which Apply must move to
                // the new one.
                button.SetBaseStyle(before.Accent, before.AccentText);
                card.Controls.Add(label);
                card.Controls.Add(inherits);
                card.Controls.Add(button);
                form.Controls.Add(card);

                // Violet with a custom accent makes the new Accent the custom colour, so the walk
                // is checked against a custom palette.
                LocalfyThemeEngine.SetTheme("violet", "#00AA88");
                ThemeControlRefresh.Apply(form);
                LocalfyPalette after = LocalfyThemeEngine.Current;

                Assert.Equal(after.Background.ToArgb(), form.BackColor.ToArgb());
                Assert.Equal(after.Panel.ToArgb(), card.BackColor.ToArgb());
                Assert.Equal(after.Muted.ToArgb(), label.ForeColor.ToArgb());
                // A transparent back colour is left alone, as MapPreviousColor leaves Transparent.
                Assert.Equal(Color.Transparent.ToArgb(), label.BackColor.ToArgb());
                Assert.Equal(after.Text.ToArgb(), inherits.ForeColor.ToArgb());
                Assert.Equal(after.Accent.ToArgb(), button.BackColor.ToArgb());
                Assert.Equal(after.AccentText.ToArgb(), button.ForeColor.ToArgb());
            }
        }

        [Fact]
        public void CustomizerPreviewAndResultReachTheEngineAsMainFormUsesThem()
        {
            // Counts preview calls, so the test can prove that showing the dialog or typing an
            // invalid accent sends nothing.
            int previews = 0;
            // The same delegate body as MainForm.OpenThemeCustomizer's preview, minus the window
            // restyle.
            Action<string, string, int, int, int> preview = delegate (string id, string accent, int gradientIntensity, int artworkTintPercent, int gradientStyle)
            {
                LocalfyThemeEngine.SetTheme(id, accent);
                LocalfyThemeEngine.SetGradientIntensity(gradientIntensity);
                LocalfyThemeEngine.SetArtworkTintPercent(artworkTintPercent);
                LocalfyThemeEngine.SetGradientStyle(gradientStyle);
                previews++;
            };
            // The starting values equal the engine state set by ResetEngine.
            using (ThemeCustomizerForm form = new ThemeCustomizerForm("classic", "", 100, 48, 0, preview))
            {
                form.Show();
                // Showing the dialog alone must not call the preview.
                Assert.Equal(0, previews);
                ThemeSwatchButton emerald = AllControls(form).OfType<ThemeSwatchButton>().Single(s => s.ThemeId == "emerald");
                // OnClick is protected on Control, so reflection raises the click without mouse
                // input. Single also requires exactly one emerald swatch.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(emerald, new object[] { EventArgs.Empty });
                // The engine already shows Emerald before Save, which proves the preview is live.
                Assert.Equal("Emerald", LocalfyThemeEngine.Current.Name);

                TrackBar intensity = AllControls(form).OfType<TrackBar>().Single(b => b.AccessibleName == "Gradient intensity");
                // Assigning Value alone reaches the engine, and 130 shows the slider goes above
                // 100.
                intensity.Value = 130;
                Assert.Equal(130, LocalfyThemeEngine.GradientIntensityPercent);

                GradientStyleButton dual = AllControls(form).OfType<GradientStyleButton>().Single(b => b.StyleId == 2);
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dual, new object[] { EventArgs.Empty });
                Assert.Equal(2, LocalfyThemeEngine.GradientStyle);

                // Focus moving from a theme card to a style button repaints both, so the focus
                // rectangle follows it.
                var repainted = new List<Control>();
                // The handlers record repaint order: emerald repaints when it gains focus and
                // again when it loses it, then the style button repaints when it gains it.
                emerald.Invalidated += delegate { repainted.Add(emerald); };
                dual.Invalidated += delegate { repainted.Add(dual); };
                emerald.Focus();
                dual.Focus();
                Assert.Equal(new Control[] { emerald, emerald, dual }, repainted);

                TextBox accent = AllControls(form).OfType<LocalfyTextBox>().Single();
                // Lower-case input reaches the engine upper-cased.
                accent.Text = "#12ab34";
                Assert.Equal("#12AB34", LocalfyThemeEngine.Current.CustomAccentHex);
                int before = previews;
                // "#12" is not a valid accent, so no preview is sent and AccentHex keeps the last
                // valid value.
                accent.Text = "#12";
                Assert.Equal(before, previews);
                Assert.Equal("#12AB34", form.AccentHex);

                // The dialog restyled itself along with the preview.
                Assert.Equal(LocalfyThemeEngine.Current.Background.ToArgb(), form.BackColor.ToArgb());

                Button save = AllControls(form).OfType<Button>().Single(b => b.Text == "Save");
                // PerformClick runs the button's click path; the result properties then carry
                // every value chosen above.
                save.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("emerald", form.ThemeId);
                Assert.Equal("#12AB34", form.AccentHex);
                Assert.Equal(130, form.GradientIntensity);
                // The tint was never touched, so it keeps its starting 48.
                Assert.Equal(48, form.ArtworkTintPercent);
                Assert.Equal(2, form.GradientStyle);
            }
        }

        [Fact]
        public void DialogMotionReturnsTheDialogResultAndRestoresOpacity()
        {
            using (Form dialog = new Form { ShowInTaskbar = false })
            {
                // Setting DialogResult on a modal form closes it, so ShowDialog returns at once
                // without user input.
                dialog.Shown += delegate { dialog.DialogResult = DialogResult.OK; };
                // DialogMotion.ShowDialog is called with null as its second argument and must pass
                // the form's result through.
                Assert.Equal(DialogResult.OK, DialogMotion.ShowDialog(dialog, null));
                // Opacity must be fully restored after the dialog closes.
                Assert.Equal(1.0, dialog.Opacity);
            }
        }

        /// <summary>
        /// Yields each child before its descendants, a depth-first pre-order walk built from nested
        /// iterators.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in AllControls(child)) yield return nested;
            }
        }
    }
}
