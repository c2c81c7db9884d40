/*
 * Player lifecycle states, from empty and loading through playing to ended or error.
 */
namespace EvvaDex.Core.Playback;

public enum PlaybackState
{
	Empty,
	Loading,
	Playing,
	Paused,
	Stopped,
	Ended,
	Error
}
