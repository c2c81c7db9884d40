namespace EvvaDex.App;

/// <summary>
/// Card width and page size of the Neon Midnight carousel. A card keeps the paging bar's height
/// in proportion; as many whole cards as fit are shown (three to seven) and they share the width.
/// </summary>
public readonly record struct NeonCarouselLayout(double Width, int Columns)
{
    private const double Gap = 12d;
    private const double CardAspect = 0.7d;
    private const int MinimumColumns = 3;
    private const int MaximumColumns = 7;

    public static NeonCarouselLayout Calculate(double width, double height)
    {
        // An unusable size gives zero-width cards in three columns rather than throwing.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            return new NeonCarouselLayout(0, MinimumColumns);

        // Example: width 1000, height 200 gives a card pitch of 140 + 12 = 152, and 1012 / 152 =
        // 6.6 gives 6 columns. Each card is then (1000 - 60) / 6 ≈ 156.7 wide.
        var columns = Math.Clamp((int)Math.Floor((width + Gap) / (height * CardAspect + Gap)), MinimumColumns, MaximumColumns);
        return new NeonCarouselLayout(Math.Max(0d, (width - Gap * (columns - 1)) / columns), columns);
    }
}
