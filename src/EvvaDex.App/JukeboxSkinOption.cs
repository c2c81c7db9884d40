/*
 * Describes one selectable jukebox skin as an immutable record: its colours, font, layout widths
 * and flags, plus whether it ships with the app or is sold as an add-on.
 */
namespace EvvaDex.App;

public sealed record JukeboxSkinOption(
    string Id,
    string Name,
    string EraLabel,
    string Description,
    string BackgroundColor,
    string ShellColor,
    string PanelColor,
    string RaisedColor,
    string AccentColor,
    string SecondaryAccentColor,
    string TextColor,
    string MutedColor,
    string AccentTextColor,
    double CornerRadius,
    string BrandFontFamily,
    string BrandPresentation,
    string DecorationKind,
    string CardTemplateKey,
    bool PlayerFirst,
    bool ShowLightTubes,
    double BrowseWidth,
    double QueueWidth,
    double ShellBorderThickness,
    bool IncludedWithApp,
    decimal AddOnPrice)
{
    /// <summary>
    /// Add-on skins show the price to two decimals after a pound sign, so 1.5 shows as £1.50 in a
    /// culture using a dot.
    /// </summary>
    public string AvailabilityLabel => IncludedWithApp ? "Included" : $"£{AddOnPrice:0.00}";

    public override string ToString() => Name;
}
