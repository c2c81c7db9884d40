/*
 * Splits one raw genre tag on the listed separator characters into trimmed, space-collapsed names,
 * unique regardless of case. Contains checks a selection against that result.
 */
namespace EvvaDex.Core.Catalogue;

public static class JukeboxGenreText
{
	private static readonly char[] Separators = [';', '|', '˵'];

	public static IReadOnlyList<string> Parse(string? rawGenre)
	{
		if (string.IsNullOrWhiteSpace(rawGenre))
			return Array.Empty<string>();

		return rawGenre
			.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(NormalizeSpacing)
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}

	public static bool Contains(string? rawGenre, string selectedGenre)
	{
		// Throws for a blank selection. The selection is trimmed before comparing.
		ArgumentException.ThrowIfNullOrWhiteSpace(selectedGenre);
		return Parse(rawGenre).Contains(
			selectedGenre.Trim(),
			StringComparer.CurrentCultureIgnoreCase);
	}

	private static string NormalizeSpacing(string value) =>
		string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
