/*
 * Switches the main window between its home, collection, search, settings, statistics, lyrics and
 * now-playing views, and runs the settings dialogs and the mini player. Each view method sets the
 * shared showing* flags so that at most one is true, makes only its own content panel visible,
 * marks the matching navigation button, and only then lays out and refreshes. The settings methods
 * share one pattern: open a dialog seeded from the catalog, return on anything but OK, copy the
 * results back, call SaveCatalog, push the values to the live audio engine or theme, and report in
 * the status line. The mini player is built once and reused, and every command it sends calls back
 * into this form; its refresh helpers do nothing while it is absent or disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        private void ShowCollection(string kind)
        {
            // Lyrics are closed before the flags change. The detail state is cleared before
            // LayoutCollectionViewport and RefreshCollection run, so the grid opens on the
            // overview for the chosen kind and not on a leftover album or artist detail.
            HideLyricsForNavigation();
            showingHome = false;
            showingCollection = true;
            showingFavorites = false;
            showingSettings = false;
            showingStatistics = false;
            // Clearing the playlist id keeps a playlist from staying selected behind the
            // collection view.
            selectedPlaylistId = "";
            collectionKind = kind;
            // The kind string is used as the heading and as the navigation key, so it must match
            // one of the names that SetActiveNavigation compares against, such as "Albums".
            heading.Text = kind;
            ResetArtistAlbumParent();
            collectionDetailKind = "";
            collectionDetailTracks.Clear();
            // These lines reset the panel to grid mode: the grid is shown, and the detail header,
            // detail list and back button are hidden.
            collectionPanel.AutoScroll = true;
            collectionGrid.Visible = true;
            collectionDetailHeader.Visible = false;
            collectionDetailList.Visible = false;
            collectionDetailBackButton.Visible = false;
            ResetCollectionDetailAccent();
            homePanel.Visible = false;
            tracksView.Visible = false;
            emptyPanel.Visible = false;
            collectionPanel.Visible = true;
            settingsPanel.Visible = false;
            statisticsPanel.Visible = false;
            toolbarPanel.Visible = false;
            SetActiveNavigation(kind);
            // Layout runs before the refresh so the grid is filled at the panel's final size.
            LayoutCollectionViewport();
            RefreshCollection();
            // Dark scrollbars are applied again after the refresh, because the refresh may have
            // created new controls.
            ApplyNativeDarkScrollbars(this);
        }

        private void ShowSettings()
        {
            HideLyricsForNavigation();
            // Settings also clears any selected playlist item in the list, and not only the stored
            // id.
            ResetArtistAlbumParent();
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            showingHome = false;
            showingCollection = false;
            showingFavorites = false;
            showingSettings = true;
            showingStatistics = false;
            heading.Text = "Settings";
            // The first settings card reports the active profile and the profile count with the
            // right plural: one profile gives "Name · 1 profile", three give "Name · 3 profiles".
            settingsCards[0].Controls[0].Text = activeProfile.Name + "  ·  " + profileRegistry.Profiles.Count + (profileRegistry.Profiles.Count == 1 ? " profile" : " profiles");
            settingsCards[0].Controls[1].Text = "Manage profiles saved on this PC. Each profile keeps its own playlists and listening history.";
            // The theme and goal texts are rebuilt every time settings opens, so they show the
            // current state even if it changed while another view was active.
            UpdateThemeDescription();
            UpdateListeningGoalDescription();
            homePanel.Visible = false;
            collectionPanel.Visible = false;
            tracksView.Visible = false;
            emptyPanel.Visible = false;
            toolbarPanel.Visible = false;
            statisticsPanel.Visible = false;
            settingsPanel.Visible = true;
            SetActiveNavigation("Settings");
            ResizeChrome();
        }


        private void ShowListeningGoalSettings()
        {
            // The dialog receives the saved goal together with this week's progress, computed at
            // the moment it opens.
            using (var dialog = new ListeningGoalForm(
                catalog.WeeklyListeningGoalMinutes,
                ListeningGoalPolicy.Calculate(catalog, DateTime.Now)))
            {
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK)
                {
                    return;
                }

                // The entered goal is clamped to 1..10080 before it is stored. An entry of 0
                // becomes 1 and 20000 becomes 10080, so a goal of zero is never saved.
                catalog.WeeklyListeningGoalMinutes = Math.Max(
                    1,
                    Math.Min(10080, dialog.GoalMinutes));
                SaveCatalog();
                UpdateListeningGoalDescription();
                // The statistics view is refreshed only when it is the one on screen. Otherwise it
                // picks up the new goal the next time ShowStatistics calls RefreshStatistics.
                if (showingStatistics)
                {
                    RefreshStatistics();
                }
                status.Text = "Weekly listening goal updated · " +
                              catalog.WeeklyListeningGoalMinutes +
                              " minutes";
            }
        }

        private void UpdateListeningGoalDescription()
        {
            // This can be called before the settings cards exist. In that case nothing is updated,
            // including the statistics subtitle.
            if (weeklyListeningGoalSettingsCard == null)
            {
                return;
            }

            // Progress is computed from the catalog and the current clock on every call, so the
            // text always reflects the moment of the update.
            WeeklyGoalProgress progress = ListeningGoalPolicy.Calculate(
                catalog,
                DateTime.Now);
            // The description is the card's second control. The count check keeps a card with
            // fewer than two controls from throwing.
            Control description = weeklyListeningGoalSettingsCard.Controls.Count > 1
                ? weeklyListeningGoalSettingsCard.Controls[1]
                : null;
            if (description != null)
            {
                // Minute values are multiplied by 60 before FormatListeningTime. For example, 90
                // listened minutes are passed as 5400.
                description.Text = FormatListeningTime(progress.ListenedMinutes * 60d) +
                                   " of " +
                                   FormatListeningTime(progress.GoalMinutes * 60d) +
                                   " this week · " +
                                   progress.RemainingMinutes + " min remaining";
            }

            if (statisticsSubtitle != null)
            {
                // The subtitle uses "N0" in the current culture, so in an English culture 1234
                // minutes read "1,234", with no decimals.
                statisticsSubtitle.Text = "This week: " +
                    progress.ListenedMinutes.ToString("N0",
                        CultureInfo.CurrentCulture) +
                    " / " +
                    progress.GoalMinutes.ToString("N0",
                        CultureInfo.CurrentCulture) +
                    " minutes (" + progress.Percent +
                    "%) · on-device listening history";
            }
        }

        private void ShowVolumeMatching()
        {
            // A null track list counts as empty and null entries are skipped. The two counts only
            // feed the dialog and the status message.
            int trackGainCount = (catalog.Tracks ?? new List<Track>()).Count(track =>
                track != null && track.HasTrackReplayGain);
            int albumGainCount = (catalog.Tracks ?? new List<Track>()).Count(track =>
                track != null && track.HasAlbumReplayGain);
            using (var dialog = new VolumeMatchingForm(
                catalog.VolumeMatchingEnabled,
                catalog.VolumeMatchingMode,
                catalog.VolumeMatchingPreampDb,
                trackGainCount,
                albumGainCount))
            {
                // Cancel leaves the catalog and the playback volume untouched.
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK)
                {
                    return;
                }
                catalog.VolumeMatchingEnabled = dialog.EnabledValue;
                catalog.VolumeMatchingMode = dialog.ModeValue;
                catalog.VolumeMatchingPreampDb = dialog.PreampDb;
                SaveCatalog();
                // SetMediaVolume is called only after the new settings are saved, so the volume is
                // set again from the slider with the new matching mode and preamp already in the
                // catalog.
                SetMediaVolume(volumeBar.Value);
                // Only the mode "Album", in any letter case, reports the album count. Every other
                // mode, including null, reports the track count.
                int selectedCount = string.Equals(
                    dialog.ModeValue,
                    "Album",
                    StringComparison.OrdinalIgnoreCase)
                    ? albumGainCount
                    : trackGainCount;
                status.Text = catalog.VolumeMatchingEnabled
                    ? "ReplayGain active · " + selectedCount +
                      " tracks have matching gain metadata"
                    : "ReplayGain disabled · saved volume restored";
            }
        }

        private void ShowPlaybackEffects()
        {
            using (var dialog = new PlaybackEffectsForm(
                catalog.GaplessPlaybackEnabled,
                catalog.CrossfadeEnabled,
                catalog.CrossfadeSeconds,
                catalog.EqualizerEnabled,
                catalog.EqualizerPreset,
                catalog.EqualizerBandsDb))
            {
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK)
                {
                    return;
                }

                // All six values are copied into the catalog and saved first, so they persist even
                // when no engine exists to apply them to.
                catalog.GaplessPlaybackEnabled = dialog.GaplessEnabled;
                catalog.CrossfadeEnabled = dialog.CrossfadeEnabled;
                catalog.CrossfadeSeconds = dialog.CrossfadeSeconds;
                catalog.EqualizerEnabled = dialog.EqualizerEnabled;
                catalog.EqualizerPreset = dialog.EqualizerPreset;
                catalog.EqualizerBandsDb = dialog.EqualizerBands;
                SaveCatalog();
                // Without an engine the effects are saved but only take effect once playback uses
                // the catalog again.
                if (audioEngine != null)
                {
                    // Transitions and the equalizer are applied before RefreshNextTrackBuffer, so
                    // the next buffered track is prepared with the new settings.
                    audioEngine.SetTransitionSettings(
                        catalog.GaplessPlaybackEnabled,
                        catalog.CrossfadeEnabled,
                        catalog.CrossfadeSeconds);
                    audioEngine.SetEqualizer(
                        catalog.EqualizerEnabled,
                        catalog.EqualizerBandsDb);
                    RefreshNextTrackBuffer();
                }
                status.Text = "Playback effects saved · " +
                              (catalog.GaplessPlaybackEnabled
                                  ? "gapless on" : "gapless off") +
                              " · " +
                              (catalog.CrossfadeEnabled
                                  ? catalog.CrossfadeSeconds +
                                    " second crossfade"
                                  : "crossfade off") +
                              " · " +
                              (catalog.EqualizerEnabled
                                  ? catalog.EqualizerPreset + " EQ"
                                  : "equalizer off");
            }
        }

        private void ShowAudioOutputSettings()
        {
            // A null saved device is treated as "", and the same empty value is used for the
            // comparison and for any rollback.
            string previousDeviceId = catalog.AudioOutputDeviceId ?? "";
            using (var dialog = new AudioOutputSettingsForm(previousDeviceId))
            {
                if (DialogMotion.ShowDialog(dialog, this) != DialogResult.OK)
                {
                    return;
                }

                string selectedDeviceId = dialog.SelectedDeviceId ?? "";
                // Re-selecting the saved device while it is missing changes nothing and only sets
                // a status message. Choosing a different unavailable device still goes on to the
                // switch attempt below.
                if (!dialog.SelectedDeviceAvailable &&
                    string.Equals(selectedDeviceId, previousDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    status.Text = "Saved audio device is unavailable; Windows default is used when playback starts. Reconnect it or choose another device.";
                    return;
                }

                try
                {
                    // A missing engine is raised as an exception so it takes the same warning path
                    // as a failed switch.
                    if (audioEngine == null)
                    {
                        throw new InvalidOperationException("The playback engine is not available.");
                    }
                    // The engine is switched before the catalog is written, so a device the engine
                    // rejects is never saved.
                    audioEngine.SetPreferredOutputDeviceId(selectedDeviceId);
                    catalog.AudioOutputDeviceId = selectedDeviceId;
                    SaveCatalog();
                    // A notice from the engine, when it has one, takes precedence over the plain
                    // confirmation.
                    status.Text = !string.IsNullOrWhiteSpace(audioEngine.OutputDeviceNotice)
                        ? audioEngine.OutputDeviceNotice
                        : "Audio output saved · " + dialog.SelectedDeviceName;
                }
                catch (Exception ex)
                {
                    // The catalog id is put back first. This also covers the case where the engine
                    // switch succeeded but SaveCatalog then threw.
                    catalog.AudioOutputDeviceId = previousDeviceId;
                    string rollbackWarning = "";
                    // A failed rollback is caught here and added to the warning text, so one
                    // message reports both failures.
                    try
                    {
                        if (audioEngine != null)
                        {
                            audioEngine.SetPreferredOutputDeviceId(previousDeviceId);
                        }
                    }
                    catch (Exception rollbackEx)
                    {
                        rollbackWarning = " The previous output could not be restored: " +
                            rollbackEx.GetBaseException().Message;
                    }
                    string message = "Localfy could not switch audio output: " +
                        ex.GetBaseException().Message + rollbackWarning;
                    status.Text = message;
                    MessageBox.Show(
                        this,
                        message,
                        "Audio output",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        private void ShowPortableMode()
        {
            // The mere presence of the protection marker file blocks a portable copy, before any
            // folder dialog is shown.
            if (File.Exists(libraryProtectionMarker))
            {
                MessageBox.Show(
                    this,
                    "Turn off library protection before preparing a portable copy. Protected music is tied to this Windows account.",
                    "Portable mode unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description =
                    "Choose a parent folder for a new 'Localfy Portable' package. " +
                    "The current profiles and referenced audio files will be copied and verified; nothing in the current profile will be moved or deleted.";
                dialog.ShowNewFolderButton = true;
                // A cancelled dialog and an empty or blank path both end silently.
                if (dialog.ShowDialog(this) != DialogResult.OK ||
                    string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return;
                }

                try
                {
                    // The builder receives the library root, the chosen parent folder and the path
                    // of the running executable. The text it returns is inserted into the success
                    // message.
                    string result = PortablePackageBuilder.Prepare(
                        root,
                        dialog.SelectedPath,
                        Assembly.GetExecutingAssembly().Location);
                    MessageBox.Show(
                        this,
                        "Portable copy prepared and SHA-256 verified.\r\n\r\n" + result +
                        "\r\n\r\nThis copies the current profiles and referenced audio files into the portable package. It does not modify this installation or delete the source library. Windows and its Media Player components are still required on the destination PC.",
                        "Portable mode ready",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    status.Text = "Portable copy prepared · source library unchanged";
                }
                catch (Exception ex)
                {
                    // Any exception is shown in a warning box, and the status line keeps its
                    // previous text.
                    MessageBox.Show(
                        this,
                        "Localfy could not prepare a portable copy. No source files were changed.\r\n\r\n" +
                        ex.Message,
                        "Portable mode unavailable",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        private void ShowStatistics()
        {
            HideLyricsForNavigation();
            // Statistics clears the playlist selection the same way ShowSettings does, but leaves
            // the artist and album parent state alone.
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            showingHome = false;
            showingCollection = false;
            showingFavorites = false;
            showingSettings = false;
            showingStatistics = true;
            heading.Text = "Listening Stats";
            homePanel.Visible = false;
            collectionPanel.Visible = false;
            tracksView.Visible = false;
            emptyPanel.Visible = false;
            toolbarPanel.Visible = false;
            settingsPanel.Visible = false;
            statisticsPanel.Visible = true;
            // The statistics panel is brought to the front so it draws above any sibling panel
            // that is still laid over it.
            statisticsPanel.BringToFront();
            SetActiveNavigation("Listening Stats");
            ResizeChrome();
            // The refresh runs after ResizeChrome, so the statistics are filled at the final panel
            // size.
            RefreshStatistics();
        }

        
/// <summary>
/// Builds the theme card text. The accent part appears only when the palette has a non-empty custom
/// accent hex.
/// </summary>
private string ThemeDescription()
{
    LocalfyPalette current = LocalfyThemeEngine.Current;
    // GradientStyle is clamped before it indexes the style names, so a saved value of 5 reads
    // entry 2 and -1 reads entry 0.
    return current.Name +
           (string.IsNullOrEmpty(current.CustomAccentHex) ? "" : "  ·  custom accent " + current.CustomAccentHex) +
           "  ·  " + LocalfyThemeEngine.GradientStyleNames[Math.Max(0, Math.Min(2, catalog.GradientStyle))] +
           " · gradients " + catalog.GradientIntensity +
           "% · artwork " + catalog.ArtworkTintPercent + "%";
}

private void UpdateThemeDescription()
{
    // The method returns early while the cards are not built yet or there are fewer than two. The
    // theme text sits in the second control of the second card.
    if (settingsCards == null || settingsCards.Count < 2)
    {
        return;
    }
    settingsCards[1].Controls[1].Text = ThemeDescription();
}

/// <summary>
/// Restyles every control from the current palette, then updates the theme text and the mini player
/// theme, and then recomputes the artwork accent.
/// </summary>
private void ApplyThemeToControls()
{
    ThemeControlRefresh.Apply(this);
    UpdateThemeDescription();
    RefreshMiniPlayerTheme();
    Track currentTrack = CurrentTrack();
    // The accent source is chosen like this: no current track gives no artwork; a visible
    // now-playing panel with an image uses that image; otherwise the player bar image is used, or
    // null.
    Image artwork = currentTrack == null
        ? null
        : nowPlayingPanel != null && nowPlayingPanel.Visible &&
          nowPlayingArtwork != null && nowPlayingArtwork.Image != null
            ? nowPlayingArtwork.Image
            : playerArtwork == null ? null : playerArtwork.Image;
    UpdateArtworkAmbientAccent(artwork, false);
    // Invalidate(true) repaints child controls as well, so owner-drawn controls pick up the new
    // colors.
    Invalidate(true);
}

private void OpenThemeCustomizer()
{
    // All five theme values are captured before the dialog opens, because the live preview changes
    // the engine while the dialog is shown.
    string previousId = catalog.ThemeId;
    string previousAccent = catalog.CustomAccentHex;
    int previousGradientIntensity = catalog.GradientIntensity;
    int previousArtworkTint = catalog.ArtworkTintPercent;
    int previousGradientStyle = catalog.GradientStyle;

    // Each preview call applies a complete set of theme values to the engine and restyles the
    // window. It does not save anything.
    Action<string, string, int, int, int> preview = delegate(string id, string accent, int gradientIntensity, int artworkTintPercent, int gradientStyle)
    {
        LocalfyThemeEngine.SetTheme(id, accent);
        LocalfyThemeEngine.SetGradientIntensity(gradientIntensity);
        LocalfyThemeEngine.SetArtworkTintPercent(artworkTintPercent);
        LocalfyThemeEngine.SetGradientStyle(gradientStyle);
        ApplyThemeToControls();
    };

    using (var form = new ThemeCustomizerForm(previousId, previousAccent, previousGradientIntensity, previousArtworkTint, previousGradientStyle, preview))
    {
        DialogResult result = DialogMotion.ShowDialog(form, this);
        // On OK only the catalog is written and the engine is not set again, so the engine keeps
        // whatever the preview last applied. Any other result restores the five captured values
        // and restyles the window.
        if (result == DialogResult.OK)
        {
            catalog.ThemeId = form.ThemeId;
            catalog.CustomAccentHex = form.AccentHex;
            catalog.GradientIntensity = form.GradientIntensity;
            catalog.ArtworkTintPercent = form.ArtworkTintPercent;
            catalog.GradientStyle = form.GradientStyle;
            SaveCatalog();
            UpdateThemeDescription();
        }
        else
        {
            LocalfyThemeEngine.SetTheme(previousId, previousAccent);
            LocalfyThemeEngine.SetGradientIntensity(previousGradientIntensity);
            LocalfyThemeEngine.SetArtworkTintPercent(previousArtworkTint);
            LocalfyThemeEngine.SetGradientStyle(previousGradientStyle);
            ApplyThemeToControls();
        }
    }

    
}

private void ToggleLyricsView()
{
    // Closing stops the lyrics timer and finishes running animations before the flag is cleared.
    // The saved heading is restored, or "Home" if it is blank.
    if (showingLyrics)
    {
        lyricsPlaybackTimer.Stop();
        CompleteLyricsAnimations();
        showingLyrics = false;
        heading.Text = string.IsNullOrWhiteSpace(lyricsReturnHeading) ? "Home" : lyricsReturnHeading;
        var lyricsBaseButton = lyricsButton as MotionButton; if (lyricsBaseButton != null) lyricsBaseButton.SetBaseStyle(Surface, UiText);
        UpdateNowPlayingButtonState();
        RefreshTracks();
        ResizeChrome();
        return;
    }

    // The heading is saved before it is replaced, so closing lyrics and ToggleNowPlaying can tell
    // where the user came from.
    lyricsReturnHeading = heading.Text;
    showingLyrics = true;
    heading.Text = "Lyrics";
    var activeLyricsButton = lyricsButton as MotionButton;
    if (activeLyricsButton != null) activeLyricsButton.SetBaseStyle(LocalfyThemeEngine.Current.AccentSurface, AccentBright);
    UpdateNowPlayingButtonState();
    // Lyrics are loaded and the layout is sized before UpdateLyricsAtPosition jumps to the
    // playback position, and the timer is started last.
    LoadLyricsForTrack(CurrentTrack());
    RefreshTracks();
    ResizeChrome();
    UpdateLyricsAtPosition(ReadPlaybackPosition(), true);
    UpdateLyricsPlaybackTimer();
}

private void ToggleNowPlaying()
{
    // This must be read before showingLyrics is cleared below. It is true only when lyrics were
    // opened from the now-playing view.
    bool wasNowPlaying = showingLyrics &&
        string.Equals(lyricsReturnHeading, "Now Playing", StringComparison.OrdinalIgnoreCase);

    // Leaving lyrics always comes first. The heading returns to "Now Playing" or to the heading
    // that was saved when lyrics opened.
    if (showingLyrics)
    {
        lyricsPlaybackTimer.Stop();
        CompleteLyricsAnimations();
        showingLyrics = false;
        lyricsPanel.Visible = false;
        var lyricsToggle = lyricsButton as MotionButton;
        if (lyricsToggle != null) lyricsToggle.SetBaseStyle(Surface, UiText);
        heading.Text = wasNowPlaying
            ? "Now Playing"
            : lyricsReturnHeading;
    }

    // There are three cases. Lyrics opened from now-playing go back to now-playing. An open
    // now-playing view closes and restores its saved heading, or "Home". Otherwise now-playing
    // opens and remembers the current heading.
    if (wasNowPlaying)
    {
        showingNowPlaying = true;
        nowPlayingPanel.Visible = true;
        RefreshNowPlayingTrack();
    }
    else if (showingNowPlaying)
    {
        showingNowPlaying = false;
        nowPlayingPanel.Visible = false;
        heading.Text = string.IsNullOrWhiteSpace(nowPlayingReturnHeading)
            ? "Home"
            : nowPlayingReturnHeading;
    }
    else
    {
        nowPlayingReturnHeading = heading.Text;
        showingNowPlaying = true;
        heading.Text = "Now Playing";
        nowPlayingPanel.Visible = true;
        RefreshNowPlayingTrack();
    }

    UpdateNowPlayingButtonState();
    RefreshTracks();
    ResizeChrome();
}

private void EnterFullscreenNowPlaying()
{
    if (isFullscreenNowPlaying) return;
    // Now-playing is made the plain visible view first, without lyrics, so the fullscreen view
    // starts from now-playing.
    if (!showingNowPlaying || showingLyrics) ToggleNowPlaying();

    // For a maximized window RestoreBounds is saved instead of Bounds, so that leaving fullscreen
    // returns the normal size and not the screen area.
    preFullscreenBounds = WindowState == FormWindowState.Maximized
        ? RestoreBounds : Bounds;
    preFullscreenWindowState = WindowState;
    preFullscreenBorderStyle = FormBorderStyle;
    isFullscreenNowPlaying = true;

    // The window is set to Normal and made borderless before Bounds is set to the whole screen of
    // the monitor it is on.
    WindowState = FormWindowState.Normal;
    FormBorderStyle = FormBorderStyle.None;
    Bounds = Screen.FromControl(this).Bounds;
    sidebarPanel.Visible = false;
    playerBar.Visible = false;
    headerPanel.Visible = false;
    toolbarPanel.Visible = false;
    homePanel.Visible = false;
    collectionPanel.Visible = false;
    tracksView.Visible = false;
    emptyPanel.Visible = false;
    settingsPanel.Visible = false;
    statisticsPanel.Visible = false;
    lyricsPanel.Visible = false;
    // Only the now-playing panel and the exit button stay visible. The exit button is brought to
    // the front after layout so it stays above the panel.
    nowPlayingPanel.Visible = true;
    fullscreenExitButton.Visible = true;
    nowPlayingFullscreenButton.Visible = false;
    nowPlayingPanel.BringToFront();
    LayoutNowPlayingPanel();
    fullscreenExitButton.BringToFront();
    RefreshNowPlayingTrack();
    // Focus returns to the form, so it receives keyboard input while in fullscreen.
    Focus();
}

private void ExitFullscreenNowPlaying()
{
    // Repeated calls are ignored. The flag is cleared first.
    if (!isFullscreenNowPlaying) return;
    isFullscreenNowPlaying = false;
    fullscreenExitButton.Visible = false;
    nowPlayingFullscreenButton.Visible = true;
    sidebarPanel.Visible = true;
    playerBar.Visible = true;
    headerPanel.Visible = true;
    // The state goes to Normal before the saved bounds are applied and the saved state is
    // restored, so a window that was maximized keeps its earlier normal size as its restore size.
    WindowState = FormWindowState.Normal;
    FormBorderStyle = preFullscreenBorderStyle;
    Bounds = preFullscreenBounds;
    WindowState = preFullscreenWindowState;
    ResizeChrome();
}
private void UpdateNowPlayingButtonState()
{
    if (nowPlayingButton == null)
    {
        return;
    }

    // The button also shows as active while lyrics are open on top of now-playing.
    bool active = showingNowPlaying ||
        (showingLyrics &&
         string.Equals(lyricsReturnHeading, "Now Playing", StringComparison.OrdinalIgnoreCase));
    var nowPlayingToggle = nowPlayingButton as MotionButton;
    if (nowPlayingToggle != null) nowPlayingToggle.SetBaseStyle(active ? LocalfyThemeEngine.Current.AccentSurface : Surface, active ? AccentBright : UiText);
}

private void OpenMiniPlayer()
{
    if (isShuttingDown)
    {
        return;
    }

    // A new mini player is built only when there is none or the old one has been disposed.
    // Otherwise the existing window is reused.
    if (miniPlayer == null || miniPlayer.IsDisposed)
    {
        var form = new MiniPlayerForm(
            delegate { TogglePlay(); },
            delegate { PreviousTrack(); },
            delegate { NextTrack(); },
            delegate
            {
                shuffle = !shuffle;
                ApplyPlaybackModes();
                SavePlaybackState();
            },
            delegate { CycleRepeatMode(); },
            delegate
            {
                BeginLyricsSeek();
                miniPlayerSeeking = true;
            },
            delegate(int value) { PreviewMiniPlayerSeek(value); },
            delegate
            {
                CommitSeek();
                miniPlayerSeeking = false;
                RefreshNowPlayingProgress();
            },
            delegate { ShowMainWindow(); },
            delegate
            {
                ShowMainWindow();
                if (!showingNowPlaying || showingLyrics)
                {
                    ToggleNowPlaying();
                }
                EnterFullscreenNowPlaying();
            },
            delegate
            {
                ShowMainWindow();
                ToggleLyricsView();
                RefreshMiniPlayerControls();
            },
            delegate
            {
                ShowMainWindow();
                ShowQueue();
            },
            delegate
            {
                Track current = CurrentTrack();
                if (current != null)
                {
                    ToggleFavorite(current);
                }
            },
            delegate(int value)
            {
                // Values from the mini player are clamped to the slider range before they are
                // assigned, so an out-of-range value is pinned to the nearest end.
                volumeBar.Value = Math.Max(volumeBar.Minimum, Math.Min(volumeBar.Maximum, value));
            },
            delegate { FlushVolumeSave(); });
        form.PlaceNear(Bounds);
        miniPlayer = form;
        // The reference is cleared only if it still points to this form. A closed form therefore
        // cannot remove a newer instance, and an unfinished seek flag is reset.
        form.FormClosed += delegate
        {
            miniPlayerSeeking = false;
            if (ReferenceEquals(miniPlayer, form))
            {
                miniPlayer = null;
            }
        };
    }

    // The theme, track, controls and progress are refreshed every time, so a reused window also
    // shows the current state.
    RefreshMiniPlayerTheme();
    RefreshMiniPlayerTrack();
    if (!miniPlayer.Visible)
    {
        miniPlayer.Show();
    }
    miniPlayer.Activate();
}

private void PreviewMiniPlayerSeek(int value)
{
    // With no known duration or no progress bar a preview is ignored. The actual seek happens in
    // CommitSeek.
    if (currentDuration <= 0 || progressBar == null)
    {
        return;
    }
    int clamped = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value));
    progressBar.Value = clamped;
    // Example with a slider maximum of 1000 and a 200-second track: a value of 250 previews 200 ×
    // 250 / 1000 = 50 seconds.
    double position = currentDuration * clamped / progressBar.Maximum;
    elapsedLabel.Text = FormatTime(position);
    if (nowPlayingProgressBar != null)
    {
        nowPlayingProgressBar.Value = clamped;
        nowPlayingElapsedLabel.Text = elapsedLabel.Text;
    }
    // Lyrics follow the previewed position immediately, and the mini player receives the new
    // progress afterwards.
    UpdateLyricsAtPosition(position, true);
    RefreshMiniPlayerProgress();
}

private void ShowMainWindow()
{
    if (IsDisposed || isShuttingDown)
    {
        return;
    }
    // The window is un-minimized and shown if hidden, then activated and brought to the front. The
    // disposed and shutdown checks keep this from reopening a closing form.
    if (WindowState == FormWindowState.Minimized)
    {
        WindowState = FormWindowState.Normal;
    }
    if (!Visible)
    {
        Show();
    }
    Activate();
    BringToFront();
}

private void RefreshMiniPlayerTheme()
{
    if (miniPlayer != null && !miniPlayer.IsDisposed)
    {
        miniPlayer.RefreshTheme();
    }
}

private void RefreshMiniPlayerTrack()
{
    if (miniPlayer == null || miniPlayer.IsDisposed)
    {
        return;
    }
    Track track = CurrentTrack();
    // The artwork is disposed as soon as SetTrack returns, so the mini player cannot keep this
    // image instance.
    using (Image artwork = track == null ? null : CreateArtwork(track, S(520)))
    {
        miniPlayer.SetTrack(track, artwork);
    }
    RefreshMiniPlayerControls();
    RefreshMiniPlayerProgress();
}

private void RefreshMiniPlayerControls()
{
    if (miniPlayer == null || miniPlayer.IsDisposed)
    {
        return;
    }
    Track track = CurrentTrack();
    // Playback counts as available when a current track exists or the catalog has any tracks, even
    // if the queue is empty.
    bool hasLibrary = track != null ||
        (catalog != null && catalog.Tracks != null && catalog.Tracks.Count > 0);
    miniPlayer.SetPlaybackState(
        isPlaying,
        hasLibrary,
        currentQueue.Count > 0,
        shuffle,
        repeatMode,
        catalog == null ? 0 : catalog.Volume,
        track != null && track.IsFavorite,
        showingLyrics);
}

private void RefreshMiniPlayerProgress()
{
    if (miniPlayer == null || miniPlayer.IsDisposed || progressBar == null)
    {
        return;
    }
    // The mini player copies the main progress bar and the labels, so it depends on those being
    // updated first, as PreviewMiniPlayerSeek does.
    miniPlayer.SetProgress(
        progressBar.Value,
        elapsedLabel.Text,
        durationLabel.Text,
        progressBar.Enabled,
        miniPlayerSeeking);
}

private void SetSearchKind(string kind)
{
    // The search view is opened through ShowLibrary only when the heading is not already "Search".
    // After that the kind is switched inside the search view.
    if (heading.Text != "Search")
    {
        ShowLibrary("Search");
    }
    showingFavorites = false;
    searchKind = kind;
    // Artist return state and the double-click suppression are cleared, so a back action cannot
    // jump into a detail from an earlier search.
    collectionDetailReturnToArtist = false;
    collectionDetailReturnArtistTitle = "";
    collectionDetailReturnArtistTracks.Clear();
    suppressAlbumTrackDoubleClickAfterArtistNavigation = false;
    collectionDetailKind = "";
    collectionDetailTracks.Clear();
    collectionPanel.AutoScroll = true;
    collectionGrid.Visible = true;
    collectionDetailHeader.Visible = false;
    collectionDetailList.Visible = false;
    collectionDetailBackButton.Visible = false;
    // "Tracks" uses the track list. Every other kind uses the collection grid, with the kind as
    // the collection key.
    if (kind == "Tracks")
    {
        showingCollection = false;
        collectionPanel.Visible = false;
        tracksView.Visible = true;
    }
    else
    {
        showingCollection = true;
        collectionKind = kind;
        tracksView.Visible = false;
    }
    RefreshTracks();
}

private void UpdateSearchTabs(bool visible)
{
    // All four tabs are shown or hidden together. The one matching searchKind is highlighted, and
    // a kind matching none of them leaves all four inactive.
    searchTracksTab.Visible = searchAlbumsTab.Visible =
        searchArtistsTab.Visible = searchPlaylistsTab.Visible = visible;
    SetFilterTab(searchTracksTab, searchKind == "Tracks");
    SetFilterTab(searchAlbumsTab, searchKind == "Albums");
    SetFilterTab(searchArtistsTab, searchKind == "Artists");
    SetFilterTab(searchPlaylistsTab, searchKind == "Playlists");
}

private void SetFilterTab(Button button, bool active)
{
    // A MotionButton gets its base style so its hover animation uses the new colors. Any other
    // button gets its colors set directly.
    var motionButton = button as MotionButton;
    if (motionButton != null)
    {
        motionButton.SetBaseStyle(active ? LocalfyThemeEngine.Current.AccentSurface : Surface, active ? AccentBright : Muted);
        return;
    }

    button.BackColor = active ? LocalfyThemeEngine.Current.AccentSurface : Surface;
    button.ForeColor = active ? AccentBright : Muted;
}

/// <summary>
/// Names are compared exactly, so any other string, such as a playlist name, leaves every
/// navigation button inactive.
/// </summary>
private void SetActiveNavigation(string active)
{
    SetNavState(homeButton, active == "Home");
    SetNavState(searchButton, active == "Search");
    SetNavState(libraryButton, active == "Your Library");
    SetNavState(likedSongsButton, active == "Liked Songs");
    SetNavState(albumsButton, active == "Albums");
    SetNavState(artistsButton, active == "Artists");
    SetNavState(playlistsButton, active == "Playlists");
    SetNavState(statisticsButton, active == "Listening Stats");
    SetNavState(settingsButton, active == "Settings");
}

private void SetNavState(NavigationButton button, bool active)
{
    if (button == null)
    {
        return;
    }
    button.SetActive(active);
}

private List<Track> HomeRecentTracks()
{
    // Returns the ten most recently added tracks, newest first. Tracks with the same Added value
    // keep their catalog order, because OrderByDescending is a stable sort.
    return catalog.Tracks.OrderByDescending(t => t.Added).Take(10).ToList();
}

}
}
