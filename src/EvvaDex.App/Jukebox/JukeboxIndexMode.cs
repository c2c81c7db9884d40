/*
 * Jukebox index orderings: alphabetical, by genre or by playlists, numerically fixed.
 */
namespace EvvaDex.App;

public enum JukeboxIndexMode
{
    Alphabetical = 0,
    Genre = 1,
    Playlists = 2
}
