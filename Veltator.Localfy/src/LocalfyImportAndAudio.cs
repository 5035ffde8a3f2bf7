/*
 * Five modal Windows Forms dialogs for the music library, plus two plain data holders used while
 * adding music. ImportProgressForm takes ImportProgressSnapshot objects through Report and shows
 * either a scanning count or a bar. It raises CancelRequested at most once, and it closes only
 * after the owner calls Finish. ImportWorkResult only holds counters and collections; nothing in
 * these dialogs reads it. The other dialogs build their controls in the constructor and return a
 * DialogResult. After the dialog closes, the caller reads the user's choices through read-only
 * properties that convert the control values.
 */
using NAudio.Dsp; using NAudio.Wave; using NAudio.Wave.SampleProviders; using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Windows.Forms;
namespace Veltator.Localfy {
/// <summary>
/// One progress update for ImportProgressForm.Report. When Scanning is true, Current counts files
/// found so far and Total is ignored; otherwise Current and Total drive the bar. Stage starts with
/// the same text as the dialog's stage label, so an early report does not change the label.
/// </summary>
internal sealed class ImportProgressSnapshot {
    public int Current;
    public int Total;
    public string Stage = "Preparing import";
    public string Item = "";
    public bool Scanning;
}
/// <summary>
/// Tallies and collections for one import run. UpdatedTracks compares keys with OrdinalIgnoreCase,
/// so two keys that differ only in letter case share one entry.
/// </summary>
internal sealed class ImportWorkResult {
    public readonly List<Track> AddedTracks = new List<Track>();
    public readonly Dictionary<string, Track> UpdatedTracks = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> CreatedFiles = new List<string>();
    public int Added;
    public int Duplicates;
    public int Unsupported;
    public int Failed;
    public int Relinked;
    public int RemovedCopies;
    public long BytesFreed;
    public int Inaccessible;
    public int Total;
}
internal sealed class ImportProgressForm : Form {
    /// <summary>
    /// Raised on the thread that handles the click or the close attempt, and only through
    /// RequestCancel, so subscribers see it at most once per form.
    /// </summary>
    public event EventHandler CancelRequested;
    private readonly Label stage = new Label();
    private readonly Label detail = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button cancel;
    /// <summary>
    /// Once set, Report ignores further snapshots, so the "Cancelling import" text is not
    /// overwritten by late progress.
    /// </summary>
    private bool cancelRequested;
    /// <summary>
    /// Set only by Finish. OnFormClosing lets the form close only while this is true.
    /// </summary>
    private bool finished;
    public ImportProgressForm() {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Add music"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; WindowChrome.UseDarkTitleBar(this); MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(500, 188); BackColor = LocalfyThemeEngine.Current.Panel; ForeColor = LocalfyThemeEngine.Current.Text; Font = new Font("Segoe UI", 9F);
        var title = new Label { Text = "Adding music to your library", Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(22, 18) };
        stage.Text = "Preparing import"; stage.Font = new Font("Segoe UI", 9F, FontStyle.Bold); stage.ForeColor = ForeColor; stage.AutoSize = true; stage.Location = new Point(24, 57);
        detail.Text = "Original audio files will be left untouched."; detail.Font = new Font("Segoe UI", 8.5F); detail.ForeColor = LocalfyThemeEngine.Current.Muted; detail.AutoEllipsis = true; detail.Location = new Point(24, 82); detail.Size = new Size(452, 20);
        // A maximum of 1000 gives the bar per-mille resolution. The bar starts in marquee mode
        // because no total is known before scanning.
        progress.Location = new Point(24, 112); progress.Size = new Size(452, 9); progress.Minimum = 0; progress.Maximum = 1000; progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 24; progress.AccessibleName = "Import progress";
        var cancelButton = new MotionButton("Cancel import", false, false, false) { Location = new Point(368, 140), Size = new Size(108, 32), AccessibleName = "Cancel music import" };
        // The click goes through RequestCancel instead of a DialogResult, so the dialog stays open
        // while the work stops.
        cancelButton.SetBaseStyle(LocalfyThemeEngine.Current.Surface, LocalfyThemeEngine.Current.Text); cancelButton.Click += delegate { RequestCancel(); };
        cancel = cancelButton;
        // Setting CancelButton makes Escape click the cancel button, so Escape also becomes a
        // cancel request instead of closing the form.
        Controls.Add(title); Controls.Add(stage); Controls.Add(detail); Controls.Add(progress); Controls.Add(cancel); CancelButton = cancel;
    }
    /// <summary>
    /// Chooses one of three displays: a scanning count, a "no files" message when Total is zero or
    /// negative, or the determinate bar. Null snapshots, a disposed form, and any report after
    /// cancel or Finish are ignored.
    /// </summary>
    public void Report(ImportProgressSnapshot update) {
        if (IsDisposed || update == null || cancelRequested || finished) return;
        stage.Text = string.IsNullOrWhiteSpace(update.Stage) ? "Working" : update.Stage;
        if (update.Scanning) {
            progress.Style = ProgressBarStyle.Marquee;
            detail.Text = update.Current.ToString("N0") + (update.Current == 1 ? " file found so far" : " files found so far");
            // The item text is appended after the count. The detail label uses AutoEllipsis, so a
            // long item is cut off visually instead of wrapping.
            if (!string.IsNullOrWhiteSpace(update.Item)) detail.Text += " · " + update.Item;
        } else if (update.Total <= 0) {
            progress.Style = ProgressBarStyle.Marquee;
            detail.Text = "No audio files were found.";
        } else {
            progress.Style = ProgressBarStyle.Continuous;
            // The multiplication is done in long so that a large Current cannot overflow int.
            // Negative Current counts as 0, and the result is clamped to 0..1000. Example: Current
            // 37 and Total 150 give 37000 / 150 = 246 with integer division, so the bar shows
            // 24.6%. If Current exceeds Total, the bar stays full at 1000.
            progress.Value = (int)Math.Max(0L, Math.Min(1000L, (long)Math.Max(0, update.Current) * 1000L / Math.Max(1, update.Total)));
            // Min keeps the text from showing more files than the total, matching the clamped bar.
            detail.Text = Math.Min(update.Current, update.Total).ToString("N0") + " of " + update.Total.ToString("N0") + " files";
            if (!string.IsNullOrWhiteSpace(update.Item)) detail.Text += " · " + update.Item;
        }
    }
    /// <summary>
    /// Safe to call repeatedly: it does nothing after Finish or after an earlier request. It
    /// disables the button, switches to marquee, and only then notifies subscribers. The handler is
    /// copied to a local first, so an unsubscribe between the null check and the call cannot leave
    /// a null delegate.
    /// </summary>
    private void RequestCancel() {
        if (finished || cancelRequested) return;
        cancelRequested = true;
        stage.Text = "Cancelling import";
        detail.Text = "Stopping safely. No library changes will be saved.";
        progress.Style = ProgressBarStyle.Marquee;
        cancel.Enabled = false;
        EventHandler handler = CancelRequested;
        if (handler != null) handler(this, EventArgs.Empty);
    }
    /// <summary>
    /// finished must be set before Close. Otherwise OnFormClosing would veto this close and turn it
    /// into a cancel request. The owner has to call this even after a cancel, because it is the
    /// only path that lets the form close.
    /// </summary>
    public void Finish() {
        if (IsDisposed) return;
        finished = true;
        DialogResult = DialogResult.OK;
        Close();
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Every close attempt before Finish, such as the title-bar close button or Alt+F4, is
        // cancelled and handled as a cancel request.
        if (!finished) { e.Cancel = true; RequestCancel(); return; }
        base.OnFormClosing(e);
    }
}
/// <summary>
/// Returns its answer only through DialogResult: Yes for choosing files, No for choosing a folder,
/// Cancel otherwise. Enter selects files and Escape cancels.
/// </summary>
internal sealed class ImportChoiceForm : Form {
    public ImportChoiceForm() {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Add music"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; WindowChrome.UseDarkTitleBar(this); MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(372, 164); BackColor = LocalfyThemeEngine.Current.Panel; ForeColor = LocalfyThemeEngine.Current.Text; Font = new Font("Segoe UI", 9F);
        var title = new Label { Text = "Add music to your library", Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(20, 18) };
        var description = new Label { Text = "Localfy reads your files in place and does not copy the audio.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(21, 48) };
        var files = CreateButton("Choose files", true, new Point(20, 91), DialogResult.Yes); var folder = CreateButton("Choose folder", false, new Point(134, 91), DialogResult.No); var cancel = CreateButton("Cancel", false, new Point(248, 91), DialogResult.Cancel);
        Controls.Add(title); Controls.Add(description); Controls.Add(files); Controls.Add(folder); Controls.Add(cancel); AcceptButton = files; CancelButton = cancel;
    }
    private static Button CreateButton(string text, bool primary, Point location, DialogResult result) {
        // Giving a button a DialogResult makes a click set that result on the modal form and close
        // it, with no click handler needed.
        var button = new MotionButton(text, primary, false, false) { DialogResult = result, Location = location, Size = new Size(104, 36) };
        button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface, primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text);
        return button;
    }
}
internal sealed class ListeningGoalForm : Form {
    private readonly NumericUpDown goal = new NumericUpDown();
    /// <summary>
    /// The value always lies between 1 and 10080, the spinner's bounds; 10080 is 7 × 24 × 60, the
    /// minutes in one week.
    /// </summary>
    public int GoalMinutes { get { return decimal.ToInt32(goal.Value); } }
    public ListeningGoalForm(int goalMinutes, WeeklyGoalProgress progress) {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Weekly listening goal"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(500, 260); WindowChrome.UseDarkTitleBar(this); BackColor = LocalfyThemeEngine.Current.Background; ForeColor = LocalfyThemeEngine.Current.Text; Font = new Font("Segoe UI", 9F);
        var title = new Label { Text = "Listening goal", Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(22, 18) };
        var description = new Label { Text = "A private weekly target based on listening time stored in this profile.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(24, 57), Size = new Size(452, 24) };
        // With no progress object, a general message replaces the weekly figures.
        var current = new Label { Text = progress == null ? "Listening history is available on this device." : FormatGoalProgress(progress), ForeColor = LocalfyThemeEngine.Current.AccentBright, AutoEllipsis = true, Location = new Point(24, 96), Size = new Size(452, 28), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        var label = new Label { Text = "Weekly goal", ForeColor = ForeColor, Location = new Point(24, 143), Size = new Size(140, 24) };
        // The incoming goal is clamped before it is assigned, because NumericUpDown.Value throws
        // ArgumentOutOfRangeException outside Minimum and Maximum. A stored 0 shows as 1 and 20000
        // shows as 10080. The arrows step by 30 minutes.
        goal.Location = new Point(166, 139); goal.Size = new Size(122, 28); goal.Minimum = 1; goal.Maximum = 10080; goal.Increment = 30; goal.Value = Math.Max(1, Math.Min(10080, goalMinutes)); goal.BackColor = LocalfyThemeEngine.Current.Panel; goal.ForeColor = ForeColor;
        var suffix = new Label { Text = "minutes per week", ForeColor = LocalfyThemeEngine.Current.Muted, Location = new Point(298, 143), Size = new Size(166, 24) };
        var cancel = Button("Cancel", false, new Point(270, 202), DialogResult.Cancel); var save = Button("Save goal", true, new Point(372, 202), DialogResult.OK);
        Controls.Add(title); Controls.Add(description); Controls.Add(current); Controls.Add(label); Controls.Add(goal); Controls.Add(suffix); Controls.Add(cancel); Controls.Add(save); AcceptButton = save; CancelButton = cancel;
    }
    /// <summary>
    /// Numbers use the current culture's grouping, and Percent is shown exactly as supplied.
    /// Example: 1234 listened, a goal of 1500 and a Percent of 82 give "1,234 / 1,500 minutes this
    /// week · 82%" under an English (US) culture.
    /// </summary>
    private static string FormatGoalProgress(WeeklyGoalProgress progress) {
        return progress.ListenedMinutes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " / " + progress.GoalMinutes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " minutes this week · " + progress.Percent + "%";
    }
    private static MotionButton Button(string text, bool primary, Point location, DialogResult result) {
        var button = new MotionButton(text, primary, false, false) { Location = location, Size = new Size(96, 34), DialogResult = result }; button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface, primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text); return button;
    }
}
internal sealed class VolumeMatchingForm : Form {
    private readonly CheckBox enabled = new CheckBox();
    private readonly ComboBox mode = new ComboBox();
    private readonly NumericUpDown preamp = new NumericUpDown();
    public bool EnabledValue { get { return enabled.Checked; } }
    /// <summary>
    /// Index 1 maps to "Album" and any other index to "Track". The constructor maps "Album" in any
    /// letter case to index 1 and every other string, null included, to index 0. A round trip
    /// therefore normalizes unknown modes to "Track".
    /// </summary>
    public string ModeValue { get { return mode.SelectedIndex == 1 ? "Album" : "Track"; } }
    public double PreampDb { get { return decimal.ToDouble(preamp.Value); } }
    public VolumeMatchingForm(bool isEnabled, string modeValue, double preampDb, int trackTagCount, int albumTagCount) {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Volume matching"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(560, 340); WindowChrome.UseDarkTitleBar(this); BackColor = LocalfyThemeEngine.Current.Background; ForeColor = LocalfyThemeEngine.Current.Text; Font = new Font("Segoe UI", 9F);
        var title = new Label { Text = "Volume matching", Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(22, 18) };
        var description = new Label { Text = "Apply local ReplayGain tags during playback. Source audio stays unchanged.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(24, 57), Size = new Size(510, 24) };
        enabled.Text = "Enable volume matching"; enabled.Checked = isEnabled; enabled.Location = new Point(24, 100); enabled.Size = new Size(250, 28); enabled.ForeColor = ForeColor; enabled.BackColor = LocalfyThemeEngine.Current.Background;
        var sourceLabel = new Label { Text = "Use gain values from", ForeColor = ForeColor, Location = new Point(24, 147), Size = new Size(166, 24) };
        mode.Location = new Point(193, 143); mode.Size = new Size(172, 28); mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Items.AddRange(new object[] { "Each track", "Whole album" }); mode.SelectedIndex = string.Equals(modeValue, "Album", StringComparison.OrdinalIgnoreCase) ? 1 : 0; mode.BackColor = LocalfyThemeEngine.Current.Panel; mode.ForeColor = ForeColor;
        var preampLabel = new Label { Text = "Preamp / gain", ForeColor = ForeColor, Location = new Point(24, 194), Size = new Size(166, 24) };
        // NaN and infinity become 0 before the decimal conversion, which would throw on them. The
        // result is then clamped to the spinner's ±12 dB range, so 15.3 shows as 12.
        preamp.Location = new Point(193, 190); preamp.Size = new Size(116, 28); preamp.Minimum = -12; preamp.Maximum = 12; preamp.DecimalPlaces = 1; preamp.Increment = 0.5m; preamp.Value = Math.Max(-12, Math.Min(12, double.IsNaN(preampDb) || double.IsInfinity(preampDb) ? 0 : (decimal)preampDb)); preamp.BackColor = LocalfyThemeEngine.Current.Panel; preamp.ForeColor = ForeColor;
        var unit = new Label { Text = "dB", ForeColor = LocalfyThemeEngine.Current.Muted, Location = new Point(318, 194), Size = new Size(54, 24) };
        // The tag counts are only displayed here and do not change any control.
        var tagLabel = new Label { Text = "Tags found: " + trackTagCount.ToString("N0") + " track gain values · " + albumTagCount.ToString("N0") + " album gain values", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(24, 239), Size = new Size(510, 24) };
        var safety = new Label { Text = "Tracks without matching tags play at your saved volume. Gain is bounded to avoid unsafe jumps.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(24, 264), Size = new Size(510, 22) };
        var cancel = Button("Cancel", false, new Point(328, 292), DialogResult.Cancel); var save = Button("Save settings", true, new Point(438, 292), DialogResult.OK);
        // Mode and preamp stay editable only while matching is enabled. Their values can still be
        // read through the properties when they are disabled.
        enabled.CheckedChanged += delegate { mode.Enabled = preamp.Enabled = enabled.Checked; };
        // The final assignment sets the initial enabled state, because the checkbox was checked
        // before the CheckedChanged handler was attached, so the handler never ran.
        Controls.Add(title); Controls.Add(description); Controls.Add(enabled); Controls.Add(sourceLabel); Controls.Add(mode); Controls.Add(preampLabel); Controls.Add(preamp); Controls.Add(unit); Controls.Add(tagLabel); Controls.Add(safety); Controls.Add(cancel); Controls.Add(save); CancelButton = cancel; AcceptButton = save; mode.Enabled = preamp.Enabled = enabled.Checked;
    }
    private static MotionButton Button(string text, bool primary, Point location, DialogResult result) {
        var button = new MotionButton(text, primary, false, false) { Location = location, Size = new Size(100, 34), DialogResult = result }; button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface, primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text); return button;
    }
}
/// <summary>
/// The result comes back through DialogResult: OK starts or replaces a timer, Abort cancels the
/// active one, and Cancel just closes. Mode indexes 0 to 4 are presets, 5 is a custom duration, and
/// 6 is the end of the current album.
/// </summary>
internal sealed class SleepTimerForm : Form {
    private readonly ComboBox mode = new ComboBox();
    private readonly NumericUpDown customMinutes = new NumericUpDown();
    private readonly CheckBox fade = new CheckBox();
    private readonly Label activeLabel = new Label();
    public bool StopAtAlbumEnd { get { return mode.SelectedIndex == 6; } }
    public int DurationMinutes {
        // Indexes 0 to 4 read the preset table, so index 2 gives 60. Every other index, including
        // 5 and 6, falls back to the custom spinner (1 to 720, default 45). At album end this
        // still returns a number, so callers check StopAtAlbumEnd first.
        get { int[] values = new int[] { 15, 30, 60, 90, 120 }; if (mode.SelectedIndex < 0 || mode.SelectedIndex >= values.Length) return decimal.ToInt32(customMinutes.Value); return values[mode.SelectedIndex]; }
    }
    /// <summary>
    /// Stopping at album end never fades, even if the checkbox was left checked.
    /// </summary>
    public bool FadeEnabled { get { return fade.Checked && !StopAtAlbumEnd; } }
    public SleepTimerForm(bool active, string remaining, bool atAlbumEnd) {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Sleep timer"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ClientSize = new Size(540, 330); WindowChrome.UseDarkTitleBar(this); BackColor = LocalfyThemeEngine.Current.Background; ForeColor = LocalfyThemeEngine.Current.Text; Font = new Font("Segoe UI", 9F);
        var title = new Label { Text = "Sleep timer", Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(22, 18) };
        var description = new Label { Text = "Stop playback after a set time or when the current album finishes.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = false, Location = new Point(24, 56), Size = new Size(492, 24) };
        // The remaining text is shown as passed in, but only when the timer is active and not set
        // to stop at album end.
        activeLabel.Text = active ? "Active · " + (atAlbumEnd ? "end of current album" : remaining) : "No sleep timer is active"; activeLabel.Location = new Point(24, 94); activeLabel.Size = new Size(492, 28); activeLabel.ForeColor = active ? LocalfyThemeEngine.Current.AccentBright : LocalfyThemeEngine.Current.Muted;
        var modeLabel = new Label { Text = "Stop playback", Location = new Point(24, 138), Size = new Size(145, 24), ForeColor = ForeColor };
        // Index 1 (30 minutes) is selected before the change handler is attached, so the handler
        // does not run for it. The custom spinner is therefore disabled by hand on the next line.
        mode.Location = new Point(174, 134); mode.Size = new Size(190, 28); mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.BackColor = LocalfyThemeEngine.Current.Panel; mode.ForeColor = ForeColor; mode.Items.AddRange(new object[] { "In 15 minutes", "In 30 minutes", "In 1 hour", "In 90 minutes", "In 2 hours", "Custom duration…", "At end of current album" }); mode.SelectedIndex = 1;
        customMinutes.Location = new Point(374, 134); customMinutes.Size = new Size(86, 28); customMinutes.Minimum = 1; customMinutes.Maximum = 720; customMinutes.Value = 45; customMinutes.Enabled = false; customMinutes.BackColor = LocalfyThemeEngine.Current.Panel; customMinutes.ForeColor = ForeColor;
        var minutes = new Label { Text = "minutes", Location = new Point(464, 138), Size = new Size(54, 22), ForeColor = LocalfyThemeEngine.Current.Muted };
        fade.Text = "Fade out gently during the final 5 minutes"; fade.Location = new Point(24, 180); fade.Size = new Size(330, 26); fade.ForeColor = ForeColor; fade.BackColor = LocalfyThemeEngine.Current.Background;
        var fadeDescription = new Label { Text = "The fade temporarily lowers playback volume and restores your saved volume when the timer ends or is cancelled.", Location = new Point(24, 209), Size = new Size(490, 42), ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true };
        // The Abort button is created in every case but shown only when a timer is active, so
        // Abort can only come back while a timer exists.
        var cancelTimer = Button("Cancel timer", false, new Point(22, 276), DialogResult.Abort); cancelTimer.Visible = active;
        var close = Button("Close", false, new Point(260, 276), DialogResult.Cancel); var start = Button(active ? "Replace timer" : "Start timer", true, new Point(402, 276), DialogResult.OK);
        // Keeps the controls consistent with the chosen mode. The custom minutes are editable only
        // for index 5. Fading is blocked and unchecked for index 6, so switching back from album
        // end leaves fade off until the user checks it again.
        mode.SelectedIndexChanged += delegate { customMinutes.Enabled = mode.SelectedIndex == 5; fade.Enabled = mode.SelectedIndex != 6; if (!fade.Enabled) fade.Checked = false; };
        Controls.Add(title); Controls.Add(description); Controls.Add(activeLabel); Controls.Add(modeLabel); Controls.Add(mode); Controls.Add(customMinutes); Controls.Add(minutes); Controls.Add(fade); Controls.Add(fadeDescription); Controls.Add(cancelTimer); Controls.Add(close); Controls.Add(start); CancelButton = close; AcceptButton = start;
    }
    private static MotionButton Button(string text, bool primary, Point location, DialogResult result) {
        var button = new MotionButton(text, primary, false, false) { Location = location, Size = new Size(112, 34), DialogResult = result }; button.SetBaseStyle(primary ? LocalfyThemeEngine.Current.Accent : LocalfyThemeEngine.Current.Surface, primary ? LocalfyThemeEngine.Current.AccentText : LocalfyThemeEngine.Current.Text); return button;
    }
}
}
