/*
 * Switches the jukebox view to the Neon Midnight look by rewriting properties of named elements
 * directly in code. It collapses decorations used by other looks, shows neon-only overlays and
 * frames, and resizes and reassigns grid rows. It swaps in styles and item panels looked up from
 * JukeboxModeView's resources. Colours come from hex strings passed through ParseSkinColor, and
 * three resource brushes are fetched once and reused. Quick-filter, keypad, arch-layering and
 * responsive-layout work is handed to helper methods. The arch z-order depends on
 * IsNeonMidnightSelected and on the album detail panel's visibility at call time, so it goes stale
 * when either changes.
 */
using System.Net.Http;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using EvvaDex.Core;
using EvvaDex.Infrastructure;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Win32;
using NAudio.Wave;
using WinForms = System.Windows.Forms;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    #region Neon Midnight skin
    /// <summary>
    /// Every value is assigned locally, overriding whatever the XAML set. Order matters in a few
    /// places: arch layering runs right after the overlay is shown, and ApplyNeonResponsiveLayout
    /// runs last, so any size it sets wins over the fixed sizes assigned earlier here.
    /// </summary>
    private void ApplyNeonMidnightPresentation()
    {
        // FindResource throws if a key is missing from JukeboxModeView or its ancestors, and the
        // casts throw if a resource has another type. These keys must therefore exist before the
        // skin is applied.
        var chrome = (Brush)JukeboxModeView.FindResource("NeonChromeBrush");
        var panelFace = (Brush)JukeboxModeView.FindResource("NeonPanelFaceBrush");
        var tubeBrush = (Brush)JukeboxModeView.FindResource("NeonSplitTubeBrush");
        // These two brushes are created once and shared by several elements below. Changing the
        // Color of either one recolours every element that uses it.
        var cyanBrush = new SolidColorBrush(ParseSkinColor("#00D8FF"));
        var magentaBrush = new SolidColorBrush(ParseSkinColor("#FF2EAD"));

        // Sealed black rectangle with no border, corner radius, margin or padding.
        JukeboxShellBorder.Background = new SolidColorBrush(ParseSkinColor("#02040A"));
        JukeboxShellBorder.BorderBrush = Brushes.Transparent;
        JukeboxShellBorder.BorderThickness = new Thickness(0);
        JukeboxShellBorder.CornerRadius = new CornerRadius(0);
        JukeboxShellBorder.Margin = new Thickness(0);
        JukeboxShellBorder.Padding = new Thickness(0);
        JukeboxShellContentGrid.Background = new SolidColorBrush(ParseSkinColor("#02040A"));

        // Hide the ambient glow, arch layer, light tubes and crown.
        JukeboxAmbientGlow.Visibility = Visibility.Collapsed;
        JukeboxArchLayer.Visibility = Visibility.Collapsed;
        JukeboxLeftLightTube.Visibility = Visibility.Collapsed;
        JukeboxRightLightTube.Visibility = Visibility.Collapsed;
        JukeboxCrown.Visibility = Visibility.Collapsed;
        JukeboxNeonArchOverlay.Visibility = Visibility.Visible;
        UpdateNeonArchLayering();
        JukeboxNeonBrowseBranch.Visibility = Visibility.Visible;
        JukeboxNeonLowerConsoleFrame.Visibility = Visibility.Visible;
        // The keypad and album detail panel are made mutually exclusive only as of this moment.
        // Visibility is read once and does not follow later changes to the detail panel.
        JukeboxNeonKeypadPanel.Visibility = JukeboxAlbumDetailPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        JukeboxNeonPromoPanel.Visibility = Visibility.Visible;
        JukeboxNeonNowPlayingContent.Visibility = Visibility.Visible;
        JukeboxNowPlayingContent.Visibility = Visibility.Collapsed;

        JukeboxSkinSelectorRow.Visibility = Visibility.Collapsed;
        JukeboxNeonSkinGearHost.Visibility = Visibility.Visible;
        JukeboxCentreHeader.Visibility = Visibility.Collapsed;
        // The header row drops to zero height, the primary row takes all remaining space as a
        // star, and the secondary row is fixed at 292 px. The now-playing border and the four
        // browse elements are then moved into rows 1 and 2.
        JukeboxCentreHeaderRow.Height = new GridLength(0);
        JukeboxCentrePrimaryRow.Height = new GridLength(1, GridUnitType.Star);
        JukeboxCentreSecondaryRow.Height = new GridLength(292);
        Grid.SetRow(JukeboxNowPlayingBorder, 1);
        Grid.SetRow(JukeboxLibraryList, 2);
        Grid.SetRow(JukeboxAlbumList, 2);
        Grid.SetRow(JukeboxPagingPanel, 2);
        Grid.SetRow(JukeboxEmptyLibraryPanel, 2);
        // Both lists share the same template and item style. Sharing is safe because each
        // ItemsControl builds its own panel instance from an ItemsPanelTemplate.
        JukeboxLibraryList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource("NeonCarouselItemsPanel");
        JukeboxAlbumList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource("NeonCarouselItemsPanel");
        JukeboxLibraryList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("NeonCarouselListItem");
        JukeboxAlbumList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("NeonCarouselListItem");
        // Horizontal and vertical scrollbars are redundant while the matching
        // navigation rail is visible, so keep negative space rather than
        // repeating controls.
        JukeboxLibraryList.Margin = new Thickness(48, 19, 48, 124);
        JukeboxAlbumList.Margin = new Thickness(48, 19, 48, 124);
        // Disabled, unlike Hidden, measures content to the viewport size and blocks scrolling in
        // that direction. Moving through items is left to the paging buttons.
        ScrollViewer.SetHorizontalScrollBarVisibility(JukeboxLibraryList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(JukeboxAlbumList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(JukeboxLibraryList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(JukeboxAlbumList, ScrollBarVisibility.Disabled);

        // The panel is 145 px tall and top-aligned, with a 120 px bottom margin. Its background is
        // set to null rather than transparent, so empty areas of the panel are not hit-testable
        // and clicks there reach elements underneath.
        JukeboxPagingPanel.Height = 145;
        JukeboxPagingPanel.Margin = new Thickness(1, 8, 1, 120);
        JukeboxPagingPanel.VerticalAlignment = VerticalAlignment.Top;
        JukeboxPagingPanel.Background = null;
        JukeboxPagingPanel.BorderBrush = Brushes.Transparent;
        JukeboxPagingPanel.BorderThickness = new Thickness(0);
        // With the summary collapsed, only the chevron buttons remain. Each is 42 by 76 px and
        // uses the same neon header button style.
        JukeboxPageSummary.Visibility = Visibility.Collapsed;
        JukeboxPreviousPageButton.Content = "❮";
        JukeboxNextPageButton.Content = "❯";
        JukeboxPreviousPageButton.Width = 42;
        JukeboxNextPageButton.Width = 42;
        JukeboxPreviousPageButton.Height = 76;
        JukeboxNextPageButton.Height = 76;
        JukeboxPreviousPageButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxNextPageButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");

        JukeboxQueuePanel.Margin = new Thickness(0, 0, 0, 139);
        JukeboxQueueList.Margin = new Thickness(0, 7, 0, 7);
        // Collapsed removes these controls from layout entirely, so they leave no reserved space
        // in the queue panel.
        JukeboxQueueSaveStatusText.Visibility = Visibility.Collapsed;
        JukeboxRepeatToggle.Visibility = Visibility.Collapsed;
        JukeboxShuffleToggle.Visibility = Visibility.Collapsed;
        JukeboxRemoveQueueButton.Visibility = Visibility.Collapsed;
        JukeboxMoveQueueUpButton.Visibility = Visibility.Collapsed;
        JukeboxClearQueueButton.Content = "CLEAR QUEUE";
        JukeboxPlayNextButton.Content = "PLAY NEXT";
        // Clear Queue and Play Next are placed in row 0 at columns 0 and 2, leaving column 1
        // between them.
        Grid.SetRow(JukeboxClearQueueButton, 0);
        Grid.SetColumn(JukeboxClearQueueButton, 0);
        Grid.SetRow(JukeboxPlayNextButton, 0);
        Grid.SetColumn(JukeboxPlayNextButton, 2);

        
        // Worked height: 84 px row minus 4 + 4 border margin leaves 76 px. The 1 px bottom border
        // leaves 75 px, and the grid's 5 + 5 margin leaves 65 px for header content, before any
        // padding.
        JukeboxHeaderRow.Height = new GridLength(84);
        JukeboxHeaderBorder.Margin = new Thickness(7, 4, 7, 4);
        JukeboxHeaderBorder.Background = new SolidColorBrush(ParseSkinColor("#F0000208"));
        JukeboxHeaderBorder.BorderBrush = new SolidColorBrush(ParseSkinColor("#2D3541"));
        JukeboxHeaderBorder.BorderThickness = new Thickness(0, 0, 0, 1);
        JukeboxHeaderBorder.CornerRadius = new CornerRadius(0);
        JukeboxHeaderLayoutGrid.Margin = new Thickness(14, 5, 14, 5);
        JukeboxNeonBrandPanel.Visibility = Visibility.Collapsed;
        JukeboxClassicBrandLogo.Visibility = Visibility.Visible;
        JukeboxBrandText.Visibility = Visibility.Collapsed;
        JukeboxEraText.Visibility = Visibility.Collapsed;
        JukeboxHeaderMediaModeButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxHeaderKaraokeModeButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxHeaderMediaModeButton.Content = "MEDIA PLAYER";
        JukeboxHeaderKaraokeModeButton.Content = "KARAOKE";
        // The selected-mode badge stacks a magenta-bordered frame, a chrome gasket and a
        // magenta-bordered button. Their corner radii step down from 6 to 4 to 3.
        JukeboxHeaderSelectedModeFrame.Background = new SolidColorBrush(ParseSkinColor("#020309"));
        JukeboxHeaderSelectedModeFrame.BorderBrush = magentaBrush;
        JukeboxHeaderSelectedModeFrame.BorderThickness = new Thickness(2);
        JukeboxHeaderSelectedModeFrame.CornerRadius = new CornerRadius(6);
        JukeboxHeaderSelectedModeFrame.Padding = new Thickness(3);
        JukeboxHeaderSelectedModeGasket.Background = chrome;
        JukeboxHeaderSelectedModeGasket.CornerRadius = new CornerRadius(4);
        JukeboxHeaderSelectedModeGasket.Padding = new Thickness(2);
        JukeboxHeaderSelectedModeButton.Background = new SolidColorBrush(ParseSkinColor("#130615"));
        JukeboxHeaderSelectedModeButton.BorderBrush = magentaBrush;
        JukeboxHeaderSelectedModeButton.BorderThickness = new Thickness(1);
        JukeboxHeaderSelectedModeButton.CornerRadius = new CornerRadius(3);
        JukeboxHeaderSelectedModeButton.Padding = new Thickness(18, 8, 18, 8);
        JukeboxHeaderSelectedModeText.Text = "JUKEBOX";
        JukeboxHeaderSelectedModeText.Foreground = new SolidColorBrush(ParseSkinColor("#FFF2FB"));
        JukeboxHeaderSelectedModeText.FontWeight = FontWeights.Bold;
        JukeboxHeaderSelectedModeHighlight.Visibility = Visibility.Visible;
        JukeboxHeaderSelectedModeHighlight.Background = tubeBrush;
        // A ShadowDepth of 0 keeps the shadow centred under the frame, so it reads as an even
        // magenta glow on all sides rather than an offset shadow. The colour string matches
        // magentaBrush.
        JukeboxHeaderSelectedModeFrame.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = ParseSkinColor("#FF2EAD"), BlurRadius = 14, ShadowDepth = 0, Opacity = .72 };
        JukeboxSkinPromptText.Text = "NEON MIDNIGHT SKIN";
        JukeboxContentGrid.Margin = new Thickness(8, 0, 8, 8);
        JukeboxBrowsePanel.Background = panelFace;
        JukeboxBrowsePanel.BorderBrush = new SolidColorBrush(ParseSkinColor("#303844"));
        JukeboxBrowsePanel.BorderThickness = new Thickness(1.5);
        JukeboxBrowsePanel.CornerRadius = new CornerRadius(9);
        JukeboxBrowsePanel.Padding = new Thickness(12);
        JukeboxBrowsePanelHeading.Foreground = magentaBrush;
        // The queue panel repeats the browse panel's face, border, radius and padding so the two
        // side panels match. The hex string is parsed again here, giving it a separate brush
        // instance.
        JukeboxQueuePanel.Background = panelFace;
        JukeboxQueuePanel.BorderBrush = new SolidColorBrush(ParseSkinColor("#303844"));
        JukeboxQueuePanel.BorderThickness = new Thickness(1.5);
        JukeboxQueuePanel.CornerRadius = new CornerRadius(9);
        JukeboxQueuePanel.Padding = new Thickness(12);
        JukeboxQueueHeadingText.Text = "UP NEXT";
        JukeboxQueueHeadingText.Foreground = magentaBrush;
        JukeboxBrowsePanelHeading.Visibility = Visibility.Visible;
        JukeboxBrowseHeadingPlaque.Visibility = Visibility.Collapsed;
        JukeboxQueueHeadingText.Visibility = Visibility.Visible;
        JukeboxQueueHeadingPlaque.Visibility = Visibility.Collapsed;
        JukeboxQueueList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("NeonQueueListItem");
        // These helpers restyle the quick filters and keypad after the panel faces and headings
        // above are set.
        UpdateNeonQuickFilterAppearance();
        UpdateNeonKeypadAppearance();
        JukeboxBrowseNavigationFrame.Background = new SolidColorBrush(ParseSkinColor("#050811"));
        JukeboxBrowseNavigationFrame.BorderBrush = new SolidColorBrush(ParseSkinColor("#2B4055"));
        JukeboxBrowseNavigationFrame.BorderThickness = new Thickness(1);
        JukeboxBrowseNavigationFrame.CornerRadius = new CornerRadius(6);
        JukeboxBrowseNavigationFrame.Padding = new Thickness(2);
        JukeboxAlphabeticalBrowseButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxGenreBrowseButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxPlaylistsBrowseButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxSongsViewButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        JukeboxAlbumsViewButton.Style = (Style)JukeboxModeView.FindResource("NeonHeaderModeButton");
        // The radius is 22 px on the top corners and 9 px on the bottom. The blue glow is kept
        // faint at 0.22 opacity.
        JukeboxCentrePanel.Background = new SolidColorBrush(ParseSkinColor("#F003050B"));
        JukeboxCentrePanel.BorderBrush = new SolidColorBrush(ParseSkinColor("#25354A"));
        JukeboxCentrePanel.BorderThickness = new Thickness(1);
        JukeboxCentrePanel.CornerRadius = new CornerRadius(22, 22, 9, 9);
        JukeboxCentrePanel.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ParseSkinColor("#147CFF"), BlurRadius = 12, ShadowDepth = 0, Opacity = .22
        };
        // Of the three player frames, only the neon one is left visible.
        JukeboxClassicPlayerFrame.Visibility = Visibility.Collapsed;
        JukeboxGenericPlayerFrame.Visibility = Visibility.Collapsed;
        JukeboxNeonPlayerFrame.Visibility = Visibility.Visible;
        JukeboxNowPlayingPlaque.Visibility = Visibility.Collapsed;
        JukeboxGenericNowPlayingLabel.Visibility = Visibility.Visible;
        JukeboxGenericNowPlayingLabel.Foreground = magentaBrush;
        JukeboxUpNextPlaque.Visibility = Visibility.Collapsed;
        JukeboxGenericUpNextLabel.Visibility = Visibility.Visible;
        JukeboxPlayPauseButton.Style = (Style)JukeboxModeView.FindResource("NeonJukeboxPlayButton");
        JukeboxStopButton.Style = (Style)JukeboxModeView.FindResource("NeonJukeboxStopButton");
        JukeboxPlaybackSlider.Style = (Style)JukeboxModeView.FindResource("NeonPlayerProgressSlider");
        // The volume slider reuses the playback progress style, so both sliders look the same.
        JukeboxVolumeSlider.Style = (Style)JukeboxModeView.FindResource("NeonPlayerProgressSlider");
        JukeboxNowPlayingArtwork.BorderBrush = tubeBrush;
        JukeboxUpNextArtwork.BorderBrush = cyanBrush;
        JukeboxUpNextFrame.Background = new SolidColorBrush(ParseSkinColor("#D9050811"));
        JukeboxUpNextFrame.BorderBrush = new SolidColorBrush(ParseSkinColor("#24455B"));
        JukeboxUpNextFallback.Background = new SolidColorBrush(ParseSkinColor("#07101A"));
        JukeboxUpNextFallbackDisc.Stroke = cyanBrush;
        // This runs last, so responsive sizing takes precedence over the fixed margins, heights
        // and row sizes assigned above.
        ApplyNeonResponsiveLayout();
    }

    /// <summary>
    /// ZIndex orders only siblings within the same Panel, so this affects only the overlay's
    /// siblings.
    /// </summary>
    private void UpdateNeonArchLayering()
    {
        // The overlay drops to 0 only when Neon Midnight is selected and the album detail panel is
        // visible; otherwise it is 4. For example, with the detail panel open in Neon Midnight,
        // siblings with a ZIndex of 1 to 4 draw above the overlay. If IsNeonMidnightSelected is
        // still false when the apply routine calls this, the overlay gets 4 regardless of the
        // detail panel.
        Panel.SetZIndex(JukeboxNeonArchOverlay, IsNeonMidnightSelected && JukeboxAlbumDetailPanel.Visibility == Visibility.Visible ? 0 : 4);
    }
    #endregion
}
