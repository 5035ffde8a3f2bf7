/*
 * Runs a modal lookup in which the user searches for album releases, picks one match, optionally
 * loads its cover, and confirms either the details alone or the details with the cover. The search
 * and the cover download run on the thread pool through two injected delegates, and their results
 * come back to the UI thread after an await. A separate cancellation source for each kind of
 * request, plus a generation counter for previews, lets a newer action or closing the form make
 * older results be ignored. The caller reads the confirmed choice from SelectedMatch,
 * SelectedCoverBytes and SelectedCoverExtension after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Veltator.Localfy {
  /// <summary>
  /// Builds its whole layout in code, and all results reach the caller through the three public
  /// Selected properties.
  /// </summary>
  internal sealed class OnlineAlbumLookupForm : Form {
    private readonly TextBox albumField; private readonly TextBox artistField; private readonly ListView matches;
    private readonly PictureBox coverPreview; private readonly Label previewTitle; private readonly Label previewDescription;
    private readonly Label status; private readonly MotionButton searchButton; private readonly MotionButton previewCoverButton;
    private readonly MotionButton applyCoverButton; private readonly MotionButton applyDetailsButton;
    /// <summary>
    /// Both delegates run off the UI thread and receive the token of the request that started them;
    /// the public constructor wires them to OnlineAlbumLookupService.
    /// </summary>
    private readonly Func<string, string, CancellationToken, List<OnlineAlbumMatch>> searchRequest;
    private readonly Func<string, int, CancellationToken, OnlineCoverResult> coverRequest;
    /// <summary>
    /// Each source belongs to the request that is currently running; a superseded request sees that
    /// the field no longer points at its own source.
    /// </summary>
    private CancellationTokenSource searchCancellation; private CancellationTokenSource previewCancellation;
    /// <summary>
    /// This is the working selection while the dialog is open; it reaches the public properties
    /// only through ConfirmSelection.
    /// </summary>
    private OnlineAlbumMatch selectedMatch; private byte[] selectedCoverBytes; private string selectedCoverExtension = "";
    /// <summary>
    /// Every selection change, clear, close or new preview increments this, so a preview that
    /// captured an older value knows its result is stale.
    /// </summary>
    private int previewGeneration;
    /// <summary>
    /// Stays null unless a choice was confirmed, so a cancelled dialog leaves all three public
    /// values unset.
    /// </summary>
    public OnlineAlbumMatch SelectedMatch { get; private set; }
    public byte[] SelectedCoverBytes { get; private set; }
    public string SelectedCoverExtension { get; private set; }
    public OnlineAlbumLookupForm(string album, string artist)
      : this(album, artist, OnlineAlbumLookupService.Search, OnlineAlbumLookupService.DownloadCover) { }

    internal OnlineAlbumLookupForm(string album, string artist,
        Func<string, string, CancellationToken, List<OnlineAlbumMatch>> searchRequest,
        Func<string, int, CancellationToken, OnlineCoverResult> coverRequest) {
      if (searchRequest == null) throw new ArgumentNullException("searchRequest");
      if (coverRequest == null) throw new ArgumentNullException("coverRequest");
      this.searchRequest = searchRequest; this.coverRequest = coverRequest;
      // Layout coordinates below are written for 96 DPI and get scaled to the actual display DPI.
      AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
      Text = "Find album details and cover online"; StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
      ClientSize = new Size(880, 590); BackColor = LocalfyThemeEngine.Current.Background; ForeColor = LocalfyThemeEngine.Current.Text;
      Font = new Font("Segoe UI", 9F); WindowChrome.UseDarkTitleBar(this);
      var title = new Label { Text = "Find album details and cover", Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold), ForeColor = ForeColor, AutoSize = true, Location = new Point(20, 17) };
      var subtitle = new Label { Text = "Search sends the album and artist to MusicBrainz. Cover art loads only after you request a preview. No audio, file paths or listening history are sent.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(22, 52), Size = new Size(832, 24) };
      // A null album or artist becomes an empty field.
      var albumLabel = FieldLabel("ALBUM", 20, 88); albumField = new LocalfyTextBox { Location = new Point(20, 108), Size = new Size(300, 28), Text = album ?? "" }; StyleTextBox(albumField);
      var artistLabel = FieldLabel("ALBUM ARTIST", 335, 88); artistField = new LocalfyTextBox { Location = new Point(335, 108), Size = new Size(300, 28), Text = artist ?? "" }; StyleTextBox(artistField);
      // The async lambda awaits SearchAsync, which catches its own failures, so no exception
      // escapes the click handler.
      searchButton = new MotionButton("Search", true, false, false) { Location = new Point(650, 105), Size = new Size(204, 34) }; searchButton.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText); searchButton.Click += async (s, e) => await SearchAsync();
      matches = new ListView { Location = new Point(20, 155), Size = new Size(490, 327), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, BackColor = LocalfyThemeEngine.Current.Panel, ForeColor = ForeColor };
      matches.Columns.Add("Album release", 205); matches.Columns.Add("Artist", 165); matches.Columns.Add("Year", 55); matches.Columns.Add("Type", 55);
      matches.SelectedIndexChanged += (s, e) => UpdateSelectedMatch();
      var previewPanel = new Panel { Location = new Point(535, 155), Size = new Size(319, 327), BackColor = LocalfyThemeEngine.Current.Panel };
      coverPreview = new PictureBox { Location = new Point(57, 16), Size = new Size(205, 205), BackColor = LocalfyThemeEngine.Current.Background, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Selected album cover preview" };
      previewTitle = new Label { Text = "Select an album match", Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), ForeColor = ForeColor, AutoEllipsis = true, Location = new Point(17, 232), Size = new Size(285, 28) };
      previewDescription = new Label { Text = "Cover Art Archive image. Select Preview cover to request it.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(17, 263), Size = new Size(285, 32) };
      previewCoverButton = new MotionButton("Preview cover", false, false, false) { Location = new Point(17, 299), Size = new Size(128, 25), Enabled = false }; previewCoverButton.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor); previewCoverButton.Click += async (s, e) => await PreviewSelectedAsync();
      status = new Label { Text = "Choose an album match.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(151, 301), Size = new Size(151, 22) };
      previewPanel.Controls.Add(coverPreview); previewPanel.Controls.Add(previewTitle); previewPanel.Controls.Add(previewDescription); previewPanel.Controls.Add(previewCoverButton); previewPanel.Controls.Add(status);
      var rights = new Label { Text = "Cover images remain subject to their owners’ rights. Localfy saves a selected cover in this profile; it never edits embedded audio tags.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(21, 492), Size = new Size(832, 38) };
      var preferenceWarning = new Label { Text = "MusicBrainz results may include different editions. Compare title, artist and year before applying.", ForeColor = LocalfyThemeEngine.Current.Muted, AutoEllipsis = true, Location = new Point(21, 531), Size = new Size(832, 22) };
      var cancel = new MotionButton("Cancel", false, false, false) { Location = new Point(535, 553), Size = new Size(92, 32), DialogResult = DialogResult.Cancel }; cancel.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor);
      applyDetailsButton = new MotionButton("Apply details only", false, false, false) { Location = new Point(635, 553), Size = new Size(116, 32), Enabled = false }; applyDetailsButton.SetBaseStyle(LocalfyThemeEngine.Current.Surface, ForeColor); applyDetailsButton.Click += (s, e) => ConfirmSelection(false);
      applyCoverButton = new MotionButton("Apply details + cover", true, false, false) { Location = new Point(758, 553), Size = new Size(96, 32), Enabled = false }; applyCoverButton.SetBaseStyle(LocalfyThemeEngine.Current.Accent, LocalfyThemeEngine.Current.AccentText); applyCoverButton.Click += (s, e) => ConfirmSelection(true);
      Controls.Add(title); Controls.Add(subtitle); Controls.Add(albumLabel); Controls.Add(albumField); Controls.Add(artistLabel); Controls.Add(artistField); Controls.Add(searchButton);
      Controls.Add(matches); Controls.Add(previewPanel); Controls.Add(rights); Controls.Add(preferenceWarning); Controls.Add(cancel); Controls.Add(applyDetailsButton); Controls.Add(applyCoverButton);
      // Enter runs a search. If the album field already has text, focus starts on Search so one
      // keypress starts it; otherwise the user types into the album field first.
      AcceptButton = searchButton; CancelButton = cancel; Shown += (s, e) => { if (albumField.Text.Trim().Length > 0) { albumField.SelectAll(); searchButton.Focus(); } else albumField.Focus(); };
    }

    private static Label FieldLabel(string text, int x, int y) { return new Label { Text = text, ForeColor = LocalfyThemeEngine.Current.Muted, AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI", 8F, FontStyle.Bold) }; }
    /// <summary>
    /// Limits each query field to 256 characters.
    /// </summary>
    private static void StyleTextBox(TextBox box) { box.MaxLength = 256; box.BackColor = LocalfyThemeEngine.Current.Panel; box.ForeColor = LocalfyThemeEngine.Current.Text; box.BorderStyle = BorderStyle.FixedSingle; }

    /// <summary>
    /// Replaces any running search. A result or error is shown only while this search is still
    /// current and the form is open, and only the current search re-enables the button and clears
    /// the field in finally.
    /// </summary>
    private async Task SearchAsync() {
      if (searchCancellation != null) searchCancellation.Cancel();
      // The local copy lets later checks tell this search apart from one that replaced it.
      CancellationTokenSource localSearch = new CancellationTokenSource(); searchCancellation = localSearch;
      searchButton.Enabled = false; status.Text = "Searching MusicBrainz…"; matches.Items.Clear();
      ClearPreview(); selectedMatch = null; selectedCoverBytes = null; selectedCoverExtension = ""; applyDetailsButton.Enabled = false; applyCoverButton.Enabled = false;
      // Reads the trimmed text on the UI thread before Task.Run, because controls must not be read
      // from a pool thread.
      string album = albumField.Text.Trim(), artistName = artistField.Text.Trim(); CancellationToken token = localSearch.Token;
      // A cancellation is ignored silently. Any other error shows the message of its innermost
      // exception, unless the search was replaced or the form was disposed.
      try {
        List<OnlineAlbumMatch> results = await Task.Run(() => searchRequest(album, artistName, token));
        // A search that was replaced or closed while running drops its results without touching
        // the list.
        if (IsDisposed || token.IsCancellationRequested) return;
        matches.BeginUpdate();
        foreach (OnlineAlbumMatch match in results) {
          // Storing the match in Tag lets UpdateSelectedMatch recover it from the selected row.
          ListViewItem item = new ListViewItem(match.Title) { Tag = match };
          // A year of 0 or less shows "—", so a release with an unknown year still fills the
          // column.
          item.SubItems.Add(match.Artist); item.SubItems.Add(match.FirstReleaseYear > 0 ? match.FirstReleaseYear.ToString() : "—");
          item.SubItems.Add(string.IsNullOrWhiteSpace(match.PrimaryType) ? "—" : match.PrimaryType); matches.Items.Add(item);
        }
        matches.EndUpdate();
        // For example, 1 result shows "1 match found. Select a result to review it." and 3 results
        // show "3 matches found. …".
        if (matches.Items.Count > 0) status.Text = results.Count + (results.Count == 1 ? " match found. " : " matches found. ") + "Select a result to review it.";
        else { selectedMatch = null; status.Text = "No album matches found. Try correcting the album title or artist."; }
      } catch (OperationCanceledException) { } catch (Exception exception) { if (!IsDisposed && !localSearch.IsCancellationRequested) status.Text = "Search failed: " + exception.GetBaseException().Message; }
      finally { if (!IsDisposed && ReferenceEquals(searchCancellation, localSearch)) { searchButton.Enabled = true; searchCancellation = null; } localSearch.Dispose(); }
    }

    /// <summary>
    /// Runs on every selection change, including deselection. A cover loaded for one match is never
    /// carried over to another, so Apply details + cover stays disabled until a new preview
    /// succeeds.
    /// </summary>
    private void UpdateSelectedMatch() {
      OnlineAlbumMatch match = matches.SelectedItems.Count == 0 ? null : matches.SelectedItems[0].Tag as OnlineAlbumMatch;
      selectedMatch = match; selectedCoverBytes = null; selectedCoverExtension = ""; applyDetailsButton.Enabled = match != null; applyCoverButton.Enabled = false;
      // Incrementing the generation and cancelling make any preview still in flight be discarded
      // at its stale check.
      unchecked { ++previewGeneration; } if (previewCancellation != null) previewCancellation.Cancel(); DisposePreviewImage();
      previewCoverButton.Enabled = match != null;
      if (match == null) { previewTitle.Text = "Select an album match"; previewDescription.Text = "Cover Art Archive images are never requested automatically."; status.Text = "Choose an album match."; return; }
      // For example, a blank artist with an empty summary shows just "Unknown artist", with no " ·
      // " separator.
      previewTitle.Text = match.Title; previewDescription.Text = (string.IsNullOrWhiteSpace(match.Artist) ? "Unknown artist" : match.Artist) + (match.Summary.Length == 0 ? "" : " · " + match.Summary); status.Text = "Preview only on request.";
    }

    private async Task PreviewSelectedAsync() {
      OnlineAlbumMatch match = selectedMatch; if (match == null) return;
      // For example, a preview starts with generation 5; the user then picks another row, which
      // makes it 6; the first result arrives, 5 no longer equals 6, and it is dropped.
      if (previewCancellation != null) previewCancellation.Cancel(); int generation = ++previewGeneration;
      CancellationTokenSource localPreview = new CancellationTokenSource(); previewCancellation = localPreview;
      CancellationToken token = localPreview.Token; previewCoverButton.Enabled = false; status.Text = "Loading preview…";
      // On failure the message is shown only if no newer preview or selection change came first.
      // In finally, only the current preview clears the field and re-enables its button, and only
      // while a match is still selected.
      try {
        // Passes 500 as the size argument, the same value the success status reports.
        OnlineCoverResult result = await Task.Run(() => coverRequest(match.ReleaseGroupId, 500, token));
        // Drops the result when the form is gone, the token was cancelled, a newer generation
        // exists, or the selected match has changed.
        if (IsDisposed || token.IsCancellationRequested || generation != previewGeneration || !ReferenceEquals(match, selectedMatch)) return;
        // When no cover is found, Apply details + cover stays disabled while Apply details only
        // keeps working.
        if (result.NotFound) status.Text = "No Cover Art Archive image; details can still be applied.";
        else { selectedCoverBytes = result.Bytes; selectedCoverExtension = result.Extension; DisposePreviewImage(); coverPreview.Image = OnlineAlbumLookupService.CreatePreview(result.Bytes); status.Text = "Cover preview loaded · 500 px"; applyCoverButton.Enabled = true; }
      } catch (OperationCanceledException) { } catch (Exception exception) { if (!IsDisposed && generation == previewGeneration) status.Text = "Cover preview failed: " + exception.GetBaseException().Message; }
      finally { if (ReferenceEquals(previewCancellation, localPreview)) { previewCancellation = null; previewCoverButton.Enabled = selectedMatch != null; } localPreview.Dispose(); }
    }

    private void ConfirmSelection(bool withCover) {
      // && binds tighter than ||, so nothing happens without a match, and applying with a cover
      // also needs non-empty cover bytes.
      if (selectedMatch == null || withCover && (selectedCoverBytes == null || selectedCoverBytes.Length == 0)) return;
      // Applying details only leaves the cover bytes null and the extension "", even when a cover
      // was previewed.
      SelectedMatch = selectedMatch; SelectedCoverBytes = withCover ? selectedCoverBytes : null; SelectedCoverExtension = withCover ? selectedCoverExtension : "";
      // Closing raises OnFormClosing, which cancels anything still running.
      DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// Called before every search, so old matches never leave stale preview state behind.
    /// </summary>
    private void ClearPreview() {
      unchecked { ++previewGeneration; } if (previewCancellation != null) previewCancellation.Cancel();
      selectedMatch = null; selectedCoverBytes = null; selectedCoverExtension = "";
      applyDetailsButton.Enabled = false; applyCoverButton.Enabled = false; previewCoverButton.Enabled = false; DisposePreviewImage();
      previewTitle.Text = "Select an album match"; previewDescription.Text = "Cover Art Archive images are never requested automatically."; status.Text = "Choose an album match.";
    }
    /// <summary>
    /// Detaches the image before disposing it, so the picture box never holds a disposed image.
    /// </summary>
    private void DisposePreviewImage() { Image image = coverPreview.Image; coverPreview.Image = null; if (image != null) image.Dispose(); }
    /// <summary>
    /// Incrementing the generation makes any awaited preview discard its result. Each source is
    /// cancelled, disposed and cleared, so the tasks that are still running stop at their
    /// cancellation or IsDisposed checks.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { unchecked { ++previewGeneration; } if (searchCancellation != null) { searchCancellation.Cancel(); searchCancellation.Dispose(); searchCancellation = null; } if (previewCancellation != null) { previewCancellation.Cancel(); previewCancellation.Dispose(); previewCancellation = null; } base.OnFormClosing(e); }
    /// <summary>
    /// Releases the preview image that CreatePreview made before the base class disposes the
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) DisposePreviewImage(); base.Dispose(disposing); }
  }
}
