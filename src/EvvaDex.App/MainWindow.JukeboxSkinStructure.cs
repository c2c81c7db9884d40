/*
 * Rebuilds the jukebox-mode layout of the main window for one skin option. ApplyJukeboxStructure
 * first writes baseline values into many named elements: item templates, grid rows and columns,
 * sizes, margins, brush resource references and visibility. It then lets the skin's decoration
 * kind override part of that baseline in a switch. Last, it runs a decoration-specific
 * responsive-layout pass for the chrome, neon and walnut kinds. A skin change works by calling the
 * whole method again with the new option, so the baseline has to run before the overrides on every
 * call. The option supplies the card template key, decoration kind, column widths, shell border
 * thickness, corner radius, accent colour and the light-tube and player-first flags.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace EvvaDex.App;

/// <summary>
/// Main WPF window for EvvaDex. Contains only presentation wiring; queue, library, and settings
/// behaviour lives in focused services unless a method is still part of the visible UI event flow.
/// </summary>

public partial class MainWindow : Window
{
    /// <summary>
    /// Reapplies the complete jukebox layout for the given skin in a fixed order: baseline, walnut
    /// and neon presentation resets, per-decoration switch, then responsive pass. Because it writes
    /// WPF element properties directly, it must run on the window's UI thread.
    /// </summary>
    private void ApplyJukeboxStructure(JukeboxSkinOption skin)
    {
        // The skin picks the card template for the library and album lists and a
        // queue template matching its decoration.
        if (JukeboxModeView.Resources[skin.CardTemplateKey] is DataTemplate jukeboxCardTemplate)
        {
            // Both lists share one card template, so library and album rows look alike. The
            // resource indexer returns null for a missing key, so if no DataTemplate is found both
            // lists keep whatever template they already had.
            JukeboxLibraryList.ItemTemplate = jukeboxCardTemplate;
            JukeboxAlbumList.ItemTemplate = jukeboxCardTemplate;
        }
        // Only chrome, neon and walnut have their own queue template; deco, space-age, spectral
        // and any unknown kind get the standard one.
        string queueTemplateKey = skin.DecorationKind switch
        {
            "chrome" => "JukeboxClassicQueueTemplate",
            "neon" => "JukeboxNeonQueueTemplate",
            "walnut" => "JukeboxWalnutQueueTemplate",
            _ => "JukeboxStandardQueueTemplate"
        };
        // This is the same tolerant lookup used for the cards: a missing queue template leaves the
        // queue list's current template in place instead of throwing.
        if (JukeboxModeView.Resources[queueTemplateKey] is DataTemplate queueTemplate)
        {
            JukeboxQueueList.ItemTemplate = queueTemplate;
        }
        // The skin's widths are applied as fixed pixel widths, not star sizes.
        JukeboxBrowseColumn.Width = new GridLength(skin.BrowseWidth);
        JukeboxQueueColumn.Width = new GridLength(skin.QueueWidth);
        // These plaque and heading sizes are fixed values written on every call; none of the
        // switch cases below change them.
        JukeboxBrowseHeadingPlaque.Height = 32;
        JukeboxQueueHeadingPlaque.Height = 32;
        JukeboxBrowseHeadingPlaque.FontSize = 12;
        JukeboxQueueHeadingPlaque.FontSize = 12;
        JukeboxBrowsePanelHeading.FontSize = 17;
        JukeboxQueueHeadingText.FontSize = 15;
        JukeboxBrowseNavigationFrame.Height = 30;
        JukeboxAlphabeticalBrowseButton.FontSize = 9.5;
        JukeboxGenreBrowseButton.FontSize = 9.5;
        JukeboxPlaylistsBrowseButton.FontSize = 8.8;
        // The skin's border thickness is applied uniformly to all four sides of the shell.
        JukeboxShellBorder.BorderThickness = new Thickness(skin.ShellBorderThickness);
        // Tube visibility follows the skin flag here, but the chrome case below collapses both
        // tubes whatever the flag says.
        JukeboxLeftLightTube.Visibility = skin.ShowLightTubes ? Visibility.Visible : Visibility.Collapsed;
        JukeboxRightLightTube.Visibility = skin.ShowLightTubes ? Visibility.Visible : Visibility.Collapsed;

        // This flag is computed once and reused for the queue heading text and for choosing the
        // classic responsive layout at the end.
        bool chrome = skin.DecorationKind == "chrome";
        // The baseline shows the generic player frame and labels and hides the classic frame and
        // plaques; only the chrome case reverses these.
        JukeboxClassicPlayerFrame.Visibility = Visibility.Collapsed;
        JukeboxNeonPlayerFrame.Visibility = Visibility.Collapsed;
        JukeboxGenericPlayerFrame.Visibility = Visibility.Visible;
        JukeboxNowPlayingPlaque.Visibility = Visibility.Collapsed;
        JukeboxGenericNowPlayingLabel.Visibility = Visibility.Visible;
        JukeboxUpNextPlaque.Visibility = Visibility.Collapsed;
        JukeboxGenericUpNextLabel.Visibility = Visibility.Visible;
        // Transport controls start from the shared geometry and glyph treatment;
        // individual skins may override the styles below.
        JukeboxPlayPauseButton.Style = (Style)JukeboxModeView.FindResource("JukeboxRoundButton");
        // The stop button's width and height here are provisional, because both branches of the
        // PlayerFirst test below set them again (48 or 42).
        JukeboxStopButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxStopButton.Width = 42;
        JukeboxStopButton.Height = 42;
        JukeboxStopButton.Padding = new Thickness(0);
        // ClearValue removes the local style so each slider falls back to its default or implicit
        // style. This undoes the classic progress-slider style that the chrome case assigns
        // directly.
        JukeboxPlaybackSlider.ClearValue(FrameworkElement.StyleProperty);
        JukeboxVolumeSlider.ClearValue(FrameworkElement.StyleProperty);

        // Keep the utility search field at a constant height.
        JukeboxHeroSearchPanel.Visibility = Visibility.Visible;
        JukeboxHeroSearchPanel.Height = 42;
        // The queue heading reads "QUEUE" for chrome and "YOUR SELECTIONS" for every other
        // decoration kind.
        JukeboxQueueHeadingText.Text = chrome ? "QUEUE" : "YOUR SELECTIONS";
        // SetResourceReference binds the property to the resource key rather than to one brush, so
        // the panels follow changes to those resources. The chrome case later overwrites them with
        // local brushes, and this call restores the reference on the next application.
        JukeboxBrowsePanel.SetResourceReference(Border.BackgroundProperty, "JukeboxBrowseSurfaceBrush");
        JukeboxBrowsePanel.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxBrowsePanel.BorderThickness = new Thickness(2);
        JukeboxBrowsePanel.Padding = new Thickness(14);
        JukeboxQueuePanel.SetResourceReference(Border.BackgroundProperty, "JukeboxQueueSurfaceBrush");
        JukeboxQueuePanel.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxQueuePanel.BorderThickness = new Thickness(2);
        JukeboxQueuePanel.Padding = new Thickness(14);
        JukeboxBrowsePanelHeading.Visibility = Visibility.Visible;
        JukeboxBrowseHeadingPlaque.Visibility = Visibility.Collapsed;
        JukeboxQueueHeadingText.Visibility = Visibility.Visible;
        JukeboxQueueHeadingPlaque.Visibility = Visibility.Collapsed;
        // Unlike the resource indexer used for templates, FindResource throws when the key cannot
        // be found. This style, and every other FindResource key in the method, must therefore
        // exist.
        JukeboxQueueList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("JukeboxQueueListItem");
        JukeboxBrowseNavigationFrame.SetResourceReference(Border.BackgroundProperty, "JukeboxRaisedBrush");
        JukeboxBrowseNavigationFrame.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxBrowseNavigationFrame.BorderThickness = new Thickness(1);
        JukeboxBrowseNavigationFrame.CornerRadius = new CornerRadius(5);
        JukeboxBrowseNavigationFrame.Padding = new Thickness(2);

        // Panel corners are a quarter of the skin radius, held between 6 and 18. A radius of 40
        // gives 10; 16 gives 4, which is raised to 6; 96 gives 24, which is capped at 18.
        double panelCorner = Math.Clamp(skin.CornerRadius / 4, 6, 18);
        JukeboxBrowsePanel.CornerRadius = new CornerRadius(panelCorner);
        JukeboxCentrePanel.CornerRadius = new CornerRadius(panelCorner);
        JukeboxQueuePanel.CornerRadius = new CornerRadius(panelCorner);
        JukeboxNowPlayingBorder.CornerRadius = new CornerRadius(panelCorner);
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left. The header keeps the
        // full skin radius on top and the smaller panel radius underneath, so a radius of 40
        // yields 40, 40, 10, 10.
        JukeboxHeaderBorder.CornerRadius = new CornerRadius(skin.CornerRadius, skin.CornerRadius, panelCorner, panelCorner);
        JukeboxCentrePanel.Margin = new Thickness(0);
        JukeboxCentrePanel.Padding = new Thickness(14);
        JukeboxCentrePanel.SetResourceReference(Border.BackgroundProperty, "JukeboxPanelBrush");
        JukeboxCentrePanel.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxCentrePanel.BorderThickness = new Thickness(2);
        JukeboxCentreHeader.Margin = new Thickness(0);
        JukeboxCentreTitlePanel.Visibility = Visibility.Visible;
        JukeboxCentreHeading.Visibility = Visibility.Visible;
        JukeboxCentreHeading.FontSize = 17;
        JukeboxLibrarySummary.Visibility = Visibility.Visible;
        JukeboxLibrarySummary.FontSize = 11;
        JukeboxBrowseModeButtonRow.Margin = new Thickness(0, 7, 0, 0);

        // Both branches write the same set of properties, swapping which centre row holds the
        // player and which holds the lists. Switching between a player-first skin and another skin
        // therefore leaves nothing behind from the previous arrangement.
        if (skin.PlayerFirst)
        {
            // Player-first skins put the player surface above the browsing tabs.
            // The player receives most of the centre column, while the browser and
            // paging controls remain fully functional below it.
            Grid.SetRow(JukeboxNowPlayingBorder, 1);
            Grid.SetRow(JukeboxLibraryList, 2);
            Grid.SetRow(JukeboxAlbumList, 2);
            Grid.SetRow(JukeboxPagingPanel, 2);
            // The primary row is star-sized and takes the leftover height. In this branch the
            // secondary row is fixed at 174 pixels; the other branch makes it Auto instead.
            JukeboxCentrePrimaryRow.Height = new GridLength(1, GridUnitType.Star);
            JukeboxCentreSecondaryRow.Height = new GridLength(174);
            JukeboxNowPlayingBorder.Margin = new Thickness(0, 12, 0, 8);
            JukeboxNowPlayingBorder.Padding = new Thickness(0);
            JukeboxNowPlayingContent.Margin = new Thickness(20);
            // The player rows total 184 + 10 + 42 = 236 pixels here, against 76 + 7 + 32 = 115 in
            // the compact branch. The 176-pixel artwork fits inside the 184-pixel main row.
            JukeboxPlayerMainRow.Height = new GridLength(184);
            JukeboxPlayerGapRow.Height = new GridLength(10);
            JukeboxPlayerNextRow.Height = new GridLength(42);
            JukeboxNowPlayingArtwork.Width = 176;
            JukeboxNowPlayingArtwork.Height = 176;
            JukeboxPlayPauseButton.Width = 92;
            JukeboxPlayPauseButton.Height = 92;
            JukeboxStopButton.Width = 48;
            JukeboxStopButton.Height = 48;
            JukeboxVolumeColumn.Width = new GridLength(126);
            JukeboxUpNextLabelColumn.Width = new GridLength(180);
            JukeboxUpNextArtwork.Width = 34;
            JukeboxUpNextArtwork.Height = 34;
            // The library and album lists share row 2 with the paging panel in this arrangement.
            JukeboxLibraryList.Margin = new Thickness(0, 2, 0, 48);
            JukeboxAlbumList.Margin = new Thickness(0, 2, 0, 48);
        }
        else
        {
            // In the compact arrangement the lists and paging panel move to row 1, and the player
            // sits below them in row 2.
            Grid.SetRow(JukeboxLibraryList, 1);
            Grid.SetRow(JukeboxAlbumList, 1);
            Grid.SetRow(JukeboxPagingPanel, 1);
            Grid.SetRow(JukeboxNowPlayingBorder, 2);
            JukeboxCentrePrimaryRow.Height = new GridLength(1, GridUnitType.Star);
            // Auto lets the secondary row size itself to its content instead of taking a fixed
            // height.
            JukeboxCentreSecondaryRow.Height = GridLength.Auto;
            // The library list margin is written again below with a 50-pixel bottom, and that
            // later value is the one in effect.
            JukeboxLibraryList.Margin = new Thickness(0, 12, 0, 10);
            JukeboxNowPlayingBorder.Margin = new Thickness(0);
            JukeboxNowPlayingBorder.Padding = new Thickness(0);
            JukeboxNowPlayingContent.Margin = new Thickness(11, 10, 11, 10);
            JukeboxPlayerMainRow.Height = new GridLength(76);
            JukeboxPlayerGapRow.Height = new GridLength(7);
            JukeboxPlayerNextRow.Height = new GridLength(32);
            JukeboxNowPlayingArtwork.Width = 68;
            JukeboxNowPlayingArtwork.Height = 68;
            JukeboxPlayPauseButton.Width = 72;
            JukeboxPlayPauseButton.Height = 72;
            JukeboxStopButton.Width = 42;
            JukeboxStopButton.Height = 42;
            JukeboxVolumeColumn.Width = new GridLength(108);
            JukeboxUpNextLabelColumn.Width = new GridLength(158);
            JukeboxUpNextArtwork.Width = 26;
            JukeboxUpNextArtwork.Height = 26;
            JukeboxLibraryList.Margin = new Thickness(0, 12, 0, 50);
            JukeboxAlbumList.Margin = new Thickness(0, 12, 0, 50);
        }

        // All modes start from one compact control strip, which individual skins
        // may then restyle.
        JukeboxHeaderRow.Height = new GridLength(96);
        // The baseline header uses one visible row, because the bottom row has height 0, with
        // brand, mode and skin panels in three columns. The two outer star columns share the spare
        // width equally, and the mode column takes its content width.
        JukeboxHeaderBorder.Margin = new Thickness(10, 8, 10, 9);
        JukeboxHeaderBorder.SetResourceReference(Border.BackgroundProperty, "JukeboxPanelBrush");
        JukeboxHeaderBorder.SetResourceReference(Border.BorderBrushProperty, "JukeboxAccentBrush");
        JukeboxHeaderBorder.BorderThickness = new Thickness(3);
        JukeboxHeaderLayoutGrid.Margin = new Thickness(18, 8, 18, 8);
        JukeboxClassicHeaderFrame.Visibility = Visibility.Collapsed;
        JukeboxHeaderTopRow.Height = new GridLength(1, GridUnitType.Star);
        JukeboxHeaderBottomRow.Height = new GridLength(0);
        JukeboxHeaderBrandColumn.Width = new GridLength(1, GridUnitType.Star);
        JukeboxHeaderModeColumn.Width = GridLength.Auto;
        JukeboxHeaderSkinColumn.Width = new GridLength(1, GridUnitType.Star);
        // Row, column and span are reset explicitly because the chrome case moves these three
        // panels into a two-row arrangement. Without this reset they would stay there after
        // switching to another skin.
        Grid.SetRow(JukeboxBrandPanel, 0);
        Grid.SetRowSpan(JukeboxBrandPanel, 1);
        Grid.SetColumn(JukeboxBrandPanel, 0);
        Grid.SetColumnSpan(JukeboxBrandPanel, 1);
        Grid.SetRow(JukeboxModePanel, 0);
        Grid.SetColumn(JukeboxModePanel, 1);
        Grid.SetColumnSpan(JukeboxModePanel, 1);
        Grid.SetRow(JukeboxSkinPanel, 0);
        Grid.SetColumn(JukeboxSkinPanel, 2);
        Grid.SetColumnSpan(JukeboxSkinPanel, 1);
        JukeboxBrandPanel.Margin = new Thickness(0);
        JukeboxBrandPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        JukeboxSkinPanel.HorizontalAlignment = HorizontalAlignment.Right;
        JukeboxClassicBrandLogo.MaxWidth = 230;
        JukeboxClassicBrandLogo.MaxHeight = 76;
        JukeboxEraText.Margin = new Thickness(0);
        JukeboxEraText.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxMutedBrush");
        // In the baseline the mode panel has no visible frame: transparent, with no border, corner
        // or padding. Only chrome gives it a gradient fill and border.
        JukeboxModePanel.Background = Brushes.Transparent;
        JukeboxModePanel.BorderBrush = Brushes.Transparent;
        JukeboxModePanel.BorderThickness = new Thickness(0);
        JukeboxModePanel.CornerRadius = new CornerRadius(0);
        JukeboxModePanel.Padding = new Thickness(0);
        // The two unselected mode buttons get their captions, plus a 6-pixel margin on the right
        // of the media button and on the left of the karaoke button.
        ResetJukeboxHeaderModeButton(JukeboxHeaderMediaModeButton, "MEDIA PLAYER MODE", new Thickness(0, 0, 6, 0));
        ResetJukeboxHeaderModeButton(JukeboxHeaderKaraokeModeButton, "KARAOKE MODE", new Thickness(6, 0, 0, 0));
        JukeboxHeaderSelectedModeFrame.SetResourceReference(Border.BackgroundProperty, "JukeboxAccentBrush");
        JukeboxHeaderSelectedModeFrame.SetResourceReference(Border.BorderBrushProperty, "JukeboxSecondaryAccentBrush");
        // Clearing width and height lets the selected-mode frame size to its content, or to
        // whatever its style sets.
        JukeboxHeaderSelectedModeFrame.ClearValue(FrameworkElement.WidthProperty);
        JukeboxHeaderSelectedModeFrame.ClearValue(FrameworkElement.HeightProperty);
        JukeboxHeaderSelectedModeFrame.BorderThickness = new Thickness(2);
        // The frame radius of 18 and the inner radii of 16 differ by the frame's 2-pixel border,
        // so the inner corners follow the outer curve.
        JukeboxHeaderSelectedModeFrame.CornerRadius = new CornerRadius(18);
        JukeboxHeaderSelectedModeFrame.Padding = new Thickness(0);
        JukeboxHeaderSelectedModeFrame.Margin = new Thickness(0);
        JukeboxHeaderSelectedModeGasket.Background = Brushes.Transparent;
        JukeboxHeaderSelectedModeGasket.CornerRadius = new CornerRadius(16);
        JukeboxHeaderSelectedModeGasket.Padding = new Thickness(0);
        JukeboxHeaderSelectedModeButton.Background = Brushes.Transparent;
        JukeboxHeaderSelectedModeButton.BorderBrush = Brushes.Transparent;
        JukeboxHeaderSelectedModeButton.BorderThickness = new Thickness(0);
        JukeboxHeaderSelectedModeButton.CornerRadius = new CornerRadius(16);
        JukeboxHeaderSelectedModeButton.Padding = new Thickness(16, 9, 16, 9);
        JukeboxHeaderSelectedModeText.Text = "JUKEBOX MODE";
        JukeboxHeaderSelectedModeText.SetResourceReference(TextBlock.ForegroundProperty, "JukeboxAccentTextBrush");
        JukeboxHeaderSelectedModeText.FontSize = 13;
        JukeboxHeaderSelectedModeText.FontWeight = FontWeights.Black;
        // The highlight is hidden by default, but its margin and background are still set here, so
        // chrome only has to make it visible.
        JukeboxHeaderSelectedModeHighlight.Visibility = Visibility.Collapsed;
        JukeboxHeaderSelectedModeHighlight.Margin = new Thickness(5, 2, 5, 0);
        JukeboxHeaderSelectedModeHighlight.Background = new SolidColorBrush(ParseSkinColor("#FFF0E8"));
        JukeboxSkinSelector.Width = 230;
        JukeboxSkinSelector.Height = 32;
        JukeboxSkinSelector.Margin = new Thickness(0, 5, 0, 0);
        // Clearing the local font size lets the selector take its size from its style or from
        // inheritance.
        JukeboxSkinSelector.ClearValue(Control.FontSizeProperty);
        JukeboxLightingToggle.Width = 132;
        JukeboxLightingToggle.Height = 26;
        JukeboxLightingToggle.FontSize = 9.5;
        JukeboxLightingToggle.Margin = new Thickness(8, 5, 0, 0);
        JukeboxSkinPromptText.Text = "CHOOSE YOUR JUKEBOX SKIN";
        JukeboxSkinPromptText.FontSize = 10;

        JukeboxShellBorder.Margin = new Thickness(10);
        JukeboxShellBorder.Padding = new Thickness(13);
        // The side margins leave room for the light tubes: 38 pixels per side when they show, 10
        // otherwise. The chrome (140), deco (54), space-age (10) and spectral (8) cases replace
        // this value below.
        JukeboxContentGrid.Margin = new Thickness(skin.ShowLightTubes ? 38 : 10, 0, skin.ShowLightTubes ? 38 : 10, 10);

        // Reset decorative layers before applying the selected skin.
        JukeboxClassicOuterBackdrop.Visibility = Visibility.Collapsed;
        JukeboxClassicBackdropMask.Visibility = Visibility.Collapsed;
        JukeboxClassicArchOverlay.Visibility = Visibility.Collapsed;
        JukeboxClassicCrownOverlay.Visibility = Visibility.Collapsed;
        JukeboxClassicBrandLogo.Visibility = Visibility.Collapsed;
        JukeboxBrandText.Visibility = Visibility.Visible;
        JukeboxAmbientGlow.Visibility = Visibility.Visible;
        // This is a resource reference again, so the transparent background that chrome assigns is
        // undone on the next call.
        JukeboxShellContentGrid.SetResourceReference(Panel.BackgroundProperty, "JukeboxBackgroundBrush");
        JukeboxArchLayer.Visibility = Visibility.Visible;
        JukeboxArchLayer.Height = 170;
        JukeboxArchLayer.Margin = new Thickness(18, 8, 18, 84);
        JukeboxArchLayer.BorderThickness = new Thickness(12, 12, 12, 0);
        // Large top corners (88) against small bottom corners (22), plus a zero bottom border,
        // give the open arch shape.
        JukeboxArchLayer.CornerRadius = new CornerRadius(88, 88, 22, 22);
        JukeboxArchLayer.Opacity = 0.92;
        JukeboxCrown.Visibility = Visibility.Visible;
        JukeboxCrownSymbol.Text = "\u2726";
        JukeboxLeftLightTube.Width = 34;
        JukeboxRightLightTube.Width = 34;
        JukeboxLeftLightTube.Margin = new Thickness(17, 82, 0, 72);
        JukeboxRightLightTube.Margin = new Thickness(0, 82, 17, 72);
        JukeboxBrandText.FontSize = 29;
        JukeboxEraText.FontSize = 11;
        JukeboxAmbientGlow.Opacity = 0.48;
        // The ambient shadow colour is parsed from the skin's accent colour string.
        JukeboxAmbientShadow.Color = ParseSkinColor(skin.AccentColor);
        JukeboxNowPlayingArtwork.Margin = new Thickness(0, 0, 12, 0);
        JukeboxPlayPauseButton.FontSize = 13;
        JukeboxNowPlayingText.FontSize = 16;
        JukeboxNowPlayingArtistText.FontSize = 10.5;
        JukeboxPlaybackElapsedText.FontSize = 9;
        JukeboxPlaybackDurationText.FontSize = 9;
        JukeboxUpNextText.FontSize = 11;
        JukeboxUpNextArtistText.FontSize = 8.5;
        // Both resets run for every skin before the switch. This clears leftovers from an earlier
        // walnut or neon selection before any other skin, or their own apply methods, take effect.
        ResetWalnutBrassPresentation();
        ResetNeonMidnightPresentation();

        // The switch has no default branch, so any other decoration kind keeps exactly the
        // baseline values set above.
        switch (skin.DecorationKind)
        {
            case "chrome":
                // Jukebox Classic owns the header geometry for this mode. Keep the
                // shell and ornaments out of the way so "Jukebox Mode" stays visible.
                JukeboxClassicOuterBackdrop.Visibility = Visibility.Visible;
                JukeboxClassicBackdropMask.Visibility = Visibility.Visible;
                JukeboxClassicArchOverlay.Visibility = Visibility.Visible;
                JukeboxClassicCrownOverlay.Visibility = Visibility.Visible;
                JukeboxCrown.Visibility = Visibility.Collapsed;
                JukeboxAmbientGlow.Visibility = Visibility.Collapsed;
                // The transparent shell and shell grid let the full-window classic backdrop show
                // through.
                JukeboxShellBorder.Background = Brushes.Transparent;
                JukeboxShellBorder.BorderBrush = Brushes.Transparent;
                JukeboxShellContentGrid.Background = Brushes.Transparent;
                JukeboxArchLayer.Visibility = Visibility.Collapsed;
                JukeboxLeftLightTube.Visibility = Visibility.Collapsed;
                JukeboxRightLightTube.Visibility = Visibility.Collapsed;
                JukeboxClassicHeaderFrame.Visibility = Visibility.Visible;
                // The whole-window backdrop provides the scenery, while the header
                // carries the dark metal frame and its integrated mode/skin controls.
                JukeboxHeaderBorder.Background = Brushes.Transparent;
                JukeboxHeaderBorder.BorderBrush = Brushes.Transparent;
                JukeboxHeaderBorder.BorderThickness = new Thickness(0);
                JukeboxHeaderBorder.CornerRadius = new CornerRadius(17);
                JukeboxHeaderLayoutGrid.Margin = new Thickness(20, 10, 20, 10);
                // The two header rows split the available height 1.1 to 0.9, that is 55% and 45%.
                JukeboxHeaderTopRow.Height = new GridLength(1.1, GridUnitType.Star);
                JukeboxHeaderBottomRow.Height = new GridLength(0.9, GridUnitType.Star);
                // The brand column is fixed at 190 pixels and the skin column collapses to zero
                // width, so the mode column takes the rest.
                JukeboxHeaderBrandColumn.Width = new GridLength(190);
                JukeboxHeaderModeColumn.Width = new GridLength(1, GridUnitType.Star);
                JukeboxHeaderSkinColumn.Width = new GridLength(0);
                // The mode panel spans all three columns of the top row. The brand sits
                // bottom-left, and the skin panel spans the other two bottom columns, one of which
                // is zero-width.
                Grid.SetRow(JukeboxBrandPanel, 1);
                Grid.SetRowSpan(JukeboxBrandPanel, 1);
                Grid.SetColumn(JukeboxBrandPanel, 0);
                Grid.SetColumnSpan(JukeboxBrandPanel, 1);
                Grid.SetRow(JukeboxModePanel, 0);
                Grid.SetColumn(JukeboxModePanel, 0);
                Grid.SetColumnSpan(JukeboxModePanel, 3);
                Grid.SetRow(JukeboxSkinPanel, 1);
                Grid.SetColumn(JukeboxSkinPanel, 1);
                Grid.SetColumnSpan(JukeboxSkinPanel, 2);
                JukeboxBrandPanel.Margin = new Thickness(0, 2, 0, 0);
                JukeboxBrandPanel.HorizontalAlignment = HorizontalAlignment.Left;
                JukeboxSkinPanel.HorizontalAlignment = HorizontalAlignment.Right;
                JukeboxClassicBrandLogo.Visibility = Visibility.Visible;
                JukeboxBrandText.Visibility = Visibility.Collapsed;
                JukeboxBrandText.FontSize = 21;
                JukeboxEraText.Margin = new Thickness(1, 2, 0, 0);
                JukeboxEraText.Foreground = new SolidColorBrush(ParseSkinColor("#D8C5A8"));
                // Only in chrome does the mode panel get a visible frame, with a two-stop gradient
                // fill and a five-stop gradient border.
                JukeboxModePanel.Background = CreateSkinGradient(false, "#171311", "#060606");
                JukeboxModePanel.BorderBrush = CreateSkinGradient(true,
                    "#2B2F31", "#D5D8D8", "#5A6063", "#D8DBDA", "#25292B");
                JukeboxModePanel.BorderThickness = new Thickness(1);
                // These local brushes replace the resource references that the baseline set on the
                // selected-mode frame, gasket, button and text.
                JukeboxHeaderSelectedModeFrame.Background = (Brush)JukeboxModeView.FindResource("ClassicHeaderChromeBrush");
                JukeboxHeaderSelectedModeFrame.BorderBrush = new SolidColorBrush(ParseSkinColor("#050607"));
                JukeboxHeaderSelectedModeFrame.BorderThickness = new Thickness(1);
                JukeboxHeaderSelectedModeGasket.Background = new SolidColorBrush(ParseSkinColor("#070809"));
                JukeboxHeaderSelectedModeButton.Background = (Brush)JukeboxModeView.FindResource("ClassicSelectedRedBrush");
                JukeboxHeaderSelectedModeButton.BorderBrush = new SolidColorBrush(ParseSkinColor("#FF9178"));
                JukeboxHeaderSelectedModeButton.BorderThickness = new Thickness(1);
                // This replaces the baseline's "JUKEBOX MODE" label, which the baseline writes
                // back on the next call.
                JukeboxHeaderSelectedModeText.Text = "JUKEBOX";
                JukeboxHeaderSelectedModeText.Foreground = new SolidColorBrush(ParseSkinColor("#FFF2D7"));
                JukeboxHeaderSelectedModeText.FontWeight = FontWeights.Bold;
                JukeboxHeaderSelectedModeHighlight.Visibility = Visibility.Visible;
                // Keep the header interior sizing unchanged.
                ApplyClassicHeaderControlScale(1);
                // Beveled aged-paper tablets for the browser and queue panels.
                JukeboxBrowsePanel.Background = (Brush)JukeboxModeView.FindResource("ClassicAgedPaperPanelBrush");
                JukeboxBrowsePanel.BorderBrush = (Brush)JukeboxModeView.FindResource("ClassicHeaderChromeBrush");
                JukeboxBrowsePanel.BorderThickness = new Thickness(4);
                JukeboxBrowsePanel.Padding = new Thickness(11);
                JukeboxQueuePanel.Background = (Brush)JukeboxModeView.FindResource("ClassicAgedPaperPanelBrush");
                JukeboxQueuePanel.BorderBrush = (Brush)JukeboxModeView.FindResource("ClassicHeaderChromeBrush");
                JukeboxQueuePanel.BorderThickness = new Thickness(4);
                JukeboxQueuePanel.Padding = new Thickness(11);
                // Chrome swaps the plain headings for the plaques, which use the 32-pixel heights
                // and 12-point font sizes set in the baseline.
                JukeboxBrowsePanelHeading.Visibility = Visibility.Collapsed;
                JukeboxBrowseHeadingPlaque.Visibility = Visibility.Visible;
                JukeboxQueueHeadingText.Visibility = Visibility.Collapsed;
                JukeboxQueueHeadingPlaque.Visibility = Visibility.Visible;
                JukeboxQueueList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("JukeboxClassicQueueListItem");
                // These visibility settings are the exact reverse of the baseline's: classic frame
                // and plaques on, generic frame and labels off.
                JukeboxClassicPlayerFrame.Visibility = Visibility.Visible;
                JukeboxGenericPlayerFrame.Visibility = Visibility.Collapsed;
                JukeboxNowPlayingPlaque.Visibility = Visibility.Visible;
                JukeboxGenericNowPlayingLabel.Visibility = Visibility.Collapsed;
                JukeboxUpNextPlaque.Visibility = Visibility.Visible;
                JukeboxGenericUpNextLabel.Visibility = Visibility.Collapsed;
                // These styles replace the shared button styles from the baseline. The width and
                // height set as local values in the PlayerFirst branches still take precedence
                // over any size setters in these styles.
                JukeboxPlayPauseButton.Style = (Style)JukeboxModeView.FindResource("ClassicJukeboxPlayButton");
                JukeboxStopButton.Style = (Style)JukeboxModeView.FindResource("ClassicJukeboxStopButton");
                // Use the classic progress slider rather than the standard framework chrome.
                JukeboxPlaybackSlider.Style = (Style)JukeboxModeView.FindResource("ClassicPlayerProgressSlider");
                JukeboxBrowseNavigationFrame.Background = new SolidColorBrush(ParseSkinColor("#080A0A"));
                JukeboxBrowseNavigationFrame.BorderBrush = (Brush)JukeboxModeView.FindResource("ClassicHeaderChromeBrush");
                JukeboxBrowseNavigationFrame.BorderThickness = new Thickness(2);
                JukeboxBrowseNavigationFrame.CornerRadius = new CornerRadius(6);
                JukeboxBrowseNavigationFrame.Padding = new Thickness(3);
                // At 140 pixels per side, this is the widest content margin of any skin, narrowing
                // the content grid inside the classic backdrop.
                JukeboxContentGrid.Margin = new Thickness(140, 0, 140, 10);
                // The crown glyph is the same as the baseline's, even though the crown itself is
                // collapsed above.
                JukeboxCrownSymbol.Text = "\u2726";
                break;
            case "neon":
                ApplyNeonMidnightPresentation();
                break;
            case "walnut":
                ApplyWalnutBrassPresentation();
                break;

            case "deco":
                // Deco is the only skin shown that makes the header row taller than the baseline
                // 96 pixels.
                JukeboxHeaderRow.Height = new GridLength(106);
                JukeboxShellBorder.Background = CreateSkinGradient(false, "#1E0C05", "#633018", "#160A04");
                JukeboxShellBorder.BorderBrush = CreateSkinGradient(true, "#7F531C", "#F7D579", "#7F531C");
                JukeboxArchLayer.Height = 184;
                JukeboxArchLayer.Margin = new Thickness(25, 6, 25, 82);
                JukeboxArchLayer.BorderThickness = new Thickness(10, 10, 10, 0);
                JukeboxArchLayer.BorderBrush = CreateSkinGradient(true, "#5A2B12", "#F2C55E", "#5A2B12");
                // Deco widens both tubes from 34 to 48 pixels and moves their top margin from 82
                // to 110.
                JukeboxLeftLightTube.Width = 48;
                JukeboxRightLightTube.Width = 48;
                JukeboxLeftLightTube.Margin = new Thickness(13, 110, 0, 64);
                JukeboxRightLightTube.Margin = new Thickness(0, 110, 13, 64);
                JukeboxLeftLightTube.Background = CreateSkinGradient(true, "#7D3B0B", "#FFCB4A", "#FFF0A1", "#7D3B0B");
                JukeboxRightLightTube.Background = CreateSkinGradient(true, "#7D3B0B", "#FFCB4A", "#FFF0A1", "#7D3B0B");
                // Deco is the only case here that sets a crown glyph different from the baseline
                // one.
                JukeboxCrownSymbol.Text = "\u25b0";
                JukeboxContentGrid.Margin = new Thickness(54, 0, 54, 10);
                break;
            case "space-age":
                // This writes the same height as the baseline, so the header row does not change
                // for space-age.
                JukeboxHeaderRow.Height = new GridLength(96);
                JukeboxShellBorder.Background = CreateSkinGradient(true, "#D6D1C8", "#FFF9EB", "#C5CDD0");
                JukeboxShellBorder.BorderBrush = CreateSkinGradient(true, "#7B858A", "#FDFEFF", "#858F94");
                // Space-age and spectral replace the baseline arch (170 high) with a far taller
                // one, 440 or 430 high, held in by large left and right margins.
                JukeboxArchLayer.Height = 440;
                JukeboxArchLayer.Margin = new Thickness(270, 94, 300, 80);
                JukeboxArchLayer.BorderThickness = new Thickness(12, 12, 12, 0);
                JukeboxArchLayer.CornerRadius = new CornerRadius(170, 170, 38, 38);
                JukeboxArchLayer.BorderBrush = CreateSkinGradient(true, "#B9C5C9", "#079E9A", "#F6F6E9", "#E86316");
                JukeboxCrownSymbol.Text = "\u2726";
                JukeboxContentGrid.Margin = new Thickness(10, 0, 10, 10);
                // The ambient glow is dimmed from the baseline 0.48 to 0.26.
                JukeboxAmbientGlow.Opacity = 0.26;
                break;
            case "spectral":
                JukeboxShellBorder.Background = CreateSkinGradient(false, "#050A12", "#0B1422");
                JukeboxShellBorder.BorderBrush = CreateSkinGradient(true, "#1C2D43", "#8C67FF", "#243A51");
                JukeboxArchLayer.Height = 430;
                JukeboxArchLayer.Margin = new Thickness(286, 78, 320, 96);
                JukeboxArchLayer.BorderThickness = new Thickness(3, 3, 3, 0);
                JukeboxArchLayer.CornerRadius = new CornerRadius(180, 180, 32, 32);
                JukeboxArchLayer.BorderBrush = CreateSkinGradient(true, "#32C9F4", "#8C67FF", "#FF7C61");
                // Spectral hides the crown, as chrome does; the other cases leave it visible.
                JukeboxCrown.Visibility = Visibility.Collapsed;
                JukeboxContentGrid.Margin = new Thickness(8, 0, 8, 8);
                JukeboxAmbientGlow.Opacity = 0.20;
                break;
        }

        // The responsive pass runs last so it works on the finished layout for the skin. Deco,
        // space-age, spectral and any other kind get no such pass.
        if (chrome)
        {
            ApplyClassicArchResponsiveLayout();
        }
        else if (skin.DecorationKind == "neon")
        {
            ApplyNeonResponsiveLayout();
        }
        else if (skin.DecorationKind == "walnut")
        {
            ApplyWalnutResponsiveLayout();
        }
    }
}
