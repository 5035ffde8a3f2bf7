/*
 * Library maintenance work that the settings actions hand off: converting the managed audio files
 * when library protection is switched on or off, and bringing back the playback preferences of a
 * restored backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PlaybackState = Veltator.Localfy.Persistence.PlaybackState;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs on a worker task. Encrypts (protect) or decrypts each pending file in place and
        /// reports how many are done after each one. Returns true when it stopped early because
        /// cancellation was requested, and false once every file is converted; a file interrupted
        /// by the cancellation keeps its original content. Any other failure is thrown to the
        /// caller.
        /// </summary>
        private bool MigrateManagedAudioFiles(List<string> pending, bool protect, CancellationToken cancellationToken, IProgress<int> progress)
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested) return true;
                try
                {
                    if (protect) ProtectedLibraryStorage.EncryptAudioInPlace(pending[i], cancellationToken);
                    else ProtectedLibraryStorage.DecryptAudioInPlace(pending[i], cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return true; }
                if (progress != null) progress.Report(i + 1);
            }
            return false;
        }

        /// <summary>
        /// Called after a restore has swapped in the restored catalog. Shuffle and repeat come from
        /// the backup's playback-state.xml in the staging folder and fall back to off when the
        /// backup has none or it cannot be read; a repeat value outside 0..2 also means off. The
        /// output device, transitions and equalizer come from the restored catalog and are handed
        /// to the audio engine.
        /// </summary>
        private void ApplyRestoredPlaybackPreferences(string stagingDirectory)
        {
            shuffle = false;
            repeatMode = RepeatMode.Off;
            string statePath = Path.Combine(stagingDirectory ?? "", "playback-state.xml");
            if (!string.IsNullOrWhiteSpace(stagingDirectory) && File.Exists(statePath))
            {
                try
                {
                    PlaybackState state;
                    using (FileStream stream = File.OpenRead(statePath)) state = DeserializeXml<PlaybackState>(stream);
                    if (state != null)
                    {
                        shuffle = state.Shuffle;
                        if (state.RepeatMode >= 0 && state.RepeatMode <= 2) repeatMode = (RepeatMode)state.RepeatMode;
                    }
                }
                catch { }
            }
            if (audioEngine != null)
            {
                audioEngine.SetPreferredOutputDeviceId(catalog.AudioOutputDeviceId);
                audioEngine.SetTransitionSettings(catalog.GaplessPlaybackEnabled, catalog.CrossfadeEnabled, catalog.CrossfadeSeconds);
                audioEngine.SetEqualizer(catalog.EqualizerEnabled, catalog.EqualizerBandsDb);
            }
            ApplyPlaybackModes();
        }
    }
}
