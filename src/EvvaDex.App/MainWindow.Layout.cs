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
    /// Builds the window from the control fields of MainWindow.NamedControls.cs (there is no MainWindow.xaml): places them,
    /// sets the lists, wires the handlers and tags the children ConnectLayoutEvents generates.
    /// Sizes and colours that the skin code sets whenever it runs are left to it.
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
            Define(grid, [.. rows.Select(height => new RowDefinition { Height = height })], [.. columns.Select(width => new ColumnDefinition { Width = width })]);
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
        static SolidColorBrush Paint(string colour) => new(ParseSkinColor(colour));
        // A colour is "#hex"; any other name is a resource key, looked up like a DynamicResource.
        static void Tint(FrameworkElement element, DependencyProperty property, string? colour)
        {
            if (colour?.StartsWith('#') == true)
                element.SetValue(property, Paint(colour));
            else if (colour is not null)
                element.SetResourceReference(property, colour);
        }
        static Border Frame(Border border, UIElement? child, string? fill, string? stroke = null, double thickness = 0, double radius = 0, double padding = 0)
        {
            Tint(border, Border.BackgroundProperty, fill);
            Tint(border, Border.BorderBrushProperty, stroke);
            border.BorderThickness = new Thickness(thickness);
            border.CornerRadius = new CornerRadius(radius);
            border.Padding = new Thickness(padding);
            if (child is not null)
                border.Child = child;
            return border;
        }
        static TextBlock Caption(string text, string? colour = null)
        {
            var caption = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            Tint(caption, TextBlock.ForegroundProperty, colour);
            return caption;
        }
        static Grid Hint(TextBox box, TextBlock hint)
        {
            hint.IsHitTestVisible = false;
            hint.Foreground = Brushes.Gray;
            hint.VerticalAlignment = box.VerticalContentAlignment = VerticalAlignment.Center;
            hint.Margin = new Thickness(6, 0, 6, 0);
            box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            return Fill(new Grid { Margin = new Thickness(3, 0, 3, 0) }, box, hint);
        }
        // A second read-out of a jukebox text, for the skins that show it in another place.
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
        // Arch lights: a halo and a face path per side, six chase canvases (named for FindName in MainWindow.Iptv.cs), beat flashes.
        Canvas ArchLights(Viewbox box, string prefix, Canvas[] stages, string[] colours, WpfPath[] halos, WpfPath[] faces, params WpfPath[] flashes)
        {
            var canvas = new Canvas { Width = 400, Height = 320 };
            for (var side = 0; side < 2; side++)
                Fill(canvas, Stroke(halos[side], Arch(0, 1, side == 1), colours[side], 18), Stroke(faces[side], Arch(0, 1, side == 1), colours[side], 5));
            for (var index = 0; index < stages.Length; index++)
            {
                for (var side = 0; side < 2; side++)
                    stages[index].Children.Add(Stroke(new WpfPath(), Arch(index / 6d, (index + 1) / 6d, side == 1), colours[side], 6, 1));
                stages[index].Opacity = 0;
                canvas.Children.Add(stages[index]);
                RegisterName(prefix + index, stages[index]);
            }
            for (var index = 0; index < flashes.Length; index++)
                canvas.Children.Add(Stroke(flashes[index], flashes.Length == 1 ? Arch(0, 1, false) + " " + Arch(0, 1, true) : Arch(0, 1, index == 1), "#FFF8E8", 10));
            box.Child = canvas;
            box.Stretch = Stretch.Fill;
            box.IsHitTestVisible = false;
            return canvas;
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
        Content = Fill(Lines(MainLayoutGrid, [auto, new(22), star, new(16), auto]), StandardHeader, At(StandardModeView, 2), At(JukeboxModeView, 2),
            At(IptvHost, 2), At(RadioHost, 2), At(PodcastsHost, 2), At(MediaPlayerScroll, 2), At(KaraokeHostScroll, 2), At(StandardFooter, 4));
        MainLayoutGrid.Margin = new Thickness(26);
        MediaPlayerScroll.Content = MediaPlayerHost;
        KaraokeHostScroll.Content = KaraokeHost;
        MediaPlayerScroll.VerticalScrollBarVisibility = KaraokeHostScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var modeButtons = Row(MediaModeButton, JukeboxModeButton, KaraokeModeButton, IptvModeButton, RadioModeButton, PodcastsModeButton);
        modeButtons.HorizontalAlignment = HorizontalAlignment.Center;
        Fill(Lines(StandardHeader, [], auto, star, auto), Row(Frame(ProductBrandBadge, ProductBrandGlyph, null, radius: 10), Column(ProductNameText, ProductTagline)),
            At(modeButtons, 0, 1), At(Row(LicenceButton, ReturnWindowButton), 0, 2));
        foreach (var button in modeButtons.Children.OfType<Button>().Append(LicenceButton).Append(ReturnWindowButton))
        {
            button.Margin = new Thickness(4, 0, 4, 0);
            button.Padding = new Thickness(14, 8, 14, 8);
        }
        ProductBrandBadge.Width = ProductBrandBadge.Height = 42;
        ProductBrandBadge.Margin = new Thickness(0, 0, 12, 0);
        ProductBrandGlyph.FontSize = ProductNameText.FontSize = 22;
        ProductBrandGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        ProductBrandGlyph.VerticalAlignment = VerticalAlignment.Center;
        ProductNameText.Text = "EvvaDex";
        Fill(Lines(StandardFooter, [], star, auto, auto), StatusText, At(PoweredByText, 0, 1), At(QuickSetupButton, 0, 2));
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
        PoweredByText.Text = "Powered by LibVLC";
        PoweredByText.Margin = new Thickness(16, 0, 16, 0);

        // Standard mode view: always collapsed by SetMode. Its controls are the masters the hosts bind to, and
        // StandardPreviewHost's child is the shared video preview the hosts borrow.
        foreach (var (tag, caption) in new[] { ("All", "All media"), ("Audio", "Music"), ("Video", "Video"), ("Karaoke", "Karaoke") })
            LibraryKindFilter.Items.Add(new ComboBoxItem { Tag = tag, Content = caption });
        LibraryKindFilter.SelectedIndex = 0;
        StandardPreviewHost.Child = Fill(new Grid { Background = Brushes.Black }, MediaAmbientBackground, MediaNowArtwork, VideoOutput,
            Fill(EmptyStage, EmptyStageGlyph, EmptyStageTitle, EmptyStageMessage));
        EmptyStage.HorizontalAlignment = EmptyStageGlyph.HorizontalAlignment = EmptyStageTitle.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyStage.VerticalAlignment = VerticalAlignment.Center;
        EmptyStageGlyph.Text = "▶";
        EmptyStageGlyph.FontSize = 66;
        EmptyStageTitle.Text = "Nothing playing";
        EmptyStageTitle.FontSize = 20;
        EmptyStageMessage.Text = "Choose something from your library to start.";
        KaraokeSoundControlsPanel.Child = Column(KaraokeSoundControlHint, Row(KaraokeKeyDownButton, KaraokeKeyValueText, KaraokeKeyUpButton),
            Row(KaraokeTempoDownButton, KaraokeTempoValueText, KaraokeTempoUpButton), KaraokeResetSoundButton);
        Fill(SingerPanel, Caption("SINGER"), SingerNameBox);
        StageScreenButton.Content = "OPEN TV ↗";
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
            Source = new Uri("pack://application:,,,/EvvaDex;component/JukeboxResources.xaml", UriKind.Absolute)
        });
        JukeboxModeView.SetResourceReference(TextElement.ForegroundProperty, "JukeboxTextBrush");
        JukeboxModeView.Children.Add(Fill(JukeboxSkinCanvas, JukeboxClassicOuterBackdrop, Frame(JukeboxAmbientGlow, null, "JukeboxShellBrush", radius: 40),
            Frame(JukeboxShellBorder, JukeboxShellContentGrid, null), JukeboxClassicArchOverlay, JukeboxClassicCrownOverlay));
        JukeboxClassicOuterBackdrop.Background = new LinearGradientBrush(ParseSkinColor("#3A0E09"), ParseSkinColor("#070303"), 90);
        JukeboxClassicOuterBackdrop.Children.Add(JukeboxClassicBackdropMask);
        JukeboxClassicBackdropMask.Stretch = Stretch.Fill;
        JukeboxClassicBackdropMask.Child = new WpfPath { Data = Geometry.Parse(Arch(0, 1, false) + " L" + Arch(1, 0, true)[1..] + " Z"), Fill = Paint("#99000000") };
        JukeboxAmbientGlow.Effect = JukeboxAmbientShadow;
        JukeboxAmbientShadow.BlurRadius = 60;
        ArchLights(JukeboxClassicArchOverlay, "JukeboxClassicChaseStage", [JukeboxClassicChaseStage0, JukeboxClassicChaseStage1, JukeboxClassicChaseStage2,
            JukeboxClassicChaseStage3, JukeboxClassicChaseStage4, JukeboxClassicChaseStage5], ["#FF3B24", "#FFC547"], [JukeboxClassicRedReactiveHaloPath,
            JukeboxClassicGoldReactiveHaloPath], [JukeboxClassicRedReactiveFacePath, JukeboxClassicGoldReactiveFacePath], JukeboxClassicBeatFlashPath);
        JukeboxClassicCrownOverlay.VerticalAlignment = VerticalAlignment.Top;
        JukeboxClassicCrownOverlay.IsHitTestVisible = false;
        JukeboxClassicCrownHalo.Fill = Paint("#FFC547");
        JukeboxClassicCrownOverlay.Child = Crown(JukeboxClassicCrownPulseLayer, JukeboxClassicCrownPulseScale, JukeboxClassicCrownGlowEffect, "#FFC547",
            JukeboxClassicCrownBeatBurst, JukeboxClassicCrownHalo);
        JukeboxClassicCrownPulseLayer.Width = 210;
        JukeboxClassicCrownPulseLayer.Height = 86;

        Fill(Define(JukeboxShellContentGrid, [JukeboxHeaderRow, new()]), At(Frame(JukeboxArchLayer, null, null, "JukeboxAccentBrush"), 0, 0, 2),
            At(Frame(JukeboxWalnutCabinetRail, null, null, "WalnutBrassBrush", 3, 20), 0, 0, 2), At(JukeboxLeftLightTube, 0, 0, 2),
            At(JukeboxRightLightTube, 0, 0, 2), JukeboxHeaderBorder, At(JukeboxContentGrid, 1), JukeboxCrown);
        JukeboxArchLayer.VerticalAlignment = JukeboxCrown.VerticalAlignment = VerticalAlignment.Top;
        JukeboxLeftLightTube.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxRightLightTube.HorizontalAlignment = HorizontalAlignment.Right;
        foreach (var element in new FrameworkElement[] { JukeboxArchLayer, JukeboxWalnutCabinetRail, JukeboxLeftLightTube, JukeboxRightLightTube, JukeboxCrown })
            element.IsHitTestVisible = false;
        foreach (var (tube, details, face, glow) in new[]
        {
            (JukeboxLeftLightTube, JukeboxWalnutLeftTubeDetails, JukeboxWalnutLeftTubeReactiveFace, JukeboxWalnutLeftTubeGlowEffect),
            (JukeboxRightLightTube, JukeboxWalnutRightTubeDetails, JukeboxWalnutRightTubeReactiveFace, JukeboxWalnutRightTubeGlowEffect)
        })
        {
            tube.Child = Fill(details, Frame(face, null, "#FFB524", radius: 24));
            face.Margin = new Thickness(6);
            face.Opacity = glow.Opacity = glow.ShadowDepth = 0;
            face.Effect = glow;
            glow.Color = ParseSkinColor("#FFB524");
            glow.BlurRadius = 28;
        }
        JukeboxCrown.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxCrown.Child = JukeboxCrownSymbol;
        JukeboxCrownSymbol.FontSize = 26;

        // Jukebox header: brand, mode selectors around the selected "Jukebox" plate, skin selectors and light toggles.
        JukeboxHeaderBorder.Child = Fill(new Grid(), Frame(JukeboxClassicHeaderFrame, null, "#E6100C0A", "ClassicHeaderChromeBrush", 3, 17), JukeboxHeaderLayoutGrid);
        Fill(Define(JukeboxHeaderLayoutGrid, [JukeboxHeaderTopRow, JukeboxHeaderBottomRow], JukeboxHeaderBrandColumn, JukeboxHeaderModeColumn, JukeboxHeaderSkinColumn),
            Fill(JukeboxBrandPanel, JukeboxClassicBrandLogo, JukeboxNeonBrandPanel, JukeboxBrandText, JukeboxEraText),
            At(JukeboxModePanel, 0, 1), At(Fill(JukeboxSkinPanel, JukeboxSkinPromptText, Fill(JukeboxSkinSelectorRow, JukeboxSkinSelector, JukeboxLightingToggle),
                JukeboxNeonSkinGearHost, JukeboxWalnutSkinGearHost), 0, 2));
        JukeboxBrandPanel.VerticalAlignment = JukeboxModePanel.VerticalAlignment = JukeboxSkinPanel.VerticalAlignment = VerticalAlignment.Center;
        JukeboxSkinSelectorRow.Orientation = JukeboxModeButtonRow.Orientation = JukeboxBrowseModeButtonRow.Orientation = Orientation.Horizontal;
        JukeboxClassicBrandLogo.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxClassicBrandLogo.Child = new TextBlock { Text = "EvvaDex", FontFamily = new FontFamily("Segoe Script"), Foreground = Paint("#F1D88E") };
        JukeboxNeonBrandPanel.Children.Add(new TextBlock { Text = "EvvaDex", FontSize = 28, Foreground = Paint("#00D8FF") });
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
            popup.Child = Frame(new Border(), selector, "#F0101014", padding: 8);
            selector.Width = 230;
            selector.ItemsSource = JukeboxSkins;
            BindHost(selector, Selector.SelectedItemProperty, JukeboxSkinSelector, nameof(Selector.SelectedItem), BindingMode.TwoWay);
            gear.Content = "⚙";
            gear.ToolTip = "Change the jukebox skin";
        }
        JukeboxSkinSelector.ItemsSource = JukeboxSkins;

        // Jukebox content: browse | centre | queue, the Walnut footer console below. The Neon arch comes before the centre
        // panel, so UpdateNeonArchLayering's Z-index 0 puts it behind an open album and 4 over the panel.
        Fill(Define(JukeboxContentGrid, [JukeboxMainContentRow, JukeboxWalnutFooterRow], JukeboxBrowseColumn, new() { Width = new(12) }, new(),
                new() { Width = new(12) }, JukeboxQueueColumn),
            JukeboxBrowsePanel, At(JukeboxNeonArchOverlay, 0, 2), At(JukeboxCentrePanel, 0, 2), At(JukeboxQueuePanel, 0, 4),
            At(Frame(JukeboxNeonPromoPanel, new TextBlock { Text = "NEON MIDNIGHT\nPICK A RECORD. LIGHT THE NIGHT.", Foreground = Paint("#00D8FF"),
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, "#060A14", "#FF2EAD", 1.5, 9), 0, 4),
            At(JukeboxWalnutFooterConsole, 1, 0, 1, 5));
        JukeboxNeonPromoPanel.VerticalAlignment = VerticalAlignment.Bottom;
        var neonCrown = Crown(JukeboxNeonCrownPulseLayer, JukeboxNeonCrownPulseScale, JukeboxNeonCrownGlowEffect, "#FF2EAD", JukeboxNeonCrownBeatBurst);
        neonCrown.Width = neonCrown.Height = 60;
        Canvas.SetLeft(neonCrown, 170);
        ArchLights(JukeboxNeonArchOverlay, "JukeboxNeonChaseStage", [JukeboxNeonChaseStage0, JukeboxNeonChaseStage1, JukeboxNeonChaseStage2,
            JukeboxNeonChaseStage3, JukeboxNeonChaseStage4, JukeboxNeonChaseStage5], ["#00D8FF", "#FF2EAD"], [JukeboxNeonCyanReactiveHaloPath,
            JukeboxNeonPinkReactiveHaloPath], [JukeboxNeonCyanReactiveFacePath, JukeboxNeonPinkReactiveFacePath], JukeboxNeonCyanBeatFlashPath,
            JukeboxNeonPinkBeatFlashPath).Children.Add(neonCrown);

        // Browse panel: heading or plaque, Neon search branch, A-Z / Genre / Playlists index, then playlist and folder actions.
        JukeboxBrowsePanel.SetResourceReference(TextElement.ForegroundProperty, "JukeboxBrowseTextBrush");
        JukeboxBrowsePanel.Child = Docked([JukeboxBrowsePanelHeading, JukeboxBrowseHeadingPlaque, JukeboxNeonBrowseBranch, JukeboxBrowseNavigationFrame],
            [Column(JukeboxEditPlaylistButton, JukeboxAddPlaylistToQueueButton, JukeboxAddFolderButton, JukeboxManageFoldersButton)],
            Fill(new Grid(), JukeboxLetterFilterScroller, JukeboxGenreFilterScroller, JukeboxPlaylistFilterScroller));
        foreach (var element in new FrameworkElement[] { JukeboxBrowsePanelHeading, JukeboxBrowseHeadingPlaque, JukeboxNeonBrowseBranch,
            JukeboxBrowseNavigationFrame, JukeboxQueueHeadingText, JukeboxQueueHeadingPlaque })
            element.Margin = new Thickness(0, 0, 0, 8);
        Button[] neonChips = [JukeboxNeonRockButton, JukeboxNeonPopButton, JukeboxNeonDanceButton, JukeboxNeonRnbButton, JukeboxNeonHipHopButton,
            JukeboxNeonCountryButton, JukeboxNeon80sButton, JukeboxNeon90sButton, JukeboxNeon00sButton, JukeboxNeonAllGenresButton];
        string[] neonTags = ["genre:rock", "genre:pop", "genre:dance", "genre:rnb", "genre:hiphop", "genre:country", "decade:1980", "decade:1990", "decade:2000", "all"];
        string[] neonCaptions = ["ROCK", "POP", "DANCE", "R&B", "HIP-HOP", "COUNTRY", "80s", "90s", "00s", "ALL GENRES"];
        for (var index = 0; index < neonChips.Length; index++)
        {
            neonChips[index].Tag = neonTags[index];
            neonChips[index].Content = neonCaptions[index];
        }
        JukeboxNeonPlaylistList.MaxHeight = 110;
        JukeboxNeonPlaylistList.ItemsSource = PlaylistNames;
        JukeboxNeonBrowseBranch.Children.Add(Column(JukeboxNeonSearchBox,
            Fill(new WrapPanel(), neonChips), Fill(new UniformGrid { Columns = 2 }, JukeboxNeonSongsViewButton, JukeboxNeonAlbumsViewButton),
            JukeboxNeonAlphabeticalBrowseButton, JukeboxNeonPlaylistList));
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
        Frame(JukeboxHeroSearchPanel, Fill(Lines(new Grid(), [], star, star), JukeboxArtistSearchBox,
            At(Hint(JukeboxTitleSearchBox, JukeboxTitleSearchPlaceholder), 0, 1)), "JukeboxRaisedBrush", radius: 18, padding: 5);
        JukeboxHeroSearchPanel.VerticalAlignment = JukeboxAddSelectionButton.VerticalAlignment = VerticalAlignment.Center;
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
        Frame(JukeboxEmptyLibraryPanel, Column(new TextBlock { Text = "YOUR JUKEBOX IS EMPTY", FontSize = 18 },
            new TextBlock { Text = "Add a music folder to fill the cabinet with records." }, JukeboxEmptyAddFolderButton), "JukeboxRaisedBrush", radius: 12, padding: 24);

        JukeboxAlbumDetailArtwork.Height = 180;
        JukeboxAlbumDetailArtwork.Stretch = JukeboxNowPlayingImage.Stretch = JukeboxUpNextImage.Stretch = Stretch.UniformToFill;
        JukeboxAlbumDetailTitle.FontSize = 20;
        JukeboxAlbumDetailTitle.TextWrapping = TextWrapping.Wrap;
        var albumText = Column(JukeboxAlbumDetailTitle, JukeboxAlbumDetailArtist, JukeboxAlbumDetailSummary,
            Fill(new WrapPanel(), JukeboxAddAlbumButton, JukeboxChooseAlbumArtworkButton, JukeboxRestoreAlbumArtworkButton, JukeboxCloseAlbumButton));
        albumText.Margin = new Thickness(14, 0, 0, 0);
        JukeboxAlbumTrackList.DisplayMemberPath = nameof(JukeboxTrackCard.Title);
        JukeboxAlbumTrackList.ItemsSource = JukeboxAlbumTracks;
        Frame(JukeboxAlbumDetailPanel, Fill(Lines(new Grid(), [auto, star], new(180), star), JukeboxAlbumDetailArtwork, At(albumText, 0, 1),
            At(JukeboxAlbumTrackList, 1, 0, 1, 2)), "JukeboxPanelBrush", radius: 10, padding: 12);

        // Neon lower console: the volume bar above the carousel and the A-Z keypad below it (keys come from ConnectLayoutEvents).
        Fill(JukeboxNeonLowerConsoleFrame, Frame(JukeboxNeonVolumeBar, Fill(Lines(new Grid(), [], auto, star), Caption("VOLUME  ", "#00D8FF"),
            At(JukeboxNeonVolumeSlider, 0, 1)), "#050811", "#24455B", 1, 8, 10), Lines(JukeboxNeonKeypadPanel, [star, star, star]));
        JukeboxNeonVolumeBar.VerticalAlignment = VerticalAlignment.Top;
        JukeboxNeonKeypadPanel.VerticalAlignment = VerticalAlignment.Bottom;

        // Now playing: the three player frames behind the generic and the Neon contents.
        JukeboxNowPlayingBorder.Child = Fill(new Grid(), Frame(JukeboxClassicPlayerFrame, null, "#E6120A08", "ClassicHeaderChromeBrush", 2, 12),
            Frame(JukeboxNeonPlayerFrame, null, "#E6050811", "#FF2EAD", 2, 12), Frame(JukeboxGenericPlayerFrame, null, "JukeboxRaisedBrush", "JukeboxAccentBrush", 2, 12),
            JukeboxNeonNowPlayingContent, JukeboxNowPlayingContent);
        JukeboxNeonPlayerFrame.Effect = JukeboxNeonPlayerGlowEffect;
        JukeboxNeonPlayerGlowEffect.Color = ParseSkinColor("#FF2EAD");
        JukeboxNeonPlayerGlowEffect.BlurRadius = 24;
        JukeboxNeonPlayerGlowEffect.ShadowDepth = 0;
        JukeboxPlaybackElapsedText.Text = JukeboxPlaybackDurationText.Text = "00:00";
        JukeboxPlaybackSlider.Margin = new Thickness(6, 0, 6, 0);
        JukeboxPlaybackSlider.Maximum = 1;
        JukeboxNowPlayingText.TextTrimming = JukeboxUpNextText.TextTrimming = TextTrimming.CharacterEllipsis;
        JukeboxGenericNowPlayingLabel.FontWeight = JukeboxGenericUpNextLabel.FontWeight = JukeboxNowPlayingText.FontWeight = FontWeights.Bold;
        JukeboxNowPlayingPlaque.HorizontalAlignment = JukeboxUpNextPlaque.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxStopButton.Margin = new Thickness(12, 0, 8, 0);
        JukeboxVolumeSlider.Maximum = 100;
        StackPanel nowPlayingInfo = Column(JukeboxNowPlayingPlaque, JukeboxGenericNowPlayingLabel, JukeboxNowPlayingText, JukeboxNowPlayingArtistText,
                Fill(Lines(new Grid(), [], auto, star, auto), JukeboxPlaybackElapsedText, At(JukeboxPlaybackSlider, 0, 1), At(JukeboxPlaybackDurationText, 0, 2))),
            transport = Row(JukeboxStopButton, JukeboxPlayPauseButton), volume = Column(Caption("  VOLUME"), JukeboxVolumeSlider),
            upNextText = Column(JukeboxUpNextText, JukeboxUpNextArtistText);
        foreach (var element in new FrameworkElement[] { nowPlayingInfo, transport, volume, upNextText, JukeboxUpNextPlaque, JukeboxGenericUpNextLabel })
            element.VerticalAlignment = VerticalAlignment.Center;
        Frame(JukeboxUpNextFrame, Fill(Define(new Grid(), [], JukeboxUpNextLabelColumn, new() { Width = auto }, new()),
            Fill(new Grid(), JukeboxUpNextPlaque, JukeboxGenericUpNextLabel), At(JukeboxUpNextArtwork, 0, 1), At(upNextText, 0, 2)), null, null, 1, 6, 2);
        Frame(JukeboxUpNextArtwork, Fill(new Grid(), Fill(JukeboxUpNextFallback, JukeboxUpNextFallbackDisc), JukeboxUpNextImage), null, null, 1, 4);
        JukeboxUpNextArtwork.Margin = new Thickness(0, 0, 8, 0);
        JukeboxUpNextFallbackDisc.Margin = new Thickness(3);
        Frame(JukeboxNowPlayingArtwork, JukeboxNowPlayingImage, "#241009", null, 2, 6);
        Fill(Define(JukeboxNowPlayingContent, [JukeboxPlayerMainRow, JukeboxPlayerGapRow, JukeboxPlayerNextRow], new() { Width = auto }, new(),
                new() { Width = auto }, JukeboxVolumeColumn),
            JukeboxNowPlayingArtwork, At(nowPlayingInfo, 0, 1), At(transport, 0, 2), At(volume, 0, 3), At(JukeboxUpNextFrame, 2, 0, 1, 4));

        // Neon player: artwork and title follow the generic player's; equalizer bars for MainWindow.Advanced.cs to animate.
        JukeboxNeonArtworkColumn.Width = auto;
        var neonArtwork = new Image { Stretch = Stretch.UniformToFill };
        BindHost(neonArtwork, Image.SourceProperty, JukeboxNowPlayingImage, nameof(Image.Source));
        Frame(JukeboxNeonNowPlayingArtwork, neonArtwork, "#07101A", "#00D8FF", 2, 10);
        JukeboxNeonNowPlayingArtwork.VerticalAlignment = VerticalAlignment.Top;
        JukeboxNeonEqualizerBars.Rows = 1;
        JukeboxNeonEqualizerBars.Height = 40;
        var barFill = new LinearGradientBrush(ParseSkinColor("#FF2EAD"), ParseSkinColor("#00D8FF"), 90);
        for (var index = 0; index < 16; index++)
            JukeboxNeonEqualizerBars.Children.Add(new Rectangle { Fill = barFill, Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Bottom });
        var neonTransport = Row(JukeboxNeonShuffleToggle, JukeboxNeonStopButton, JukeboxNeonPlayPauseButton, JukeboxNeonPlayNextButton, JukeboxNeonRepeatToggle);
        var neonInfo = Column(Caption("NOW PLAYING", "#FF2EAD"), Echo(JukeboxNowPlayingText, 20), Echo(JukeboxNowPlayingArtistText, 12),
            JukeboxNeonNowPlayingAlbumText, JukeboxNeonNowPlayingGenreText, JukeboxNeonEqualizerBars, JukeboxNeonPlaybackSlider, JukeboxPlaybackTimeText, neonTransport);
        neonInfo.Margin = new Thickness(14, 0, 0, 0);
        BindHost(JukeboxPlaybackTimeText, TextBlock.TextProperty, PlaybackTimeText, nameof(TextBlock.Text));
        JukeboxNeonNowPlayingContent.Children.Add(Fill(Define(JukeboxNeonPlayerBodyGrid, [], JukeboxNeonArtworkColumn, new()),
            JukeboxNeonNowPlayingArtwork, At(neonInfo, 0, 1)));

        // Queue panel: heading and status on top, the list, then the summary, toggles, queue actions and playlist actions at the bottom.
        JukeboxQueuePanel.SetResourceReference(TextElement.ForegroundProperty, "JukeboxQueueTextBrush");
        JukeboxQueueSaveStatusText.FontSize = JukeboxEngineStatus.FontSize = JukeboxQueueSummary.FontSize = JukeboxPlaylistEditorStatusText.FontSize = 10;
        JukeboxQueueSaveStatusText.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxQueueMutedBrush");
        JukeboxQueueSummary.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxQueueMutedBrush");
        JukeboxEngineStatus.FontWeight = JukeboxEditingPlaylistNameText.FontWeight = FontWeights.Bold;
        JukeboxPlaylistEditorStatusText.TextWrapping = TextWrapping.Wrap;
        Frame(JukeboxPlaylistEditBanner, Column(Caption("EDITING PLAYLIST"), JukeboxEditingPlaylistNameText, JukeboxCancelPlaylistEditButton), "JukeboxRaisedBrush", radius: 6, padding: 8);
        Frame(JukeboxPlaylistNameEditor, Column(Caption("PLAYLIST NAME"), JukeboxPlaylistNameBox, JukeboxPlaylistEditorStatusText,
            Fill(new UniformGrid { Columns = 2 }, JukeboxSavePlaylistButton, JukeboxCancelPlaylistButton)), "JukeboxRaisedBrush", radius: 6, padding: 8);
        JukeboxPlaylistEditBanner.Visibility = JukeboxPlaylistNameEditor.Visibility = JukeboxAlbumDetailPanel.Visibility = Visibility.Collapsed;
        JukeboxQueueList.ItemsSource = JukeboxQueueItems;
        JukeboxQueueList.SetResourceReference(ItemsControl.ItemTemplateProperty, "JukeboxStandardQueueTemplate");
        Fill(Lines(JukeboxQueueActionsGrid, [auto, new(6), auto], star, new(6), star), JukeboxPlayNextButton, At(JukeboxRemoveQueueButton, 0, 2),
            At(JukeboxMoveQueueUpButton, 2, 0), At(JukeboxClearQueueButton, 2, 2));
        JukeboxQueuePanel.Child = Docked(
            [JukeboxQueueHeadingText, JukeboxQueueHeadingPlaque, JukeboxQueueSaveStatusText, JukeboxEngineStatus, JukeboxPlaylistEditBanner],
            [Fill(JukeboxQueuePlaylistActions, JukeboxCreatePlaylistButton, JukeboxPlaylistNameEditor), JukeboxQueueActionsGrid,
             Fill(new UniformGrid { Columns = 2 }, JukeboxRepeatToggle, JukeboxShuffleToggle), JukeboxQueueSummary],
            JukeboxQueueList);

        // Walnut footer console: now playing, transport and volume under the three columns.
        var walnutTransport = Row(JukeboxWalnutShuffleToggle, JukeboxWalnutStopButton, JukeboxWalnutPlayPauseButton, JukeboxWalnutPlayNextButton, JukeboxWalnutRepeatToggle);
        walnutTransport.HorizontalAlignment = HorizontalAlignment.Center;
        JukeboxWalnutVolumeSlider.Maximum = JukeboxNeonVolumeSlider.Maximum = 100;
        StackPanel[] walnutParts = [Column(Caption("NOW PLAYING"), Echo(JukeboxNowPlayingText, 16), Echo(JukeboxNowPlayingArtistText, 11)),
            Column(walnutTransport, JukeboxWalnutPlaybackSlider), Column(Caption("VOLUME"), JukeboxWalnutVolumeSlider)];
        var walnutConsole = Define(new Grid(), [], JukeboxWalnutNowPlayingColumn, new(), JukeboxWalnutVolumeColumn);
        for (var index = 0; index < walnutParts.Length; index++)
        {
            walnutParts[index].VerticalAlignment = VerticalAlignment.Center;
            walnutConsole.Children.Add(At(walnutParts[index], 0, index));
        }
        Frame(JukeboxWalnutFooterConsole, walnutConsole, "WalnutWoodBrush", "WalnutBrassBrush", 3, 18, 10);
        JukeboxWalnutFooterConsole.Margin = new Thickness(0, 10, 0, 0);
        JukeboxWalnutFooterConsole.SetValue(TextElement.ForegroundProperty, Paint("#FFF1D1"));

        // Gaps between the buttons that stand in rows.
        foreach (var panel in new Panel[] { walnutTransport, neonTransport, (Panel)neonChips[0].Parent, (Panel)JukeboxEditPlaylistButton.Parent,
            (Panel)JukeboxAddAlbumButton.Parent, JukeboxBrowseModeButtonRow, JukeboxSkinSelectorRow, (Panel)JukeboxRepeatToggle.Parent })
            foreach (var control in panel.Children.OfType<FrameworkElement>())
                control.Margin = new Thickness(0, 4, 4, 4);

        // Captions the code does not set itself (the never-shown standard view needs only StageScreenButton's, which the hosts bind to).
        foreach (var (control, caption) in new (ContentControl, string)[]
        {
            (JukeboxModeButton, "JUKEBOX MODE"), (IptvModeButton, "IPTV"), (RadioModeButton, "RADIO"), (PodcastsModeButton, "PODCASTS"),
            (ReturnWindowButton, "RETURN TO WINDOW"), (QuickSetupButton, "QUICK SETUP"), (JukeboxHeaderPodcastsModeButton, "PODCASTS"),
            (JukeboxLightingToggle, "LIGHT SHOW"), (JukeboxNeonLightingToggle, "LIGHT SHOW"), (JukeboxWalnutLightingToggle, "LIGHT SHOW"),
            (JukeboxNeonSongsViewButton, "SONGS"), (JukeboxNeonAlbumsViewButton, "ALBUMS"), (JukeboxNeonAlphabeticalBrowseButton, "A–Z INDEX"),
            (JukeboxBrowseHeadingPlaque, "BROWSE"), (JukeboxAlphabeticalBrowseButton, "A–Z"), (JukeboxGenreBrowseButton, "GENRE"),
            (JukeboxPlaylistsBrowseButton, "PLAYLISTS"), (JukeboxEditPlaylistButton, "EDIT PLAYLIST"), (JukeboxAddPlaylistToQueueButton, "ADD PLAYLIST TO QUEUE"),
            (JukeboxAddFolderButton, "ADD MUSIC FOLDER"), (JukeboxManageFoldersButton, "MANAGE FOLDERS"), (JukeboxSongsViewButton, "SONGS"),
            (JukeboxAlbumsViewButton, "ALBUMS"), (JukeboxAddSelectionButton, "ADD SELECTED"), (JukeboxCloseAlbumButton, "CLOSE ALBUM"),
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

        // Lists no code fills, and the second copies of jukebox controls, which follow the first (seek and volume go back
        // through the slider handlers that ConnectLayoutEvents wires; only the Neon volume slider has none).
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
            BindHost(slider, RangeBase.ValueProperty, JukeboxPlaybackSlider, nameof(Slider.Value));
        }
        foreach (var slider in new[] { JukeboxVolumeSlider, JukeboxNeonVolumeSlider, JukeboxWalnutVolumeSlider })
            BindHost(slider, RangeBase.ValueProperty, VolumeSlider, nameof(Slider.Value), slider == JukeboxNeonVolumeSlider ? BindingMode.TwoWay : BindingMode.OneWay);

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
