/*
 * Code-behind for a WPF karaoke host panel: user actions leave as events, and the owner pushes
 * state back in through the public Set and Update methods. While SetSkin and SetMicrophoneState
 * apply incoming state, the _updatingSkin and _updatingMic flags are set, so the control's own
 * change handlers don't echo that state back as new requests. Panel layout moves both ways:
 * splitter drags or arrow keys read the grid's star sizes into settings, which are published only
 * when they differ from the last applied layout. The mic toggle marks itself busy at once and
 * waits for the owner's next SetMicrophoneState call to confirm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;

namespace EvvaDex.App;

public partial class KaraokeHostView : UserControl
{
    private KaraokeHostLayoutSettings _panelLayout = new();
    private bool _microphoneRunning;
    private bool _microphoneBusy;
    /// <summary>
    /// Starts true so HostMicVolume_Changed sends no volume request until the constructor's first
    /// SetMicrophoneState has finished.
    /// </summary>
    private bool _updatingMic = true;
    private bool _updatingSkin;
    /// <summary>
    /// Lets the first SetSkin apply the palette even though CurrentSkin already equals the default
    /// skin.
    /// </summary>
    private bool _skinApplied;
    private bool _softwareMicAvailable = true;

    public KaraokeSkinOption CurrentSkin { get; private set; } = KaraokeSkinOption.StudioLime;

    public KaraokeHostView()
    {
        InitializeComponent();
        KaraokeSkinSelector.ItemsSource = KaraokeSkinOption.All;
        SetSkin(CurrentSkin);
        SetPanelLayout(_panelLayout);
        SetMicrophoneState(35, running: false, "Mic off · use MIC ON to start", busy: false, softwareMicAvailable: true);
        // Registered with handledEventsToo because the splitter handles arrow keys itself;
        // PanelSplitter_KeyDown acts only on those already-handled keys, meaning the splitter has
        // moved.
        foreach (var splitter in new[] { NowSoundSplitter, SoundPreviewSplitter, LibraryRotationSplitter, DeckLibrarySplitter })
            splitter.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(PanelSplitter_KeyDown), true);
    }

    public event Action<string>? CommandRequested;
    public event Action? SongChosen;
    public event Action? SongActivated;
    public event Action<double>? MicrophoneVolumeRequested;
    public event Action<bool>? MicrophoneMonitoringRequested;
    public event Action<KaraokeHostLayoutSettings>? PanelLayoutChanged;
    public event Action<KaraokeSkinOption>? SkinChanged;

    public void SetSkin(KaraokeSkinOption skin)
    {
        var normalized = KaraokeSkinOption.FromId(skin?.Id);
        // After the first apply, a repeat of the current skin does nothing.
        if (_skinApplied && normalized == CurrentSkin) return;
        // Setting SelectedItem below raises SelectionChanged, and this flag keeps that handler
        // from re-entering SetSkin or raising SkinChanged.
        _updatingSkin = true;
        try
        {
            CurrentSkin = normalized;
            KaraokeSkinPalette.Apply(Resources, CurrentSkin);
            KaraokeSkinSelector.SelectedItem = CurrentSkin;
            // The button brushes come from palette resources, so they are repainted after Apply.
            PaintMicrophoneButton();
            _skinApplied = true;
        }
        finally
        {
            _updatingSkin = false;
        }
    }

    private void KaraokeSkinSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a user's pick gets past this guard, and SkinChanged carries the skin as SetSkin
        // normalized it.
        if (_updatingSkin || KaraokeSkinSelector.SelectedItem is not KaraokeSkinOption skin || skin == CurrentSkin) return;
        SetSkin(skin);
        SkinChanged?.Invoke(CurrentSkin);
    }

    public void SetMicrophoneState(double volume, bool running, string status, bool busy, bool softwareMicAvailable)
    {
        _updatingMic = true;
        try
        {
            _microphoneRunning = running;
            _microphoneBusy = busy;
            _softwareMicAvailable = softwareMicAvailable;
            // NaN or infinity becomes 0 and finite values are clamped, so 140 shows as 100.
            HostMicVolume.Value = double.IsFinite(volume) ? Math.Clamp(volume, 0, 100) : 0;
            HostMicVolume.IsEnabled = softwareMicAvailable;
            HostMicStatus.Text = softwareMicAvailable ? status : "External mixer · mic controls are on your hardware";
            UpdateMicrophoneButton();
            if (!running || !softwareMicAvailable) HostMicMeter.Value = 0;
        }
        finally { _updatingMic = false; }
    }

    public void UpdateMicrophoneMeter(float outputPeak)
    {
        var peak = _microphoneRunning && _softwareMicAvailable && float.IsFinite(outputPeak) ? Math.Clamp(outputPeak, 0, 1) : 0;
        // Converts the linear peak to decibels over a 60 dB window: 0.1 gives -20 dB, so (-20 +
        // 60) / 60 = 0.667. A full-scale peak of 1 gives 1, and anything at or below 0.001 (-60
        // dB) gives 0.
        HostMicMeter.Value = peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) + 60) / 60, 0, 1);
    }

    public void SetPanelLayout(KaraokeHostLayoutSettings settings)
    {
        _panelLayout = settings.Normalize();
        NowSingingColumn.Width = Star(_panelLayout.NowSingingRatio);
        SoundDeskColumn.Width = Star(_panelLayout.SoundDeskRatio);
        LyricsPreviewColumn.Width = Star(_panelLayout.LyricsPreviewRatio);
        SongLibraryColumn.Width = Star(_panelLayout.SongLibraryRatio);
        RotationColumn.Width = Star(_panelLayout.RotationRatio);
        DeckRow.Height = Star(_panelLayout.DeckRatio);
        // The library row takes the remainder, so the two rows' star weights always sum to 1.
        LibraryRow.Height = Star(1 - _panelLayout.DeckRatio);
    }

    private static GridLength Star(double ratio) => new(ratio, GridUnitType.Star);

    private void HostMicVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While an external mixer is in use, the slider is disabled and no volume requests go out.
        if (!_updatingMic && HostMicVolume.IsEnabled) MicrophoneVolumeRequested?.Invoke(e.NewValue);
    }

    private void HostMicToggle_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a turn-on is pending (busy and not running); a running mic can
        // still be turned off. Busy stays set until the owner calls SetMicrophoneState.
        if (!HostMicToggleButton.IsEnabled || _microphoneBusy && !_microphoneRunning) return;
        bool turnOn = !_microphoneRunning;
        _microphoneBusy = true;
        HostMicStatus.Text = turnOn ? "Opening microphone…" : "Turning microphone off…";
        UpdateMicrophoneButton();
        MicrophoneMonitoringRequested?.Invoke(turnOn);
    }

    private void UpdateMicrophoneButton()
    {
        // A running mic can always be switched off; otherwise the mic must be available and no
        // request pending.
        HostMicToggleButton.IsEnabled = _microphoneRunning || _softwareMicAvailable && !_microphoneBusy;
        HostMicToggleButton.Content = _microphoneRunning ? "MIC ON" : _microphoneBusy ? "WAIT…" : "MIC OFF";
        PaintMicrophoneButton();
        HostMicToggleButton.ToolTip = _microphoneRunning ? "Turn the microphone off" : _softwareMicAvailable ? "Turn the microphone on. Opens Sound Studio if an input needs choosing." : "Your external mixer controls the microphone.";
        System.Windows.Automation.AutomationProperties.SetName(HostMicToggleButton, _microphoneRunning ? "Turn microphone off" : "Turn microphone on");
    }

    private void PaintMicrophoneButton()
    {
        HostMicToggleButton.Background = (System.Windows.Media.Brush)FindResource(_microphoneRunning ? "HostAccent" : "HostButtonMetal");
        // A running mic gets white text on the StudioLight skin and black on the others; an idle
        // mic uses the skin's light text brush.
        HostMicToggleButton.Foreground = _microphoneRunning ? CurrentSkin == KaraokeSkinOption.StudioLight ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black : (System.Windows.Media.Brush)FindResource("KaraokeBrushF5F5F5");
    }

    private void PanelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // A cancelled drag leaves the layout unpublished.
        if (!e.Canceled) PublishPanelLayout();
    }

    private void PanelSplitter_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not GridSplitter splitter || !e.Handled) return;
        bool expectedKeys = splitter.ResizeDirection == GridResizeDirection.Rows
            ? e.Key is Key.Up or Key.Down
            : e.Key is Key.Left or Key.Right;
        if (expectedKeys) PublishPanelLayout();
    }

    private void PublishPanelLayout()
    {
        // The splitter changes both rows' star values, so DeckRatio is rebuilt as the deck's
        // share; stars of 3 and 1 give 0.75.
        var layout = new KaraokeHostLayoutSettings
        {
            NowSingingRatio = NowSingingColumn.Width.Value,
            SoundDeskRatio = SoundDeskColumn.Width.Value,
            LyricsPreviewRatio = LyricsPreviewColumn.Width.Value,
            SongLibraryRatio = SongLibraryColumn.Width.Value,
            RotationRatio = RotationColumn.Width.Value,
            DeckRatio = DeckRow.Height.Value / (DeckRow.Height.Value + LibraryRow.Height.Value)
        }.Normalize();
        // The 0.000001 tolerance keeps rounding noise from republishing an unchanged layout.
        if (SameLayout(_panelLayout, layout)) return;
        SetPanelLayout(layout);
        PanelLayoutChanged?.Invoke(_panelLayout);
    }

    private static bool SameLayout(KaraokeHostLayoutSettings first, KaraokeHostLayoutSettings second) =>
        Math.Abs(first.NowSingingRatio - second.NowSingingRatio) < 0.000001
        && Math.Abs(first.SoundDeskRatio - second.SoundDeskRatio) < 0.000001
        && Math.Abs(first.LyricsPreviewRatio - second.LyricsPreviewRatio) < 0.000001
        && Math.Abs(first.SongLibraryRatio - second.SongLibraryRatio) < 0.000001
        && Math.Abs(first.RotationRatio - second.RotationRatio) < 0.000001
        && Math.Abs(first.DeckRatio - second.DeckRatio) < 0.000001;

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        // Publishes even when the layout already matches the defaults.
        SetPanelLayout(new KaraokeHostLayoutSettings());
        PanelLayoutChanged?.Invoke(_panelLayout);
    }

    private void Command_Click(object sender, RoutedEventArgs e)
    {
        // The command name comes from the clicked button's string Tag; other senders are ignored.
        if (sender is Button { Tag: string command }) CommandRequested?.Invoke(command);
    }

    /// <summary>
    /// Also fires when the double-click handler selects an item, so SongChosen can come before
    /// SongActivated.
    /// </summary>
    private void SongList_SelectionChanged(object sender, SelectionChangedEventArgs e) => SongChosen?.Invoke();

    private void SongList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source) return;
        // Finds the list item around the clicked element, so double-clicks on empty list space are
        // ignored.
        if (ItemsControl.ContainerFromElement(SongList, source) is not ListBoxItem { Content: not null } item) return;
        SongList.SelectedItem = item.Content;
        SongActivated?.Invoke();
        e.Handled = true;
    }

    private void SongList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled so the list does no further processing of Enter.
        if (e.Key != Key.Enter || SongList.SelectedItem == null) return;
        SongActivated?.Invoke();
        e.Handled = true;
    }
}
