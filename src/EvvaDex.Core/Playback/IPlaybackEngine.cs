/*
 * Disposable player contract for loading a MediaItem and then playing, pausing or stopping it.
 * Events report progress and state changes, and the position and volume can be set as well as
 * read.
 */
using EvvaDex.Core.Media;

namespace EvvaDex.Core.Playback;

public interface IPlaybackEngine : IDisposable
{
	event EventHandler<PlaybackProgressEventArgs>? ProgressChanged;

	event EventHandler<PlaybackState>? StateChanged;

	PlaybackState State { get; }

	long DurationMilliseconds { get; }

	long PositionMilliseconds { get; set; }

	int Volume { get; set; }

	void Load(MediaItem item);

	void Play();

	void Pause();

	void Stop();
}
