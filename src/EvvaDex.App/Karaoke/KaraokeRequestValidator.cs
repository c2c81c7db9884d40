/*
 * Throws on a null item, answers NotKaraoke for any non-karaoke kind and Valid otherwise.
 */
using EvvaDex.Core.Media;

namespace EvvaDex.App;

public static class KaraokeRequestValidator
{
    public static KaraokeRequestValidation Validate(MediaItem item, string singerName)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.Kind != MediaKind.Karaoke)
            return KaraokeRequestValidation.NotKaraoke;

        return KaraokeRequestValidation.Valid;
    }
}
