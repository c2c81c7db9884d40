// Stand-in for ATL (the z440.atl.core package), which is not served here: only the members that
// EvvaDex's AtlAudioMetadataReader calls, reading the tags through TagLibSharp.
namespace ATL;

public sealed class Track
{
    public Track(string path, bool loadFromStorage = true)
    {
        using var file = TagLib.File.Create(path);
        var tag = file.Tag;
        Title = tag.Title;
        Artist = tag.FirstPerformer;
        Album = tag.Album;
        AlbumArtist = tag.FirstAlbumArtist;
        Genre = tag.JoinedGenres;
        TrackNumber = (int)tag.Track;
        DiscNumber = (int)tag.Disc;
        Year = (int)tag.Year;
        // Every picture type other than a front cover becomes Generic in this stub, whereas ATL
        // keeps its other kinds, such as back cover, apart.
        EmbeddedPictures = tag.Pictures
            .Select(picture => new PictureInfo(
                picture.Type == TagLib.PictureType.FrontCover ? PictureInfo.PIC_TYPE.Front : PictureInfo.PIC_TYPE.Generic,
                picture.Data.Data))
            .ToArray();
    }

    public string? Title { get; }

    public string? Artist { get; }

    public string? Album { get; }

    public string? AlbumArtist { get; }

    public string? Genre { get; }

    public int? TrackNumber { get; }

    public int? DiscNumber { get; }

    public int? Year { get; }

    public IList<PictureInfo> EmbeddedPictures { get; }
}

public sealed class PictureInfo(PictureInfo.PIC_TYPE picType, byte[] pictureData)
{
    public enum PIC_TYPE
    {
        Generic,
        Front
    }

    public PIC_TYPE PicType { get; } = picType;

    public byte[] PictureData { get; } = pictureData;
}
