/*
 * Builds the jukebox genre filter buttons from the cards for the current browse mode, and applies
 * the selected skin to the jukebox view. Genres and skins both write into shared fields and into
 * the brush resources of JukeboxModeView. A skin change resets paging and lighting state and
 * rewrites those brushes. It then reruns the appearance updaters, the filter and the lighting
 * refresh so the existing controls show the new palette. A genre rebuild first checks the
 * remembered filter against the fresh buckets, then recreates every button.
 */
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Storage;
using EvvaDex.Infrastructure;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Windows.Media;

using System.Windows.Automation;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// In Songs mode each track gives a one-genre group. In album mode each album gives the genres
    /// of all its tracks as one group, and JukeboxGenreIndex.Build decides how that album is
    /// counted.
    /// </summary>
    private void RebuildJukeboxGenreFilters()
    {
        // Returns quietly while the filter panel has not been created yet.
        if (JukeboxGenreFilters is null)
        {
            return;
        }

        // The ALL button shows the total card count for the mode, not a sum over the buckets.
        var allCount = _jukeboxBrowseMode == JukeboxBrowseMode.Songs
            ? _allJukeboxTrackCards.Count
            : _allJukeboxAlbumCards.Count;

        var genreGroups = _jukeboxBrowseMode == JukeboxBrowseMode.Songs
            ? _allJukeboxTrackCards.Select(card => new[] { card.Media.Genre })
            : _allJukeboxAlbumCards.Select(card => card.Album.Tracks.Select(track => track.Genre));

        var buckets = JukeboxGenreIndex.Build(genreGroups);
        var namedGenres = buckets.Where(bucket => !bucket.IsUnknown).ToArray();
        // Zero when no bucket is marked unknown, which later hides the UNKNOWN button.
        var unknownCount = buckets.FirstOrDefault(bucket => bucket.IsUnknown)?.Count ?? 0;
        // Case-insensitive, so a remembered filter of "rock" still matches a bucket named "Rock".
        var genreNames = namedGenres
            .Select(bucket => bucket.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        // A filter that is neither sentinel nor a current genre name falls back to All, because it
        // would have no button to select.
        if (!string.Equals(_jukeboxGenreFilter, AllGenreFilter, StringComparison.Ordinal)
            && !string.Equals(_jukeboxGenreFilter, UnknownGenreFilter, StringComparison.Ordinal)
            && !genreNames.Contains(_jukeboxGenreFilter))
        {
            _jukeboxGenreFilter = AllGenreFilter;
        }

        // The unknown filter is also dropped when nothing is unknown, since that button is only
        // added when unknownCount is above zero.
        if (string.Equals(_jukeboxGenreFilter, UnknownGenreFilter, StringComparison.Ordinal)
            && unknownCount == 0)
        {
            _jukeboxGenreFilter = AllGenreFilter;
        }
        // Clearing first keeps repeated rebuilds from stacking duplicate buttons.
        JukeboxGenreFilters.Children.Clear();
        AddJukeboxGenreButton(AllGenreFilter, "ALL GENRES", allCount);
        foreach (var bucket in namedGenres)
        {
            AddJukeboxGenreButton(bucket.Name, bucket.Name, bucket.Count);
        }
        if (unknownCount > 0)
        {
            AddJukeboxGenreButton(UnknownGenreFilter, "UNKNOWN / OTHER", unknownCount);
        }
        // Runs after every button is added, so the appearance pass sees the full set.
        UpdateJukeboxGenreButtonAppearance();
    }

    /// <summary>
    /// The key goes in Tag for the click handler, and the label is only shown. The noun follows the
    /// count, so 1 gives "song" while 0 or 2 give "songs". N0 adds group separators in the current
    /// culture, such as 1234 shown as "1,234".
    /// </summary>
    private void AddJukeboxGenreButton(string key, string label, int count)
    {
        var itemLabel = _jukeboxBrowseMode == JukeboxBrowseMode.Songs
            ? count == 1 ? "song" : "songs"
            : count == 1 ? "album" : "albums";
        var description = new ToolTip
        {
            Style = (Style)JukeboxModeView.FindResource("JukeboxToolTip"),
            Content = new TextBlock
            {
                Text = $"{label}\n{count:N0} {itemLabel}",
                MaxWidth = 260,
                TextWrapping = TextWrapping.Wrap
            }
        };
        var button = new Button
        {
            Content = $"{label.ToUpperInvariant()}  ·  {count:N0}",
            Tag = key,
            Margin = new Thickness(0, 0, 0, 7),
            ToolTip = description
        };
        // The accessible name uses the label as given, not the uppercased button text.
        AutomationProperties.SetName(button, "Browse " + label);
        button.Click += JukeboxGenreFilter_Click;
        JukeboxGenreFilters.Children.Add(button);
    }

    /// <summary>
    /// An override wins only while its file still exists. Otherwise the album's own ArtworkPath is
    /// returned, and that may be null.
    /// </summary>
    private string? ResolveAlbumArtworkPath(AlbumGroup album)
    {
        if (_artworkOverrides.TryGetValue(album.Key, out var overridePath)
            && System.IO.File.Exists(overridePath))
        {
            return overridePath;
        }

        return album.ArtworkPath;
    }

    /// <summary>
    /// Paging and lighting state are reset before the skin is applied, so the refresh at the end of
    /// ApplySelectedJukeboxSkin starts from a clean frame.
    /// </summary>
    private void JukeboxSkinSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _jukeboxPageIndex = 0;
        _jukeboxLightingTimer?.Stop();
        _jukeboxLightingLastTickTimestamp = 0;
        _jukeboxLightShowEngine.Reset();
        _jukeboxLightingFrame = default;
        ApplySelectedJukeboxSkin();

        // Persisting is skipped while _loadingJukeboxSkin is set or the store is not ready, so
        // those selection changes are not written back as settings.
        if (!_loadingJukeboxSkin
            && _storeReady
            && JukeboxSkinSelector.SelectedItem is JukeboxSkinOption selectedSkin)
        {
            _store.SetSetting(JukeboxSkinSettingKey, selectedSkin.Id);
            StatusText.Text = $"Jukebox skin changed to {selectedSkin.Name}. Your music and queue were not changed.";
        }
    }

    private void ApplySelectedJukeboxSkin()
    {
        // The event can fire before the view exists or while nothing is selected. In either case
        // nothing is changed.
        if (JukeboxModeView is null || JukeboxSkinSelector?.SelectedItem is not JukeboxSkinOption skin)
        {
            return;
        }

        SetJukeboxBrush("JukeboxBackgroundBrush", skin.BackgroundColor);
        SetJukeboxBrush("JukeboxShellBrush", skin.ShellColor);
        SetJukeboxBrush("JukeboxPanelBrush", skin.PanelColor);
        SetJukeboxBrush("JukeboxRaisedBrush", skin.RaisedColor);
        SetJukeboxBrush("JukeboxAccentBrush", skin.AccentColor);
        SetJukeboxBrush("JukeboxSecondaryAccentBrush", skin.SecondaryAccentColor);
        SetJukeboxBrush("JukeboxTextBrush", skin.TextColor);
        SetJukeboxBrush("JukeboxMutedBrush", skin.MutedColor);
        SetJukeboxBrush("JukeboxAccentTextBrush", skin.AccentTextColor);
        ApplyJukeboxSurfacePalette(skin);
        JukeboxShellBorder.CornerRadius = new CornerRadius(skin.CornerRadius);
        JukeboxBrandText.FontFamily = new FontFamily(skin.BrandFontFamily);
        JukeboxBrandText.Text = skin.BrandPresentation;
        JukeboxEraText.Text = skin.EraLabel.ToUpperInvariant();
        ApplyJukeboxStructure(skin);
        ApplyJukeboxModernFinish();

        // The window's own background and header texts take jukebox brushes only while the host is
        // in jukebox mode.
        if (_currentMode == HostMode.Jukebox)
        {
            var backgroundBrush = JukeboxModeView.FindResource("JukeboxBackgroundBrush") as Brush;
            var textBrush = JukeboxModeView.FindResource("JukeboxTextBrush") as Brush;
            var mutedBrush = JukeboxModeView.FindResource("JukeboxMutedBrush") as Brush;
            Background = backgroundBrush;
            ProductNameText.Foreground = textBrush;
            ProductTagline.Foreground = mutedBrush;
            StatusText.Foreground = mutedBrush;
            PoweredByText.Foreground = mutedBrush;
        }

        // These steps come after the brush writes so that each control and card is restyled with
        // the new colours.
        UpdateJukeboxLetterButtonAppearance();
        UpdateJukeboxGenreButtonAppearance();
        UpdateJukeboxPlaylistButtonAppearance();
        UpdateJukeboxIndexModeAppearance();
        UpdateJukeboxBrowseModeAppearance();
        ApplyJukeboxFilter();
        RefreshJukeboxQueueArtworkCards();
        ApplyJukeboxLightingFrame(default);
        RefreshJukeboxLightingActivity();
    }

    private void SetJukeboxBrush(string resourceKey, string colour)
    {
        // ConvertFromString throws on a string it cannot parse, so one bad skin colour stops the
        // rest of the apply.
        var color = (Color)ColorConverter.ConvertFromString(colour);
        // A mutable brush is recoloured in place, so every element already holding it updates. A
        // frozen, missing or non-solid brush is replaced, and only dynamic references pick up the
        // replacement.
        if (JukeboxModeView.Resources[resourceKey] is SolidColorBrush brush && !brush.IsFrozen)
        {
            brush.Color = color;
            return;
        }

        JukeboxModeView.Resources[resourceKey] = new SolidColorBrush(color);
    }

    private void ApplyJukeboxSurfacePalette(JukeboxSkinOption skin)
    {
        // The three named decoration kinds use fixed palettes, and any other kind, matched by
        // exact case-sensitive comparison, derives its palette from the skin. Slots 0 to 3 feed
        // the selector brushes, and slots 4 to 6 feed the queue brushes.
        var selectorAndQueueColours = skin.DecorationKind switch
        {
            "chrome" => new[] { "#E8D5AC", "#2A160E", "#F4E5BF", "#2A160E", "#E7D0A5", "#24140B", "#72533A" },
            "neon" => new[] { "#080C16", "#F4F7FF", "#FF2EAD", "#020309", "#060A14", "#F4F7FF", "#8F9BB0" },
            "walnut" => new[] { "#18130E", "#EAD6AB", "#173331", "#FFF0C6", "#E5CCA0", "#24160D", "#735737" },
            _ => new[] { skin.RaisedColor, skin.TextColor, skin.AccentColor, skin.AccentTextColor, skin.PanelColor, skin.TextColor, skin.MutedColor }
        };
        SetJukeboxBrush("JukeboxSelectorBrush", selectorAndQueueColours[0]);
        SetJukeboxBrush("JukeboxSelectorTextBrush", selectorAndQueueColours[1]);
        SetJukeboxBrush("JukeboxSelectorSelectedBrush", selectorAndQueueColours[2]);
        SetJukeboxBrush("JukeboxSelectorSelectedTextBrush", selectorAndQueueColours[3]);
        // For chrome, the browse surface uses the same three fixed values as the chrome queue
        // slots 4 to 6. Every other kind uses the skin's panel, text and muted colours.
        SetJukeboxBrush("JukeboxBrowseSurfaceBrush", skin.DecorationKind == "chrome" ? "#E7D0A5" : skin.PanelColor);
        SetJukeboxBrush("JukeboxBrowseTextBrush", skin.DecorationKind == "chrome" ? "#24140B" : skin.TextColor);
        SetJukeboxBrush("JukeboxBrowseMutedBrush", skin.DecorationKind == "chrome" ? "#72533A" : skin.MutedColor);
        SetJukeboxBrush("JukeboxQueueSurfaceBrush", selectorAndQueueColours[4]);
        SetJukeboxBrush("JukeboxQueueTextBrush", selectorAndQueueColours[5]);
        SetJukeboxBrush("JukeboxQueueMutedBrush", selectorAndQueueColours[6]);
        SetJukeboxBrush("JukeboxQueueSelectionBackgroundBrush", skin.AccentColor);
        // Slots are selected background, selected text, idle background, then idle text.
        var indexColours = skin.DecorationKind switch
        {
            "chrome" => new[] { "#0A5350", "#F1D88E", "#E8D5AC", "#2A160E" },
            "neon" => new[] { "#FF2EAD", "#020309", "#0D1320", "#F4F7FF" },
            "walnut" => new[] { "#173331", "#FFF0C6", "#15110D", "#EAD6AB" },
            _ => new[] { skin.AccentColor, skin.AccentTextColor, skin.RaisedColor, skin.TextColor }
        };
        SetJukeboxBrush("JukeboxIndexSelectedBrush", indexColours[0]);
        SetJukeboxBrush("JukeboxIndexSelectedTextBrush", indexColours[1]);
        SetJukeboxBrush("JukeboxIndexIdleBrush", indexColours[2]);
        SetJukeboxBrush("JukeboxIndexIdleTextBrush", indexColours[3]);
    }
}
