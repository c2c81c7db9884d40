namespace EvvaDex.App;

public readonly record struct NeonColumnLayout(double BrowseWidth, double CentreWidth, double QueueWidth);

/// <summary>
/// Column widths of the Neon Midnight jukebox. The browse and queue columns grow and shrink
/// with the skin's scale; the centre cabinet takes the rest and always keeps at least half of
/// the width.
/// </summary>
public static class NeonResponsiveLayoutCalculator
{
    // The content area of the 1672 x 941 skin design, below its header.
    private const double BaseWidth = 1650d;
    private const double BaseHeight = 840d;
    private const double BrowseBaseWidth = 290d;
    private const double QueueBaseWidth = 330d;
    private const double MaximumSideShare = 0.5d;

    public static NeonColumnLayout Calculate(double width, double height)
    {
        // A width or height that is unusable gives zero-width columns.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            return default;

        // The scale stays between 0.78 and 1.28 however small or large the window is.
        var scale = Math.Clamp(Math.Min(width / BaseWidth, height / BaseHeight), 0.78d, 1.28d);
        // Example: width 800, height 840 gives scale 0.78. The sides would take 620 × 0.78 =
        // 483.6, more than half of 800, so fit = 400 / 483.6 ≈ 0.83. That gives browse ≈ 187,
        // queue ≈ 213 and centre 400.
        var fit = Math.Min(1d, width * MaximumSideShare / ((BrowseBaseWidth + QueueBaseWidth) * scale));
        var browse = BrowseBaseWidth * scale * fit;
        var queue = QueueBaseWidth * scale * fit;
        return new NeonColumnLayout(browse, width - browse - queue, queue);
    }
}
