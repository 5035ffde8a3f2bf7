/*
 * Runs the main window's now-playing layout and playback lifecycle. It builds a media facade over
 * the audio engine, polls that facade on a timer, reacts to its play-state events, and handles
 * profiles, playlists, track edits, removal and backups. The media object is reached by member
 * name through reflection, and nearly every call that touches it is wrapped so a failure cannot
 * escape. A playback generation number ties queued callbacks to the track that raised them. Both
 * the timer and the state event route end-of-track into ProcessMediaEnded, which acts once per
 * generation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Places every now-playing control from the panel's current client size. It does nothing
        /// while the panel is missing or has no width. Layout runs top to bottom: action row, then
        /// a content area, then the scrubber pinned near the bottom. Inside the content area, the
        /// artwork sits on the left and a text-and-buttons group sits on the right, each centred
        /// vertically.
        /// </summary>
        void LayoutNowPlayingPanel()
        {
            if (nowPlayingPanel == null || nowPlayingPanel.ClientSize.Width <= 0) return;
            int width = nowPlayingPanel.ClientSize.Width;
            int height = nowPlayingPanel.ClientSize.Height;
            // Action row first; the content area sits between it and the scrubber.
            int actions = LayoutNowPlayingActions(width, isFullscreenNowPlaying);
            int margin = Math.Min(S(isFullscreenNowPlaying ? 36 : 24), Math.Max(1, width / 12));
            int scrubberHeight = S(38);
            // Max keeps the scrubber below the action row even when the panel is too short to pin
            // it to the bottom edge.
            int scrubberY = Math.Max(actions + S(12), height - scrubberHeight - S(14));
            int contentTop = actions + S(16);
            int contentBottom = scrubberY - S(14);
            int contentHeight = Math.Max(1, contentBottom - contentTop);
            Track current = CurrentTrack();
            bool hasTrack = current != null;
            int gap = S(22);
            int availableWidth = Math.Max(1, width - margin * 2);
            int maximumArtwork = S(isFullscreenNowPlaying ? 560 : 340);
            // With no current track the artwork gets zero size and the text starts at the margin.
            // Otherwise the side is the smallest of the cap, the content height and 40% of the
            // usable width. For example, a usable width of 500 gives at most 200.
            int artworkSize = hasTrack ? Math.Max(1, Math.Min(maximumArtwork, Math.Min(contentHeight, (int)(availableWidth * .40f)))) : 0;
            int textLeft = hasTrack ? margin + artworkSize + gap : margin;
            int textWidth = Math.Max(1, width - margin - textLeft);
            int artworkY = contentTop + Math.Max(0, (contentHeight - artworkSize) / 2);
            // The artwork bounds are left untouched when there is no track, because the text block
            // then claims that space.
            if (hasTrack) nowPlayingArtwork.SetBounds(margin, artworkY, artworkSize, artworkSize);

            // Text scales within the detail therefore no text expands into the artwork.
            int playButtonSize = Math.Min(S(isFullscreenNowPlaying ? 84 : 72), Math.Max(S(28), textWidth / 5 - S(6)));
            int actionSize = Math.Min(S(50), Math.Max(S(24), textWidth / 5 - S(10)));
            // The title takes whatever height is left after the button row and the artist and
            // album lines. It is clamped so it never collapses below a minimum or grows past a
            // mode-dependent cap.
            int titleHeight = Math.Max(S(20), Math.Min(S(isFullscreenNowPlaying ? 72 : 60), contentHeight - playButtonSize - S(58)));
            int actionGroupTop = titleHeight + S(48);
            int groupHeight = actionGroupTop + S(10) + playButtonSize;
            // The title, the two detail lines and the button row are centred together as one
            // block, so their relative spacing stays fixed.
            int textY = contentTop + Math.Max(0, (contentHeight - groupHeight) / 2);
            int favoriteSize = Math.Min(S(32), Math.Max(1, textWidth / 5));
            // Room is reserved on the right for the favourite button so a long title never runs
            // under it.
            int titleWidth = Math.Max(1, textWidth - favoriteSize - S(10));
            nowPlayingTitle.SetBounds(textLeft, textY, titleWidth, titleHeight);
            nowPlayingArtist.SetBounds(textLeft, textY + titleHeight + S(2), textWidth, S(22));
            nowPlayingAlbum.SetBounds(textLeft, textY + titleHeight + S(26), textWidth, S(22));

            // The favorite button sits at the right of the title.
            // The five transport buttons are centred in equal slots.
            nowPlayingFavoriteButton.SetBounds(textLeft + textWidth - favoriteSize, textY + S(4), favoriteSize, favoriteSize);
            // The button row starts just below the title group. Its row height is playButtonSize, the
            // size of the largest, middle button.
            int actionTop = textY + actionGroupTop + S(10);
            Button[] buttons = new[] { nowPlayingShuffleButton, nowPlayingPreviousButton, nowPlayingPlayButton, nowPlayingNextButton, nowPlayingRepeatButton };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Index 2 is the play button in the array above, so it gets the larger size. The
                // smaller buttons are offset down by half the difference so all five share one
                // centre line.
                int size = i == 2 ? playButtonSize : actionSize;
                // Each button is centred in one fifth of the text width. With a textWidth of 400,
                // the centres fall 40, 120, 200, 280 and 360 pixels from textLeft.
                int centre = textLeft + (int)Math.Round(textWidth * (i + .5) / buttons.Length);
                buttons[i].SetBounds(centre - size / 2, actionTop + (playButtonSize - size) / 2, size, size);
            }

            // The rounded timeline surface is capped in width and centred.
            int scrubberBackgroundWidth = Math.Max(1, Math.Min(S(1240), availableWidth));
            nowPlayingTimelineSurface.SetBounds((width - scrubberBackgroundWidth) / 2, scrubberY, scrubberBackgroundWidth, scrubberHeight);
            // Sending the surface to the back keeps it behind the other controls that share the
            // panel.
            nowPlayingTimelineSurface.SendToBack();
            int timeWidth = Math.Min(S(68), Math.Max(1, scrubberBackgroundWidth / 5)); int timeSideMargin = S(8); int trackLeft = timeSideMargin + timeWidth + S(8);
            // The time labels and the progress bar use coordinates relative to the timeline
            // surface, not the panel, so they sit inside the rounded background.
            nowPlayingElapsedLabel.SetBounds(timeSideMargin, 0, timeWidth, scrubberHeight);
            nowPlayingDurationLabel.SetBounds(Math.Max(0, scrubberBackgroundWidth - timeSideMargin - timeWidth), 0, timeWidth, scrubberHeight);
            // The bar is inset by the same amount on both sides, so it stays centred between the
            // elapsed and duration labels.
            nowPlayingProgressBar.SetBounds(trackLeft, (scrubberHeight - S(22)) / 2, Math.Max(1, scrubberBackgroundWidth - trackLeft * 2), S(22));
        }


        /// <summary>
        /// Builds the playback engine and the facade that exposes it as the media and controls
        /// objects used everywhere else. On any failure all three references are nulled and the
        /// base message is kept in mediaInitializationError. Callers test media for null to learn
        /// that playback is unavailable.
        /// </summary>
        void InitializeMedia()
        {
            try
            {
                audioEngine = new AudioPlaybackEngine();
                // The preferred output device comes from the loaded catalog, so the catalog must
                // already be loaded before this runs.
                audioEngine.SetPreferredOutputDeviceId(catalog.AudioOutputDeviceId);
                audioEngine.TrackTransitioned += OnAudioTrackTransitioned;
                audioMediaFacade = new AudioPlaybackMediaFacade(audioEngine);
                media = audioMediaFacade;
                controls = audioMediaFacade.controls;
                SetMediaSetting("autoStart", false);
                // Volume is applied last because SetMediaVolume returns early while media is still
                // null.
                SetMediaVolume(volumeBar.Value);
            }
            catch (Exception ex)
            {
                media = null;
                controls = null;
                audioMediaFacade = null;
                mediaInitializationError = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Subscribes OnMediaPlayStateChanged to the media object's play-state COM event. A
        /// non-null mediaPlayStateHandler marks the subscription as live, which makes repeat calls
        /// harmless. If hooking fails, the field is cleared so a later call can try again.
        /// </summary>
        void AttachPlaybackStateEvents()
        {
            if (media == null || mediaPlayStateHandler != null)
                return;

            mediaPlayStateHandler = OnMediaPlayStateChanged;
            try
            {
                ComEventsHelper.Combine(media, WmpEventSourceInterfaceId, WmpPlayStateChangeDispatchId, mediaPlayStateHandler);
            }
            catch
            {
                mediaPlayStateHandler = null;
            }
        }

        /// <summary>
        /// Undoes AttachPlaybackStateEvents. The field is cleared even when removal throws, so the
        /// window never believes it still holds a subscription.
        /// </summary>
        void DetachPlaybackStateEvents()
        {
            if (media == null || mediaPlayStateHandler == null)
                return;

            try
            {
                ComEventsHelper.Remove(media, WmpEventSourceInterfaceId, WmpPlayStateChangeDispatchId, mediaPlayStateHandler);
            }
            catch
            {
            }
            mediaPlayStateHandler = null;
        }

        void OnMediaPlayStateChanged(int newState)
        {
            // State changes may arrive off the UI thread, so the work is queued
            // onto the UI thread instead of touching controls here.
            if (isShuttingDown || this.IsDisposed || !this.IsHandleCreated)
                return;

            // The generation is captured before queuing, so the queued work can tell that a
            // different track has started meanwhile and ignore itself.
            int generation = playbackGeneration;
            // State 8 is handled as the end of the track, and only while the window considers
            // itself playing. ProcessMediaEnded still re-checks everything once it runs on the UI
            // thread.
            if (newState == 8 && isPlaying)
            {
                try
                {
                    this.BeginInvoke(new MethodInvoker(delegate { ProcessMediaEnded(generation); }));
                }
                catch
                {
                }
            }
            // For these states the duration may have become readable, so a refresh is attempted.
            // The now-playing controls are redrawn only when a duration is actually known.
            if (newState == 2 || newState == 3 || newState == 6 || newState == 10)
            {
                try
                {
                    this.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (generation != playbackGeneration || isShuttingDown || this.IsDisposed)
                            return;
                        if (TryRefreshCurrentDuration())
                            RefreshNowPlayingControls();
                    }));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Treats the last recorded position as the end when it lies within a tail of 2% of the
        /// duration, clamped to 1.5 to 5 seconds. A 180 s track has a 3.6 s tail, so it counts from
        /// 176.4 s. A 30 s track uses 1.5 s and a 600 s track uses 5 s. With no duration or no
        /// recorded position, it returns false.
        /// </summary>
        bool LastPositionWasNearEnd()
        {
            if (currentDuration <= 0 || lastKnownPlaybackPosition <= 0)
                return false;

            double tail = Math.Max(1.5, Math.Min(5.0, currentDuration * 0.02));
            return lastKnownPlaybackPosition >= currentDuration - tail;
        }

        /// <summary>
        /// Advances to the next track once per playback generation. Both the play-state event and
        /// the timer can detect the end, and completionHandledGeneration stops the second report
        /// from skipping an extra track. Stale generations, a stopped player and shutdown are
        /// ignored.
        /// </summary>
        void ProcessMediaEnded(int generation)
        {
            if (generation != playbackGeneration || completionHandledGeneration == generation || !isPlaying || isShuttingDown)
                return;

            completionHandledGeneration = generation;
            // The listening session is updated with the final position before NextTrack changes
            // the current track.
            UpdateListeningSession(ReadPlaybackPosition());
            NextTrack();
        }

        /// <summary>
        /// Puts the UI into a stopped state without moving the queue. Both timers stop so that
        /// polling and lyric updates cease. Callers may overwrite the status text afterwards with a
        /// more specific message.
        /// </summary>
        void StopUnexpectedly()
        {
            isPlaying = false;
            timer.Stop();
            lyricsPlaybackTimer.Stop();
            playButton.Text = "\uE768";
            status.Text = "Playback stopped before the track ended. Try playing the track again.";
            RefreshNowPlayingControls();
            if (showingLyrics) CompleteLyricsAnimations();
        }

        // The GetMedia / SetMedia / SetMediaSetting / InvokeMedia helpers below
        // reach the media object (controls.play(), controls.pause(),
        // settings.volume, etc.) through reflection.
        object GetMedia(string property)
        {
            // Every helper below depends on media being non-null. Only InvokeMedia checks for null
            // itself, and only for "close".
            return media.GetType().InvokeMember(property, BindingFlags.GetProperty, null, media, null);
        }

        void SetMedia(string property, object value)
        {
            media.GetType().InvokeMember(property, BindingFlags.SetProperty, null, media, new object[] { value });
        }

        void SetMediaSetting(string property, object value)
        {
            object settings = GetMedia("settings");
            settings.GetType().InvokeMember(property, BindingFlags.SetProperty, null, settings, new object[] { value });
        }

        void InvokeMedia(string method)
        {
            if (method == "close" && media == null)
                return;
            // "close" is sent to the media object itself. Every other method name goes to the
            // controls object.
            object target = method == "close" ? media : controls;
            target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, null);
        }

        /// <summary>
        /// Sets the output volume from the slider value. ReplayGainPolicy adjusts it for the
        /// current track first. While a sleep timer with fade is running, SleepTimerFadePolicy then
        /// scales it by the seconds left before the deadline. The result is clamped to 0–100, and
        /// any failure is swallowed so a volume change never interrupts the UI.
        /// </summary>
        void SetMediaVolume(int value)
        {
            try
            {
                if (media == null)
                    return;

                int effective = ReplayGainPolicy.Apply(value, CurrentTrack(), catalog);
                // The fade applies only when every condition holds: the timer is running, fade is
                // on, the ramp is positive and a deadline has been set.
                if (sleepTimerClock != null
                    && sleepTimerClock.Enabled
                    && sleepTimerFadeEnabled
                    && sleepTimerFadeRampSeconds > 0
                    && sleepTimerDeadlineUtc != DateTime.MinValue)
                {
                    double secondsRemaining = (sleepTimerDeadlineUtc - DateTime.UtcNow).TotalSeconds;
                    effective = SleepTimerFadePolicy.Apply(effective, secondsRemaining, sleepTimerFadeRampSeconds);
                }


                object settings = GetMedia("settings");
                settings.GetType().InvokeMember(
                    "volume",
                    BindingFlags.SetProperty,
                    null,
                    settings,
                    new object[] { Math.Max(0, Math.Min(100, effective)) });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true at once when a duration is already known. Otherwise it reads the duration
        /// from the media's current item, but only if that item's source matches the current track.
        /// This rules out a length read from the previous track while loading. On success it also
        /// syncs both progress bars, the time labels and the mini player.
        /// </summary>
        bool TryRefreshCurrentDuration()
        {
            if (currentDuration > 0)
                return true;
            if (media == null)
                return false;

            Track current = CurrentTrack();
            if (current == null || string.IsNullOrWhiteSpace(current.Path))
                return false;

            try
            {
                object mediaItem = GetMedia("currentMedia");
                if (mediaItem == null)
                    return false;

                string mediaSource = Convert.ToString(mediaItem.GetType().InvokeMember("sourceURL", BindingFlags.GetProperty, null, mediaItem, null));
                // Protected audio is played from the engine's own path, not the catalog path, so
                // the match is made against audioEngine.CurrentPath.
                string expectedSource = ProtectedLibraryStorage.IsProtectedAudio(current.Path) && audioEngine != null ? audioEngine.CurrentPath : current.Path;
                if (!MediaSourceMatchesTrack(mediaSource, expectedSource))
                    return false;

                double duration = Convert.ToDouble(mediaItem.GetType().InvokeMember("duration", BindingFlags.GetProperty, null, mediaItem, null));
                // NaN, infinite and near-zero values are rejected so a media item that is still
                // loading does not lock in a wrong length.
                if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0.05)
                    return false;

                currentDuration = duration;
                current.DurationSeconds = duration;
                double position = Math.Max(0, Math.Min(currentDuration, ReadPlaybackPosition()));
                // While the user drags the scrubber, the bar positions are left alone so they do
                // not jump under the pointer. The labels still update.
                if (!seeking)
                {
                    // The position is scaled to the bar's range. For example, 90 s of a 180 s
                    // track on a Maximum of 1000 gives 500.
                    int progress = Math.Max(0, Math.Min(progressBar.Maximum, (int)((position * progressBar.Maximum) / currentDuration)));
                    progressBar.Value = progress;
                    if (nowPlayingProgressBar != null) nowPlayingProgressBar.Value = progress;
                }

                elapsedLabel.Text = FormatTime(position);
                durationLabel.Text = FormatTime(currentDuration);
                nowPlayingElapsedLabel.Text = elapsedLabel.Text;
                nowPlayingDurationLabel.Text = durationLabel.Text;
                progressBar.Enabled = true;
                if (nowPlayingProgressBar != null) nowPlayingProgressBar.Enabled = true;
                RefreshMiniPlayerProgress();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares a media source string with a track path. A file URI is first turned into a
        /// local path and unescaped. Both sides are then made absolute and stripped of trailing
        /// separators, and compared ignoring case. If any step throws, the function falls back to a
        /// case-insensitive comparison of the trimmed raw strings. Blank input never matches.
        /// </summary>
        static bool MediaSourceMatchesTrack(string mediaSource, string trackPath)
        {
            if (string.IsNullOrWhiteSpace(mediaSource) || string.IsNullOrWhiteSpace(trackPath))
                return false;

            try
            {
                string rawSource = mediaSource.Trim();
                Uri uri;
                if (Uri.TryCreate(rawSource, UriKind.Absolute, out uri) && uri.IsFile)
                    rawSource = uri.LocalPath;

                string source = Uri.UnescapeDataString(rawSource);
                string current = Path.GetFullPath(trackPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string expected = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(current, expected, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(mediaSource.Trim(), trackPath.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Polls the media on each tick while playing. It checks for an output failure first, then
        /// for end of track or an unexpected stop, then learns the duration. Once the duration is
        /// known, it applies a pending resume or bookmark and pushes the position to the session,
        /// bars, labels and lyrics. Any exception is swallowed so one bad tick cannot stop the
        /// polling.
        /// </summary>
        void OnTimer(object sender, EventArgs e)
        {
            try
            {
                if (!isPlaying || media == null)
                    return;

                if (audioEngine != null && audioEngine.OutputError != null)
                {
                    StopUnexpectedly();
                    status.Text = "Audio output stopped. Choose another device in Settings, then press Play to try again.";
                    return;
                }

                if (playbackActivityMark != null)
                    playbackActivityMark.AdvanceFrame();

                int state = Convert.ToInt32(GetMedia("playState"));
                // State 1 counts as a natural end only when the last recorded position was inside
                // the end tail. The same state with a known, non-zero position elsewhere in the
                // track is reported as an unexpected stop below.
                if (state == 8 || (state == 1 && LastPositionWasNearEnd()))
                {
                    ProcessMediaEnded(playbackGeneration);
                    return;
                }
                if (state == 1 && currentDuration > 0 && lastKnownPlaybackPosition > 0)
                {
                    StopUnexpectedly();
                    return;
                }

                if (currentDuration <= 0)
                    TryRefreshCurrentDuration();

                if (currentDuration > 0)
                {
                    // The saved position is restored only once the duration is known. It is
                    // clamped to at least two seconds before the end, so a 200 s saved position on
                    // a 180 s track seeks to 178 s. The flag is cleared even when nothing is
                    // sought.
                    if (resumePending && currentDuration > 0)
                    {
                        double restoredPosition = Math.Max(0, Math.Min(catalog.LastPosition, Math.Max(0, currentDuration - 2)));
                        if (restoredPosition > 0)
                            controls.GetType().InvokeMember("currentPosition", BindingFlags.SetProperty, null, controls, new object[] { restoredPosition });
                        resumePending = false;
                    }

                    // Apply a pending per-track bookmark once the duration is known.
                    // Cleared after the seek so later scrubbing is never reset.
                    Track activeTrackForBookmark = CurrentTrack();
                    // A bookmark applies only while its track is the current one. It then replaces
                    // any pending resume, because resumePending is also cleared.
                    if (!string.IsNullOrWhiteSpace(pendingBookmarkTrackId)
                        && activeTrackForBookmark != null
                        && string.Equals(activeTrackForBookmark.Id, pendingBookmarkTrackId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The target is clamped to stay 0.1 s short of the end, so seeking to a
                        // bookmark cannot immediately trigger end-of-track.
                        double bookmarkTarget = Math.Max(0, Math.Min(Math.Max(0, currentDuration - 0.1), pendingBookmarkPosition));
                        controls.GetType().InvokeMember("currentPosition", BindingFlags.SetProperty, null, controls, new object[] { bookmarkTarget });
                        if (listeningSession != null)
                            listeningSession.ResetPositionBaseline(bookmarkTarget);
                        pendingBookmarkTrackId = "";
                        resumePending = false;
                    }

                    double position = Convert.ToDouble(controls.GetType().InvokeMember("currentPosition", BindingFlags.GetProperty, null, controls, null));
                    // Only positions read in state 3 update lastKnownPlaybackPosition, which is
                    // what LastPositionWasNearEnd and the unexpected-stop check rely on.
                    if (state == 3 && !double.IsNaN(position) && !double.IsInfinity(position))
                        lastKnownPlaybackPosition = Math.Max(0, Math.Min(currentDuration, position));
                    UpdateListeningSession(position);
                    if (!seeking && currentDuration > 0)
                        progressBar.Value = Math.Max(0, Math.Min(progressBar.Maximum, (int)((position * progressBar.Maximum) / currentDuration)));

                    elapsedLabel.Text = FormatTime(position);
                    durationLabel.Text = FormatTime(currentDuration);
                    RefreshNowPlayingProgress();
                    UpdateLyricsPlaybackTimer();

                    // The position and last track id are saved at most every five seconds, which
                    // limits disk writes while still allowing a resume near where playback
                    // stopped.
                    if (DateTime.Now.Subtract(lastPositionWrite).TotalSeconds >= 5)
                    {
                        if (queueIndex >= 0 && queueIndex < currentQueue.Count)
                            catalog.LastTrackId = currentQueue[queueIndex].Id;
                        catalog.LastPosition = position;
                        SavePlaybackState();
                        lastPositionWrite = DateTime.Now;
                    }
                }
                else
                {
                    // Without a duration there is nothing to draw, but the listening session still
                    // gets the current position.
                    UpdateListeningSession(ReadPlaybackPosition());
                }
                RefreshNowPlayingControls();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the lyrics timer running only while lyrics are shown, playback is active, the
        /// duration is known, no resume is pending and lyric lines exist. In every other case the
        /// timer is stopped.
        /// </summary>
        void UpdateLyricsPlaybackTimer()
        {
            bool shouldRun = showingLyrics && isPlaying && currentDuration > 0 && !resumePending && currentLyrics.Count > 0 && !this.IsDisposed;
            if (shouldRun)
            {
                if (!lyricsPlaybackTimer.Enabled)
                    lyricsPlaybackTimer.Start();
                return;
            }
            lyricsPlaybackTimer.Stop();
        }

        void OnLyricsPlaybackTimer(object sender, EventArgs e)
        {
            // When any run condition has lapsed, the tick hands off to UpdateLyricsPlaybackTimer,
            // which stops the timer. A seek only skips the tick and leaves the timer running.
            if (!showingLyrics || !isPlaying || currentDuration <= 0 || resumePending || currentLyrics.Count == 0 || media == null || controls == null)
            {
                UpdateLyricsPlaybackTimer();
                return;
            }
            if (seeking) return;
            UpdateLyricsAtPosition(ReadPlaybackPosition(), false);
        }

        static string FormatTime(double seconds)
        {
            return PlaybackBookmarkPolicy.FormatPosition(seconds);
        }

        /// <summary>
        /// Adds a playlist from a prompted name, trimmed. A blank or cancelled prompt adds nothing.
        /// The playlist is saved before the lists are reloaded, so the new entry appears at once.
        /// </summary>
        void CreatePlaylist()
        {
            string name = Prompt.Show(this, "Name your playlist", "Create playlist", "");
            if (string.IsNullOrWhiteSpace(name))
                return;
            catalog.Playlists.Add(new Playlist { Name = name.Trim(), SortOrder = NextPlaylistSortOrder("", false) });
            SaveCatalog();
            LoadPlaylistNames();
            RefreshTracks();
        }

        /// <summary>
        /// Renames the active profile. The name goes to both the catalog and the profile registry,
        /// and both are saved so the two stay in step.
        /// </summary>
        void EditProfile()
        {
            string name = Prompt.Show(this, "Display name saved on this PC", "Local profile", catalog.ProfileName);
            if (string.IsNullOrWhiteSpace(name))
                return;
            catalog.ProfileName = name.Trim();
            activeProfile.Name = catalog.ProfileName;
            profileRegistry.ActiveProfileId = activeProfile.Id;
            SaveProfileRegistry();
            UpdateProfileButton();
            profileButton.ForeColor = UiText;
            SaveCatalog();
        }

        /// <summary>
        /// Builds a fresh menu on each open: edit and create entries, then one item per profile
        /// with the active one checked. The separator is added only when there is more than one
        /// profile.
        /// </summary>
        void ShowProfileMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip
            {
                BackColor = Panel,
                ForeColor = UiText,
                ShowImageMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors())
            };
            menu.Items.Add("Edit current profile…", null, delegate { EditProfile(); });
            menu.Items.Add("Create profile…", null, delegate { CreateProfile(); });
            if (profileRegistry.Profiles.Count > 1) menu.Items.Add(new ToolStripSeparator());
            foreach (LocalProfile profile in profileRegistry.Profiles)
            {
                // Each item's handler captures its own copy of the loop variable, so every item
                // switches to the profile it shows.
                LocalProfile target = profile;
                ToolStripMenuItem item = new ToolStripMenuItem(target.Name) { Checked = target.Id == activeProfile.Id, CheckOnClick = false };
                item.Click += delegate { SwitchProfile(target); };
                menu.Items.Add(item);
            }
            // The menu is disposed once it has closed and its click has run.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(delegate { if (!menu.IsDisposed) menu.Dispose(); })); };
            menu.Show(profileButton, new Point(0, profileButton.Height));
        }

        /// <summary>
        /// Registers a profile with a prompted, trimmed name and marks it active in the registry.
        /// SwitchProfile then does the actual switch, which proceeds because activeProfile still
        /// holds the old id.
        /// </summary>
        void CreateProfile()
        {
            string name = Prompt.Show(this, "Name for this local profile", "Create profile", "");
            if (string.IsNullOrWhiteSpace(name))
                return;
            LocalProfile profile = new LocalProfile { Name = name.Trim() };
            profileRegistry.Profiles.Add(profile);
            profileRegistry.ActiveProfileId = profile.Id;
            SaveProfileRegistry();
            SwitchProfile(profile);
        }

        /// <summary>
        /// Moves the window to another profile. The old profile's queue, session, position and
        /// playback state are written while the catalog and state paths still point at it. Playback
        /// is stopped and the UI cleared. Then the paths are repointed and the new catalog, output
        /// device, theme, modes and volume are loaded. Choosing the profile that is already active
        /// does nothing.
        /// </summary>
        void SwitchProfile(LocalProfile profile)
        {
            if (profile == null || profile.Id == activeProfile.Id)
                return;

            // Save the current profile's private progress before changing profiles.
            CaptureRecentQueue(false);
            EndListeningSession();
            CapturePlaybackPosition();
            SaveCatalog();
            try { InvokeMedia("stop"); } catch { }
            isPlaying = false;
            timer.Stop();
            currentQueue.Clear();
            queueIndex = -1;
            playButton.Text = "\uE768";
            nowTitle.Text = "Nothing playing";
            nowArtist.Text = "Select a track to play";
            UpdatePlayerArtwork(null);
            LoadLyricsForTrack(null);
            // This save runs before playbackStatePath changes, so the cleared state is written to
            // the old profile.
            SavePlaybackState();

            activeProfile = profile;
            profileRegistry.ActiveProfileId = profile.Id;
            catalogPath = ProfileCatalogPath(profile.Id);
            playbackStatePath = ProfilePlaybackStatePath(profile.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(catalogPath));
            catalog = LoadCatalog();
            if (audioEngine != null) audioEngine.SetPreferredOutputDeviceId(catalog.AudioOutputDeviceId);
            LocalfyThemeEngine.SetTheme(catalog.ThemeId, catalog.CustomAccentHex);
            LocalfyThemeEngine.SetGradientIntensity(catalog.GradientIntensity);
            LocalfyThemeEngine.SetArtworkTintPercent(catalog.ArtworkTintPercent);
            LocalfyThemeEngine.SetGradientStyle(catalog.GradientStyle);
            ApplyThemeToControls();

            // Shuffle and repeat are reset first so they fall back to off if the new profile has
            // no saved modes.
            shuffle = false;
            repeatMode = RepeatMode.Off;
            LoadPlaybackState();
            ApplyPlaybackModes();
            catalog.ProfileName = activeProfile.Name;
            homeNeedsRefresh = true;
            SaveProfileRegistry();
            SaveCatalog();
            UpdateProfileButton();
            playlistList.ClearSelected();
            selectedPlaylistId = "";
            LoadPlaylistNames();
            // The saved volume is clamped to the slider range, because assigning an out-of-range
            // Value would throw.
            volumeBar.Value = Math.Max(volumeBar.Minimum, Math.Min(volumeBar.Maximum, catalog.Volume));
            SetMediaVolume(volumeBar.Value);
            ShowHome();
        }

        /// <summary>
        /// Shortens a name for the header button. Names up to 14 characters are kept whole. Longer
        /// ones are cut to their first 13 characters, so a 20-character name shows 13. A blank name
        /// produces the "Create profile" prompt.
        /// </summary>
        static string ProfileLabel(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                return "Create profile";
            if (name.Length <= 14)
                return name;
            return name.Substring(0, 13);
        }

        void UpdateProfileButton()
        {
            if (profileButton == null || activeProfile == null) return;
            string name = String.IsNullOrWhiteSpace(activeProfile.Name) ? "Local profile" : activeProfile.Name;
            // When the header is narrow, the button shows a fixed short label. Its accessible name
            // still carries the full profile name.
            bool compact = headerPanel != null && headerPanel.ClientSize.Width < S(700);
            profileButton.Text = compact ? "Profile" : ProfileLabel(name);
            profileButton.AccessibleName = "Current profile: " + name + ". Switch or manage local profiles.";
            profileButton.AccessibleDescription = "Open the local profile menu to switch profiles or manage profile names.";
        }

        /// <summary>
        /// Adds the selected track to a manual playlist. Smart playlists are refused with a status
        /// message. A track already in the playlist is not added again, but the method still saves,
        /// refreshes and reports success.
        /// </summary>
        void AddSelectedToPlaylist(Playlist playlist)
        {
            Track track = SelectedTrack();
            if (track == null)
                return;
            if (playlist.IsSmart)
            {
                status.Text = "Smart playlists are updated by their rules";
                return;
            }
            if (!playlist.TrackIds.Contains(track.Id))
                playlist.TrackIds.Add(track.Id);
            SaveCatalog();
            RefreshTracks();
            status.Text = "Added to " + playlist.Name;
        }

        void EditSelected()
        {
            Track track = SelectedTrack();
            if (track != null) EditTrackDetails(track);
        }

        /// <summary>
        /// Opens the edit dialog and, on OK, copies the edited fields onto the track. A chosen
        /// image is copied into the library's Artwork folder as the track id plus the lowercased
        /// extension. For example, "Cover.JPG" for id abc becomes Artwork\abc.jpg, and a file with
        /// no extension gets ".png". The player artwork is refreshed only if the edited track is
        /// the one currently playing.
        /// </summary>
        void EditTrackDetails(Track track)
        {
            if (track == null)
                return;

            using (EditForm form = new EditForm(track))
            {
                if (DialogMotion.ShowDialog(form, this) != DialogResult.OK)
                    return;

                track.Title = form.TrackTitle;
                track.Artist = form.Artist;
                track.Album = form.Album;
                track.AlbumArtist = form.AlbumArtist;
                track.Genre = form.Genre;
                track.Year = form.Year;
                homeNeedsRefresh = true;
                string source = form.ArtworkPath;
                if (!string.IsNullOrWhiteSpace(source) && File.Exists(source))
                {
                    string artDirectory = Path.Combine(root, "Artwork");
                    Directory.CreateDirectory(artDirectory);
                    string extension = Path.GetExtension(source);
                    if (string.IsNullOrWhiteSpace(extension))
                        extension = ".png";
                    string destination = Path.Combine(artDirectory, track.Id + extension.ToLowerInvariant());
                    // The copy is skipped when the chosen file already is the destination, since
                    // File.Copy cannot copy a file onto itself.
                    if (!String.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                        File.Copy(source, destination, true);
                    track.ArtworkPath = destination;
                }
                SaveCatalog();
                RefreshTracks();
                if (queueIndex >= 0 && queueIndex < currentQueue.Count && currentQueue[queueIndex].Id == track.Id)
                    UpdatePlayerArtwork(track);
                status.Text = "Track details saved to this Localfy library";
            }
        }

        /// <summary>
        /// Removes the selected track after confirmation. The audio file is deleted only when it
        /// lies inside musicRoot and no other profile's catalog refers to it. A failed delete is
        /// ignored. The track is still removed from the catalog and from every playlist.
        /// </summary>
        void RemoveSelected()
        {
            Track track = SelectedTrack();
            if (track == null)
                return;

            bool managed = IsPathWithinDirectory(track.Path, musicRoot);
            string message = "Remove “" + track.Title + "” from Localfy?" + (managed ? " Its Localfy-managed audio file may be deleted if no other profile uses it." : " The audio file on your PC will stay where it is.");
            if (MessageBox.Show(this, message, "Remove track", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                if (managed && File.Exists(track.Path) && !IsUsedByAnotherProfile(track.Path))
                    File.Delete(track.Path);
            }
            catch
            {
            }
            catalog.Tracks.Remove(track);
            foreach (Playlist playlist in catalog.Playlists)
                playlist.TrackIds.Remove(track.Id);
            homeNeedsRefresh = true;
            SaveCatalog();
            RefreshTracks();
        }

        /// <summary>
        /// Checks every other profile's catalog for a track whose Path or SourcePath equals the
        /// given path, ignoring case. A profile without a catalog file counts as not using it.
        /// </summary>
        bool IsUsedByAnotherProfile(string path)
        {
            foreach (LocalProfile profile in profileRegistry.Profiles)
            {
                if (profile.Id == activeProfile.Id)
                    continue;
                string otherCatalog = ProfileCatalogPath(profile.Id);
                try
                {
                    if (!File.Exists(otherCatalog))
                        continue;
                    Catalog other = ReadCatalogDocument(otherCatalog);
                    if (other.Tracks.Any(track => string.Equals(track.Path, path, StringComparison.OrdinalIgnoreCase) || string.Equals(track.SourcePath, path, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                catch
                {
                    // Protection prevents deleting audio that may still belong
                    // to a profile whose catalog couldn't be read.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks for a ZIP destination and writes the backup. When the library-protection marker
        /// exists, the user must first confirm that the archive will be unencrypted. Failures are
        /// reported in a message box and do not propagate.
        /// </summary>
        void BackupLibrary()
        {
            if (File.Exists(libraryProtectionMarker)
                && MessageBox.Show(this, "This ZIP backup will contain decrypted library details and music. Store it in a secure location. Continue?", "Unencrypted backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Localfy backup|*.zip";
                // The suggested name carries the current local date in yyyyMMdd form.
                dialog.FileName = "Localfy-backup-" + DateTime.Now.ToString("yyyyMMdd") + ".zip";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    CreateBackupArchive(dialog.FileName);
                    MessageBox.Show(this, "Backup created.", "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Backup failed: " + ex.Message, "Localfy", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        void CreateBackupArchive(string path)
        {
            // Forwards to the two-argument overload with false as the second argument.
            CreateBackupArchive(path, false);
        }
    }
}
