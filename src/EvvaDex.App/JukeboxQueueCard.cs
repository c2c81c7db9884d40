/*
 * Wraps a queue entry, its display position and its artwork path for the view, passing through the
 * entry's identity, singer and media details. The artwork image starts out empty and is supplied
 * later through SetArtwork. Setting it raises change notifications for both ArtworkImage and
 * HasArtwork, so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.App;

/// <summary>
/// View-facing queue item. It keeps queue identity, order, singer assignment,
/// and media metadata together while artwork loads independently.
/// </summary>
public sealed class JukeboxQueueCard : IJukeboxArtworkCard, INotifyPropertyChanged
{
    private BitmapSource? _artworkImage;

    public JukeboxQueueCard(QueueEntry entry, int position, string? artworkPath)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Position = position;
        ArtworkPath = artworkPath;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public QueueEntry Entry { get; }

    public Guid Id => Entry.Id;

    public int Position { get; }

    public MediaItem Media => Entry.Media;

    public string? SingerName => Entry.SingerName;

    public string? SingerDisplay => Entry.SingerDisplay;

    public string Title => Entry.Media.Title;

    /// <summary>
    /// A blank artist is shown as "Unknown artist", and any other artist is trimmed.
    /// </summary>
    public string Artist =>
        string.IsNullOrWhiteSpace(Entry.Media.Artist)
            ? "Unknown artist"
            : Entry.Media.Artist.Trim();

    public string Format => Entry.Media.Format;

    public string? ArtworkPath { get; }

    public BitmapSource? ArtworkImage
    {
        get => _artworkImage;
        private set
        {
            // Setting the same bitmap instance again raises no notifications.
            if (ReferenceEquals(_artworkImage, value))
            {
                return;
            }

            _artworkImage = value;
            PropertyChanged?.Invoke(this, new(nameof(ArtworkImage)));
            // HasArtwork is computed from ArtworkImage, so its change is announced here as well.
            PropertyChanged?.Invoke(this, new(nameof(HasArtwork)));
        }
    }

    public bool HasArtwork => ArtworkImage is not null;

    public void SetArtwork(BitmapSource artwork)
    {
        ArtworkImage = artwork;
    }
}
