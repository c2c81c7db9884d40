/*
 * Immutable record holding browse text, optional initial, artist and song title.
 */
namespace EvvaDex.Core.Catalogue;

public sealed record JukeboxBrowseDetails(
    string BrowseText,
    char? BrowseInitial,
    string Artist,
    string SongTitle);
