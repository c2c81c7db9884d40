/*
 * Drives an IPTV browsing panel. It loads channels from a playlist file or URL, or from a provider
 * login, and lists them with group, search and favourite filters. It raises events so a host can
 * play, seek, change volume and tracks, and persist settings. Provider logins yield a library
 * split into Live TV, Movies and Series, and series expand into seasons and episodes on demand.
 * Guide data for the selected channel and for rows in view goes through one gated loader with a
 * per-channel cache. Each long-running load stores its CancellationTokenSource in a field;
 * starting a new one cancels the old, and only the owner clears the field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvvaDex.Core;
using EvvaDex.Infrastructure;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class IptvView : UserControl
{
    /// <summary>
    /// Navigate accepts Channels, Guide, Favourites and Search; anything else becomes Home.
    /// RenderGuide and Filter read this to decide what is shown.
    /// </summary>
    public string CurrentPage { get; private set; } = "Home";
    /// <summary>
    /// All rows for the current source, section or season. Filter derives the displayed subset from
    /// it, and RequestRowFullscreen only accepts rows still in it.
    /// </summary>
    private IReadOnlyList<ChannelRow> _rows = [];
    /// <summary>
    /// FavouriteKey strings of favourite channels, persisted through RememberFavourites as a
    /// semicolon-joined list. Ordinal comparison makes keys case-sensitive.
    /// </summary>
    private readonly HashSet<string> _favourites = new(StringComparer.Ordinal);
    /// <summary>
    /// Row elements currently loaded in the channel list. The ChannelGuide_Loaded and
    /// ChannelGuide_Unloaded handlers add and remove them, and the timer scans them to find rows in
    /// view.
    /// </summary>
    private readonly HashSet<FrameworkElement> _channelGuideRows = [];
    /// <summary>
    /// One-shot debounce. ScheduleChannelGuide restarts it on every scroll or row change, so row
    /// guides load 200 ms after the last such event.
    /// </summary>
    private readonly DispatcherTimer _channelGuideTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Per-channel guide cache keyed by FavouriteKey, holding at most 64 entries; the entry with
    /// the oldest load time is evicted first. Only the provider path reads it.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Loaded, IReadOnlyList<IptvProgramme> Items)> _guideCache = [];
    /// <summary>
    /// While the view is visible, this timer refreshes row now/next text and the selected channel's
    /// guide every 30 seconds, so progress and the Now line stay current.
    /// </summary>
    private readonly DispatcherTimer _guideTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private IReadOnlyList<IptvProgramme> _guideItems = [];
    /// <summary>
    /// Serialises LoadGuideItemsAsync, so row loads and the selected-channel load never fetch or
    /// change cache and guide state at the same time.
    /// </summary>
    private readonly SemaphoreSlim _guideGate = new(1, 1);
    /// <summary>
    /// Tokens of the running row-guide batch and the selected-channel guide load. Each is null when
    /// idle and is cleared only by the operation that owns it.
    /// </summary>
    private CancellationTokenSource? _channelGuideLoading, _guideLoading;
    private IptvGuide? _xmlGuide;
    /// <summary>
    /// _xmlLoaded records when _xmlGuide was fetched. _xmlRetryAfter blocks non-refresh reloads for
    /// one minute after a failed fetch; its default value means no block.
    /// </summary>
    private DateTimeOffset _xmlLoaded, _xmlRetryAfter;
    /// <summary>
    /// Guide location for playlist mode, set by ResetGuide. It is ignored while a provider login is
    /// active.
    /// </summary>
    private Uri? _guideSource;
    private IptvChannel? _guideChannel;

    private void InitializeChannelGuide()
    {
        _channelGuideTimer.Tick += async (_, _) =>
        {
            // Stopped first so each scheduling produces a single tick.
            _channelGuideTimer.Stop();
            // Row guides are not loaded while the view is hidden or on the Guide page, where the
            // selected channel's guide takes priority.
            if (!IsVisible || !IsLoaded || CurrentPage == "Guide") return;
            // Picks live rows whose bounds, transformed into the Channels list's coordinates,
            // overlap the list's own area, so only on-screen rows are fetched. Distinct removes a
            // row bound to two elements, and at most 32 rows are loaded per tick.
            var visible = _channelGuideRows.Where(e => e.IsVisible && e.DataContext is ChannelRow { Channel.IsLive: true })
                .Where(e => e.TransformToAncestor(Channels).TransformBounds(new Rect(e.RenderSize)).IntersectsWith(new Rect(Channels.RenderSize)))
                .Select(e => (ChannelRow)e.DataContext).Distinct().Take(32).ToArray();
            await LoadChannelGuidesAsync(visible);
        };
        // Reacts only to vertical scrolling or viewport height changes; purely horizontal scrolls
        // bring no new rows into view.
        Channels.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        { if (e.VerticalChange != 0 || e.ViewportHeightChange != 0) ScheduleChannelGuide(); }));
    }

    /// <summary>
    /// Row templates register on load and leave on unload, so the set follows which row elements
    /// currently exist.
    /// </summary>
    private void ChannelGuide_Loaded(object sender, RoutedEventArgs e) { _channelGuideRows.Add((FrameworkElement)sender); ScheduleChannelGuide(); }
    private void ChannelGuide_Unloaded(object sender, RoutedEventArgs e) { _channelGuideRows.Remove((FrameworkElement)sender); ScheduleChannelGuide(); }
    private void ChannelGuide_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => ScheduleChannelGuide();
    private void ScheduleChannelGuide()
    {
        // Cancelling the running batch before restarting the timer stops fetches for rows that
        // scrolled away; the next tick picks the current visible set.
        _channelGuideLoading?.Cancel();
        _channelGuideTimer.Stop();
        // The timer restarts only while the view is shown and loaded, so a hidden view never
        // polls.
        if (IsVisible && IsLoaded) _channelGuideTimer.Start();
    }
    private void StopChannelGuide()
    {
        _channelGuideTimer.Stop();
        _channelGuideLoading?.Cancel();
    }

    /// <summary>
    /// Loads guides for up to 32 live rows, one at a time. A newer call cancels this one. A failing
    /// row is recorded as an empty guide, and cancellation ends the whole batch quietly.
    /// </summary>
    internal async Task LoadChannelGuidesAsync(IEnumerable<ChannelRow> rows)
    {
        _channelGuideLoading?.Cancel();
        using var operation = new CancellationTokenSource();
        try
        {
            // Published so ScheduleChannelGuide, StopChannelGuide and ShowGuideAsync can cancel
            // it. The finally block clears it only if no newer batch has replaced it.
            _channelGuideLoading = operation;
            foreach (var row in rows.Where(r => r.Channel.IsLive).Take(32))
            {
                operation.Token.ThrowIfCancellationRequested();
                try
                {
                    var loaded = await LoadGuideItemsAsync(row.Channel, false, operation.Token);
                    // Checked again after the await so a batch cancelled mid-fetch does not
                    // overwrite row text.
                    operation.Token.ThrowIfCancellationRequested(); row.UpdateGuide(loaded, DateTimeOffset.UtcNow);
                }
                catch (OperationCanceledException) when (operation.IsCancellationRequested) { throw; }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failing channel is cached as empty; in the provider path, the 5-minute
                    // cache window then stops it being refetched on every scroll. Before
                    // inserting, if 64 entries exist, the one with the earliest load time is
                    // dropped.
                    if (_guideCache.Count >= 64) _guideCache.Remove(_guideCache.MinBy(p => p.Value.Loaded).Key);
                    _guideCache[row.Channel.FavouriteKey] = (DateTimeOffset.UtcNow, Array.Empty<IptvProgramme>());
                    row.UpdateGuide(Array.Empty<IptvProgramme>(), DateTimeOffset.UtcNow);
                }
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        finally { if (ReferenceEquals(_channelGuideLoading, operation)) _channelGuideLoading = null; }
    }

    /// <summary>
    /// Wires the row-guide debounce and the 30-second guide timer, and stops all guide work when
    /// the view is hidden or unloaded. The constructor calls this once.
    /// </summary>
    private void InitializeGuide()
    {
        InitializeChannelGuide();
        _guideTimer.Tick += async (_, _) =>
        {
            ScheduleChannelGuide();
            // Skipped while a guide load is already running, so a slow fetch is not cancelled and
            // restarted on every tick.
            if (_guideChannel is not null && _guideLoading is null) await ShowGuideAsync(_guideChannel);
        };
        IsVisibleChanged += (_, _) =>
        {
            // Showing the view restarts the timer and row loads. Hiding it cancels every guide
            // operation, so no fetches run for an invisible view.
            if (IsVisible) { _guideTimer.Start(); ScheduleChannelGuide(); }
            else { _guideTimer.Stop(); _guideLoading?.Cancel(); StopChannelGuide(); }
        };
        Unloaded += (_, _) => { _guideTimer.Stop(); _guideLoading?.Cancel(); StopChannelGuide(); };
    }

    /// <summary>
    /// Drops cached guide data, the loaded guide document and the selected channel whenever the
    /// source changes. The source argument is the new guide location, or null when there is none,
    /// as with providers.
    /// </summary>
    private void ResetGuide(Uri? source = null)
    {
        _guideLoading?.Cancel(); StopChannelGuide(); _guideCache.Clear();
        _xmlGuide = null; _xmlRetryAfter = default; _guideSource = source; _guideChannel = null; _guideItems = [];
        RenderGuide();
    }

    /// <summary>
    /// Loads and shows the schedule for one channel. It first cancels row loads so this request
    /// gets the gate. In finally, once it is still the latest guide load, it reschedules row loads.
    /// </summary>
    private async Task ShowGuideAsync(IptvChannel channel, bool refresh = false)
    {
        _channelGuideLoading?.Cancel(); _guideLoading?.Cancel();
        // Clearing and rendering at once hides the previous channel's schedule while the new one
        // loads. A repeat call for the same channel keeps what is already shown.
        if (_guideChannel != channel)
        {
            _guideChannel = channel; _guideItems = []; RenderGuide();
        }
        // Nothing is loaded for non-live entries.
        if (!channel.IsLive) return;
        using var operation = new CancellationTokenSource();
        _guideLoading = operation;
        GuideStatus.Text = "Loading programme guide…";
        try
        {
            var items = await LoadGuideItemsAsync(channel, refresh, operation.Token);
            // A newer ShowGuideAsync call or a hide cancels this token; the results are then
            // discarded without touching the display.
            if (operation.IsCancellationRequested) return;
            _guideItems = items; RenderGuide();
            // Rows showing the same channel get the fresh now/next text too, keeping the list
            // consistent with the panel.
            foreach (var row in _rows.Where(r => r.Channel == channel)) row.UpdateGuide(items, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (!operation.IsCancellationRequested) { _guideItems = []; RenderGuide(); } }
        finally { if (ReferenceEquals(_guideLoading, operation)) { _guideLoading = null; ScheduleChannelGuide(); } }
    }

    /// <summary>
    /// Returns programmes for one channel while holding _guideGate. Provider logins fetch per
    /// channel with a 5-minute cache. Playlist sources share one guide document that is reloaded
    /// after 30 minutes. With neither, the list is empty. refresh bypasses both caches and the
    /// retry block.
    /// </summary>
    private async Task<IReadOnlyList<IptvProgramme>> LoadGuideItemsAsync(IptvChannel channel, bool refresh, CancellationToken token)
    {
        await _guideGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            // Snapshot of the active source, so a source change during the await cannot mix modes
            // within one call.
            var login = _provider; var source = _guideSource;
            IReadOnlyList<IptvProgramme> items;
            if (login is not null)
            {
                // Example: an entry loaded 4 minutes ago is reused, while one loaded 5 or more
                // minutes ago is fetched again. The new result is stored with the same 64-entry
                // eviction that LoadChannelGuidesAsync uses.
                if (!refresh && _guideCache.TryGetValue(channel.FavouriteKey, out var cached) && DateTimeOffset.UtcNow - cached.Loaded < TimeSpan.FromMinutes(5)) items = cached.Items;
                else { items = await _providerClient.LoadGuideAsync(login, channel, token); token.ThrowIfCancellationRequested(); if (_guideCache.Count >= 64) _guideCache.Remove(_guideCache.MinBy(p => p.Value.Loaded).Key); _guideCache[channel.FavouriteKey] = (DateTimeOffset.UtcNow, items); }
            }
            else if (source is not null)
            {
                // Within a minute of a failed fetch, non-refresh calls return an empty list
                // instead of retrying, so the visible rows do not each repeat the failing
                // download.
                if (!refresh && DateTimeOffset.UtcNow < _xmlRetryAfter) return [];
                // Example: a guide loaded 29 minutes ago is reused, and one loaded 30 minutes ago
                // is downloaded again.
                if (refresh || _xmlGuide is null || DateTimeOffset.UtcNow - _xmlLoaded >= TimeSpan.FromMinutes(30))
                {
                    try
                    {
                        // A failure not caused by cancellation sets the one-minute retry block and
                        // rethrows, leaving any previously loaded guide in place.
                        var guide = await new IptvGuideLoader().LoadAsync(source, token);
                        token.ThrowIfCancellationRequested(); _xmlGuide = guide; _xmlLoaded = DateTimeOffset.UtcNow; _xmlRetryAfter = default;
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested && ex is not OutOfMemoryException) { _xmlRetryAfter = DateTimeOffset.UtcNow.AddMinutes(1); throw; }
                }
                // Reaching here means _xmlGuide was loaded now or earlier, because a failed fetch
                // rethrows.
                items = _xmlGuide!.ForChannel(channel);
            }
            else items = [];
            return items;
        }
        finally { _guideGate.Release(); }
    }

    /// <summary>
    /// Recomputes the guide panels from _guideChannel, _guideItems and CurrentPage. It is called
    /// after any change to them.
    /// </summary>
    private void RenderGuide()
    {
        // Returns while the XAML elements are not yet connected.
        if (GuideStatus is null) return;
        // Exposes the current page name on the list through its Tag.
        Channels.Tag = CurrentPage;
        var live = _guideChannel?.IsLive ?? false;
        NowNextPanel.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        SchedulePanel.Visibility = CurrentPage == "Guide" ? Visibility.Visible : Visibility.Collapsed;
        // On the Guide page the schedule row takes a 2-star share of the grid; elsewhere it
        // collapses to zero height.
        ScheduleRow.Height = CurrentPage == "Guide" ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        var now = DateTimeOffset.UtcNow; var (current, next) = IptvGuide.NowNext(_guideItems, now);
        GuideStatus.Text = !live ? "Choose a Live TV channel to browse its schedule."
            : _guideItems.Count == 0 ? "Programme guide unavailable"
            : _guideChannel!.Name + " · Programme guide";
        ProgrammeNow.Text = current is null ? "Programme guide unavailable for the current time" : "Now: " + current.Title + "\n" + current.LocalTime;
        ProgrammeNext.Text = next is null ? "Next: unavailable" : "Next: " + next.Title + " · " + next.LocalTime;
        // Shows progress through the current programme, or 0 when there is none.
        ProgrammeProgress.Value = current?.Progress(now) ?? 0;
        var selected = Schedule.SelectedItem as IptvProgramme;
        // Lists only programmes that have not ended, capped at 500. The previous selection is put
        // back if it is still present; otherwise the detail hint is shown again.
        Schedule.ItemsSource = _guideItems.Where(p => p.End > now).Take(500).ToArray();
        Schedule.SelectedItem = selected;
        if (Schedule.SelectedItem is null) ProgrammeDetail.Text = "Select a programme for details. Times use this computer’s local time.";
    }

    /// <summary>
    /// Forces a reload past both caches and the retry block.
    /// </summary>
    private async void RefreshGuide_Click(object sender, RoutedEventArgs e) { if (_guideChannel is not null) await ShowGuideAsync(_guideChannel, true); }
    private void Programme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The category line is added only when it is non-empty.
        if (Schedule.SelectedItem is IptvProgramme p) ProgrammeDetail.Text = p.Title + "\n" + p.LocalTime + (p.Category.Length > 0 ? "\n" + p.Category : "") + "\n" + p.Description;
    }

    public event Action<int>? BufferRequested;
    /// <summary>
    /// Falls back to 10 seconds when nothing numeric is selected.
    /// </summary>
    public int BufferSeconds => BufferChoice.SelectedItem is int s ? s : 10;
    /// <summary>
    /// _bufferUpdating suppresses Buffer_Changed while the list and selection are set, so restoring
    /// a saved value does not raise BufferRequested. Null or unparsable input becomes 10 before it
    /// passes through IptvNetworkBuffer.Normalize.
    /// </summary>
    public void RestoreBuffer(string? value) { _bufferUpdating = true; BufferChoice.ItemsSource = IptvNetworkBuffer.Seconds; BufferChoice.SelectedItem = IptvNetworkBuffer.Normalize(int.TryParse(value, out var seconds) ? seconds : 10); _bufferUpdating = false; }
    private void Buffer_Changed(object sender, SelectionChangedEventArgs e) { if (!_bufferUpdating) BufferRequested?.Invoke(BufferSeconds); }
    /// <summary>
    /// Opens setup with both method forms collapsed, so the user picks one.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e) { ShowSetup(true); ProviderForm.Visibility = PlaylistForm.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// Provider content split into Live, Movies and Series; it is null in playlist mode.
    /// </summary>
    private IptvProviderLibrary? _library;
    private CancellationTokenSource? _seriesLoading;
    /// <summary>
    /// True while the list shows a series' episodes rather than programmes. ActivateRow then plays
    /// rows instead of loading seasons.
    /// </summary>
    private bool _showingEpisodes;
    /// <summary>
    /// One of Live TV, Movies or Series, matching the Tag values of the section buttons.
    /// </summary>
    private string _section = "Live TV";
    private IReadOnlyList<IptvSeason> _seasons = [];

    private void SetSectionButtons()
    {
        ContentSections.Visibility = _library is null ? Visibility.Collapsed : Visibility.Visible;
        // With no library the null-conditional comparison is false, so every section button
        // collapses.
        LiveSection.Visibility = _library?.Live.Channels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MovieSection.Visibility = _library?.Movies.Channels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SeriesSection.Visibility = _library?.Series.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearLibrary()
    {
        // Cancels season loading and returns to the Live TV default.
        _seriesLoading?.Cancel(); _library = null; _section = "Live TV"; _showingEpisodes = false; SeasonArea.Visibility = Visibility.Collapsed; SetSectionButtons();
    }

    private void Section_Click(object sender, RoutedEventArgs e) => SelectSection((string)((Button)sender).Tag);
    /// <summary>
    /// Switches the list to a library section. With replaceSource, it goes through Populate, which
    /// also stops playback and updates connection status. Otherwise rows and groups are rebuilt in
    /// place.
    /// </summary>
    private void SelectSection(string section, bool replaceSource = false)
    {
        if (_library is null) return;
        _seriesLoading?.Cancel(); _section = section; _showingEpisodes = false; SeasonArea.Visibility = Visibility.Collapsed; UpdateSearchLabel();
        // Guides only apply to Live TV, so other sections drop the selected channel and leave the
        // Guide page.
        if (section != "Live TV")
        {
            _guideLoading?.Cancel(); _guideChannel = null; _guideItems = []; CurrentPage = "Channels"; RenderGuide();
        }
        SearchInput.Clear();
        // Series become non-live rows whose TvgId is "show:" plus the series Id. ActivateRow and
        // RequestRowFullscreen recognise them by that prefix.
        var playlist = section == "Live TV" ? _library.Live : section == "Movies" ? _library.Movies : new IptvPlaylist(_library.Series.Select(s => new IptvChannel(s.Name, new Uri("https://invalid.example/series"), s.Group, s.Poster, "show:" + s.Id) { IdentityScope = IptvProviderClient.Scope(_provider), IsLive = false }).ToArray());
        // _filtering stops the Groups selection change from filtering early; a single Filter then
        // runs with the new rows. Group ordering receives true only for Live TV.
        if (replaceSource) Populate(playlist); else { _rows = playlist.Channels.Select(c => new ChannelRow(c, _favourites.Contains(c.FavouriteKey))).ToArray(); _filtering = true; Groups.ItemsSource = new[] { "All groups" }.Concat(IptvGroupOrdering.Order(_rows.Select(r => r.Group), section == "Live TV")); Groups.SelectedIndex = 0; _filtering = false; Filter(); }
        PageTitle.Text = section; PageDescription.Text = _rows.Count == 0 ? "No content is available in this section." : section == "Series" ? "Choose a programme, season and episode." : "Choose a title to play.";
        SourceStatus.Text = $"{_rows.Count:N0} entries · {_library.Notice}";
        // FindResource reads the current brush once; SetTheme later re-links these buttons by
        // resource reference.
        foreach (var button in ContentSections.Children.OfType<Button>()) button.Background = (string)button.Tag == section ? (Brush)FindResource("CentreAccent") : (Brush)FindResource("CentrePanel");
    }

    /// <summary>
    /// Plays the row unless it is a series programme in the Series view. In that case its seasons
    /// are loaded, and Season_Changed shows the first season's episodes.
    /// </summary>
    private async Task ActivateRow(ChannelRow row)
    {
        if (_section != "Series" || _showingEpisodes || _library is null) { PlayRequested?.Invoke(row.Channel); return; }
        // Matches the row back to its series by the "show:" TvgId. Without a provider login
        // nothing can be loaded.
        var selected = _library.Series.FirstOrDefault(s => "show:" + s.Id == row.Channel.TvgId); if (selected is null || _provider is null) return;
        _seriesLoading?.Cancel();
        using var operation = new CancellationTokenSource();
        _seriesLoading = operation;
        SourceStatus.Text = "Loading seasons…";
        try
        {
            var loaded = await _providerClient.LoadSeasonsAsync(_provider, selected, operation.Token);
            // A newer request or a section switch cancelled this one, so its results are dropped.
            if (operation.IsCancellationRequested) return;
            _seasons = loaded; _showingEpisodes = true; SearchInput.Clear();
            SeasonArea.Visibility = Visibility.Visible;
            SeasonChoice.ItemsSource = loaded.Select(s => s.Number).ToArray();
            PageTitle.Text = selected.Name;
            // Selecting index 0 raises Season_Changed, which fills the rows. With no seasons
            // nothing would replace the old rows, so they are cleared below.
            SeasonChoice.SelectedIndex = loaded.Count > 0 ? 0 : -1;
            if (loaded.Count == 0)
            {
                _rows = [];
                Filter();
            }
            SourceStatus.Text = loaded.Count == 0 ? "No episodes were returned. Choose Series to browse another programme." : "Choose a season and episode.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation that does not come from this operation's token arose inside the
            // request, and is reported as a timeout.
            if (!operation.IsCancellationRequested) SourceStatus.Text = "Series request timed out. Try again.";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or ArgumentException)
        {
            SourceStatus.Text = "Could not load episodes. Choose the programme again to retry.";
        }
        finally { if (ReferenceEquals(_seriesLoading, operation)) _seriesLoading = null; }
    }

    private void Season_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SeasonChoice.SelectedItem is not int number) return;
        // Season numbers come from _seasons, so First finds a match; with duplicate numbers the
        // first season wins.
        _rows = _seasons.First(s => s.Number == number).Episodes.Select(c => new ChannelRow(c, _favourites.Contains(c.FavouriteKey))).ToArray();
        // Episodes offer only the single "All groups" choice.
        _filtering = true; Groups.ItemsSource = new[] { "All groups" }; Groups.SelectedIndex = 0; _filtering = false; Filter();
    }

    private bool _seekUpdating;
    private bool _bufferUpdating;
    /// <summary>
    /// The row under the first click of a possible double-click.
    /// </summary>
    private ChannelRow? _firstClickRow;
    private bool _settingTheme;
    /// <summary>
    /// ConnectProviderAsync replaces this when a caller supplies a client.
    /// </summary>
    private IptvProviderClient _providerClient = new();

    public event Action<double>? SeekRequested;
    /// <summary>
    /// Updates the seek bar from playback, where position is a 0–1 fraction; for example, 1.2 is
    /// shown as 1. The thumb does not move while the user drags or focuses it. _seekUpdating keeps
    /// Seek_Changed from echoing the value back as a seek.
    /// </summary>
    public void SetProgress(bool seekable, double position)
    {
        _seekUpdating = true;
        SeekBar.IsEnabled = seekable;
        if (!SeekBar.IsMouseCaptureWithin && !SeekBar.IsKeyboardFocusWithin) SeekBar.Value = Math.Clamp(position, 0, 1);
        _seekUpdating = false;
    }

    /// <summary>
    /// Only user changes on an enabled bar become seek requests.
    /// </summary>
    private void Seek_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    { if (!_seekUpdating && SeekBar.IsEnabled) SeekRequested?.Invoke(e.NewValue); }

    /// <summary>
    /// Remembers the row under a first click. A second click on the same row asks for fullscreen
    /// play and is marked handled, so the list does not process it.
    /// </summary>
    private void Channel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var row = RowAt(e.OriginalSource as DependencyObject);
        if (e.ClickCount == 1) { _firstClickRow = row; return; }
        if (e.ClickCount != 2 || row is null) return;
        e.Handled = true;
        RequestRowFullscreen(_firstClickRow, row);
        _firstClickRow = null;
    }

    /// <summary>
    /// Walks up from the clicked element to its list item. Clicks inside any button, such as the
    /// favourite star, or inside a scrollbar return null, so they never count as row clicks.
    /// Non-visual elements such as text runs are climbed through the logical tree.
    /// </summary>
    internal static ChannelRow? RowAt(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is ButtonBase or ScrollBar) return null;
            if (source is ListBoxItem item) return item.DataContext as ChannelRow;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Fullscreen is requested only when both clicks hit the same row object and that row is still
    /// in the current list. It must also not be a series programme entry while a library is loaded,
    /// since those load seasons instead of playing.
    /// </summary>
    internal void RequestRowFullscreen(ChannelRow? first, ChannelRow second)
    {
        if (first is not null && ReferenceEquals(first, second) && _rows.Contains(second) &&
            (_library is null || second.Channel.TvgId?.StartsWith("show:", StringComparison.Ordinal) != true))
            PlayFullscreenRequested?.Invoke(second.Channel);
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e) { SearchInput.Clear(); SearchInput.Focus(); }
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !e.Handled && SearchInput.Text.Length > 0) { SearchInput.Clear(); e.Handled = true; }
    }

    /// <summary>
    /// Reloads the saved provider or playlist without clearing the view on failure. It then
    /// restores the previous search, group and selected channel, matched by FavouriteKey. It
    /// returns at once if a load is running or nothing is configured.
    /// </summary>
    public async Task RefreshSavedAsync()
    {
        if (_loading is not null || (_provider is null && _playlistSource is null)) return;
        using var operation = new CancellationTokenSource();
        _loading = operation;
        RefreshProgress.Visibility = Visibility.Visible;
        ConnectionStatus.Text = "Refreshing channels…";
        try
        {
            // Captured before reloading because the lists are rebuilt.
            var selected = (Channels.SelectedItem as ChannelRow)?.Channel.FavouriteKey;
            var group = Groups.SelectedItem as string;
            var search = SearchInput.Text;
            if (_provider is not null)
            {
                var refreshed = await _providerClient.LoadLibraryAsync(_provider, operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                _library = refreshed; ResetGuide(); SetSectionButtons();
                // While episodes are shown, the library is refreshed but the episode list is left
                // as it is.
                if (!_showingEpisodes) SelectSection(_section);
            }
            else
            {
                // Both addresses are validated before any download, so a bad guide address fails
                // the refresh without touching the channels.
                var source = IptvSourceLoader.ValidateSource(_playlistSource); var explicitGuide = string.IsNullOrWhiteSpace(GuideSourceInput.Text) ? null : IptvSourceLoader.ValidateSource(GuideSourceInput.Text);
                var loaded = await new IptvSourceLoader().LoadAsync(source, operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                // An empty playlist counts as a failure, so the previous channels stay.
                if (loaded.Channels.Count == 0) throw new InvalidDataException();
                // The scope is the uppercase hex of the SHA-256 hash of the absolute URI, 64
                // characters long, which ties favourite keys to this playlist. LoadSourceAsync
                // computes it the same way.
                var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.AbsoluteUri)));
                _rows = loaded.Channels.Select(c => new ChannelRow(c with { IdentityScope = scope }, _favourites.Contains((c with { IdentityScope = scope }).FavouriteKey))).ToArray();
                _filtering = true; try { Groups.ItemsSource = new[] { "All groups" }.Concat(IptvGroupOrdering.Order(_rows.Select(r => r.Group), true)).ToArray(); } finally { _filtering = false; }
                ResetGuide(explicitGuide ?? loaded.GuideSource);
            }
            _filtering = true;
            // Restored under _filtering so each assignment does not filter on its own; a group
            // that no longer exists falls back to All groups.
            try { SearchInput.Text = search; Groups.SelectedItem = Groups.Items.Contains(group) ? group : "All groups"; }
            finally { _filtering = false; }
            Filter();
            _filtering = true;
            // Reselecting under _filtering keeps Channel_Changed from starting playback.
            try { Channels.SelectedItem = Channels.Items.Cast<ChannelRow>().FirstOrDefault(r => r.Channel.FavouriteKey == selected); }
            finally { _filtering = false; }
            ConnectionStatus.Text = "Connected · channels refreshed";
            SourceStatus.Text = $"{_rows.Count:N0} entries · Refreshed {DateTime.Now:t}";
            ShowSetup(false);
        }
        catch (OperationCanceledException)
        {
            // Only the current operation reports; a superseded one stays silent.
            if (ReferenceEquals(_loading, operation)) ConnectionStatus.Text = "Refresh cancelled · previous channels retained";
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException or InvalidDataException)
        {
            ConnectionStatus.Text = "Could not refresh · previous channels retained. Try Refresh Channels.";
        }
        finally
        {
            if (ReferenceEquals(_loading, operation)) { _loading = null; RefreshProgress.Visibility = Visibility.Collapsed; }
        }
    }

    public event Action<string>? ThemeChanged;
    /// <summary>
    /// Applies one of the ThemeNames palettes; unknown or null names use the first. The accent and
    /// dark arrays are indexed in ThemeNames order, and every other brush is a shade of the dark
    /// colour.
    /// </summary>
    public void SetTheme(string? name)
    {
        var selected = Array.IndexOf(ThemeNames, name);
        if (selected < 0) selected = 0;
        var accents = new[] { "#B59BEA", "#84C5FA", "#79D1B5", "#EE9BAE", "#DFC392", "#C6BDD9" };
        var darks = new[] { "#392D49", "#213D53", "#193E35", "#4B2631", "#453923", "#29292C" };
        var bright = (Color)ColorConverter.ConvertFromString(accents[selected]);
        var dark = (Color)ColorConverter.ConvertFromString(darks[selected]);
        // Scales each colour channel and truncates: a channel of 80 at .32 gives 25.
        static Color Shade(Color c, double f) => Color.FromRgb((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
        Resources["IptvHighlight"] = new SolidColorBrush(bright);
        Resources["IptvSelection"] = new SolidColorBrush(dark);
        Resources["CentreAccent"] = new LinearGradientBrush(dark, Color.FromRgb(18, 18, 21), 90);
        Resources["IptvPage"] = new SolidColorBrush(Shade(dark, .32));
        Resources["IptvInput"] = new SolidColorBrush(Shade(dark, .45));
        Resources["IptvRow"] = new SolidColorBrush(Shade(dark, .58));
        Resources["IptvEdge"] = new SolidColorBrush(Shade(dark, 1.25));
        Resources["IptvHover"] = new SolidColorBrush(Shade(dark, 1.05));
        Resources["CentrePanel"] = new LinearGradientBrush(new GradientStopCollection
        {
            new(Shade(dark, 1.25), 0), new(Shade(dark, .82), .020), new(Shade(dark, .65), .35),
            new(Shade(dark, .44), .36), new(Shade(dark, .36), .90), new(Shade(dark, .58), 1)
        }, 90);
        Resources["CentreRaised"] = new LinearGradientBrush(Shade(dark, 1.3), Shade(dark, .55), 90);
        // _settingTheme stops Theme_Changed from treating this as a user choice.
        _settingTheme = true; ThemeSelector.ItemsSource = ThemeNames; ThemeSelector.SelectedIndex = selected; _settingTheme = false;
        // SetResourceReference follows later replacements of these keys, so the next SetTheme
        // recolours the buttons without visiting them again.
        foreach (var button in Navigation.Children.OfType<Button>())
        {
            button.SetResourceReference(Control.BackgroundProperty, (string)button.Tag == CurrentPage ? "CentreAccent" : "CentrePanel");
        }
        foreach (var button in ContentSections.Children.OfType<Button>())
        {
            button.SetResourceReference(Control.BackgroundProperty, (string)button.Tag == _section ? "CentreAccent" : "CentrePanel");
        }
    }

    internal static readonly string[] ThemeNames = ["Midnight Purple", "Ocean Blue", "Emerald", "Ruby", "Champagne Gold", "Modern Black"];

    /// <summary>
    /// A user's pick applies the theme and raises ThemeChanged so the host can store it.
    /// </summary>
    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_settingTheme || ThemeSelector.SelectedItem is not string theme) return;
        SetTheme(theme);
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>
    /// Sets both the visible placeholder and the automation name read by assistive tools.
    /// </summary>
    private void UpdateSearchLabel()
    {
        var label = "Search " + _section;
        SearchPlaceholder.Text = label + "…";
        System.Windows.Automation.AutomationProperties.SetName(SearchInput, label);
    }

    /// <summary>
    /// Called with the login to keep, or with null to remove saved credentials. A false result
    /// means saving failed, and the caller abandons its change.
    /// </summary>
    public Func<IptvProviderLogin?, bool>? SaveProvider { get; set; }
    public event Action<bool>? SetupVisibilityChanged;

    public event Action<IptvChannel>? PlayRequested;
    public event Action<IptvChannel>? PlayFullscreenRequested;
    public event Action? StopRequested, ScreenRequested, FullscreenRequested;
    public event Action<int>? VolumeRequested, AudioRequested, SubtitleRequested;
    public event Action<string>? RememberSource, RememberFavourites;
    public event Action<bool>? FileDialogVisible;
    public FrameworkElement PreviewSurface => PreviewHost;
    public int PlaybackVolume => (int)Volume.Value;

    public sealed record TrackChoice(int Id, string Name)
    {
        public override string ToString() => Name;
    }
    /// <summary>
    /// Bindable list row wrapping a channel with its favourite state and now/next text. The guide
    /// text reads as unavailable until UpdateGuide runs.
    /// </summary>
    public sealed class ChannelRow : INotifyPropertyChanged
    {
        public ChannelRow(IptvChannel channel, bool favourite)
        { Channel = channel; NowText = "Programme information unavailable"; NextText = "Next: unavailable"; _favourite = favourite; }
        public IptvChannel Channel { get; }
        public string Name => Channel.Name;
        public string Group => Channel.Group;
        public string Star => IsFavourite ? "★" : "☆";
        /// <summary>
        /// Guide lines show only for live channels.
        /// </summary>
        public Visibility GuideVisibility => Channel.IsLive ? Visibility.Visible : Visibility.Collapsed;
        public string NowText { get; private set; }
        public string NextText { get; private set; }
        /// <summary>
        /// Recomputes both lines for the given time and notifies bindings of each.
        /// </summary>
        internal void UpdateGuide(IReadOnlyList<IptvProgramme> items, DateTimeOffset now)
        {
            var (current, next) = IptvGuide.NowNext(items, now);
            NowText = current is null ? "Programme information unavailable" : "Now: " + current.Title + " · " + current.LocalTime;
            NextText = next is null ? "Next: unavailable" : "Next: " + next.Title + " · " + next.LocalTime;
            PropertyChanged?.Invoke(this, new(nameof(NowText))); PropertyChanged?.Invoke(this, new(nameof(NextText)));
        }
        private bool _favourite;
        /// <summary>
        /// Raises change notification for Star, the text derived from this value.
        /// </summary>
        public bool IsFavourite { get => _favourite; set { _favourite = value; PropertyChanged?.Invoke(this, new(nameof(Star))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Builds the view, wires the guide timers and double-click handling, then sets the default
    /// buffer, page, group list and first theme.
    /// </summary>
    public IptvView()
    {
        InitializeComponent();
        InitializeGuide();
        Channels.PreviewMouseLeftButtonDown += Channel_PreviewMouseDown;
        RestoreBuffer(null);
        Navigate("Home");
        Groups.ItemsSource = new[] { "All groups" };
        Groups.SelectedIndex = 0;
        SetTheme(null);
    }

    /// <summary>
    /// The current connect, playlist load or refresh. Starting a connect or load cancels it, and
    /// each operation clears it only if it still owns it.
    /// </summary>
    private CancellationTokenSource? _loading;
    private IptvProviderLogin? _provider;
    /// <summary>
    /// Playlist path or URL in playlist mode; it is null while a provider is active.
    /// </summary>
    private string? _playlistSource;
    /// <summary>
    /// Source restored at start-up whose favourites LoadSourceAsync converts once to scoped keys.
    /// </summary>
    private string? _legacyFavouriteSource;
    private bool _rememberProvider;

    /// <summary>
    /// Restores a saved playlist source and favourites without loading them. RememberUrl is ticked
    /// only for absolute, non-file URIs. A non-empty source is marked as configured so Refresh can
    /// load it.
    /// </summary>
    public void Restore(string? source, IEnumerable<string> favourites)
    {
        SourceInput.Text = source ?? "";
        RememberUrl.IsChecked = Uri.TryCreate(source, UriKind.Absolute, out var uri) && !uri.IsFile;
        foreach (var favourite in favourites) _favourites.Add(favourite);
        _legacyFavouriteSource = source;
        if (!string.IsNullOrEmpty(source)) { _playlistSource = source; ConnectionStatus.Text = "Playlist configured · refresh to load channels"; ShowSetup(false); }
    }

    /// <summary>
    /// A saved login takes precedence over any playlist source; null leaves the state unchanged.
    /// </summary>
    public void RestoreProvider(IptvProviderLogin? login)
    {
        if (login is null) return;
        _provider = login; _playlistSource = null;
        _rememberProvider = true;
        ConnectionStatus.Text = "Service configured · refresh to connect"; ShowSetup(false);
    }

    /// <summary>
    /// Hiding setup always clears the username and password fields.
    /// </summary>
    private void ShowSetup(bool show)
    {
        SetupPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        SetupVisibilityChanged?.Invoke(show);
        if (!show) { PasswordInput.Clear(); UsernameInput.Clear(); }
    }

    /// <summary>
    /// Replaces the list with a playlist: it stops playback, rebuilds rows and groups under
    /// _filtering, filters once and hides setup.
    /// </summary>
    private void Populate(IptvPlaylist playlist)
    {
        StopRequested?.Invoke();
        _rows = playlist.Channels.Select(c => new ChannelRow(c, _favourites.Contains(c.FavouriteKey))).ToArray();
        _filtering = true;
        Groups.ItemsSource = new[] { "All groups" }.Concat(IptvGroupOrdering.Order(_rows.Select(r => r.Group), _section == "Live TV")).ToArray();
        Groups.SelectedIndex = 0;
        _filtering = false;
        Filter(); NowPlaying.Text = "Choose a channel";
        ConnectionStatus.Text = "Connected · " + (_provider is null ? "Playlist" : "Provider Login");
        ShowSetup(false);
    }

    /// <summary>
    /// Connects with a provider login. The library is loaded and the login saved before any state
    /// changes, so a failure keeps the previous source and channels. The client argument lets a
    /// caller supply the IptvProviderClient to use.
    /// </summary>
    public async Task ConnectProviderAsync(IptvProviderLogin login, bool remember, bool allowHttp,
        IptvProviderClient? client = null)
    {
        _seriesLoading?.Cancel(); _loading?.Cancel();
        using var operation = new CancellationTokenSource();
        _loading = operation;
        SetupStatus.Text = SourceStatus.Text = "Connecting to service…";
        try
        {
            // Plain HTTP is refused unless allowHttp is set; the ArgumentException text is shown
            // to the user as it is.
            if (IptvProviderClient.ValidateServer(login.Server).Scheme == "http" && !allowHttp)
                throw new ArgumentException("Use HTTPS, or explicitly allow unencrypted HTTP before connecting.");
            var providerClient = client ?? new IptvProviderClient();
            var library = await providerClient.LoadLibraryAsync(login, operation.Token);
            if (operation.IsCancellationRequested) return;
            // When remember is false, null is passed, which removes any stored login.
            if (SaveProvider is not null && !SaveProvider(remember ? login : null))
                throw new IOException("Could not save protected connection.");
            _provider = login; _rememberProvider = remember;
            _playlistSource = null;
            SourceInput.Clear(); RememberSource?.Invoke("");
            ResetGuide();
            // Opens the first non-empty section, preferring Live TV, then Movies, then Series.
            _library = library; _providerClient = providerClient; SetSectionButtons(); SelectSection(library.Live.Channels.Count > 0 ? "Live TV" : library.Movies.Channels.Count > 0 ? "Movies" : "Series", true);
            SourceStatus.Text = $"{_rows.Count:N0} entries · " + (remember ? $"Login protected on this Windows account. " : $"Login stays in this session only. ") + library.Notice;
        }
        catch (Exception exception) when (exception is ArgumentException or UnauthorizedAccessException or IOException or
            HttpRequestException or JsonException or OperationCanceledException or InvalidOperationException or InvalidDataException)
        {
            // A superseded attempt reports nothing.
            if (!ReferenceEquals(_loading, operation)) return;
            var message = exception switch
            {
                ArgumentException a => a.Message,
                UnauthorizedAccessException => "Login details were rejected or your account is inactive.",
                OperationCanceledException => operation.IsCancellationRequested ? "Connection cancelled." : "Connection timed out. Try again.",
                JsonException or InvalidOperationException => "Service response could not be read. Check that your provider supports this login format.",
                InvalidDataException => "No usable channels were returned, or the service response was invalid.",
                IOException => "Could not save the protected connection. Your previous source is unchanged.",
                _ => "Could not connect to server. Check the address and your connection.",
            };
            SetupStatus.Text = SourceStatus.Text = message;
        }
        finally
        {
            if (ReferenceEquals(_loading, operation)) _loading = null;
        }
    }

    public void Navigate(string page)
    {
        CurrentPage = page is "Channels" or "Guide" or "Favourites" or "Search" ? page : "Home";
        // The guide needs Live TV channels, so opening it from another section switches to Live
        // TV.
        if (page == "Guide" && _library is not null && _section != "Live TV") SelectSection("Live TV");
        PageTitle.Text = page == "Guide" ? "Programme guide" : page == "Favourites" ? "Your favourites" : "Your channels";
        PageDescription.Text = page == "Guide"
            ? "Select a Live TV channel to browse its schedule. Play starts the selected channel."
            : "Select a channel to watch. Use the star to keep a favourite.";
        RenderGuide();
        if (page == "Search") SearchInput.Focus();
        foreach (var button in Navigation.Children.OfType<Button>())
            button.Background = (string)button.Tag == CurrentPage ? (Brush)FindResource("CentreAccent") : (Brush)FindResource("CentrePanel");
        // The Favourites page changes the row filter, so the list is refreshed.
        Filter();
    }

    private bool _filtering;
    /// <summary>
    /// Shows rows that match the selected group and the Favourites page, plus a case-insensitive
    /// search of name, group or TvgName; an empty search matches every row. _filtering guards
    /// against re-entry and tells Channel_Changed that these selection changes are not user picks.
    /// </summary>
    private void Filter()
    {
        if (Channels is null || _filtering) return;
        _filtering = true;
        try
        {
            var selected = Channels.SelectedItem as ChannelRow;
            var search = SearchInput.Text.Trim(); var group = Groups.SelectedItem as string;
            var rows = _rows.Where(r => (group is null || group == "All groups" || r.Group == group) &&
                (CurrentPage != "Favourites" || r.IsFavourite) &&
                (r.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || r.Group.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (r.Channel.TvgName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))).ToArray();
            Channels.ItemsSource = rows;
            // The selection is kept only if its row survived the filter.
            if (selected is not null && rows.Contains(selected)) Channels.SelectedItem = selected;
        }
        finally { _filtering = false; }
    }

    /// <summary>
    /// Loads a playlist file or URL as the new source. The download is validated and checked for
    /// channels before the saved provider is removed, so failures leave the previous source in
    /// place.
    /// </summary>
    public async Task LoadSourceAsync(string input)
    {
        _seriesLoading?.Cancel(); _loading?.Cancel();
        using var operation = new CancellationTokenSource();
        _loading = operation; SetupStatus.Text = SourceStatus.Text = "Loading playlist…";
        try
        {
            var source = IptvSourceLoader.ValidateSource(input);
            var explicitGuide = string.IsNullOrWhiteSpace(GuideSourceInput.Text) ? null : IptvSourceLoader.ValidateSource(GuideSourceInput.Text);
            var playlist = await new IptvSourceLoader().LoadAsync(source, operation.Token);
            if (operation.IsCancellationRequested) return;
            if (playlist.Channels.Count == 0) throw new InvalidDataException("No channels returned.");
            if (SaveProvider is not null && !SaveProvider(null)) throw new IOException("Could not remove saved service.");
            _provider = null;
            _playlistSource = input;
            ClearLibrary(); ResetGuide(explicitGuide ?? playlist.GuideSource);
            // Same scope as in RefreshSavedAsync.
            var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.AbsoluteUri)));
            // Runs once, when the playlist matches the source restored at start-up. Each favourite
            // found under a channel's unscoped key gains its scoped key. Then every key not
            // starting with "v2:" is removed and the set is saved.
            if (string.Equals(_legacyFavouriteSource, source.AbsoluteUri, StringComparison.Ordinal))
            {
                foreach (var channel in playlist.Channels) if (_favourites.Contains(channel.FavouriteKey)) _favourites.Add((channel with { IdentityScope = scope }).FavouriteKey);
                _favourites.RemoveWhere(key => !key.StartsWith("v2:", StringComparison.Ordinal));
                RememberFavourites?.Invoke(string.Join(";", _favourites));
                _legacyFavouriteSource = null;
            }
            // Channels are scoped before Populate so their FavouriteKey values match the converted
            // favourites.
            Populate(playlist with { Channels = playlist.Channels.Select(c => c with { IdentityScope = scope }).ToArray() });
            // IptvSourceLoader.CanRemember decides from the source and the checkbox whether to
            // save it.
            var remember = IptvSourceLoader.CanRemember(source, RememberUrl.IsChecked.GetValueOrDefault());
            RememberSource?.Invoke(remember ? source.AbsoluteUri : "");
            SourceStatus.Text = $"{_rows.Count:N0} channels · {playlist.SkippedEntries} skipped entries" +
                (remember ? " · Source saved. Press Load / Refresh after reopening." : " · URL stays in this session only.");
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_loading, operation)) SourceStatus.Text = operation.IsCancellationRequested ? "Playlist loading cancelled." : "Connection timed out — check the playlist URL.";
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            // Keep the service’s previous source and user-entered URL so a temporary connection failure is recoverable.
            if (ReferenceEquals(_loading, operation)) SourceStatus.Text = "Could not load the playlist. Check the file/URL and your connection. Previous channels are unchanged.";
            // Only the exception type name is written, not its message.
            Trace.WriteLine("IPTV playlist: " + exception.GetType().Name);
        }
        finally { if (ReferenceEquals(_loading, operation)) { _loading = null; SetupStatus.Text = SourceStatus.Text; } }
    }

    public void SetPlaybackState(string state) => PlaybackState.Text = state;
    public void SetVolume(int value) => Volume.Value = value;
    /// <summary>
    /// The guide load runs without being awaited. Selecting under _filtering marks the row without
    /// Channel_Changed replaying the channel.
    /// </summary>
    public void SetCurrent(IptvChannel channel) { NowPlaying.Text = channel.Name; _ = ShowGuideAsync(channel); _filtering = true; try { Channels.SelectedItem = _rows.FirstOrDefault(r => r.Channel == channel); } finally { _filtering = false; } }
    public void SetExternal(bool external) { ScreenButton.Content = external ? "Return to preview" : "Send to Screen"; PreviewHint.Text = external ? "Playing on your external screen" : "Your video appears here"; }
    /// <summary>
    /// _updatingTracks keeps the selection handlers from echoing host-set tracks back as requests;
    /// an id with no match leaves nothing selected.
    /// </summary>
    public void SetTracks(TrackChoice[] audio, int audioId, TrackChoice[] subtitles, int subtitleId)
    {
        _updatingTracks = true;
        try
        {
            AudioTracks.ItemsSource = audio; AudioTracks.SelectedItem = audio.FirstOrDefault(t => t.Id == audioId);
            SubtitleTracks.ItemsSource = subtitles; SubtitleTracks.SelectedItem = subtitles.FirstOrDefault(t => t.Id == subtitleId);
        }
        finally { _updatingTracks = false; }
    }
    /// <summary>
    /// Cancels every pending load and stops both guide timers.
    /// </summary>
    public void Shutdown() { _loading?.Cancel(); _seriesLoading?.Cancel(); _guideLoading?.Cancel(); _guideTimer.Stop(); StopChannelGuide(); }
    private void Navigate_Click(object sender, RoutedEventArgs e) => Navigate((string)((Button)sender).Tag);
    private async void Load_Click(object sender, RoutedEventArgs e) => await LoadSourceAsync(SourceInput.Text);
    /// <summary>
    /// FileDialogVisible brackets the modal dialog, and the false call runs even if ShowDialog
    /// throws.
    /// </summary>
    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        FileDialogVisible?.Invoke(true);
        var dialog = new OpenFileDialog { Filter = "IPTV playlists|*.m3u;*.m3u8|All files|*.*", CheckFileExists = true };
        bool? shown;
        try { shown = dialog.ShowDialog(Window.GetWindow(this)); }
        finally { FileDialogVisible?.Invoke(false); }
        if (shown == true) { SourceInput.Text = dialog.FileName; await LoadSourceAsync(dialog.FileName); }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => _loading?.Cancel();
    /// <summary>
    /// Removes the saved login first; if that fails, nothing else changes. Otherwise playback
    /// stops, and all source, library, guide and input state is cleared before setup reopens.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        _loading?.Cancel();
        if (SaveProvider is not null && !SaveProvider(null))
        {
            SourceStatus.Text = "Could not remove the saved service. Please try again.";
            return;
        }
        StopRequested?.Invoke();
        _provider = null; _playlistSource = null;
        ClearLibrary(); _rows = [];
        SourceInput.Clear(); PasswordInput.Clear(); UsernameInput.Clear(); ServerInput.Clear();
        RememberSource?.Invoke(""); ResetGuide(); GuideSourceInput.Clear();
        Groups.ItemsSource = new[] { "All groups" }; Groups.SelectedIndex = 0; Filter();
        SourceStatus.Text = SetupStatus.Text = "Disconnected. Saved login removed; your media files were not changed.";
        NowPlaying.Text = "Choose a channel";
        ConnectionStatus.Text = "Not connected";
        ShowSetup(true);
    }
    private async void Connect_Click(object sender, RoutedEventArgs e) => await ConnectProviderAsync(
        new IptvProviderLogin(ServerInput.Text, UsernameInput.Text, PasswordInput.Password), SaveLogin.IsChecked == true, AllowHttp.IsChecked == true);
    /// <summary>
    /// With nothing configured, Refresh opens setup instead.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_provider is not null || _playlistSource is not null) await RefreshSavedAsync(); else ShowSetup(true);
    }
    /// <summary>
    /// Cancels any running load but keeps the current channels until a new source succeeds.
    /// </summary>
    private void Change_Click(object sender, RoutedEventArgs e)
    {
        _loading?.Cancel();
        PasswordInput.Clear(); SetupStatus.Text = "Connect a new source; the current channels stay available until it succeeds."; ShowSetup(true);
    }
    private void CloseSetup_Click(object sender, RoutedEventArgs e) { _loading?.Cancel(); ShowSetup(false); }
    private void ProviderMethod_Click(object sender, RoutedEventArgs e) { ProviderForm.Visibility = Visibility.Visible; PlaylistForm.Visibility = Visibility.Collapsed; }
    private void PlaylistMethod_Click(object sender, RoutedEventArgs e) { ProviderForm.Visibility = Visibility.Collapsed; PlaylistForm.Visibility = Visibility.Visible; PasswordInput.Clear(); }
    private void Fullscreen_Click(object sender, RoutedEventArgs e) => FullscreenRequested?.Invoke();
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => Filter();
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => Filter();
    /// <summary>
    /// Reacts to user selections only: on the Guide page they show the channel's schedule, and
    /// elsewhere they play or open the row.
    /// </summary>
    private async void Channel_Changed(object sender, SelectionChangedEventArgs e)
    { if (!_filtering && Channels.SelectedItem is ChannelRow row) { if (CurrentPage == "Guide") await ShowGuideAsync(row.Channel); else await ActivateRow(row); } }
    private async void Play_Click(object sender, RoutedEventArgs e) { if (Channels.SelectedItem is ChannelRow row) await ActivateRow(row); }
    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    private void Screen_Click(object sender, RoutedEventArgs e) => ScreenRequested?.Invoke();
    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => VolumeRequested?.Invoke((int)e.NewValue);
    private bool _updatingTracks;
    private void Audio_Changed(object sender, SelectionChangedEventArgs e) { if (!_updatingTracks && AudioTracks.SelectedItem is TrackChoice t) AudioRequested?.Invoke(t.Id); }
    private void Subtitle_Changed(object sender, SelectionChangedEventArgs e) { if (!_updatingTracks && SubtitleTracks.SelectedItem is TrackChoice t) SubtitleRequested?.Invoke(t.Id); }
    /// <summary>
    /// Toggles a favourite and saves the set. The row's Star updates through notification, Filter
    /// drops the row on the Favourites page, and Handled keeps the click from reaching the row.
    /// </summary>
    private void Favourite_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is not ChannelRow row) return;
        row.IsFavourite = !row.IsFavourite;
        if (row.IsFavourite) _favourites.Add(row.Channel.FavouriteKey); else _favourites.Remove(row.Channel.FavouriteKey);
        RememberFavourites?.Invoke(string.Join(";", _favourites)); Filter(); e.Handled = true;
    }
}
