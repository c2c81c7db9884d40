/*
 * Implements a WPF control for browsing and playing internet radio. Station lists come either from
 * an IRadioDirectory or from a local RadioLibrary of favourites, recent plays and user-added
 * stations. Actual playback is left to the host: the control raises play, pause, stop, volume and
 * skin events, and the host reports back through SetPlaybackState and SetMetadata. Open must be
 * called before any list loads, and Leave or Shutdown cancel the load in flight. Every library
 * change is serialized and handed to the SaveLibrary callback. ArrangeSkin recomputes the layout
 * from the available size and skin, and runs from both MeasureOverride and SetSkin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.App;

public partial class RadioView : UserControl
{
    /// <summary>
    /// Ids of favourite stations as an ordinal set, exposed as a dependency property so bindings
    /// see updates; it stays null until Restore or Save runs RefreshStationDecoration.
    /// </summary>
    public static readonly DependencyProperty FavouriteIdsProperty = DependencyProperty.Register(
        nameof(FavouriteIds), typeof(IReadOnlySet<string>), typeof(RadioView),
        new PropertyMetadata(null));

    /// <summary>
    /// Holds the current station's id only while the last reported state is exactly "Playing", and
    /// an empty string otherwise.
    /// </summary>
    public static readonly DependencyProperty ActiveStationIdProperty = DependencyProperty.Register(
        nameof(ActiveStationId), typeof(string), typeof(RadioView),
        new PropertyMetadata(""));

    /// <summary>
    /// Replaced through SetDirectory, which disposes the previous directory if it is IDisposable.
    /// </summary>
    private IRadioDirectory _directory = new RadioBrowserDirectory();
    private RadioLibrary _library = new();
    private ResourceDictionary? _skinResources;
    private bool _settingSkin;
    /// <summary>
    /// _view is the Tag of the last chosen navigation button; an empty _categoryName means no genre
    /// or country has been opened yet.
    /// </summary>
    private string _view = "UK", _categoryName = "";
    /// <summary>
    /// The starting query matches the starting "UK" view: country "GB" at offset 0.
    /// </summary>
    private RadioQuery _query = new("GB", null, null, 0);
    /// <summary>
    /// Token source of the newest LoadAsync; each new load cancels the previous one, so only the
    /// latest result reaches the list.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// _current is the station last sent to PlayRequested; _editing is the custom station open in
    /// the editor, or null when adding a new one.
    /// </summary>
    private RadioStation? _current, _editing;
    /// <summary>
    /// _suppressSearchReload is raised around programmatic SearchBox.Clear calls so Search_Changed
    /// does not start a second, debounced load.
    /// </summary>
    private bool _active, _suppressSearchReload, _muted;
    /// <summary>
    /// Id already written to recent history for the current play, so repeated "Playing" reports
    /// record it only once.
    /// </summary>
    private string? _rememberedPlaying;

    public event Action<RadioStation>? PlayRequested;
    public event Action? StopRequested;
    public event Action? PauseRequested;
    public event Action<int>? VolumeRequested;
    public event Action<string>? SkinChanged;

    /// <summary>
    /// Receives the serialized library and returns false on failure; if it is left null, nothing is
    /// persisted and no error is shown.
    /// </summary>
    public Func<string, bool>? SaveLibrary { get; set; }
    /// <summary>
    /// Reports 0 while muted, whatever the slider says.
    /// </summary>
    public int Volume => _muted ? 0 : (int)VolumeSlider.Value;
    public string SkinId { get; private set; } = "studio";

    public IReadOnlySet<string> FavouriteIds
    {
        get => (IReadOnlySet<string>)GetValue(FavouriteIdsProperty);
        private set => SetValue(FavouriteIdsProperty, value);
    }

    public string ActiveStationId
    {
        get => (string)GetValue(ActiveStationIdProperty);
        private set => SetValue(ActiveStationIdProperty, value);
    }

    public RadioView() { InitializeComponent(); InitializeSkins(); }
    public void SetDirectory(IRadioDirectory directory) { (_directory as IDisposable)?.Dispose(); _directory = directory; }
    /// <summary>
    /// Replaces the whole library with the one rebuilt from the saved text, then republishes the
    /// favourite ids.
    /// </summary>
    public void Restore(string? saved) { _library = RadioLibrary.Restore(saved); RefreshStationDecoration(); }

    private void InitializeSkins()
    {
        SkinSelector.ItemsSource = RadioSkinOption.All;
        // Applies whatever RadioSkinOption.Find returns for null as the starting skin.
        SetSkin(null);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Layout is chosen from the size offered to this control before children are measured.
        ArrangeSkin(constraint.Width, constraint.Height);
        return base.MeasureOverride(constraint);
    }

    public void SetSkin(string? id)
    {
        var option = RadioSkinOption.Find(id);
        // Setting SkinSelector.SelectedItem below fires Skin_Changed; this flag stops that handler
        // from recursing and from raising SkinChanged for a skin set by code. The finally block
        // clears it even if loading the dictionary throws.
        _settingSkin = true;
        try
        {
            // Removes the previous skin's dictionary so exactly one skin's resources stay merged.
            if (_skinResources is not null) Resources.MergedDictionaries.Remove(_skinResources);
            _skinResources = new ResourceDictionary { Source = new Uri("pack://application:,,,/EvvaDex;component/" + option.Resource, UriKind.Absolute) };
            Resources.MergedDictionaries.Add(_skinResources);
            SkinId = option.Id;
            SkinSelector.SelectedItem = option;
            SkinCaption.Text = option.Name.ToUpperInvariant() + " / INTERNET RADIO";
            DeckArtwork.Kind = option.Id;
            TunerArtwork.Kind = "classic-tuner";
            // Provisional values; the ArrangeSkin call at the end recomputes visibility and deck
            // height from the current size.
            TunerPanel.Visibility = option.Id == "classic-tuner" ? Visibility.Visible : Visibility.Collapsed;
            DeckArtwork.Visibility = option.Id == "classic-tuner" ? Visibility.Collapsed : Visibility.Visible;
            DeckArtwork.Height = option.Id == "tape-deck" ? 140 : 36;
            RefreshNavigationSkin();
            ArrangeSkin();
        }
        finally { _settingSkin = false; }
    }

    private void Skin_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to a user's selection.
        if (_settingSkin || SkinSelector.SelectedItem is not RadioSkinOption option) return;
        SetSkin(option.Id);
        SkinChanged?.Invoke(option.Id);
    }

    private void RefreshNavigationSkin()
    {
        // Highlights the button whose Tag is "Search" while search text is present, otherwise the
        // one matching _view. SetResourceReference lets the colour follow later skin swaps.
        foreach (var child in Navigation.Children.OfType<Button>().Where(b => b.Tag is string))
            child.SetResourceReference(Control.BackgroundProperty, (string)child.Tag == (SearchBox.Text.Trim().Length > 0 ? "Search" : _view) ? "RadioAccent" : "RadioControl");
    }

    private void RefreshStationDecoration()
    {
        FavouriteIds = _library.Favourites.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
    }

    private void ArrangeSkin(double? width = null, double? height = null)
    {
        // Guards calls made before the named elements exist.
        if (NowPanel is null) return;
        var availableWidth = width ?? ActualWidth;
        var availableHeight = height ?? ActualHeight;
        // An ActualHeight of 0 means not yet laid out, so it does not count as compact. Because &&
        // binds tighter than ||, the two-column test below reads as (wide and tall enough) or
        // (compact and at least 1080 wide). Example: at 1400×700 the layout has two columns;
        // classic-tuner stays single-column from 850 height upward.
        bool compactHeight = availableHeight > 0 && availableHeight < 600;
        bool twoColumn = availableWidth >= 1320
            && (availableHeight >= 580) && (SkinId != "classic-tuner" || availableHeight < 850)
            || compactHeight && availableWidth >= 1080;
        // Example at 1400×700: studio keeps the full panel, while tape-deck becomes compact
        // because 700 < 750.
        bool compactPanel = compactHeight || (twoColumn && SkinId != "studio" && availableHeight < 750);
        NowPanel.Padding = new Thickness(compactPanel ? 8 : 18);
        TunerArtwork.Height = compactHeight ? 48 : 65;
        TunerPanel.Visibility = SkinId == "classic-tuner" && !compactHeight ? Visibility.Visible : Visibility.Collapsed;
        DeckArtwork.Visibility = SkinId == "classic-tuner" || compactHeight ? Visibility.Collapsed : Visibility.Visible;
        // A zero width collapses the side column when the single-column layout is used.
        BodySide.Width = twoColumn ? new(compactHeight ? 440 : 400) : new(0);
        Grid.SetColumn(NowPanel, twoColumn ? 1 : 0);
        Grid.SetRow(NowPanel, twoColumn ? 0 : 1);
        NowPanel.Margin = twoColumn ? new(16, 0, 0, 0) : new(0, 10, 0, 0);
        NowPanel.Width = double.NaN;
        NowMainColumn.Width = new(1, GridUnitType.Star);
        NowControlColumn.Width = twoColumn ? new(0) : GridLength.Auto;
        Grid.SetColumn(TransportPanel, twoColumn ? 0 : 1);
        Grid.SetRow(TransportPanel, twoColumn ? 3 : 1);
        Grid.SetColumnSpan(TransportPanel, twoColumn ? 2 : 1);
        TransportPanel.Margin = twoColumn ? new(0, compactPanel ? 6 : 16, 0, 0) : new(18, 0, 0, 0);
        Grid.SetColumnSpan(DeckArtwork, twoColumn ? 2 : 1);
        // Compact height gives 38. Tape-deck in two columns gives availableHeight − 550 clamped to
        // 80–150, so 700 → 150 and 600 → 80. Tape-deck in one column gives 62. Other skins give 38
        // in two columns and 12 otherwise.
        DeckArtwork.Height = compactHeight ? 38 : SkinId == "tape-deck" ? twoColumn ? Math.Clamp(availableHeight - 550, 80, 150) : 62 : twoColumn ? 38 : 12;
        DeckArtwork.Margin = new(0, compactHeight ? 6 : 12, 0, 0);
        NowLogoFrame.Width = NowLogoFrame.Height = compactPanel ? 48 : twoColumn ? 92 : 62;
        PlayingName.FontSize = compactPanel ? 18 : twoColumn ? 24 : 21;
    }

    public void SetPlaybackState(string state)
    {
        // State strings are compared ordinally, so the host's exact wording matters.
        PlaybackStatus.Text = state.Replace("Stream unavailable", "Station unavailable", StringComparison.Ordinal);
        ActiveStationId = state == "Playing" ? _current?.Id ?? "" : "";
        // Only the first "Playing" report of a play adds the station to recent history and saves.
        if (state == "Playing" && _current is not null && _rememberedPlaying != _current.Id)
        {
            _rememberedPlaying = _current.Id;
            _library.Played(_current);
            Save();
        }
        // Any state starting with "Stopped" clears the metadata and lets the next play be recorded
        // again.
        if (state.StartsWith("Stopped", StringComparison.Ordinal)) { PlayingMetadata.Text = ""; _rememberedPlaying = null; }
    }

    /// <summary>
    /// Passes the text through RadioStation.Text with a limit of 300.
    /// </summary>
    public void SetMetadata(string metadata) => PlayingMetadata.Text = RadioStation.Text(metadata, 300);

    private void RequestPlay(RadioStation station)
    {
        // Selects the station only if the current list contains it.
        if (Stations.Items.Contains(station)) Stations.SelectedItem = station;
        _current = station;
        // Reset so that replaying the same station is recorded in recent history again.
        _rememberedPlaying = null;
        PlayingName.Text = station.Name;
        PlayingLogo.Uri = station.Logo;
        PlayingMetadata.Text = "";
        PlayRequested?.Invoke(station);
    }

    private async Task LoadAsync(bool refresh = false, bool debounce = false)
    {
        // The new source is registered before the _active check, so even a call made while
        // inactive cancels an older load.
        _request?.Cancel();
        var pending = new CancellationTokenSource();
        _request = pending;
        if (!_active) { pending.Dispose(); _request = null; return; }
        var term = SearchBox.Text.Trim();
        Categories.Visibility = Visibility.Collapsed; Stations.Visibility = Visibility.Visible;
        MoreButton.Visibility = PreviousButton.Visibility = CategoryButton.Visibility = Visibility.Collapsed;
        BrowseTitle.Text = term.Length > 0 ? "Search · " + term : _categoryName.Length > 0 ? _categoryName : _view == "UK" ? "UK stations" : _view;
        RefreshNavigationSkin();
        DirectoryStatus.Text = "Loading stations…";
        try
        {
            // Each keystroke cancels the previous 400 ms wait. A superseded wait throws, and the
            // catch blocks then leave the UI untouched because pending is cancelled.
            if (debounce) await Task.Delay(400, pending.Token);
            IReadOnlyList<RadioStation> stations;
            // Library views are served locally and ignore paging; a non-empty search term always
            // goes to the directory instead.
            if (term.Length == 0 && _view is "Favourites" or "Recently Played" or "My Stations")
            {
                stations = _view == "Favourites" ? _library.Favourites.ToArray() : _view == "Recently Played" ? _library.Recent.ToArray() : _library.Custom.ToArray();
            }
            else
            {
                if (term.Length == 0 && _view is "Genres" or "Countries" && _categoryName.Length == 0)
                {
                    // The flag selects country categories rather than genres.
                    var categories = await _directory.CategoriesAsync(_view == "Countries", refresh, pending.Token);
                    // Rechecked after each await because a newer load or Leave may have run
                    // meanwhile.
                    if (pending.IsCancellationRequested || !_active) return;
                    Categories.ItemsSource = categories; Categories.Visibility = Visibility.Visible;
                    Stations.Visibility = Visibility.Collapsed; CategoryButton.Visibility = Visibility.Visible;
                    DirectoryStatus.Text = "Choose a category, then select Open category.";
                    return;
                }
                if (term.Length == 0 && _view == "Search")
                {
                    Stations.ItemsSource = Array.Empty<RadioStation>();
                    DirectoryStatus.Text = "Type a station name or genre above.";
                    return;
                }
                // A search ignores the browsing query and its offset.
                stations = await _directory.StationsAsync(term.Length > 0 ? new RadioQuery(null, null, term) : _query, refresh, pending.Token);
                // Matching custom stations go first; DistinctBy keeps the first occurrence, so a
                // custom station wins over a directory entry with the same id.
                if (term.Length > 0) stations = _library.Custom.Where(s => s.Matches(term)).Concat(stations).DistinctBy(s => s.Id).ToArray();
                if (pending.IsCancellationRequested || !_active) return;
                // More appears for a non-empty page below offset 10000; Previous appears whenever
                // the offset is above 0.
                MoreButton.Visibility = term.Length == 0 && stations.Count > 0 && _query.Offset < 10000 ? Visibility.Visible : Visibility.Collapsed;
                PreviousButton.Visibility = term.Length == 0 && _query.Offset > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (pending.IsCancellationRequested || !_active) return;
            Stations.ItemsSource = stations;
            DirectoryStatus.Text = stations.Count == 0 ? "No stations here yet. Try another search, add a favourite or add your own station." : $"{stations.Count} stations · select Play to listen";
        }
        catch (OperationCanceledException) when (!pending.IsCancellationRequested)
        {
            // A cancellation not caused by this load's own token, such as one from inside the
            // directory, is reported as an outage.
            DirectoryStatus.Text = "Radio directory unavailable. Retry, or open Favourites / My Stations.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures of superseded loads are ignored so they cannot overwrite a newer result.
            if (!pending.IsCancellationRequested)
            {
                Stations.ItemsSource = Array.Empty<RadioStation>();
                DirectoryStatus.Text = "Radio directory unavailable. Retry, or open Favourites / My Stations.";
            }
        }
        finally
        {
            // Clears the field only if no newer load has replaced it.
            if (ReferenceEquals(_request, pending)) _request = null;
            pending.Dispose();
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The Search button only focuses the box; the view changes once text is typed.
        if ((string)((Button)sender).Tag == "Search") { SearchBox.Focus(); return; }
        _view = (string)((Button)sender).Tag; _categoryName = "";
        // Starting a fresh query also returns paging to the first page.
        _query = new(_view == "UK" ? "GB" : null, null, null);
        _suppressSearchReload = true; SearchBox.Clear(); _suppressSearchReload = false;
        Editor.Visibility = Visibility.Collapsed;
        if (_view == "Search") SearchBox.Focus();
        _ = LoadAsync();
    }

    /// <summary>
    /// IsInitialized skips TextChanged events raised while the XAML is still being built.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { if (!_suppressSearchReload && IsInitialized) _ = LoadAsync(debounce: true); }
    private void Clear_Click(object sender, RoutedEventArgs e) => SearchBox.Clear();
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync(refresh: true);
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _categoryName = ""; Editor.Visibility = Visibility.Collapsed;
        // Clearing the text triggers Search_Changed, which reloads; otherwise the reload happens
        // here.
        if (SearchBox.Text.Length > 0) SearchBox.Clear(); else _ = LoadAsync();
    }
    /// <summary>
    /// Pages advance in steps of 100.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e) { _query = _query with { Offset = _query.Offset + 100 }; _ = LoadAsync(); }
    /// <summary>
    /// Example: an offset of 50 goes back to 0, not to -50.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) { _query = _query with { Offset = Math.Max(0, _query.Offset - 100) }; _ = LoadAsync(); }
    private void Category_Click(object sender, RoutedEventArgs e) => OpenCategory();
    private void OpenCategory()
    {
        if (Categories.SelectedItem is not RadioCategory category) return;
        _categoryName = category.Name;
        // A country's value fills the first query slot and a genre's value the second.
        _query = _view == "Countries" ? new(category.Value, null, null) : new(null, category.Value, null);
        _ = LoadAsync();
    }
    private void Category_Open(object sender, MouseButtonEventArgs e) => OpenCategory();
    private void Categories_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { OpenCategory(); e.Handled = true; } }

    private void Stations_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Stations.SelectedItem is RadioStation station) RequestPlay(station);
    }

    private void Stations_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Stations.SelectedItem is RadioStation station) { RequestPlay(station); e.Handled = true; }
    }

    private void StationPlay_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is RadioStation station) RequestPlay(station);
        // Marked handled so the click goes no further up the tree.
        e.Handled = true;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the last requested station is played again.
        if (Stations.SelectedItem is RadioStation station) RequestPlay(station);
        else if (_current is not null) RequestPlay(_current);
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => PauseRequested?.Invoke();
    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        _muted = !_muted; MuteButton.Content = _muted ? "Unmute" : "Mute";
        // The host receives 0 while muted and the slider value after unmuting.
        VolumeRequested?.Invoke(Volume);
    }

    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider events can arrive during InitializeComponent, before VolumeText exists.
        if (VolumeText is null) return;
        // Shows the slider value even while muted.
        VolumeText.Text = $"{e.NewValue:0}%";
        VolumeRequested?.Invoke(Volume);
    }

    private void Stations_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards selection events raised before the buttons exist.
        if (FavouriteButton is null) return;
        var station = Stations.SelectedItem as RadioStation;
        FavouriteButton.IsEnabled = station is not null;
        FavouriteButton.Content = station is not null && _library.Favourites.Any(s => s.Id == station.Id) ? "Remove favourite" : "Add favourite";
        // Only user-added stations can be edited or removed.
        EditButton.IsEnabled = RemoveButton.IsEnabled = station?.Custom == true;
    }

    private void Favourite_Click(object sender, RoutedEventArgs e)
    {
        if (Stations.SelectedItem is not RadioStation station) return;
        // ToggleFavourite returns false when the favourites list is full.
        if (!_library.ToggleFavourite(station)) { DirectoryStatus.Text = "Your 200 favourites are full. Remove one first."; return; }
        // Re-runs the selection handler to refresh the button text; that handler does not read its
        // arguments.
        Save(); Stations_SelectionChanged(this, null!);
        if (_view == "Favourites") _ = LoadAsync();
    }
    private void ShowEditor(RadioStation? station)
    {
        _editing = station; EditorTitle.Text = station is null ? "Add station" : "Edit station";
        // Fields are blank when adding a station.
        StationName.Text = station?.Name ?? ""; StationUrl.Text = station?.Stream.AbsoluteUri ?? "";
        StationLogo.Text = station?.Logo?.AbsoluteUri ?? ""; StationTag.Text = station?.Tags ?? "";
        EditorStatus.Text = ""; Editor.Visibility = Visibility.Visible; StationName.Focus();
    }
    private void Add_Click(object sender, RoutedEventArgs e) => ShowEditor(null);
    private void Edit_Click(object sender, RoutedEventArgs e) { if (Stations.SelectedItem is RadioStation s && s.Custom) ShowEditor(s); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Editor.Visibility = Visibility.Collapsed;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // WebUri yields null for unusable input. An empty logo is allowed, but a non-empty one
        // that fails validation rejects the form.
        var stream = RadioStation.WebUri(StationUrl.Text.Trim());
        var logo = RadioStation.WebUri(StationLogo.Text.Trim());
        var name = RadioStation.Text(StationName.Text, 200).Trim();
        if (stream is null || name.Length == 0 || (StationLogo.Text.Trim().Length > 0 && logo is null))
        { EditorStatus.Text = "Enter a name and valid HTTP/HTTPS URLs without embedded credentials."; return; }
        // Edits reuse the existing id; a new station gets "custom:" followed by a GUID as 32 hex
        // digits.
        var id = _editing?.Id ?? "custom:" + Guid.NewGuid().ToString("N");
        var station = new RadioStation(id, name, stream) { Custom = true, Logo = logo, Tags = RadioStation.Text(StationTag.Text, 200) };
        if (!_library.SaveCustom(station)) { EditorStatus.Text = "Your 200 custom stations are full. Remove one first."; return; }
        // After saving, the view switches to My Stations without a search term so the saved
        // station is listed.
        Save(); Editor.Visibility = Visibility.Collapsed; _view = "My Stations"; _categoryName = ""; _suppressSearchReload = true; SearchBox.Clear(); _suppressSearchReload = false; _ = LoadAsync();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Stations.SelectedItem is not RadioStation station || !station.Custom) return;
        if (MessageBox.Show("Remove this custom station from My Stations, favourites and recent history?", "Remove station", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Reloads so the removed station disappears from whatever view is open.
        _library.RemoveCustom(station.Id); Save(); _ = LoadAsync();
    }

    private void Save()
    {
        // Refreshed first, so FavouriteIds follows the library even when saving fails.
        RefreshStationDecoration();
        // A null callback yields null, which is not false, so no error appears.
        if (SaveLibrary?.Invoke(_library.Serialize()) == false)
            DirectoryStatus.Text = "Could not save Radio choices. Please try again.";
    }

    /// <summary>
    /// Loading starts only once the host opens the control.
    /// </summary>
    public void Open() { _active = true; _ = LoadAsync(); }
    /// <summary>
    /// Cancels the current load; the library and playback state are kept.
    /// </summary>
    public void Leave() { _active = false; _request?.Cancel(); Editor.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Leave runs first so no load is still using the directory when it is disposed.
    /// </summary>
    public void Shutdown() { Leave(); (_directory as IDisposable)?.Dispose(); }
}
