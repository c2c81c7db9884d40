/*
 * The top-level modes the host can run in, each with a fixed numeric value.
 */
namespace EvvaDex.App;

public enum HostMode
{
    MediaPlayer = 0,
    Jukebox = 1,
    Karaoke = 2,
    Iptv = 3,
    Radio = 4,
    Podcasts = 5
}
