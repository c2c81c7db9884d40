namespace EvvaDex.App;

/// <summary>
/// Where IPTV video goes. A double-click on a channel fills the main screen unless the video is
/// already on another screen; a new channel keeps the current place, and a lost external screen
/// falls back to the main screen.
/// </summary>
internal static class IptvPresentationPolicy
{
    /// <summary>
    /// A double-click never pulls video back from another screen. Preview and main full screen both
    /// go to main full screen.
    /// </summary>
    internal static IptvPresentationMode OnDoubleClick(IptvPresentationMode mode)
        => mode == IptvPresentationMode.External ? mode : IptvPresentationMode.PrimaryFullscreen;

    /// <summary>
    /// Only the external screen disappearing changes the mode. Every other mode is kept as it is.
    /// </summary>
    internal static IptvPresentationMode OnChannel(bool hasExternal, IptvPresentationMode mode)
        => mode == IptvPresentationMode.External && !hasExternal ? IptvPresentationMode.PrimaryFullscreen : mode;
}
