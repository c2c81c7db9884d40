using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TouchEventArgs = System.Windows.Input.TouchEventArgs;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace EvvaDex.App;

/// <summary>
/// A translucent, keyboard-first overlay for a full-screen media presentation.
///
/// The host controls whether this exact element is on screen. This class makes
/// no attempt to discover or modify another window: it only shows or hides an
/// element that belongs to a EvvaDex-owned presentation surface.
/// </summary>
public partial class MediaFullscreenControls : UserControl, IDisposable
{
    /// <summary>
    /// Checked on each 200 ms tick, so hiding lands up to about 200 ms after 4 s of quiet.
    /// </summary>
    public static readonly TimeSpan AutoHideDelay = TimeSpan.FromSeconds(4);

    private readonly Func<TimeSpan> _elapsed;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private TimeSpan _lastActivity;
    private Point? _lastPointer;
    private bool _playing;
    private bool _keyboardNavigation;
    private bool _disposed;
    private readonly HashSet<Key> _heldKeys = [];
    private readonly HashSet<int> _touches = [];
    private readonly FullscreenPointerProbe _nativePointer = new();

    public MediaFullscreenControls() : this(CreateElapsedClock())
    {
    }

    /// <summary>
    /// Any Func&lt;TimeSpan&gt; can drive auto-hide. The parameterless constructor uses a Stopwatch
    /// started at construction.
    /// </summary>
    public MediaFullscreenControls(Func<TimeSpan> elapsed)
    {
        _elapsed = elapsed ?? throw new ArgumentNullException(nameof(elapsed));

        InitializeComponent();

        // Background priority lets input and rendering on this control's dispatcher run ahead of
        // the auto-hide check.
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += Timer_Tick;
    }

    public event Action<string>? CommandRequested;

    public bool IsPresentationActive { get; private set; }

    public bool IsControlsVisible { get; private set; } = true;

    public bool IsTimerRunning => _timer.IsEnabled;

    /// <summary>
    /// Clear keys, touches and pointer from any earlier session so stale input cannot hold the
    /// controls open. Activity is stamped before Start so the first tick measures from now.
    /// </summary>
    public void StartPresentation()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsPresentationActive = true;
        _nativePointer.Reset();
        _lastPointer = null;
        _heldKeys.Clear();
        _touches.Clear();
        _keyboardNavigation = false;
        NotifyActivity();
        _timer.Start();
        Focus();
    }

    /// <summary>
    /// Outside a presentation the controls stay visible and the arrow cursor is restored.
    /// </summary>
    public void StopPresentation()
    {
        _timer.Stop();
        IsPresentationActive = false;
        _lastPointer = null;
        _heldKeys.Clear();
        _touches.Clear();
        _keyboardNavigation = false;
        SetControlsVisible(true);
    }

    public void SetPlaying(bool playing)
    {
        if (_disposed || _playing == playing)
        {
            return;
        }

        _playing = playing;
        PlayButton.SetCurrentValue(ContentControl.ContentProperty, playing ? "Ⅱ PAUSE" : "▶ PLAY");
        // Outside a presentation nothing is timed; pausing just makes sure the controls show.
        if (IsPresentationActive)
        {
            NotifyActivity();
        }
        else if (!playing)
        {
            SetControlsVisible(true);
        }
    }

    public void NotifyActivity()
    {
        if (!IsPresentationActive || _disposed)
        {
            return;
        }

        _lastActivity = _elapsed();
        SetControlsVisible(true);
    }

    public void NotifyPointerActivity(Point position)
    {
        if (!IsPresentationActive || _disposed ||
            !double.IsFinite(position.X) || !double.IsFinite(position.Y))
        {
            return;
        }

        // Mouse events can repeat at the same position when the UI is updated
        // by the host. Processed motion alone should not keep the poster open.
        if (_lastPointer is { } previous && previous == position)
        {
            return;
        }

        _lastPointer = position;
        _keyboardNavigation = false;
        NotifyActivity();
    }

    public void UpdateAutoHide(bool interactionActive = false)
    {
        if (!IsPresentationActive || _disposed)
        {
            return;
        }

        // Focus *inside* the controls keeps them up for keyboard users.  They may
        // intentionally leave focus on the overlay itself after using a mouse or
        // finger; later silence then behaves like a poster and hides them.
        var interactionPending = interactionActive ||
            Mouse.Captured is not null || IsStylusCaptureWithin || _touches.Count > 0 ||
            _heldKeys.Count > 0 || (_keyboardNavigation &&
            (TopBar.IsKeyboardFocusWithin || BottomBar.IsKeyboardFocusWithin));
        // Paused or mid-interaction counts as fresh activity, so the 4 s delay counts from when
        // the interaction ends.
        if (!_playing || interactionPending)
        {
            NotifyActivity();
            return;
        }

        var elapsed = _elapsed();
        if (elapsed < _lastActivity)
        {
            // Recover gracefully if a host hands this control a clock restart.
            _lastActivity = elapsed;
        }

        // Example: last activity at 10.0 s and now 14.1 s gives 4.1 s, which is at least 4 s, so
        // the controls hide.
        if (elapsed - _lastActivity >= AutoHideDelay)
        {
            SetControlsVisible(false);
        }
    }

    private void SetControlsVisible(bool visible)
    {
        if (!visible && IsKeyboardFocusWithin)
        {
            // A child button cannot keep focus after it becomes invisible; the
            // focused overlay still accepts space/enter as play/pause.
            Focus();
        }

        IsControlsVisible = visible;
        TopBar.Visibility = BottomBar.Visibility =
            visible ? Visibility.Visible : Visibility.Collapsed;

        // The host also cleans up when focus leaves the presentation, but hiding
        // the cursor directly keeps an idle player flicker-free.
        Cursor = visible ? Cursors.Arrow : Cursors.None;
        // ForceCursor makes this control's Cursor win over its children's while hidden.
        ForceCursor = !visible;
    }

    private static Func<TimeSpan> CreateElapsedClock()
    {
        var clock = Stopwatch.StartNew();
        return () => clock.Elapsed;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_nativePointer.MovedInside(this))
        {
            NotifyActivity();
        }

        UpdateAutoHide();
    }

    private void Command_Click(object sender, RoutedEventArgs e)
    {
        // Commands are the Tag strings of enabled buttons. Other senders or non-string tags are
        // ignored.
        if (!IsPresentationActive || _disposed || sender is not Button { IsEnabled: true } button ||
            button.Tag is not string command)
        {
            return;
        }

        NotifyActivity();
        CommandRequested?.Invoke(command);
    }

    private void Controls_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        NotifyPointerActivity(e.GetPosition(this));
    }

    private void Controls_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _keyboardNavigation = false;
        NotifyActivity();
    }

    private void Controls_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsPresentationActive || _disposed)
        {
            return;
        }

        _heldKeys.Add(e.Key);
        _keyboardNavigation = true;
        NotifyActivity();

        // && binds tighter than ||, so only plain F checks modifiers and target. Escape and F11
        // always exit, while F typed into a text box stays text.
        if (e.Key is Key.Escape or Key.F11 ||
            e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.None &&
            !IsInteractiveKeyTarget(e.OriginalSource as DependencyObject))
        {
            // Auto-repeat is still marked handled but sends nothing, so holding the key fires
            // once.
            if (!e.IsRepeat)
            {
                CommandRequested?.Invoke("exit");
            }

            e.Handled = true;
            return;
        }

        // Both the original source and the focused element are checked so a focused button's own
        // Space activation is not also sent as play.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None &&
            !IsInteractiveKeyTarget(e.OriginalSource as DependencyObject) &&
            !IsInteractiveKeyTarget(Keyboard.FocusedElement as DependencyObject))
        {
            if (!e.IsRepeat)
            {
                CommandRequested?.Invoke("play");
            }

            e.Handled = true;
        }
    }

    private void Controls_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // HashSet.Remove is a no-op for a key whose key-down was never seen.
        _heldKeys.Remove(e.Key);
        NotifyActivity();
    }

    internal bool IsInteractiveKeyTarget(DependencyObject? source, bool visibleOnly = false)
    {
        // The walk stops at this control, or at null when the source lies outside it.
        for (DependencyObject? current = source; current is not null && current != this;
             current = ParentOf(current))
        {
            // Hidden elements are skipped, but their ancestors are still examined.
            if (visibleOnly && current is UIElement { IsVisible: false })
            {
                continue;
            }

            if (current is System.Windows.Controls.Primitives.ButtonBase or Slider or
                System.Windows.Controls.Primitives.TextBoxBase or ComboBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Non-visual content elements get their logical parent, because VisualTreeHelper.GetParent
    /// only accepts Visual or Visual3D.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject source)
        => source is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(source)
            : LogicalTreeHelper.GetParent(source);

    private void Controls_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // Touches are tracked by device id, so with several fingers down the interaction lasts
        // until every id is released.
        _touches.Add(e.TouchDevice.Id);
        _keyboardNavigation = false;
        NotifyActivity();
    }

    private void Controls_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        NotifyActivity();
    }

    private void Controls_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        _touches.Remove(e.TouchDevice.Id);
        NotifyActivity();
    }

    /// <summary>
    /// Lost capture also releases the id. Removing an id already gone on touch-up is harmless.
    /// </summary>
    private void Controls_LostTouchCapture(object sender, TouchEventArgs e)
    {
        _touches.Remove(e.TouchDevice.Id);
        NotifyActivity();
    }

    private void Controls_LostMouseCapture(object sender, MouseEventArgs e)
    {
        NotifyActivity();
    }

    private void Controls_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving between children of this control keeps held-key and navigation state.
        if (IsKeyboardFocusWithin)
        {
            return;
        }

        // Missed key-ups are possible during focus changes; never let them defer
        // auto-hide forever.
        _heldKeys.Clear();
        _keyboardNavigation = false;
    }

    private void Controls_Unloaded(object sender, RoutedEventArgs e)
    {
        StopPresentation();
    }

    /// <summary>
    /// Makes the control permanently inert. Repeated calls are harmless, which
    /// keeps the presentation host easy to write as a try/finally or Dispose path.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        StopPresentation();
        // The tick handler is detached after stopping, so no tick reaches a disposed control.
        _timer.Tick -= Timer_Tick;
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
