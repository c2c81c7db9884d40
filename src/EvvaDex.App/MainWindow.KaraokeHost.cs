/*
 * Connects a karaoke host panel to the main window's existing controls, library, queue and
 * settings store, so the panel works as a second face over the same playback state.
 * InitializeKaraokeHost gives the panel its lists, subscribes to its events and binds panel
 * controls to main-window controls: one-way bindings mirror text and enabled states, and two-way
 * bindings push seek position, volume and device choice back. ApplyKaraokeHostMode moves the one
 * shared preview element between the standard host and the panel. The catalogue and rotation lists
 * are rebuilt from _allMedia and _queue while keeping the selection, and UpdateKaraokeHostPlayback
 * recomputes the now/next labels and button states. Panel layout and skin are read from and
 * written to _store only when _storeReady is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EvvaDex.Core.Licensing;
using EvvaDex.Core.Media;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Must finish before any refresh does work, because _karaokeHostReady is set only at its end
    /// and every refresh method returns early until then.
    /// </summary>
    private void InitializeKaraokeHost()
    {
        // Captured while the standard host still holds the preview. Mode switches then move this
        // same element back and forth rather than creating another, since a WPF element can have
        // only one parent.
        _sharedPreview = StandardPreviewHost.Child;
        KaraokeHost.SongList.ItemsSource = _karaokeSongs;
        KaraokeHost.RotationList.ItemsSource = _karaokeRotation;
        KaraokeHost.OutputDevices.ItemsSource = AudioDevices;
        KaraokeHost.CommandRequested += KaraokeHost_CommandRequested;
        KaraokeHost.SongChosen += KaraokeHost_SongChosen;
        KaraokeHost.SongActivated += AddKaraokeHostRequest;
        KaraokeHost.MicrophoneVolumeRequested += KaraokeHostMicrophoneVolumeRequested;
        KaraokeHost.MicrophoneMonitoringRequested += SoundStudioMonitoringRequested;
        KaraokeHost.PanelLayoutChanged += SaveKaraokePanelLayout;
        KaraokeHost.SkinChanged += KaraokeSkinChanged;
        KaraokeHost.ArtistSearch.TextChanged += (_, _) => RefreshKaraokeHostCatalogue();
        KaraokeHost.TitleSearch.TextChanged += (_, _) => RefreshKaraokeHostCatalogue();
        // Enter in the singer box submits the request directly. Setting Handled stops the key from
        // being processed any further.
        KaraokeHost.SingerName.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key == Key.Enter)
            {
                AddKaraokeHostRequest();
                eventArgs.Handled = true;
            }
        };
        // These one-way bindings copy main-window control properties into the panel, so the panel
        // shows the same key, tempo, time and status text without keeping its own copy.
        BindHost(KaraokeHost.KeyValue, TextBlock.TextProperty, KaraokeKeyValueText, nameof(TextBlock.Text), BindingMode.OneWay);
        BindHost(KaraokeHost.TempoValue, TextBlock.TextProperty, KaraokeTempoValueText, nameof(TextBlock.Text), BindingMode.OneWay);
        BindHost(KaraokeHost.SoundHint, TextBlock.TextProperty, KaraokeSoundControlHint, nameof(TextBlock.Text), BindingMode.OneWay);
        BindHost(KaraokeHost.TimeText, TextBlock.TextProperty, PlaybackTimeText, nameof(TextBlock.Text), BindingMode.OneWay);
        BindHost(KaraokeHost.PlaybackStatus, TextBlock.TextProperty, EngineStatus, nameof(TextBlock.Text), BindingMode.OneWay);
        // The status colour depends on two inputs, so it is re-evaluated whenever either the
        // engine status foreground or the selected skin changes.
        var statusColour = new MultiBinding { Converter = new KaraokeStatusBrushConverter() };
        statusColour.Bindings.Add(new Binding(nameof(Foreground)) { Source = EngineStatus });
        statusColour.Bindings.Add(new Binding(nameof(ComboBox.SelectedItem)) { Source = KaraokeHost.KaraokeSkinSelector });
        BindingOperations.SetBinding(KaraokeHost.PlaybackStatus, TextBlock.ForegroundProperty, statusColour);
        BindHost(KaraokeHost.StageButton, ContentControl.ContentProperty, StageScreenButton, nameof(ContentControl.Content), BindingMode.OneWay);
        BindHost(KaraokeHost.KeyDownButton, IsEnabledProperty, KaraokeKeyDownButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.KeyUpButton, IsEnabledProperty, KaraokeKeyUpButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.TempoDownButton, IsEnabledProperty, KaraokeTempoDownButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.TempoUpButton, IsEnabledProperty, KaraokeTempoUpButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.ResetSoundButton, IsEnabledProperty, KaraokeResetSoundButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.SeekSlider, RangeBase.MaximumProperty, PlaybackSlider, nameof(PlaybackSlider.Maximum), BindingMode.OneWay);
        // Arrow keys move the slider by 1000 and Page keys by 10000, in the same units as
        // PlaybackSlider, whose Maximum is copied by the binding above.
        KaraokeHost.SeekSlider.SmallChange = 1000;
        KaraokeHost.SeekSlider.LargeChange = 10000;
        // With the PropertyChanged trigger, every movement of the panel slider writes
        // PlaybackSlider.Value at once. The seek itself is only committed through the main
        // slider's mouse-up handler.
        BindHost(KaraokeHost.SeekSlider, RangeBase.ValueProperty, PlaybackSlider, nameof(PlaybackSlider.Value), BindingMode.TwoWay);
        BindHost(KaraokeHost.MasterVolume, RangeBase.ValueProperty, VolumeSlider, nameof(VolumeSlider.Value), BindingMode.TwoWay);
        BindHost(KaraokeHost.OutputDevices, Selector.SelectedItemProperty, AudioDeviceSelector, nameof(AudioDeviceSelector.SelectedItem), BindingMode.TwoWay);
        BindHost(KaraokeHost.OutputDevices, IsEnabledProperty, AudioDeviceSelector, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.AddFolderButton, IsEnabledProperty, ScanLibraryButton, nameof(IsEnabled), BindingMode.OneWay);
        BindHost(KaraokeHost.RescanButton, IsEnabledProperty, RefreshFoldersButton, nameof(IsEnabled), BindingMode.OneWay);
        // Reuses the main slider's mouse handlers, so a mouse seek on the panel takes the same
        // path as a seek on the main window.
        KaraokeHost.SeekSlider.PreviewMouseLeftButtonDown += PlaybackSlider_PreviewMouseLeftButtonDown;
        KaraokeHost.SeekSlider.PreviewMouseLeftButtonUp += PlaybackSlider_PreviewMouseLeftButtonUp;
        // Thumb drags end here as well as on mouse-up, so releasing the thumb commits the seek.
        KaraokeHost.SeekSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) => CommitKaraokeHostSeek()));
        KaraokeHost.SeekSlider.PreviewKeyDown += (_, e) =>
        {
            // Keyboard seeking marks a seek as in progress on key down and commits on key up. For
            // example, pressing Right moves the value by SmallChange 1000, and releasing the key
            // calls CommitKaraokeHostSeek.
            if (e.Key is Key.Left or Key.Right or Key.PageUp or Key.PageDown or Key.Home or Key.End) _userIsSeeking = true;
        };
        KaraokeHost.SeekSlider.PreviewKeyUp += (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right or Key.PageUp or Key.PageDown or Key.Home or Key.End) CommitKaraokeHostSeek();
        };
        // Set only after all wiring is done, so the first catalogue and queue fills run exactly
        // once here.
        _karaokeHostReady = true;
        RefreshKaraokeHostCatalogue();
        RefreshKaraokeHostQueue();
    }

    /// <summary>
    /// The source is a control object and the path is one of its properties. The PropertyChanged
    /// trigger makes two-way bindings write back on every change instead of waiting for focus to
    /// move.
    /// </summary>
    private static void BindHost(DependencyObject target, DependencyProperty property, object source, string path, BindingMode mode = BindingMode.OneWay) =>
        BindingOperations.SetBinding(target, property, new Binding(path)
        {
            Source = source,
            Mode = mode,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

    /// <summary>
    /// Karaoke mode uses tighter spacing: margin 14 against 26, and row gaps 12 and 8 against 22
    /// and 16.
    /// </summary>
    private void ApplyKaraokeHostMode(HostMode mode)
    {
        var karaoke = mode == HostMode.Karaoke;
        MainLayoutGrid.Margin = new Thickness(karaoke ? 14 : 26);
        MainLayoutGrid.RowDefinitions[1].Height = new GridLength(karaoke ? 12 : 22);
        MainLayoutGrid.RowDefinitions[3].Height = new GridLength(karaoke ? 8 : 16);
        ProductBrandBadge.Background = (Brush)FindResource("AccentBrush");
        ProductBrandGlyph.Text = karaoke ? "♪" : "J";
        ProductBrandGlyph.Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x13, 0x18));
        KaraokeModeButton.Content = "KARAOKE MODE";
        MediaModeButton.Content = "MEDIA PLAYER MODE";
        if (karaoke)
        {
            ProductTagline.Text = "KARAOKE  /  HOST DESK";
            ApplyKaraokeHeaderSkin();
            // The preview moves only while the standard host still holds it, so calling this twice
            // in karaoke mode does not reassign it. It is detached before being attached
            // elsewhere, because an element cannot have two parents.
            if (StandardPreviewHost.Child is not null)
            {
                StandardPreviewHost.Child = null;
                KaraokeHost.PreviewHost.Content = _sharedPreview;
            }
            EmptyStageTitle.FontSize = 18;
            EmptyStageGlyph.FontSize = 36;
            EmptyStageTitle.TextAlignment = TextAlignment.Center;
            EmptyStageMessage.TextWrapping = TextWrapping.Wrap;
            EmptyStageMessage.TextAlignment = TextAlignment.Center;
            EmptyStageMessage.MaxWidth = 270;
            RefreshKaraokeHostCatalogue();
            RefreshKaraokeHostQueue();
        }
        else if (KaraokeHost.PreviewHost.Content is not null)
        {
            // This is the reverse move, done only when the panel currently holds the preview. It
            // restores the larger empty-stage text and removes the width limit.
            KaraokeHost.PreviewHost.Content = null;
            StandardPreviewHost.Child = _sharedPreview;
            EmptyStageTitle.FontSize = 20;
            EmptyStageGlyph.FontSize = 66;
            EmptyStageMessage.MaxWidth = double.PositiveInfinity;
        }
        // Runs in both modes so the play button and now/next labels match the current state after
        // the switch.
        UpdateKaraokeHostPlayback();
    }

    /// <summary>
    /// Rebuilds the song list from the whole library using both search boxes, then keeps the
    /// previous selection if that song is still listed.
    /// </summary>
    private void RefreshKaraokeHostCatalogue()
    {
        // The refreshing flag stops re-entry while the list is being rebuilt, or while clearSearch
        // empties the search boxes.
        if (!_karaokeHostReady || _refreshingKaraokeCatalogue) return;
        // While set, KaraokeHost_SongChosen returns early, so selection changes caused by clearing
        // and refilling the list do not rewrite the request title partway through. The call after
        // the finally block runs it once at the end.
        _refreshingKaraokeCatalogue = true;
        try
        {
            // The file path is kept rather than the row object, because every row is replaced by
            // the rebuild.
            var selectedPath = (KaraokeHost.SongList.SelectedItem as KaraokeSongRow)?.Media.FilePath;
            var rows = KaraokeHostCatalogue.Filter(_allMedia, KaraokeHost.ArtistSearch.Text, KaraokeHost.TitleSearch.Text, true);
            _karaokeSongs.Clear();
            foreach (var row in rows) _karaokeSongs.Add(row);
            KaraokeHost.SongList.SelectedItem = _karaokeSongs.FirstOrDefault(row => string.Equals(row.Media.FilePath, selectedPath, StringComparison.OrdinalIgnoreCase));
            // The total ignores the search boxes, so the label reads like "12 of 1,340 karaoke
            // songs". N0 adds the culture's group separators.
            var total = _allMedia.Count(item => item.Kind == MediaKind.Karaoke && item.IsAvailable);
            KaraokeHost.LibraryCount.Text = $"{rows.Count:N0} of {total:N0} karaoke songs";
            // Messages are chosen in order: an empty library first, then a search that matches
            // nothing, then the normal prompt.
            if (total == 0) ShowKaraokeRequestFeedback("Start with ADD KARAOKE FOLDER. Matching MP3 + CDG files appear as one song.");
            else if (rows.Count == 0) ShowKaraokeRequestFeedback("No matching songs. Clear the artist or title search to browse again.");
            else ShowKaraokeRequestFeedback("Choose a song and ADD TO ROTATION. Singer names are optional.");
        }
        finally { _refreshingKaraokeCatalogue = false; }
        KaraokeHost_SongChosen();
    }

    /// <summary>
    /// Shows the selected song as "Title · Artist", or a prompt when nothing is selected.
    /// </summary>
    private void KaraokeHost_SongChosen()
    {
        if (!_karaokeHostReady || _refreshingKaraokeCatalogue) return;
        if (KaraokeHost.SongList.SelectedItem is KaraokeSongRow song)
        {
            KaraokeHost.RequestTitle.Text = $"{song.Title}  ·  {song.Artist}";
            ShowKaraokeRequestFeedback("ADD TO ROTATION, then START NEXT SONG to play. Singer name is optional.");
        }
        else KaraokeHost.RequestTitle.Text = "Choose a song from the library";
    }

    /// <summary>
    /// SetResourceReference tracks the named resource, so if a skin change replaces these brushes,
    /// the feedback and singer-box colours update too. A later call with the other error value
    /// switches both back.
    /// </summary>
    private void ShowKaraokeRequestFeedback(string message, bool error = false)
    {
        KaraokeHost.RequestFeedback.Text = message;
        if (error)
        {
            KaraokeHost.RequestFeedback.SetResourceReference(TextBlock.ForegroundProperty, "KaraokeBrushFF9584");
            KaraokeHost.SingerName.SetResourceReference(Control.BorderBrushProperty, "KaraokeBrushFF9584");
        }
        else
        {
            KaraokeHost.RequestFeedback.SetResourceReference(TextBlock.ForegroundProperty, "HostMuted");
            KaraokeHost.SingerName.SetResourceReference(Control.BorderBrushProperty, "HostAccent");
        }
    }

    /// <summary>
    /// Runs three checks in order before enqueueing: a song is selected, the validator accepts it,
    /// and its files are on disk. Each failure shows an error and stops.
    /// </summary>
    private void AddKaraokeHostRequest()
    {
        if (KaraokeHost.SongList.SelectedItem is not KaraokeSongRow row)
        {
            ShowKaraokeRequestFeedback("Choose a song in the library first. Your selected song will light up.", true);
            KaraokeHost.SongList.Focus();
            return;
        }
        // A blank or whitespace-only singer name becomes null, so the request is added without a
        // singer. Otherwise the name is trimmed.
        var singer = string.IsNullOrWhiteSpace(KaraokeHost.SingerName.Text) ? null : KaraokeHost.SingerName.Text.Trim();
        if (KaraokeRequestValidator.Validate(row.Media, singer) != KaraokeRequestValidation.Valid)
        {
            ShowKaraokeRequestFeedback("Choose a karaoke song for the rotation.", true);
            KaraokeHost.SongList.Focus();
            return;
        }
        // The disk check happens when the request is made. For a song with a companion file, such
        // as an MP3 with a CDG, a missing companion rejects it even if the main file exists.
        if (!row.Media.IsAvailable || !File.Exists(row.Media.FilePath) || (row.Media.HasCompanionFile && !File.Exists(row.Media.CompanionFilePath)))
        {
            ShowKaraokeRequestFeedback("This karaoke pair is unavailable. Reconnect its drive or rescan the folder.", true);
            return;
        }
        // The new entry is selected and scrolled into view, so the host can see where it landed.
        var entry = _queue.Add(row.Media, singer, true);
        SelectKaraokeRotationRow(entry.Id);
        var assignment = singer is null ? "Added to rotation" : $"Added for {singer}";
        ShowKaraokeRequestFeedback($"{assignment}. Press START NEXT SONG when you are ready.");
        // Must follow ShowKaraokeRequestFeedback, which sets the muted colour; the accent colour
        // here marks success.
        KaraokeHost.RequestFeedback.SetResourceReference(TextBlock.ForegroundProperty, "HostAccent");
        StatusText.Text = singer is null ? $"Added {row.Title} to the rotation." : $"Added {row.Title} for {singer}; singer rotation has been updated.";
    }

    /// <summary>
    /// Rebuilds the rotation from _queue.Items and keeps the selection by entry Id, since every row
    /// object is replaced.
    /// </summary>
    private void RefreshKaraokeHostQueue()
    {
        if (!_karaokeHostReady) return;
        var selectedId = (KaraokeHost.RotationList.SelectedItem as KaraokeRotationRow)?.Id;
        _karaokeRotation.Clear();
        foreach (var row in KaraokeHostCatalogue.QueueRows(_queue.Items)) _karaokeRotation.Add(row);
        // Scrolling is off here, so a routine refresh does not jump the list.
        if (selectedId is { } id) SelectKaraokeRotationRow(id, scroll: false);
        KaraokeHost.QueueCount.Text = $"{_karaokeRotation.Count:N0} waiting  ·  saved automatically";
        UpdateKaraokeHostPlayback();
    }

    /// <summary>
    /// If no row has the Id, the selection is cleared, because row is null.
    /// </summary>
    private void SelectKaraokeRotationRow(Guid id, bool scroll = true)
    {
        var row = _karaokeRotation.FirstOrDefault(item => item.Id == id);
        KaraokeHost.RotationList.SelectedItem = row;
        if (row is not null && scroll) KaraokeHost.RotationList.ScrollIntoView(row);
    }

    /// <summary>
    /// Derives every now/next label and button state from _currentItem, _currentSinger, the
    /// playback flags and the head of the queue.
    /// </summary>
    private void UpdateKaraokeHostPlayback()
    {
        if (!_karaokeHostReady) return;
        var current = _currentItem is null ? null : KaraokeHostCatalogue.CreateSong(_currentItem);
        KaraokeHost.NowTitle.Text = current?.Title ?? "Your stage is ready";
        KaraokeHost.NowArtist.Text = current?.Artist ?? "Choose a song below to build tonight's show";
        KaraokeHost.NowSinger.Text = _currentItem is null ? "NO SONG ON STAGE" : KaraokeHostCatalogue.SingerLabel(_currentItem, _currentSinger).ToUpperInvariant();
        // "Next" is always the first waiting queue item.
        var next = _queue.Items.FirstOrDefault();
        KaraokeHost.NextSinger.Text = next is null ? "No songs waiting yet" : KaraokeHostCatalogue.SingerLabel(next.Media, next.SingerName);
        KaraokeHost.NextTitle.Text = next is null ? "Add a request to start the rotation" : KaraokeHostCatalogue.CreateSong(next.Media).Title;
        // The label is chosen in order: active gives PAUSE, paused gives RESUME, no current item
        // gives START QUEUE, and otherwise PLAY.
        KaraokeHost.PlayButton.Content = _playbackIsActive ? "Ⅱ  PAUSE" : _playbackIsPaused ? "▶  RESUME" : _currentItem is null ? "▶  START QUEUE" : "▶  PLAY";
        // Both play buttons are locked while a transition or an automatic advance is pending, and
        // whenever no media player exists.
        var switcherAvailable = _mediaPlayer is not null && !IsPlaybackTransitionInProgress && !_automaticAdvancePending;
        // Play is enabled when there is a current item to resume or replay, or a queued item to
        // start.
        KaraokeHost.PlayButton.IsEnabled = switcherAvailable && (_currentItem is not null || _queue.Items.Count > 0);
        KaraokeHost.StartNextButton.IsEnabled = switcherAvailable && _queue.Items.Count > 0;
        KaraokeHost.SeekSlider.IsEnabled = _mediaPlayer is not null && _currentItem is not null;
    }
    /// <summary>
    /// Commits only while a seek is in progress, so a drag end or key up with nothing pending does
    /// nothing. The synthesised left-button event lets the main slider's commit handler run
    /// unchanged.
    /// </summary>
    private void CommitKaraokeHostSeek()
    {
        if (_userIsSeeking) PlaybackSlider_PreviewMouseLeftButtonUp(KaraokeHost.SeekSlider, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
    }

    /// <summary>
    /// Maps command strings from the panel onto the main window's click handlers. An unrecognised
    /// command does nothing except the playback refresh at the end.
    /// </summary>
    private void KaraokeHost_CommandRequested(string command)
    {
        switch (command)
        {
            case "addFolder": ScanLibraryButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "manageFolders": ManageFoldersButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "rescan": RefreshFoldersButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "clearSearch":
                // Clearing two boxes would raise two TextChanged refreshes. The flag suppresses
                // both, so the catalogue is rebuilt once afterwards.
                _refreshingKaraokeCatalogue = true;
                KaraokeHost.ArtistSearch.Clear();
                KaraokeHost.TitleSearch.Clear();
                _refreshingKaraokeCatalogue = false;
                RefreshKaraokeHostCatalogue();
                break;
            case "addRequest": AddKaraokeHostRequest(); break;
            case "play" or "playOrder" or "pauseQueue": PlayPauseButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "stop": StopButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "restart":
                // Replays the current item with the same singer, and is ignored during a
                // transition or a pending automatic advance.
                if (_currentItem is not null && !IsPlaybackTransitionInProgress && !_automaticAdvancePending) PlayItem(_currentItem, _currentSinger);
                break;
            case "next" or "skipQueue" or "startNext":
                if (!IsPlaybackTransitionInProgress) PlayNextButton_Click(KaraokeHost, new RoutedEventArgs());
                break;
            case "remove":
            case "move-up":
            case "move-down":
                // Remove and move both need a selected rotation row. The move delta is -1 for up
                // and +1 for down, and the row is reselected by Id so it stays highlighted.
                if (KaraokeHost.RotationList.SelectedItem is KaraokeRotationRow selected)
                {
                    if (command == "remove") _queue.Remove(selected.Id);
                    else
                    {
                        _queue.Move(selected.Id, command == "move-up" ? -1 : 1);
                        SelectKaraokeRotationRow(selected.Id);
                    }
                }
                else ShowKaraokeRequestFeedback("Choose a waiting song in the rotation first.", true);
                break;
            case "clearQueue": ClearQueueButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "keyDown": KaraokeKeyDownButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "keyUp": KaraokeKeyUpButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "tempoDown": KaraokeTempoDownButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "tempoUp": KaraokeTempoUpButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "resetSound" or "returnSound": KaraokeResetSoundButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "mixerCalibration": OpenSoundStudio(); break;
            case "stage": StageScreenButton_Click(KaraokeHost, new RoutedEventArgs()); break;
            case "refresh-devices": RefreshAudioDevicesButton_Click(KaraokeHost, new RoutedEventArgs()); break;
        }
        // Runs after every command, so button states reflect what the command changed.
        UpdateKaraokeHostPlayback();
    }
    /// <summary>
    /// Starts from default settings and replaces them only with a non-blank, parseable, normalised
    /// saved value. Any read or parse failure keeps the defaults.
    /// </summary>
    private void InitializeKaraokePanelLayout()
    {
        var layout = new KaraokeHostLayoutSettings();
        if (_storeReady)
        {
            try
            {
                var json = _store.GetSetting(KaraokePanelLayoutSettingKey);
                if (!string.IsNullOrWhiteSpace(json))
                    layout = System.Text.Json.JsonSerializer.Deserialize<KaraokeHostLayoutSettings>(json)?.Normalize() ?? layout;
            }
            catch { /* A damaged size setting simply restores the sensible default. */ }
        }
        KaraokeHost.SetPanelLayout(layout);
    }

    /// <summary>
    /// Writes nothing while shutting down or before the store is ready. The layout is normalised
    /// before it is serialised, as it is on load.
    /// </summary>
    private void SaveKaraokePanelLayout(KaraokeHostLayoutSettings layout)
    {
        if (!_storeReady || _studioShuttingDown) return;
        try { _store.SetSetting(KaraokePanelLayoutSettingKey, System.Text.Json.JsonSerializer.Serialize(layout.Normalize())); }
        catch { StatusText.Text = "The panel sizes work for this session, but could not be saved."; }
    }

    /// <summary>
    /// With no saved value, or an unreadable store, the skin falls back to MediaCentre. A saved id
    /// goes through FromId.
    /// </summary>
    private void InitializeKaraokeSkin()
    {
        string? saved = null;
        if (_storeReady)
        {
            try { saved = _store.GetSetting(KaraokeSkinSettingKey); }
            catch { /* An unreadable cosmetic choice should never block the app. */ }
        }
        ApplyKaraokeSkin(saved is null ? KaraokeSkinOption.MediaCentre : KaraokeSkinOption.FromId(saved));
    }

    /// <summary>
    /// The skin is applied before it is saved, so a failed save still leaves the new look in place
    /// for this session.
    /// </summary>
    private void KaraokeSkinChanged(KaraokeSkinOption skin)
    {
        if (_studioShuttingDown) return;
        ApplyKaraokeSkin(skin);
        if (!_storeReady) return;
        // Saves the Id of the re-resolved _karaokeSkin, not of the argument.
        try { _store.SetSetting(KaraokeSkinSettingKey, _karaokeSkin.Id); }
        catch { StatusText.Text = "The karaoke skin changed, but the choice could not be saved."; }
    }

    private void ApplyKaraokeSkin(KaraokeSkinOption skin)
    {
        // Re-resolved through FromId, so _karaokeSkin takes the same form as a skin loaded from
        // the store, and the equality checks in ApplyKaraokeHeaderSkin compare like with like.
        _karaokeSkin = KaraokeSkinOption.FromId(skin.Id);
        KaraokeHost.SetSkin(_karaokeSkin);
        // The sound studio window may not be open, so it is skinned only when it exists.
        _soundStudioWindow?.SetSkin(_karaokeSkin);
        // The header is restyled only in karaoke mode. Entering karaoke mode calls
        // ApplyKaraokeHeaderSkin itself.
        if (_currentMode == HostMode.Karaoke) ApplyKaraokeHeaderSkin();
    }

    /// <summary>
    /// Restyles the window background and header for the current skin. StudioLight gets its own
    /// text and muted brushes; other skins use the shared theme resources.
    /// </summary>
    private void ApplyKaraokeHeaderSkin()
    {
        var accent = KaraokeSkinPalette.BrushFor(_karaokeSkin, "#C0F04D");
        var onAccent = KaraokeSkinPalette.BrushFor(_karaokeSkin, "#172007");
        Background = KaraokeSkinPalette.BrushFor(_karaokeSkin, "#0C1011");
        bool lightMode = _karaokeSkin == KaraokeSkinOption.StudioLight;
        ProductNameText.Foreground = lightMode ? KaraokeSkinPalette.BrushFor(_karaokeSkin, "#F0F4ED") : (Brush)FindResource("TextBrush");
        var muted = lightMode ? KaraokeSkinPalette.BrushFor(_karaokeSkin, "#A9B2A6") : (Brush)FindResource("MutedBrush");
        StatusText.Foreground = muted;
        PoweredByText.Foreground = muted;
        ProductBrandBadge.Background = Brushes.Transparent;
        ProductBrandGlyph.Foreground = onAccent;
        ProductTagline.Foreground = accent;
        KaraokeModeButton.Background = _karaokeSkin == KaraokeSkinOption.MediaCentre ? (Brush)FindResource("CentreAccent") : accent;
        KaraokeModeButton.Foreground = onAccent;
        // Replaces the plain string content set in ApplyKaraokeHostMode, so the label carries the
        // skin's foreground and weight explicitly.
        KaraokeModeButton.Content = new TextBlock { Text = "KARAOKE MODE", Foreground = onAccent, FontWeight = FontWeights.SemiBold };
    }

    /// <summary>
    /// Raised by the licence button; whatever subscribes handles the licence screen.
    /// </summary>
    internal event Action? LicenceManagementRequested;

    /// <summary>
    /// The button is disabled when the session does not allow the application to be used, and its
    /// label and tooltip differ for an active trial.
    /// </summary>
    internal void SetLicencePresentation(LicenceSessionResult state)
    {
        LicenceButton.IsEnabled = state.CanUseApplication;
        LicenceButton.Content = state.Status == LicenceSessionStatus.TrialActive ? "TRIAL · LICENCE" : "LICENCE";
        LicenceButton.ToolTip = state.Status == LicenceSessionStatus.TrialActive
            ? "View your trial or activate a purchase without waiting for the trial to end"
            : "View this computer’s paid licence";
    }

    private void LicenceButton_Click(object sender, RoutedEventArgs e) => LicenceManagementRequested?.Invoke();
}
