/*
 * Holds the shared state of the player's main window: Win32 and theme interop declarations, a
 * size-limited artwork cache, catalog and profile references, the controls for each view, and the
 * fields that track playback, queue, sleep timer, lyrics, selection animation and fullscreen.
 * Windows are split across view flags such as showingHome, showingSettings and showingLyrics
 * rather than separate forms. Every System.Windows.Forms.Timer declared here raises Tick on the UI
 * thread, so their handlers can read and write these fields and controls without extra locking.
 * The artwork cache is kept by a dictionary and a linked list that must always hold the same
 * entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Veltator.Localfy {
    internal sealed partial class MainForm : Form {
        private const int WmpPlayStateChangeDispatchId = 5101;
        /// <summary>
        /// Byte budget for cached artwork: 24 × 1024 × 1024 = 25,165,824 bytes, kept as long so the
        /// multiplication and running totals cannot overflow an int.
        /// </summary>
        private const long ArtworkCacheLimitBytes = 24L * 1024L * 1024L;
        /// <summary>
        /// Win32 edit-control message that sets the grey placeholder text shown while a text box is
        /// empty; it goes through the string overload of SendMessage.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// At 200 ms the lyrics sync check runs five times per second.
        /// </summary>
        private const int LyricsPlaybackSyncIntervalMs = 200;
        /// <summary>
        /// Number of collection cards per batch; for 130 entries, batches of 48, 48 and 34 cover
        /// them all.
        /// </summary>
        private const int CollectionCardBatchSize = 48;
        /// <summary>
        /// With CharSet.Unicode and no explicit entry point, the runtime binds this to SendMessageW
        /// and passes lParam as a UTF-16 string pointer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Same Win32 function as above but with a raw pointer lParam, for messages whose argument
        /// is not a string.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessagePointer(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns the window's DPI, where 96 means 100% scaling; if user32 does not export this
        /// function the first call throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindowNative(IntPtr hWnd);
        /// <summary>
        /// subIdList is nullable because passing null leaves that part of the theme unspecified.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string appName, string? subIdList);
        private readonly bool isPortableMode;
        private readonly string root;
        /// <summary>
        /// A window handle is unique only while its window exists, so a stored value can later
        /// match a different window.
        /// </summary>
        private readonly HashSet<IntPtr> darkThemedScrollHandles = new HashSet<IntPtr>();
        /// <summary>
        /// Lookup half of the artwork LRU cache, with ordinal keys so keys that differ only in case
        /// stay distinct; every node here must also be in artworkCacheLru, and removing an entry
        /// means removing it from both.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<ArtworkCacheEntry>> artworkCache =
            new Dictionary<string, LinkedListNode<ArtworkCacheEntry>>(StringComparer.Ordinal);
        /// <summary>
        /// Recency order of cached artwork; the dictionary holds the nodes directly, so moving or
        /// removing an entry costs constant time without searching the list.
        /// </summary>
        private readonly LinkedList<ArtworkCacheEntry> artworkCacheLru = new LinkedList<ArtworkCacheEntry>();
        /// <summary>
        /// Running total of bytes in the cache, compared against ArtworkCacheLimitBytes.
        /// </summary>
        private long artworkCacheBytes;
        /// <summary>
        /// Hit and miss counters are long so they cannot wrap during a long session; hits divided
        /// by hits plus misses gives the hit rate, e.g. 90 hits and 10 misses give 90%.
        /// </summary>
        private long artworkCacheHits;
        private long artworkCacheMisses;
        private readonly string musicRoot;
        private readonly string libraryProtectionMarker;
        /// <summary>
        /// Nullable: null means no override is set, as opposed to an explicit true or false.
        /// </summary>
        private bool? catalogProtectionOverride;
        private string catalogPath;
        /// <summary>
        /// Null when no playback-state file path is known.
        /// </summary>
        private string? playbackStatePath;
        private Catalog catalog;
        private readonly string profilesPath;
        private ProfileRegistry profileRegistry;
        private LocalProfile activeProfile;
        private readonly ListView tracksView;
        private Panel tracksColumnHeader;
        private readonly ImageList trackImages;
        private readonly List<Image> trackArtworkSources = new List<Image>();
        private readonly ToolTip tips;
        private readonly ListBox playlistList;
        private readonly Panel sidebarPanel;
        private readonly Label playlistSectionTitle;
        private readonly Button newPlaylistButton;
        private readonly TextBox searchBox;
        private readonly Panel mainPanel;
        private readonly Panel headerPanel;
        private readonly Panel searchShell;
        private readonly Panel toolbarPanel;
        private readonly HomeScrollViewport homePanel;
        private readonly Panel homeContentPanel;
        private readonly DarkScrollBar homeScrollBar;
        private int homeContentHeight;
        /// <summary>
        /// Both start true, so home and now playing count as stale until something marks them
        /// refreshed.
        /// </summary>
        private bool homeNeedsRefresh = true;
        private bool nowPlayingNeedsRefresh = true;
        private readonly Panel homeEmptyPanel;
        private readonly RoundedSurfacePanel homeEmptyCard;
        private readonly Panel homeEmptyRule;
        private readonly LocalfyBrandMark homeEmptyMark;
        private readonly Label homeEmptyTitle;
        private readonly Label homeEmptyCopy;
        private readonly Label homeDropHint;
        private readonly Button homeImportButton;
        private readonly Button homeFolderButton;
        private readonly Label homeEmptyHint;
        private readonly Label recentSectionTitle;
        private readonly Label playedSectionTitle;
        private readonly Label albumsSectionTitle;
        private readonly Label artistsSectionTitle;
        private readonly HomeShelf recentShelf;
        private readonly HomeShelf playedShelf;
        private readonly HomeShelf albumShelf;
        private readonly HomeShelf artistShelf;
        private readonly Panel emptyPanel;
        private readonly Label emptyTitle;
        private readonly Label emptyCopy;
        private readonly Button emptyAction;
        private readonly Panel settingsPanel;
        private readonly Panel settingsContentPanel;
        private readonly DarkScrollBar settingsScrollBar;
        private readonly Label settingsTitle;
        private readonly Label settingsSubtitle;
        private readonly List<Label> settingsSectionHeaders = new List<Label>();
        private readonly Panel statisticsPanel;
        private readonly Label statisticsSubtitle;
        private readonly Button statisticsClearButton;
        private readonly Panel[] statisticsMetrics = new Panel[3];
        private readonly Label[] statisticsMetricValues = new Label[3];
        private readonly Panel statisticsTrendCard;
        private readonly Label statisticsTrendHeading;
        private readonly Panel statisticsTrendGraph;
        private readonly Button[] statisticsTrendButtons = new Button[4];
        private readonly Panel statisticsTopCard;
        private readonly Panel statisticsRecentCard;
        private readonly Label statisticsTopHeading;
        private readonly Label statisticsRecentHeading;
        private readonly Button[] statisticsTopModeButtons = new Button[3];
        private readonly Button[] statisticsRecentModeButtons = new Button[2];
        private readonly Label statisticsTopEmpty;
        private readonly Label statisticsRecentEmpty;
        private readonly Panel statisticsTopContent;
        private readonly Panel statisticsRecentContent;
        private readonly DarkScrollBar statisticsTopScrollBar;
        private readonly DarkScrollBar statisticsRecentScrollBar;
        private readonly ArtworkBackdropPanel nowPlayingPanel;
        private readonly PictureBox nowPlayingArtwork;
        private readonly FittedMetadataLabel nowPlayingTitle;
        private readonly FittedMetadataLabel nowPlayingArtist;
        private readonly FittedMetadataLabel nowPlayingAlbum;
        private readonly Button nowPlayingFavoriteButton;
        private readonly Button nowPlayingShuffleButton;
        private readonly Button nowPlayingPreviousButton;
        private readonly Button nowPlayingPlayButton;
        private readonly Button nowPlayingNextButton;
        private readonly Button nowPlayingRepeatButton;
        private readonly Button nowPlayingQueueButton;
        private readonly Button nowPlayingBookmarksButton;
        private readonly Button nowPlayingSleepButton;
        private readonly Button nowPlayingLyricsButton;
        private readonly Button nowPlayingFullscreenButton;
        private readonly Button nowPlayingMiniButton;
        private readonly Button fullscreenExitButton;
        private readonly RoundedSurfacePanel nowPlayingTimelineSurface;
        private readonly PlaybackSeekBar nowPlayingProgressBar;
        private readonly Label nowPlayingElapsedLabel;
        private readonly Label nowPlayingDurationLabel;
        private readonly Panel lyricsPanel;
        private readonly FittedMetadataLabel lyricsTrackTitle;
        private readonly FittedMetadataLabel lyricsTrackArtist;
        private readonly Panel lyricsViewport;
        private readonly Panel lyricsContent;
        private readonly DarkScrollBar lyricsScrollBar;
        private readonly Panel lyricsEmptyState;
        private readonly Label lyricsEmptyTitle;
        private readonly Label lyricsEmptyCopy;
        private readonly Button lyricsChooseButton;
        private readonly Button lyricsEditButton;
        private readonly List<Panel> settingsCards = new List<Panel>();
        private Panel? weeklyListeningGoalSettingsCard;
        private Panel? productMetricsSettingsCard;
        private readonly int[] settingsSectionCardCounts = new int[] { 2, 3, 3, 3, 7 };
        private readonly NavigationButton homeButton;
        private readonly NavigationButton searchButton;
        private readonly NavigationButton libraryButton;
        private readonly NavigationButton likedSongsButton;
        private readonly NavigationButton albumsButton;
        private readonly NavigationButton artistsButton;
        private readonly NavigationButton playlistsButton;
        private readonly NavigationButton statisticsButton;
        private readonly NavigationButton settingsButton;
        private readonly Button profileButton;
        private readonly Button importButton;
        private readonly Button playAllButton;
        private readonly Button sortButton;
        private readonly Button searchTracksTab;
        private readonly Button searchAlbumsTab;
        private readonly Button searchArtistsTab;
        private readonly Button searchPlaylistsTab;
        private readonly Label toolbarKind;
        private readonly AnimatedHeadingLabel heading;
        private readonly AnimatedFeedbackLabel status;
        private readonly FittedMetadataLabel nowTitle;
        private readonly Label nowArtist;
        private readonly Label nowAlbum;
        private readonly PlaybackActivityMark playbackActivityMark;
        private readonly PictureBox playerArtwork;
        private readonly Button favoriteButton;
        private readonly ArtworkBackdropPanel playerBar;
        private readonly Label volumeGlyph;
        private readonly Button queueButton;
        private readonly Button lyricsButton;
        private readonly Button nowPlayingButton;
        private readonly Button miniPlayerButton;
        private readonly Button playButton;
        private readonly Button previousButton;
        private readonly Button nextButton;
        private readonly Button shuffleButton;
        private readonly Button repeatButton;
        private readonly TrackBar volumeBar;
        private readonly PlaybackSeekBar progressBar;
        private readonly Label elapsedLabel;
        private readonly Label durationLabel;
        /// <summary>
        /// Windows Forms timers tick on the UI thread and only while its message loop runs; a long
        /// handler delays later ticks instead of overlapping them.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer;
        private MiniPlayerForm? miniPlayer;
        private readonly System.Windows.Forms.Timer volumeSaveTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer sleepTimerClock = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer trackSelectionTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer playlistSelectionTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Selection highlight state: the start time plus the from and to indices describe a move
        /// between rows; DateTime.MinValue and -1 are the unset values.
        /// </summary>
        private DateTime trackSelectionStarted = DateTime.MinValue;
        private DateTime playlistSelectionStarted = DateTime.MinValue;
        private int trackSelectionFromIndex = -1;
        private int trackSelectionToIndex = -1;
        private int lastTrackSelectionIndex = -1;
        private int playlistSelectionFromIndex = -1;
        private int playlistSelectionToIndex = -1;
        private int lastPlaylistSelectionIndex = -1;
        /// <summary>
        /// -1 means no playlist row is being dragged.
        /// </summary>
        private int playlistDragIndex = -1;
        /// <summary>
        /// Typed as object, so members are reached through casts or late binding rather than a
        /// compile-time interface.
        /// </summary>
        private object media;
        private object controls;
        private Action<int>? mediaPlayStateHandler;
        private AudioPlaybackEngine audioEngine;
        private AudioPlaybackMediaFacade audioMediaFacade;
        /// <summary>
        /// Two generation counters; an int increment past int.MaxValue wraps to int.MinValue in the
        /// default unchecked context.
        /// </summary>
        private int playbackGeneration;
        private int completionHandledGeneration;
        private double lastKnownPlaybackPosition;
        private bool isShuttingDown;
        private string? mediaInitializationError;
        /// <summary>
        /// Queue and position go together: queueIndex is -1 while nothing is selected, and a valid
        /// value lies in 0 to currentQueue.Count - 1.
        /// </summary>
        private List<Track> currentQueue = new List<Track>();
        private int queueIndex = -1;
        private string selectedPlaylistId = "";
        private bool isPlaying;
        private bool shuffle;
        private RepeatMode repeatMode;
        private bool suppressResumeForNextStart;
        /// <summary>
        /// A single Random instance; on .NET Framework, Random objects created close together can
        /// share a time-based seed and repeat the same sequence.
        /// </summary>
        private readonly Random playbackRandom = new Random();
        private bool seeking;
        private bool resumePending;
        /// <summary>
        /// Starting at DateTime.MinValue makes the time elapsed since it huge, so the first
        /// elapsed-time comparison against it always passes.
        /// </summary>
        private DateTime lastPositionWrite = DateTime.MinValue;
        private double currentDuration;
        private string? pendingBookmarkTrackId;
        private double pendingBookmarkPosition;
        /// <summary>
        /// DateTime.MinValue is the unset deadline; stored in UTC so a daylight-saving or time-zone
        /// change does not shift it.
        /// </summary>
        private DateTime sleepTimerDeadlineUtc = DateTime.MinValue;
        private int sleepTimerFadeRampSeconds;
        private bool sleepTimerFadeEnabled;
        private bool sleepTimerStopAtAlbumEnd;
        private string sleepTimerAlbumArtist = "";
        private string sleepTimerAlbumName = "";
        private string sleepTimerAlbumTrackId = "";
        /// <summary>
        /// Track ids compared ordinally, so ids differing only in case count as separate tracks.
        /// </summary>
        private readonly HashSet<string> sleepTimerAlbumVisitedTrackIds = new HashSet<string>(StringComparer.Ordinal);
        private bool showingHome = true;
        private bool showingCollection;
        private bool showingFavorites;
        private bool showingSettings;
        private bool showingStatistics;
        private ListeningSessionRecorder? listeningSession;
        /// <summary>
        /// Modes are held as plain strings, so the values they are compared with must match
        /// exactly, including case.
        /// </summary>
        private string statisticsTrendMode = "Day";
        private string statisticsTopMode = "Tracks";
        private string statisticsRecentMode = "Tracks";
        private bool suppressSearchRefresh;
        /// <summary>
        /// 1f means unscaled; a value of 1.5 enlarges sizes by half.
        /// </summary>
        private float uiScale = 1f;
        private string collectionKind = "";
        private string searchKind = SearchScope.Tracks;
        private Panel? collectionPanel;
        private FlowLayoutPanel? collectionGrid;
        /// <summary>
        /// Card entries for the current collection; rendered and total counts together show how
        /// many are already on screen, and rendered never exceeds total.
        /// </summary>
        private readonly List<CollectionCardEntry> collectionCardEntries = new List<CollectionCardEntry>();
        private int collectionRenderedCardCount;
        private int collectionTotalCardCount;
        private Label? collectionTitle;
        private Label? collectionSubtitle;
        private Label? collectionEmpty;
        private Panel? collectionDetailHeader;
        private PictureBox? collectionDetailArtwork;
        private FittedMetadataLabel? collectionDetailName;
        private Label? collectionDetailMeta;
        private Button? collectionDetailBackButton;
        private Button? collectionDetailPlayButton;
        private Button? collectionDetailQueueButton;
        private ListView? collectionDetailList;
        private readonly List<Image> collectionDetailArtworkImages = new List<Image>();
        private readonly List<Track> collectionDetailTracks = new List<Track>();
        private string collectionDetailKind = "";
        private string collectionDetailTitle = "";
        private string collectionDetailArtist = "";
        private bool collectionDetailSingle;
        private bool collectionDetailReturnToArtist;
        private string collectionDetailReturnArtistTitle = "";
        private readonly List<Track> collectionDetailReturnArtistTracks = new List<Track>();
        private bool suppressAlbumTrackDoubleClickAfterArtistNavigation;
        private DateTime artistAlbumNavigationTimeUtc = DateTime.MinValue;
        private string catalogRecoveryNotice;
        private string profileRecoveryNotice;
        /// <summary>
        /// Smart playlist results keyed ordinally by string; cached lists keep their contents until
        /// they are replaced or the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, List<Track>> smartPlaylistCache = new Dictionary<string, List<Track>>(StringComparer.Ordinal);
        private readonly List<LyricLine> currentLyrics = new List<LyricLine>();
        private readonly List<Label> lyricLineLabels = new List<Label>();
        /// <summary>
        /// Font objects wrap GDI handles, so each of these must be disposed with the form.
        /// </summary>
        private readonly Font lyricInactiveFont = new Font("Segoe UI", 16F, FontStyle.Regular);
        private readonly Font lyricActiveFont = new Font("Segoe UI", 18F, FontStyle.Bold);
        private readonly List<LyricStyleTransition> lyricStyleTransitions = new List<LyricStyleTransition>();
        private readonly System.Windows.Forms.Timer lyricsAnimationTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer lyricsPlaybackTimer = new System.Windows.Forms.Timer();
        private Track lyricsTrack;
        /// <summary>
        /// -1 means no lyric line is active, e.g. before the first timed line.
        /// </summary>
        private int activeLyricIndex = -1;
        private DateTime lyricStyleStartedAt = DateTime.MinValue;
        /// <summary>
        /// Lyric style fade timing: start time plus duration in milliseconds; a duration of 0 means
        /// no fade is running.
        /// </summary>
        private int lyricStyleDurationMs = 0;
        private bool lyricsScrollAnimating;
        private DateTime lyricsScrollStartedAt = DateTime.MinValue;
        /// <summary>
        /// Scroll animation from lyricsScrollStart to lyricsScrollTarget over
        /// lyricsScrollDurationMs, only meaningful while lyricsScrollAnimating is true.
        /// </summary>
        private int lyricsScrollStart;
        private int lyricsScrollTarget;
        private int lyricsScrollDurationMs;
        private bool showingLyrics;
        private bool showingNowPlaying;
        private bool isFullscreenNowPlaying;
        /// <summary>
        /// Border style, window state and bounds as they were before fullscreen, so the window can
        /// be put back exactly as it was on leaving.
        /// </summary>
        private FormBorderStyle preFullscreenBorderStyle;
        private FormWindowState preFullscreenWindowState;
        private Rectangle preFullscreenBounds;
        private string nowPlayingReturnHeading;
        private bool lyricsMalformed;
        /// <summary>
        /// Heading shown again when leaving lyrics, defaulting to "Now Playing".
        /// </summary>
        private string lyricsReturnHeading = "Now Playing";
        private bool miniPlayerSeeking;
    }
}
