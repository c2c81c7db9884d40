/*
 * Filters the jukebox catalogue's track cards or album cards, slices the result into pages and
 * shows one page, with an album detail view that takes the place of the lists. ApplyJukeboxFilter
 * narrows the full card lists using the search boxes, the Neon Midnight quick genre and decade,
 * and the letter or genre index, then stores the result for PopulateCurrentJukeboxPage. That
 * method reads the stored result with _jukeboxPageIndex, fills the bound collections, sets
 * visibility, paging and summary text, and starts artwork loading for the visible cards. Browse
 * artwork loading and the detail view's single artwork load share one CancellationTokenSource
 * field, so starting or cancelling either one also stops the other. Adding an album queues only
 * the tracks that are flagged available and whose files exist.
 */
using System.Runtime.CompilerServices;
using LibVLCSharp;
using LibVLCSharp.WPF;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Playback;
using EvvaDex.Core.Queue;
using EvvaDex.Infrastructure.Storage;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.Buffers;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Chains lazy Where filters so that each active filter narrows the previous one, and
    /// materialises the result once with ToArray. The page index is not reset here;
    /// PopulateCurrentJukeboxPage clamps it to the new page count.
    /// </summary>
    private void ApplyJukeboxFilter()
    {
        // Both search boxes must exist, or nothing is filtered and the page is not redrawn.
        if (JukeboxArtistSearchBox is null || JukeboxTitleSearchBox is null)
        {
            return;
        }

        // The detail view is closed without a refresh because the PopulateCurrentJukeboxPage call
        // at the end does the refresh; passing true would populate the page twice.
        ExitJukeboxAlbumDetailForNavigation(refreshBrowse: false);
        // Neon Midnight uses only the single neon box, and other themes use the artist and title
        // boxes. An empty string turns a filter off because every filter below is skipped on blank
        // text.
        var artistSearchText = IsNeonMidnightSelected ? string.Empty : JukeboxArtistSearchBox.Text.Trim();
        var titleSearchText = IsNeonMidnightSelected ? string.Empty : JukeboxTitleSearchBox.Text.Trim();
        var neonSearchText = IsNeonMidnightSelected ? JukeboxNeonSearchBox?.Text.Trim() ?? string.Empty : string.Empty;

        if (_jukeboxBrowseMode == JukeboxBrowseMode.Songs)
        {
            var filteredTracks = (IEnumerable<JukeboxTrackCard>)_allJukeboxTrackCards;
            if (!string.IsNullOrWhiteSpace(artistSearchText))
            {
                // A track with no artist tag is matched against its folder path instead, so
                // untagged files can still be found by artist.
                filteredTracks = filteredTracks.Where(card => string.IsNullOrWhiteSpace(card.Artist)
                    ? JukeboxBrowseText.MatchesSearch(artistSearchText, card.Media.FolderPath)
                    : JukeboxBrowseText.MatchesSearch(artistSearchText, card.Artist));
            }

            if (!string.IsNullOrWhiteSpace(titleSearchText))
            {
                filteredTracks = filteredTracks.Where(card => JukeboxBrowseText.MatchesSearch(titleSearchText, card.SongTitle));
            }

            if (!string.IsNullOrWhiteSpace(neonSearchText))
            {
                // A track passes if any one of title, artist, album title or folder path matches
                // the neon text.
                filteredTracks = filteredTracks.Where(card => MatchesNeonSearch(
                    neonSearchText,
                    card.SongTitle,
                    card.Artist,
                    card.Media.AlbumTitle,
                    card.Media.FolderPath));
            }

            // The quick genre and decade filters apply only in Neon Midnight. The quick genre was
            // checked as non-blank just above.
            if (IsNeonMidnightSelected && !string.IsNullOrWhiteSpace(_jukeboxNeonQuickGenre))
            {
                filteredTracks = filteredTracks.Where(card => MatchesNeonQuickGenre(card.Media.Genre, _jukeboxNeonQuickGenre!));
            }

            // The decade value is its first year. For example, 1980 keeps years 1980 through 1989.
            // Tracks with no year are dropped.
            if (IsNeonMidnightSelected && _jukeboxNeonDecade is int decade)
            {
                filteredTracks = filteredTracks.Where(card =>
                    card.Media.Year is int year && year >= decade && year < decade + 10);
            }

            // The index filter runs last. In genre mode the single track genre is wrapped in an
            // array because IsInSelectedJukeboxGenre takes a sequence. Any other index mode keeps
            // every card.
            _filteredJukeboxTrackCards = filteredTracks.Where(card => _jukeboxIndexMode switch
            {
                JukeboxIndexMode.Alphabetical => IsInSelectedJukeboxLetterRange(card.BrowseInitial),
                JukeboxIndexMode.Genre => IsInSelectedJukeboxGenre([card.Media.Genre]),
                _ => true,
            }).ToArray();
        }
        else
        {
            var filteredAlbums = (IEnumerable<JukeboxAlbumCard>)_allJukeboxAlbumCards;
            if (!string.IsNullOrWhiteSpace(artistSearchText))
            {
                // Unlike songs, albums have no folder-path fallback when the artist is blank.
                filteredAlbums = filteredAlbums.Where(card => JukeboxBrowseText.MatchesSearch(artistSearchText, card.Artist));
            }

            if (!string.IsNullOrWhiteSpace(titleSearchText))
            {
                filteredAlbums = filteredAlbums.Where(card => JukeboxBrowseText.MatchesSearch(titleSearchText, card.Title));
            }

            if (!string.IsNullOrWhiteSpace(neonSearchText))
            {
                // The track titles, each using TaggedTitle when it is present, go in as one string
                // array. MatchesNeonSearch treats that array as a sequence, so an album matches if
                // any of its track titles does.
                filteredAlbums = filteredAlbums.Where(card => MatchesNeonSearch(
                    neonSearchText,
                    card.Title,
                    card.Artist,
                    card.Album.Tracks.Select(track => track.TaggedTitle ?? track.Title).ToArray()));
            }

            if (IsNeonMidnightSelected && !string.IsNullOrWhiteSpace(_jukeboxNeonQuickGenre))
            {
                // An album passes the quick genre if at least one of its tracks does.
                filteredAlbums = filteredAlbums.Where(card =>
                    card.Album.Tracks.Any(track => MatchesNeonQuickGenre(track.Genre, _jukeboxNeonQuickGenre!)));
            }

            if (IsNeonMidnightSelected && _jukeboxNeonDecade is int decade)
            {
                // An album passes if its own year falls in the decade or if any track year does,
                // so compilations with mixed years can still show.
                filteredAlbums = filteredAlbums.Where(card =>
                    (card.Album.Year is int year && year >= decade && year < decade + 10) ||
                    card.Album.Tracks.Any(track => track.Year is int trackYear && trackYear >= decade && trackYear < decade + 10));
            }

            // In genre index mode, the genres of all the album's tracks are tested together.
            _filteredJukeboxAlbumCards = filteredAlbums.Where(card => _jukeboxIndexMode switch
            {
                JukeboxIndexMode.Alphabetical => IsInSelectedJukeboxLetterRange(card.BrowseInitial),
                JukeboxIndexMode.Genre => IsInSelectedJukeboxGenre(card.Album.Tracks.Select(track => track.Genre)),
                _ => true,
            }).ToArray();
        }

        PopulateCurrentJukeboxPage();
    }

    /// <summary>
    /// Returns true at the first value that matches. Each value may be a string, a sequence of
    /// strings or null; nulls and values of any other type are skipped. A string is not an
    /// IEnumerable&lt;string&gt;, so it falls through to the text branch.
    /// </summary>
    private static bool MatchesNeonSearch(string query, params object?[] values)
    {
        foreach (var value in values)
        {
            if (value is IEnumerable<string> sequence)
            {
                if (sequence.Any(item => JukeboxBrowseText.MatchesSearch(query, item)))
                {
                    return true;
                }

                continue;
            }

            if (value is string text && JukeboxBrowseText.MatchesSearch(query, text))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits the raw genre with JukeboxGenreText.Parse and normalises each part: lower case,
    /// "&amp;" becomes "and", and hyphens become spaces. For example, "Hip-Hop" becomes "hip hop",
    /// which matches "hiphop" by substring. An unknown filter key, or a genre that parses to no
    /// parts, gives false.
    /// </summary>
    private static bool MatchesNeonQuickGenre(string? rawGenre, string filter)
    {
        return JukeboxGenreText.Parse(rawGenre).Any(genre =>
        {
            var normalised = genre.ToLowerInvariant().Replace("&", "and", StringComparison.Ordinal).Replace("-", " ", StringComparison.Ordinal);
            return filter switch
            {
                "rock" => normalised.Contains("rock", StringComparison.Ordinal),
                "pop" => normalised.Contains("pop", StringComparison.Ordinal),
                "dance" => normalised.Contains("dance", StringComparison.Ordinal) ||
                    normalised.Contains("electronic", StringComparison.Ordinal) ||
                    normalised.Contains("edm", StringComparison.Ordinal) ||
                    normalised.Contains("disco", StringComparison.Ordinal),
                "rnb" => normalised.Contains("r and b", StringComparison.Ordinal) ||
                    normalised.Contains("rhythm and blues", StringComparison.Ordinal) ||
                    normalised.Contains("soul", StringComparison.Ordinal),
                "hiphop" => normalised.Contains("hip hop", StringComparison.Ordinal) ||
                    normalised.Contains("rap", StringComparison.Ordinal),
                "country" => normalised.Contains("country", StringComparison.Ordinal),
                _ => false,
            };
        });
    }

    /// <summary>
    /// "ALL" lets every card through and "OTHER" lets through only cards with no initial. Any other
    /// value is read as an inclusive "X-Y" range on the first character of each side, using ordinal
    /// char comparison. For example, "A-F" with initial 'C' passes. Cards with no initial, and
    /// filters without a hyphen, never match a range.
    /// </summary>
    private bool IsInSelectedJukeboxLetterRange(char? initial)
    {
        if (string.Equals(_jukeboxLetterFilter, "ALL", StringComparison.Ordinal))
        {
            return true;
        }

        if (string.Equals(_jukeboxLetterFilter, "OTHER", StringComparison.Ordinal))
        {
            return initial is null;
        }

        var endpoints = _jukeboxLetterFilter.Split('-', 2);
        return endpoints.Length == 2 && initial is char value && value >= endpoints[0][0] && value <= endpoints[1][0];
    }

    /// <summary>
    /// All genres let everything through. Otherwise, matching goes to JukeboxGenreIndex, which is
    /// told whether the unknown-genre bucket is the one selected.
    /// </summary>
    private bool IsInSelectedJukeboxGenre(IEnumerable<string?> rawGenres)
    {
        if (string.Equals(_jukeboxGenreFilter, AllGenreFilter, StringComparison.Ordinal))
        {
            return true;
        }

        return JukeboxGenreIndex.Matches(rawGenres, _jukeboxGenreFilter, string.Equals(_jukeboxGenreFilter, UnknownGenreFilter, StringComparison.Ordinal));
    }

    /// <summary>
    /// Cancels in-flight artwork and releases artwork held by both bound collections before they
    /// are cleared.
    /// </summary>
    private void PopulateCurrentJukeboxPage()
    {
        CancelJukeboxArtworkLoading();
        _jukeboxArtworkLoader.Release(JukeboxMedia);
        _jukeboxArtworkLoader.Release(JukeboxAlbums);

        var filteredCount = _jukeboxBrowseMode == JukeboxBrowseMode.Albums ? _filteredJukeboxAlbumCards.Count : _filteredJukeboxTrackCards.Count;
        var availableCount = _jukeboxBrowseMode == JukeboxBrowseMode.Albums ? _allJukeboxAlbumCards.Count : _allJukeboxTrackCards.Count;
        var pageSize = CurrentJukeboxPageSize;
        // pageCount is at least 1, so the clamp's upper bound is never negative. For example, 45
        // cards with a page size of 20 give 3 pages, and a stale index of 5 becomes 2.
        var pageCount = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
        _jukeboxPageIndex = Math.Clamp(_jukeboxPageIndex, 0, pageCount - 1);

        // Both collections are cleared so the list for the mode not shown does not keep stale
        // cards.
        JukeboxMedia.Clear();
        JukeboxAlbums.Clear();

        if (_jukeboxBrowseMode == JukeboxBrowseMode.Songs)
        {
            // With page index 2 and page size 20, this skips 40 cards and takes the remaining
            // ones, cards 41 to 45.
            foreach (var card in _filteredJukeboxTrackCards.Skip(_jukeboxPageIndex * pageSize).Take(pageSize))
            {
                JukeboxMedia.Add(card);
            }
        }
        else
        {
            foreach (var card in _filteredJukeboxAlbumCards.Skip(_jukeboxPageIndex * pageSize).Take(pageSize))
            {
                JukeboxAlbums.Add(card);
            }
        }

        // The open detail view hides both lists, and otherwise only the list for the current mode
        // is shown.
        var detailVisible = JukeboxAlbumDetailPanel.Visibility == Visibility.Visible;
        JukeboxLibraryList.Visibility = detailVisible || _jukeboxBrowseMode != JukeboxBrowseMode.Songs
            ? Visibility.Collapsed
            : Visibility.Visible;
        JukeboxAlbumList.Visibility = detailVisible || _jukeboxBrowseMode != JukeboxBrowseMode.Albums
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Uses the unfiltered count, so a filter with no hits shows "NO MATCHES" rather than the
        // empty-library panel.
        JukeboxEmptyLibraryPanel.Visibility = availableCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The add-selection button shows only in songs mode outside Walnut Brass, and is enabled
        // only when the current page has cards.
        JukeboxAddSelectionButton.Visibility = !IsWalnutBrassSelected && _jukeboxBrowseMode == JukeboxBrowseMode.Songs
            ? Visibility.Visible
            : Visibility.Collapsed;
        JukeboxAddSelectionButton.IsEnabled = JukeboxMedia.Count > 0;

        // Paging is hidden when everything fits on one page or the detail view is open, but the
        // button states are still kept current.
        var showPaging = !detailVisible && filteredCount > pageSize;
        JukeboxPagingPanel.Visibility = showPaging ? Visibility.Visible : Visibility.Collapsed;
        JukeboxPreviousPageButton.IsEnabled = _jukeboxPageIndex > 0;
        JukeboxNextPageButton.IsEnabled = _jukeboxPageIndex + 1 < pageCount;
        // For 45 cards, page index 2 and page size 20, the summary reads "41–45 OF 45 • PAGE 3 OF
        // 3".
        var firstItemNumber = filteredCount == 0 ? 0 : (_jukeboxPageIndex * pageSize) + 1;
        var lastItemNumber = Math.Min(filteredCount, (_jukeboxPageIndex + 1) * pageSize);
        JukeboxPageSummary.Text = filteredCount == 0
            ? "NO MATCHES"
            : $"{firstItemNumber:N0}–{lastItemNumber:N0} OF {filteredCount:N0}  •  PAGE {_jukeboxPageIndex + 1:N0} OF {pageCount:N0}";
        var itemName = _jukeboxBrowseMode == JukeboxBrowseMode.Albums ? "album / single" : "song";
        JukeboxLibrarySummary.Text = filteredCount == availableCount
            ? $"{availableCount:N0} available {itemName}(s)"
            : $"{filteredCount:N0} shown from {availableCount:N0} available {itemName}(s)";
        UpdateNeonKeypadAppearance();
        // No artwork is loaded while the detail view covers the lists.
        if (!detailVisible)
        {
            StartVisibleArtworkLoading();
        }
    }

    /// <summary>
    /// Copies the current page into an array so that later changes to the bound collections do not
    /// affect the running load. The new token source is stored in the field so the next cancel can
    /// stop this load.
    /// </summary>
    private void StartVisibleArtworkLoading()
    {
        CancelJukeboxArtworkLoading();
        var cards = _jukeboxBrowseMode == JukeboxBrowseMode.Albums
            ? JukeboxAlbums.Cast<IJukeboxArtworkCard>().ToArray()
            : JukeboxMedia.Cast<IJukeboxArtworkCard>().ToArray();
        _jukeboxArtworkCancellation = new CancellationTokenSource();
        _ = LoadJukeboxArtworkAsync(cards, _jukeboxArtworkCancellation.Token);
    }

    /// <summary>
    /// Cancellation is the normal way a page load ends early, so it is swallowed. Any other
    /// exception stays on the task that the caller discards.
    /// </summary>
    private async Task LoadJukeboxArtworkAsync(IReadOnlyList<IJukeboxArtworkCard> cards, CancellationToken cancellationToken)
    {
        try
        {
            await _jukeboxArtworkLoader.LoadAsync(cards, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cancels, disposes and clears the shared source. When no load is running, the null checks
    /// make this do nothing.
    /// </summary>
    private void CancelJukeboxArtworkLoading()
    {
        _jukeboxArtworkCancellation?.Cancel();
        _jukeboxArtworkCancellation?.Dispose();
        _jukeboxArtworkCancellation = null;
    }

    private void JukeboxSongsViewButton_Click(object sender, RoutedEventArgs e)
    {
        SetJukeboxBrowseMode(JukeboxBrowseMode.Songs, persist: true, clearContextualSearch: true);
    }

    private void JukeboxAlbumsViewButton_Click(object sender, RoutedEventArgs e)
    {
        SetJukeboxBrowseMode(JukeboxBrowseMode.Albums, persist: true, clearContextualSearch: true);
    }

    /// <summary>
    /// Order matters here. The detail view closes without a refresh and the page returns to the
    /// first one. The title and neon boxes (not the artist box) are cleared. Appearance and genre
    /// filters are rebuilt for the new mode, and ApplyJukeboxFilter then does the single refresh.
    /// </summary>
    private void SetJukeboxBrowseMode(JukeboxBrowseMode mode, bool persist, bool clearContextualSearch)
    {
        CloseJukeboxAlbumDetail(refreshBrowse: false);
        _jukeboxBrowseMode = mode;
        _jukeboxPageIndex = 0;
        if (clearContextualSearch && JukeboxTitleSearchBox is not null)
        {
            // _updatingJukeboxSearch is true only while the boxes are cleared, and finally resets
            // it even if clearing throws.
            _updatingJukeboxSearch = true;
            try
            {
                JukeboxTitleSearchBox.Clear();
                JukeboxNeonSearchBox?.Clear();
            }
            finally
            {
                _updatingJukeboxSearch = false;
            }
        }

        UpdateJukeboxBrowseModeAppearance();
        RebuildJukeboxGenreFilters();
        UpdateJukeboxIndexModeAppearance();
        // The mode is saved by its enum name, and only when the caller asks and the store is
        // ready.
        if (persist && _storeReady)
        {
            _store.SetSetting(JukeboxBrowseModeSettingKey, mode.ToString());
        }

        ApplyJukeboxFilter();
    }

    private void UpdateJukeboxBrowseModeAppearance()
    {
        var albumsSelected = _jukeboxBrowseMode == JukeboxBrowseMode.Albums;
        // Walnut Brass always shows "BROWSE"; other themes name what the current mode picks.
        JukeboxBrowsePanelHeading.Text = IsWalnutBrassSelected
            ? "BROWSE"
            : albumsSelected ? "PICK AN ALBUM" : "PICK A RECORD";
        JukeboxCentreHeading.Text = albumsSelected ? "SELECT AN ALBUM" : "SELECT A RECORD";
        JukeboxAllTracksButton.Content = albumsSelected ? "ALL ALBUMS" : "ALL MUSIC";
        JukeboxTitleSearchPlaceholder.Text = albumsSelected ? "SEARCH BY ALBUM" : "SEARCH BY SONG TITLE";
        JukeboxTitleSearchBox.ToolTip = albumsSelected ? "Search by album title" : "Search by song title";
        SetJukeboxViewButtonAppearance(JukeboxSongsViewButton, !albumsSelected);
        SetJukeboxViewButtonAppearance(JukeboxAlbumsViewButton, albumsSelected);
        SetJukeboxViewButtonAppearance(JukeboxNeonSongsViewButton, !albumsSelected);
        SetJukeboxViewButtonAppearance(JukeboxNeonAlbumsViewButton, albumsSelected);
    }

    /// <summary>
    /// Resource references mean the brushes follow the theme dictionary if it changes. ItemStatus
    /// exposes the selected state to UI Automation clients.
    /// </summary>
    private static void SetJukeboxViewButtonAppearance(Button button, bool selected)
    {
        AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
        button.SetResourceReference(BackgroundProperty, selected ? "JukeboxAccentBrush" : "JukeboxRaisedBrush");
        button.SetResourceReference(ForegroundProperty, selected ? "JukeboxAccentTextBrush" : "JukeboxTextBrush");
        button.SetResourceReference(BorderBrushProperty, selected ? "JukeboxSecondaryAccentBrush" : "JukeboxAccentBrush");
    }

    private void JukeboxPreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        // The guard keeps the index from going below zero if the button is clicked while disabled.
        if (_jukeboxPageIndex <= 0)
        {
            return;
        }

        _jukeboxPageIndex--;
        PopulateCurrentJukeboxPage();
    }

    private void JukeboxNextPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Recomputes the page count the same way PopulateCurrentJukeboxPage does, so this guard
        // agrees with the Next button's enabled state.
        var filteredCount = _jukeboxBrowseMode == JukeboxBrowseMode.Albums ? _filteredJukeboxAlbumCards.Count : _filteredJukeboxTrackCards.Count;
        var pageCount = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)CurrentJukeboxPageSize));
        if (_jukeboxPageIndex + 1 >= pageCount)
        {
            return;
        }

        _jukeboxPageIndex++;
        PopulateCurrentJukeboxPage();
    }

    private void JukeboxAlbumList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release over an album item opens its detail, and the event is marked handled. A
        // release anywhere else is left to the list.
        if (ResolveJukeboxAlbumCard(e.OriginalSource) is { } card)
        {
            ShowJukeboxAlbumDetail(card);
            e.Handled = true;
        }
    }

    private void JukeboxAlbumList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && JukeboxAlbumList.SelectedItem is JukeboxAlbumCard card)
        {
            ShowJukeboxAlbumDetail(card);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks from the element that received the event up to its ListBoxItem in JukeboxAlbumList.
    /// Elements that are not inside an item, and items whose DataContext is not an album card, give
    /// null.
    /// </summary>
    private JukeboxAlbumCard? ResolveJukeboxAlbumCard(object? source)
    {
        if (source is not DependencyObject dependencyObject)
        {
            return null;
        }

        if (ItemsControl.ContainerFromElement(JukeboxAlbumList, dependencyObject) is not ListBoxItem item)
        {
            return null;
        }

        return item.DataContext as JukeboxAlbumCard;
    }

    private void JukeboxCloseAlbumButton_Click(object sender, RoutedEventArgs e)
    {
        CloseJukeboxAlbumDetail(refreshBrowse: true);
    }

    private void ShowJukeboxAlbumDetail(JukeboxAlbumCard album)
    {
        // Recorded first so that LoadSelectedAlbumArtworkAsync can check whether this album is
        // still the one open.
        _selectedJukeboxAlbum = album;
        CancelJukeboxArtworkLoading();
        JukeboxLibraryList.Visibility = Visibility.Collapsed;
        JukeboxAlbumList.Visibility = Visibility.Collapsed;
        JukeboxPagingPanel.Visibility = Visibility.Collapsed;
        JukeboxEmptyLibraryPanel.Visibility = Visibility.Collapsed;
        JukeboxAddSelectionButton.Visibility = Visibility.Collapsed;
        JukeboxAlbumDetailPanel.Visibility = Visibility.Visible;
        JukeboxNeonKeypadPanel.Visibility = Visibility.Collapsed;
        UpdateNeonArchLayering();

        JukeboxBrowsePanelHeading.Text = "ALBUM OPEN";
        JukeboxCentreHeading.Text = "ALBUM DETAILS";
        JukeboxLibrarySummary.Text = $"{album.Album.TrackCount:N0} track(s) ready";
        JukeboxAlbumDetailTitle.Text = album.Title;
        JukeboxAlbumDetailArtist.Text = album.Artist;
        JukeboxAlbumDetailSummary.Text = album.TrackSummary;
        JukeboxAlbumDetailArtwork.Source = album.ArtworkImage;
        JukeboxRestoreAlbumArtworkButton.Visibility = _artworkOverrides.ContainsKey(album.Album.Key)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Maps album tracks to the existing song cards by file path, ignoring case, and keeps
        // album order. Tracks with no card are left out. Track-card paths must be unique ignoring
        // case, because ToDictionary rejects duplicate keys.
        var cardByPath = _allJukeboxTrackCards.ToDictionary(card => card.Media.FilePath, StringComparer.OrdinalIgnoreCase);
        JukeboxAlbumTracks.Clear();
        foreach (var track in album.Album.Tracks)
        {
            if (cardByPath.TryGetValue(track.FilePath, out var card))
            {
                JukeboxAlbumTracks.Add(card);
            }
        }

        // Loads artwork only when none is loaded yet and a path exists. It uses the shared token
        // source, so closing the detail view or browsing cancels it.
        if (album.ArtworkImage is null && !string.IsNullOrWhiteSpace(album.ArtworkPath))
        {
            _jukeboxArtworkCancellation = new CancellationTokenSource();
            _ = LoadSelectedAlbumArtworkAsync(album, _jukeboxArtworkCancellation.Token);
        }
    }

    /// <summary>
    /// Writes the image only if the load was not cancelled and the same album key is still
    /// selected, so a slow load for a previously opened album cannot replace the artwork of the one
    /// now shown.
    /// </summary>
    private async Task LoadSelectedAlbumArtworkAsync(JukeboxAlbumCard album, CancellationToken cancellationToken)
    {
        try
        {
            await _jukeboxArtworkLoader.LoadAsync([album], cancellationToken);
            if (!cancellationToken.IsCancellationRequested &&
                string.Equals(_selectedJukeboxAlbum?.Album.Key, album.Album.Key, StringComparison.Ordinal))
            {
                JukeboxAlbumDetailArtwork.Source = album.ArtworkImage;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Does nothing unless the detail panel exists and is visible, so filter changes made while
    /// browsing skip the close work.
    /// </summary>
    private void ExitJukeboxAlbumDetailForNavigation(bool refreshBrowse)
    {
        if (JukeboxAlbumDetailPanel?.Visibility == Visibility.Visible)
        {
            CloseJukeboxAlbumDetail(refreshBrowse);
        }
    }

    /// <summary>
    /// Resets detail state and brings back the neon keypad in Neon Midnight only. Passing
    /// refreshBrowse true repopulates the page, which also restores the list and paging visibility.
    /// With false, the caller must do that itself.
    /// </summary>
    private void CloseJukeboxAlbumDetail(bool refreshBrowse)
    {
        if (JukeboxAlbumDetailPanel is null)
        {
            return;
        }

        CancelJukeboxArtworkLoading();
        _selectedJukeboxAlbum = null;
        JukeboxAlbumDetailPanel.Visibility = Visibility.Collapsed;
        JukeboxNeonKeypadPanel.Visibility = IsNeonMidnightSelected
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateNeonArchLayering();
        JukeboxAlbumDetailArtwork.Source = null;
        JukeboxAlbumTracks.Clear();
        // Re-enables the hero search panel at full opacity whether or not it was dimmed.
        JukeboxHeroSearchPanel.IsEnabled = true;
        JukeboxHeroSearchPanel.Opacity = 1;
        UpdateJukeboxBrowseModeAppearance();
        if (refreshBrowse)
        {
            PopulateCurrentJukeboxPage();
        }
    }

    private void JukeboxAddAlbumButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedJukeboxAlbum is not { } album)
        {
            return;
        }

        // Checks availability and file existence at click time, so tracks on a disconnected drive
        // are skipped even if the catalogue lists them.
        var availableTracks = album.Album.Tracks
            .Where(track => track.IsAvailable && File.Exists(track.FilePath))
            .ToArray();
        if (availableTracks.Length == 0)
        {
            StatusText.Text = "None of this album's tracks are currently available. Reconnect its drive or rescan first.";
            return;
        }

        var added = _queue.AddRange(availableTracks);
        if (added.Count > 0)
        {
            // The card for the last track added is selected and scrolled into view, so the end of
            // the new run is visible in the queue.
            var addedCard = JukeboxQueueItems.FirstOrDefault(item => item.Id == added[^1].Id);
            if (addedCard is not null)
            {
                JukeboxQueueList.SelectedItem = addedCard;
                JukeboxQueueList.ScrollIntoView(addedCard);
            }
        }

        // The skipped count comes from TrackCount, not the tracks list. For example, 12 tracks
        // with 10 available reports 2 skipped.
        var skippedCount = album.Album.TrackCount - availableTracks.Length;
        StatusText.Text = skippedCount == 0
            ? $"Added all {availableTracks.Length:N0} tracks from {album.Title} to Your Selections in album order."
            : $"Added {availableTracks.Length:N0} available tracks from {album.Title}; {skippedCount:N0} missing track(s) were skipped.";
    }
}
