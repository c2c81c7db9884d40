/*
 * Holds the display fields of one media item for a library card. Title, artist and album are read
 * once from the catalogue description, and the other fields are read from the item on each access.
 * Artwork has two parts: a path fixed at construction, and a decoded image set later through
 * SetArtwork, which notifies both ArtworkImage and HasArtwork.
 */
using System;
using EvvaDex.Core.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace EvvaDex.App;

/// <summary>
/// Display description of one imported media file.
/// </summary>
public sealed class MediaLibraryCard : IJukeboxArtworkCard, INotifyPropertyChanged
{
    private BitmapSource? _artworkImage;

    public MediaLibraryCard(MediaItem media, string? artworkPath = null)
    {
        Media = media ?? throw new ArgumentNullException(nameof(media));
        var properties = MediaPlayerCatalogue.Describe(media);
        Title = properties.Title;
        Artist = properties.Artist;
        Album = properties.Album;
        // A null, empty or whitespace override falls back to the item's own artwork path.
        ArtworkPath = string.IsNullOrWhiteSpace(artworkPath) ? media.ArtworkPath : artworkPath;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MediaItem Media { get; }

    public string Title { get; }

    public string Artist { get; }

    public string Album { get; }

    public string FileName => Media.FileName;

    public string KindLabel => Media.Kind switch
    {
        MediaKind.Audio => "Music",
        MediaKind.Video => "Video",
        MediaKind.Karaoke => "Karaoke",
        _ => "Media"
    };

    public string Format => Media.Format;

    public bool IsAvailable => Media.IsAvailable;

    public string? ArtworkPath { get; }

    public BitmapSource? ArtworkImage => _artworkImage;

    public bool HasArtwork => _artworkImage is not null;

    public void SetArtwork(BitmapSource? artwork)
    {
        // Passing the same instance raises no notices, and passing null clears the image so
        // HasArtwork becomes false.
        if (ReferenceEquals(_artworkImage, artwork))
        {
            return;
        }

        _artworkImage = artwork;
        OnPropertyChanged(nameof(ArtworkImage));
        OnPropertyChanged(nameof(HasArtwork));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
