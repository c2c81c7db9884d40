/*
 * Declares the constants and instance state shared by MainWindow's partial class files, grouped by
 * area: store, playback engine and stage, media player view, jukebox, karaoke and Sound Studio,
 * IPTV, radio, podcasts and quick setup. Most fields are nullable or start at false or zero, so
 * each area begins with nothing loaded until the code that owns it fills them in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvvaDex.Core;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using EvvaDex.Infrastructure.Storage;
using LibVLCSharp.Shared;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Reserved filter strings; the surrounding double underscores make a clash with a real genre
    /// value unlikely.
    /// </summary>
    private const string AllGenreFilter = "__ALL_GENRES__";
    private const string UnknownGenreFilter = "__UNKNOWN_GENRE__";
    /// <summary>
    /// Page sizes: 12 items per jukebox page and 24 per media library page.
    /// </summary>
    private const int JukeboxPageSize = 12;
    private const int MediaLibraryPageSize = 24;
    /// <summary>
    /// Keys under which settings are stored; renaming one leaves values saved under the old key
    /// unread.
    /// </summary>
    private const string AudioOutputSettingKey = "audio-output-v1";
    private const string JukeboxBrowseModeSettingKey = "jukebox-browse-mode-v1";
    private const string JukeboxClassicLightingSettingKey = "jukebox-classic-lighting-v1";
    private const string JukeboxIndexModeSettingKey = "jukebox-index-mode-v1";
    private const string JukeboxLocalMetadataSettingKey = "jukebox-local-metadata-v1";
    private const string JukeboxNeonLightingSettingKey = "jukebox-neon-lighting-v1";
    private const string JukeboxSkinSettingKey = "jukebox-skin-v1";
    private const string JukeboxWalnutLightingSettingKey = "jukebox-walnut-lighting-v1";
    private const string KaraokePanelLayoutSettingKey = "karaoke-panel-layout-v1";
    private const string KaraokeSkinSettingKey = "karaoke-skin-v1";
    private const string MediaPlayerSkinSettingKey = "media-player-skin-v1";
    private const string SoundStudioSettingKey = "sound-studio-v1";

    // Store
    private readonly SessionRecoveryTracker _sessionRecoveryTracker;
    private bool _storeReady;

    // Playback engine, transport and stage
    private LibVLC? _libVlc;
    /// <summary>
    /// LibVLCSharp objects that wrap native LibVLC handles; they are IDisposable, and their native
    /// resources are freed by disposing them.
    /// </summary>
    private MediaPlayer? _mediaPlayer;
    private Media? _currentMedia;
    private MediaItem? _currentItem;
    private string? _currentSinger;
    private HostMode _currentMode;
    private long _playbackGeneration;
    private long _playbackTransitionGeneration;
    private long _audioOutputSwitchGeneration;
    private bool _playbackIsActive;
    private bool _playbackIsPaused;
    private bool _automaticAdvancePending;
    private bool _suppressAutomaticAdvance;
    private bool _userIsSeeking;
    private bool _loadingAudioDevices;
    private bool _mediaPlayerUsesKaraokeAudioCallbacks;
    private KaraokePitchAudioOutput? _karaokePitchAudioOutput;
    private string? _karaokePitchUnavailableReason;
    private UIElement? _sharedPreview;
    private StageWindow? _stageWindow;

    // Media player view
    private bool _applyingModeLibraryFilter;
    private MediaFullscreenControls? _mediaFullscreenControls;
    private MediaFullscreenRestore? _mediaFullscreenRestore;
    private bool _mediaIsFullscreen;
    /// <summary>
    /// Each CancellationTokenSource field is null when nothing is pending; replacing one without
    /// cancelling it leaves the earlier work running, and not disposing it leaves its resources
    /// held.
    /// </summary>
    private CancellationTokenSource? _mediaNowArtworkCancellation;
    private string? _mediaNowArtworkPath;
    private int _mediaPage;
    private CancellationTokenSource? _mediaThumbnailCancellation;
    private bool _mediaViewReady;
    private bool _mediaViewShuttingDown;
    private bool _refreshingMediaLibrary;
    private bool _restoringAmbient;

    // Jukebox
    private string? _editingJukeboxPlaylistName;
    private CancellationTokenSource? _jukeboxArtworkCancellation;
    private WindowsAudioSessionLevelSource? _jukeboxAudioLevelSource;
    private JukeboxBrowseMode _jukeboxBrowseMode;
    /// <summary>
    /// A SoundPlayer loaded from a stream reads from that stream, so the stream must stay open for
    /// as long as the player uses it.
    /// </summary>
    private System.Media.SoundPlayer? _jukeboxCoinSoundPlayer;
    private MemoryStream? _jukeboxCoinSoundStream;
    private string? _jukeboxCurrentArtworkRequestPath;
    private JukeboxIndexMode _jukeboxIndexMode;
    private bool _jukeboxLightFinishReady;
    private JukeboxLightingFrame _jukeboxLightingFrame;
    private long _jukeboxLightingLastTickTimestamp;
    /// <summary>
    /// Readonly and non-nullable, so it can only be assigned in a constructor or initializer,
    /// unlike the nullable studio timers below.
    /// </summary>
    private readonly DispatcherTimer _jukeboxLightingTimer;
    private int? _jukeboxNeonDecade;
    private string? _jukeboxNeonQuickGenre;
    private string? _jukeboxNextArtworkRequestPath;
    private int _jukeboxPageIndex;
    private CancellationTokenSource? _jukeboxPlaybackArtworkCancellation;
    private long _jukeboxPlaybackArtworkGeneration;
    private JukeboxTrackCard? _jukeboxPointerDownCard;
    private ListBox? _jukeboxPointerDownList;
    private Point _jukeboxPointerDownPosition;
    private bool _jukeboxPointerDownWasDoubleClick;
    private CancellationTokenSource? _jukeboxQueueArtworkCancellation;
    private Guid? _lastShuffledJukeboxQueueEntryId;
    private bool _loadingJukeboxSkin;
    private IReadOnlyList<QueueEntry>? _queueBeforeJukeboxPlaylistEdit;
    private JukeboxAlbumCard? _selectedJukeboxAlbum;
    private string? _selectedJukeboxPlaylistName;
    private bool _updatingJukeboxSearch;

    // Karaoke and Sound Studio
    private bool _karaokeHostReady;
    private bool _refreshingKaraokeCatalogue;
    private SoundStudioWindow? _soundStudioWindow;
    private DispatcherTimer? _studioMeterTimer;
    private MicrophoneMonitor? _studioMicrophone;
    private bool _studioMicrophoneBusy;
    private long _studioMicrophoneGeneration;
    private DispatcherTimer? _studioSaveTimer;
    private bool _studioShuttingDown;

    // IPTV
    private bool _iptvClosing;
    private IptvChannel? _iptvCurrentChannel;
    private bool _iptvFileDialogVisible;
    private bool _iptvDisplayActive;
    private bool _iptvRestored;
    /// <summary>
    /// IPTV, radio and podcasts each keep their own IptvPlaybackSession field, so setting one
    /// area's session does not replace another's.
    /// </summary>
    private IptvPlaybackSession? _iptvSession;
    private bool _iptvSetupVisible;
    /// <summary>
    /// Only IPTV and podcasts have an IptvPlaybackWindow field each; radio declares none.
    /// </summary>
    private IptvPlaybackWindow? _iptvWindow;

    // Radio
    private bool _radioClosing;
    private bool _radioMetadataBusy;
    private int _radioRequest;
    private bool _radioRestored;
    private bool _radioStorageLocked;
    private IptvPlaybackSession? _radioSession;

    // Podcasts
    private bool _podcastActive;
    private bool _podcastClosing;
    private bool _podcastDialogVisible;
    private PodcastEpisode? _podcastEpisode;
    private int _podcastRequest;
    private bool _podcastRestored;
    private double? _podcastResume;
    private IptvPlaybackSession? _podcastSession;
    private bool _podcastStorageLocked;
    private int _podcastTicks;
    private IptvPlaybackWindow? _podcastWindow;

    // Quick setup
    private bool _quickSetupShuttingDown;
    private QuickSetupWindow? _quickSetupWindow;
    private bool _suppressQuickSetupEntrySound;
}
