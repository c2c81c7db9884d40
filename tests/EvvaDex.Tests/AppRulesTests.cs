/*
 * Exercises the App layer's pure rules with small in-memory catalogues and queues: karaoke and
 * media library filtering, queue row labels, request validation, quick-setup gating, key and tempo
 * limits, jukebox panel text, lighting and beat mapping, and IPTV buffer options. Titles use the
 * Artist - Title form, which the karaoke and jukebox code splits into artist and title.
 */
using EvvaDex.App;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.Tests;

public sealed class AppRulesTests
{
    /// <summary>
    /// The file path is the title plus the extension, which the extension search at the end of the
    /// library filter test relies on.
    /// </summary>
    private static MediaItem Item(string title, MediaKind kind, bool available = true, string extension = "mp3")
        => new(title, title + "." + extension, kind, IsAvailable: available);

    /// <summary>
    /// Uses a fixed epoch timestamp and a fresh id; the singer may be null.
    /// </summary>
    private static QueueEntry Entry(MediaItem media, string? singer)
        => new(Guid.NewGuid(), media, singer, DateTimeOffset.UnixEpoch);

    [Fact]
    public void KaraokeSongFilterKeepsAvailableKaraokeMatchingArtistAndTitle()
    {
        MediaItem[] catalogue =
        [
            Item("Queen - We Will Rock You", MediaKind.Karaoke),
            Item("ABBA - Waterloo", MediaKind.Karaoke),
            Item("Queen - Bohemian Rhapsody", MediaKind.Karaoke),
            Item("Queen - Somebody to Love", MediaKind.Karaoke, available: false),
            Item("Queen - Innuendo", MediaKind.Audio),
        ];

        // The second and third arguments filter by artist and title; missing items are hidden by
        // default.
        var queen = KaraokeHostCatalogue.Filter(catalogue, "queen", "");
        var rock = KaraokeHostCatalogue.Filter(catalogue, "queen", "rock");
        var withMissing = KaraokeHostCatalogue.Filter(catalogue, "queen", "", hideMissing: false);

        // Only available karaoke entries count, sorted by title; the audio Innuendo never appears,
        // even when missing items are shown.
        Assert.Equal(["Bohemian Rhapsody", "We Will Rock You"], queen.Select(row => row.Title));
        Assert.All(queen, row => Assert.Equal("Queen", row.Artist));
        Assert.Equal("We Will Rock You", Assert.Single(rock).Title);
        // Showing missing items adds the unavailable Somebody to Love, giving three.
        Assert.Equal(3, withMissing.Count);
    }

    [Fact]
    public void KaraokeRotationRowsNumberTheQueueAndLabelSingers()
    {
        var rows = KaraokeHostCatalogue.QueueRows(
        [
            Entry(Item("ABBA - Waterloo", MediaKind.Karaoke), "  Ann "),
            Entry(Item("Queen - Innuendo", MediaKind.Karaoke), null),
            Entry(Item("Blur - Song 2", MediaKind.Audio), "Bob"),
        ]);

        Assert.Equal([1, 2, 3], rows.Select(row => row.Number));
        // Singer names are trimmed, a null singer gets a placeholder, and non-karaoke entries show
        // Music whatever the singer.
        Assert.Equal(["Ann", "No singer assigned", "Music"], rows.Select(row => row.Singer));
        Assert.Equal([true, true, false], rows.Select(row => row.IsKaraoke));
        // The artist prefix is stripped from the title.
        Assert.Equal("Waterloo", rows[0].Title);
    }

    [Fact]
    public void KaraokeRequestsAcceptOnlyKaraokeMedia()
    {
        // An empty singer name does not make a karaoke request invalid; the media kind decides.
        Assert.Equal(KaraokeRequestValidation.Valid, KaraokeRequestValidator.Validate(Item("A - B", MediaKind.Karaoke), ""));
        Assert.Equal(KaraokeRequestValidation.NotKaraoke, KaraokeRequestValidator.Validate(Item("A - B", MediaKind.Video), "Ann"));
    }

    [Fact]
    public void MediaLibraryFilterHidesKaraokeAndMissingThenFiltersAndSorts()
    {
        MediaItem[] catalogue =
        [
            Item("Zed - Alpha", MediaKind.Audio),
            Item("Abba - Beta", MediaKind.Audio),
            Item("Band - Clip", MediaKind.Video, extension: "mp4"),
            Item("Kara - Oke", MediaKind.Karaoke),
            Item("Lost - Track", MediaKind.Audio, available: false),
        ];

        // The defaults drop karaoke and missing items, leaving three in the asserted order.
        Assert.Equal(["Zed - Alpha", "Band - Clip", "Abba - Beta"], MediaPlayerCatalogue.Filter(catalogue).Select(m => m.Title));
        // Music selects the audio items, and sorting by artist puts Abba first.
        Assert.Equal(["Abba - Beta", "Zed - Alpha"], MediaPlayerCatalogue.Filter(catalogue, kind: "Music", sort: "artist").Select(m => m.Title));
        Assert.Equal("Band - Clip", Assert.Single(MediaPlayerCatalogue.Filter(catalogue, kind: "video")).Title);
        // The search is split into words, since zed alp is not a substring of Zed - Alpha yet
        // still matches it.
        Assert.Equal("Zed - Alpha", Assert.Single(MediaPlayerCatalogue.Filter(catalogue, search: "zed alp")).Title);
        // Showing missing items adds Lost - Track, while karaoke stays hidden.
        Assert.Equal(4, MediaPlayerCatalogue.Filter(catalogue, showMissing: true).Count);
    }

    [Fact]
    public void StandardLibraryFilterAppliesMissingThenModeOrKindThenSearch()
    {
        MediaItem[] items =
        [
            Item("Song", MediaKind.Karaoke),
            Item("Gone", MediaKind.Karaoke, available: false),
            Item("Film", MediaKind.Video, extension: "mkv"),
            Item("Tune", MediaKind.Audio),
        ];

        // Karaoke mode keeps only karaoke and ignores the Video kind; missing items stay hidden
        // unless asked for.
        Assert.Equal(["Song"], StandardLibraryCatalogueFilter.Apply(items, HostMode.Karaoke, false, null, MediaKind.Video).Select(i => i.Title));
        // A whitespace-only search is treated as no search.
        Assert.Equal(["Song", "Gone"], StandardLibraryCatalogueFilter.Apply(items, HostMode.Karaoke, true, " ", null).Select(i => i.Title));
        Assert.Equal(["Film"], StandardLibraryCatalogueFilter.Apply(items, HostMode.MediaPlayer, false, null, MediaKind.Video).Select(i => i.Title));
        // Search also matches the file extension, case-insensitively.
        Assert.Equal(["Film"], StandardLibraryCatalogueFilter.Apply(items, HostMode.Jukebox, false, ".MKV", null).Select(i => i.Title));
    }

    [Fact]
    public void QuickSetupIsOfferedOnlyToAnEmptyUndecidedInstall()
    {
        // The arguments are a setup decision and three counts; an empty decision with every count
        // zero is the only case shown that offers setup.
        Assert.True(QuickSetupState.ShouldOffer("", 0, 0, 0));
        Assert.False(QuickSetupState.ShouldOffer("later", 0, 0, 0));
        Assert.False(QuickSetupState.ShouldOffer("", 1, 0, 0));
        Assert.False(QuickSetupState.ShouldOffer("", 0, 0, 2));
        Assert.NotEqual(QuickSetupState.FirstSongHelp(HostMode.Karaoke), QuickSetupState.FirstSongHelp(HostMode.Radio));
    }

    [Fact]
    public void KaraokeKeyAndTempoStayWithinTheirLimits()
    {
        var settings = new KaraokePlaybackSettings(9, 150);
        // Construction clamps the key to 6 semitones and the tempo to 120.
        Assert.Equal((6, 120), (settings.KeySemitones, settings.TempoPercent));

        // Even int.MinValue clamps to -6, and the tempo floors at 80.
        settings = settings.AdjustKey(int.MinValue).AdjustTempo(-100);
        Assert.Equal((-6, 80, "-6"), (settings.KeySemitones, settings.TempoPercent, settings.KeyLabel));

        settings = settings.Reset().AdjustKey(2);
        Assert.Equal("+2", settings.KeyLabel);
        // After Reset the tempo rate is 1, and the key label carries an explicit plus sign.
        Assert.Equal(1f, settings.TempoRate);
    }

    [Fact]
    public void JukeboxPanelDescribesTheCurrentRecord()
    {
        var record = Item("Blur - Song 2", MediaKind.Audio);

        // The third argument marks playback as running, and the optional last argument resolves
        // artwork for the current record.
        var stopped = JukeboxPlaybackPanelPresenter.Create(record, [], false, false, false, false);
        var playing = JukeboxPlaybackPanelPresenter.Create(record, [], true, false, false, false, _ => "art.jpg");
        var idle = JukeboxPlaybackPanelPresenter.Create(null, [], false, false, false, false);

        // A stopped record moves its title into the artist line with a restart hint.
        Assert.Equal(("PLAYBACK STOPPED", "Song 2 IS READY TO RESTART", "PLAY"), (stopped.CurrentTitle, stopped.CurrentArtist, stopped.PlayButtonText));
        Assert.Equal(("Song 2", "Blur", "art.jpg", "PAUSE"), (playing.CurrentTitle, playing.CurrentArtist, playing.CurrentArtworkPath, playing.PlayButtonText));
        Assert.Equal(("NOTHING PLAYING", "NO FURTHER SELECTIONS"), (idle.CurrentTitle, idle.NextTitle));
        // With nothing current and an empty queue, the controls are disabled.
        Assert.False(idle.CanUsePlaybackControls);
    }

    [Fact]
    public void JukeboxPanelDescribesWhatComesNext()
    {
        QueueEntry[] queue = [Entry(Item("Pulp - Disco 2000", MediaKind.Audio, available: false), null), Entry(Item("Blur - Song 2", MediaKind.Audio), null)];

        var next = JukeboxPlaybackPanelPresenter.Create(null, queue, false, true, false, false);
        var shuffled = JukeboxPlaybackPanelPresenter.Create(null, queue, false, false, true, false);
        var editing = JukeboxPlaybackPanelPresenter.Create(null, queue, false, false, false, true);

        // The head of the queue is described even when unavailable, flagged in the artist line.
        Assert.Equal(("Disco 2000", "Pulp — UNAVAILABLE"), (next.NextTitle, next.NextArtist));
        Assert.True(next.CanUsePlaybackControls);
        // Shuffle replaces the next title with a count of the queued selections.
        Assert.Equal("RANDOM FROM 2 SELECTIONS", shuffled.NextTitle);
        Assert.Equal("PLAYLIST EDITOR ACTIVE", editing.NextTitle);
        // The editor flag overrides the next text and disables the controls.
        Assert.False(editing.CanUsePlaybackControls);
    }

    [Fact]
    public void ChaseStagesStayDarkWithoutSignalAndLightWithFullEnergy()
    {
        // A NaN energy and an infinite speed yield no visible activity.
        Assert.False(JukeboxChaseStageMapper.Create(new JukeboxLightingFrame(double.NaN, 0, false, double.PositiveInfinity, 0)).HasVisibleActivity);

        var full = JukeboxChaseStageMapper.Create(new JukeboxLightingFrame(1, 1, true, 2.5, 1));
        // Full input lights all six stages to between 0.5 and 1.
        Assert.All([full.Stage0, full.Stage1, full.Stage2, full.Stage3, full.Stage4, full.Stage5], stage => Assert.InRange(stage, 0.5, 1));
    }

    [Fact]
    public void BeatEngineFiresOnceForAHitAndNeverWhenNotReacting()
    {
        var engine = new JukeboxBeatChaseEngine();
        var step = TimeSpan.FromMilliseconds(50);

        Assert.True(engine.Step(0.9, true, step).BeatTriggered);
        // A sustained level does not retrigger, so a hit gives one beat.
        Assert.False(engine.Step(0.9, true, step).BeatTriggered);
        // A zero time step leaves the frame unchanged.
        Assert.Equal(engine.Frame, engine.Step(0.9, true, TimeSpan.Zero));

        engine.Reset();
        var muted = engine.Step(0.9, false, step);
        // Not reacting after Reset gives no beat, zero energy and zero speed.
        Assert.Equal((false, 0d, 0d), (muted.BeatTriggered, muted.Energy, muted.ChaseSpeed));
    }

    [Fact]
    public void IptvNetworkBufferUsesKnownChoicesAndSkipsFiles()
    {
        // 7 is not a listed choice and gives 10000; 30 maps directly to 30000.
        Assert.Equal(":network-caching=10000", IptvNetworkBuffer.Option(new Uri("http://127.0.0.1/live.ts"), 7));
        Assert.Equal(":network-caching=30000", IptvNetworkBuffer.Option(new Uri("http://127.0.0.1/live.ts"), 30));
        // A file URI gets no network-caching option.
        Assert.Null(IptvNetworkBuffer.Option(new Uri(Path.Combine(Path.GetTempPath(), "clip.ts")), 30));
        // TimeoutMilliseconds gives 25000 for 5 and 45000 for 30.
        Assert.Equal((25000, 45000), (IptvNetworkBuffer.TimeoutMilliseconds(5), IptvNetworkBuffer.TimeoutMilliseconds(30)));
    }
}
