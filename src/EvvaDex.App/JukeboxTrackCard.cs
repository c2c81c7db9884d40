/*
 * Wraps a media item as a jukebox card, picking artist and title from tags or from text parsed out
 * of the title. Placeholder colours and an icon are chosen from a hash of the file path, and
 * bitmaps arrive later through SetArtwork, which raises change notifications.
 */
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace EvvaDex.App;

public sealed class JukeboxTrackCard : IJukeboxArtworkCard, INotifyPropertyChanged
{
    /// <summary>
    /// The three tables are indexed together by ArtworkIndex, which is reduced modulo this table's
    /// length, so the other two must be at least as long.
    /// </summary>
    private static readonly string[] ArtworkBackgrounds = ["#8E2016", "#0C5557", "#D7B06A", "#173D50", "#6A1A24", "#305C45", "#B84A22", "#25375A"];
    private static readonly string[] ArtworkAccents = ["#F6D38B", "#F2B85A", "#8A251C", "#F0D19A", "#E8B95F", "#F5DCA4", "#1A3C45", "#F0C36B"];
    private static readonly string[] ArtworkIcons = ["★", "♫", "45", "J", "✦", "♪", "66", "♦"];

    private BitmapSource? _artworkImage;

    public JukeboxTrackCard(MediaItem media, string selectionCode, string? artworkPath = null)
    {
        Media = media ?? throw new ArgumentNullException(nameof(media));
        SelectionCode = selectionCode ?? throw new ArgumentNullException(nameof(selectionCode));
        // A blank or whitespace override counts as absent, so the item's own artwork path is used.
        ArtworkPath = string.IsNullOrWhiteSpace(artworkPath) ? media.ArtworkPath : artworkPath;
        // Parsed once from the raw title to supply artist and song fallbacks when tags are empty.
        BrowseDetails = JukeboxBrowseText.Parse(media.Title);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MediaItem Media { get; }

    public string SelectionCode { get; }

    public string? ArtworkPath { get; }

    public BitmapSource? ArtworkImage
    {
        get => _artworkImage;
        private set
        {
            // Reference comparison: passing the same bitmap again raises no events.
            if (ReferenceEquals(_artworkImage, value))
            {
                return;
            }

            _artworkImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasArtwork));
        }
    }

    public bool HasArtwork => ArtworkImage is not null;

    private JukeboxBrowseDetails BrowseDetails { get; }

    public string Title => SongTitle;

    public string FileName => Media.FileName;

    public string BrowseText => JukeboxBrowseText.Parse(SongTitle).BrowseText;

    public char? BrowseInitial => JukeboxBrowseText.Parse(BrowseText).BrowseInitial;

    public string Artist => FirstUseful(Media.Artist, BrowseDetails.Artist);

    /// <summary>
    /// The tag title is used first, then the parsed song title, then the raw title; blank entries
    /// are skipped.
    /// </summary>
    public string SongTitle => FirstUseful(Media.TaggedTitle, BrowseDetails.SongTitle, Media.Title);

    public string Format => Media.Format;

    public string ArtworkBackground => ArtworkBackgrounds[ArtworkIndex];

    public string ArtworkAccent => ArtworkAccents[ArtworkIndex];

    public string ArtworkIcon => ArtworkIcons[ArtworkIndex];

    public void SetArtwork(BitmapSource? artwork) => ArtworkImage = artwork;

    private int ArtworkIndex
    {
        get
        {
            unchecked
            {
                // The same path always gives the same index, and upper-casing gives paths that
                // differ only in letter case the same colours.
                var hash = 2166136261;
                foreach (var character in Media.FilePath)
                {
                    hash ^= char.ToUpperInvariant(character);
                    hash *= 16777619;
                }

                return (int)(hash % (uint)ArtworkBackgrounds.Length);
            }
        }
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, trimmed, or an empty string
    /// when none is.
    /// </summary>
    private static string FirstUseful(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
