/*
 * Holds the fixed list of radio skins, each tying an id and display name to a XAML resource file,
 * and looks skins up by id.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvvaDex.App;

public sealed record RadioSkinOption(string Id, string Name, string Resource)
{
    public static IReadOnlyList<RadioSkinOption> All { get; } =
    [
        new RadioSkinOption("studio", "Studio", "RadioStudioResources.xaml"),
        new RadioSkinOption("tape-deck", "Tape Deck", "RadioTapeDeckResources.xaml"),
        new RadioSkinOption("classic-tuner", "Classic Tuner", "RadioClassicTunerResources.xaml")
    ];

    /// <summary>
    /// An unknown or null id matches nothing, so the lookup falls back to the first entry,
    /// "studio".
    /// </summary>
    public static RadioSkinOption Find(string id) =>
        All.FirstOrDefault(s => s.Id == id) ?? All[0];

    public override string ToString() => Name;
}
