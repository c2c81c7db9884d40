/*
 * Sizes the jukebox skin's named controls to fit the current canvas. JukeboxSkinCanvas_SizeChanged
 * picks one of three layout routines from the selected skin's DecorationKind, then always calls
 * ApplyJukeboxModernFinish. Each routine returns early until the canvas has a positive size. It
 * then scales a base design size by the canvas size, clamps the result, and writes widths,
 * heights, margins and font sizes directly onto elements. The classic arch routine hands its
 * scales to header, sidebar and player helpers. The neon routine also recomputes the carousel page
 * size and keeps the current first title on screen.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using NAudio.Wave;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using LibVLCSharp.Shared;
using WpfMessageBox = System.Windows.MessageBox;

namespace EvvaDex.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lays out the neon skin against a 1672x941 design size. For example, a 1254x941 canvas
        /// gives ratios 0.75 and 1.0. The smaller one, 0.75, is raised to the 0.78 floor, and
        /// controlScale becomes 0.88.
        /// </summary>
        private void ApplyNeonResponsiveLayout()
        {
            // Before the first measure pass the actual sizes are zero, and every clamp would then
            // sit on its floor, so layout waits for a real size.
            if (JukeboxSkinCanvas is null || JukeboxSkinCanvas.ActualWidth <= 0 || JukeboxSkinCanvas.ActualHeight <= 0)
            {
                return;
            }

            double width = JukeboxSkinCanvas.ActualWidth;
            double height = JukeboxSkinCanvas.ActualHeight;
            double scale = Math.Clamp(Math.Min(width / 1672d, height / 941d), 0.78d, 1.28d);
            // Font sizes use this narrower band, so text grows and shrinks less than the geometry
            // does.
            double controlScale = Math.Clamp(scale, 0.88d, 1.16d);
            // Header height follows canvas height only: 941 gives 84, and very short or very tall
            // canvases stop at 70 or 98.
            double headerHeight = Math.Clamp(84d * (height / 941d), 70d, 98d);
            JukeboxHeaderRow.Height = new GridLength(headerHeight);
            JukeboxHeaderBorder.Margin = new Thickness(7 * scale, 4 * scale, 7 * scale, 4 * scale);
            JukeboxHeaderLayoutGrid.Margin = new Thickness(14 * scale, 4 * scale, 14 * scale, 4 * scale);
            // The brand and skin columns get the same width, which keeps the star-sized mode
            // column in the middle of the header.
            double headerSideWidth = Math.Clamp(300d * scale, 240d, 350d);
            JukeboxHeaderBrandColumn.Width = new GridLength(headerSideWidth);
            JukeboxHeaderModeColumn.Width = new GridLength(1, GridUnitType.Star);
            JukeboxHeaderSkinColumn.Width = new GridLength(headerSideWidth);
            JukeboxNeonBrandPanel.Height = Math.Clamp(54d * scale, 46d, 64d);
            JukeboxHeaderMediaModeButton.Width = Math.Clamp(190d * scale, 145d, 218d);
            JukeboxHeaderMediaModeButton.Height = Math.Clamp(48d * scale, 40d, 56d);
            JukeboxHeaderMediaModeButton.FontSize = 13d * controlScale;
            JukeboxHeaderMediaModeButton.Padding = new Thickness(12 * scale, 7 * scale, 12 * scale, 7 * scale);
            JukeboxHeaderMediaModeButton.Margin = new Thickness(0, 0, 2 * scale, 0);
            JukeboxHeaderKaraokeModeButton.Width = Math.Clamp(190d * scale, 145d, 218d);
            JukeboxHeaderKaraokeModeButton.Height = Math.Clamp(48d * scale, 40d, 56d);
            JukeboxHeaderKaraokeModeButton.FontSize = 13d * controlScale;
            JukeboxHeaderKaraokeModeButton.Padding = new Thickness(12 * scale, 7 * scale, 12 * scale, 7 * scale);
            JukeboxHeaderKaraokeModeButton.Margin = new Thickness(2 * scale, 0, 0, 0);
            JukeboxHeaderSelectedModeFrame.Width = Math.Clamp(190d * scale, 145d, 218d);
            JukeboxHeaderSelectedModeFrame.Height = Math.Clamp(52d * scale, 44d, 60d);
            JukeboxHeaderSelectedModeFrame.Margin = new Thickness(0);
            JukeboxHeaderSelectedModeText.FontSize = 14d * controlScale;
            JukeboxNeonLightingToggle.Width = Math.Clamp(122d * scale, 108d, 140d);
            JukeboxNeonLightingToggle.Height = Math.Clamp(44d * scale, 40d, 52d);
            JukeboxNeonLightingToggle.FontSize = 11d * controlScale;
            JukeboxNeonLightingToggle.Margin = new Thickness(0, 0, Math.Clamp(8d * scale, 6d, 10d), 0);
            JukeboxNeonSkinGearButton.Width = Math.Clamp(44d * scale, 40d, 52d);
            JukeboxNeonSkinGearButton.Height = Math.Clamp(44d * scale, 40d, 52d);

            // This routine reads JukeboxContentGrid.Margin but never assigns it, so it uses
            // whatever margin the element currently holds. The walnut and classic routines both
            // set that margin.
            double contentWidth = width - JukeboxContentGrid.Margin.Left - JukeboxContentGrid.Margin.Right;
            double contentHeight = height - headerHeight - JukeboxContentGrid.Margin.Top - JukeboxContentGrid.Margin.Bottom;
            // The calculator splits the content area into browse, centre and queue widths. The
            // centre width drives the insets and the carousel sizing below.
            NeonColumnLayout columns = NeonResponsiveLayoutCalculator.Calculate(contentWidth, contentHeight);
            JukeboxBrowseColumn.Width = new GridLength(columns.BrowseWidth);
            JukeboxQueueColumn.Width = new GridLength(columns.QueueWidth);
            JukeboxBrowsePanel.Padding = new Thickness(Math.Clamp(12 * scale, 10, 15));
            JukeboxQueuePanel.Padding = new Thickness(Math.Clamp(12 * scale, 10, 15));
            JukeboxQueueHeadingText.FontSize = 17d * controlScale;

            double centreWidth = columns.CentreWidth;
            // Side insets are at least 34 and otherwise 6.8% of the centre width, so an 800-wide
            // centre gets 54.4 on each side.
            double inset = Math.Max(34d, centreWidth * 0.068d);
            double topInset = Math.Max(52d, contentHeight * 0.09d);
            double bottomInset = Math.Max(12d, contentHeight * 0.022d);
            JukeboxCentrePanel.Margin = new Thickness(inset, topInset, inset, bottomInset);
            JukeboxCentrePanel.Padding = new Thickness(Math.Clamp(9d * scale, 7, 12));

            // The secondary row is at least 340 high, or 48% of the content height when that is
            // larger.
            double secondaryRowHeight = Math.Max(340d, contentHeight * 0.48d);
            JukeboxCentreSecondaryRow.Height = new GridLength(secondaryRowHeight);
            double artworkSize = Math.Clamp(205d * scale, 154d, 218d);
            JukeboxNeonNowPlayingContent.Margin = new Thickness(Math.Clamp(25 * scale, 14, 32), Math.Clamp(17 * scale, 10, 22), Math.Clamp(25 * scale, 14, 32), Math.Clamp(14 * scale, 9, 19));
            JukeboxNeonNowPlayingArtwork.Width = artworkSize;
            JukeboxNeonNowPlayingArtwork.Height = artworkSize;
            JukeboxNeonArtworkColumn.Width = new GridLength(artworkSize + Math.Clamp(9 * scale, 7, 14));

            double keypadHeight = Math.Clamp(150d * scale, 132, 168);
            double keypadBottomMargin = Math.Clamp(11d * scale, 7, 15);
            JukeboxNeonKeypadPanel.Height = keypadHeight;
            JukeboxNeonKeypadPanel.Margin = new Thickness(Math.Clamp(20d * scale, 12, 26), 0, Math.Clamp(20d * scale, 12, 26), keypadBottomMargin);
            // keypadClearance is the keypad height plus its bottom margin plus a small gap; at
            // scale 1 that is 150 + 11 + 6 = 167. Both lists and the paging panel use it as their
            // bottom margin, so they end above the keypad.
            double keypadClearance = keypadHeight + keypadBottomMargin + Math.Clamp(6d * scale, 4, 9);

            double volumeRailWidth = Math.Clamp(45 * scale, 38, 58);
            double volumeBarHeight = Math.Clamp(48d * scale, 42, 58);
            // The lists start 10 below the volume bar, which sits at the top of the same area.
            double volumeTopMargin = volumeBarHeight + 10d;
            JukeboxNeonVolumeBar.Height = volumeBarHeight;
            JukeboxNeonVolumeBar.Margin = new Thickness(volumeRailWidth, 0, volumeRailWidth, 0);
            // The horizontal clearance is the volume rail width plus 38. It is applied on both
            // sides of the lists and twice in the carousel width.
            double banksideClearance = volumeRailWidth + 38d;
            JukeboxLibraryList.Margin = new Thickness(banksideClearance, volumeTopMargin, banksideClearance, keypadClearance);
            // The album list copies the library list's margin, so both views occupy the same area.
            JukeboxAlbumList.Margin = JukeboxLibraryList.Margin;

            // The paging panel fills the row between the volume bar and the keypad, with a floor
            // of 100. At scale 1: volume top 58, and 340 - 58 - 167 = 115.
            double pagingBarHeight = Math.Max(100d, secondaryRowHeight - volumeTopMargin - keypadClearance);
            JukeboxPagingPanel.Height = pagingBarHeight;
            JukeboxPagingPanel.Margin = new Thickness(volumeRailWidth, volumeTopMargin, volumeRailWidth, keypadClearance);
            JukeboxPagingPanel.Padding = new Thickness(0);
            JukeboxPreviousPageButton.Width = JukeboxNextPageButton.Width = 30d;
            JukeboxPreviousPageButton.Padding = JukeboxNextPageButton.Padding = new Thickness(2d);
            // The usable carousel width is the centre width less both insets. The next call
            // further subtracts twice the centre panel's left padding, the clearance on both
            // sides, and 12.
            double rotatorWidth = centreWidth - inset * 2d;
            double leftRailAllowance = 2d;
            var neonCarouselLayout = NeonCarouselLayout.Calculate(rotatorWidth - (leftRailAllowance * JukeboxCentrePanel.Padding.Left) - (banksideClearance * 2d) - 12d, pagingBarHeight);
            // The computed card width is stored under the NeonCardWidth resource key on the mode
            // view.
            JukeboxModeView.Resources["NeonCardWidth"] = neonCarouselLayout.Width;
            // A new column count changes which titles each page holds. The first title shown is
            // kept and its new page found by integer division. For example, page 3 at 4 per page
            // starts at title 12. At 5 per page that becomes page 2, which starts at 10 and still
            // shows title 12.
            if (_neonPageSize != neonCarouselLayout.Columns)
            {
                int firstTitleIndex = _jukeboxPageIndex * _neonPageSize;
                _neonPageSize = neonCarouselLayout.Columns;
                _jukeboxPageIndex = firstTitleIndex / _neonPageSize;
                // The page is repopulated only here; a resize that keeps the same column count
                // leaves the page contents alone.
                PopulateCurrentJukeboxPage();
            }

            // The promo strip is 15.5% of the content height, bounded 102 to 142. The queue
            // panel's bottom margin reserves that height plus a gap, so the queue ends above the
            // promo.
            double promoHeight = Math.Clamp(contentHeight * 0.155d, 102d, 142d);
            JukeboxNeonPromoPanel.Height = promoHeight;
            JukeboxQueuePanel.Margin = new Thickness(0, 0, 0, promoHeight + Math.Clamp(14 * scale, 10, 18));
        }

        /// <summary>
        /// Lays out the walnut skin. Unlike the neon routine, it keeps separate width and height
        /// scales: header, footer and tube heights follow height, and insets follow width. The
        /// smaller of the two drives control sizes.
        /// </summary>
        private void ApplyWalnutResponsiveLayout()
        {
            if (JukeboxSkinCanvas is null || JukeboxSkinCanvas.ActualWidth <= 0 || JukeboxSkinCanvas.ActualHeight <= 0)
            {
                return;
            }

            const double walnutBaseWidth = 1672d;
            const double walnutBaseHeight = 941d;
            double width = JukeboxSkinCanvas.ActualWidth;
            double height = JukeboxSkinCanvas.ActualHeight;
            double widthScale = width / walnutBaseWidth;
            double heightScale = height / walnutBaseHeight;
            // Example: at 1254x941, widthScale is 0.75 and heightScale is 1.0. The minimum, 0.75,
            // rises to the 0.76 floor, and controlScale becomes 0.86.
            double sizeScale = Math.Clamp(Math.Min(widthScale, heightScale), 0.76d, 1.28d);
            double controlScale = Math.Clamp(sizeScale, 0.86d, 1.16d);
            // At a height of 941, the header is 136 and the footer 178, each clamped to its own
            // range.
            double headerHeight = Math.Clamp(136d * heightScale, 112d, 160d);
            double footerHeight = Math.Clamp(178d * heightScale, 150d, 218d);
            double sideInset = Math.Clamp(94d * widthScale, 72d, 132d);
            double headerSideInset = Math.Clamp(76d * widthScale, 60d, 122d);
            double bottomInset = Math.Clamp(10d * heightScale, 7d, 16d);

            JukeboxHeaderRow.Height = new GridLength(headerHeight);
            JukeboxHeaderBorder.Margin = new Thickness(headerSideInset, 7 * sizeScale, headerSideInset, 8 * sizeScale);
            JukeboxHeaderLayoutGrid.Margin = new Thickness(22 * sizeScale, 7 * sizeScale, 22 * sizeScale, 7 * sizeScale);
            JukeboxWalnutFooterRow.Height = new GridLength(footerHeight);
            // Unlike the neon routine, this one sets the content grid margin itself, using the
            // width-based side inset.
            JukeboxContentGrid.Margin = new Thickness(sideInset, 0, sideInset, bottomInset);

            // The 840 floor keeps the chrome column maths stable on narrow canvases. At 1672 wide:
            // side inset 94, available width 1484, left column about 285, right column about 282.
            double contentAvailableWidth = Math.Max(840d, width - sideInset * 2d);
            double leftChromeWidth = Math.Clamp(contentAvailableWidth * 0.192d, 220d, 340d);
            double rightChromeWidth = Math.Clamp(contentAvailableWidth * 0.190d, 220d, 340d);
            JukeboxBrowseColumn.Width = new GridLength(leftChromeWidth);
            JukeboxQueueColumn.Width = new GridLength(rightChromeWidth);
            JukeboxBrowsePanel.Padding = new Thickness(Math.Clamp(10d * sizeScale, 8, 13));
            JukeboxQueuePanel.Padding = new Thickness(Math.Clamp(9d * sizeScale, 8, 12));
            JukeboxBrowseHeadingPlaque.Height = Math.Clamp(48d * sizeScale, 40, 58);
            JukeboxQueueHeadingPlaque.Height = Math.Clamp(48d * sizeScale, 40, 58);
            JukeboxBrowseHeadingPlaque.FontSize = 16d * controlScale;
            JukeboxQueueHeadingPlaque.FontSize = 16d * controlScale;
            JukeboxBrowseNavigationFrame.Height = Math.Clamp(39d * sizeScale, 34, 46);

            double lightTubeWidth = Math.Clamp(76d * widthScale, 56d, 94d);
            double lightTubeInset = Math.Clamp(17d * widthScale, 12d, 27d);
            double lightTubeTopInset = Math.Clamp(154d * heightScale, 124d, 194d);
            double lightTubeBottomInset = Math.Clamp(171d * heightScale, 145d, 220d);
            JukeboxLeftLightTube.Width = lightTubeWidth;
            JukeboxRightLightTube.Width = lightTubeWidth;
            JukeboxLeftLightTube.Margin = new Thickness(lightTubeInset, lightTubeTopInset, 0, lightTubeBottomInset);
            JukeboxRightLightTube.Margin = new Thickness(0, lightTubeTopInset, lightTubeInset, lightTubeBottomInset);
            // A corner radius of half the width makes the tube ends fully rounded.
            JukeboxLeftLightTube.CornerRadius = new CornerRadius(lightTubeWidth / 2d);
            JukeboxRightLightTube.CornerRadius = new CornerRadius(lightTubeWidth / 2d);

            // The cabinet rail follows the side and header insets, with floors of 56 and 100. Its
            // bottom margin tracks the footer plus the content bottom inset, less 4.
            JukeboxWalnutCabinetRail.Margin = new Thickness(Math.Max(56d, sideInset - 9d), Math.Max(100d, headerHeight - 7d), Math.Max(56d, sideInset - 9d), footerHeight + bottomInset - 4d);

            double headerSideWidth = Math.Clamp(390d * widthScale, 270d, 455d);
            JukeboxHeaderBrandColumn.Width = new GridLength(headerSideWidth);
            JukeboxHeaderModeColumn.Width = new GridLength(1, GridUnitType.Star);
            JukeboxHeaderSkinColumn.Width = new GridLength(Math.Clamp(176d * widthScale, 146d, 210d));
            JukeboxClassicBrandLogo.MaxWidth = Math.Clamp(355d * sizeScale, 255d, 410d);
            JukeboxClassicBrandLogo.MaxHeight = Math.Clamp(92d * sizeScale, 70d, 108d);
            double modeButtonWidth = Math.Clamp(155d * sizeScale, 124d, 184d);
            double modeButtonHeight = Math.Clamp(48d * sizeScale, 42d, 58d);
            JukeboxHeaderMediaModeButton.Width = modeButtonWidth;
            JukeboxHeaderMediaModeButton.Height = modeButtonHeight;
            JukeboxHeaderMediaModeButton.FontSize = 13.5d * controlScale;
            JukeboxHeaderMediaModeButton.Margin = new Thickness(0, 0, 3d * sizeScale, 0);
            JukeboxHeaderKaraokeModeButton.Width = modeButtonWidth;
            JukeboxHeaderKaraokeModeButton.Height = modeButtonHeight;
            JukeboxHeaderKaraokeModeButton.FontSize = 13.5d * controlScale;
            JukeboxHeaderKaraokeModeButton.Margin = new Thickness(3d * sizeScale, 0, 0, 0);
            JukeboxHeaderSelectedModeFrame.Width = modeButtonWidth;
            JukeboxHeaderSelectedModeFrame.Height = modeButtonHeight + 4d * sizeScale;
            JukeboxHeaderSelectedModeText.FontSize = 14d * controlScale;

            // The mode region is the available width less both chrome columns and 24, with a floor
            // of 420. Below 690 the lists use the four-column panel. At 1484 available the region
            // is about 893, so five columns. At the 840 floor both chrome columns clamp to 220,
            // the region floors at 420, and four columns are used.
            double modeRegionWidth = Math.Max(420d, contentAvailableWidth - leftChromeWidth - rightChromeWidth - 24d);
            string walnutItemsPanelKey = modeRegionWidth < 690d ? "WalnutFourColumnItemsPanel" : "WalnutFiveColumnItemsPanel";
            // FindResource throws if the key is not found, so both panel resources must be
            // reachable from JukeboxModeView. Both lists always get the same panel.
            JukeboxLibraryList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource(walnutItemsPanelKey);
            JukeboxAlbumList.ItemsPanel = (ItemsPanelTemplate)JukeboxModeView.FindResource(walnutItemsPanelKey);

            double nowPlayingWidth = Math.Clamp(contentAvailableWidth * 0.275d, 255d, 410d);
            JukeboxWalnutNowPlayingColumn.Width = new GridLength(nowPlayingWidth);
            JukeboxWalnutVolumeColumn.Width = new GridLength(Math.Clamp(contentAvailableWidth * 0.245d, 235d, 365d));
            // The play button is the footer height minus 108, bounded 48 to 110. A 178 footer
            // gives a 70x70 button.
            double walnutPlayButtonSize = Math.Clamp(footerHeight - 108d, 48d, 110d);
            JukeboxWalnutPlayPauseButton.Width = walnutPlayButtonSize;
            JukeboxWalnutPlayPauseButton.Height = walnutPlayButtonSize;
            JukeboxWalnutPlayPauseButton.FontSize = 25d * controlScale;
        }
        /// <summary>
        /// Dispatches on the selected skin. With no selection nothing runs at all. The kind is
        /// matched as an exact, case-sensitive string. For an unmatched kind no layout routine
        /// runs, but ApplyJukeboxModernFinish still does.
        /// </summary>
        private void JukeboxSkinCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var skin = JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption;
            if (skin is null)
                return;

            if (skin.DecorationKind == "chrome")
                ApplyClassicArchResponsiveLayout();
            else if (skin.DecorationKind == "neon")
                ApplyNeonResponsiveLayout();
            else if (skin.DecorationKind == "walnut")
                ApplyWalnutResponsiveLayout();

            ApplyJukeboxModernFinish();
        }
        /// <summary>
        /// Lays out the classic arch skin against a 1500x850 design size. Both ratios are clamped
        /// to 0.75 to 2.5 before any other use, so no measurement here grows once the canvas passes
        /// 3750 wide or 2125 high.
        /// </summary>
        private void ApplyClassicArchResponsiveLayout()
        {
            if (JukeboxSkinCanvas is null || JukeboxSkinCanvas.ActualWidth <= 0 || JukeboxSkinCanvas.ActualHeight <= 0)
            {
                return;
            }

            double width = JukeboxSkinCanvas.ActualWidth;
            double height = JukeboxSkinCanvas.ActualHeight;

            const double artworkBaseWidth = 1500d;
            const double artworkBaseHeight = 850d;

            double widthRatio = Math.Clamp(width / artworkBaseWidth, 0.75, 2.5);
            double heightRatio = Math.Clamp(height / artworkBaseHeight, 0.75, 2.5);

            // At 1500 wide the side inset is 200 - 44 = 156. It never drops below 106.
            double responsiveSideInset = Math.Max(106d, 200d * widthRatio - 44d);

            double scale = Math.Clamp(
                Math.Min(widthRatio, heightRatio),
                0.82,
                1.50);

            // The sidebar gets a narrower scale band, 0.9 to 1.3, than the header and player,
            // which get 0.82 to 1.5.
            double sideRailScale = Math.Clamp(
                Math.Min(widthRatio, heightRatio),
                0.9,
                1.3);

            double headerSideInset = Math.Max(248d, 310d * widthRatio);
            double headerBaselineHeight = Math.Max(166d, 214d * heightRatio);
            double playerArtworkFooterHeight = Math.Clamp(150d * heightRatio, 125d, 190d);
            double footerMinimumHeight = Math.Max(8d, 10d * heightRatio);

            // The header row stacks the baseline band, the player-artwork band and a minimum
            // footer. The border's top and bottom margins remove the first and last of these, so
            // the border itself is exactly playerArtworkFooterHeight tall. At a height ratio of 1:
            // the row is 214 + 150 + 10 = 374, and the border is 150.
            double headerHeight = headerBaselineHeight + playerArtworkFooterHeight + footerMinimumHeight;

            // Header grid padding stops growing past a scale of 1.2, even though the controls
            // inside continue to 1.5.
            double headerContentScale = Math.Min(scale, 1.20d);
            JukeboxHeaderRow.Height =
                new GridLength(headerHeight);

            JukeboxHeaderBorder.Margin =
                new Thickness(
                    headerSideInset,
                    headerBaselineHeight,
                    headerSideInset,
                    footerMinimumHeight);

            JukeboxHeaderLayoutGrid.Margin =
                new Thickness(
                    20 * headerContentScale,
                    10 * headerContentScale,
                    20 * headerContentScale,
                    10 * headerContentScale);

            // The crown overlay uses its own clamp, 0.75 to 1.5, so it can shrink below the 0.82
            // floor the other controls use.
            double artworkFrameScale = Math.Clamp(Math.Min(widthRatio, heightRatio), 0.75, 1.50);
            ApplyClassicHeaderControlScale(scale);
            ApplyClassicSidebarControlScale(sideRailScale);
            ApplyClassicPlayerControlScale(scale);
            JukeboxClassicCrownOverlay.Width = 210 * artworkFrameScale;
            JukeboxClassicCrownOverlay.Height = 86 * artworkFrameScale;
            JukeboxClassicCrownOverlay.Margin = new Thickness(0, 54 * heightRatio, 0, 0);

            // This follows the same formula as footerMinimumHeight, so the content grid bottom
            // lines up with the header's bottom band.
            double contentBottomInset = Math.Max(8d, 10d * heightRatio);
            JukeboxContentGrid.Margin = new Thickness(responsiveSideInset, 0, responsiveSideInset, contentBottomInset);
        }


        /// <summary>
        /// Sizes the classic player strip. Geometry uses playerScale, clamped 0.86 to 1.22, and
        /// text uses the narrower typographyScale, clamped 0.90 to 1.16. At an input of 1.5 the
        /// play button is 72 x 1.22 = 87.84 while its font is 13 x 1.16 = 15.08.
        /// </summary>
        private void ApplyClassicPlayerControlScale(double controlScale)
        {
            double playerScale = Math.Clamp(controlScale, 0.86d, 1.22d);
            double typographyScale = Math.Clamp(controlScale, 0.90d, 1.16d);
            // The border's padding is zeroed, so all inner spacing comes from the content margin
            // set below.
            JukeboxNowPlayingBorder.Padding = new Thickness(0);
            JukeboxNowPlayingContent.Margin = new Thickness(11d * playerScale, 10d * playerScale, 11d * playerScale, 10d * playerScale);
            JukeboxPlayerMainRow.Height = new GridLength(76d * playerScale);
            JukeboxPlayerGapRow.Height = new GridLength(7d * playerScale);
            JukeboxPlayerNextRow.Height = new GridLength(32d * playerScale);
            JukeboxNowPlayingArtwork.Width = 68d * playerScale;
            JukeboxNowPlayingArtwork.Height = 68d * playerScale;
            JukeboxNowPlayingArtwork.Margin = new Thickness(0, 0, 12d * playerScale, 0);
            JukeboxPlayPauseButton.Width = 72d * playerScale;
            JukeboxPlayPauseButton.Height = 72d * playerScale;
            JukeboxPlayPauseButton.FontSize = 13d * typographyScale;
            JukeboxStopButton.Width = 38d * playerScale;
            JukeboxStopButton.Height = 38d * playerScale;
            JukeboxVolumeColumn.Width = new GridLength(108d * playerScale);
            JukeboxUpNextLabelColumn.Width = new GridLength(158d * playerScale);
            JukeboxUpNextArtwork.Width = 26d * playerScale;
            JukeboxUpNextArtwork.Height = 26d * playerScale;
            JukeboxNowPlayingPlaque.Width = 116d * playerScale;
            JukeboxNowPlayingPlaque.Height = 25d * playerScale;
            JukeboxNowPlayingPlaque.FontSize = 10.5d * typographyScale;
            JukeboxNowPlayingText.FontSize = 16d * typographyScale;
            JukeboxNowPlayingArtistText.FontSize = 10.5d * typographyScale;
            JukeboxPlaybackElapsedText.FontSize = 9d * typographyScale;
            JukeboxPlaybackDurationText.FontSize = 9d * typographyScale;
            JukeboxUpNextPlaque.Height = 26d * playerScale;
            JukeboxUpNextPlaque.FontSize = 9.5d * typographyScale;
            JukeboxUpNextText.FontSize = 11d * typographyScale;
            JukeboxUpNextArtistText.FontSize = 8.5d * typographyScale;
        }

        /// <summary>
        /// Sizes the classic side columns and browse controls. The caller passes a value already
        /// clamped to 0.9 to 1.3, so the first clamp changes nothing for that caller. Panel padding
        /// is additionally capped at scale 1.2, giving at most 13.2.
        /// </summary>
        private void ApplyClassicSidebarControlScale(double sidebarScale)
        {
            double scale = Math.Clamp(sidebarScale, 0.90d, 1.30d);
            double typographyScale = Math.Clamp(sidebarScale, 0.92d, 1.22d);
            JukeboxBrowseColumn.Width = new GridLength(220 * scale);
            JukeboxQueueColumn.Width = new GridLength(275 * scale);
            JukeboxBrowsePanel.Padding = new Thickness(11 * Math.Min(scale, 1.20d));
            JukeboxQueuePanel.Padding = new Thickness(11 * Math.Min(scale, 1.20d));
            JukeboxBrowseHeadingPlaque.Height = 32 * scale;
            JukeboxQueueHeadingPlaque.Height = 32 * scale;
            JukeboxBrowseHeadingPlaque.FontSize = 12d * typographyScale;
            JukeboxQueueHeadingPlaque.FontSize = 12d * typographyScale;
            JukeboxBrowseNavigationFrame.Height = 30d * scale;
            JukeboxAlphabeticalBrowseButton.FontSize = 9.5d * typographyScale;
            JukeboxGenreBrowseButton.FontSize = 9.5d * typographyScale;
            JukeboxPlaylistsBrowseButton.FontSize = 8.8d * typographyScale;

            // Keep classic selector geometry bounded while letting the label scale.
            _classicSelectorGeometryScale = Math.Min(scale, 1.12d);
            _classicSelectorTextScale = Math.Min(typographyScale, 1.10d);
            // The two scale fields are assigned before these three appearance updates run, so
            // anything those updates read from the fields sees the new values.
            UpdateJukeboxLetterButtonAppearance();
            UpdateJukeboxGenreButtonAppearance();
            UpdateJukeboxPlaylistButtonAppearance();
        }

        /// <summary>
        /// Sizes the classic header. The brand column width and the logo's MaxWidth use the same
        /// value, so the logo is never allowed wider than its column. buttonGap is shared by the
        /// media button's right margin and the selected-mode frame's right margin.
        /// </summary>
        private void ApplyClassicHeaderControlScale(double controlScale)
        {
            double scale = Math.Clamp(controlScale, 0.82d, 1.50d);
            double typographyScale = Math.Clamp(controlScale, 0.88d, 1.25d);
            double buttonGap = 7d * scale;

            JukeboxHeaderBrandColumn.Width = new GridLength(190 * typographyScale);
            JukeboxClassicBrandLogo.MaxWidth = 190 * typographyScale;
            JukeboxClassicBrandLogo.MaxHeight = 68 * typographyScale;
            JukeboxEraText.FontSize = 9.5 * typographyScale;

            JukeboxModePanel.CornerRadius = new CornerRadius(7d * scale);
            JukeboxModePanel.Padding = new Thickness(4 * scale);
            // Both mode buttons are switched to the classic style with their labels here. The
            // media button's base width is 142 and the karaoke button's is 120, but both share the
            // 44 base height.
            ApplyClassicHeaderModeButton(JukeboxHeaderMediaModeButton, "MEDIA PLAYER", 142 * scale, 44 * scale,
                10.5d * scale, new Thickness(0, 0, buttonGap, 0));
            ApplyClassicHeaderModeButton(JukeboxHeaderKaraokeModeButton, "KARAOKE", 120 * scale, 44 * scale,
                10.5d * scale, new Thickness(0));

            JukeboxHeaderSelectedModeFrame.Width = 146 * scale;
            JukeboxHeaderSelectedModeFrame.Height = 48 * scale;
            JukeboxHeaderSelectedModeFrame.CornerRadius = new CornerRadius(6d * scale);
            JukeboxHeaderSelectedModeFrame.Padding = new Thickness(3 * scale);
            JukeboxHeaderSelectedModeFrame.Margin = new Thickness(0, 0, buttonGap, 0);
            JukeboxHeaderSelectedModeGasket.CornerRadius = new CornerRadius(4d * scale);
            JukeboxHeaderSelectedModeGasket.Padding = new Thickness(2 * scale);
            JukeboxHeaderSelectedModeButton.CornerRadius = new CornerRadius(3d * scale);
            JukeboxHeaderSelectedModeButton.Padding = new Thickness(5 * scale, 3 * scale, 5 * scale, 3 * scale);
            // This font tracks the geometry scale (up to 1.5), not typographyScale, so it grows
            // together with its frame.
            JukeboxHeaderSelectedModeText.FontSize = 11d * scale;
            JukeboxHeaderSelectedModeHighlight.Margin = new Thickness(5 * scale, 2 * scale, 5 * scale, 0);

            // The skin selector, lighting toggle and prompt all scale with typographyScale only,
            // clamped 0.88 to 1.25.
            JukeboxSkinSelector.Width = 220 * typographyScale;
            JukeboxSkinSelector.Height = 30 * typographyScale;
            JukeboxSkinSelector.FontSize = 11d * typographyScale;
            JukeboxSkinSelector.Margin = new Thickness(0, 3 * typographyScale, 0, 0);
            JukeboxLightingToggle.Width = 132 * typographyScale;
            JukeboxLightingToggle.Height = 26 * typographyScale;
            JukeboxLightingToggle.FontSize = 9.5d * typographyScale;
            JukeboxLightingToggle.Margin = new Thickness(7 * typographyScale, 3 * typographyScale, 0, 0);
            JukeboxSkinPromptText.FontSize = 9.5d * typographyScale;
        }

        /// <summary>
        /// Returns a header mode button to the general JukeboxButton style. The local width,
        /// height, font size, brushes and border thickness are cleared so the style's values take
        /// effect again. Padding and margin are set explicitly, because the classic routine also
        /// assigns them.
        /// </summary>
        private void ResetJukeboxHeaderModeButton(Button button, string content, Thickness margin)
        {
            button.Style = (Style)JukeboxModeView.FindResource("JukeboxButton");
            button.Content = content;
            button.ClearValue(WidthProperty);
            button.ClearValue(HeightProperty);
            button.ClearValue(Control.FontSizeProperty);
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
            button.ClearValue(Control.BorderBrushProperty);
            button.ClearValue(Control.BorderThicknessProperty);
            button.Padding = new Thickness(12, 8, 12, 8);
            button.Margin = margin;
        }

        /// <summary>
        /// Applies the classic mode-button style and sizes. Padding is derived from the height's
        /// ratio to 44: a height of 44 gives 14,7,14,7, and a height of 52.8 gives
        /// 16.8,8.4,16.8,8.4.
        /// </summary>
        private void ApplyClassicHeaderModeButton(Button button, string content, double width, double height,
            double fontSize, Thickness margin)
        {
            button.Style = (Style)JukeboxModeView.FindResource("ClassicHeaderModeButton");
            button.Content = content;
            button.Width = width;
            button.Height = height;
            button.FontSize = fontSize;
            button.Padding = new Thickness(14 * (height / 44d), 7 * (height / 44d), 14 * (height / 44d), 7 * (height / 44d));
            button.Margin = margin;
        }
    }
}
