using System.Windows;

namespace EvvaDex.App;

/// <summary>
/// Polls the native cursor for the full-screen controls, because the video window swallows
/// WPF mouse moves: true when the cursor moved since the last poll and lies inside the element.
/// </summary>
internal sealed class FullscreenPointerProbe
{
    private System.Drawing.Point? _last;

    public void Reset() => _last = null;

    public bool MovedInside(FrameworkElement element)
    {
        var position = System.Windows.Forms.Cursor.Position;
        // The first poll after Reset only records the position, so it never counts as a move.
        var moved = _last is { } last && last != position;
        _last = position;
        // PointToScreen needs the element to be connected to a presentation source.
        if (!moved || PresentationSource.FromVisual(element) is null)
        {
            return false;
        }

        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        // Both sides are screen pixels. The right and bottom edges are exclusive.
        return position.X >= topLeft.X && position.X < bottomRight.X &&
            position.Y >= topLeft.Y && position.Y < bottomRight.Y;
    }
}
