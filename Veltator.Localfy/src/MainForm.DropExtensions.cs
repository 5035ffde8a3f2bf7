/*
 * Declares the audio file extensions that the main window accepts when files are dropped on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NAudio.Wave;

namespace Veltator.Localfy
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The dotted file extensions that IsSupportedAudioDropPath accepts for dropped files.
        /// </summary>
        private static readonly HashSet<string> SupportedAudioDropExtensions = new HashSet<string>(new[] {
            ".mp3", ".wav", ".aif", ".aiff", ".m4a",
            ".mp4", ".aac", ".flac", ".ogg", ".oga", ".wma", ".mpa", ".opus", ".alac",
            ".caf", ".mka" }, StringComparer.OrdinalIgnoreCase);
    }
}
