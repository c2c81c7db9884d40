using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using LibVLCSharp.WPF;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace EvvaDex.App;

/// <summary>
/// The borderless window that shows IPTV and podcast video. It lies over the page's preview
/// surface (a separate window, so the native video can sit above WPF content), or fills the
/// main screen or another screen. It carries the status overlay with Retry/Back and the
/// transport bar used while it fills a screen.
/// </summary>
public sealed class IptvPlaybackWindow : Window
{
    private readonly VideoView _video = new();
    private readonly Border _audioOnly = new()
    {
        Background = Brushes.Black,
        Visibility = Visibility.Collapsed,
        Child = new TextBlock
        {
            Text = "Audio only",
            Foreground = Brushes.White,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };
    private readonly TextBlock _statusText = new() { Foreground = Brushes.White, FontSize = 18, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly StackPanel _statusButtons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Border _status = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
        Padding = new Thickness(20, 14, 20, 14),
        CornerRadius = new CornerRadius(6),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Set only by Shutdown. It lets OnClosing tell a real close from a user close.
    /// </summary>
    private bool _shutdown;

    public IptvPlaybackWindow(Window owner, MediaPlayer player)
    {
        Owner = owner;
        Title = "EvvaDex IPTV Output";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the video window does not take focus from the main window.
        ShowActivated = false;
        Background = Brushes.Black;

        var retry = new Button { Content = "Retry", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var back = new Button { Content = "Back", MinWidth = 80 };
        retry.Click += (_, _) => RetryRequested?.Invoke();
        back.Click += (_, _) => BackRequested?.Invoke();
        _statusButtons.Children.Add(retry);
        _statusButtons.Children.Add(back);
        _status.Child = new StackPanel { Children = { _statusText, _statusButtons } };

        // The overlay lies over the native video; its almost clear background still takes the mouse.
        // VideoView shows it in a window of its own, so the mouse reaches the overlay, not this window.
        var overlay = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Children = { _audioOnly, _status, Controls }
        };
        _video.Content = overlay;
        Content = _video;
        Loaded += (_, _) => _video.MediaPlayer = player;
        overlay.MouseMove += (_, _) => WakeControls();
        overlay.MouseLeftButtonDown += (_, e) =>
        {
            // Only the second click of a double-click acts. Single clicks fall through.
            if (e.ClickCount != 2) return;
            // In preview, a double-click fills the main window's screen. In any full-screen mode
            // it asks the owner to return.
            if (Mode == IptvPresentationMode.Preview) ShowPrimaryFullscreen();
            else ReturnRequested?.Invoke();
        };
        KeyDown += (_, e) =>
        {
            WakeControls();
            // In preview, Escape is left unhandled for other handlers.
            if (e.Key == Key.Escape && Mode != IptvPresentationMode.Preview)
            {
                ReturnRequested?.Invoke();
                e.Handled = true;
            }
        };
    }

    public event Action? ReturnRequested;
    public event Action? RetryRequested;
    public event Action? BackRequested;

    public IptvPlaybackControls Controls { get; } = new();

    internal IptvPresentationMode Mode { get; private set; }

    public bool External => Mode == IptvPresentationMode.External;

    public bool HasExternal => OtherScreen() is not null;

    public void PositionPreview(FrameworkElement surface)
    {
        SetPreviewMode();
        // The window hides when there is nothing to cover: the owner is minimised, or the surface
        // is hidden, under one unit in size, or not connected to a presentation source.
        if (Owner.WindowState == WindowState.Minimized || !surface.IsVisible || surface.ActualWidth < 1
            || surface.ActualHeight < 1
            || PresentationSource.FromVisual(surface)?.CompositionTarget is not { } target)
        {
            Hide();
            return;
        }
        // PointToScreen gives device pixels, while Left and Top are device-independent. At 150%
        // scaling, a device x of 300 becomes 200.
        var topLeft = target.TransformFromDevice.Transform(surface.PointToScreen(new Point()));
        Left = topLeft.X;
        Top = topLeft.Y;
        // ActualWidth and ActualHeight are already device-independent, so they need no transform.
        Width = surface.ActualWidth;
        Height = surface.ActualHeight;
        Show();
    }

    public void ResetToPreview()
    {
        SetPreviewMode();
        Hide();
    }

    public void ShowPrimaryFullscreen() => Fill(OwnerScreen(), IptvPresentationMode.PrimaryFullscreen);

    public bool SendToScreen()
    {
        if (OtherScreen() is not { } screen)
            return false;
        Fill(screen, IptvPresentationMode.External);
        return true;
    }

    // After the displays change: back to the preview when the other screen is gone (true),
    // otherwise fill the current screen again at its new size.
    public bool RecoverDisplay()
    {
        if (Mode == IptvPresentationMode.Preview)
            return false;
        if (Mode == IptvPresentationMode.External && OtherScreen() is null)
        {
            ResetToPreview();
            return true;
        }
        // OtherScreen cannot be null here for External, because that case returned above.
        Fill(Mode == IptvPresentationMode.External ? OtherScreen()! : OwnerScreen(), Mode);
        return false;
    }

    public void SetVideoAvailable(bool available)
        => _audioOnly.Visibility = available ? Visibility.Collapsed : Visibility.Visible;

    public void SetPlaybackStatus(string state)
    {
        _statusText.Text = state;
        // The overlay hides only for the exact state "Playing". Any other text stays visible.
        _status.Visibility = state == "Playing" ? Visibility.Collapsed : Visibility.Visible;
        // Retry and Back are offered only for states beginning "Stream unavailable".
        _statusButtons.Visibility = state.StartsWith("Stream unavailable", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void Shutdown()
    {
        // The flag is set before Close, so OnClosing lets this close through. The player is
        // detached from the view first.
        _shutdown = true;
        _video.MediaPlayer = null;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A user close (Alt+F4) only hides the display; the main window shows it again.
        if (!_shutdown)
        {
            // Cancelling keeps the window object alive, so later calls can Show it again.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void SetPreviewMode()
    {
        Mode = IptvPresentationMode.Preview;
        // Returning to Normal makes later Left, Top, Width and Height apply to the visible window
        // rather than to a maximised one.
        WindowState = WindowState.Normal;
        Controls.Visibility = Visibility.Collapsed;
    }

    private void Fill(WinFormsScreen screen, IptvPresentationMode mode)
    {
        Mode = mode;
        WindowState = WindowState.Normal;
        // The owner's DPI transform converts screen pixels. Without a source it falls back to
        // identity, so pixels are used as-is. At 125%, a 1920-pixel width becomes 1536.
        var fromDevice = PresentationSource.FromVisual(Owner)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var topLeft = fromDevice.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
        var size = fromDevice.Transform(new Vector(screen.Bounds.Width, screen.Bounds.Height));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = size.X;
        Height = size.Y;
        // The window is placed on the target screen before maximising, so it maximises onto that
        // screen.
        Show();
        // Maximised, a borderless window covers its whole screen, taskbar included.
        WindowState = WindowState.Maximized;
        // The window was shown without activation, so it is activated here to receive keys such as
        // Escape.
        Activate();
        Controls.WakeControls();
    }

    private void WakeControls()
    {
        // In preview the transport bar stays hidden, so mouse and key activity does not wake it.
        if (Mode != IptvPresentationMode.Preview)
            Controls.WakeControls();
    }

    private WinFormsScreen OwnerScreen() => WinFormsScreen.FromHandle(new WindowInteropHelper(Owner).Handle);

    // As the stage screen does: the first screen that is not the main window's.
    private WinFormsScreen? OtherScreen()
    {
        var ownerScreen = OwnerScreen();
        // Screens are compared by device name, ignoring case.
        return WinFormsScreen.AllScreens.FirstOrDefault(screen =>
            !string.Equals(screen.DeviceName, ownerScreen.DeviceName, StringComparison.OrdinalIgnoreCase));
    }
}
