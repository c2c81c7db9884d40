/*
 * Defines a fixed set of five named karaoke skins, each with a lowercase id and a display name. A
 * stored id maps back to a skin case-insensitively, and null or unknown ids fall back to Studio
 * Lime.
 */
namespace EvvaDex.App;

public sealed record KaraokeSkinOption
{
    /// <summary>
    /// With the constructor private, the static properties are the only instances that exist.
    /// </summary>
    private KaraokeSkinOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public static KaraokeSkinOption StudioLime { get; } = new("studio-lime", "Studio Lime");

    public static KaraokeSkinOption MediaCentre { get; } = new("media-centre", "Media Centre");

    public static KaraokeSkinOption MidnightBlue { get; } = new("midnight-blue", "Midnight Blue");

    public static KaraokeSkinOption GlossBlack { get; } = new("gloss-black", "Gloss Black");

    public static KaraokeSkinOption StudioLight { get; } = new("studio-light", "Studio Light");

    /// <summary>
    /// Static initializers run in textual order, so the skins above are already set here; this list
    /// order, not declaration order, is the listing order.
    /// </summary>
    public static IReadOnlyList<KaraokeSkinOption> All { get; } =
    [
        StudioLime,
        MidnightBlue,
        GlossBlack,
        StudioLight,
        MediaCentre
    ];

    public string Id { get; }

    public string Name { get; }

    public static KaraokeSkinOption FromId(string? id)
    {
        // "GLOSS-BLACK" matches Gloss Black, while null or an unmatched id returns StudioLime.
        return All.FirstOrDefault(skin => string.Equals(skin.Id, id, StringComparison.OrdinalIgnoreCase)) ?? StudioLime;
    }

    public override string ToString()
    {
        return Name;
    }
}
