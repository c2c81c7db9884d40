/*
 * Builds a LibVLC Media for a catalogue item after checking that its file exists and, for karaoke
 * items, that the companion CDG file exists too. It can then disable audio or video and attaches
 * any companion file that is present as a slave input.
 */
using EvvaDex.Core.Media;
using LibVLCSharp.Shared;

namespace EvvaDex.App;

internal static class LibVlcMediaFactory
{
    public static Media Create(LibVLC libVlc, MediaItem item, bool disableAudio = false, bool disableVideo = false)
    {
        ArgumentNullException.ThrowIfNull(libVlc);
        ArgumentNullException.ThrowIfNull(item);

        if (!File.Exists(item.FilePath))
            throw new FileNotFoundException("The media file is missing.", item.FilePath);

        if (item.Kind == MediaKind.Karaoke && (!item.HasCompanionFile || !File.Exists(item.CompanionFilePath)))
            throw new FileNotFoundException("The matching CDG graphics file is missing.", item.CompanionFilePath);

        var media = new Media(libVlc, new Uri(item.FilePath));
        if (disableAudio)
            media.AddOption(":no-audio");
        if (disableVideo)
            media.AddOption(":no-video");
        if (item.HasCompanionFile && File.Exists(item.CompanionFilePath))
        {
            var slaveUri = new Uri(item.CompanionFilePath);

            const uint mediaSlavePriority = 4;
            // If AddSlave reports failure, the companion file is passed instead as an input-slave
            // option using its absolute URI.
            if (!media.AddSlave(MediaSlaveType.Subtitle, mediaSlavePriority, slaveUri))
                media.AddOption($":input-slave={slaveUri.AbsoluteUri}");
        }

        return media;
    }
}
