/*
 * Builds and runs a borderless, resizable mini player window. The owner supplies every behaviour
 * as callbacks and pushes state back in through SetTrack, SetPlaybackState, SetProgress and
 * RefreshTheme. The constructor creates fonts, labels, two seek bars, icon buttons, a volume popup
 * and an options menu, and wires each control to a null-checked callback. It then themes, lays out
 * and clips the window. LayoutMiniPlayer places everything from the surface size in DPI-scaled
 * pixels through S, and UpdateRoundedRegion clips the surface to rounded corners; both run again
 * on every resize and, deferred, on a DPI change. WndProc strips the native frame and maps the
 * edges and top strip to resize and drag hit-test codes, while the seeking flag brackets each seek
 * gesture so its commit fires once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed class MiniPlayerForm : Form
    {
        /// <summary>
        /// Win32 message ids and hit-test result codes used by WndProc; the HT values are what the
        /// system expects back from WM_NCHITTEST to start a move or an edge or corner resize.
        /// </summary>
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_NCPAINT = 0x0085;
        private const int WM_NCLBUTTONDBLCLK = 0x00A3;
        /// <summary>
        /// Added in CreateParams so the borderless window keeps a sizing frame at the system level,
        /// which the HT* results returned from WndProc rely on to resize.
        /// </summary>
        private const int WS_THICKFRAME = 0x00040000;
        private const int HTCAPTION = 2;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Docked-fill panel that hosts every child control, shows the artwork and receives the
        /// rounded clip region.
        /// </summary>
        private readonly MiniPlayerBackdropPanel surface;
        private readonly Label title;
        private readonly Label artist;
        private readonly Label elapsed;
        private readonly Label duration;
        /// <summary>
        /// Seek bar on a 0–1000 scale, so the owner maps track position to thousandths; disabled
        /// until SetProgress enables it.
        /// </summary>
        private readonly PlaybackSeekBar progress;
        /// <summary>
        /// Volume slider on a 0–100 scale whose value is mirrored as a percentage in volumeValue.
        /// </summary>
        private readonly PlaybackSeekBar volumeSlider;
        /// <summary>
        /// Hidden by default; the volume button toggles it, and a click elsewhere on the surface or
        /// Escape hides it.
        /// </summary>
        private readonly Panel volumePopup;
        private readonly Label volumeValue;
        private readonly MotionButton volume;
        private readonly MotionButton shuffle;
        private readonly MotionButton previous;
        private readonly MotionButton playPause;
        private readonly MotionButton next;
        private readonly MotionButton repeat;
        private readonly MotionButton lyrics;
        private readonly MotionButton queue;
        private readonly MotionButton favorite;
        private readonly MotionButton more;
        private readonly MotionButton minimize;
        private readonly MotionButton expand;
        private readonly MotionButton closeButton;
        private readonly ToolTip tips = new ToolTip();
        private readonly ContextMenuStrip optionsMenu;
        private readonly ToolStripMenuItem favoriteMenu;
        private readonly ToolStripMenuItem pinMenu;
        /// <summary>
        /// Owner callbacks; any of them may be null, and every call site checks before invoking.
        /// </summary>
        private readonly Action playPauseAction;
        private readonly Action previousAction;
        private readonly Action nextAction;
        private readonly Action shuffleAction;
        private readonly Action repeatAction;
        /// <summary>
        /// Seek protocol: begin when a drag or keyboard seek starts, preview with the 0–1000 value
        /// while it continues, and commit once when it ends.
        /// </summary>
        private readonly Action seekBeginAction;
        private readonly Action<int> seekPreviewAction;
        private readonly Action seekCommitAction;
        private readonly Action openMainAction;
        private readonly Action openFullscreenAction;
        private readonly Action lyricsAction;
        private readonly Action queueAction;
        private readonly Action favoriteAction;
        /// <summary>
        /// volumeChangedAction receives 0–100 on every slider scroll; flushVolumeAction runs when
        /// the mouse or a key is released on the slider.
        /// </summary>
        private readonly Action<int> volumeChangedAction;
        private readonly Action flushVolumeAction;
        /// <summary>
        /// Created once in the constructor, owned by the form and disposed on FormClosed; buttons
        /// only borrow them.
        /// </summary>
        private readonly Font titleFont;
        private readonly Font artistFont;
        private readonly Font smallFont;
        private readonly Font iconFont;
        private readonly Font captionFont;
        private readonly Font lyricsFont;
        private readonly Font playGlyphFont;
        private readonly Font repeatOneFont;
        private readonly Font repeatGlyphFont;
        /// <summary>
        /// Region currently applied to the surface; replaced and disposed by UpdateRoundedRegion,
        /// and disposed on close.
        /// </summary>
        private Region miniRegion;
        private string trackId = "";
        /// <summary>
        /// True from the start of a seek gesture until FinishSeek commits it; it gates Scroll
        /// previews and prevents a second commit.
        /// </summary>
        private bool seeking;
        /// <summary>
        /// Remembered selection states, so RefreshTheme can repaint the accent colours after a
        /// theme change without a new state push.
        /// </summary>
        private bool shuffleSelected;
        private bool repeatSelected;
        private bool favoriteSelected;
        private bool lyricsSelected;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Re-adds the sizing frame style that FormBorderStyle.None removes; WndProc then
                // hides its visible border through WM_NCCALCSIZE.
                parameters.Style |= WS_THICKFRAME;
                return parameters;
            }
        }

        /// <summary>
        /// Stores the callbacks, builds the control tree, and ends by theming, laying out and
        /// clipping so the window is complete before it is first shown.
        /// </summary>
        public MiniPlayerForm(
            Action playPauseAction,
            Action previousAction,
            Action nextAction,
            Action shuffleAction,
            Action repeatAction,
            Action seekBeginAction,
            Action<int> seekPreviewAction,
            Action seekCommitAction,
            Action openMainAction,
            Action openFullscreenAction,
            Action lyricsAction,
            Action queueAction,
            Action favoriteAction,
            Action<int> volumeChangedAction,
            Action flushVolumeAction)
        {
            this.playPauseAction = playPauseAction;
            this.previousAction = previousAction;
            this.nextAction = nextAction;
            this.shuffleAction = shuffleAction;
            this.repeatAction = repeatAction;
            this.seekBeginAction = seekBeginAction;
            this.seekPreviewAction = seekPreviewAction;
            this.seekCommitAction = seekCommitAction;
            this.openMainAction = openMainAction;
            this.openFullscreenAction = openFullscreenAction;
            this.lyricsAction = lyricsAction;
            this.queueAction = queueAction;
            this.favoriteAction = favoriteAction;
            this.volumeChangedAction = volumeChangedAction;
            this.flushVolumeAction = flushVolumeAction;
            LocalfyPalette palette = LocalfyThemeEngine.Current;

            Text = "Localfy · Mini Player";
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Window;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = palette.Background;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            // Manual placement; PlaceNear computes Location relative to another window's bounds.
            StartPosition = FormStartPosition.Manual;
            // Autoscaling from a 96 DPI design base; LayoutMiniPlayer still scales its own design
            // lengths through S because it sets bounds in device pixels.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // Design size 420×500 at 96 DPI; even the 340×420 minimum fits the 284-pixel control
            // row computed in LayoutMiniPlayer.
            ClientSize = new Size(420, 500);
            MinimumSize = new Size(340, 420);
            // Lets OnMiniPlayerKeyDown see key presses before the focused control does.
            KeyPreview = true;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            surface = new MiniPlayerBackdropPanel
            {
                Dock = DockStyle.Fill,
                BackColor = palette.Background,
                AccessibleName = "Mini Player artwork and controls"
            };
            Controls.Add(surface);

            titleFont = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
            artistFont = new Font("Segoe UI", 9.5F);
            smallFont = new Font("Segoe UI", 9.5F);
            iconFont = new Font("Segoe MDL2 Assets", 15F);
            captionFont = new Font("Segoe MDL2 Assets", 12F);
            lyricsFont = new Font("Segoe MDL2 Assets", 17F);
            playGlyphFont = new Font("Segoe MDL2 Assets", 22F);
            repeatOneFont = new Font("Segoe UI", 9F, FontStyle.Bold);
            repeatGlyphFont = new Font("Segoe MDL2 Assets", 12F);

            title = new Label
            {
                Font = titleFont,
                ForeColor = palette.Text,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Text = "Nothing playing",
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleName = "Current track title",
                UseMnemonic = false
            };
            artist = new Label
            {
                Font = artistFont,
                ForeColor = palette.TextSecondary,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Text = "Select a track in Localfy",
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleName = "Current artist and album",
                UseMnemonic = false
            };
            elapsed = new Label
            {
                Font = smallFont,
                ForeColor = palette.TextSecondary,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "0:00",
                AccessibleName = "Elapsed time"
            };
            duration = new Label
            {
                Font = smallFont,
                ForeColor = palette.TextSecondary,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "0:00",
                AccessibleName = "Track duration"
            };
            progress = new PlaybackSeekBar
            {
                Minimum = 0,
                Maximum = 1000,
                Value = 0,
                BackColor = Color.Transparent,
                Enabled = false,
                AccessibleName = "Seek through the current track"
            };
            // A mouse seek starts on press: seeking is set before the begin callback so the Scroll
            // previews that follow are accepted.
            progress.MouseDown += delegate
            {
                seeking = true;
                if (seekBeginAction != null)
                {
                    seekBeginAction();
                }
            };
            // Scroll events that arrive outside an open gesture are ignored, so the owner only
            // gets previews between begin and commit.
            progress.Scroll += delegate
            {
                if (seeking && seekPreviewAction != null)
                {
                    seekPreviewAction(progress.Value);
                }
            };
            // Releasing the mouse commits; FinishSeek does nothing if no gesture is open.
            progress.MouseUp += delegate
            {
                FinishSeek();
            };
            // The first seek-key press opens a gesture; auto-repeated KeyDown events while the key
            // is held are skipped because seeking is already true, so begin fires once per hold.
            progress.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (IsSeekKey(e.KeyCode) && !seeking)
                {
                    seeking = true;
                    if (seekBeginAction != null)
                    {
                        seekBeginAction();
                    }
                }
            };
            // Releasing any seek key commits; keys outside IsSeekKey neither open nor close a
            // gesture.
            progress.KeyUp += delegate(object sender, KeyEventArgs e)
            {
                if (IsSeekKey(e.KeyCode))
                {
                    FinishSeek();
                }
            };

            // Each button forwards its click to a null-checked owner callback; the glyph strings
            // are drawn with the icon fonts assigned further down.
            volume = CreateIconButton("\uE767", "Adjust volume", delegate { ToggleVolumePopup(); });
            shuffle = CreateIconButton("\uE8B1", "Toggle shuffle", delegate
            {
                if (shuffleAction != null)
                {
                    shuffleAction();
                }
            });
            previous = CreateIconButton("\uE892", "Play previous track", delegate
            {
                if (previousAction != null)
                {
                    previousAction();
                }
            });
            playPause = CreateIconButton("\uE768", "Play or pause", delegate
            {
                if (playPauseAction != null)
                {
                    playPauseAction();
                }
            });
            next = CreateIconButton("\uE893", "Play next track", delegate
            {
                if (nextAction != null)
                {
                    nextAction();
                }
            });
            repeat = CreateIconButton("\uE8EE", "Change repeat mode", delegate
            {
                if (repeatAction != null)
                {
                    repeatAction();
                }
            });
            lyrics = CreateIconButton("\uE8BD", "Show or hide synchronized lyrics", delegate
            {
                if (lyricsAction != null)
                {
                    lyricsAction();
                }
            });
            queue = CreateIconButton("\uE8FD", "Open the playback queue", delegate
            {
                if (queueAction != null)
                {
                    queueAction();
                }
            });
            favorite = CreateIconButton("\uE00B", "Add to Liked Songs", delegate
            {
                if (favoriteAction != null)
                {
                    favoriteAction();
                }
            });
            // Opens the options menu just below the more button with left edges aligned; a click
            // while it is already showing does nothing.
            more = CreateIconButton("\uE712", "More track options", delegate
            {
                if (!optionsMenu.Visible)
                {
                    optionsMenu.Show(more, new Point(0, more.Height));
                }
            });
            minimize = CreateIconButton("\uE921", "Minimize mini player", delegate
            {
                WindowState = FormWindowState.Minimized;
            });
            expand = CreateIconButton("\uE740", "Open full-screen player", delegate
            {
                if (openFullscreenAction != null)
                {
                    openFullscreenAction();
                }
            });
            closeButton = CreateIconButton("\uE8BB", "Close mini player", delegate
            {
                Close();
            });
            // Swaps in the form-owned fonts; SetButtonFont disposes whatever font each button had
            // before, so each call must pass a font the form keeps alive.
            SetButtonFont(volume, iconFont);
            SetButtonFont(shuffle, iconFont);
            SetButtonFont(previous, iconFont);
            SetButtonFont(next, iconFont);
            SetButtonFont(repeat, iconFont);
            SetButtonFont(queue, iconFont);
            SetButtonFont(favorite, iconFont);
            SetButtonFont(more, iconFont);
            SetButtonFont(minimize, captionFont);
            SetButtonFont(expand, captionFont);
            SetButtonFont(closeButton, captionFont);
            SetButtonFont(lyrics, lyricsFont);
            SetButtonFont(playPause, playGlyphFont);

            volumePopup = new Panel
            {
                BackColor = palette.Panel,
                Visible = false,
                AccessibleName = "Volume control popup"
            };
            volumeValue = new Label
            {
                Font = smallFont,
                ForeColor = palette.TextSecondary,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "0%",
                AccessibleName = "Volume level"
            };
            volumeSlider = new PlaybackSeekBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                BackColor = Color.Transparent,
                Enabled = true,
                AccessibleName = "Volume level"
            };
            // Every slider move goes straight to the owner and updates the label, e.g. a value of
            // 57 shows "57%".
            volumeSlider.Scroll += delegate
            {
                if (volumeChangedAction != null)
                {
                    volumeChangedAction(volumeSlider.Value);
                }
                volumeValue.Text = volumeSlider.Value + "%";
            };
            // Mouse or key release ends the adjustment and calls the flush callback once per
            // release.
            volumeSlider.MouseUp += delegate
            {
                if (flushVolumeAction != null)
                {
                    flushVolumeAction();
                }
            };
            volumeSlider.KeyUp += delegate
            {
                if (flushVolumeAction != null)
                {
                    flushVolumeAction();
                }
            };
            // Both children use popup coordinates, set at the end of LayoutMiniPlayer: label on
            // top, slider below.
            volumePopup.Controls.Add(volumeValue);
            volumePopup.Controls.Add(volumeSlider);

            optionsMenu = new ContextMenuStrip
            {
                BackColor = palette.Panel,
                ForeColor = palette.Text,
                ShowImageMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors()),
                Font = new Font("Segoe UI", 9F)
            };
            // Kept as a field so SetTrack and SetPlaybackState can flip its text between add and
            // remove.
            favoriteMenu = new ToolStripMenuItem("Add to Liked Songs");
            favoriteMenu.Click += delegate
            {
                if (favoriteAction != null)
                {
                    favoriteAction();
                }
            };
            ToolStripMenuItem lyricsMenu = new ToolStripMenuItem("Show synchronized lyrics");
            lyricsMenu.Click += delegate
            {
                if (lyricsAction != null)
                {
                    lyricsAction();
                }
            };
            ToolStripMenuItem queueMenu = new ToolStripMenuItem("Open playback queue");
            queueMenu.Click += delegate
            {
                if (queueAction != null)
                {
                    queueAction();
                }
            };
            ToolStripMenuItem fullscreenMenu = new ToolStripMenuItem("Open full-screen player");
            fullscreenMenu.Click += delegate
            {
                if (openFullscreenAction != null)
                {
                    openFullscreenAction();
                }
            };
            ToolStripMenuItem localfyMenu = new ToolStripMenuItem("Open Localfy");
            localfyMenu.Click += delegate
            {
                if (openMainAction != null)
                {
                    openMainAction();
                }
            };
            // CheckOnClick flips the check before Click runs, so TopMost follows the new state;
            // RefreshTheme copies TopMost back into the check.
            pinMenu = new ToolStripMenuItem("Keep mini player on top") { CheckOnClick = true };
            pinMenu.Click += delegate
            {
                TopMost = pinMenu.Checked;
            };
            optionsMenu.Items.AddRange(new ToolStripItem[]
            {
                favoriteMenu,
                new ToolStripSeparator(),
                lyricsMenu,
                queueMenu,
                fullscreenMenu,
                localfyMenu,
                new ToolStripSeparator(),
                pinMenu
            });

            // volumePopup is added last; at 420×500 it spans y 374–436 and covers the time row at
            // 398–420, so it must stay above the other children.
            surface.Controls.Add(title);
            surface.Controls.Add(artist);
            surface.Controls.Add(elapsed);
            surface.Controls.Add(progress);
            surface.Controls.Add(duration);
            surface.Controls.Add(volume);
            surface.Controls.Add(shuffle);
            surface.Controls.Add(previous);
            surface.Controls.Add(playPause);
            surface.Controls.Add(next);
            surface.Controls.Add(repeat);
            surface.Controls.Add(lyrics);
            surface.Controls.Add(queue);
            surface.Controls.Add(favorite);
            surface.Controls.Add(more);
            surface.Controls.Add(minimize);
            surface.Controls.Add(expand);
            surface.Controls.Add(closeButton);
            surface.Controls.Add(volumePopup);

            tips.SetToolTip(minimize, "Minimize");
            tips.SetToolTip(expand, "Open the full-screen player");
            tips.SetToolTip(closeButton, "Close Mini Player");
            tips.SetToolTip(volume, "Volume");
            tips.SetToolTip(shuffle, "Shuffle");
            tips.SetToolTip(previous, "Previous track");
            tips.SetToolTip(playPause, "Play or pause");
            tips.SetToolTip(next, "Next track");
            tips.SetToolTip(repeat, "Repeat");
            tips.SetToolTip(lyrics, "Show or hide lyrics");
            tips.SetToolTip(queue, "Open queue");
            tips.SetToolTip(favorite, "Add to Liked Songs");
            tips.SetToolTip(more, "More track options");

            // Both the layout and the clip shape depend on the surface size, so every resize
            // rebuilds both.
            Resize += delegate
            {
                LayoutMiniPlayer();
                UpdateRoundedRegion();
            };
            // Deferred with BeginInvoke so the work runs after the current message is handled and
            // S reads the DeviceDpi in effect then; skipped when there is no handle or the form is
            // disposed, because BeginInvoke would throw.
            // Mono's WinForms has no DpiChanged event; there Resize alone relays the form out.
            try { SubscribeDpiChanged(); } catch (TypeLoadException) { }
            KeyDown += OnMiniPlayerKeyDown;
            // Commits a seek that is still open at close, so the owner is never left inside a
            // begun seek.
            FormClosing += delegate
            {
                if (seeking)
                {
                    FinishSeek();
                }
            };
            // Releases the tooltip, menu, region and every form-owned font once the window is
            // gone.
            FormClosed += delegate
            {
                tips.Dispose();
                optionsMenu.Dispose();
                optionsMenu.Font.Dispose();
                if (miniRegion != null)
                {
                    miniRegion.Dispose();
                    miniRegion = null;
                }
                titleFont.Dispose();
                artistFont.Dispose();
                smallFont.Dispose();
                iconFont.Dispose();
                captionFont.Dispose();
                lyricsFont.Dispose();
                playGlyphFont.Dispose();
                repeatOneFont.Dispose();
                repeatGlyphFont.Dispose();
            };
            // Hides the open popup on a surface click outside it; both rectangles are in surface
            // coordinates because the popup is a child of the surface, and clicks on other child
            // controls go to those controls instead.
            surface.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (volumePopup.Visible && !volumePopup.Bounds.Contains(e.Location))
                {
                    volumePopup.Visible = false;
                }
            };
            // Only a double-click in the top S(42) pixels, the caption strip, opens the
            // full-screen player.
            surface.MouseDoubleClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Y < S(42) && openFullscreenAction != null)
                {
                    openFullscreenAction();
                }
            };

            // Selection flags are all false here, so the first theme pass paints every toggle
            // unselected.
            RefreshTheme();
            LayoutMiniPlayer();
            UpdateRoundedRegion();
        }

        /// <summary>
        /// The 30×30 size is only a starting value; LayoutMiniPlayer overwrites every button's
        /// bounds. The button is unoutlined and transparent when idle, and the click delegate is
        /// null-checked before it runs.
        /// </summary>
        private MotionButton CreateIconButton(string glyph, string name, Action clicked)
        {
            MotionButton button = new MotionButton(glyph, false, true, true)
            {
                AccessibleName = name,
                AccessibleRole = AccessibleRole.PushButton,
                Size = new Size(30, 30)
            };
            button.SetOutlined(false);
            button.SetTransparentWhenIdle(true);
            button.Click += delegate
            {
                if (clicked != null)
                {
                    clicked();
                }
            };
            return button;
        }

        /// <summary>
        /// A null button or font changes nothing. Otherwise the font is assigned and the button's
        /// previous font is disposed unless it is the same object, so that previous font must not
        /// be in use elsewhere.
        /// </summary>
        private static void SetButtonFont(MotionButton button, Font font)
        {
            if (button == null || font == null)
            {
                return;
            }
            Font previous = button.Font;
            button.Font = font;
            if (previous != null && !ReferenceEquals(previous, font))
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Converts a 96 DPI design length to the current DPI, rounding to nearest and never below
        /// 1; at 144 DPI S(14) = round(14 × 1.5) = 21, and at 120 DPI S(7) = round(8.75) = 9. A
        /// DeviceDpi of 0 uses factor 1.
        /// </summary>
        private int S(int value)
        {
            int deviceDpi = PlaybackSeekBar.DeviceDpiOf(this);
            return Math.Max(1, (int)Math.Round(value * (deviceDpi > 0 ? deviceDpi / 96F : 1F)));
        }

        /// <summary>
        /// The keys that open and close a keyboard seek gesture on the progress bar.
        /// </summary>
        private static bool IsSeekKey(Keys key)
        {
            return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End || key == Keys.PageUp || key == Keys.PageDown;
        }

        /// <summary>
        /// Clears seeking before calling the owner, so mouse-up, key-up and FormClosing arriving in
        /// any order, or a re-entrant call from the callback, produce a single commit.
        /// </summary>
        private void FinishSeek()
        {
            if (!seeking)
            {
                return;
            }
            seeking = false;
            if (seekCommitAction != null)
            {
                seekCommitAction();
            }
        }

        /// <summary>
        /// Runs for keys anywhere in the window because of KeyPreview. Space toggles playback only
        /// when neither slider has focus, leaving Space to them. Ctrl+Left and Ctrl+Right skip
        /// tracks, and Escape closes an open volume popup. SuppressKeyPress keeps handled keys from
        /// reaching the focused control.
        /// </summary>
        private void OnMiniPlayerKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && !progress.Focused && !volumeSlider.Focused)
            {
                if (playPauseAction != null)
                {
                    playPauseAction();
                }
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.Left)
            {
                if (previousAction != null)
                {
                    previousAction();
                }
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.Right)
            {
                if (nextAction != null)
                {
                    nextAction();
                }
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape && volumePopup.Visible)
            {
                volumePopup.Visible = false;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// On opening, the popup is laid out again for the current size, raised above its siblings
        /// and given slider focus for keyboard input; closing only hides it.
        /// </summary>
        private void ToggleVolumePopup()
        {
            volumePopup.Visible = !volumePopup.Visible;
            if (volumePopup.Visible)
            {
                LayoutMiniPlayer();
                volumePopup.BringToFront();
                volumeSlider.Focus();
            }
        }

        /// <summary>
        /// Places every child from the surface client size: caption buttons top right, title and
        /// artist lines measured up from the bottom, then the time row and the centred control row.
        /// It returns early when the surface is missing or has no area, e.g. when Resize fires from
        /// the ClientSize assignment before surface exists.
        /// </summary>
        private void LayoutMiniPlayer()
        {
            if (surface == null || surface.ClientSize.Width <= 0 || surface.ClientSize.Height <= 0)
            {
                return;
            }
            int width = surface.ClientSize.Width;
            int height = surface.ClientSize.Height;
            int margin = S(14);
            int top = S(7);
            int controlSize = S(28);
            int controlGap = S(3);
            // Caption buttons are laid right to left; at width 420 and 96 DPI, close sits at x
            // 378, expand at 347 and minimize at 316.
            closeButton.SetBounds(width - margin - controlSize, top, controlSize, controlSize);
            expand.SetBounds(closeButton.Left - controlSize - controlGap, top, controlSize, controlSize);
            minimize.SetBounds(expand.Left - controlSize - controlGap, top, controlSize, controlSize);
            // The text block starts 190 px above the bottom but never higher than y 92; at height
            // 500 that is 310, and at the 420 minimum it is 230.
            int textY = Math.Max(S(92), height - S(190));
            // The title is inset 28 px and keeps at least 100 px; at width 420 it spans x 28 with
            // width 364.
            title.SetBounds(margin + S(14), textY, Math.Max(S(100), width - margin * 2 - S(28)), S(30));
            int secondLineY = textY + S(31);
            int actionSize = S(28);
            int actionGap = S(3);
            more.SetBounds(width - margin - actionSize, secondLineY, actionSize, actionSize);
            favorite.SetBounds(more.Left - actionSize - actionGap, secondLineY, actionSize, actionSize);
            int artistLeft = margin + S(22);
            // The artist line stops 8 px before favorite and keeps at least 80 px; at width 420 it
            // starts at 36 with width 303.
            int artistWidth = Math.Max(S(80), favorite.Left - S(8) - artistLeft);
            artist.SetBounds(artistLeft, secondLineY, artistWidth, actionSize);

            // Time row 102 px above the bottom; at width 420, elapsed covers x 14–82, duration
            // 338–406, and progress starts at 89 with width 242, ending 7 px before duration, but
            // never narrower than 64.
            int timeY = height - S(102);
            int timeHeight = S(22);
            int timeWidth = S(68);
            int timeGap = S(7);
            int rowHeight = S(22);
            // rowY equals timeY while both heights are S(22); the formula keeps the labels centred
            // if either height changes.
            int rowY = timeY + (timeHeight - rowHeight) / 2;
            elapsed.SetBounds(margin, rowY, timeWidth, rowHeight);
            duration.SetBounds(width - margin - timeWidth, rowY, timeWidth, rowHeight);
            progress.SetBounds(elapsed.Right + timeGap, timeY, Math.Max(S(64), duration.Left - elapsed.Right - timeGap * 2), timeHeight);

            // Widths follow the buttons array order; at 96 DPI they sum to 256, plus 7 gaps of 4
            // gives 284, so at width 420 the row starts at (420 − 284) / 2 = 68, never left of 8.
            int[] sizes = { S(28), S(28), S(30), S(42), S(30), S(28), S(40), S(30) };
            MotionButton[] buttons = { volume, shuffle, previous, playPause, next, repeat, lyrics, queue };
            int gap = S(4);
            int total = 0;
            foreach (int size in sizes)
            {
                total += size;
            }
            total += gap * (buttons.Length - 1);
            int x = Math.Max(S(8), (width - total) / 2);
            int y = height - S(56);
            int maxSize = 0;
            foreach (int size in sizes)
            {
                maxSize = Math.Max(maxSize, size);
            }
            // Buttons are centred on the tallest entry, S(42) for play/pause, so a 28 px button
            // sits 7 px lower and a 40 px one 1 px lower. Heights are capped at S(42), the largest
            // entry, while widths keep their listed sizes.
            for (int i = 0; i < buttons.Length; i++)
            {
                int size = Math.Min(sizes[i], S(42));
                buttons[i].SetBounds(x, y + (maxSize - size) / 2, sizes[i], size);
                x += sizes[i] + gap;
            }
            // The popup aligns left with the volume button but stays within the side margins, and
            // sits 70 px above the control row with a floor of 48; at 420×500 that is x 68, y 374,
            // 150×62.
            volumePopup.SetBounds(Math.Max(margin, Math.Min(volume.Left, width - S(150) - margin)), Math.Max(S(48), y - S(70)), S(150), S(62));
            volumeValue.SetBounds(S(8), S(5), S(132), S(18));
            volumeSlider.SetBounds(S(8), S(28), S(132), S(24));
        }

        /// <summary>
        /// Clears any form-level region, then clips the surface to a path from UiMotion.RoundedPath
        /// with corner value S(14). The new region is installed before the old one is disposed, and
        /// miniRegion keeps the live one for disposal on close. It skips surfaces smaller than 2×2.
        /// </summary>
        private void UpdateRoundedRegion()
        {
            if (surface == null || surface.Width < 2 || surface.Height < 2)
            {
                return;
            }
            Region = null;
            using (GraphicsPath path = UiMotion.RoundedPath(new Rectangle(0, 0, surface.Width, surface.Height), S(14)))
            {
                Region nextRegion = new Region(path);
                Region previous = miniRegion;
                miniRegion = nextRegion;
                surface.Region = nextRegion;
                if (previous != null)
                {
                    previous.Dispose();
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Returning zero for WM_NCCALCSIZE makes the whole window rectangle the client area,
            // so the sizing frame has no visible border.
            if (m.Msg == WM_NCCALCSIZE)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            // Swallowing WM_NCPAINT stops any native frame from being drawn.
            if (m.Msg == WM_NCPAINT)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            // A double-click on the drag strip, which the surface hands on to the form, opens the
            // full-screen player as a double-click on the surface's top strip does.
            if (m.Msg == WM_NCLBUTTONDBLCLK && m.WParam.ToInt64() == HTCAPTION && openFullscreenAction != null)
            {
                openFullscreenAction();
                return;
            }
            // Custom hit testing applies only in the normal state; minimized or maximized windows
            // fall through to default handling.
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                // lParam carries screen x in the low word and y in the high word as signed 16-bit
                // values; the short casts keep negative coordinates on monitors left of or above
                // the primary one.
                long raw = m.LParam.ToInt64();
                Point screen = new Point((short)(raw & 0xffff), (short)((raw >> 16) & 0xffff));
                Point client = PointToClient(screen);
                // A grip band of S(8) lies along each edge in client coordinates; corners are
                // tested before edges so a point inside two bands resizes diagonally.
                int grip = S(8);
                int right = ClientSize.Width;
                int bottom = ClientSize.Height;
                bool resizeLeft = client.X >= 0 && client.X < grip;
                bool resizeRight = client.X < right && client.X >= right - grip;
                bool resizeTop = client.Y >= 0 && client.Y < grip;
                bool resizeBottom = client.Y < bottom && client.Y >= bottom - grip;
                if (resizeTop && resizeLeft) { m.Result = (IntPtr)HTTOPLEFT; return; }
                if (resizeTop && resizeRight) { m.Result = (IntPtr)HTTOPRIGHT; return; }
                if (resizeBottom && resizeLeft) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
                if (resizeBottom && resizeRight) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
                if (resizeLeft) { m.Result = (IntPtr)HTLEFT; return; }
                if (resizeRight) { m.Result = (IntPtr)HTRIGHT; return; }
                if (resizeTop) { m.Result = (IntPtr)HTTOP; return; }
                if (resizeBottom) { m.Result = (IntPtr)HTBOTTOM; return; }
                // The top S(40) strip drags the window, except the rightmost S(104); at width 420
                // the strip ends at x 316, exactly where minimize starts, so the caption buttons
                // keep their clicks.
                if (client.Y >= 0 && client.Y < S(40) && client.X < right - S(104))
                {
                    m.Result = (IntPtr)HTCAPTION;
                    return;
                }
            }
            // Every other message, and any point outside the grips and the drag strip, gets
            // default handling.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Aligns the window to the bottom-right of parentBounds, 14 px in and 126 px up, clamped 8
        /// px inside that screen's working area; for a parent ending at (1600, 900), a 420×500
        /// window and a 1920×1040 work area, the location is (1166, 274).
        /// </summary>
        public void PlaceNear(Rectangle parentBounds)
        {
            Rectangle area = Screen.FromRectangle(parentBounds).WorkingArea;
            int x = Math.Max(area.Left + S(8), Math.Min(parentBounds.Right - Width - S(14), area.Right - Width - S(8)));
            int y = Math.Max(area.Top + S(8), Math.Min(parentBounds.Bottom - Height - S(126), area.Bottom - Height - S(8)));
            Location = new Point(x, y);
        }

        /// <summary>
        /// Shows the track's text and artwork, or idle text when track is null; a null track also
        /// drops any image passed in and disables favorite and more. Blank titles and artists get
        /// fallback text.
        /// </summary>
        public void SetTrack(Track track, Image image)
        {
            trackId = track == null ? "" : track.Id ?? "";
            title.Text = track == null ? "Nothing playing" : string.IsNullOrWhiteSpace(track.Title) ? "Unknown title" : track.Title;
            // The album is appended after an em dash unless it is blank or equals "Unknown album"
            // in any case; e.g. artist X and album Y give "X — Y", while a blank artist gives
            // "Unknown artist".
            artist.Text = track == null
                ? "Select a track in Localfy"
                : (string.IsNullOrWhiteSpace(track.Artist) ? "Unknown artist" : track.Artist) + (!string.IsNullOrWhiteSpace(track.Album) && !string.Equals(track.Album, "Unknown album", StringComparison.OrdinalIgnoreCase) ? " — " + track.Album : "");
            surface.SetArtwork(track == null ? null : image);
            // This favourite state lasts until the next SetPlaybackState, which replaces it with
            // its own isFavorite.
            favoriteSelected = track != null && track.IsFavorite;
            favorite.Enabled = track != null;
            more.Enabled = track != null;
            favorite.Text = favoriteSelected ? "\uEB52" : "\uE00B";
            favorite.AccessibleName = favoriteSelected ? "Remove from Liked Songs" : "Add to Liked Songs";
            favorite.SetBaseStyle(LocalfyThemeEngine.Current.Panel, favoriteSelected ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.TextSecondary);
            favorite.SetSelected(favoriteSelected);
            favoriteMenu.Text = favoriteSelected ? "Remove from Liked Songs" : "Add to Liked Songs";
            surface.AccessibleDescription = track == null ? "No track is playing." : title.Text + " by " + artist.Text;
        }

        /// <summary>
        /// Pushes the full transport state in one call: canPlay gates play, shuffle, repeat, queue
        /// and lyrics, while hasQueue gates previous and next. The selection flags are stored so
        /// later RefreshTheme calls keep the accents.
        /// </summary>
        public void SetPlaybackState(bool isPlaying, bool canPlay, bool hasQueue, bool isShuffle, RepeatMode repeatMode, int volumeLevel, bool isFavorite, bool isLyricsVisible)
        {
            playPause.Text = isPlaying ? "\uE769" : "\uE768";
            playPause.AccessibleName = isPlaying ? "Pause playback" : "Play current track";
            playPause.Enabled = canPlay;
            previous.Enabled = hasQueue;
            next.Enabled = hasQueue;
            shuffle.Enabled = canPlay;
            repeat.Enabled = canPlay;
            queue.Enabled = canPlay;
            lyrics.Enabled = canPlay;
            shuffleSelected = isShuffle;
            repeatSelected = repeatMode != RepeatMode.Off;
            lyricsSelected = isLyricsVisible;
            shuffle.SetSelected(shuffleSelected);
            repeat.SetSelected(repeatSelected);
            lyrics.SetSelected(lyricsSelected);
            // Repeat-one shows the text "1" in the bold text font, and the other modes show the
            // glyph in the glyph font; both fonts are form-owned, so swapping them needs no
            // disposal.
            repeat.Text = repeatMode == RepeatMode.Track ? "1" : "\uE8EE";
            repeat.Font = repeatMode == RepeatMode.Track ? repeatOneFont : repeatGlyphFont;
            repeat.AccessibleName = repeatMode == RepeatMode.Queue ? "Repeat queue" : repeatMode == RepeatMode.Off ? "Repeat off" : "Repeat track";
            // The level is clamped to 0–100, e.g. 130 becomes 100 and −5 becomes 0, before it
            // drives the label and icon.
            volumeSlider.Value = Math.Max(volumeSlider.Minimum, Math.Min(volumeSlider.Maximum, volumeLevel));
            volumeValue.Text = volumeSlider.Value + "%";
            // Picks one of three icons: 0, 1–33, or 34 and above.
            volume.Text = volumeSlider.Value <= 0 ? "\uE74F" : volumeSlider.Value < 34 ? "\uE992" : "\uE767";
            favoriteSelected = isFavorite;
            favorite.Text = favoriteSelected ? "\uEB52" : "\uE00B";
            favorite.AccessibleName = favoriteSelected ? "Remove from Liked Songs" : "Add to Liked Songs";
            favorite.SetSelected(favoriteSelected);
            favorite.SetBaseStyle(LocalfyThemeEngine.Current.Panel, favoriteSelected ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.TextSecondary);
            favoriteMenu.Text = favoriteSelected ? "Remove from Liked Songs" : "Add to Liked Songs";
        }

        /// <summary>
        /// Clamps value into 0–1000, e.g. 1200 becomes 1000. With preserveActiveSeek the thumb
        /// stays where the user holds it, while the enabled state and the time texts still update;
        /// null texts show "0:00".
        /// </summary>
        public void SetProgress(int value, string elapsedText, string durationText, bool enabled, bool preserveActiveSeek)
        {
            progress.Enabled = enabled;
            if (!preserveActiveSeek)
            {
                progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, value));
            }
            elapsed.Text = elapsedText ?? "0:00";
            duration.Text = durationText ?? "0:00";
        }

        /// <summary>
        /// Reapplies the current palette to the window and every control; the toggles take the
        /// accent colour when their stored flag is set.
        /// </summary>
        public void RefreshTheme()
        {
            LocalfyPalette palette = LocalfyThemeEngine.Current;
            BackColor = palette.Background;
            surface.BackColor = palette.Background;
            volumePopup.BackColor = palette.Panel;
            title.ForeColor = palette.Text;
            artist.ForeColor = palette.TextSecondary;
            elapsed.ForeColor = duration.ForeColor = palette.TextSecondary;
            volumeValue.ForeColor = palette.TextSecondary;
            volume.SetBaseStyle(palette.Panel, palette.TextSecondary);
            shuffle.SetBaseStyle(palette.Panel, shuffleSelected ? palette.AccentBright : palette.TextSecondary);
            previous.SetBaseStyle(palette.Panel, palette.Text);
            playPause.SetBaseStyle(palette.Panel, palette.Text);
            next.SetBaseStyle(palette.Panel, palette.Text);
            repeat.SetBaseStyle(palette.Panel, repeatSelected ? palette.AccentBright : palette.TextSecondary);
            lyrics.SetBaseStyle(palette.Panel, lyricsSelected ? palette.AccentBright : palette.TextSecondary);
            queue.SetBaseStyle(palette.Panel, palette.TextSecondary);
            more.SetBaseStyle(palette.Panel, palette.TextSecondary);
            minimize.SetBaseStyle(palette.Panel, palette.TextSecondary);
            expand.SetBaseStyle(palette.Panel, palette.TextSecondary);
            closeButton.SetBaseStyle(palette.Panel, palette.TextSecondary);
            favorite.SetBaseStyle(palette.Panel, favoriteSelected ? palette.AccentBright : palette.TextSecondary);
            shuffle.SetSelected(shuffleSelected);
            repeat.SetSelected(repeatSelected);
            lyrics.SetSelected(lyricsSelected);
            favorite.SetSelected(favoriteSelected);
            // Syncs the menu check with TopMost, so the pin item matches the window state.
            pinMenu.Checked = TopMost;
            // Invalidates child controls as well, so every one repaints in the new colours.
            Invalidate(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SubscribeDpiChanged()
        {
            DpiChanged += delegate
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        LayoutMiniPlayer();
                        UpdateRoundedRegion();
                    });
                }
            };
        }
    }
}
