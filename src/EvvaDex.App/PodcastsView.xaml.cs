/*
 * Runs the podcast panel. It searches a podcast directory, reads publisher RSS feeds into a
 * PodcastLibrary, tracks followed shows, playback speed and downloads, and downloads episode
 * files. Playback happens elsewhere: the view raises request events such as PlayRequested and
 * SeekRequested, and the host reports back through SetProgress, SetTracks, SetVolume and
 * SetPlaybackState. The library is persisted by passing its serialized text to the SaveLibrary
 * delegate. The expected order of calls is SetServices and Restore, then Open when shown, Leave
 * when hidden, and Shutdown once at the end. The _updating flag marks changes made by code, so
 * change handlers don't echo them back to the host as user requests.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using EvvaDex.Core;

namespace EvvaDex.App;

public partial class PodcastsView
{
    /// <summary>
    /// _browse belongs to the latest search or feed read, and starting another cancels it.
    /// _download is non-null only while a download runs, and it serves both as the one-at-a-time
    /// lock and as the guard that blocks deletes.
    /// </summary>
    private CancellationTokenSource? _browse, _download;
    /// <summary>
    /// _active is true between Open and Leave, and late async results are dropped while it is
    /// false. _refreshing stops RefreshFollowedAsync from running twice at once.
    /// </summary>
    private bool _updating, _active, _muted, _refreshing;
    /// <summary>
    /// This is the show whose episodes are on screen, and it is null on every list page.
    /// Refresh_Click and Follow_Click act on it.
    /// </summary>
    private PodcastShow? _show;
    public PodcastLibrary Library { get; private set; } = new();
    /// <summary>
    /// These placeholder services are built with null and replaced by SetServices, which disposes
    /// them first.
    /// </summary>
    private IPodcastDirectory _directory = new Infrastructure.ApplePodcastDirectory(null);
    private Infrastructure.PodcastHttp _http = new(null);
    private Infrastructure.PodcastDownloads _downloads = new(null);
    /// <summary>
    /// This is cancelled only by Shutdown. Every browse and download token is linked to it, and the
    /// refresh loop uses it directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The last page is kept so that Open returns to where the user left off.
    /// </summary>
    private string _page = "Following";
    /// <summary>
    /// The array is double[] because of its double literals, so the int 1 becomes 1.0 and
    /// SelectedItem 1d matches it. _updating keeps Speed_Changed from saving or raising
    /// SpeedRequested during construction.
    /// </summary>
    public PodcastsView() { InitializeComponent(); _updating = true; SpeedSelector.ItemsSource = new[] { 0.8d,1,1.2,1.5,1.75,2 }; SpeedSelector.SelectedItem = 1d; _updating = false; }
    /// <summary>
    /// The current services are disposed before the new ones are stored, so the view owns whatever
    /// is passed in. The directory is disposed only if it implements IDisposable.
    /// </summary>
    public void SetServices(IPodcastDirectory directory, Infrastructure.PodcastHttp http, Infrastructure.PodcastDownloads downloads) { (_directory as IDisposable)?.Dispose(); _http.Dispose(); _downloads.Dispose(); _directory = directory; _http = http; _downloads = downloads; }
    public void Restore(string json)
    {
        // A stored speed that is not one of the selector's choices falls back to 1. For example, a
        // restored 1.25 becomes 1, because the selector could not show it.
        Library = PodcastLibrary.Restore(json); if (!new[] {.8,1,1.2,1.5,1.75,2}.Contains(Library.Speed)) Library.Speed = 1;
        // Restoring the selection under _updating stops Speed_Changed from saving again and
        // raising SpeedRequested.
        _updating = true; SpeedSelector.SelectedItem = Library.Speed; _updating = false;
        // An empty or whitespace folder defaults to LocalApplicationData\EvvaDex\Podcasts.
        if (string.IsNullOrWhiteSpace(Library.DownloadFolder)) Library.DownloadFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaDex", "Podcasts");
    }
    /// <summary>
    /// The refresh is not forced, so only followed shows last refreshed more than an hour ago are
    /// fetched. It runs without being awaited.
    /// </summary>
    public void Open() { _active=true; ShowPage(_page); _ = RefreshFollowedAsync(false); }
    /// <summary>
    /// Only browsing is cancelled here. A running download continues, and the refresh loop stops at
    /// its next show because it checks _active.
    /// </summary>
    public void Leave() { _active=false; _browse?.Cancel(); FeedEditor.Visibility=Visibility.Collapsed; FeedAddress.Clear(); }
    /// <summary>
    /// Cancelling _lifetime ends every linked browse or download token and the refresh loop before
    /// the services are disposed.
    /// </summary>
    public void Shutdown() { Leave(); _lifetime.Cancel(); _download?.Cancel(); (_directory as IDisposable)?.Dispose(); _http.Dispose(); _downloads.Dispose(); }
    /// <summary>
    /// A false result from SaveLibrary shows a retry warning, while a null delegate saves nothing
    /// and shows nothing, since null == false is false. OutOfMemoryException is left to propagate.
    /// </summary>
    public void Save() { try { if (SaveLibrary?.Invoke(Library.Serialize()) == false) Status.Text = "Could not save Podcast changes. Please retry before closing."; } catch (Exception ex) when (ex is not OutOfMemoryException) { Status.Text = "Could not save Podcast changes."; } }
    private void ShowPage(string page)
    {
        // Every panel is collapsed first, and each branch below then shows only the panels its
        // page needs.
        _show = null; _page = page; PageTitle.Text = page; Description.Text = ""; FollowButton.Visibility=Visibility.Collapsed; FeedEditor.Visibility=Visibility.Collapsed; Shows.Visibility=Visibility.Collapsed; Episodes.Visibility=Visibility.Collapsed; CategoryList.Visibility=Visibility.Collapsed; EpisodeActions.Visibility=Visibility.Collapsed; OpenShowButton.Visibility=Visibility.Collapsed;
        // Navigation buttons carry their page name in Tag, and the matching one gets the accent
        // background through a dynamic resource key.
        foreach (var b in Navigation.Children.OfType<Button>().Where(b=>b.Tag is string)) b.SetResourceReference(Button.BackgroundProperty, (string)b.Tag==page ? "CentreAccent" : "CentreRaised");
        // Following shows cached shows in the follow set, with no network needed. Downloads and
        // Recently Played both list episodes with matching progress, newest LastPlayed first. Any
        // other page, such as Search or Discover, shows the directory list, and only Discover
        // starts a search by itself.
        if (page=="Following") { Shows.ItemsSource = Library.Shows.Where(s=>Library.Following.Contains(s.Id)).ToArray(); Shows.Visibility=Visibility.Visible; OpenShowButton.Visibility=Visibility.Visible; Status.Text = Shows.Items.Count==0 ? "Follow a show or use Add RSS Feed to begin." : "Open a show to browse its episodes."; }
        else if (page=="Categories") { CategoryList.ItemsSource = new[] { "Arts","Business","Comedy","Education","Fiction","Health","History","Kids and Family","Music","News","Religion and Spirituality","Science","Society and Culture","Sports","Technology","True Crime","TV and Film" }; CategoryList.Visibility=Visibility.Visible; OpenShowButton.Visibility=Visibility.Visible; Status.Text="Choose a topic to search the podcast directory."; }
        else if (page is "Downloads" or "Recently Played") { var rows = Library.Shows.SelectMany(s=>s.Episodes).Where(e=>Library.Progress.TryGetValue(e.Id,out var st) && (page=="Downloads" ? st.Downloaded : st.LastPlayed!=default)).OrderByDescending(e=>Library.State(e.Id).LastPlayed); ShowEpisodes(rows); Status.Text = page=="Downloads" ? "Completed downloads play without a network connection." : "Continue an episode where you left off."; }
        else { Shows.Visibility=Visibility.Visible; OpenShowButton.Visibility=Visibility.Visible; Status.Text="Search podcast titles or publishers. Directory: Apple Podcasts."; if(page=="Discover") _=SearchAsync("popular podcasts", false); }
        // Storage usage is recomputed on every page change.
        UpdateStorage();
    }
    private void ShowEpisodes(IEnumerable<PodcastEpisode> episodes)
    {
        // The view switches from the show or category list to the episode list with its action
        // buttons.
        Shows.Visibility=CategoryList.Visibility=Visibility.Collapsed; Episodes.Visibility=EpisodeActions.Visibility=Visibility.Visible; OpenShowButton.Visibility=Visibility.Collapsed;
        // Each row pairs an episode with its progress summary. The text " · Downloaded" is added
        // only when PodcastDownloads.Available accepts the recorded state.
        Episodes.ItemsSource = episodes.Select(e=>new EpisodeRow(e, Library.State(e.Id).Summary + (Infrastructure.PodcastDownloads.Available(e,Library.State(e.Id)) ? " · Downloaded":""))).ToArray();
    }
    private async Task SearchAsync(string term,bool debounce)
    {
        // The token is linked to _lifetime so that Shutdown also cancels it. The finally block
        // clears _browse only if it still holds this source, because a newer call may already have
        // replaced it.
        _browse?.Cancel(); var cts=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token); _browse=cts;
        // When debounced, each keystroke cancels the previous 550 ms wait, so only a pause in
        // typing searches. A term under two characters after trimming, such as "a ", is ignored.
        // Results apply only if this call was not superseded and the view is still active.
        try { if(debounce) await Task.Delay(550,cts.Token); if(term.Trim().Length<2) return; Status.Text="Searching the podcast directory…"; var items=await _directory.SearchAsync(term,cts.Token); if(!cts.IsCancellationRequested && _active) { Shows.ItemsSource=items; Status.Text=items.Count==0?"No podcasts found. Try another title or publisher.":$"{items.Count} shows · open one to read its publisher's RSS feed."; } }
        catch(OperationCanceledException) {} catch(Exception ex) when(ex is not OutOfMemoryException) { if(!cts.IsCancellationRequested&&_active) Status.Text="Podcast directory unavailable. Following, Add RSS Feed and Downloads still work."; }
        finally { if(ReferenceEquals(_browse,cts)) _browse=null; cts.Dispose(); }
    }
    /// <summary>
    /// The feed is validated, fetched, merged into the library, optionally followed, saved and
    /// displayed.
    /// </summary>
    public async Task OpenFeedAsync(Uri uri,bool follow)
    {
        // The check is repeated here because the method is public and also reached from directory
        // results, not only from SaveFeed_Click.
        if(!PodcastFeed.IsHttp(uri)) { Status.Text="Please enter a valid HTTP or HTTPS RSS feed address."; return; }
        // This shares _browse with SearchAsync, so opening a feed cancels a pending search and a
        // new search cancels the feed read.
        _browse?.Cancel(); var cts=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token); _browse=cts;
        // The show is merged with Library.Update before it is followed, and the result is saved
        // before it is displayed. A result that arrives after cancellation or Leave changes
        // nothing.
        try { Status.Text="Reading podcast feed…"; var show=await _http.FeedAsync(uri,cts.Token); if(cts.IsCancellationRequested || !_active) return; Library.Update(show); if(follow) Library.Following.Add(show.Id); Save(); DisplayShow(show); Status.Text=$"{show.Episodes.Count} playable episodes · publisher RSS feed"; }
        catch(OperationCanceledException) {} catch(Exception ex) when(ex is not OutOfMemoryException) { if(!cts.IsCancellationRequested&&_active) Status.Text="Could not read this podcast RSS feed. Check the address or try again later."; }
        finally { if(ReferenceEquals(_browse,cts)) _browse=null; cts.Dispose(); }
    }
    private void DisplayShow(PodcastShow show)
    {
        // The follow button text follows the follow set, and the description joins author and
        // description with a separator.
        _show=show; PageTitle.Text=show.Title; Description.Text=show.Author + " · " + show.Description; FollowButton.Visibility=Visibility.Visible; FollowButton.Content=Library.Following.Contains(show.Id)?"Unfollow":"Follow"; FeedEditor.Visibility=Visibility.Collapsed; ShowEpisodes(show.Episodes);
    }
    public async Task RefreshFollowedAsync(bool force)
    {
        // The guard makes a second call return at once, for example Refresh_Click while the
        // automatic refresh from Open is still running.
        if(_refreshing) return; _refreshing=true; var failed=0;
        // Followed shows qualify if force is set or their last refresh is over an hour old, capped
        // at 100 per run. They are copied into an array so the loop doesn't enumerate the live
        // collection while updating it. One failed feed only increments failed, and the loop goes
        // on. It uses _lifetime rather than _browse, so navigation does not cancel it, and it
        // saves after each show.
        try { foreach(var show in Library.Shows.Where(s=>Library.Following.Contains(s.Id)&&(force||DateTimeOffset.UtcNow-s.Refreshed>TimeSpan.FromHours(1))).Take(100).ToArray()) { if(!_active||_lifetime.IsCancellationRequested) break; try { var updated=await _http.FeedAsync(show.FeedUrl,_lifetime.Token); Library.Update(updated); Save(); if(_show?.Id==show.Id) DisplayShow(updated); } catch(Exception ex) when(ex is not OutOfMemoryException) { failed++; } } if(_active&&failed>0) Status.Text="Some feeds could not refresh. Cached episodes and downloads remain available."; }
        finally { _refreshing=false; }
    }
    /// <summary>
    /// The search box is cleared under _updating so that Search_Changed does not start a search.
    /// The clicked button's Tag names the page.
    /// </summary>
    private void Browse_Click(object s,RoutedEventArgs e) { _browse?.Cancel(); _updating=true; SearchBox.Clear(); _updating=false; ShowPage((string)((Button)s).Tag); if(_page=="Search") SearchBox.Focus(); }
    /// <summary>
    /// Nothing runs before the control has finished initializing. Each edit switches to the Search
    /// page and starts a debounced search.
    /// </summary>
    private void Search_Changed(object s,TextChangedEventArgs e) { if(_updating||!IsInitialized) return; ShowPage("Search"); _ = SearchAsync(SearchBox.Text,true); }
    /// <summary>
    /// The action depends on what is visible. A category runs a directory search for the term plus
    /// " podcast". A cached PodcastShow opens without network access. A PodcastDiscovery result
    /// fetches its feed without following it.
    /// </summary>
    private void OpenSelected() { if(CategoryList.Visibility==Visibility.Visible) { if(CategoryList.SelectedItem is string term) { ShowPage("Search"); PageTitle.Text=term; _ = SearchAsync(term + " podcast",false); } return; } if(Shows.SelectedItem is PodcastShow show) DisplayShow(show); else if(Shows.SelectedItem is PodcastDiscovery item) _ = OpenFeedAsync(item.FeedUrl,false); }
    private void Open_Click(object s,RoutedEventArgs e) => OpenSelected();
    private void Show_Open(object s,System.Windows.Input.MouseButtonEventArgs e) => OpenSelected();
    private void Show_Key(object s,System.Windows.Input.KeyEventArgs e) { if(e.Key==System.Windows.Input.Key.Enter) { OpenSelected(); e.Handled=true; } }
    private void Category_Open(object s,System.Windows.Input.MouseButtonEventArgs e) => OpenSelected();
    /// <summary>
    /// The Enter key in the category list reuses Show_Key, since both end in OpenSelected.
    /// </summary>
    private void Category_Key(object s,System.Windows.Input.KeyEventArgs e) => Show_Key(s,e);
    private void Back_Click(object s,RoutedEventArgs e) { _browse?.Cancel(); ShowPage("Following"); }
    /// <summary>
    /// Inside a show, this re-reads that show's feed. Otherwise it forces a refresh of every
    /// followed show and rebuilds the Following page so new data appears.
    /// </summary>
    private async void Refresh_Click(object s,RoutedEventArgs e) { if(_show is { } show) await OpenFeedAsync(show.FeedUrl,false); else { await RefreshFollowedAsync(true); if(_page=="Following") ShowPage(_page); } }
    /// <summary>
    /// Following.Add returns false when the show is already followed, and the show is then removed,
    /// so one button toggles both ways.
    /// </summary>
    private void Follow_Click(object s,RoutedEventArgs e) { if(_show is not {} show) return; if(!Library.Following.Add(show.Id)) Library.Following.Remove(show.Id); Save(); FollowButton.Content=Library.Following.Contains(show.Id)?"Unfollow":"Follow"; }
    private void Add_Click(object s,RoutedEventArgs e) { _browse?.Cancel(); FeedEditor.Visibility=Visibility.Visible; FeedAddress.Focus(); }
    /// <summary>
    /// The address comes from a password box and is cleared before validation, so it never stays in
    /// the editor. A valid feed is followed.
    /// </summary>
    private async void SaveFeed_Click(object s,RoutedEventArgs e) { var text=FeedAddress.Password; FeedAddress.Clear(); if(!Uri.TryCreate(text,UriKind.Absolute,out var uri) || !PodcastFeed.IsHttp(uri)) { Status.Text="Enter a valid HTTP or HTTPS RSS address."; return; } await OpenFeedAsync(uri,true); }
    private void CancelFeed_Click(object s,RoutedEventArgs e) { FeedAddress.Clear(); FeedEditor.Visibility=Visibility.Collapsed; }
    /// <summary>
    /// This reads the episode back out of the selected EpisodeRow wrapper.
    /// </summary>
    private PodcastEpisode? Selected => (Episodes.SelectedItem as EpisodeRow)?.Episode;
    /// <summary>
    /// This is the last episode sent to PlayRequested, and Retry_Click replays it even if the
    /// selection has since changed.
    /// </summary>
    public PodcastEpisode? Current { get; private set; }
    /// <summary>
    /// SaveLibrary receives the serialized library and returns false when it could not store it.
    /// </summary>
    public Func<string,bool>? SaveLibrary { get; set; }
    /// <summary>
    /// DeleteDownloads asks this whether an id is playing, so it can skip that episode's files.
    /// </summary>
    public Func<string,bool>? IsActiveEpisode { get; set; }
    public event Action<PodcastEpisode,bool>? PlayRequested;
    public event Action? PauseRequested, StopRequested, FullscreenRequested, ScreenRequested, ReturnRequested;
    public event Action<double>? SeekRequested, SkipRequested;
    public event Action<double>? SpeedRequested;
    public event Action<int>? VolumeRequested, AudioRequested, SubtitleRequested;
    /// <summary>
    /// DialogVisible is raised with true before a modal dialog and false after it, even when the
    /// dialog code throws.
    /// </summary>
    public event Action<bool>? DialogVisible;
    /// <summary>
    /// Muting reports 0 without moving the slider, so unmuting restores the earlier level.
    /// </summary>
    public int Volume => _muted ? 0 : (int)VolumeSlider.Value;
    /// <summary>
    /// The now-playing panel is filled before PlayRequested is raised, and AudioArt appears only
    /// for audio episodes.
    /// </summary>
    private void RequestPlay(bool restart) { if(Selected is { } e) { Current=e; NowTitle.Text=e.Title; NowShow.Text=e.ShowTitle; NowArtwork.Uri=e.Artwork; EpisodeDescription.Text=e.Description; AudioArt.Visibility = e.Kind==PodcastMediaKind.Audio ? Visibility.Visible : Visibility.Collapsed; PlayRequested?.Invoke(e,restart); } else Status.Text = "Select an episode first."; }
    private void Play_Click(object s,RoutedEventArgs e) => RequestPlay(false);
    private void Restart_Click(object s,RoutedEventArgs e) => RequestPlay(true);
    private void Episode_Play(object s,System.Windows.Input.MouseButtonEventArgs e) => RequestPlay(false);
    private void Episode_Key(object s,System.Windows.Input.KeyEventArgs e) { if(e.Key==System.Windows.Input.Key.Enter) { RequestPlay(false); e.Handled=true; } }
    private void Episode_Selected(object s,SelectionChangedEventArgs e) { if(Selected is {} ep) EpisodeDescription.Text=ep.Description; }
    private void Retry_Click(object s,RoutedEventArgs e) { if(Current is { } ep) PlayRequested?.Invoke(ep,false); else RequestPlay(false); }
    private void Pause_Click(object s,RoutedEventArgs e)=>PauseRequested?.Invoke();
    private void Stop_Click(object s,RoutedEventArgs e)=>StopRequested?.Invoke();
    /// <summary>
    /// Each skip button's Tag holds a number in text that is parsed with the invariant culture, so
    /// a "." decimal separator works under any locale.
    /// </summary>
    private void Skip_Click(object s,RoutedEventArgs e)=>SkipRequested?.Invoke(double.Parse((string)((Button)s).Tag,System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// The slider runs from 0 to 1, as set by SetProgress, so SeekRequested carries a fraction of
    /// the duration rather than seconds.
    /// </summary>
    private void Seek_Changed(object s,RoutedPropertyChangedEventArgs<double> e) { if(!_updating && SeekSlider.IsEnabled) SeekRequested?.Invoke(e.NewValue); }
    private void Volume_Changed(object s,RoutedPropertyChangedEventArgs<double> e) { if(!_updating && IsInitialized) VolumeRequested?.Invoke(Volume); }
    private void Mute_Click(object s,RoutedEventArgs e){ _muted=!_muted; MuteButton.Content=_muted?"Unmute":"Mute"; VolumeRequested?.Invoke(Volume); }
    /// <summary>
    /// A speed change is saved immediately and then passed on to the host.
    /// </summary>
    private void Speed_Changed(object s,SelectionChangedEventArgs e) { if(!_updating && SpeedSelector.SelectedItem is double speed) { Library.Speed=speed; Save(); SpeedRequested?.Invoke(speed); } }
    private void Fullscreen_Click(object s,RoutedEventArgs e)=>FullscreenRequested?.Invoke();
    private void Screen_Click(object s,RoutedEventArgs e)=>ScreenRequested?.Invoke();
    private void Return_Click(object s,RoutedEventArgs e)=>ReturnRequested?.Invoke();
    /// <summary>
    /// Track selections use IptvView.TrackChoice and send only the chosen track's Id.
    /// </summary>
    private void Audio_Changed(object s,SelectionChangedEventArgs e) { if(!_updating && AudioTracks.SelectedItem is IptvView.TrackChoice t) AudioRequested?.Invoke(t.Id); }
    private void Subtitle_Changed(object s,SelectionChangedEventArgs e) { if(!_updating && SubtitleTracks.SelectedItem is IptvView.TrackChoice t) SubtitleRequested?.Invoke(t.Id); }
    public void SetPlaybackState(string state)=>PlaybackStatus.Text=state;
    /// <summary>
    /// The slider is not moved while the user drags it or it has keyboard focus, so updates don't
    /// fight the user. For example, 90 s of 360 s sets 0.25. A duration of 0 sets 0 and disables
    /// seeking, and negative times display as 00:00:00.
    /// </summary>
    public void SetProgress(double seconds,double duration,bool seekable) { _updating=true; try { SeekSlider.IsEnabled=seekable && duration>0; if(!SeekSlider.IsMouseCaptureWithin && !SeekSlider.IsKeyboardFocusWithin) SeekSlider.Value=duration>0?Math.Clamp(seconds/duration,0,1):0; TimeText.Text=$"{TimeSpan.FromSeconds(Math.Max(0,seconds)):hh\\:mm\\:ss} / {TimeSpan.FromSeconds(Math.Max(0,duration)):hh\\:mm\\:ss}"; } finally{_updating=false;} }
    /// <summary>
    /// Lists are replaced only when their contents differ, so repeated calls don't rebuild them. An
    /// id with no matching track clears that selection.
    /// </summary>
    public void SetTracks(IptvView.TrackChoice[] audio,int audioId,IptvView.TrackChoice[] subtitles,int subtitleId) { _updating=true; try { if(!AudioTracks.Items.Cast<IptvView.TrackChoice>().SequenceEqual(audio)) AudioTracks.ItemsSource=audio; AudioTracks.SelectedItem=audio.FirstOrDefault(t=>t.Id==audioId); if(!SubtitleTracks.Items.Cast<IptvView.TrackChoice>().SequenceEqual(subtitles)) SubtitleTracks.ItemsSource=subtitles; SubtitleTracks.SelectedItem=subtitles.FirstOrDefault(t=>t.Id==subtitleId); } finally{_updating=false;} }
    /// <summary>
    /// A volume of 0 counts as muted. _updating keeps Volume_Changed from sending the value back.
    /// </summary>
    public void SetVolume(int volume){ _updating=true; VolumeSlider.Value=volume; _muted=volume==0; MuteButton.Content=_muted?"Unmute":"Mute"; _updating=false; }
    private async void Download_Click(object s,RoutedEventArgs e)
    {
        // The guards apply in this order: a selection exists, no other download is running, and
        // the episode is not already available.
        if(Selected is not {} episode) { Status.Text="Choose an episode to download."; return; }
        // A non-null _download means a download is already in progress.
        if(_download!=null) { Status.Text="One download at a time. Cancel or wait for the current download."; return; }
        if(Infrastructure.PodcastDownloads.Available(episode,Library.State(episode.Id))) { DownloadStatus.Text="Already downloaded"; return; }
        // The folder is captured before the await, so a folder change mid-download still records
        // where this file was written.
        var cts=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token); _download=cts; var folder=Library.DownloadFolder;
        // A null progress value means the total size is unknown, and a value of 0.437 shows
        // "Downloading 44%". Downloaded and DownloadRoot are set only after success, so deletion
        // and the storage count find the file even after the folder changes.
        try { DownloadStatus.Text="Downloading…"; await _downloads.DownloadAsync(episode,folder,new Progress<double?>(p=>DownloadStatus.Text=p is {} value ? $"Downloading {Math.Clamp(value,0,1):P0}" : "Downloading…"),cts.Token); var st=Library.State(episode.Id); st.Downloaded=true; st.DownloadRoot=folder; Save(); DownloadStatus.Text="Download complete"; UpdateStorage(); }
        catch(OperationCanceledException) { DownloadStatus.Text="Download cancelled"; }
        catch(Exception ex) when(ex is not OutOfMemoryException) { DownloadStatus.Text=ex is IOException ? ex.Message : "Download failed. Retry to restart safely."; }
        finally { _download=null; cts.Dispose(); }
    }
    /// <summary>
    /// Cancelling affects only the download token. Download_Click's catch block then reports the
    /// cancellation and clears _download.
    /// </summary>
    private void CancelDownload_Click(object s,RoutedEventArgs e)=>_download?.Cancel();
    /// <summary>
    /// The C# collection expression wraps the single id in an array.
    /// </summary>
    private void Delete_Click(object s,RoutedEventArgs e) { if(Selected is {} episode) DeleteDownloads([episode.Id]); }
    /// <summary>
    /// This picks episodes that are both played and downloaded.
    /// </summary>
    private void DeletePlayed_Click(object s,RoutedEventArgs e)=>DeleteDownloads(Library.Progress.Where(p=>p.Value.Played&&p.Value.Downloaded).Select(p=>p.Key).ToArray());
    private void ClearDownloads_Click(object s,RoutedEventArgs e)=>DeleteDownloads(Library.Progress.Where(p=>p.Value.Downloaded).Select(p=>p.Key).ToArray());
    /// <summary>
    /// Deletion needs no running download and at least one id, and asks for confirmation first.
    /// Episodes still playing are skipped with a message while the rest are deleted. Only entries
    /// with a recorded DownloadRoot have files removed.
    /// </summary>
    private void DeleteDownloads(string[] ids)
    {
        if(_download!=null) { Status.Text="Finish or cancel the current download first."; return; }
        if(ids.Length==0) { Status.Text = "No matching downloads."; return; }
        DialogVisible?.Invoke(true);
        try
        {
            // The message box is owned by the host window, and any answer other than Yes cancels.
            // The finally block still reports that the dialog closed.
            if(MessageBox.Show(Window.GetWindow(this), $"Delete {ids.Length} downloaded episode(s)? Subscriptions and listening progress will be kept. Only EvvaDex Podcast downloads are removed.","Delete Podcast downloads",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
            // Files are deleted under the root recorded at download time, not the current download
            // folder.
            foreach(var id in ids) { if(IsActiveEpisode?.Invoke(id) == true) { Status.Text = "Stop the playing episode before deleting its download."; continue; } var st=Library.State(id); if(st.DownloadRoot is {} root) { Infrastructure.PodcastDownloads.Delete(root,id); st.Downloaded=false; st.DownloadRoot=null; } }
            Save(); UpdateStorage();
        }
        catch(Exception ex) when(ex is not OutOfMemoryException) { Status.Text = "Could not delete a download. Stop playback and retry."; }
        finally { DialogVisible?.Invoke(false); }
    }
    /// <summary>
    /// Only the setting changes here, and existing files are not moved.
    /// </summary>
    private void Folder_Click(object s,RoutedEventArgs e)
    {
        DialogVisible?.Invoke(true);
        try
        {
            // The .NET Win32 folder picker returns true only when a folder was chosen.
            var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Choose Podcast download location"};
            if(dialog.ShowDialog()==true) { Library.DownloadFolder=dialog.FolderName; Save(); UpdateStorage(); Status.Text="New downloads use this folder. Existing downloads stay available in their original location."; }
        }
        finally { DialogVisible?.Invoke(false); }
    }
    /// <summary>
    /// Usage is summed over each distinct download root plus the current folder.
    /// </summary>
    private void UpdateStorage()
    {
        // Roots are compared case-insensitively, so each folder is counted once however many
        // episodes use it. The byte total is divided by 1048576 and shown with one decimal. Any
        // error, such as an inaccessible folder, shows the unavailable message instead.
        try { var usedBytes=Library.Progress.Values.Select(p=>p.DownloadRoot).Where(p=>!string.IsNullOrEmpty(p)).Cast<string>().Append(Library.DownloadFolder).Where(p=>!string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).Sum(Infrastructure.PodcastDownloads.Usage); Storage.Text=$"Podcast storage: {usedBytes/(1024.0*1024):0.0} MB · {Library.DownloadFolder}"; }
        catch { Storage.Text="Podcast storage unavailable. Choose an accessible download folder."; }
    }
    /// <summary>
    /// This is one row of the episode list, and State holds its status text. ToString returns the
    /// title wherever the row is shown as plain text.
    /// </summary>
    public sealed record EpisodeRow(PodcastEpisode Episode,string State) { public override string ToString() => Episode.Title; }
}
