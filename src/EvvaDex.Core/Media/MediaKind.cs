/*
 * Three kinds of media item: audio, video and karaoke.
 */
namespace EvvaDex.Core.Media;

public enum MediaKind
{
	Audio,
	Video,
	Karaoke
}
