/*
 * Drives the audience stage window: it plays only the picture of video and karaoke items through
 * its own LibVLC player, and shows an idle presentation with current and next singers when no
 * video runs. SetPlaybackAsync loads an item and waits for real video output. Play, Pause, Seek,
 * Synchronize and StopPlayback then act on the loaded media. A shared generation counter lets a
 * newer load, a stop or closing cancel an earlier wait, and rate and subtitle delay are kept in
 * fields and reapplied after each start.
 */
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Windows.Interop;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace EvvaDex.App;

public partial class StageWindow : Window
{
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _stagePlayer;
    private Media? _stageMedia;
    /// <summary>
    /// Incremented by each load, stop and close; a wait that finds a different value from the one
    /// it started with gives up, so only the newest load can throw or show video.
    /// </summary>
    private int _playbackGeneration;
    /// <summary>
    /// Both flags are false before any load and after a stop; Pause turns active into paused, and
    /// Play turns it back.
    /// </summary>
    private bool _playbackIsActive;
    private bool _playbackIsPaused;
    private float _playbackRate = 1f;
    private long _subtitleDelayMicroseconds;

    public StageWindow(LibVLC libVlc)
    {
        _libVlc = libVlc ?? throw new ArgumentNullException(nameof(libVlc));
        InitializeComponent();
        _stagePlayer = new MediaPlayer(_libVlc);

        // The view is bound to the player once loaded; PrepareVideoSurface binds it again before
        // every start.
        Loaded += (_, _) => StageVideo.MediaPlayer = _stagePlayer;
    }

    public async Task<bool> SetPlaybackAsync(MediaItem? item, long position)
    {
        // Captured before any await so later checks can tell whether another load or a stop ran in
        // the meantime.
        var generation = ++_playbackGeneration;

        _stagePlayer.Stop();

        _stageMedia?.Dispose();
        _stageMedia = null;

        if (item is null ||
            item.Kind is not (MediaKind.Video or MediaKind.Karaoke))
        {
            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetVisualPlayback(visible: false);
            return true;
        }

        // Audio is disabled here, so this player renders only the picture.
        _stageMedia = LibVlcMediaFactory.Create(
            _libVlc,
            item,
            disableAudio: true,
            disableVideo: false);

        PrepareVideoSurface();
        _stagePlayer.Media = _stageMedia;

        if (!_stagePlayer.Play())
        {
            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetVisualPlayback(visible: false);
            throw new InvalidOperationException(
                "The audience lyrics/video player could not start this song.");
        }

        // Do not trust LibVLC process state alone. It can become Playing for
        // an audio element or remain open after a video output fails. Only a
        // real decoded output, or an output-creation error, may advance the
        // queue.
        _stagePlayer.SetRate(_playbackRate);
        _stagePlayer.SetSpuDelay(_subtitleDelayMicroseconds);
        _playbackIsActive = true;
        _playbackIsPaused = false;

        // False when superseded, when LibVLC reports Error or Ended, or when no video output
        // appeared in roughly three seconds.
        var outputReady = await WaitForPlaybackStartAsync(generation);

        if (!outputReady)
        {
            if (generation == _playbackGeneration)
            {
                // The call already failed. Stop again immediately so a stalled
                // decoder cannot continue playing after the caller has
                // advanced to the next item.
                _stagePlayer.Stop();
                _playbackIsActive = false;
                _playbackIsPaused = false;
                SetVisualPlayback(visible: false);
                throw new InvalidOperationException(
                    "The audience lyrics/video output did not become ready.");
            }

            // A newer load or a stop took over, so this call neither throws nor touches the player
            // that now belongs to it.
            return false;
        }

        // SetRate returns 0 on success; the method's result reports whether the chosen rate took
        // effect.
        var ratePersisted = _stagePlayer.SetRate(_playbackRate) == 0;
        _stagePlayer.SetSpuDelay(_subtitleDelayMicroseconds);

        if (_stagePlayer.Length > 0)
        {
            // Keeps the seek inside the media: with a length of 180000 ms, a position of 200000
            // becomes 179999 and -50 becomes 0.
            _stagePlayer.Time = Math.Clamp(
                position,
                0,
                Math.Max(0, _stagePlayer.Length - 1));
        }

        SetVisualPlayback(visible: true);
        return ratePersisted;
    }

    private async Task<bool> WaitForPlaybackStartAsync(int generation)
    {
        // At most 120 checks 25 ms apart, about three seconds, before the final check below.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (generation != _playbackGeneration)
            {
                return false;
            }

            var state = _stagePlayer.State;

            if ((state == VLCState.Playing || state == VLCState.Paused) &&
                _stagePlayer.VoutCount > 0)
            {
                return true;
            }

            state = _stagePlayer.State;

            if (state == VLCState.Error || state == VLCState.Ended)
            {
                return false;
            }

            await Task.Delay(25);
        }

        return generation == _playbackGeneration &&
            _stagePlayer.State is VLCState.Playing or VLCState.Paused &&
            _stagePlayer.VoutCount > 0;
    }

    public bool Play()
    {
        // Nothing is loaded or it is already running, so there is nothing to start and success is
        // reported.
        if (_stageMedia is null || _playbackIsActive)
        {
            return true;
        }

        PrepareVideoSurface();

        // Paused media resumes where it stopped; otherwise the stopped player is started again
        // with Play.
        if (_playbackIsPaused)
        {
            _stagePlayer.SetPause(false);
        }
        else if (!_stagePlayer.Play())
        {
            SetVisualPlayback(visible: false);
            return false;
        }

        var ratePersisted = _stagePlayer.SetRate(_playbackRate) == 0;
        _stagePlayer.SetSpuDelay(_subtitleDelayMicroseconds);
        _playbackIsActive = true;
        _playbackIsPaused = false;
        return ratePersisted;
    }

    private void PrepareVideoSurface()
    {
        // LibVLCSharp can crash the whole process if it creates a native
        // HWND-backed video view while that view is still inside a collapsed
        // WPF panel. Show and lay out the view before attaching the player.
        SetVisualPlayback(visible: true);
        UpdateLayout();

        StageVideo.MediaPlayer = _stagePlayer;
    }

    public bool SetPlaybackRate(float rate)
    {
        // Non-finite input falls back to normal speed and other values are held to 0.5 to 2: 3
        // becomes 2, 0.25 becomes 0.5, NaN becomes 1.
        _playbackRate = float.IsFinite(rate)
            ? Math.Clamp(rate, 0.5f, 2f)
            : 1f;

        // With no media loaded the rate is only stored and true is returned; it is applied on the
        // next start.
        return _stageMedia is null ||
            _stagePlayer.SetRate(_playbackRate) == 0;
    }

    public void SetSubtitleDelay(TimeSpan delay)
    {
        // Milliseconds become microseconds and negatives are dropped: 250 ms gives 250000, -100 ms
        // gives 0.
        _subtitleDelayMicroseconds = (long)Math.Max(
            0,
            delay.TotalMilliseconds * 1000d);

        if (_stageMedia is not null)
        {
            _stagePlayer.SetSpuDelay(_subtitleDelayMicroseconds);
        }
    }

    public void Pause()
    {
        if (_playbackIsActive)
        {
            // Only active playback is paused, so Play can tell a resume from a restart by the
            // paused flag.
            _stagePlayer.SetPause(true);
            _playbackIsActive = false;
            _playbackIsPaused = true;
        }
    }

    public void StopPlayback()
    {
        // Bumping the generation makes any pending SetPlaybackAsync return false without throwing.
        _playbackGeneration++;
        _stagePlayer.Stop();
        _playbackIsActive = false;
        _playbackIsPaused = false;
        SetVisualPlayback(visible: false);
    }

    public void Seek(long position)
    {
        if (_stageMedia is not null && _stagePlayer.Length > 0)
        {
            _stagePlayer.Time = Math.Clamp(
                position,
                0,
                Math.Max(0, _stagePlayer.Length - 1));
        }
    }

    public void Synchronize(long mainPosition)
    {
        if (!_playbackIsActive)
        {
            return;
        }

        // Corrects only drift above 500 ms: stage at 10000 and main at 10700 seeks to 10700, while
        // a 300 ms gap is left alone.
        if (Math.Abs(_stagePlayer.Time - mainPosition) > 500)
        {
            Seek(mainPosition);
        }
    }

    public void ShowOnPreferredScreen(Window owner)
    {
        Owner = owner;

        // Match the owner's device rather than merely the primary flag and
        // use the first other screen as the stage display.
        var ownerScreen = WinFormsScreen.FromHandle(new WindowInteropHelper(owner).Handle);
        // Picks the first screen whose device name differs from the owner's; with a single monitor
        // there is none.
        var stageScreen = WinFormsScreen.AllScreens.FirstOrDefault(
            screen => !string.Equals(
                screen.DeviceName,
                ownerScreen.DeviceName,
                StringComparison.OrdinalIgnoreCase));

        if (stageScreen is null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Show();
            return;
        }

        // Borderless and sized to that screen's bounds so the window covers it fully.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Left = stageScreen.Bounds.Left;
        Top = stageScreen.Bounds.Top;
        Width = stageScreen.Bounds.Width;
        Height = stageScreen.Bounds.Height;
        Show();
    }

    public void SetVisualPlayback(bool visible)
    {
        StageVideo.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        IdlePresentation.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    public void UpdatePresentation(MediaItem? currentItem, string? currentSinger, QueueEntry? next)
    {
        // Each text falls back to a fixed phrase when there is no current or next item, and singer
        // lines stay empty when no name is given.
        AudienceNowPlaying.Text = currentItem?.Title ?? "Nothing selected";
        AudienceSinger.Text = string.IsNullOrWhiteSpace(currentSinger)
            ? string.Empty
            : $"Singer: {currentSinger}";
        AudienceNext.Text = next?.Media.Title ?? "Queue is empty";
        AudienceNextSinger.Text = string.IsNullOrWhiteSpace(next?.SingerName)
            ? string.Empty
            : $"Singer: {next.SingerName}";
        StageTitle.Text = currentItem?.Title ?? "EvvaDex";
        StageSubtitle.Text = currentItem is null
            ? "The stage is ready"
            : string.IsNullOrWhiteSpace(currentSinger)
                ? "Now playing"
                : $"Now singing: {currentSinger}";
    }

    private void StageWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels any pending wait, then detaches the view before the player is stopped and
        // disposed, and disposes the media last.
        ++_playbackGeneration;
        StageVideo.MediaPlayer = null;
        _stagePlayer.Stop();
        _stagePlayer.Dispose();
        _stageMedia?.Dispose();
        base.OnClosed(e);
    }
}
