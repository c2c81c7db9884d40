/*
 * Builds small media folders on disk with TempFolder, writes real tags into generated WAV files
 * through TagLib, then runs FileSystemMediaCatalogueScanner over them and checks the items it
 * returns. The scanner always gets an AtlAudioMetadataReader whose cache folder sits under the
 * temporary root, so pictures taken out of tags are removed with that folder. Separate checks
 * cover karaoke pairing, the order in which artwork is chosen, unreadable files, a missing root
 * and classification by extension.
 */
using System.Text;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;

namespace EvvaDex.Tests;

public sealed class CatalogueTests
{
    /// <summary>
    /// Ten bytes used as an embedded picture; the artwork test only checks that the cache file
    /// holds exactly these bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0];

    [Fact]
    public void ScanPairsKaraokeReadsTagsPicksFolderArtworkAndSkipsOtherFiles()
    {
        using var temp = new TempFolder();
        var mp3 = temp.File("Karaoke/Song A.mp3");
        var cdg = temp.File("Karaoke/Song A.cdg");
        // A .cdg with no .mp3 of the same name must not produce an item, which is part of why the
        // count below is three.
        temp.File("Karaoke/Lonely.cdg");
        var wav = temp.File("Album/01 track.wav", Wav());
        Tag(wav, tag =>
        {
            tag.Title = "Tagged One";
            tag.Performers = ["Ann"];
            tag.Album = "Blue";
            tag.AlbumArtists = ["Ann Band"];
            tag.Genres = ["Rock", "Pop"];
            tag.Track = 3;
            tag.Disc = 2;
            tag.Year = 1999;
        });
        // With both cover.jpg and folder.png in the folder, the assertion expects cover.jpg as the
        // track's artwork.
        var cover = temp.File("Album/cover.jpg");
        temp.File("Album/folder.png");
        temp.File("Album/notes.txt");
        var clip = temp.File("Clip.mp4");

        var items = Scanner(temp).Scan(temp.Root);

        // Three items: the paired karaoke song, the tagged WAV and the MP4; the images, notes.txt
        // and the lone .cdg are left out.
        Assert.Equal(3, items.Count);
        var karaoke = Assert.Single(items, item => item.Kind == MediaKind.Karaoke);
        // The .mp3 and .cdg sharing a base name become one Karaoke item, titled with that base
        // name.
        Assert.Equal((mp3, cdg, "Song A", "MP3+G"), (karaoke.FilePath, karaoke.CompanionFilePath, karaoke.Title, karaoke.Format));
        var audio = Assert.Single(items, item => item.Kind == MediaKind.Audio);
        Assert.Equal(wav, audio.FilePath);
        // Several tagged genres are expected joined by a semicolon and a space, so Rock and Pop
        // give "Rock; Pop".
        Assert.Equal(
            ("Tagged One", "Ann", "Blue", "Ann Band", "Rock; Pop", 3, 2, 1999, cover, true),
            (audio.TaggedTitle, audio.Artist, audio.AlbumTitle, audio.AlbumArtist, audio.Genre,
                audio.TrackNumber, audio.DiscNumber, audio.Year, audio.ArtworkPath, audio.MetadataReadSucceeded));
        Assert.Equal(clip, Assert.Single(items, item => item.Kind == MediaKind.Video).FilePath);
    }

    [Fact]
    public void ArtworkPrefersEmbeddedPictureThenSiblingImageThenFolderImage()
    {
        using var temp = new TempFolder();
        var embedded = temp.File("A/embedded.wav", Wav());
        Tag(embedded, tag => tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(Png)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" }]);
        temp.File("A/sibling.wav", Wav());
        var siblingArt = temp.File("A/sibling.png");
        temp.File("A/front.jpg");
        temp.File("A/folder.jpg");
        temp.File("A/plain.wav", Wav());

        // Only folder A is scanned, so the cache folder under the root is not picked up; titles
        // here come from file names, because no title tags are written.
        var art = Scanner(temp).Scan(Path.Combine(temp.Root, "A")).ToDictionary(item => item.Title, item => item.ArtworkPath);

        // A picture embedded in the tag wins and is written to a .png file inside the cache
        // folder.
        Assert.StartsWith(Path.Combine(temp.Root, "cache"), art["embedded"]);
        Assert.EndsWith(".png", art["embedded"]);
        Assert.Equal(Png, File.ReadAllBytes(art["embedded"]!));
        // Without an embedded picture, an image named after the track wins over the folder-wide
        // images.
        Assert.Equal(siblingArt, art["sibling"]);
        // With front.jpg and folder.jpg both present and nothing better, folder.jpg is expected.
        Assert.Equal(Path.Combine(temp.Root, "A", "folder.jpg"), art["plain"]);
    }

    [Fact]
    public void UnreadableAudioIsListedWithFailedMetadataAndMissingRootThrows()
    {
        using var temp = new TempFolder();
        temp.File("broken.flac", Encoding.ASCII.GetBytes("not audio at all"));

        var item = Assert.Single(Scanner(temp).Scan(temp.Root));

        // A file that cannot be parsed is still listed as audio by its extension and titled from
        // its file name, with the failure recorded in the item rather than thrown.
        Assert.Equal(("broken", MediaKind.Audio, false, null), (item.Title, item.Kind, item.MetadataReadSucceeded, item.Artist));
        Assert.Throws<DirectoryNotFoundException>(() => Scanner(temp).Scan(Path.Combine(temp.Root, "absent")));
    }

    [Theory]
    [InlineData("song.MP3", true, MediaKind.Audio)]
    [InlineData("movie.mkv", true, MediaKind.Video)]
    [InlineData("lyrics.cdg", false, MediaKind.Audio)]
    public void ClassifierSortsByExtension(string path, bool known, MediaKind expected)
    {
        Assert.Equal(known, MediaClassifier.TryClassify(path, out var kind));
        // When classification fails, the out value is expected to read Audio.
        Assert.Equal(expected, kind);
    }

    private static FileSystemMediaCatalogueScanner Scanner(TempFolder temp)
        => new(new AtlAudioMetadataReader(Path.Combine(temp.Root, "cache")));

    private static void Tag(string path, Action<TagLib.Tag> write)
    {
        using var file = TagLib.File.Create(path);
        write(file.Tag);
        // Save has to run before the scanner opens the file, or the written tags would not be on
        // disk.
        file.Save();
    }

    // A valid PCM WAV of 100 silent 8-bit mono samples.
    private static byte[] Wav()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The RIFF size counts everything after its own field: 4 bytes for WAVE, 24 for the fmt
        // chunk with its header, 8 for the data header, 36 in all, plus the 100 sample bytes.
        writer.Write("RIFF"u8); writer.Write(36 + 100); writer.Write("WAVEfmt "u8);
        // fmt chunk: 16 bytes long, format 1 (PCM), one channel, 8000 samples a second, and a byte
        // rate of 8000 because each sample is one byte.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000);
        // Block align 1 and 8 bits per sample, then the data chunk header giving 100 bytes.
        writer.Write((short)1); writer.Write((short)8); writer.Write("data"u8); writer.Write(100);
        writer.Write(Enumerable.Repeat((byte)128, 100).ToArray());
        return stream.ToArray();
    }
}
