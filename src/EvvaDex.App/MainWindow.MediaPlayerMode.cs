/*
 * Runs the window's media-player mode. It routes two surfaces through the window's own playback
 * controls: the embedded media host, and a fullscreen overlay placed inside the video output. It
 * moves the window into and out of a borderless view that covers the whole monitor, saves and
 * restores the skin and ambient-light settings, and pages the filtered media library.
 * InitializeMediaPlayerView must run first, because it sets _mediaViewReady and wires up the
 * overlay. Until then RefreshMediaLibrary does nothing. EnterMediaFullscreen and
 * ExitMediaFullscreen share a snapshot in _mediaFullscreenRestore. Exit uses that snapshot and
 * then clears it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvvaDex.Core.Media;
using EvvaDex.Infrastructure;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the fullscreen overlay once and makes it the content of the video output. Its title,
    /// time, play button and seek range follow the window's controls one way. Seek value and volume
    /// are two-way, so moving the overlay's sliders writes back into PlaybackSlider and
    /// VolumeSlider. The window-level handlers added here are not guarded, so calling this method
    /// twice would attach them twice.
    /// </summary>
    private void InitializeMediaFullscreen()
    {
        _mediaFullscreenControls = new MediaFullscreenControls { Visibility = Visibility.Collapsed };
        VideoOutput.Content = _mediaFullscreenControls;
        BindHost(_mediaFullscreenControls.TitleText, TextBlock.TextProperty, MediaPlayerHost.NowTitle, "Text",
            BindingMode.OneWay);
        BindHost(_mediaFullscreenControls.TimeText, TextBlock.TextProperty, PlaybackTimeText, "Text",
            BindingMode.OneWay);
        BindHost(_mediaFullscreenControls.PlayButton, ContentControl.ContentProperty, MediaPlayerHost.PlayButton,
            "Content", BindingMode.OneWay);
        BindHost(_mediaFullscreenControls.SeekSlider, RangeBase.MaximumProperty, PlaybackSlider, "Maximum",
            BindingMode.OneWay);
        BindHost(_mediaFullscreenControls.SeekSlider, RangeBase.ValueProperty, PlaybackSlider, "Value",
            BindingMode.TwoWay);
        BindHost(_mediaFullscreenControls.SeekSlider, UIElement.IsEnabledProperty, MediaPlayerHost.SeekSlider,
            "IsEnabled", BindingMode.OneWay);
        BindHost(_mediaFullscreenControls.VolumeSlider, RangeBase.ValueProperty, VolumeSlider, "Value",
            BindingMode.TwoWay);
        // The seek value is assigned to the player's Time in milliseconds, so an arrow key moves
        // one second and Page Up/Down moves ten seconds.
        _mediaFullscreenControls.SeekSlider.SmallChange = 1000;
        _mediaFullscreenControls.SeekSlider.LargeChange = 10000;
        // Mouse presses go through the same handlers as the main slider, and finishing a thumb
        // drag commits the seek.
        _mediaFullscreenControls.SeekSlider.PreviewMouseLeftButtonDown += PlaybackSlider_PreviewMouseLeftButtonDown;
        _mediaFullscreenControls.SeekSlider.PreviewMouseLeftButtonUp += PlaybackSlider_PreviewMouseLeftButtonUp;
        _mediaFullscreenControls.SeekSlider.AddHandler(Thumb.DragCompletedEvent,
            (DragCompletedEventHandler)((_, _) => CommitMediaPlayerSeek()));
        // A seek key only marks a seek as in progress. The jump happens on key up, using whatever
        // value the key moved the slider to.
        _mediaFullscreenControls.SeekSlider.PreviewKeyDown += (_, e) => { if (IsMediaSeekKey(e.Key)) _userIsSeeking = true; };
        _mediaFullscreenControls.SeekSlider.PreviewKeyUp += (_, e) => { if (IsMediaSeekKey(e.Key)) CommitMediaPlayerSeek(); };
        // Overlay commands are ignored once fullscreen has ended. "exit" is handled here, and
        // every other command goes to the shared command handler with the overlay as its source.
        _mediaFullscreenControls.CommandRequested += command =>
        {
            if (!_mediaIsFullscreen) return;
            if (command == "exit") ExitMediaFullscreen();
            else MediaHost_Command(_mediaFullscreenControls, command);
        };
        // Listening on the window's preview event lets F11, Escape and Space reach this handler
        // before a focused child can consume them. Leaving fullscreen on Closing returns the
        // window to its saved layout first.
        PreviewKeyDown += MediaFullscreen_KeyDown;
        Closing += (_, _) => ExitMediaFullscreen();
        // When the window becomes active again while fullscreen, the overlay is shown again and
        // takes keyboard focus back.
        Activated += (_, _) =>
        {
            if (!_mediaIsFullscreen) return;
            _mediaFullscreenControls.NotifyActivity();
            FocusMediaFullscreenControls();
        };
    }

    /// <summary>
    /// Escape is checked in priority order. First it closes an open jukebox album detail. Next it
    /// drops a maximized or borderless shell back to a normal window, unless media fullscreen or
    /// primary-fullscreen IPTV already owns Escape. The remaining keys apply only in media-player
    /// mode.
    /// </summary>
    private void MediaFullscreen_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _currentMode == HostMode.Jukebox &&
            JukeboxAlbumDetailPanel.Visibility == Visibility.Visible)
        {
            CloseJukeboxAlbumDetail(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && !_mediaIsFullscreen &&
            _iptvWindow?.Mode != IptvPresentationMode.PrimaryFullscreen &&
            (WindowState == WindowState.Maximized || WindowStyle == WindowStyle.None))
        {
            ReturnToWindowedShell();
            e.Handled = true;
            return;
        }

        if (_currentMode != HostMode.MediaPlayer) return;
        // Any key press counts as activity for the overlay while fullscreen.
        if (_mediaIsFullscreen) _mediaFullscreenControls?.NotifyActivity();
        if (e.Key == Key.Escape && _mediaIsFullscreen)
        {
            ExitMediaFullscreen();
            e.Handled = true;
        }
        else if (e.Key == Key.F11)
        {
            // Holding F11 toggles only once, but repeats are still marked handled so they go no
            // further.
            if (!e.IsRepeat)
            {
                if (_mediaIsFullscreen) ExitMediaFullscreen(); else EnterMediaFullscreen();
            }
            e.Handled = true;
        }
        else if (_mediaIsFullscreen && e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            var controlKeyTarget = e.OriginalSource as DependencyObject;
            var controls = _mediaFullscreenControls;
            if (controls != null && !controls.IsInteractiveKeyTarget(controlKeyTarget, true) &&
                !controls.IsInteractiveKeyTarget(Keyboard.FocusedElement as DependencyObject, true))
            {
                if (!e.IsRepeat) MediaHost_Command(controls, "play");
                e.Handled = true;
            }
        }
    }

    private void ReturnWindow_Click(object sender, RoutedEventArgs e) => ReturnToWindowedShell();

    /// <summary>
    /// Leaves any media fullscreen, then resizes to at most 1500x850, stays 48 pixels inside the
    /// work area, and never goes below the window minimums. It then centres the window. For a
    /// 1920x1040 work area: width is min(1500, 1872) = 1500, left is (1920-1500)/2 = 210, height is
    /// 850, and top is 95. Math.Max(0, …) pins the window to the work-area corner when the minimums
    /// are larger than the screen.
    /// </summary>
    private void ReturnToWindowedShell()
    {
        if (_mediaIsFullscreen) ExitMediaFullscreen();
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        var screen = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(1500, screen.Width - 48));
        Height = Math.Max(MinHeight, Math.Min(850, screen.Height - 48));
        Left = screen.Left + Math.Max(0, (screen.Width - Width) / 2);
        Top = screen.Top + Math.Max(0, (screen.Height - Height) / 2);
    }

    /// <summary>
    /// Works only for a visible video in media-player mode. The monitor is taken from the window
    /// handle only once the window is loaded, and without it no explicit bounds are applied. The
    /// snapshot has to be taken before any property changes.
    /// </summary>
    private void EnterMediaFullscreen()
    {
        if (_mediaIsFullscreen || _mediaViewShuttingDown || _currentMode != HostMode.MediaPlayer) return;
        if (_currentItem?.Kind != MediaKind.Video || VideoOutput.Visibility != Visibility.Visible)
        { StatusText.Text = "Play a video, then choose Full screen (or press F11)."; return; }
        var monitor = IsLoaded
            ? System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).Bounds
            : (System.Drawing.Rectangle?)null;
        _mediaFullscreenRestore = new MediaFullscreenRestore(
            WindowStyle, ResizeMode, WindowState, Left, Top, Width, Height, MinWidth, MinHeight,
            MainLayoutGrid.Margin, MainLayoutGrid.RowDefinitions.Select(row => row.Height).ToArray(),
            StandardHeader.Visibility, StandardFooter.Visibility, MediaPlayerScroll.VerticalScrollBarVisibility,
            Keyboard.FocusedElement);
        _mediaIsFullscreen = true;
        var presentation = _mediaFullscreenRestore;
        StandardHeader.Visibility = StandardFooter.Visibility = Visibility.Collapsed;
        MainLayoutGrid.Margin = new Thickness(0);
        // Row 2 takes all the space and every other row collapses to zero height, so only the
        // player row remains.
        for (var i = 0; i < MainLayoutGrid.RowDefinitions.Count; i++)
            MainLayoutGrid.RowDefinitions[i].Height =
                i == 2 ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        MediaPlayerScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        MediaPlayerHost.SetCinemaMode(true);
        // The minimum size is cleared so the saved minimums cannot make the window larger than the
        // monitor bounds. The state becomes Normal so the explicit bounds are used rather than a
        // maximized placement.
        MinWidth = MinHeight = 0;
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        if (monitor.HasValue) CoverMediaMonitor(monitor.Value);
        _mediaFullscreenControls.Visibility = Visibility.Visible;
        _mediaFullscreenControls.SetPlaying(_playbackIsActive);
        _mediaFullscreenControls.StartPresentation();
        // Layout after the style change can move the window, so the monitor is covered again at
        // Loaded priority. The ReferenceEquals check ignores a callback from an earlier fullscreen
        // cycle that has since ended or been replaced.
        if (IsLoaded)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (!_mediaIsFullscreen || !ReferenceEquals(_mediaFullscreenRestore, presentation)) return;
                if (monitor.HasValue) CoverMediaMonitor(monitor.Value);
                FocusMediaFullscreenControls();
            });
    }

    /// <summary>
    /// The overlay can sit in a different window from this one, so that window is activated first.
    /// Focus is taken only when it is not already inside the overlay, so a focused slider or button
    /// is left alone.
    /// </summary>
    private void FocusMediaFullscreenControls()
    {
        if (!_mediaIsFullscreen ||
            _mediaFullscreenControls is not { IsLoaded: true } controls)
            return;
        var window = Window.GetWindow(controls);
        if (window != null && window.IsVisible && !ReferenceEquals(window, this))
            window.Activate();
        if (!controls.IsKeyboardFocusWithin)
            controls.Focus();
    }

    /// <summary>
    /// Screen bounds from Windows Forms are device pixels, so they go straight to SetWindowPos
    /// instead of through WPF's device-independent Left/Top. The flags are SWP_NOZORDER (0x0004),
    /// SWP_NOACTIVATE (0x0010) and SWP_FRAMECHANGED (0x0020), which applies the borderless frame.
    /// Without a handle the call is skipped.
    /// </summary>
    private void CoverMediaMonitor(System.Drawing.Rectangle bounds)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, IntPtr.Zero, bounds.Left, bounds.Top,
                bounds.Width, bounds.Height, 0x0020 | 0x0010 | 0x0004);
    }

    /// <summary>
    /// Can be called repeatedly. The flag is cleared first, so callers such as Closing,
    /// ReturnToWindowedShell and DetachMediaPlayerPreview return at once when not fullscreen. The
    /// overlay is hidden and cinema mode is turned off even when there is no snapshot.
    /// </summary>
    private void ExitMediaFullscreen()
    {
        if (!_mediaIsFullscreen) return;
        _mediaIsFullscreen = false;
        _mediaFullscreenControls?.StopPresentation();
        if (_mediaFullscreenControls != null) _mediaFullscreenControls.Visibility = Visibility.Collapsed;
        MediaPlayerHost.SetCinemaMode(false);
        var restore = _mediaFullscreenRestore;
        if (restore == null) return;
        _mediaFullscreenRestore = null;
        // The geometry is set while the state is Normal, and the saved state is applied last. A
        // window that was maximized gets back its normal bounds and its maximized state.
        WindowState = WindowState.Normal;
        WindowStyle = restore.Style;
        ResizeMode = restore.Resize;
        MinWidth = restore.MinWidth;
        MinHeight = restore.MinHeight;
        Left = restore.Left;
        Top = restore.Top;
        Width = restore.Width;
        Height = restore.Height;
        WindowState = restore.State;
        MainLayoutGrid.Margin = restore.Margin;
        for (var i = 0; i < restore.Rows.Length; i++)
            MainLayoutGrid.RowDefinitions[i].Height = restore.Rows[i];
        StandardHeader.Visibility = restore.Header;
        StandardFooter.Visibility = restore.Footer;
        MediaPlayerScroll.VerticalScrollBarVisibility = restore.VerticalScroll;
        // The old focus is restored only if that element is still visible and enabled.
        if (IsLoaded && restore.Focus is UIElement focused && focused.IsVisible && focused.IsEnabled) focused.Focus();
    }

    /// <summary>
    /// Points the embedded host's lists at the window's collections and sends its commands to the
    /// shared handler. Its time, status, seek, volume, device and button states are tied to the
    /// window's own controls.
    /// </summary>
    private void InitializeMediaPlayerView()
    {
        MediaPlayerHost.LibraryList.ItemsSource = _mediaLibraryCards;
        MediaPlayerHost.QueueList.ItemsSource = QueueItems;
        MediaPlayerHost.OutputDevices.ItemsSource = AudioDevices;
        MediaPlayerHost.PlaylistSelector.ItemsSource = PlaylistNames;
        MediaPlayerHost.CommandRequested += command => MediaHost_Command(MediaPlayerHost, command);
        MediaPlayerHost.SkinChanged += MediaPlayerSkinChanged;
        MediaPlayerHost.AmbientMusicToggle.Checked += (_, _) => SaveMusicAmbientPreference();
        MediaPlayerHost.AmbientMusicToggle.Unchecked += (_, _) => SaveMusicAmbientPreference();
        // Any change to search, sort or the missing-item filter sends the library back to its
        // first page.
        MediaPlayerHost.SearchBox.TextChanged += (_, _) => RefreshMediaLibrary(true);
        MediaPlayerHost.SortSelector.SelectionChanged += (_, _) => RefreshMediaLibrary(true);
        MediaPlayerHost.ShowMissing.Checked += (_, _) => RefreshMediaLibrary(true);
        MediaPlayerHost.ShowMissing.Unchecked += (_, _) => RefreshMediaLibrary(true);
        BindHost(MediaPlayerHost.TimeText, TextBlock.TextProperty, PlaybackTimeText, "Text", BindingMode.OneWay);
        BindHost(MediaPlayerHost.StatusText, TextBlock.TextProperty, EngineStatus, "Text", BindingMode.OneWay);
        BindHost(MediaPlayerHost.SeekSlider, RangeBase.MaximumProperty, PlaybackSlider, "Maximum", BindingMode.OneWay);
        BindHost(MediaPlayerHost.SeekSlider, RangeBase.ValueProperty, PlaybackSlider, "Value", BindingMode.TwoWay);
        BindHost(MediaPlayerHost.VolumeSlider, RangeBase.ValueProperty, VolumeSlider, "Value", BindingMode.TwoWay);
        BindHost(MediaPlayerHost.OutputDevices, Selector.SelectedItemProperty, AudioDeviceSelector, "SelectedItem",
            BindingMode.TwoWay);
        BindHost(MediaPlayerHost.OutputDevices, UIElement.IsEnabledProperty, AudioDeviceSelector, "IsEnabled",
            BindingMode.OneWay);
        BindHost(MediaPlayerHost.AddFolderButton, UIElement.IsEnabledProperty, ScanLibraryButton, "IsEnabled",
            BindingMode.OneWay);
        BindHost(MediaPlayerHost.RescanButton, UIElement.IsEnabledProperty, RefreshFoldersButton, "IsEnabled",
            BindingMode.OneWay);
        BindHost(MediaPlayerHost.StageButton, ContentControl.ContentProperty, StageScreenButton, "Content",
            BindingMode.OneWay);
        // Same millisecond steps as the overlay slider: one second per arrow key, ten seconds per
        // page key.
        MediaPlayerHost.SeekSlider.SmallChange = 1000;
        MediaPlayerHost.SeekSlider.LargeChange = 10000;
            MediaPlayerHost.SeekSlider.PreviewMouseLeftButtonDown += PlaybackSlider_PreviewMouseLeftButtonDown;
            MediaPlayerHost.SeekSlider.PreviewMouseLeftButtonUp += PlaybackSlider_PreviewMouseLeftButtonUp;
        MediaPlayerHost.SeekSlider.AddHandler(Thumb.DragCompletedEvent,
            (DragCompletedEventHandler)((_, _) => CommitMediaPlayerSeek()));
        MediaPlayerHost.SeekSlider.PreviewKeyDown += (_, e) =>
        {
            if (IsMediaSeekKey(e.Key)) _userIsSeeking = true;
        };
        MediaPlayerHost.SeekSlider.PreviewKeyUp += (_, e) =>
        {
            if (IsMediaSeekKey(e.Key)) CommitMediaPlayerSeek();
        };
        // Marked ready before the skin, overlay and playback state are set up, so a library
        // refresh from then on is allowed to run.
        _mediaViewReady = true;
        MediaPlayerHost.SetSkin(_mediaSkin);
        InitializeMediaFullscreen();
        UpdateMediaPlayerPlayback();
    }

    private static bool IsMediaSeekKey(Key key)
        => key == Key.PageUp || key == Key.PageDown || key == Key.End || key == Key.Home || key == Key.Left ||
           key == Key.Right;

    /// <summary>
    /// Both sliders are two-way bound to PlaybackSlider, so a seek made on the overlay reaches this
    /// slider through it, and its value is the target. When there is no player or item, or a
    /// transition is running, the flag is still cleared so it never stays set.
    /// </summary>
    private void CommitMediaPlayerSeek()
    {
        if (IsPlaybackTransitionInProgress || _mediaPlayer == null || _currentItem == null)
        {
            _userIsSeeking = false;
            return;
        }
        // The target goes to the player and any stage window, and the window sliders and time text
        // update at once rather than waiting for a position update.
        var target = (long)MediaPlayerHost.SeekSlider.Value;
        _mediaPlayer.Time = target;
        _stageWindow?.Seek(target);
        PlaybackSlider.Value = target;
        JukeboxPlaybackSlider.Value = target;
        PlaybackTimeText.Text = $"{FormatTime(target)} / {FormatTime((long)PlaybackSlider.Maximum)}";
        _userIsSeeking = false;
    }

    /// <summary>
    /// Loads the saved skin and ambient-light choice. _restoringAmbient stops the Checked/Unchecked
    /// handlers from saving the value that is only being loaded. Ambient lighting is on unless the
    /// stored text is exactly "off", so a missing setting counts as on. Read failures are ignored.
    /// A missing or unknown skin id falls back to MediaCentre.
    /// </summary>
    private void InitializeMediaPlayerSkin()
    {
        string? saved = null;
        if (_storeReady)
        {
            try
            {
                saved = _store.GetSetting(MediaPlayerSkinSettingKey);
                _restoringAmbient = true;
                MediaPlayerHost.AmbientMusicToggle.IsChecked =
                    !string.Equals(_store.GetSetting("media-ambient-light-v1"), "off", StringComparison.Ordinal);
            }
            catch { }
            finally { _restoringAmbient = false; }
        }
        _mediaSkin = KaraokeSkinOption.All.FirstOrDefault(skin => skin.Id == saved) ??
            KaraokeSkinOption.MediaCentre;
        MediaPlayerHost.SetSkin(_mediaSkin);
    }

    /// <summary>
    /// Stores "on" or "off". The artwork is repainted even if saving fails, so the visible lighting
    /// always follows the toggle.
    /// </summary>
    private void SaveMusicAmbientPreference()
    {
        if (_restoringAmbient) return;
        try
        {
            if (_storeReady)
                _store.SetSetting("media-ambient-light-v1",
                    MediaPlayerHost.AmbientMusicToggle.IsChecked == true ? "on" : "off");
        }
        catch { StatusText.Text = "Lighting changed, but the preference could not be saved."; }
        PaintMediaNowArtwork();
    }

    /// <summary>
    /// Ignored during shutdown. The id goes through FromId to get the known option. The header is
    /// repainted only when media-player mode is showing. A failed save changes only the status
    /// text.
    /// </summary>
    private void MediaPlayerSkinChanged(KaraokeSkinOption skin)
    {
        if (_mediaViewShuttingDown) return;
        _mediaSkin = KaraokeSkinOption.FromId(skin.Id);
        MediaPlayerHost.SetSkin(_mediaSkin);
        if (_currentMode == HostMode.MediaPlayer) ApplyMediaPlayerHeader();
        if (!_storeReady) return;
        try { _store.SetSetting(MediaPlayerSkinSettingKey, _mediaSkin.Id); }
        catch { StatusText.Text = "The media player colour changed, but the choice could not be saved."; }
    }

    /// <summary>
    /// Each brush comes from BrushFor with a base colour for the current skin. MediaCentre uses the
    /// CentreAccent resource for the mode button instead of the accent brush.
    /// </summary>
    private void ApplyMediaPlayerHeader()
    {
        Background = KaraokeSkinPalette.BrushFor(_mediaSkin, "0C1011");
        var primary = KaraokeSkinPalette.BrushFor(_mediaSkin, "F0F4ED");
        var muted = KaraokeSkinPalette.BrushFor(_mediaSkin, "A9B2A6");
        var accent = KaraokeSkinPalette.BrushFor(_mediaSkin, "C0F04D");
        var ink = KaraokeSkinPalette.BrushFor(_mediaSkin, "172007");
        ProductNameText.Foreground = primary;
        ProductTagline.Text = "MUSIC + VIDEO  /  YOUR LIBRARY";
        ProductTagline.Foreground = muted;
        StatusText.Foreground = muted;
        PoweredByText.Foreground = muted;
        ProductBrandGlyph.Text = "▶";
        ProductBrandGlyph.Foreground = ink;
        ProductBrandBadge.Background = Brushes.Transparent;
        MediaModeButton.Background = _mediaSkin == KaraokeSkinOption.MediaCentre
            ? (Brush)FindResource("CentreAccent") : accent;
        MediaModeButton.Foreground = ink;
        MediaModeButton.Content = new TextBlock
        {
            Text = "MEDIA PLAYER MODE",
            Foreground = ink,
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Leaves fullscreen first, then moves the shared preview back to the standard host. If the
    /// media host does not hold the preview, it returns without changes.
    /// </summary>
    private void DetachMediaPlayerPreview()
    {
        ExitMediaFullscreen();
        if (MediaPlayerHost.PreviewHost.Content == null) return;
        MediaPlayerHost.PreviewHost.Content = null;
        StandardPreviewHost.Child = _sharedPreview;
    }

    /// <summary>
    /// When the mode turns on, it applies media spacing to rows 1 and 3 and the margin. Fullscreen
    /// later takes its snapshot from these values. The shared preview moves only if the standard
    /// host still holds it, so it never has two parents. Leaving the mode cancels thumbnail loading
    /// but leaves the preview where it is.
    /// </summary>
    private void ApplyMediaPlayerMode(HostMode mode)
    {
        var active = mode == HostMode.MediaPlayer;
        MediaPlayerScroll.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            MainLayoutGrid.Margin = new Thickness(14);
            MainLayoutGrid.RowDefinitions[1].Height = new GridLength(12);
            MainLayoutGrid.RowDefinitions[3].Height = new GridLength(8);
            ApplyMediaPlayerHeader();
            if (StandardPreviewHost.Child != null)
            {
                StandardPreviewHost.Child = null;
                MediaPlayerHost.PreviewHost.Content = _sharedPreview;
            }
            RefreshMediaLibrary();
        }
        else CancelMediaThumbnails();
        UpdateMediaPlayerPlayback();
        UpdateVideoDestination();
    }

    private void RefreshMediaLibrary(bool resetPage = false)
    {
        // _refreshingMediaLibrary makes nested calls return immediately. Those can come from
        // clearing cards or restoring the selection during the rebuild.
        if (!_mediaViewReady || _mediaViewShuttingDown || _currentMode != HostMode.MediaPlayer || _refreshingMediaLibrary)
            return;
        _refreshingMediaLibrary = true;
        try
        {
        if (resetPage)
        {
            _mediaPage = 0;
            MediaPlayerHost.SetFocusVideo(false);
        }
        var selectedPath = (MediaPlayerHost.LibraryList.SelectedItem as MediaLibraryCard)?.Media.FilePath;
        var sortTag = (MediaPlayerHost.SortSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? "title";
        var filtered = MediaPlayerCatalogue.Filter(_allMedia, MediaPlayerHost.SearchBox.Text, _mediaKind, sortTag,
            MediaPlayerHost.ShowMissing.IsChecked == true);
        // Ceiling division with at least one page. At 24 per page, 50 items give (50+23)/24 = 3
        // pages, and 0 items still give 1. The clamp keeps the current page in range after the
        // filter shrinks the list.
        _mediaPageCount = Math.Max(1, (filtered.Count + MediaLibraryPageSize - 1) / MediaLibraryPageSize);
        _mediaPage = Math.Clamp(_mediaPage, 0, _mediaPageCount - 1);
        // Pending thumbnails are cancelled and card artwork released before the cards are cleared,
        // so no old load writes to the new page.
        CancelMediaThumbnails();
        _jukeboxArtworkLoader.Release(_mediaLibraryCards);
        _mediaLibraryCards.Clear();
        // Audio cards take artwork from the jukebox resolver, and other kinds use the item's own
        // artwork path.
        foreach (var item in filtered.Skip(_mediaPage * MediaLibraryPageSize).Take(MediaLibraryPageSize))
            _mediaLibraryCards.Add(new MediaLibraryCard(item,
                item.Kind == MediaKind.Audio
                    ? ResolveJukeboxPlaybackArtworkPath(item)
                    : item.ArtworkPath));
        // The previous selection is kept by a case-insensitive path match. If the item is no
        // longer on the page, the selection becomes null.
        MediaPlayerHost.LibraryList.SelectedItem = _mediaLibraryCards.FirstOrDefault(card =>
            string.Equals(card.Media.FilePath, selectedPath, StringComparison.OrdinalIgnoreCase));
        MediaPlayerHost.LibraryCount.Text =
            $"{filtered.Count:N0} {(_mediaKind == "video" ? "videos" : _mediaKind == "music" ? "tracks" : "music & video items")}";
        MediaPlayerHost.PageText.Text = $"Page {_mediaPage + 1:N0} of {_mediaPageCount:N0}";
        MediaPlayerHost.PrevPageButton.IsEnabled = _mediaPage > 0;
        MediaPlayerHost.NextPageButton.IsEnabled = _mediaPage + 1 < _mediaPageCount;
        MediaPlayerHost.SetFilter(_mediaKind);
        // Each refresh gets a new cancellation source. Thumbnails load without waiting, from a
        // copied array, so later changes to the collection do not affect that loop.
        _mediaThumbnailCancellation = new CancellationTokenSource();
        _ = LoadMediaThumbnailsAsync(_mediaLibraryCards.ToArray(), _mediaThumbnailCancellation.Token);
        }
        finally { _refreshingMediaLibrary = false; }
    }
}
