/*
 * Builds the home screen shelves and the batch-filled collection grid from the track catalog, and
 * supplies the artwork their cards show. RefreshHome and AppendNextCollectionCardBatch both build
 * cards through CreateHomeCard, which wires hover, click, context menu, drop and wheel handling
 * and gets its picture from CreateArtwork. CreateArtwork hands out copies from a byte-limited
 * least-recently-used cache shared through artworkCache, artworkCacheLru and artworkCacheBytes. On
 * a cache miss it builds the image from the track's artwork file or a generated mark. Wheel events
 * on collection cards defer TryLoadMoreCollectionCards to the UI thread, and cards are cleared
 * only after their images are disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Oggfile;
using Concentus.Structs;

namespace Veltator.Localfy {
internal sealed partial class MainForm : Form {

  private void RefreshHome() {
    var recent = HomeRecentTracks();
    // Takes only tracks that have been played at least once, newest LastPlayed first, capped at
    // ten.
    var mostPlayed = catalog.Tracks.Where(t => t.LastPlayed > DateTime.MinValue).OrderByDescending(t => t.LastPlayed).Take(10).ToList();
    // The group key joins album and artist with a newline, so two albums both named "Blue" by
    // different artists become two separate cards.
    var albums = catalog.Tracks.Where(t => !string.IsNullOrWhiteSpace(t.Album) && t.Album != "Unknown album").GroupBy(t => t.Album + "\n" + t.Artist).OrderBy(g => g.Key).Take(10).ToList();
    var artists = catalog.Tracks.Where(t => !string.IsNullOrWhiteSpace(t.Artist) && t.Artist != "Unknown artist").GroupBy(t => t.Artist).OrderBy(g => g.Key).Take(10).ToList();
    bool hasRecent = recent.Count > 0;

    // Toggle visibility of the sections instead of rebuilding them.
    homeEmptyPanel.Visible = !hasRecent;
    playedSectionTitle.Visible = mostPlayed.Count > 0;
    playedShelf.Visible = mostPlayed.Count > 0;
    recentSectionTitle.Visible = hasRecent;
    recentShelf.Visible = hasRecent;
    albumsSectionTitle.Visible = albums.Count > 0;
    albumShelf.Visible = albums.Count > 0;
    artistsSectionTitle.Visible = artists.Count > 0;
    artistShelf.Visible = artists.Count > 0;

    recentShelf.SuspendLayout();
    ClearShelf(recentShelf);
    foreach (var t in recent) recentShelf.AddCard(CreateHomeCard(t.Title, t.Artist, t, null));
    recentShelf.ResumeLayout();
    playedShelf.SuspendLayout();
    ClearShelf(playedShelf);
    foreach (var t in mostPlayed) playedShelf.AddCard(CreateHomeCard(t.Title, t.Artist, t, new List<Track> { t }));
    playedShelf.ResumeLayout();
    albumShelf.SuspendLayout();
    ClearShelf(albumShelf);
    // The first track in the group supplies the card's title and artwork, while the play queue is
    // the whole group in the order tracks were Added.
    foreach (var g in albums) { var t = g.First(); albumShelf.AddCard(CreateHomeCard(t.Album, t.Artist, t, g.OrderBy(item => item.Added).ToList(), false, "Album")); }
    albumShelf.ResumeLayout();
    artistShelf.SuspendLayout();
    ClearShelf(artistShelf);
    // The subtitle is a count, for example "1 track" or "3 tracks", and the queue is ordered by
    // album name ignoring case, then by Added.
    foreach (var g in artists) artistShelf.AddCard(CreateHomeCard(g.Key, g.Count() + (g.Count() == 1 ? " track" : " tracks"), g.First(), g.OrderBy(item => item.Album, StringComparer.CurrentCultureIgnoreCase).ThenBy(item => item.Added).ToList(), true, "Artist"));
    artistShelf.ResumeLayout();
    // Position the visible sections once after all shelves have been filled.
    {
      // Each visible section takes S(286) of height, with its shelf S(30) below its title. With
      // all four visible the final y is S(4) plus four times S(286). With none visible, the
      // content height falls back to S(300).
      int y = S(4);
      if (mostPlayed.Count > 0) { playedSectionTitle.Location = new Point(0, y); playedShelf.Location = new Point(0, y + S(30)); y += S(286); }
      if (hasRecent) { recentSectionTitle.Location = new Point(0, y); recentShelf.Location = new Point(0, y + S(30)); y += S(286); }
      if (albums.Count > 0) { albumsSectionTitle.Location = new Point(0, y); albumShelf.Location = new Point(0, y + S(30)); y += S(286); }
      if (artists.Count > 0) { artistsSectionTitle.Location = new Point(0, y); artistShelf.Location = new Point(0, y + S(30)); y += S(286); }
      homeContentHeight = Math.Max(S(300), y + S(12));
      homeNeedsRefresh = false;
      PositionHome();
    }
  }

  /// <summary>
  /// Create a fixed-size home-grid card with artwork, title, subtitle and a play button shown on hover.
  /// </summary>
  Control CreateHomeCard(string title, string subtitle, Track track, List<Track> queue, bool artistCard = false, string detailKind = "", string detailId = "") {
    // Tag holds the card's track, which may be null.
    int art = S(176); var card = new HoverCardPanel { Size = new Size(S(196), S(250)), BackColor = Black, Margin = new Padding(0,0,S(14),S(12)), Cursor = Cursors.Hand, Tag = track };
    // The image is a private copy of any cached bitmap, so disposing it when the shelf is cleared
    // leaves the cache intact.
    var image = CreateArtwork(track, art);
    var pb = new PictureBox { Location = new Point(S(10), S(10)), Size = new Size(art, art), BackColor = Surface, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand, Image = image };
    // Artist cards clip the picture to a circle, while album and track cards stay square.
    if (artistCard) { using (var path=new GraphicsPath()) { path.AddEllipse(0,0,pb.Width,pb.Height); pb.Region=new Region(path); } }
    // Keep playback as a secondary, explicit action rather than making the whole graphic play.
    var play = MakeIconButton("\uE768", "Play " + title, true, false);
    // The button stays hidden until hover. Its ellipse uses Width-1 and Height-1 so the round clip
    // fits inside the control's bounds.
    play.Size = new Size(S(38), S(38)); play.Location = new Point(S(140), S(140)); play.Visible = false; using (var path=new GraphicsPath()) { path.AddEllipse(0,0,play.Width-1,play.Height-1); play.Region=new Region(path); }
    // Cards without their own queue, such as recent cards, fetch the recent list again at click
    // time rather than at build time.
    play.Click += delegate { if (track != null) PlayTrack(track, queue ?? HomeRecentTracks()); };
    // The bounds check keeps an empty queue or a queueIndex of -1 from indexing out of range. A
    // match only turns the title to the accent colour.
    bool active = track != null && queueIndex >= 0 && queueIndex < currentQueue.Count && currentQueue[queueIndex].Id == track.Id;
    var titleLabel = new Label { Text = title, Location = new Point(S(10), S(193)), Size = new Size(art, S(22)), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = active ? AccentBright : UiText, BackColor = System.Drawing.Color.Transparent, AutoEllipsis=true, Cursor = Cursors.Hand };
    var subtitleLabel = new Label { Text = subtitle, Location = new Point(S(10), S(217)), Size = new Size(art, S(18)), Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, BackColor = System.Drawing.Color.Transparent, AutoEllipsis=true, Cursor=Cursors.Hand };
    // Moving the button to index 0 puts it at the top of the z-order, so it draws over the
    // artwork.
    card.Controls.Add(pb); card.Controls.Add(play); card.Controls.Add(titleLabel); card.Controls.Add(subtitleLabel); card.Controls.SetChildIndex(play,0);
    // The card and all its labels share one context menu instance.
    card.ContextMenuStrip = CreateCardMenu(title, track, queue); pb.ContextMenuStrip = card.ContextMenuStrip; titleLabel.ContextMenuStrip = card.ContextMenuStrip; subtitleLabel.ContextMenuStrip = card.ContextMenuStrip;
    EnableMusicDrop(card); EnableMusicDrop(pb); EnableMusicDrop(titleLabel); EnableMusicDrop(subtitleLabel); EnableMusicDrop(play);
    // A single click on a card with a destination opens the album/artist view;
    // other cards play on double click. The play button and context menu own playback.
    EventHandler open = delegate { if (track != null) PlayTrack(track, queue ?? HomeRecentTracks()); };
    EventHandler navigate = delegate {
      if (string.IsNullOrWhiteSpace(detailKind)) return;
      // Matching is case-insensitive, so "artist" switches to the Artists collection and any other
      // kind switches to Albums, before the detail opens.
      if (showingHome) ShowCollection(string.Equals(detailKind, "Artist", StringComparison.OrdinalIgnoreCase) ? "Artists" : "Albums");
      OpenCollectionDetail(detailKind, title, subtitle, track, queue, detailId);
    };
    // Each card's closures capture their own flag, so each card samples its accent at most once.
    bool artAccentSampled = false;
    EventHandler enter = delegate {
      // Sample only the card being hovered, and only once per card.
      if (!artAccentSampled && pb.Image != null) { card.SetArtworkAccent(SampleArtworkAccent(pb.Image)); artAccentSampled = true; }
      card.SetHovered(true); play.Visible = true;
    };
    EventHandler leave = delegate {
      // MouseLeave also fires when the pointer moves from the card onto one of its child controls.
      // Testing the cursor against the card's rectangle keeps the hover state while the pointer is
      // still inside the card.
      Point p = card.PointToClient(Cursor.Position);
      if (!card.ClientRectangle.Contains(p)) { card.SetHovered(false); play.Visible = false; }
    };
    card.MouseEnter += enter; pb.MouseEnter += enter; titleLabel.MouseEnter += enter; subtitleLabel.MouseEnter += enter;
    card.MouseLeave += leave; pb.MouseLeave += leave; titleLabel.MouseLeave += leave; subtitleLabel.MouseLeave += leave;
    if (!string.IsNullOrWhiteSpace(detailKind)) { card.Click += navigate; pb.Click += navigate; titleLabel.Click += navigate; subtitleLabel.Click += navigate; }
    else { card.DoubleClick += open; pb.DoubleClick += open; titleLabel.DoubleClick += open; subtitleLabel.DoubleClick += open; }
    // Only cards with a detail kind trigger batch-load checks. Every card forwards wheel scrolling
    // to the home scroll bar.
    if (!string.IsNullOrWhiteSpace(detailKind)) WireCollectionMouseWheel(card);
    WireHomeWheel(card);
    return card;
  }

  void WireCollectionMouseWheel(Control control) {
    if (control == null) return;
    control.MouseWheel += delegate { ScheduleCollectionLoadCheck(); };
    // The recursion reaches only the children present now. CreateHomeCard calls this after adding
    // all four children, so all of them are wired.
    foreach (Control child in control.Controls) WireCollectionMouseWheel(child);
  }

  void ScheduleCollectionLoadCheck() {
    if (IsDisposed) return;
    // Check on the UI thread after WinForms has applied wheel-scroll movement.
    if (!IsHandleCreated) { TryLoadMoreCollectionCards(); return; }
    // Deferring lets the panel apply the wheel scroll before the remaining distance is measured.
    // If the handle is destroyed in the meantime, BeginInvoke throws InvalidOperationException and
    // the check is skipped.
    try { BeginInvoke((MethodInvoker)delegate { TryLoadMoreCollectionCards(); }); }
    catch (InvalidOperationException) { }
  }

  void TryLoadMoreCollectionCards() {
    // Batches load only in the visible, auto-scrolling grid view, never in a detail view, and only
    // while unrendered entries remain.
    if (!showingCollection || collectionPanel == null || !collectionPanel.Visible || !collectionPanel.AutoScroll || collectionGrid == null || !collectionGrid.Visible || !string.IsNullOrWhiteSpace(collectionDetailKind) || collectionRenderedCardCount >= collectionCardEntries.Count) return;
    var scroll = collectionPanel.VerticalScroll;
    // Maximum - LargeChange + 1 is the largest Value the scroll bar can reach. For example,
    // Maximum 2000 and LargeChange 600 give 1401; at Value 1000 the remaining 401 triggers a load
    // if S(520) is at least that.
    int max = Math.Max(0, scroll.Maximum - scroll.LargeChange + 1);
    if (max - scroll.Value <= S(520)) AppendNextCollectionCardBatch();
  }

  void AppendNextCollectionCardBatch() {
    if (collectionGrid == null || collectionRenderedCardCount >= collectionCardEntries.Count) return;
    // The count is capped at the entry total. With 50 entries, 40 rendered and a batch size of 24,
    // count is 50, so only 10 cards are added.
    int count = Math.Min(collectionCardEntries.Count, collectionRenderedCardCount + CollectionCardBatchSize);
    collectionGrid.SuspendLayout();
    try {
      while (collectionRenderedCardCount < count) {
        var entry = collectionCardEntries[collectionRenderedCardCount];
        collectionGrid.Controls.Add(CreateHomeCard(entry.Title, entry.Subtitle, entry.Track, entry.Tracks, entry.IsArtist, entry.DetailKind, entry.DetailId));
        collectionRenderedCardCount++;
      }
    } finally { collectionGrid.ResumeLayout(true); }
    UpdateCollectionSubtitle();
    LayoutCollectionGrid();
  }

  void UpdateCollectionSubtitle() {
    if (collectionSubtitle == null) return;
    // Albums are counted as "items" and any kind not listed counts as "track". For example, 120
    // tracks with 48 rendered read "120 tracks in your library · 48 shown; scroll for more".
    string noun = collectionKind == "Artists" ? "artist" : collectionKind == "Playlists" ? "playlist" : collectionKind == "Albums" ? "item" : "track";
    string plural = noun == "item" ? "items" : noun + "s";
    collectionSubtitle.Text = collectionTotalCardCount + (collectionTotalCardCount == 1 ? " " + noun : " " + plural) + " in your library";
    if (collectionRenderedCardCount < collectionTotalCardCount) collectionSubtitle.Text += " · " + collectionRenderedCardCount + " shown; scroll for more";
  }

  void ClearShelf(HomeShelf shelf) {
    // The shelf calls DisposeArtwork on each card it removes, so card images are released before
    // the cards are discarded.
    shelf.ClearCards(DisposeArtwork);
  }

  void ClearShelf(FlowLayoutPanel shelf) {
    // Each card's images are disposed before the card itself, and the collection is emptied
    // afterwards. The cards are copied first, as disposing one removes it from the collection.
    foreach (Control card in shelf.Controls.Cast<Control>().ToList()) { DisposeArtwork(card); card.Dispose(); }
    shelf.Controls.Clear();
  }

  void WireHomeWheel(Control control) {
    if (control == null) return;
    control.MouseWheel += delegate(object sender, MouseEventArgs e) {
      HandledMouseEventArgs handled = e as HandledMouseEventArgs;
      // An event already marked handled by a nested handler is ignored, so one wheel notch never
      // scrolls twice.
      if (handled != null && handled.Handled) return;
      if (!showingHome || !homePanel.Visible || e.Delta == 0 || homeScrollBar == null) return;
      // One 120-unit notch moves S(72). A Delta of 240 (wheel up) gives -2 × S(72). Deltas below
      // 120 divide to 0 and do not scroll.
      homeScrollBar.ScrollBy(-(e.Delta / 120) * S(72));
      // Marking the event handled stops parent controls from scrolling again.
      if (handled != null) handled.Handled = true;
    };
    foreach (Control child in control.Controls) WireHomeWheel(child);
  }

  void DisposeArtwork(Control control) {
    var pb = control as PictureBox;
    // The image is nulled after disposal so the PictureBox no longer holds a disposed image.
    if (pb != null && pb.Image != null) { pb.Image.Dispose(); pb.Image = null; }
    foreach (Control child in control.Controls) DisposeArtwork(child);
  }

  string ArtworkCacheKey(Track track, int size) {
    size = Math.Max(1, size);
    // A null track and a track with no readable artwork get the same key, so they share one cached
    // mark per size.
    if (track == null) return "brand|" + size;
    // Track entities are replaced during scan/rescan, so key on the artwork file identity.
    try {
      if (!string.IsNullOrWhiteSpace(track.ArtworkPath)) {
        var fi = new FileInfo(track.ArtworkPath);
        if (fi.Exists) {
          var fullPath = fi.FullName;
          // The key changes whenever the file's length or write time changes. A replaced cover
          // therefore misses the cache, and its old entry ages out of the least-recently-used
          // list.
          return "file|" + fullPath + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + size;
        }
      }
    } catch { }
    // Tracks without artwork all share the generated Localfy mark of the given size.
    return "brand|" + size;
  }

  Image CreateArtwork(Track track, int size) {
    bool isSourceArtwork;
    return CreateArtwork(track, size, out isSourceArtwork);
  }

  Image CreateArtwork(Track track, int size, out bool isSourceArtwork) {
    isSourceArtwork = false;
    size = Math.Max(1, size);
    string key = ArtworkCacheKey(track, size);
    LinkedListNode<ArtworkCacheEntry> node;
    // On a hit the node moves to the front of the list, so eviction always removes the least
    // recently used entry. The caller receives a new Bitmap copy.
    if (artworkCache.TryGetValue(key, out node)) {
      artworkCacheHits++;
      artworkCacheLru.Remove(node);
      artworkCacheLru.AddFirst(node);
      isSourceArtwork = node.Value.IsSourceArtwork;
      return new Bitmap(node.Value.Bitmap);
    }
    artworkCacheMisses++;

    var built = BuildArtwork(track, size, out isSourceArtwork);
    // The estimate assumes 4 bytes per pixel, so a 176 × 176 image counts as 123,904 bytes.
    long byteSize = (long)built.Width * built.Height * 4L;
    // An image larger than the whole limit is returned without being cached, since trimming would
    // evict it at once.
    if (byteSize > ArtworkCacheLimitBytes) return built;
    var cached = built as Bitmap;
    // The cache stores only Bitmap objects. Any other image type is copied into one, and the
    // original is disposed.
    if (cached == null) { cached = new Bitmap(built); built.Dispose(); }
    string filePath = "";
    // If the path cannot be resolved, FilePath stays empty.
    try { if (track != null && !string.IsNullOrWhiteSpace(track.ArtworkPath)) filePath = Path.GetFullPath(track.ArtworkPath); } catch { }
    var entry = new ArtworkCacheEntry { Key = key, FilePath = filePath, Bitmap = cached, ByteSize = byteSize, IsSourceArtwork = isSourceArtwork };
    artworkCache.Add(key, artworkCacheLru.AddFirst(entry));
    artworkCacheBytes += byteSize;
    // The new entry sits at the front of the list, so trimming evicts older entries first.
    TrimArtworkCache();
    return new Bitmap(cached);
  }

  Image BuildArtwork(Track track, int size, out bool isSourceArtwork) {
    isSourceArtwork = false;
    try {
      if (track != null && !string.IsNullOrWhiteSpace(track.ArtworkPath) && File.Exists(track.ArtworkPath)) {
        using (var img = Image.FromFile(track.ArtworkPath)) {
          if (img.Width > 0 && img.Height > 0) {
            // The image is drawn into a size × size bitmap, so non-square covers are stretched.
            // The copy stays usable after the using block disposes the loaded file image.
            var b = new Bitmap(img, new Size(size, size));
            isSourceArtwork = true;
            return b;
          }
        }
      }
    } catch { isSourceArtwork = false; }
    return LocalfyBranding.CreateMark(size);
  }

  // Procedural fallback artwork motif. The arc, stripe, ring, bar, waveform and
  // target variants are selected from the seed.
  private void PaintGeneratedArtworkMotif(Graphics graphics, int size, Color accent, int seed) {
    // The shift drops the low 7 bits, and the mask clears the sign bit so the modulo is never
    // negative. For example, seed 1000 gives 1000 >> 7 = 7, and 7 % 6 = 1, the stripe variant.
    int variant = ((seed >> 7) & 0x7fffffff) % 6;
    // The stroke is never thinner than 1 pixel. At size 176 it is 1.056.
    float stroke = Math.Max(1f, size * 0.006f);
    Color soft = Color.FromArgb(24, accent.R, accent.G, accent.B);
    Color line = Color.FromArgb(56, accent.R, accent.G, accent.B);
    if (variant == 0) {
      // The circle extends past the top and right edges. At size 176 it starts at (73.92, -38.72)
      // with a diameter of 137.28.
      RectangleF arc = new RectangleF(size * 0.42f, -size * 0.22f, size * 0.78f, size * 0.78f);
      using (var glowPath = new GraphicsPath()) {
        glowPath.AddEllipse(arc);
        using (var glow = new PathGradientBrush(glowPath)) {
          glow.CenterColor = Color.FromArgb(38, accent.R, accent.G, accent.B);
          // The glow fades from a translucent accent at the centre to fully transparent at the
          // ellipse edge.
          glow.SurroundColors = new[] { Color.FromArgb(0, accent.R, accent.G, accent.B) };
          graphics.FillPath(glow, glowPath);
        }
      }
      using (var fill = new SolidBrush(soft))
      using (var pen = new Pen(line, stroke))
      using (var rule = new Pen(Color.FromArgb(20, 220, 231, 244), Math.Max(1f, size * 0.004f))) {
        graphics.FillEllipse(fill, arc);
        graphics.DrawEllipse(pen, arc);
        graphics.DrawEllipse(rule, new RectangleF(size * 0.08f, size * 0.44f, size * 0.44f, size * 0.44f));
      }
      return;
    }
    if (variant == 1) {
      using (var rule = new Pen(Color.FromArgb(28, accent.R, accent.G, accent.B), Math.Max(1f, size * 0.012f)))
      using (var fill = new SolidBrush(Color.FromArgb(22, accent.R, accent.G, accent.B))) {
        graphics.FillEllipse(fill, size * 0.48f, size * 0.08f, size * 0.68f, size * 0.68f);
        // The step is never below 5 pixels, and is 16 at size 176. Starting at -size and running
        // to 2·size makes the slanted lines cover the whole square.
        int step = Math.Max(5, size / 11);
        for (int offset = -size; offset < size * 2; offset += step)
          graphics.DrawLine(rule, offset, size, offset + size * 0.72f, 0);
      }
      return;
    }
    if (variant == 2) {
      RectangleF outer = new RectangleF(size * .14f, size * .14f, size * .72f, size * .72f);
      using (var fill = new SolidBrush(Color.FromArgb(26, accent.R, accent.G, accent.B)))
      using (var rule = new Pen(Color.FromArgb(46, accent.R, accent.G, accent.B), stroke))
      using (var dot = new SolidBrush(Color.FromArgb(82, accent.R, accent.G, accent.B))) {
        graphics.FillEllipse(fill, outer);
        for (int i = 1; i <= 4; i++) {
          // The four rings are inset by 15%, 22%, 29% and 36% of size. At size 176 the innermost
          // ring is 49.28 pixels across.
          float inset = size * (.08f + i * .07f);
          graphics.DrawEllipse(rule, new RectangleF(inset, inset, size - inset * 2f, size - inset * 2f));
        }
        float center = size * .13f;
        graphics.FillEllipse(dot, size * .5f - center / 2f, size * .5f - center / 2f, center, center);
      }
      return;
    }
    if (variant == 3) {
      int bars = 7;
      float barWidth = Math.Max(2f, size * 0.055f), spacing = size * 0.035f;
      float groupWidth = bars * barWidth + (bars - 1) * spacing;
      // The bars are centred horizontally. At size 176 they are 9.68 wide with 6.16 gaps, making a
      // 104.72-wide group that starts at 35.64.
      float left = (size - groupWidth) / 2f;
      using (var fill = new SolidBrush(Color.FromArgb(42, accent.R, accent.G, accent.B)))
      using (var pen = new Pen(Color.FromArgb(54, accent.R, accent.G, accent.B), stroke)) {
        for (int i = 0; i < bars; i++) {
          int hash = seed * 31 + i * 7919;
          // The mask keeps the remainder between 0 and 99, so the factor ranges from 0.20 to about
          // 0.93 before the 0.66 cap. A remainder of 50 gives about 0.57.
          float barFactor = 0.20f + (((hash & 0x7fffffff) % 100) / 135f);
          float barHeight = size * Math.Min(0.66f, barFactor);
          RectangleF bar = new RectangleF(left + i * (barWidth + spacing), (size - barHeight) / 2f, barWidth, barHeight);
          // A corner radius of half the bar width makes each bar a pill.
          using (var shape = UiMotion.RoundedPath(Rectangle.Round(bar), Math.Max(1, (int)(barWidth / 2f)))) {
            graphics.FillPath(fill, shape);
            graphics.DrawPath(pen, shape);
          }
        }
      }
      return;
    }
    if (variant == 4) {
      var points = new PointF[28];
      // The low 16 bits of the seed map the phase onto 0 to 2π.
      double phase = ((seed & 0xffff) / 65535.0) * Math.PI * 2.0;
      for (int i = 0; i < points.Length; i++) {
        float x = size * 0.08f + (size * 0.84f * i / (points.Length - 1));
        // The envelope rises from 0.24 at both ends to 1.0 in the middle, so the wave tapers
        // toward the edges.
        double envelope = 0.24 + 0.76 * Math.Sin(Math.PI * i / (points.Length - 1));
        // The wave swings at most 20% of size above or below the vertical centre.
        float y = (float)(size * (0.5 + Math.Sin(i * 0.57 + phase) * envelope * 0.20));
        points[i] = new PointF(x, y);
      }
      using (var rule = new Pen(Color.FromArgb(22, accent.R, accent.G, accent.B), Math.Max(2f, size * 0.035f)))
      using (var pen = new Pen(Color.FromArgb(76, accent.R, accent.G, accent.B), Math.Max(1f, size * 0.008f))) {
        rule.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        // A wide, faint stroke is drawn first and a thin, brighter stroke over it.
        graphics.DrawLines(rule, points);
        graphics.DrawLines(pen, points);
      }
      return;
    } {
      // Variant 5 reaches this block only because every other variant returns early.
      RectangleF target = new RectangleF(size * .1f, size * .1f, size * .8f, size * .8f);
      using (var pen = new Pen(Color.FromArgb(42, accent.R, accent.G, accent.B), Math.Max(1f, size * .013f)))
      using (var innerPen = new Pen(Color.FromArgb(62, accent.R, accent.G, accent.B), stroke))
      using (var glint = new SolidBrush(Color.FromArgb(18, accent.R, accent.G, accent.B))) {
        graphics.FillEllipse(glint, target);
        graphics.DrawArc(pen, target, 205, 145);
        RectangleF inner = new RectangleF(size * .27f, size * .27f, size * .46f, size * .46f);
        graphics.DrawArc(innerPen, inner, 28, 132);
        graphics.DrawArc(innerPen, inner, 208, 112);
      }
    }
  }

  void TrimArtworkCache() {
    // Eviction starts from the tail, the least recently used entry, and stops once the total fits
    // or the list is empty.
    while (artworkCacheBytes > ArtworkCacheLimitBytes && artworkCacheLru.Last != null) {
      var node = artworkCacheLru.Last;
      artworkCacheLru.RemoveLast();
      artworkCache.Remove(node.Value.Key);
      artworkCacheBytes -= node.Value.ByteSize;
      // Callers were given their own copies, so disposing the cached bitmap leaves their images
      // untouched.
      node.Value.Bitmap.Dispose();
    }
  }
}
}
