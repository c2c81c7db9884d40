/*
 * Holds what the quick-setup flow shows about the library and audio outputs. It also decides when
 * that flow is offered and gives first-song instructions for each host mode.
 */
namespace EvvaDex.App;

public sealed record QuickSetupSnapshot(int Folders, int Music, int Videos, int Karaoke,
    IReadOnlyList<AudioDeviceOption> Outputs, string SelectedOutput, bool AudioReady)
{
    /// <summary>
    /// Folders is a count of locations, not items, so it is left out of this sum.
    /// </summary>
    public int AvailableItems => Music + Videos + Karaoke;
    public string LibrarySummary => $"{Music:N0} music tracks  •  {Videos:N0} videos  •  {Karaoke:N0} karaoke songs";
}

public static class QuickSetupState
{
    public const string SettingKey = "quick-setup-v1";
    /// <summary>
    /// True only when no outcome is recorded and there are no saved folders, catalogue items or
    /// queue items.
    /// </summary>
    public static bool ShouldOffer(string outcome, int savedFolders, int catalogueItems, int queueItems) =>
        string.IsNullOrWhiteSpace(outcome) && savedFolders == 0 && catalogueItems == 0 && queueItems == 0;

    /// <summary>
    /// Any mode other than Jukebox or Karaoke gets the general music and video text.
    /// </summary>
    public static string FirstSongHelp(HostMode mode) => mode switch
    {
        HostMode.Jukebox => "Click a record once to add it to your selections, then press Play. You can also browse albums or save the queue as a playlist.",
        HostMode.Karaoke => "Choose a karaoke song, press Add to rotation, then Start next song. Singer names are optional. Open stage sends the lyrics to your audience display.",
        _ => "Choose a music track or video, then press Play selected. Add to queue builds a waiting list. While a video plays, Full screen gives you the TV-style view.",
    };
}
