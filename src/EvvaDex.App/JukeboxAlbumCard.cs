/*
 * Wraps an album group as a bindable card whose display text is derived from the album on each
 * read, plus an artwork image that starts empty and is supplied later through SetArtwork.
 * Assigning a different image raises change notifications for both the image and HasArtwork, so
 * bound views refresh together.
 */
using EvvaDex.Core.Catalogue;

namespace EvvaDex.App;

public sealed class JukeboxAlbumCard : IJukeboxArtworkCard, System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.Imaging.BitmapSource? _artworkImage;

    public JukeboxAlbumCard(AlbumGroup album, string selectionCode, string? artworkPath)
    {
        Album = album ?? throw new ArgumentNullException(nameof(album));
        SelectionCode = selectionCode ?? throw new ArgumentNullException(nameof(selectionCode));
        ArtworkPath = artworkPath;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public AlbumGroup Album { get; }

    public string SelectionCode { get; }

    public string Title => Album.Title;

    public string Artist => Album.Artist;

    public string BrowseText => JukeboxBrowseText.Parse(Title).BrowseText;

    public string? ArtworkPath { get; }

    public System.Windows.Media.Imaging.BitmapSource? ArtworkImage
    {
        get => _artworkImage;
        private set
        {
            // The comparison is by reference, so setting the same bitmap instance again raises no
            // events, while a different instance with identical pixels still does.
            if (ReferenceEquals(_artworkImage, value))
            {
                return;
            }

            _artworkImage = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ArtworkImage)));
            // HasArtwork is computed from ArtworkImage and has no setter of its own, so it must be
            // announced here or bindings to it would go stale.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasArtwork)));
        }
    }

    public bool HasArtwork => ArtworkImage is not null;

    public string TrackSummary
    {
        get
        {
            // For example, TrackCount 12 with Year 1999 gives "12 TRACKS  •  1999", and TrackCount
            // 1 with no year gives "1 TRACK"; N0 adds group separators, so 1234 shows as "1,234"
            // in an English culture.
            var trackLabel = Album.TrackCount == 1 ? "TRACK" : "TRACKS";
            return Album.Year.HasValue
                ? $"{Album.TrackCount:N0} {trackLabel}  •  {Album.Year.Value}"
                : $"{Album.TrackCount:N0} {trackLabel}";
        }
    }

    /// <summary>
    /// This parses the already parsed BrowseText again rather than Title, so the initial is taken
    /// from the browse form of the title.
    /// </summary>
    public char? BrowseInitial => JukeboxBrowseText.Parse(BrowseText).BrowseInitial;

    public void SetArtwork(System.Windows.Media.Imaging.BitmapSource? artwork) => ArtworkImage = artwork;
}
