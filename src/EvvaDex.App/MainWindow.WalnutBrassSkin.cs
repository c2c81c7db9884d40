/*
 * Switches the jukebox view into and out of a walnut-and-brass look by setting properties directly
 * on named elements of the main window. The apply method reads brushes, styles and an items-panel
 * template from the jukebox view's resources. It then restyles the shell, header, mode switcher,
 * browse sidebar, centre library grid, queue sidebar and footer, and ends with a responsive layout
 * pass. The reset method undoes only part of that: it hides the walnut-only pieces, collapses the
 * footer row, closes the skin popup and restores the classic plaques and title width. Brushes,
 * border thicknesses, header column widths and button styles that the apply method assigned are
 * left in place by the reset method.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace EvvaDex.App;

/// <summary>
/// Hosts the authentic EvvaDex interface and drives every existing MVVM service.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Restyles the whole jukebox view for the walnut skin in one pass, top to bottom: shell,
    /// header, mode switcher, browse sidebar, centre grid, queue sidebar and footer.
    /// </summary>
    private void ApplyWalnutBrassPresentation()
    {
        // The shared brushes are looked up once and reused below. FindResource searches
        // JukeboxModeView and then its ancestors and application resources, and it throws if a key
        // is absent. A missing key therefore stops the method partway, with every earlier
        // assignment already applied.
        Brush woodBrush = (Brush)JukeboxModeView.FindResource("WalnutWoodBrush");
        Brush brassBrush = (Brush)JukeboxModeView.FindResource("WalnutBrassBrush");
        Brush verticalBrassBrush = (Brush)JukeboxModeView.FindResource("WalnutBrassVerticalBrush");
        Brush blackBrush = (Brush)JukeboxModeView.FindResource("WalnutBlackGlassBrush");
        Brush panelBrush = (Brush)JukeboxModeView.FindResource("WalnutPanelBrush");
        Brush paperBrush = (Brush)JukeboxModeView.FindResource("WalnutPaperBrush");
        Brush tubeBrush = (Brush)JukeboxModeView.FindResource("WalnutTubeBrush");
        JukeboxShellBorder.Background = woodBrush;
        JukeboxShellBorder.BorderBrush = brassBrush;
        JukeboxShellBorder.BorderThickness = new Thickness(6);
        JukeboxShellBorder.CornerRadius = new CornerRadius(42);
        JukeboxShellBorder.Margin = new Thickness(6);
        JukeboxShellBorder.Padding = new Thickness(17);
        // The darker overlay on the inner grid sits over the wood brush of the outer border, so
        // the wood only shows through the 17-unit padding ring.
        JukeboxShellContentGrid.Background = (Brush)JukeboxModeView.FindResource("WalnutDarkWoodOverlayBrush");
        // The other skins' decorations are hidden here. The cabinet rail is collapsed both here
        // and in the reset method.
        JukeboxAmbientGlow.Visibility = Visibility.Collapsed;
        JukeboxArchLayer.Visibility = Visibility.Collapsed;
        JukeboxCrown.Visibility = Visibility.Collapsed;
        JukeboxWalnutCabinetRail.Visibility = Visibility.Collapsed;
        // Both side tubes share one tube brush and one vertical brass border, so they always
        // match. Their detail overlays are walnut-only and are collapsed again on reset.
        JukeboxLeftLightTube.Visibility = Visibility.Visible;
        JukeboxRightLightTube.Visibility = Visibility.Visible;
        JukeboxLeftLightTube.Background = tubeBrush;
        JukeboxRightLightTube.Background = tubeBrush;
        JukeboxLeftLightTube.BorderBrush = verticalBrassBrush;
        JukeboxRightLightTube.BorderBrush = verticalBrassBrush;
        JukeboxLeftLightTube.BorderThickness = new Thickness(6);
        JukeboxRightLightTube.BorderThickness = new Thickness(6);
        JukeboxLeftLightTube.CornerRadius = new CornerRadius(30);
        JukeboxRightLightTube.CornerRadius = new CornerRadius(30);
        JukeboxWalnutLeftTubeDetails.Visibility = Visibility.Visible;
        JukeboxWalnutRightTubeDetails.Visibility = Visibility.Visible;
        JukeboxHeaderBorder.Background = woodBrush;
        JukeboxHeaderBorder.BorderBrush = brassBrush;
        JukeboxHeaderBorder.BorderThickness = new Thickness(4);
        // WPF orders the corners as top-left, top-right, bottom-right, bottom-left, so the header
        // is rounder on top (28) than at the bottom (15).
        JukeboxHeaderBorder.CornerRadius = new CornerRadius(28, 28, 15, 15);
        JukeboxHeaderLayoutGrid.Margin = new Thickness(24, 8, 24, 8);
        // The classic logo replaces the neon panel and brand text. Its 355 maximum width keeps it
        // inside the 390-wide brand column set below.
        JukeboxClassicBrandLogo.Visibility = Visibility.Visible;
        JukeboxNeonBrandPanel.Visibility = Visibility.Collapsed;
        JukeboxBrandText.Visibility = Visibility.Collapsed;
        JukeboxEraText.Visibility = Visibility.Collapsed;
        JukeboxClassicHeaderFrame.Visibility = Visibility.Collapsed;
        // Two fixed columns and one star column. If the layout grid inside its 24-unit side
        // margins is W wide, the mode column gets W minus 566 (390 plus 176). For example, W =
        // 1200 leaves 634.
        JukeboxHeaderBrandColumn.Width = new GridLength(390);
        JukeboxHeaderModeColumn.Width = new GridLength(1, GridUnitType.Star);
        JukeboxHeaderSkinColumn.Width = new GridLength(176);
        JukeboxBrandPanel.HorizontalAlignment = HorizontalAlignment.Left;
        JukeboxClassicBrandLogo.MaxWidth = 355;
        JukeboxClassicBrandLogo.MaxHeight = 92;
        // The gear host replaces the skin selector row. The reset method hides the gear and shows
        // the prompt text, but it does not make the selector row visible again.
        JukeboxSkinSelectorRow.Visibility = Visibility.Collapsed;
        JukeboxWalnutSkinGearHost.Visibility = Visibility.Visible;
        JukeboxSkinPromptText.Visibility = Visibility.Collapsed;

        JukeboxModePanel.Background = new SolidColorBrush(ParseSkinColor("#E7100E0B"));
        JukeboxModePanel.BorderBrush = brassBrush;
        JukeboxModePanel.BorderThickness = new Thickness(2);
        JukeboxModePanel.CornerRadius = new CornerRadius(18);
        JukeboxModePanel.Padding = new Thickness(4);
        // Both header mode buttons share one style. Their captions are set in code so they read
        // the same regardless of earlier content.
        JukeboxHeaderMediaModeButton.Style = (Style)JukeboxModeView.FindResource("WalnutHeaderModeButton");
        JukeboxHeaderKaraokeModeButton.Style = (Style)JukeboxModeView.FindResource("WalnutHeaderModeButton");
        JukeboxHeaderMediaModeButton.Content = "MEDIA PLAYER";
        JukeboxHeaderKaraokeModeButton.Content = "KARAOKE";
        // The selected-mode indicator is three nested layers: a brass frame, a brown gasket and a
        // gradient button. The 3-unit and 2-unit paddings leave visible rings between the layers.
        JukeboxHeaderSelectedModeFrame.Background = brassBrush;
        JukeboxHeaderSelectedModeFrame.BorderBrush = new SolidColorBrush(ParseSkinColor("#3A1A04"));
        JukeboxHeaderSelectedModeFrame.BorderThickness = new Thickness(2);
        JukeboxHeaderSelectedModeFrame.CornerRadius = new CornerRadius(14);
        JukeboxHeaderSelectedModeFrame.Padding = new Thickness(3);
        JukeboxHeaderSelectedModeGasket.Background = new SolidColorBrush(ParseSkinColor("#6B3A11"));
        JukeboxHeaderSelectedModeGasket.CornerRadius = new CornerRadius(11);
        JukeboxHeaderSelectedModeGasket.Padding = new Thickness(2);
        JukeboxHeaderSelectedModeButton.Background = CreateSkinGradient(false, "#FFF0B4", "#F6C76A", "#FFF0B4");
        JukeboxHeaderSelectedModeButton.BorderBrush = new SolidColorBrush(ParseSkinColor("#FFF0B4"));
        JukeboxHeaderSelectedModeButton.BorderThickness = new Thickness(1);
        JukeboxHeaderSelectedModeButton.CornerRadius = new CornerRadius(9);
        JukeboxHeaderSelectedModeButton.Padding = new Thickness(22, 10, 22, 10);
        // The selected slot is labelled as the jukebox mode, because this skin styles only the
        // jukebox view.
        JukeboxHeaderSelectedModeText.Text = "JUKEBOX";
        JukeboxHeaderSelectedModeText.Foreground = new SolidColorBrush(ParseSkinColor("#4B2508"));
        JukeboxHeaderSelectedModeText.FontWeight = FontWeights.Black;
        JukeboxHeaderSelectedModeHighlight.Visibility = Visibility.Visible;
        JukeboxHeaderSelectedModeHighlight.Background = new SolidColorBrush(ParseSkinColor("#FFFFE1"));

        JukeboxBrowsePanel.Background = panelBrush;
        JukeboxBrowsePanel.BorderBrush = brassBrush;
        JukeboxBrowsePanel.BorderThickness = new Thickness(3);
        JukeboxBrowsePanel.CornerRadius = new CornerRadius(16);
        JukeboxBrowsePanel.Padding = new Thickness(10);
        // The heading text is assigned even though its TextBlock is collapsed. The plaque styled
        // just below is what actually shows.
        JukeboxBrowsePanelHeading.Text = "BROWSE";
        JukeboxBrowsePanelHeading.Visibility = Visibility.Collapsed;
        JukeboxBrowseHeadingPlaque.Visibility = Visibility.Visible;
        JukeboxBrowseHeadingPlaque.Style = (Style)JukeboxModeView.FindResource("WalnutSidebarPlaque");
        JukeboxBrowseNavigationFrame.Background = new SolidColorBrush(ParseSkinColor("#15110D"));
        JukeboxBrowseNavigationFrame.BorderBrush = brassBrush;
        JukeboxBrowseNavigationFrame.BorderThickness = new Thickness(2);
        JukeboxBrowseNavigationFrame.CornerRadius = new CornerRadius(8);
        // Every sidebar action button shares one walnut style, and the reset method does not swap
        // these styles back.
        JukeboxAlphabeticalBrowseButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxGenreBrowseButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxPlaylistsBrowseButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxCreatePlaylistButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxEditPlaylistButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxAddPlaylistToQueueButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxAddFolderButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxManageFoldersButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");

        JukeboxCentrePanel.Background = blackBrush;
        JukeboxCentrePanel.BorderBrush = brassBrush;
        JukeboxCentrePanel.BorderThickness = new Thickness(3);
        JukeboxCentrePanel.CornerRadius = new CornerRadius(18);
        JukeboxCentrePanel.Padding = new Thickness(12);
        JukeboxCentreHeader.Visibility = Visibility.Visible;
        // The secondary row is given zero height instead of being collapsed, so whatever it holds
        // takes no space while the primary row takes all the remaining height.
        JukeboxCentreHeaderRow.Height = GridLength.Auto;
        JukeboxCentrePrimaryRow.Height = new GridLength(1, GridUnitType.Star);
        JukeboxCentreSecondaryRow.Height = new GridLength(0);
        // The now-playing strip is hidden for this skin, and the reset method shows it again.
        JukeboxNowPlayingBorder.Visibility = Visibility.Collapsed;
        JukeboxCentreHeading.Visibility = Visibility.Collapsed;
        JukeboxLibrarySummary.Visibility = Visibility.Collapsed;
        // The title panel is narrowed to 154 here, and the reset method puts it back to 190.
        JukeboxCentreTitlePanel.Width = 154;
        JukeboxBrowseModeButtonRow.Margin = new Thickness(0);
        JukeboxSongsViewButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxAlbumsViewButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxAddSelectionButton.Visibility = Visibility.Collapsed;
        JukeboxHeroSearchPanel.Background = new SolidColorBrush(ParseSkinColor("#171716"));
        JukeboxHeroSearchPanel.BorderBrush = new SolidColorBrush(ParseSkinColor("#706043"));
        JukeboxHeroSearchPanel.BorderThickness = new Thickness(1);
        JukeboxHeroSearchPanel.CornerRadius = new CornerRadius(18);
        // Both lists use the same five-column items panel and the same item container style, so
        // songs and albums lay out identically.
        JukeboxLibraryList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource("WalnutFiveColumnItemsPanel");
        JukeboxAlbumList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource("WalnutFiveColumnItemsPanel");
        JukeboxLibraryList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("WalnutLibraryListItem");
        JukeboxAlbumList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("WalnutLibraryListItem");
        // Each list keeps 8 units above and 46 units below it.
        JukeboxLibraryList.Margin = new Thickness(0, 8, 0, 46);
        JukeboxAlbumList.Margin = new Thickness(0, 8, 0, 46);
        // With scrolling disabled in both directions, the ScrollViewer gives the list only its
        // viewport size, so items past one screen are clipped rather than scrolled. The previous
        // and next page buttons styled below become the visible way to move through the library.
        ScrollViewer.SetHorizontalScrollBarVisibility(JukeboxLibraryList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(JukeboxAlbumList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(JukeboxLibraryList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(JukeboxAlbumList, ScrollBarVisibility.Disabled);
        JukeboxPagingPanel.Background = new SolidColorBrush(ParseSkinColor("#17130E"));
        JukeboxPagingPanel.BorderBrush = brassBrush;
        JukeboxPagingPanel.BorderThickness = new Thickness(1);
        JukeboxPagingPanel.CornerRadius = new CornerRadius(8);
        JukeboxPreviousPageButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxNextPageButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");

        JukeboxQueuePanel.Background = paperBrush;
        JukeboxQueuePanel.BorderBrush = brassBrush;
        JukeboxQueuePanel.BorderThickness = new Thickness(3);
        JukeboxQueuePanel.CornerRadius = new CornerRadius(16);
        JukeboxQueuePanel.Padding = new Thickness(9);
        // As with the browse heading, the text is set while its TextBlock stays collapsed, and the
        // queue plaque is shown in its place.
        JukeboxQueueHeadingText.Text = "YOUR SELECTIONS";
        JukeboxQueueHeadingText.Visibility = Visibility.Collapsed;
        JukeboxQueueHeadingPlaque.Visibility = Visibility.Visible;
        JukeboxQueueHeadingPlaque.Style = (Style)JukeboxModeView.FindResource("WalnutSidebarPlaque");
        // The queue save status line is hidden under this skin.
        JukeboxQueueSaveStatusText.Visibility = Visibility.Collapsed;
        JukeboxQueueList.ItemContainerStyle = (Style)JukeboxModeView.FindResource("WalnutQueueListItem");
        JukeboxQueueList.Margin = new Thickness(0, 8, 0, 6);
        JukeboxPlayNextButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxRemoveQueueButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxMoveQueueUpButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        JukeboxClearQueueButton.Style = (Style)JukeboxModeView.FindResource("WalnutActionButton");
        // The footer gets a fixed 176-unit row and the main content takes what is left. For
        // example, an 800-unit grid leaves 624 for the main content.
        JukeboxWalnutFooterConsole.Visibility = Visibility.Visible;
        JukeboxWalnutFooterRow.Height = new GridLength(176);
        JukeboxMainContentRow.Height = new GridLength(1, GridUnitType.Star);
        // Called last, so it runs after every fixed size in this method is set, and nothing later
        // in this method overwrites its adjustments.
        ApplyWalnutResponsiveLayout();
    }

    /// <summary>
    /// Restores the baseline jukebox presentation after the walnut skin was applied.
    /// </summary>
    private void ResetWalnutBrassPresentation()
    {
        // Only visibility, the footer row, the popup, the title width and the plaques are reverted
        // here. All other properties keep their walnut values.
        JukeboxWalnutCabinetRail.Visibility = Visibility.Collapsed;
        JukeboxWalnutFooterConsole.Visibility = Visibility.Collapsed;
        // A zero-height footer row with a star main row gives the main content the full height
        // again.
        JukeboxWalnutFooterRow.Height = new GridLength(0);
        JukeboxMainContentRow.Height = new GridLength(1, GridUnitType.Star);
        JukeboxWalnutLeftTubeDetails.Visibility = Visibility.Collapsed;
        JukeboxWalnutRightTubeDetails.Visibility = Visibility.Collapsed;
        JukeboxWalnutSkinGearHost.Visibility = Visibility.Collapsed;
        // The popup is closed as the gear that hosts it is hidden, so it does not stay open with
        // no visible owner.
        JukeboxWalnutSkinPopup.IsOpen = false;
        JukeboxSkinPromptText.Visibility = Visibility.Visible;
        JukeboxNowPlayingBorder.Visibility = Visibility.Visible;
        JukeboxCentreTitlePanel.Width = 190;
        // Both plaques go back to the classic style. This FindResource call throws in the same way
        // if the key is missing.
        JukeboxBrowseHeadingPlaque.Style = (Style)JukeboxModeView.FindResource("ClassicSidebarPlaque");
        JukeboxQueueHeadingPlaque.Style = (Style)JukeboxModeView.FindResource("ClassicSidebarPlaque");
    }
}
