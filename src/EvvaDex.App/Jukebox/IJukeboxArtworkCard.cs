/*
 * A card exposing an artwork path and image, with a setter for the bitmap.
 */
using System.Windows.Media.Imaging;

namespace EvvaDex.App;

public interface IJukeboxArtworkCard
{
    string ArtworkPath { get; }
    BitmapSource ArtworkImage { get; }
    void SetArtwork(BitmapSource artwork);
}
