/*
 * Jukebox browsing choice between songs and albums, with explicit values.
 */
namespace EvvaDex.App;

public enum JukeboxBrowseMode
{
    Songs = 0,
    Albums = 1
}
