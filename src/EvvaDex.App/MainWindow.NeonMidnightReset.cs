/*
 * Returns the jukebox view from the neon midnight presentation to its standard layout, all on the
 * UI elements and resources of the jukebox view. It hides every neon-only element and closes the
 * neon skin popup, then makes the standard header, now-playing and era elements visible again. It
 * rebinds several brushes to resource keys, rebuilds the centre grid's rows and the library and
 * album lists' panels and scrolling, and restyles the paging and queue controls. It ends by giving
 * each jukebox button one of two resource styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EvvaDex.App;

public partial class MainWindow
{
    private void ResetNeonMidnightPresentation()
    {
        // Puts the arch overlay back on layer 4 of its parent panel whatever value it held before,
        // so it stacks at that layer when it is shown again; collapsed elements take no layout
        // space.
        Panel.SetZIndex(JukeboxNeonArchOverlay, 4);
        JukeboxNeonArchOverlay.Visibility = Visibility.Collapsed;
        JukeboxNeonBrandPanel.Visibility = Visibility.Collapsed;
        JukeboxNeonPlayerFrame.Visibility = Visibility.Collapsed;
        JukeboxNeonNowPlayingContent.Visibility = Visibility.Collapsed;
        JukeboxNeonBrowseBranch.Visibility = Visibility.Collapsed;
        JukeboxNeonLowerConsoleFrame.Visibility = Visibility.Collapsed;
        JukeboxNeonKeypadPanel.Visibility = Visibility.Collapsed;
        JukeboxNeonPromoPanel.Visibility = Visibility.Collapsed;
        JukeboxNeonSkinGearHost.Visibility = Visibility.Collapsed;
        // The popup's open state is its own property, separate from the visibility of the gear
        // host, so it is closed directly.
        JukeboxNeonSkinPopup.IsOpen = false;

        JukeboxSkinSelectorRow.Visibility = Visibility.Visible;
        JukeboxCentreHeader.Visibility = Visibility.Visible;
        JukeboxNowPlayingContent.Visibility = Visibility.Visible;
        JukeboxEraText.Visibility = Visibility.Visible;

        // A null Effect removes whatever effect was assigned to these frames before.
        JukeboxHeaderSelectedModeFrame.Effect = null;
        JukeboxCentrePanel.Effect = null;

        // SetResourceReference replaces any local foreground with a dynamic lookup, so later
        // changes to these resource keys reach the text without another call.
        JukeboxBrowsePanelHeading.SetResourceReference(
            TextBlock.ForegroundProperty,
            "JukeboxAccentBrush");

        JukeboxQueueHeadingText.SetResourceReference(
            TextBlock.ForegroundProperty,
            "JukeboxQueueTextBrush");

        JukeboxGenericNowPlayingLabel.SetResourceReference(
            TextBlock.ForegroundProperty,
            "JukeboxSecondaryAccentBrush");

        // These are fixed local brushes built from literal colours, and a new brush is made on
        // each reset; unlike the resource references above, they do not follow resource changes.
        JukeboxNowPlayingArtwork.BorderBrush =
            new SolidColorBrush(ParseSkinColor("#F1D88E"));

        JukeboxUpNextArtwork.BorderBrush =
            new SolidColorBrush(ParseSkinColor("#F1D88E"));

        JukeboxUpNextFrame.Background =
            new SolidColorBrush(ParseSkinColor("#4C050708"));

        JukeboxUpNextFrame.BorderBrush =
            new SolidColorBrush(ParseSkinColor("#785D5140"));

        JukeboxUpNextFallback.Background =
            new SolidColorBrush(ParseSkinColor("#241009"));

        JukeboxUpNextFallbackDisc.Stroke =
            new SolidColorBrush(ParseSkinColor("#D8C89C"));

        // The header and secondary rows size to their content, and the primary row takes all
        // remaining height; the lists, paging panel and empty-library panel share row 1, and the
        // now-playing border sits in row 2.
        JukeboxCentreHeaderRow.Height = GridLength.Auto;
        JukeboxCentrePrimaryRow.Height = new GridLength(1, GridUnitType.Star);
        JukeboxCentreSecondaryRow.Height = GridLength.Auto;

        Grid.SetRow(JukeboxLibraryList, 1);
        Grid.SetRow(JukeboxAlbumList, 1);
        Grid.SetRow(JukeboxPagingPanel, 1);
        Grid.SetRow(JukeboxEmptyLibraryPanel, 1);
        Grid.SetRow(JukeboxNowPlayingBorder, 2);

        // The 50-unit bottom margin keeps list items clear of the paging panel, which shares row
        // 1, is bottom-aligned and is 39 high, leaving an 11-unit gap.
        JukeboxLibraryList.Margin = new Thickness(0, 12, 0, 50);
        JukeboxAlbumList.Margin = new Thickness(0, 12, 0, 50);
        // FindResource throws if the key is not found, and the cast throws if the resource is of
        // another type.
        JukeboxLibraryList.ItemsPanel =
            (ItemsPanelTemplate)JukeboxModeView.FindResource("JukeboxWrapItemsPanel");
        JukeboxAlbumList.ItemsPanel =
            (ItemsPanelTemplate)JukeboxModeView.FindResource("JukeboxWrapItemsPanel");
        JukeboxLibraryList.ItemContainerStyle =
            (Style)JukeboxModeView.FindResource("JukeboxListItem");
        JukeboxAlbumList.ItemContainerStyle =
            (Style)JukeboxModeView.FindResource("JukeboxListItem");

        // With horizontal scrolling disabled, the lists get the viewport width, so a wrap panel
        // can break items into rows instead of laying them out in one unbounded line.
        ScrollViewer.SetHorizontalScrollBarVisibility(
            JukeboxLibraryList,
            ScrollBarVisibility.Disabled);

        ScrollViewer.SetHorizontalScrollBarVisibility(
            JukeboxAlbumList,
            ScrollBarVisibility.Disabled);

        ScrollViewer.SetVerticalScrollBarVisibility(
            JukeboxLibraryList,
            ScrollBarVisibility.Auto);

        ScrollViewer.SetVerticalScrollBarVisibility(
            JukeboxAlbumList,
            ScrollBarVisibility.Auto);

        JukeboxPagingPanel.Height = 39;
        JukeboxPagingPanel.Padding = new Thickness(9, 5, 9, 5);
        JukeboxPreviousPageButton.Padding = new Thickness(14, 4, 14, 4);
        JukeboxNextPageButton.Padding = new Thickness(14, 4, 14, 4);
        JukeboxPagingPanel.Margin = new Thickness(0);
        JukeboxPagingPanel.VerticalAlignment = VerticalAlignment.Bottom;
        JukeboxPagingPanel.Background = null;
        // The background and border are bound to resource keys, so theme changes to those keys
        // apply to the paging bar.
        JukeboxPagingPanel.SetResourceReference(
            Border.BackgroundProperty,
            "JukeboxRaisedBrush");
        JukeboxPagingPanel.SetResourceReference(
            Border.BorderBrushProperty,
            "JukeboxSecondaryAccentBrush");
        JukeboxPagingPanel.BorderThickness = new Thickness(1);
        JukeboxPageSummary.Visibility = Visibility.Visible;
        JukeboxPreviousPageButton.Content = "◀  PREVIOUS";
        JukeboxNextPageButton.Content = "NEXT  ▶";
        // Clearing the local width and height lets the buttons size from their style or content
        // again.
        JukeboxPreviousPageButton.ClearValue(FrameworkElement.WidthProperty);
        JukeboxPreviousPageButton.ClearValue(FrameworkElement.HeightProperty);
        JukeboxNextPageButton.ClearValue(FrameworkElement.WidthProperty);
        JukeboxNextPageButton.ClearValue(FrameworkElement.HeightProperty);

        JukeboxQueuePanel.Margin = new Thickness(0);
        JukeboxQueueList.Margin = new Thickness(0, 12, 0, 9);
        JukeboxQueueSaveStatusText.Visibility = Visibility.Visible;
        JukeboxRepeatToggle.Visibility = Visibility.Visible;
        JukeboxShuffleToggle.Visibility = Visibility.Visible;
        JukeboxRemoveQueueButton.Visibility = Visibility.Visible;
        JukeboxMoveQueueUpButton.Visibility = Visibility.Visible;
        JukeboxPlayNextButton.Content = "PLAY NEXT";
        JukeboxClearQueueButton.Content = "CLEAR";
        // The four queue action buttons are placed at the corners of their grid, using rows 0 and
        // 2 and columns 0 and 2.
        Grid.SetRow(JukeboxPlayNextButton, 0);
        Grid.SetColumn(JukeboxPlayNextButton, 0);
        Grid.SetRow(JukeboxRemoveQueueButton, 0);
        Grid.SetColumn(JukeboxRemoveQueueButton, 2);
        Grid.SetRow(JukeboxMoveQueueUpButton, 2);
        Grid.SetColumn(JukeboxMoveQueueUpButton, 0);
        Grid.SetRow(JukeboxClearQueueButton, 2);
        Grid.SetColumn(JukeboxClearQueueButton, 2);

        // Each button gets either the JukeboxButton or the JukeboxPrimaryButton style. The
        // paddings set earlier are local values, and local values take precedence over style
        // setters, so they still apply after these styles are assigned.
        JukeboxAlphabeticalBrowseButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxGenreBrowseButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxPlaylistsBrowseButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxSongsViewButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxAlbumsViewButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxAddSelectionButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxCreatePlaylistButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxEditPlaylistButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxAddPlaylistToQueueButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxAddFolderButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxManageFoldersButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxPreviousPageButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxNextPageButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxPlayNextButton.Style = (Style)JukeboxModeView.FindResource("JukeboxPrimaryButton");
        JukeboxRemoveQueueButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxMoveQueueUpButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
        JukeboxClearQueueButton.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
    }
}
