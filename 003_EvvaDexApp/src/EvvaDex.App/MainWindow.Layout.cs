using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WpfPath = System.Windows.Shapes.Path;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds the window from the control fields of MainWindow.8.xaml.cs (there is no MainWindow.xaml):
    /// places them, gives generated children their tags, sets the lists and wires the handlers.
    /// Sizes and colours the skin code sets each time it runs are left to it.
    /// </summary>
    private void InitializeComponent()
    {
        GridLength star = new(1, GridUnitType.Star), auto = GridLength.Auto;
        static T At<T>(T element, int row, int column = 0, int rowSpan = 1, int columnSpan = 1) where T : UIElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetRowSpan(element, rowSpan);
            Grid.SetColumnSpan(element, columnSpan);
            return element;
        }
        static TPanel Fill<TPanel>(TPanel panel, params UIElement[] children) where TPanel : Panel
        {
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }
        static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);
        static StackPanel Column(params UIElement[] children) => Fill(new StackPanel(), children);
        static Grid Lines(Grid grid, GridLength[] rows, params GridLength[] columns) =>
            Define(grid, rows.Select(height => new RowDefinition { Height = height }).ToArray(), columns.Select(width => new ColumnDefinition { Width = width }).ToArray());
        static Grid Define(Grid grid, RowDefinition[] rows, params ColumnDefinition[] columns)
        {
            foreach (var row in rows)
                grid.RowDefinitions.Add(row);
            foreach (var column in columns)
                grid.ColumnDefinitions.Add(column);
            return grid;
        }
        static DockPanel Docked(UIElement[] top, UIElement[] bottom, UIElement fill)
        {
            var dock = new DockPanel();
            foreach (var element in top.Concat(bottom))
            {
                DockPanel.SetDock(element, top.Contains(element) ? Dock.Top : Dock.Bottom);
                dock.Children.Add(element);
            }
            dock.Children.Add(fill);
            return dock;
        }
        static TextBlock Caption(string text, string? colour = null) => new()
        {
            Text = text, FontSize = 10, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Foreground = colour is null ? null : Paint(colour)
        };
        static SolidColorBrush Paint(string colour) => new(ParseSkinColor(colour));
        static Grid Hint(TextBox box, TextBlock hint)
        {
            hint.IsHitTestVisible = false;
            hint.Foreground = Brushes.Gray;
            hint.VerticalAlignment = box.VerticalContentAlignment = VerticalAlignment.Center;
            hint.Margin = new Thickness(6, 0, 6, 0);
            box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            return Fill(new Grid { Margin = new Thickness(3, 0, 3, 0) }, box, hint);
        }
        // A second read-out of a jukebox text for the skin that shows it in another place.
        static TextBlock Echo(TextBlock source, double size)
        {
            var echo = new TextBlock { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
            BindHost(echo, TextBlock.TextProperty, source, nameof(TextBlock.Text));
            return echo;
        }
        // Half of a 400 x 320 arch from t = 0 (foot) to 1 (crown): a straight side, then a quarter ellipse.
        static string Arch(double from, double to, bool right)
        {
            var points = new List<string>();
            for (var step = 0; step <= 12; step++)
            {
                var t = from + (to - from) * step / 12;
                var angle = Math.PI - Math.Max(0, t - 0.4) / 0.6 * Math.PI / 2;
                var x = t < 0.4 ? 20 : 200 + 180 * Math.Cos(angle);
                var y = t < 0.4 ? 310 - t / 0.4 * 180 : 130 - 110 * Math.Sin(angle);
                points.Add(FormattableString.Invariant($"{(right ? 400 - x : x):0.##},{y:0.##}"));
            }
            return "M" + string.Join(" L", points);
        }
        static WpfPath Stroke(WpfPath path, string data, string colour, double thickness, double opacity = 0)
        {
            path.Data = Geometry.Parse(data);
            path.Stroke = Paint(colour);
            path.StrokeThickness = thickness;
            path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            path.Opacity = opacity;
            return path;
        }
        // Arch lights: halo and face paths, six chase canvases (registered for FindName), then flashes and crown.
        void ArchLights(Viewbox box, string prefix, Canvas[] stages, string left, string right, WpfPath[] under, params UIElement[] over)
        {
            var canvas = Fill(new Canvas { Width = 400, Height = 320 }, under);
            for (var index = 0; index < stages.Length; index++)
            {
                stages[index].Children.Add(Stroke(new WpfPath(), Arch(index / 6d, (index + 1) / 6d, false), left, 6, 1));
                stages[index].Children.Add(Stroke(new WpfPath(), Arch(index / 6d, (index + 1) / 6d, true), right, 6, 1));
                stages[index].Opacity = 0;
                canvas.Children.Add(stages[index]);
                RegisterName(prefix + index, stages[index]);
            }
            box.Child = Fill(canvas, over);
            box.Stretch = Stretch.Fill;
            box.IsHitTestVisible = false;
        }
        static Grid Crown(Grid layer, ScaleTransform scale, DropShadowEffect glow, string colour, Ellipse burst, params UIElement[] shapes)
        {
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.RenderTransform = scale;
            glow.Color = ParseSkinColor(colour);
            glow.BlurRadius = 20;
            glow.ShadowDepth = 0;
            layer.Effect = glow;
            burst.Fill = Brushes.White;
            burst.Opacity = 0;
            return Fill(Fill(layer, shapes), burst,
                new TextBlock { Text = "✦", FontSize = 30, Foreground = Paint(colour), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }

        Title = "EvvaDex";
        Width = 1500;
        Height = 850;
        MinWidth = 1024;
        MinHeight = 640;
        SetResourceReference(ForegroundProperty, "TextBrush");
        NameScope.SetNameScope(this, new NameScope());

        // Shell: header, gap, the mode surfaces in one cell, gap, footer (SetMode sizes the gap rows 1 and 3).
        Content = Lines(MainLayoutGrid, [auto, new(22), star, new(16), auto]);
        MainLayoutGrid.Margin = new Thickness(26);
        Fill(MainLayoutGrid, StandardHeader, At(StandardModeView, 2), At(JukeboxModeView, 2), At(IptvHost, 2), At(RadioHost, 2),
            At(PodcastsHost, 2), At(MediaPlayerScroll, 2), At(KaraokeHostScroll, 2), At(StandardFooter, 4));
        MediaPlayerScroll.Content = MediaPlayerHost;
        KaraokeHostScroll.Content = KaraokeHost;
        MediaPlayerScroll.VerticalScrollBarVisibility = KaraokeHostScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var modeButtons = Row(MediaModeButton, JukeboxModeButton, KaraokeModeButton, IptvModeButton, RadioModeButton, PodcastsModeButton);
        modeButtons.HorizontalAlignment = HorizontalAlignment.Center;
        Fill(Lines(StandardHeader, [], auto, star, auto), Row(ProductBrandBadge, Column(ProductNameText, ProductTagline)), At(modeButtons, 0, 1),
            At(Row(LicenceButton, ReturnWindowButton), 0, 2));
        foreach (var button in modeButtons.Children.OfType<Button>().Append(LicenceButton).Append(ReturnWindowButton))
        {
            button.Margin = new Thickness(4, 0, 4, 0);
            button.Padding = new Thickness(14, 8, 14, 8);
        }
        ProductBrandBadge.Width = ProductBrandBadge.Height = 42;
        ProductBrandBadge.CornerRadius = new CornerRadius(10);
        ProductBrandBadge.Margin = new Thickness(0, 0, 12, 0);
        ProductBrandBadge.Child = ProductBrandGlyph;
        ProductBrandGlyph.FontSize = ProductNameText.FontSize = 22;
        ProductBrandGlyph.FontWeight = ProductNameText.FontWeight = FontWeights.Bold;
        ProductBrandGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        ProductBrandGlyph.VerticalAlignment = VerticalAlignment.Center;
        ProductNameText.Text = "EvvaDex";

        Fill(Lines(StandardFooter, [], star, auto, auto), StatusText, At(PoweredByText, 0, 1), At(QuickSetupButton, 0, 2));
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
        StatusText.VerticalAlignment = PoweredByText.VerticalAlignment = VerticalAlignment.Center;
        PoweredByText.Text = "Powered by LibVLC";
        PoweredByText.Margin = new Thickness(16, 0, 16, 0);

        // Standard mode view: always collapsed by SetMode; its controls are the masters the hosts bind to,
        // and StandardPreviewHost's child is the shared video preview the hosts borrow.
        foreach (var (tag, caption) in new[] { ("All", "All media"), ("Audio", "Music"), ("Video", "Video"), ("Karaoke", "Karaoke") })
            LibraryKindFilter.Items.Add(new ComboBoxItem { Tag = tag, Content = caption });
        LibraryKindFilter.SelectedIndex = 0;
        StandardPreviewHost.Child = Fill(new Grid { Background = Brushes.Black }, MediaAmbientBackground, MediaNowArtwork, VideoOutput, EmptyStage);
        EmptyStage.HorizontalAlignment = EmptyStageGlyph.HorizontalAlignment = EmptyStageTitle.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyStage.VerticalAlignment = VerticalAlignment.Center;
        Fill(EmptyStage, EmptyStageGlyph, EmptyStageTitle, EmptyStageMessage);
        EmptyStageGlyph.Text = "▶";
        EmptyStageGlyph.FontSize = 66;
        EmptyStageTitle.Text = "Nothing playing";
        EmptyStageTitle.FontSize = 20;
        EmptyStageMessage.Text = "Choose something from your library to start.";
        KaraokeSoundControlsPanel.Child = Column(KaraokeSoundControlHint, Row(KaraokeKeyDownButton, KaraokeKeyValueText, KaraokeKeyUpButton),
            Row(KaraokeTempoDownButton, KaraokeTempoValueText, KaraokeTempoUpButton), KaraokeResetSoundButton);
        Fill(SingerPanel, Caption("SINGER"), SingerNameBox);
        VolumeSlider.Maximum = 100;
        VolumeSlider.Value = 80;
        Fill(Lines(StandardModeView, [], star, star, star),
            Column(LibraryTitleText, Row(ScanLibraryButton, RefreshFoldersButton, ManageFoldersButton), ShowMissingCheckBox, LibraryKindFilter,
                SearchBox, LibraryList, AddSelectedToQueueButton, LibrarySummary),
            At(Column(StandardPreviewHost, NowPlayingText, CurrentSingerText, PlaybackTimeText, PlaybackSlider, KaraokeSoundControlsPanel,
                Row(PlayPauseButton, StopButton, OpenFileButton, StageScreenButton), VolumeSlider, AudioDeviceSelector, RefreshAudioDevicesButton, AudioDeviceStatus), 0, 1),
            At(Column(QueueTitle, EngineStatus, ModeHelpText, SingerPanel, QueueList, Row(PlayNextButton, RemoveQueueButton, MoveQueueUpButton,
                MoveQueueDownButton, ClearQueueButton), QueueSummary, PlaylistSelector, PlaylistNameBox, Row(SavePlaylistButton, LoadPlaylistButton)), 0, 2));

        // Jukebox cabinet: Classic backdrop, glow, shell (decoration, header, content), Classic arch and crown lights on top.
        JukeboxModeView.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/EvvaDex;component/EvvaDex.App/JukeboxResources.xaml", UriKind.Absolute)
        });
        JukeboxModeView.SetResourceReference(TextElement.ForegroundProperty, "JukeboxTextBrush");
        JukeboxModeView.Children.Add(Fill(JukeboxSkinCanvas, JukeboxClassicOuterBackdrop, JukeboxAmbientGlow, JukeboxShellBorder,
            JukeboxClassicArchOverlay, JukeboxClassicCrownOverlay));
        JukeboxClassicOuterBackdrop.Background = new LinearGradientBrush(ParseSkinColor("#3A0E09"), ParseSkinColor("#070303"), 90);
        JukeboxClassicOuterBackdrop.Children.Add(JukeboxClassicBackdropMask);
        JukeboxClassicBackdropMask.Stretch = Stretch.Fill;
        JukeboxClassicBackdropMask.Child = new WpfPath { Data = Geometry.Parse(Arch(0, 1, false) + " L" + Arch(1, 0, true)[1..] + " Z"), Fill = Paint("#99000000") };
        JukeboxAmbientGlow.Margin = new Thickness(24);
        JukeboxAmbientGlow.SetResourceReference(Border.BackgroundProperty, "JukeboxShellBrush");
        JukeboxAmbientGlow.Effect = JukeboxAmbientShadow;
        JukeboxAmbientShadow.BlurRadius = 60;
        JukeboxAmbientShadow.ShadowDepth = 0;
        JukeboxShellBorder.Child = JukeboxShellContentGrid;
        ArchLights(JukeboxClassicArchOverlay, "JukeboxClassicChaseStage", [JukeboxClassicChaseStage0, JukeboxClassicChaseStage1,
                JukeboxClassicChaseStage2, JukeboxClassicChaseStage3, JukeboxClassicChaseStage4, JukeboxClassicChaseStage5], "#FF3B24", "#FFC547",
            [Stroke(JukeboxClassicRedReactiveHaloPath, Arch(0, 1, false), "#FF3B24", 18), Stroke(JukeboxClassicGoldReactiveHaloPath, Arch(0, 1, true), "#FFC547", 18),
             Stroke(JukeboxClassicRedReactiveFacePath, Arch(0, 1, false), "#FF6A4D", 5), Stroke(JukeboxClassicGoldReactiveFacePath, Arch(0, 1, true), "#FFE08A", 5)],
            Stroke(JukeboxClassicBeatFlashPath, Arch(0, 1, false) + " " + Arch(0, 1, true), "#FFF4D0", 10));
        JukeboxClassicCrownOverlay.VerticalAlignment = VerticalAlignment.Top;
        JukeboxClassicCrownOverlay.IsHitTestVisible = false;
        JukeboxClassicCrownHalo.Fill = Paint("#FFC547");
        JukeboxClassicCrownOverlay.Child = Crown(JukeboxClassicCrownPulseLayer, JukeboxClassicCrownPulseScale, JukeboxClassicCrownGlowEffect, "#FFC547",
            JukeboxClassicCrownBeatBurst, JukeboxClassicCrownHalo);
        JukeboxClassicCrownPulseLayer.Width = 210;
        JukeboxClassicCrownPulseLayer.Height = 86;

        Fill(Define(JukeboxShellContentGrid, [JukeboxHeaderRow, new()]), At(JukeboxArchLayer, 0, 0, 2), At(JukeboxWalnutCabinetRail, 0, 0, 2),
            At(JukeboxLeftLightTube, 0, 0, 2), At(JukeboxRightLightTube, 0, 0, 2), JukeboxHeaderBorder, At(JukeboxContentGrid, 1), JukeboxCrown);
        JukeboxArchLayer.VerticalAlignment = JukeboxCrown.VerticalAlignment = VerticalAlignment.Top;
        JukeboxArchLayer.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxWalnutCabinetRail.BorderThickness = new Thickness(3);
        JukeboxWalnutCabinetRail.SetResourceReference(Border.BorderBrushProperty, "WalnutBrassBrush");
        foreach (var element in new FrameworkElement[] { JukeboxArchLayer, JukeboxWalnutCabinetRail, JukeboxLeftLightTube, JukeboxRightLightTube, JukeboxCrown })
            element.IsHitTestVisible = false;
        JukeboxLeftLightTube.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxRightLightTube.HorizontalAlignment = HorizontalAlignment.Right;
        foreach (var (tube, details, face, glow) in new[]
        {
            (JukeboxLeftLightTube, JukeboxWalnutLeftTubeDetails, JukeboxWalnutLeftTubeReactiveFace, JukeboxWalnutLeftTubeGlowEffect),
            (JukeboxRightLightTube, JukeboxWalnutRightTubeDetails, JukeboxWalnutRightTubeReactiveFace, JukeboxWalnutRightTubeGlowEffect)
        })
        {
            tube.Child = Fill(details, face);
            face.Margin = new Thickness(6);
            face.CornerRadius = new CornerRadius(24);
            face.Opacity = glow.Opacity = glow.ShadowDepth = 0;
            face.Effect = glow;
            glow.Color = ParseSkinColor("#FFB524");
            glow.BlurRadius = 28;
        }
        JukeboxCrown.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxCrown.Child = JukeboxCrownSymbol;
        JukeboxCrownSymbol.FontSize = 26;

        // Jukebox header: brand, mode selectors around the selected "Jukebox" plate, skin selectors and light toggles.
        JukeboxHeaderBorder.Child = Fill(new Grid(), JukeboxClassicHeaderFrame, JukeboxHeaderLayoutGrid);
        JukeboxClassicHeaderFrame.Background = Paint("#E6100C0A");
        JukeboxClassicHeaderFrame.BorderThickness = new Thickness(3);
        JukeboxClassicHeaderFrame.CornerRadius = new CornerRadius(17);
        JukeboxClassicHeaderFrame.SetResourceReference(Border.BorderBrushProperty, "ClassicHeaderChromeBrush");
        Fill(Define(JukeboxHeaderLayoutGrid, [JukeboxHeaderTopRow, JukeboxHeaderBottomRow], JukeboxHeaderBrandColumn, JukeboxHeaderModeColumn, JukeboxHeaderSkinColumn),
            Fill(JukeboxBrandPanel, JukeboxClassicBrandLogo, JukeboxNeonBrandPanel, JukeboxBrandText, JukeboxEraText),
            At(JukeboxModePanel, 0, 1), At(Fill(JukeboxSkinPanel, JukeboxSkinPromptText, Fill(JukeboxSkinSelectorRow, JukeboxSkinSelector, JukeboxLightingToggle),
                JukeboxNeonSkinGearHost, JukeboxWalnutSkinGearHost), 0, 2));
        JukeboxBrandPanel.VerticalAlignment = JukeboxModePanel.VerticalAlignment = JukeboxSkinPanel.VerticalAlignment = VerticalAlignment.Center;
        JukeboxSkinSelectorRow.Orientation = JukeboxModeButtonRow.Orientation = Orientation.Horizontal;
        JukeboxClassicBrandLogo.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxClassicBrandLogo.Child = new TextBlock { Text = "EvvaDex", FontFamily = new FontFamily("Segoe Script"), FontWeight = FontWeights.Bold, Foreground = Paint("#F1D88E") };
        JukeboxNeonBrandPanel.Children.Add(new TextBlock { Text = "EvvaDex", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Paint("#00D8FF") });
        JukeboxBrandText.FontWeight = FontWeights.Bold;
        JukeboxModePanel.Child = Fill(JukeboxModeButtonRow, JukeboxHeaderMediaModeButton, JukeboxHeaderSelectedModeFrame, JukeboxHeaderKaraokeModeButton,
            JukeboxHeaderIptvModeButton, JukeboxHeaderRadioModeButton, JukeboxHeaderPodcastsModeButton);
        JukeboxHeaderSelectedModeFrame.Child = JukeboxHeaderSelectedModeGasket;
        JukeboxHeaderSelectedModeGasket.Child = JukeboxHeaderSelectedModeButton;
        JukeboxHeaderSelectedModeButton.Child = Fill(new Grid(), JukeboxHeaderSelectedModeHighlight, JukeboxHeaderSelectedModeText);
        JukeboxHeaderSelectedModeHighlight.Height = 3;
        JukeboxHeaderSelectedModeHighlight.VerticalAlignment = VerticalAlignment.Top;
        JukeboxHeaderSelectedModeText.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxHeaderSelectedModeText.VerticalAlignment = VerticalAlignment.Center;
        foreach (var (host, toggle, gear, popup, selector) in new[]
        {
            (JukeboxNeonSkinGearHost, JukeboxNeonLightingToggle, JukeboxNeonSkinGearButton, JukeboxNeonSkinPopup, JukeboxNeonSkinSelector),
            (JukeboxWalnutSkinGearHost, JukeboxWalnutLightingToggle, JukeboxWalnutSkinGearButton, JukeboxWalnutSkinPopup, JukeboxWalnutSkinSelector)
        })
        {
            host.Children.Add(Row(toggle, gear, popup));
            popup.PlacementTarget = gear;
            popup.Placement = PlacementMode.Bottom;
            popup.StaysOpen = false;
            popup.Child = new Border { Padding = new Thickness(8), Background = Paint("#F0101014"), Child = selector };
            selector.Width = 230;
            selector.ItemsSource = JukeboxSkins;
            BindHost(selector, Selector.SelectedItemProperty, JukeboxSkinSelector, nameof(Selector.SelectedItem), BindingMode.TwoWay);
            gear.Content = "⚙";
            gear.ToolTip = "Change the jukebox skin";
        }
        JukeboxSkinSelector.ItemsSource = JukeboxSkins;

        // Jukebox content: browse | centre | queue, and the Walnut footer console below. The Neon arch comes before
        // the centre panel so that UpdateNeonArchLayering's Z-index 0 puts it behind the open album.
        Fill(Define(JukeboxContentGrid, [JukeboxMainContentRow, JukeboxWalnutFooterRow], JukeboxBrowseColumn, new() { Width = new(12) }, new(),
                new() { Width = new(12) }, JukeboxQueueColumn),
            JukeboxBrowsePanel, At(JukeboxNeonArchOverlay, 0, 2), At(JukeboxCentrePanel, 0, 2), At(JukeboxQueuePanel, 0, 4),
            At(JukeboxNeonPromoPanel, 0, 4), At(JukeboxWalnutFooterConsole, 1, 0, 1, 5));
        var neonCrown = Crown(JukeboxNeonCrownPulseLayer, JukeboxNeonCrownPulseScale, JukeboxNeonCrownGlowEffect, "#FF2EAD", JukeboxNeonCrownBeatBurst);
        neonCrown.Width = neonCrown.Height = 60;
        Canvas.SetLeft(neonCrown, 170);
        Canvas.SetTop(neonCrown, -10);
        ArchLights(JukeboxNeonArchOverlay, "JukeboxNeonChaseStage", [JukeboxNeonChaseStage0, JukeboxNeonChaseStage1, JukeboxNeonChaseStage2,
                JukeboxNeonChaseStage3, JukeboxNeonChaseStage4, JukeboxNeonChaseStage5], "#00D8FF", "#FF2EAD",
            [Stroke(JukeboxNeonCyanReactiveHaloPath, Arch(0, 1, false), "#00D8FF", 18), Stroke(JukeboxNeonPinkReactiveHaloPath, Arch(0, 1, true), "#FF2EAD", 18),
             Stroke(JukeboxNeonCyanReactiveFacePath, Arch(0, 1, false), "#7FF0FF", 5), Stroke(JukeboxNeonPinkReactiveFacePath, Arch(0, 1, true), "#FF8AD2", 5)],
            Stroke(JukeboxNeonCyanBeatFlashPath, Arch(0, 1, false), "#E6FCFF", 10), Stroke(JukeboxNeonPinkBeatFlashPath, Arch(0, 1, true), "#FFE6F6", 10), neonCrown);
        JukeboxNeonPromoPanel.VerticalAlignment = VerticalAlignment.Bottom;
        JukeboxNeonPromoPanel.Background = Paint("#060A14");
        JukeboxNeonPromoPanel.BorderBrush = Paint("#FF2EAD");
        JukeboxNeonPromoPanel.BorderThickness = new Thickness(1.5);
        JukeboxNeonPromoPanel.Child = new TextBlock
        {
            Text = "NEON MIDNIGHT\nPICK A RECORD. LIGHT THE NIGHT.", Foreground = Paint("#00D8FF"), FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };

        // Browse panel: heading or plaque, Neon search branch, A-Z / Genre / Playlists index, then playlist and folder actions.
        JukeboxBrowsePanel.SetResourceReference(TextElement.ForegroundProperty, "JukeboxBrowseTextBrush");
        JukeboxBrowsePanel.Child = Docked([JukeboxBrowsePanelHeading, JukeboxBrowseHeadingPlaque, JukeboxNeonBrowseBranch, JukeboxBrowseNavigationFrame],
            [Column(JukeboxEditPlaylistButton, JukeboxAddPlaylistToQueueButton, JukeboxAddFolderButton, JukeboxManageFoldersButton)],
            Fill(new Grid(), JukeboxLetterFilterScroller, JukeboxGenreFilterScroller, JukeboxPlaylistFilterScroller));
        JukeboxBrowsePanelHeading.FontWeight = JukeboxQueueHeadingText.FontWeight = JukeboxCentreHeading.FontWeight = FontWeights.Bold;
        foreach (var element in new FrameworkElement[] { JukeboxBrowsePanelHeading, JukeboxBrowseHeadingPlaque, JukeboxNeonBrowseBranch, JukeboxBrowseNavigationFrame,
            JukeboxQueueHeadingText, JukeboxQueueHeadingPlaque })
            element.Margin = new Thickness(0, 0, 0, 8);
        Button[] neonChips = [JukeboxNeonRockButton, JukeboxNeonPopButton, JukeboxNeonDanceButton, JukeboxNeonRnbButton, JukeboxNeonHipHopButton,
            JukeboxNeonCountryButton, JukeboxNeon80sButton, JukeboxNeon90sButton, JukeboxNeon00sButton, JukeboxNeonAllGenresButton];
        string[] neonTags = ["genre:rock", "genre:pop", "genre:dance", "genre:rnb", "genre:hiphop", "genre:country", "decade:1980", "decade:1990", "decade:2000", "all"];
        string[] neonCaptions = ["ROCK", "POP", "DANCE", "R&B", "HIP-HOP", "COUNTRY", "80s", "90s", "00s", "ALL GENRES"];
        for (var index = 0; index < neonChips.Length; index++)
        {
            neonChips[index].Tag = neonTags[index];
            neonChips[index].Content = neonCaptions[index];
            neonChips[index].Margin = new Thickness(0, 0, 4, 4);
        }
        JukeboxNeonPlaylistList.MaxHeight = 110;
        JukeboxNeonPlaylistList.ItemsSource = PlaylistNames;
        JukeboxNeonBrowseBranch.Children.Add(Column(Hint(JukeboxNeonSearchBox, new TextBlock { Text = "SEARCH SONGS, ARTISTS, ALBUMS" }),
            Fill(new WrapPanel { Margin = new Thickness(0, 6, 0, 0) }, neonChips),
            Fill(new UniformGrid { Columns = 2 }, JukeboxNeonSongsViewButton, JukeboxNeonAlbumsViewButton), JukeboxNeonAlphabeticalBrowseButton, JukeboxNeonPlaylistList));
        JukeboxBrowseNavigationFrame.Child = Fill(new UniformGrid { Columns = 3 }, JukeboxAlphabeticalBrowseButton, JukeboxGenreBrowseButton, JukeboxPlaylistsBrowseButton);
        JukeboxLetterFilterScroller.Content = Fill(JukeboxLetterFilters, JukeboxAllTracksButton);
        JukeboxAllTracksButton.Tag = "ALL";
        JukeboxGenreFilterScroller.Content = JukeboxGenreFilters;
        JukeboxPlaylistFilterScroller.Content = Column(JukeboxPlaylistEmptyText, JukeboxPlaylistFilters);
        JukeboxLetterFilterScroller.VerticalScrollBarVisibility = JukeboxGenreFilterScroller.VerticalScrollBarVisibility =
            JukeboxPlaylistFilterScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        JukeboxPlaylistEmptyText.Text = "No saved playlists yet. Build a queue, then convert it to a playlist.";
        JukeboxPlaylistEmptyText.TextWrapping = TextWrapping.Wrap;
        JukeboxPlaylistEmptyText.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxBrowseMutedBrush");

        // Centre panel: header (title, Songs/Albums, search) in row 0; lists, paging, empty library and player in rows 1 and 2
        // (the skins swap them); the Neon lower console in row 2; the album detail over rows 1-2.
        JukeboxCentrePanel.Child = Fill(Define(new Grid(), [JukeboxCentreHeaderRow, JukeboxCentrePrimaryRow, JukeboxCentreSecondaryRow]),
            JukeboxCentreHeader, At(JukeboxNeonLowerConsoleFrame, 2), At(JukeboxLibraryList, 1), At(JukeboxAlbumList, 1), At(JukeboxPagingPanel, 1),
            At(JukeboxEmptyLibraryPanel, 1), At(JukeboxNowPlayingBorder, 2), At(JukeboxAlbumDetailPanel, 1, 0, 2));
        Fill(Lines(JukeboxCentreHeader, [], auto, star, auto), Fill(JukeboxCentreTitlePanel, JukeboxCentreHeading, JukeboxLibrarySummary,
            Fill(JukeboxBrowseModeButtonRow, JukeboxSongsViewButton, JukeboxAlbumsViewButton)), At(JukeboxHeroSearchPanel, 0, 1), At(JukeboxAddSelectionButton, 0, 2));
        JukeboxBrowseModeButtonRow.Orientation = Orientation.Horizontal;
        JukeboxHeroSearchPanel.Padding = new Thickness(8, 5, 8, 5);
        JukeboxHeroSearchPanel.CornerRadius = new CornerRadius(18);
        JukeboxHeroSearchPanel.VerticalAlignment = JukeboxAddSelectionButton.VerticalAlignment = VerticalAlignment.Center;
        JukeboxHeroSearchPanel.SetResourceReference(Border.BackgroundProperty, "JukeboxRaisedBrush");
        JukeboxHeroSearchPanel.Child = Fill(Lines(new Grid(), [], star, star), Hint(JukeboxArtistSearchBox, new TextBlock { Text = "SEARCH BY ARTIST" }),
            At(Hint(JukeboxTitleSearchBox, JukeboxTitleSearchPlaceholder), 0, 1));
        JukeboxAddSelectionButton.Margin = new Thickness(10, 0, 0, 0);
        foreach (var list in new[] { JukeboxLibraryList, JukeboxAlbumList, JukeboxAlbumTrackList, JukeboxQueueList, JukeboxNeonPlaylistList })
        {
            list.Background = Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            list.SetResourceReference(ForegroundProperty, list == JukeboxQueueList ? "JukeboxQueueTextBrush" : "JukeboxTextBrush");
        }
        JukeboxLibraryList.ItemsSource = JukeboxMedia;
        JukeboxAlbumList.ItemsSource = JukeboxAlbums;
        JukeboxPagingPanel.Child = Fill(Lines(new Grid(), [], auto, star, auto), JukeboxPreviousPageButton, At(JukeboxPageSummary, 0, 1), At(JukeboxNextPageButton, 0, 2));
        JukeboxPageSummary.HorizontalAlignment = JukeboxEmptyLibraryPanel.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxPageSummary.VerticalAlignment = JukeboxEmptyLibraryPanel.VerticalAlignment = VerticalAlignment.Center;
        JukeboxEmptyLibraryPanel.Padding = new Thickness(24);
        JukeboxEmptyLibraryPanel.SetResourceReference(Border.BackgroundProperty, "JukeboxRaisedBrush");
        JukeboxEmptyLibraryPanel.Child = Column(new TextBlock { Text = "YOUR JUKEBOX IS EMPTY", FontSize = 18, FontWeight = FontWeights.Bold },
            new TextBlock { Text = "Add a music folder to fill the cabinet with records." }, JukeboxEmptyAddFolderButton);

        JukeboxAlbumDetailPanel.Padding = new Thickness(12);
        JukeboxAlbumDetailPanel.SetResourceReference(Border.BackgroundProperty, "JukeboxPanelBrush");
        JukeboxAlbumDetailArtwork.Height = 180;
        JukeboxAlbumDetailArtwork.Stretch = JukeboxNowPlayingImage.Stretch = JukeboxUpNextImage.Stretch = Stretch.UniformToFill;
        JukeboxAlbumDetailTitle.FontSize = 20;
        JukeboxAlbumDetailTitle.FontWeight = FontWeights.Bold;
        JukeboxAlbumDetailTitle.TextWrapping = TextWrapping.Wrap;
        var albumText = Column(JukeboxAlbumDetailTitle, JukeboxAlbumDetailArtist, JukeboxAlbumDetailSummary,
            Fill(new WrapPanel(), JukeboxAddAlbumButton, JukeboxChooseAlbumArtworkButton, JukeboxRestoreAlbumArtworkButton, JukeboxCloseAlbumButton));
        albumText.Margin = new Thickness(14, 0, 0, 0);
        JukeboxAlbumTrackList.DisplayMemberPath = nameof(JukeboxTrackCard.Title);
        JukeboxAlbumTrackList.ItemsSource = JukeboxAlbumTracks;
        JukeboxAlbumDetailPanel.Child = Fill(Lines(new Grid(), [auto, star], new(180), star), JukeboxAlbumDetailArtwork, At(albumText, 0, 1),
            At(JukeboxAlbumTrackList, 1, 0, 1, 2));

        // Neon lower console: the volume bar above the carousel and the A-Z keypad below it (keys come from ConnectLayoutEvents).
        Fill(JukeboxNeonLowerConsoleFrame, JukeboxNeonVolumeBar, Lines(JukeboxNeonKeypadPanel, [star, star, star]));
        JukeboxNeonVolumeBar.VerticalAlignment = VerticalAlignment.Top;
        JukeboxNeonKeypadPanel.VerticalAlignment = VerticalAlignment.Bottom;
        JukeboxNeonVolumeBar.Background = Paint("#050811");
        JukeboxNeonVolumeBar.Padding = new Thickness(12, 0, 12, 0);
        JukeboxNeonVolumeSlider.VerticalAlignment = VerticalAlignment.Center;
        JukeboxNeonVolumeBar.Child = Fill(Lines(new Grid(), [], auto, star), Caption("VOLUME  ", "#00D8FF"), At(JukeboxNeonVolumeSlider, 0, 1));

        // Now playing: the three player frames behind the generic and the Neon contents.
        JukeboxNowPlayingBorder.Child = Fill(new Grid(), JukeboxClassicPlayerFrame, JukeboxNeonPlayerFrame, JukeboxGenericPlayerFrame,
            JukeboxNeonNowPlayingContent, JukeboxNowPlayingContent);
        foreach (var frame in new[] { JukeboxClassicPlayerFrame, JukeboxNeonPlayerFrame, JukeboxGenericPlayerFrame })
        {
            frame.CornerRadius = new CornerRadius(12);
            frame.BorderThickness = new Thickness(2);
        }
        JukeboxClassicPlayerFrame.Background = Paint("#E6120A08");
        JukeboxClassicPlayerFrame.SetResourceReference(Border.BorderBrushProperty, "ClassicHeaderChromeBrush");
        JukeboxNeonPlayerFrame.Background = Paint("#E6050811");
        JukeboxNeonPlayerFrame.BorderBrush = Paint("#FF2EAD");
        JukeboxNeonPlayerFrame.Effect = JukeboxNeonPlayerGlowEffect;
        JukeboxNeonPlayerGlowEffect.Color = ParseSkinColor("#FF2EAD");
        JukeboxNeonPlayerGlowEffect.BlurRadius = 24;
        JukeboxNeonPlayerGlowEffect.ShadowDepth = 0;
        JukeboxGenericPlayerFrame.SetResourceReference(Border.BackgroundProperty, "JukeboxRaisedBrush");
        JukeboxGenericPlayerFrame.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");

        JukeboxNowPlayingArtwork.Child = JukeboxNowPlayingImage;
        JukeboxNowPlayingArtwork.BorderThickness = JukeboxUpNextArtwork.BorderThickness = JukeboxUpNextFrame.BorderThickness = new Thickness(1);
        JukeboxPlaybackElapsedText.Text = JukeboxPlaybackDurationText.Text = "00:00";
        JukeboxPlaybackSlider.Margin = new Thickness(6, 0, 6, 0);
        JukeboxPlaybackSlider.Maximum = 1;
        JukeboxNowPlayingText.FontWeight = FontWeights.Bold;
        JukeboxNowPlayingText.TextTrimming = JukeboxUpNextText.TextTrimming = TextTrimming.CharacterEllipsis;
        JukeboxGenericNowPlayingLabel.FontWeight = JukeboxGenericUpNextLabel.FontWeight = FontWeights.Bold;
        JukeboxNowPlayingPlaque.HorizontalAlignment = JukeboxUpNextPlaque.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxStopButton.Margin = new Thickness(12, 0, 8, 0);
        JukeboxVolumeSlider.Maximum = 100;
        StackPanel nowPlayingInfo = Column(JukeboxNowPlayingPlaque, JukeboxGenericNowPlayingLabel, JukeboxNowPlayingText, JukeboxNowPlayingArtistText,
                Fill(Lines(new Grid(), [], auto, star, auto), JukeboxPlaybackElapsedText, At(JukeboxPlaybackSlider, 0, 1), At(JukeboxPlaybackDurationText, 0, 2))),
            transport = Row(JukeboxStopButton, JukeboxPlayPauseButton), volume = Column(Caption("VOLUME"), JukeboxVolumeSlider),
            upNextText = Column(JukeboxUpNextText, JukeboxUpNextArtistText);
        volume.Margin = new Thickness(12, 0, 0, 0);
        foreach (var element in new FrameworkElement[] { nowPlayingInfo, transport, volume, upNextText, JukeboxUpNextPlaque, JukeboxGenericUpNextLabel })
            element.VerticalAlignment = VerticalAlignment.Center;
        JukeboxUpNextFrame.Padding = new Thickness(8, 2, 8, 2);
        JukeboxUpNextFrame.Child = Fill(Define(new Grid(), [], JukeboxUpNextLabelColumn, new() { Width = auto }, new()),
            Fill(new Grid(), JukeboxUpNextPlaque, JukeboxGenericUpNextLabel), At(JukeboxUpNextArtwork, 0, 1), At(upNextText, 0, 2));
        JukeboxUpNextArtwork.Margin = new Thickness(0, 0, 8, 0);
        JukeboxUpNextArtwork.Child = Fill(new Grid(), Fill(JukeboxUpNextFallback, JukeboxUpNextFallbackDisc), JukeboxUpNextImage);
        JukeboxUpNextFallbackDisc.Margin = new Thickness(3);
        JukeboxUpNextFallbackDisc.StrokeThickness = 1.5;
        Fill(Define(JukeboxNowPlayingContent, [JukeboxPlayerMainRow, JukeboxPlayerGapRow, JukeboxPlayerNextRow], new() { Width = auto }, new(),
                new() { Width = auto }, JukeboxVolumeColumn),
            JukeboxNowPlayingArtwork, At(nowPlayingInfo, 0, 1), At(transport, 0, 2), At(volume, 0, 3), At(JukeboxUpNextFrame, 2, 0, 1, 4));

        // Neon player: its artwork and title follow the generic player's; equalizer bars for MainWindow.Advanced.cs.
        JukeboxNeonArtworkColumn.Width = auto;
        JukeboxNeonNowPlayingArtwork.VerticalAlignment = VerticalAlignment.Top;
        JukeboxNeonNowPlayingArtwork.BorderThickness = new Thickness(2);
        JukeboxNeonNowPlayingArtwork.BorderBrush = Paint("#00D8FF");
        var neonArtwork = new Image { Stretch = Stretch.UniformToFill };
        BindHost(neonArtwork, Image.SourceProperty, JukeboxNowPlayingImage, nameof(Image.Source));
        JukeboxNeonNowPlayingArtwork.Child = neonArtwork;
        JukeboxNeonEqualizerBars.Rows = 1;
        JukeboxNeonEqualizerBars.Height = 40;
        var barFill = new LinearGradientBrush(ParseSkinColor("#FF2EAD"), ParseSkinColor("#00D8FF"), 90);
        for (var index = 0; index < 16; index++)
            JukeboxNeonEqualizerBars.Children.Add(new Rectangle { Fill = barFill, Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Bottom });
        var neonTransport = Row(JukeboxNeonShuffleToggle, JukeboxNeonStopButton, JukeboxNeonPlayPauseButton, JukeboxNeonPlayNextButton, JukeboxNeonRepeatToggle);
        var neonInfo = Column(Caption("NOW PLAYING", "#FF2EAD"), Echo(JukeboxNowPlayingText, 20), Echo(JukeboxNowPlayingArtistText, 12),
            JukeboxNeonNowPlayingAlbumText, JukeboxNeonNowPlayingGenreText, JukeboxNeonEqualizerBars, JukeboxNeonPlaybackSlider, JukeboxPlaybackTimeText,
            neonTransport);
        neonInfo.Margin = new Thickness(14, 0, 0, 0);
        BindHost(JukeboxPlaybackTimeText, TextBlock.TextProperty, PlaybackTimeText, nameof(TextBlock.Text));
        JukeboxNeonNowPlayingContent.Children.Add(Fill(Define(JukeboxNeonPlayerBodyGrid, [], JukeboxNeonArtworkColumn, new()),
            JukeboxNeonNowPlayingArtwork, At(neonInfo, 0, 1)));

        // Queue panel: heading and status on top, the list, then toggles, queue actions and the playlist actions at the bottom.
        JukeboxQueuePanel.SetResourceReference(TextElement.ForegroundProperty, "JukeboxQueueTextBrush");
        JukeboxQueueSaveStatusText.FontSize = JukeboxEngineStatus.FontSize = JukeboxQueueSummary.FontSize = JukeboxPlaylistEditorStatusText.FontSize = 10;
        JukeboxQueueSaveStatusText.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxQueueMutedBrush");
        JukeboxQueueSummary.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxQueueMutedBrush");
        JukeboxEngineStatus.FontWeight = JukeboxEditingPlaylistNameText.FontWeight = FontWeights.Bold;
        JukeboxPlaylistEditorStatusText.TextWrapping = TextWrapping.Wrap;
        foreach (var panel in new[] { JukeboxPlaylistEditBanner, JukeboxPlaylistNameEditor })
        {
            panel.Visibility = Visibility.Collapsed;
            panel.Padding = new Thickness(8);
            panel.Margin = new Thickness(0, 6, 0, 0);
            panel.SetResourceReference(Border.BackgroundProperty, "JukeboxRaisedBrush");
        }
        JukeboxPlaylistEditBanner.Child = Column(Caption("EDITING PLAYLIST"), JukeboxEditingPlaylistNameText, JukeboxCancelPlaylistEditButton);
        JukeboxPlaylistNameEditor.Child = Column(Caption("PLAYLIST NAME"), JukeboxPlaylistNameBox, JukeboxPlaylistEditorStatusText,
            Fill(new UniformGrid { Columns = 2 }, JukeboxSavePlaylistButton, JukeboxCancelPlaylistButton));
        JukeboxQueueList.ItemsSource = JukeboxQueueItems;
        JukeboxQueueList.SetResourceReference(ItemsControl.ItemTemplateProperty, "JukeboxStandardQueueTemplate");
        Fill(Lines(JukeboxQueueActionsGrid, [auto, new(6), auto], star, new(6), star), JukeboxPlayNextButton, At(JukeboxRemoveQueueButton, 0, 2),
            At(JukeboxMoveQueueUpButton, 2, 0), At(JukeboxClearQueueButton, 2, 2));
        JukeboxQueuePanel.Child = Docked(
            [JukeboxQueueHeadingText, JukeboxQueueHeadingPlaque, JukeboxQueueSaveStatusText, JukeboxEngineStatus, JukeboxPlaylistEditBanner],
            [Fill(JukeboxQueuePlaylistActions, JukeboxCreatePlaylistButton, JukeboxPlaylistNameEditor), JukeboxQueueActionsGrid,
             Fill(new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 6) }, JukeboxRepeatToggle, JukeboxShuffleToggle), JukeboxQueueSummary],
            JukeboxQueueList);

        // Walnut footer console: now playing, transport and volume under the three columns.
        JukeboxWalnutFooterConsole.Margin = new Thickness(0, 10, 0, 0);
        JukeboxWalnutFooterConsole.Padding = new Thickness(16, 10, 16, 10);
        JukeboxWalnutFooterConsole.CornerRadius = new CornerRadius(18);
        JukeboxWalnutFooterConsole.BorderThickness = new Thickness(3);
        JukeboxWalnutFooterConsole.SetResourceReference(Border.BackgroundProperty, "WalnutWoodBrush");
        JukeboxWalnutFooterConsole.SetResourceReference(Border.BorderBrushProperty, "WalnutBrassBrush");
        JukeboxWalnutFooterConsole.SetValue(TextElement.ForegroundProperty, Paint("#FFF1D1"));
        var walnutTransport = Row(JukeboxWalnutShuffleToggle, JukeboxWalnutStopButton, JukeboxWalnutPlayPauseButton, JukeboxWalnutPlayNextButton, JukeboxWalnutRepeatToggle);
        walnutTransport.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxWalnutVolumeSlider.Maximum = JukeboxNeonVolumeSlider.Maximum = 100;
        StackPanel[] walnutParts = [Column(Caption("NOW PLAYING"), Echo(JukeboxNowPlayingText, 16), Echo(JukeboxNowPlayingArtistText, 11)),
            Column(walnutTransport, JukeboxWalnutPlaybackSlider), Column(Caption("VOLUME"), JukeboxWalnutVolumeSlider)];
        var walnutConsole = Define(new Grid(), [], JukeboxWalnutNowPlayingColumn, new(), JukeboxWalnutVolumeColumn);
        for (var index = 0; index < walnutParts.Length; index++)
        {
            walnutParts[index].VerticalAlignment = VerticalAlignment.Center;
            walnutParts[index].Margin = new Thickness(8, 0, 8, 0);
            walnutConsole.Children.Add(At(walnutParts[index], 0, index));
        }
        JukeboxWalnutFooterConsole.Child = walnutConsole;

        // Buttons no skin code styles take the shared jukebox button style; small gaps between transport and toggle controls.
        foreach (var button in neonChips.Concat([JukeboxNeonSongsViewButton, JukeboxNeonAlbumsViewButton, JukeboxNeonAlphabeticalBrowseButton, JukeboxNeonSkinGearButton,
            JukeboxWalnutSkinGearButton, JukeboxHeaderPodcastsModeButton, JukeboxEmptyAddFolderButton, JukeboxAddAlbumButton, JukeboxChooseAlbumArtworkButton,
            JukeboxRestoreAlbumArtworkButton, JukeboxCloseAlbumButton, JukeboxSavePlaylistButton, JukeboxCancelPlaylistButton, JukeboxCancelPlaylistEditButton,
            JukeboxNeonStopButton, JukeboxNeonPlayPauseButton, JukeboxNeonPlayNextButton, JukeboxWalnutStopButton, JukeboxWalnutPlayPauseButton, JukeboxWalnutPlayNextButton]))
            button.SetResourceReference(StyleProperty, "JukeboxButton");
        foreach (var control in walnutTransport.Children.OfType<Control>().Concat(neonTransport.Children.OfType<Control>())
            .Concat([JukeboxSongsViewButton, JukeboxAlbumsViewButton, JukeboxLightingToggle, JukeboxNeonLightingToggle, JukeboxWalnutLightingToggle,
                JukeboxAddAlbumButton, JukeboxChooseAlbumArtworkButton, JukeboxRestoreAlbumArtworkButton, JukeboxCloseAlbumButton]))
            control.Margin = new Thickness(0, 4, 6, 4);
        foreach (var button in new[] { JukeboxEditPlaylistButton, JukeboxAddPlaylistToQueueButton, JukeboxAddFolderButton, JukeboxManageFoldersButton,
            JukeboxCreatePlaylistButton, JukeboxEmptyAddFolderButton, JukeboxNeonAlphabeticalBrowseButton })
            button.Margin = new Thickness(0, 6, 0, 0);

        // Captions the code does not set itself.
        foreach (var (control, caption) in new (ContentControl, string)[]
        {
            (JukeboxModeButton, "JUKEBOX MODE"), (IptvModeButton, "IPTV"), (RadioModeButton, "RADIO"), (PodcastsModeButton, "PODCASTS"),
            (ReturnWindowButton, "RETURN TO WINDOW"), (QuickSetupButton, "QUICK SETUP"), (RefreshFoldersButton, "Rescan"), (ManageFoldersButton, "Folders"),
            (ShowMissingCheckBox, "Show missing"), (KaraokeKeyDownButton, "Key −"), (KaraokeKeyUpButton, "Key +"), (KaraokeTempoDownButton, "Tempo −"),
            (KaraokeTempoUpButton, "Tempo +"), (KaraokeResetSoundButton, "Reset"), (PlayPauseButton, "Play / Pause"), (StopButton, "Stop"),
            (OpenFileButton, "Open file"), (StageScreenButton, "OPEN TV ↗"), (RefreshAudioDevicesButton, "Refresh outputs"), (PlayNextButton, "Play next"),
            (RemoveQueueButton, "Remove"), (MoveQueueUpButton, "Up"), (MoveQueueDownButton, "Down"), (ClearQueueButton, "Clear"),
            (SavePlaylistButton, "Save playlist"), (LoadPlaylistButton, "Load playlist"), (JukeboxHeaderPodcastsModeButton, "PODCASTS"),
            (JukeboxLightingToggle, "LIGHT SHOW"), (JukeboxNeonLightingToggle, "LIGHT SHOW"), (JukeboxWalnutLightingToggle, "LIGHT SHOW"),
            (JukeboxNeonSongsViewButton, "SONGS"), (JukeboxNeonAlbumsViewButton, "ALBUMS"), (JukeboxNeonAlphabeticalBrowseButton, "A–Z INDEX"),
            (JukeboxBrowseHeadingPlaque, "BROWSE"), (JukeboxAlphabeticalBrowseButton, "A–Z"), (JukeboxGenreBrowseButton, "GENRE"),
            (JukeboxPlaylistsBrowseButton, "PLAYLISTS"), (JukeboxEditPlaylistButton, "EDIT PLAYLIST"), (JukeboxAddPlaylistToQueueButton, "ADD PLAYLIST TO QUEUE"),
            (JukeboxAddFolderButton, "ADD MUSIC FOLDER"), (JukeboxManageFoldersButton, "MANAGE FOLDERS"), (JukeboxSongsViewButton, "SONGS"),
            (JukeboxAlbumsViewButton, "ALBUMS"), (JukeboxAddSelectionButton, "ADD THIS PAGE"), (JukeboxCloseAlbumButton, "CLOSE ALBUM"),
            (JukeboxAddAlbumButton, "ADD WHOLE ALBUM"), (JukeboxChooseAlbumArtworkButton, "CHOOSE ARTWORK"), (JukeboxRestoreAlbumArtworkButton, "RESTORE ARTWORK"),
            (JukeboxEmptyAddFolderButton, "ADD MUSIC FOLDER"), (JukeboxNeonShuffleToggle, "SHUFFLE"), (JukeboxNeonStopButton, "■"),
            (JukeboxNeonPlayPauseButton, "▶ ❚❚"), (JukeboxNeonPlayNextButton, "⏭"), (JukeboxNeonRepeatToggle, "REPEAT"), (JukeboxNowPlayingPlaque, "NOW PLAYING"),
            (JukeboxStopButton, "■"), (JukeboxUpNextPlaque, "UP NEXT"), (JukeboxQueueHeadingPlaque, "YOUR SELECTIONS"), (JukeboxRepeatToggle, "REPEAT"),
            (JukeboxShuffleToggle, "SHUFFLE"), (JukeboxRemoveQueueButton, "REMOVE"), (JukeboxMoveQueueUpButton, "MOVE UP"), (JukeboxSavePlaylistButton, "SAVE"),
            (JukeboxCancelPlaylistButton, "CANCEL"), (JukeboxCancelPlaylistEditButton, "CANCEL EDIT"), (JukeboxWalnutShuffleToggle, "SHUFFLE"),
            (JukeboxWalnutStopButton, "■"), (JukeboxWalnutPlayNextButton, "⏭"), (JukeboxWalnutRepeatToggle, "REPEAT")
        })
            control.Content = caption;
        JukeboxGenericNowPlayingLabel.Text = "NOW PLAYING";
        JukeboxGenericUpNextLabel.Text = "UP NEXT";
        foreach (var button in new[] { JukeboxStopButton, JukeboxNeonStopButton, JukeboxWalnutStopButton })
            button.ToolTip = "Stop";
        JukeboxNeonPlayNextButton.ToolTip = JukeboxWalnutPlayNextButton.ToolTip = "Play next";
        QuickSetupButton.ToolTip = "Add a folder, test the output and pick a mode";

        // Lists no code fills, and the second copies of jukebox controls, which follow the first.
        LibraryList.ItemsSource = VisibleMedia;
        QueueList.ItemsSource = QueueItems;
        PlaylistSelector.ItemsSource = PlaylistNames;
        AudioDeviceSelector.ItemsSource = AudioDevices;
        foreach (var (copy, source) in new[] { (JukeboxNeonShuffleToggle, JukeboxShuffleToggle), (JukeboxWalnutShuffleToggle, JukeboxShuffleToggle),
            (JukeboxNeonRepeatToggle, JukeboxRepeatToggle), (JukeboxWalnutRepeatToggle, JukeboxRepeatToggle) })
            BindHost(copy, ToggleButton.IsCheckedProperty, source, nameof(ToggleButton.IsChecked), BindingMode.TwoWay);
        foreach (var slider in new[] { JukeboxNeonPlaybackSlider, JukeboxWalnutPlaybackSlider })
        {
            BindHost(slider, RangeBase.MaximumProperty, JukeboxPlaybackSlider, nameof(Slider.Maximum));
            BindHost(slider, RangeBase.ValueProperty, JukeboxPlaybackSlider, nameof(Slider.Value), BindingMode.TwoWay);
        }
        foreach (var slider in new[] { JukeboxVolumeSlider, JukeboxNeonVolumeSlider, JukeboxWalnutVolumeSlider })
            BindHost(slider, RangeBase.ValueProperty, VolumeSlider, nameof(Slider.Value), BindingMode.TwoWay);

        ConnectLayoutEvents();

        // Children ConnectLayoutEvents generated: six letter ranges after "ALL", and the Neon keypad in three rows of nine.
        string[] letterRanges = ["A-E", "F-J", "K-O", "P-T", "U-Z", "OTHER"];
        var letterButtons = JukeboxLetterFilters.Children.OfType<Button>().Skip(1).ToArray();
        for (var index = 0; index < letterButtons.Length; index++)
        {
            letterButtons[index].Tag = letterRanges[index];
            letterButtons[index].Content = index < 5 ? letterRanges[index].Replace("-", " – ") : "# OTHER";
        }
        var keys = JukeboxNeonKeypadPanel.Children.OfType<Button>().ToArray();
        JukeboxNeonKeypadPanel.Children.Clear();
        for (var index = 0; index < keys.Length; index++)
        {
            if (index % 9 == 0)
                JukeboxNeonKeypadPanel.Children.Add(At(new UniformGrid { Rows = 1 }, index / 9));
            keys[index].Tag = index < 26 ? $"letter:{(char)('A' + index)}" : "clear";
            keys[index].Content = index < 26 ? ((char)('A' + index)).ToString() : "CLEAR";
            keys[index].Margin = new Thickness(2);
            keys[index].SetResourceReference(StyleProperty, "NeonHeaderModeButton");
            ((UniformGrid)JukeboxNeonKeypadPanel.Children[index / 9]).Children.Add(keys[index]);
        }
    }
}
