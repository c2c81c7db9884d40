/*
 * Drives the jukebox browse panel: the artist, title and NEON search boxes, the A-Z, genre and
 * playlist selectors, the NEON quick-filter buttons and letter keypad, the skin-menu popups, and
 * the per-skin styling of selector buttons. The handlers share a set of filter fields: letter
 * range, genre, NEON quick genre and decade, page index and index mode. Each handler changes those
 * fields, resets the page to 0 and calls ApplyJukeboxFilter, directly or through
 * SetJukeboxIndexMode. It then refreshes the affected buttons, which mark selection through
 * AutomationProperties.ItemStatus and resource-referenced brushes. The _updatingJukeboxSearch flag
 * lets ClearJukeboxSearchBoxes empty the boxes without their TextChanged handlers refiltering once
 * per box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using EvvaDex.Core;
using MediaColor = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Button = System.Windows.Controls.Button;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a two-point brush running left to right when horizontal, otherwise top to bottom,
    /// with the colours spread evenly along it. For example, three colours get offsets 0, 0.5 and
    /// 1, and a single colour gets offset 0. An empty array yields a brush with no stops.
    /// </summary>
    private static LinearGradientBrush CreateSkinGradient(bool horizontal, params string[] colours)
    {
        LinearGradientBrush result = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = horizontal ? new Point(1, 0) : new Point(0, 1)
        };

        for (int i = 0; i < colours.Length; i++)
        {
            // The single-colour case is needed because i / (Length - 1) would be 0/0 there, which
            // gives NaN rather than a usable offset.
            double offset = colours.Length == 1 ? 0 : i / (double)(colours.Length - 1);
            result.GradientStops.Add(new GradientStop(ParseSkinColor(colours[i]), offset));
        }

        return result;
    }

    /// <summary>
    /// ColorConverter accepts colour names and hex notation. An unrecognised string fails with an
    /// exception here instead of falling back to a default colour.
    /// </summary>
    private static MediaColor ParseSkinColor(string colour) => (MediaColor)ColorConverter.ConvertFromString(colour);

    /// <summary>
    /// Both classic search boxes route to ApplyJukeboxSearch, which ignores programmatic clears and
    /// decides which browse filter to reset.
    /// </summary>
    private void JukeboxArtistSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyJukeboxSearch();
    }

    private void JukeboxTitleSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyJukeboxSearch();
    }

    private void JukeboxSearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Searching is a fresh browsing context. Leave any album-detail page here.
        ExitJukeboxAlbumDetailForNavigation(refreshBrowse: true);
    }

    /// <summary>
    /// The NEON box is ignored while ClearJukeboxSearchBoxes is running and whenever another skin
    /// is active. This lets edits made through another skin leave the filters alone.
    /// </summary>
    private void JukeboxNeonSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_updatingJukeboxSearch || !IsNeonMidnightSelected)
        {
            return;
        }

        // Non-blank text widens the letter filter to ALL so the search covers every title.
        // Emptying the box later does not restore the earlier letter, and the genre filter is
        // never touched here.
        if (!string.IsNullOrWhiteSpace(JukeboxNeonSearchBox.Text))
        {
            _jukeboxLetterFilter = "ALL";
        }

        _jukeboxPageIndex = 0;
        ApplyJukeboxFilter();
        UpdateJukeboxLetterButtonAppearance();
        // The keypad's clear key counts as selected only while this box is blank, so the keypad
        // must be refreshed after every edit.
        UpdateNeonKeypadAppearance();
    }

    private void JukeboxNeonSkinGearButton_Click(object sender, RoutedEventArgs e)
    {
        // The gear button toggles the popup, so a second click closes it again.
        JukeboxNeonSkinPopup.IsOpen = !JukeboxNeonSkinPopup.IsOpen;
    }

    private void JukeboxNeonSkinSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Keep the compact skin menu behaviour transient: once a skin is chosen, the
        // launcher disappears again until the operator deliberately reopens it.
        if (JukeboxNeonSkinPopup is not null)
        {
            JukeboxNeonSkinPopup.IsOpen = false;
        }
    }

    private void JukeboxWalnutSkinGearButton_Click(object sender, RoutedEventArgs e)
    {
        JukeboxWalnutSkinPopup.IsOpen = !JukeboxWalnutSkinPopup.IsOpen;
    }

    private void JukeboxWalnutSkinSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Keep the Walnut skin-change control as transient as NEON's launcher.
        if (JukeboxWalnutSkinPopup is not null)
        {
            JukeboxWalnutSkinPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// The button's Tag picks the quick filter. "genre:&lt;name&gt;" sets a genre, and
    /// "decade:&lt;number&gt;" sets a decade start. Any other tag, such as "all", leaves both null.
    /// The letter, genre and quick filters are all reset first, so at most one quick filter is ever
    /// active. The search boxes are left as they are, unlike the keypad and side-panel selectors.
    /// </summary>
    private void JukeboxNeonQuickFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string filter })
        {
            return;
        }

        _jukeboxLetterFilter = "ALL";
        _jukeboxGenreFilter = AllGenreFilter;
        _jukeboxNeonQuickGenre = null;
        _jukeboxNeonDecade = null;

        if (filter.StartsWith("genre:", StringComparison.Ordinal))
        {
            // The range slice takes everything after the prefix, so "genre:Rock" stores "Rock".
            // The prefix match is ordinal, so "Genre:Rock" would match neither branch.
            _jukeboxNeonQuickGenre = filter["genre:".Length..];
        }
        else if (filter.StartsWith("decade:", StringComparison.Ordinal)
                 && int.TryParse(filter["decade:".Length..], out int decadeStart))
        {
            // A Tag such as "decade:1980" stores 1980. An unparseable decade leaves no quick
            // filter set, even though the status line still names the button.
            _jukeboxNeonDecade = decadeStart;
        }

        _jukeboxPageIndex = 0;
        ApplyJukeboxFilter();
        UpdateNeonQuickFilterAppearance();
        UpdateNeonKeypadAppearance();
        // sender already matched the Button pattern above, and Button derives from ContentControl,
        // so this cast succeeds. The label shown is the button's Content, not its Tag.
        StatusText.Text = filter == "all"
            ? "Showing every genre in your music catalogue."
            : $"Neon quick filter: {((System.Windows.Controls.ContentControl)sender).Content}.";
    }

    /// <summary>
    /// Keypad buttons carry "letter:&lt;X&gt;" or "clear" Tags. Any other Tag is ignored without
    /// changing state.
    /// </summary>
    private void JukeboxNeonKeypadButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string action })
        {
            return;
        }

        if (action.StartsWith("letter:", StringComparison.Ordinal))
        {
            string letter = action["letter:".Length..];

            _jukeboxNeonQuickGenre = null;
            _jukeboxNeonDecade = null;
            _jukeboxGenreFilter = AllGenreFilter;
            // A single key becomes a one-letter range. For example, "letter:M" gives "M-M", the
            // same form UpdateNeonKeypadAppearance compares against.
            _jukeboxLetterFilter = $"{letter}-{letter}";
            _jukeboxPageIndex = 0;
            // The boxes must be emptied before SetJukeboxIndexMode. That method resets the letter
            // filter to ALL whenever search text is present, which would throw away the "M-M" just
            // set.
            ClearJukeboxSearchBoxes();
            // This switches to alphabetical mode, saves that choice, and runs ApplyJukeboxFilter.
            // Through UpdateJukeboxIndexModeAppearance it also refreshes the letter buttons.
            SetJukeboxIndexMode(JukeboxIndexMode.Alphabetical, true);
            UpdateJukeboxLetterButtonAppearance();
            UpdateNeonQuickFilterAppearance();
            UpdateNeonKeypadAppearance();
            StatusText.Text = $"Showing titles beginning with {letter}.";
        }
        else if (action == "clear")
        {
            // Clear puts every browse filter back to its default, so afterwards the clear key
            // itself reads as selected.
            _jukeboxNeonQuickGenre = null;
            _jukeboxNeonDecade = null;
            _jukeboxLetterFilter = "ALL";
            _jukeboxGenreFilter = AllGenreFilter;
            // Reset also clears the shared search boxes.
            ClearJukeboxSearchBoxes();
            _jukeboxPageIndex = 0;
            SetJukeboxIndexMode(JukeboxIndexMode.Alphabetical, true);
            UpdateNeonQuickFilterAppearance();
            UpdateNeonKeypadAppearance();
            StatusText.Text = "Showing all titles in alphabetical order.";
        }
    }

    /// <summary>
    /// Raising the flag makes the TextChanged handlers return early for each box. Callers then
    /// apply the filter once themselves. The finally block lowers the flag even if a Clear call
    /// throws, because a stuck flag would silence all later searches.
    /// </summary>
    private void ClearJukeboxSearchBoxes()
    {
        _updatingJukeboxSearch = true;
        try
        {
            JukeboxNeonSearchBox?.Clear();
            JukeboxArtistSearchBox?.Clear();
            JukeboxTitleSearchBox?.Clear();
        }
        finally
        {
            _updatingJukeboxSearch = false;
        }
    }

    /// <summary>
    /// This only runs once the NEON browse branch exists. Only the accessibility ItemStatus is
    /// written here; no brushes are set.
    /// </summary>
    private void UpdateNeonQuickFilterAppearance()
    {
        if (JukeboxNeonBrowseBranch is null)
        {
            return;
        }

        foreach (Button button in new[]
        {
            JukeboxNeonRockButton,
            JukeboxNeonPopButton,
            JukeboxNeonDanceButton,
            JukeboxNeonRnbButton,
            JukeboxNeonHipHopButton,
            JukeboxNeonCountryButton,
            JukeboxNeon80sButton,
            JukeboxNeon90sButton,
            JukeboxNeon00sButton,
            JukeboxNeonAllGenresButton
        })
        {
            string? filter = button.Tag as string;
            // The "all" button is selected only when neither a quick genre nor a decade is set.
            // Genre tags need an exact ordinal match. Decade tags are compared as numbers, so
            // "decade:1990" is selected when the decade is 1990. A button with a null or other Tag
            // is never selected.
            bool selected = filter == "all"
                ? _jukeboxNeonQuickGenre is null && _jukeboxNeonDecade is null
                : filter?.StartsWith("genre:", StringComparison.Ordinal) == true
                    ? string.Equals(_jukeboxNeonQuickGenre, filter["genre:".Length..], StringComparison.Ordinal)
                    : filter?.StartsWith("decade:", StringComparison.Ordinal) == true
                      && int.TryParse(filter["decade:".Length..], out int decade)
                      && _jukeboxNeonDecade == decade;

            // Automation.ItemStatus keeps the active state available to assistive technologies.
            AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
        }
    }

    /// <summary>
    /// Only Buttons that are direct children of UniformGrid rows inside the keypad panel are
    /// checked. Anything else in the panel is skipped.
    /// </summary>
    private void UpdateNeonKeypadAppearance()
    {
        if (JukeboxNeonKeypadPanel is null)
        {
            return;
        }

        foreach (UniformGrid row in JukeboxNeonKeypadPanel.Children.OfType<UniformGrid>())
        {
            foreach (Button button in row.Children.OfType<Button>())
            {
                string? keyTag = button.Tag as string;
                bool selected = false;

                if (keyTag?.StartsWith("letter:", StringComparison.Ordinal) == true)
                {
                    string key = keyTag["letter:".Length..];
                    // A letter key is lit only in alphabetical mode and only for an exact
                    // one-letter range. For example, key "Q" needs the filter to be "Q-Q". Any
                    // other letter-filter value lights no letter key.
                    selected = _jukeboxIndexMode == JukeboxIndexMode.Alphabetical
                        && string.Equals(_jukeboxLetterFilter, $"{key}-{key}", StringComparison.Ordinal);
                }
                else if (string.Equals(keyTag, "clear", StringComparison.Ordinal))
                {
                    // The clear key is lit only when every filter is at its default and the NEON
                    // search box is blank. This is the state the clear action produces.
                    selected = _jukeboxIndexMode == JukeboxIndexMode.Alphabetical
                        && string.Equals(_jukeboxLetterFilter, "ALL", StringComparison.Ordinal)
                        && string.Equals(_jukeboxGenreFilter, AllGenreFilter, StringComparison.Ordinal)
                        && _jukeboxNeonQuickGenre is null
                        && _jukeboxNeonDecade is null
                        && string.IsNullOrWhiteSpace(JukeboxNeonSearchBox?.Text);
                }

                AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
            }
        }
    }

    /// <summary>
    /// Returns early while a programmatic clear is running or before both boxes exist. Otherwise it
    /// always refilters from page 0, including when the text has just been erased.
    /// </summary>
    private void ApplyJukeboxSearch()
    {
        if (_updatingJukeboxSearch || JukeboxArtistSearchBox is null || JukeboxTitleSearchBox is null)
        {
            return;
        }

        bool hasSearchText = !string.IsNullOrWhiteSpace(JukeboxArtistSearchBox.Text)
                             || !string.IsNullOrWhiteSpace(JukeboxTitleSearchBox.Text);

        // With search text present, only the active mode's filter is widened, so the search spans
        // the whole catalogue. For example, in Genre mode the letter filter is left as it was. The
        // NEON box is not considered here.
        if (hasSearchText
            && _jukeboxIndexMode == JukeboxIndexMode.Alphabetical
            && !string.Equals(_jukeboxLetterFilter, "ALL", StringComparison.Ordinal))
        {
            _jukeboxLetterFilter = "ALL";
            UpdateJukeboxLetterButtonAppearance();
        }

        if (hasSearchText
            && _jukeboxIndexMode == JukeboxIndexMode.Genre
            && !string.Equals(_jukeboxGenreFilter, AllGenreFilter, StringComparison.Ordinal))
        {
            _jukeboxGenreFilter = AllGenreFilter;
            UpdateJukeboxGenreButtonAppearance();
        }

        _jukeboxPageIndex = 0;
        ApplyJukeboxFilter();
    }

    /// <summary>
    /// Each browse-mode button saves the chosen mode, unlike callers that pass persist false.
    /// </summary>
    private void JukeboxAlphabeticalBrowseButton_Click(object sender, RoutedEventArgs e) =>
        SetJukeboxIndexMode(JukeboxIndexMode.Alphabetical, persist: true);

    private void JukeboxGenreBrowseButton_Click(object sender, RoutedEventArgs e) =>
        SetJukeboxIndexMode(JukeboxIndexMode.Genre, persist: true);

    private void JukeboxPlaylistsBrowseButton_Click(object sender, RoutedEventArgs e) =>
        SetJukeboxIndexMode(JukeboxIndexMode.Playlists, persist: true);

    /// <summary>
    /// Switches the browse index and restarts paging. If any search text is present, the new mode's
    /// filter is widened to all. The NEON box counts only while that skin is selected, and
    /// Playlists mode has no filter to widen. The appearance is refreshed before filtering, and the
    /// store is written only once it is ready.
    /// </summary>
    private void SetJukeboxIndexMode(JukeboxIndexMode mode, bool persist)
    {
        _jukeboxIndexMode = mode;
        _jukeboxPageIndex = 0;
        if (!string.IsNullOrWhiteSpace(JukeboxArtistSearchBox?.Text)
            || !string.IsNullOrWhiteSpace(JukeboxTitleSearchBox?.Text)
            || (IsNeonMidnightSelected && !string.IsNullOrWhiteSpace(JukeboxNeonSearchBox?.Text)))
        {
            if (mode == JukeboxIndexMode.Alphabetical)
            {
                _jukeboxLetterFilter = "ALL";
            }
            else if (mode == JukeboxIndexMode.Genre)
            {
                _jukeboxGenreFilter = AllGenreFilter;
            }
        }

        UpdateJukeboxIndexModeAppearance();

        if (persist && _storeReady)
        {
            // The setting is stored as the enum member's name, for example "Genre".
            _store.SetSetting(JukeboxIndexModeSettingKey, mode.ToString());
        }

        ApplyJukeboxFilter();
    }

    /// <summary>
    /// If any of the three scrollers is missing, nothing is updated, including the mode buttons.
    /// Otherwise exactly one scroller is visible, matching the mode. All three selector lists and
    /// the playlist workflow are then refreshed, whichever mode is active.
    /// </summary>
    private void UpdateJukeboxIndexModeAppearance()
    {
        if (JukeboxLetterFilterScroller is null ||
            JukeboxGenreFilterScroller is null ||
            JukeboxPlaylistFilterScroller is null)
        {
            return;
        }

        bool alphabetical = _jukeboxIndexMode == JukeboxIndexMode.Alphabetical;
        bool genre = _jukeboxIndexMode == JukeboxIndexMode.Genre;
        bool playlists = _jukeboxIndexMode == JukeboxIndexMode.Playlists;

        JukeboxLetterFilterScroller.Visibility = alphabetical ? Visibility.Visible : Visibility.Collapsed;
        JukeboxGenreFilterScroller.Visibility = genre ? Visibility.Visible : Visibility.Collapsed;
        JukeboxPlaylistFilterScroller.Visibility = playlists ? Visibility.Visible : Visibility.Collapsed;

        SetJukeboxIndexButtonAppearance(JukeboxAlphabeticalBrowseButton, alphabetical);
        SetJukeboxIndexButtonAppearance(JukeboxGenreBrowseButton, genre);
        SetJukeboxIndexButtonAppearance(JukeboxPlaylistsBrowseButton, playlists);
        UpdateJukeboxLetterButtonAppearance();
        UpdateJukeboxGenreButtonAppearance();
        UpdateJukeboxPlaylistButtonAppearance();
        UpdateJukeboxPlaylistWorkflowAppearance();
    }

    /// <summary>
    /// Brushes are set as resource references rather than as values, so they re-resolve when the
    /// skin swaps those resource keys.
    /// </summary>
    private static void SetJukeboxIndexButtonAppearance(Button button, bool selected)
    {
        AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
        button.SetResourceReference(
            System.Windows.Controls.Control.BackgroundProperty,
            selected ? "JukeboxIndexSelectedBrush" : "JukeboxIndexIdleBrush");
        button.SetResourceReference(
            System.Windows.Controls.Control.ForegroundProperty,
            selected ? "JukeboxIndexSelectedTextBrush" : "JukeboxIndexIdleTextBrush");
        button.SetResourceReference(
            System.Windows.Controls.Control.BorderBrushProperty,
            selected ? "JukeboxSecondaryAccentBrush" : "JukeboxAccentBrush");
    }

    /// <summary>
    /// The Tag is stored verbatim as the letter filter and compared ordinally when highlighting.
    /// The genre filter and the index mode are left unchanged. The boxes are cleared first, and
    /// their suppressed TextChanged events cannot undo the new filter.
    /// </summary>
    private void JukeboxLetterFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string filter })
        {
            return;
        }

        ClearJukeboxSearchBoxes();

        _jukeboxLetterFilter = filter;
        _jukeboxNeonQuickGenre = null;
        _jukeboxNeonDecade = null;
        _jukeboxPageIndex = 0;
        ApplyJukeboxFilter();
        UpdateJukeboxLetterButtonAppearance();
        UpdateNeonQuickFilterAppearance();
        UpdateNeonKeypadAppearance();
    }

    /// <summary>
    /// This mirrors the letter selector. The genre Tag replaces only the genre filter, and the
    /// letter range stays as it was.
    /// </summary>
    private void JukeboxGenreFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string filter })
        {
            return;
        }

        ClearJukeboxSearchBoxes();

        _jukeboxGenreFilter = filter;
        _jukeboxNeonQuickGenre = null;
        _jukeboxNeonDecade = null;
        _jukeboxPageIndex = 0;
        ApplyJukeboxFilter();
        UpdateJukeboxGenreButtonAppearance();
        UpdateNeonQuickFilterAppearance();
        UpdateNeonKeypadAppearance();
    }

    /// <summary>
    /// Choosing a playlist only selects it; it neither filters nor pages. The NEON playlist list is
    /// synced by a case-insensitive match, and gets no selection when no name matches.
    /// </summary>
    private void JukeboxPlaylistFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string playlistName })
        {
            return;
        }

        // Visiting a playlist also leaves any album-detail page.
        ExitJukeboxAlbumDetailForNavigation(refreshBrowse: true);
        _selectedJukeboxPlaylistName = playlistName;
        JukeboxNeonPlaylistList.SelectedItem =
            PlaylistNames.FirstOrDefault(name => string.Equals(name, playlistName, StringComparison.CurrentCultureIgnoreCase));
        StatusText.Text = $"Playlist “{playlistName}” selected. Choose Edit Playlist or Add to Queue.";
        UpdateJukeboxPlaylistButtonAppearance();
    }

    /// <summary>
    /// Regenerates one selector per saved playlist. The Tag keeps the original name and the Content
    /// shows it upper-cased. A remembered selection survives only if a name still matches it
    /// ignoring case. For example, "Road Trip" is kept when the list now holds "road trip".
    /// </summary>
    private void RebuildJukeboxPlaylistButtons()
    {
        if (JukeboxPlaylistFilters is null || JukeboxPlaylistEmptyText is null)
        {
            return;
        }

        JukeboxPlaylistFilters.Children.Clear();
        if (_selectedJukeboxPlaylistName is not null
            && !PlaylistNames.Any(name => string.Equals(name, _selectedJukeboxPlaylistName, StringComparison.CurrentCultureIgnoreCase)))
        {
            _selectedJukeboxPlaylistName = null;
        }
        // The empty-state text shows only when no playlists exist.
        JukeboxPlaylistEmptyText.Visibility = PlaylistNames.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        foreach (string playlistName in PlaylistNames)
        {
            Button button = new()
            {
                Content = playlistName.ToUpperInvariant(),
                Tag = playlistName,
                Margin = new Thickness(0, 0, 0, 7),
                ToolTip = $"Select playlist “{playlistName}”"
            };
            AutomationProperties.SetName(button, $"Select playlist {playlistName}");
            AutomationProperties.SetHelpText(button, "Select this saved playlist, then choose Edit Playlist or Add to Queue below.");
            button.Click += JukeboxPlaylistFilter_Click;
            JukeboxPlaylistFilters.Children.Add(button);
        }

        UpdateJukeboxPlaylistButtonAppearance();
        // The NEON list is re-selected after the rebuild, using the stored casing from
        // PlaylistNames rather than the remembered string.
        JukeboxNeonPlaylistList.SelectedItem = _selectedJukeboxPlaylistName is null
            ? null
            : PlaylistNames.FirstOrDefault(name => string.Equals(name, _selectedJukeboxPlaylistName, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The skin style is applied first and the brushes after it. Local resource references outrank
    /// style setters, so the selected and idle brushes show under every skin style.
    /// </summary>
    private void UpdateJukeboxLetterButtonAppearance()
    {
        if (JukeboxLetterFilters is null)
        {
            return;
        }

        foreach (Button button in JukeboxLetterFilters.Children.OfType<Button>())
        {
            ApplyJukeboxSelectorButtonStyle(button);
            // Letter Tags must match the filter exactly, case included. Genre matching below
            // ignores case.
            bool selected = string.Equals(button.Tag as string, _jukeboxLetterFilter, StringComparison.Ordinal);
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, selected ? "JukeboxSelectorSelectedBrush" : "JukeboxSelectorBrush");
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, selected ? "JukeboxSelectorSelectedTextBrush" : "JukeboxSelectorTextBrush");
            AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
        }
    }

    private void UpdateJukeboxGenreButtonAppearance()
    {
        if (JukeboxGenreFilters is null)
        {
            return;
        }

        foreach (Button button in JukeboxGenreFilters.Children.OfType<Button>())
        {
            ApplyJukeboxSelectorButtonStyle(button);
            bool selected = string.Equals(button.Tag as string, _jukeboxGenreFilter, StringComparison.CurrentCultureIgnoreCase);
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, selected ? "JukeboxSelectorSelectedBrush" : "JukeboxSelectorBrush");
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, selected ? "JukeboxSelectorSelectedTextBrush" : "JukeboxSelectorTextBrush");
            AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
        }
    }

    /// <summary>
    /// While a playlist is being edited, the Edit and Add-to-queue buttons stay disabled even with
    /// a selection. A blank selection also disables them.
    /// </summary>
    private void UpdateJukeboxPlaylistButtonAppearance()
    {
        if (JukeboxPlaylistFilters is null || JukeboxEditPlaylistButton is null || JukeboxAddPlaylistToQueueButton is null)
        {
            return;
        }

        foreach (Button button in JukeboxPlaylistFilters.Children.OfType<Button>())
        {
            ApplyJukeboxSelectorButtonStyle(button);
            bool selected = string.Equals(
                button.Tag as string,
                _selectedJukeboxPlaylistName,
                StringComparison.CurrentCultureIgnoreCase);
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, selected ? "JukeboxSelectorSelectedBrush" : "JukeboxSelectorBrush");
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, selected ? "JukeboxSelectorSelectedTextBrush" : "JukeboxSelectorTextBrush");
            AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
            // While a playlist is being edited, saved-playlist selectors are
            // temporarily unavailable.
            button.IsEnabled = !IsEditingJukeboxPlaylist;
        }

        bool hasSelection = !string.IsNullOrWhiteSpace(_selectedJukeboxPlaylistName);
        JukeboxEditPlaylistButton.IsEnabled = hasSelection && !IsEditingJukeboxPlaylist;
        JukeboxAddPlaylistToQueueButton.IsEnabled = hasSelection && !IsEditingJukeboxPlaylist;
        UpdateJukeboxPlaylistWorkflowAppearance();
    }

    /// <summary>
    /// Returns early if any of the workflow controls is missing. This method sets Visibility, while
    /// UpdateJukeboxPlaylistButtonAppearance sets IsEnabled, so a button must pass both to be
    /// usable.
    /// </summary>
    private void UpdateJukeboxPlaylistWorkflowAppearance()
    {
        if (JukeboxCreatePlaylistButton is null ||
            JukeboxPlaylistNameEditor is null ||
            JukeboxPlaylistEditBanner is null ||
            JukeboxEditingPlaylistNameText is null ||
            JukeboxEditPlaylistButton is null ||
            JukeboxAddPlaylistToQueueButton is null ||
            JukeboxAddFolderButton is null ||
            JukeboxManageFoldersButton is null ||
            JukeboxPlayNextButton is null ||
            JukeboxPlayPauseButton is null ||
            JukeboxQueueSaveStatusText is null)
        {
            return;
        }

        // Queue controls are frozen while editing so playback cannot change
        // what Save Playlist will persist.
        bool nameEditorVisible = JukeboxPlaylistNameEditor!.Visibility == Visibility.Visible;
        bool playlistsMode = _jukeboxIndexMode == JukeboxIndexMode.Playlists;
        bool editingPlaylist = IsEditingJukeboxPlaylist;
        // The Edit and Add-to-queue actions appear only in Playlists mode, while neither the name
        // editor nor an edit session is open.
        bool actionsVisible = playlistsMode && !nameEditorVisible && !editingPlaylist;

        // The open name editor takes the place of the create button and both folder buttons.
        JukeboxCreatePlaylistButton!.Visibility = nameEditorVisible ? Visibility.Collapsed : Visibility.Visible;
        // The same button saves during an edit session and otherwise converts the current queue
        // into a new playlist. Its accessible name and help text switch with it.
        JukeboxCreatePlaylistButton.Content = editingPlaylist ? "SAVE PLAYLIST" : "CONVERT QUEUE TO PLAYLIST";
        AutomationProperties.SetName(
            JukeboxCreatePlaylistButton,
            editingPlaylist ? "Save edited playlist" : "Convert queue to playlist");
        AutomationProperties.SetHelpText(
            JukeboxCreatePlaylistButton,
            editingPlaylist
                ? "Save the edited queue under the current playlist name or enter a new name to create a copy"
                : "Name and save every track currently waiting in the queue");
        JukeboxPlaylistEditBanner!.Visibility = editingPlaylist ? Visibility.Visible : Visibility.Collapsed;
        JukeboxEditingPlaylistNameText!.Text = editingPlaylist
            ? _editingJukeboxPlaylistName.ToUpperInvariant()
            : string.Empty;

        JukeboxEditPlaylistButton!.Visibility = actionsVisible ? Visibility.Visible : Visibility.Collapsed;
        JukeboxAddPlaylistToQueueButton!.Visibility = actionsVisible ? Visibility.Visible : Visibility.Collapsed;
        JukeboxAddFolderButton!.Visibility = nameEditorVisible ? Visibility.Collapsed : Visibility.Visible;
        JukeboxManageFoldersButton!.Visibility = nameEditorVisible ? Visibility.Collapsed : Visibility.Visible;

        JukeboxPlayNextButton!.IsEnabled = !editingPlaylist;
        JukeboxPlayPauseButton!.IsEnabled = !editingPlaylist;

        JukeboxQueueSaveStatusText.Text = editingPlaylist
            ? "Playlist changes save when you press Save Playlist"
            : "Automatically saved";
    }

    /// <summary>
    /// The selector style comes from the selected skin's DecorationKind: "chrome", "neon" or
    /// "walnut". Anything else, including no selection, gets the default style. FindResource throws
    /// if the key is absent from the view's resources. Buttons are restyled on every appearance
    /// refresh, so a skin change takes effect at the next refresh.
    /// </summary>
    private void ApplyJukeboxSelectorButtonStyle(Button button)
    {
        string? decoration = (JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption)?.DecorationKind;
        bool isChrome = decoration == "chrome";
        bool isNeon = decoration == "neon";
        bool isWalnut = decoration == "walnut";

        button.Style = (Style)JukeboxModeView.FindResource(
            isChrome ? "ClassicPaperSelectorButton"
            : isNeon ? "NeonSelectorButton"
            : isWalnut ? "WalnutBrowseSelectorButton"
            : "JukeboxSelectorButton");

        if (isChrome)
        {
            // Chrome sizes its selectors by the classic cabinet's geometry and text scales.
            button.Margin = new Thickness(0, 0, 0, 5 * _classicSelectorGeometryScale);
            // For example, a geometry scale of 1.25 gives MinHeight 45 and a bottom margin of
            // 6.25. A text scale of 1.2 gives FontSize 13.8.
            button.MinHeight = 36 * _classicSelectorGeometryScale;
            button.Padding = new Thickness(8 * _classicSelectorGeometryScale, 6 * _classicSelectorGeometryScale, 8 * _classicSelectorGeometryScale, 6 * _classicSelectorGeometryScale);
            button.FontSize = 11.5 * _classicSelectorTextScale;
            button.FontWeight = FontWeights.Black;
        }
        else if (isNeon)
        {
            // NEON's selectors are a little shorter and tighter, so all
            // A-Z/Genre/Playlist options fit inside the browser panel.
            button.Margin = new Thickness(0, 0, 0, 6);
            button.MinHeight = 36;
            button.Padding = new Thickness(10, 7, 10, 7);
            button.FontSize = 11;
            button.FontWeight = FontWeights.SemiBold;
        }
        else if (isWalnut)
        {
            // Walnut's right pane is smaller than Compact's. Keep the same scroller,
            // but compress rows just enough for the chosen A-Z/Genre filter to fit.
            button.Margin = new Thickness(0, 0, 0, 1);
            button.MinHeight = 38;
            button.Padding = new Thickness(11, 7, 11, 7);
            button.FontSize = 11.5;
            button.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // ClearValue removes the sizes a previous skin set locally, so the default style's
            // values apply again. Only the 7-unit margin stays local.
            button.Margin = new Thickness(0, 0, 0, 7);
            button.ClearValue(FrameworkElement.MinHeightProperty);
            button.ClearValue(System.Windows.Controls.Control.PaddingProperty);
            button.ClearValue(System.Windows.Controls.Control.FontSizeProperty);
            button.ClearValue(System.Windows.Controls.Control.FontWeightProperty);
        }
    }
}
