/*
 * Code-behind for a media player view that switches between three layouts: the library layout, a
 * focused-video layout and a borderless cinema layout. It also paints the filter buttons and skin
 * and forwards user actions as string commands through CommandRequested. Cinema mode builds on
 * focus mode: entering it saves the focus state, minimum sizes and sibling visibilities, and
 * leaving restores them before restoring focus. Skin changes all pass through SetSkin, whose
 * _settingSkin flag keeps the selector's SelectionChanged handler from raising SkinChanged for
 * programmatic picks. Card-size resources are recomputed as the library list resizes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvvaDex.Core;

namespace EvvaDex.App;

public partial class MediaPlayerView
{
    /// <summary>
    /// Holds only "all", "music" or "video" once set through SetFilter, and PaintFilter compares it
    /// with each filter button's Tag.
    /// </summary>
    private string _filter = "all";
    private KaraokeSkinOption _skin;
    /// <summary>
    /// True while SetSkin assigns SkinSelector.SelectedItem, so the SelectionChanged that
    /// assignment raises is ignored.
    /// </summary>
    private bool _settingSkin;
    /// <summary>
    /// Snapshots taken on entering cinema mode and written back on leaving it.
    /// </summary>
    private bool _focusBeforeCinema;
    private double _minWidthBeforeCinema;
    private double _minHeightBeforeCinema;
    /// <summary>
    /// Indexed like BodyGrid.ColumnDefinitions, and the restore loop reads it by the same index.
    /// </summary>
    private double[] _cinemaColumnMinimums;
    private double[] _cinemaRowMinimums;
    /// <summary>
    /// Records each child collapsed for cinema mode with its earlier visibility, so already Hidden
    /// or Collapsed children come back as they were.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<UIElement, Visibility> _cinemaHiddenElements = new();

    public MediaPlayerView()
    {
        InitializeComponent();
        // Starting sizes until the first SizeChanged; artwork height is card width minus 22 (168 -
        // 22 = 146), the same rule LibraryList_SizeChanged uses.
        Resources["MediaCardWidth"] = 168d;
        Resources["MediaArtworkHeight"] = 146d;
        OptionsPopup.CustomPopupPlacementCallback = PlaceOptionsPopup;
        FocusVideoButton.ToolTip = "Full screen video (F11). Move the mouse for controls; Escape returns to the library.";
        System.Windows.Automation.AutomationProperties.SetName(FocusVideoButton, "Full screen video");
        SkinSelector.ItemsSource = KaraokeSkinOption.All;
        SetSkin(KaraokeSkinOption.MidnightBlue);
    }

    public event Action<string> CommandRequested;
    public event Action<KaraokeSkinOption> SkinChanged;

    /// <summary>
    /// Falls back to MidnightBlue while no skin is stored.
    /// </summary>
    public KaraokeSkinOption CurrentSkin => _skin ?? KaraokeSkinOption.MidnightBlue;

    public bool IsVideoFocused { get; private set; }
    public bool IsCinemaMode { get; private set; }

    public void SetCinemaMode(bool cinema)
    {
        // Repeated calls return here, so the saved snapshots are never overwritten with
        // cinema-state values.
        if (IsCinemaMode == cinema) return;

        IsCinemaMode = cinema;
        if (cinema)
        {
            OptionsToggle.IsChecked = false;
            // Cinema forces focus mode, so the prior focus state is kept for leaving.
            _focusBeforeCinema = IsVideoFocused;
            SetFocusVideo(true);
            _minWidthBeforeCinema = MinWidth;
            _minHeightBeforeCinema = MinHeight;
            // Minimums are zeroed so the view can shrink to any window size; the originals were
            // saved just above.
            MinWidth = MinHeight = 0;
            _cinemaColumnMinimums = BodyGrid.ColumnDefinitions.Select(column => column.MinWidth).ToArray();
            _cinemaRowMinimums = BodyGrid.RowDefinitions.Select(row => row.MinHeight).ToArray();
            foreach (var column in BodyGrid.ColumnDefinitions) column.MinWidth = 0;
            foreach (var row in BodyGrid.RowDefinitions) row.MinHeight = 0;
            foreach (UIElement element in NowPlayingLayout.Children)
                if (!ReferenceEquals(element, VideoSurface))
                {
                    _cinemaHiddenElements[element] = element.Visibility;
                    element.Visibility = Visibility.Collapsed;
                }
            MediaViewFooter.Visibility = Visibility.Collapsed;
            MediaViewRoot.RowDefinitions[1].Height = new GridLength(0);
            NowPlayingPanel.Padding = new Thickness(0);
            NowPlayingPanel.BorderThickness = new Thickness(0);
            NowPlayingPanel.CornerRadius = new CornerRadius(0);
            VideoSurface.BorderThickness = new Thickness(0);
            VideoSurface.CornerRadius = new CornerRadius(0);
            // Spanning rows 0 to 4 lets the video fill the whole layout.
            Grid.SetRow(VideoSurface, 0);
            Grid.SetRowSpan(VideoSurface, 5);
        }
        else
        {
            foreach (var (element, visibility) in _cinemaHiddenElements) element.Visibility = visibility;
            // Cleared so the next entry records fresh visibilities.
            _cinemaHiddenElements.Clear();
            MinWidth = _minWidthBeforeCinema;
            MinHeight = _minHeightBeforeCinema;
            for (var i = 0; i < BodyGrid.ColumnDefinitions.Count; i++) BodyGrid.ColumnDefinitions[i].MinWidth = _cinemaColumnMinimums[i];
            for (var i = 0; i < BodyGrid.RowDefinitions.Count; i++) BodyGrid.RowDefinitions[i].MinHeight = _cinemaRowMinimums[i];
            MediaViewFooter.Visibility = Visibility.Visible;
            MediaViewRoot.RowDefinitions[1].Height = new GridLength(44);
            // ClearValue drops the local values so the XAML-defined padding, border and corners
            // apply again.
            NowPlayingPanel.ClearValue(Border.PaddingProperty);
            NowPlayingPanel.ClearValue(Border.BorderThicknessProperty);
            NowPlayingPanel.ClearValue(Border.CornerRadiusProperty);
            VideoSurface.BorderThickness = new Thickness(1);
            VideoSurface.CornerRadius = new CornerRadius(9);
            Grid.SetRow(VideoSurface, 1);
            Grid.SetRowSpan(VideoSurface, 1);
            // Runs last, so focus mode ends only if it was off before cinema mode began.
            SetFocusVideo(_focusBeforeCinema);
        }
    }

    public void SetSkin(KaraokeSkinOption skin)
    {
        // Compares the resolved option rather than the argument, so an equal skin returns early
        // without repainting.
        var resolved = KaraokeSkinOption.FromId(skin?.Id);
        if (_skin == resolved) return;
        _settingSkin = true;
        try
        {
            _skin = resolved;
            KaraokeSkinPalette.Apply(Resources, resolved);
            SkinSelector.SelectedItem = resolved;
            PaintFilter();
        }
        finally { _settingSkin = false; }
    }

    public void SetFilter(string filter)
    {
        // Any other value, including null, becomes "all".
        _filter = filter is "music" or "video" ? filter : "all";
        PaintFilter();
    }

    private void PaintFilter()
    {
        foreach (var button in new[] { AllFilterButton, MusicFilterButton, VideoFilterButton })
        {
            var active = Equals(button.Tag, _filter);
            // Resource references rather than fixed brushes, so a later palette applied to
            // Resources repaints the buttons.
            button.SetResourceReference(Control.BackgroundProperty, active ? "HostPrimaryMetal" : "HostButtonMetal");
            button.SetResourceReference(Control.ForegroundProperty, active ? "KaraokeBrush172007" : "KaraokeBrushEDF3E8");
            button.SetResourceReference(Control.BorderBrushProperty, active ? "HostAccent" : "KaraokeBrush505949");
        }
    }

    public void SetFocusVideo(bool focused)
    {
        if (IsVideoFocused == focused) return;
        IsVideoFocused = focused;
        LibraryPanel.Visibility = QueuePanel.Visibility = focused ? Visibility.Collapsed : Visibility.Visible;
        // When focused, the now-playing panel spans all three columns and three rows in place of
        // the hidden library and queue.
        Grid.SetColumn(NowPlayingPanel, focused ? 0 : 2);
        Grid.SetColumnSpan(NowPlayingPanel, focused ? 3 : 1);
        Grid.SetRowSpan(NowPlayingPanel, focused ? 3 : 1);
        FocusVideoButton.Content = focused ? "↙" : "⛶";
        FocusVideoButton.ToolTip = focused ? "Return to library and queue" : "Full screen video (F11). Move the mouse for controls; Escape returns to the library.";
        System.Windows.Automation.AutomationProperties.SetName(FocusVideoButton, focused ? "Return to library" : "Full screen video");
    }

    private void SkinSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selections, non-skin items and the skin already shown.
        if (_settingSkin || SkinSelector.SelectedItem is not KaraokeSkinOption option || option == _skin) return;
        SetSkin(option);
        // Raised after SetSkin, so handlers already see the new CurrentSkin.
        SkinChanged?.Invoke(option);
    }

    private void Command_Click(object sender, RoutedEventArgs e)
    {
        // Only enabled buttons whose Tag is a string send a command.
        if (sender is not Button { IsEnabled: true, Tag: string command }) return;
        // These commands close the options popup before being forwarded.
        if (command is "add-folder" or "folders" or "rescan" or "open-file" or "stage" or "save-playlist" or "load-playlist") OptionsToggle.IsChecked = false;
        CommandRequested?.Invoke(command);
    }

    private void LibraryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!LibraryList.IsEnabled || e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject source) return;
        // Maps the clicked element to its ListBoxItem; clicks outside any item give null and are
        // ignored.
        var item = ItemsControl.ContainerFromElement(LibraryList, source) as ListBoxItem;
        if (item?.Content == null) return;
        LibraryList.SelectedItem = item.Content;
        CommandRequested?.Invoke("play-selected");
        e.Handled = true;
    }

    private void LibraryList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!LibraryList.IsEnabled || e.Key != Key.Return || LibraryList.SelectedItem == null) return;
        // Walks up from the key's source: a ScrollBar met before the list cancels, and reaching
        // the list stops the walk.
        for (DependencyObject source = e.OriginalSource as DependencyObject; source != null; source = ParentOf(source))
        {
            if (source is ScrollBar) return;
            if (ReferenceEquals(source, LibraryList)) break;
        }
        CommandRequested?.Invoke("play-selected");
        e.Handled = true;
    }

    private static DependencyObject ParentOf(DependencyObject source)
        => source is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);

    private void LibraryList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Lists narrower than 324 (content under 300 after the 24 margin) keep their current card
        // size.
        var contentWidth = Math.Max(0d, LibraryList.ActualWidth - 24d);
        if (contentWidth < 300d) return;
        // For ActualWidth 724: content 700, floor(700 / 174) = 4 columns, floor(175) - 10 = 165
        // within 146 to 210, so cards 165 and artwork 143.
        var columns = Math.Max(2, (int)Math.Floor(contentWidth / 174d));
        var width = Math.Clamp(Math.Floor(contentWidth / columns) - 10d, 146d, 210d);
        // Changes under half a pixel are skipped so resizes don't rewrite the resources
        // needlessly.
        if (Resources["MediaCardWidth"] is double current && Math.Abs(current - width) < 0.5) return;
        Resources["MediaCardWidth"] = width;
        Resources["MediaArtworkHeight"] = width - 22d;
    }

    private void OptionsPopup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        OptionsToggle.IsChecked = false;
        OptionsToggle.Focus();
        e.Handled = true;
    }

    private static CustomPopupPlacement[] PlaceOptionsPopup(Size popupSize, Size targetSize, Point offset)
        => new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width + offset.X, -popupSize.Height + offset.Y), PopupPrimaryAxis.Horizontal) };

    private void View_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Closes the options popup when the view is hidden.
        if (!IsVisible && OptionsToggle != null) OptionsToggle.IsChecked = false;
    }

    private void View_Unloaded(object sender, RoutedEventArgs e)
    {
        OptionsToggle.IsChecked = false;
    }
}
