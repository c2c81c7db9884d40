/*
 * Turns user input on the bar into request events, and takes playback state back through
 * SetProgress and UpdateState. While those two methods write to the controls, _updating is set so
 * the change handlers send nothing back. While the seek thumb is dragged, _seeking holds off
 * progress updates and per-value seek requests, and one request goes out when the drag ends.
 * WakeControls shows the bar and restarts the hide timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvvaDex.App;

/// <summary>
/// The transport bar of the IPTV/podcast playback window when it fills a screen: pause, seek,
/// stop, volume, audio and subtitle tracks. It hides itself a few seconds after the last wake.
/// </summary>
public sealed class IptvPlaybackControls : Border
{
    private static readonly TimeSpan AutoHideDelay = TimeSpan.FromSeconds(4);

    private readonly Button _pause = new() { Content = "Pause", MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _stop = new() { Content = "Stop", MinWidth = 72, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Slider _seek = new() { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, Width = 110, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _audio = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0), DisplayMemberPath = nameof(IptvView.TrackChoice.Name) };
    private readonly ComboBox _subtitles = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0), DisplayMemberPath = nameof(IptvView.TrackChoice.Name) };
    private readonly TextBlock _state = new() { Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Ticks four seconds after WakeControls; a tick that finds the bar in use leaves it shown, and
    /// the timer ticks again.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = AutoHideDelay };
    private bool _updating;
    private bool _seeking;

    public IptvPlaybackControls()
    {
        Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0));
        Padding = new Thickness(16, 10, 16, 12);
        VerticalAlignment = VerticalAlignment.Bottom;
        Visibility = Visibility.Collapsed;

        var row = new DockPanel();
        foreach (var left in new FrameworkElement[] { _pause, _stop })
        {
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
        }
        // Right-docked children stack inward from the right edge in order, so the subtitle list is
        // rightmost, then audio, then volume; the seek slider, added last, fills the width that is
        // left.
        foreach (var right in new FrameworkElement[] { _subtitles, _audio, _volume })
        {
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
        }
        _seek.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(_seek);
        Child = new StackPanel { Children = { _state, row } };

        _pause.Click += (_, _) => PauseRequested?.Invoke();
        _stop.Click += (_, _) => StopRequested?.Invoke();
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _seeking = true));
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _seeking = false;
            SeekRequested?.Invoke(_seek.Value);
        }));
        // A click on the track moves the value at once and is sent here. Inside a drag only the
        // DragCompleted handler sends, so a drag gives one seek, at the value where the thumb is
        // released.
        _seek.ValueChanged += (_, e) => { if (!_updating && !_seeking) SeekRequested?.Invoke(e.NewValue); };
        // Volume goes out as a whole number, so 62.6 is sent as 63.
        _volume.ValueChanged += (_, e) => { if (!_updating) VolumeRequested?.Invoke((int)Math.Round(e.NewValue)); };
        _audio.SelectionChanged += (_, _) => { if (!_updating && _audio.SelectedItem is IptvView.TrackChoice track) AudioRequested?.Invoke(track.Id); };
        _subtitles.SelectionChanged += (_, _) => { if (!_updating && _subtitles.SelectedItem is IptvView.TrackChoice track) SubtitleRequested?.Invoke(track.Id); };
        _hideTimer.Tick += (_, _) =>
        {
            // Stay while the user is working with the bar.
            if (IsMouseOver || IsKeyboardFocusWithin || _audio.IsDropDownOpen || _subtitles.IsDropDownOpen || _seeking)
                return;
            _hideTimer.Stop();
            Visibility = Visibility.Collapsed;
        };
    }

    public event Action? PauseRequested;
    public event Action<double>? SeekRequested;
    public event Action? StopRequested;
    public event Action<int>? VolumeRequested;
    public event Action<int>? AudioRequested;
    public event Action<int>? SubtitleRequested;

    public void WakeControls()
    {
        Visibility = Visibility.Visible;
        // Stopping first restarts the countdown, so the bar hides four seconds after the latest
        // wake, not the first.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    public void SetProgress(bool seekable, double position)
    {
        _seek.IsEnabled = seekable;
        // During a drag only the enabled state follows playback, so the thumb stays where the user
        // holds it.
        if (_seeking)
            return;
        _updating = true;
        // Position is a fraction from 0 to 1: 1.3 becomes 1, and NaN, infinity or an unseekable
        // stream gives 0.
        _seek.Value = seekable && double.IsFinite(position) ? Math.Clamp(position, 0, 1) : 0;
        _updating = false;
    }

    public void UpdateState(string state, int volume, IptvView.TrackChoice[] audio, int audioId, IptvView.TrackChoice[] subtitles, int subtitleId)
    {
        _updating = true;
        _state.Text = state;
        // The button offers Play only when the state text starts with "Paused"; any other state
        // shows Pause.
        _pause.Content = state.StartsWith("Paused", StringComparison.Ordinal) ? "Play" : "Pause";
        _volume.Value = Math.Clamp(volume, 0, 100);
        ShowTracks(_audio, audio, audioId);
        ShowTracks(_subtitles, subtitles, subtitleId);
        _updating = false;
    }

    private static void ShowTracks(ComboBox list, IptvView.TrackChoice[] tracks, int selectedId)
    {
        // An open drop-down is left alone, so its items and selection do not change under the
        // user.
        if (list.IsDropDownOpen)
            return;
        // Items are replaced only when the new tracks differ element by element; an id that
        // matches no track leaves nothing selected.
        if (!list.Items.Cast<IptvView.TrackChoice>().SequenceEqual(tracks))
            list.ItemsSource = tracks;
        list.SelectedItem = tracks.FirstOrDefault(track => track.Id == selectedId);
    }
}
