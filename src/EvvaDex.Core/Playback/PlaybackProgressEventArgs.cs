/*
 * Carries a playback position and a total duration, both in milliseconds, as event data.
 */
namespace EvvaDex.Core.Playback;

public sealed class PlaybackProgressEventArgs(
    long positionMilliseconds,
    long durationMilliseconds) : EventArgs
{
    public long PositionMilliseconds { get; } = positionMilliseconds;

    public long DurationMilliseconds { get; } = durationMilliseconds;
}
