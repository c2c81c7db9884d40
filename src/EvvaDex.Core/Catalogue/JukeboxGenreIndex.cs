/*
 * Cleans raw genre strings into a sorted, de-duplicated list and counts items per genre. Each raw
 * value is split by JukeboxGenreText.Parse and placeholder labels such as "Unknown" or "N/A" are
 * discarded, with current-culture case-insensitive comparison throughout. Build counts each item
 * once per distinct genre and appends one nameless bucket for items with no useful genre. Matches
 * uses the same cleaning, so filtering agrees with the counts.
 */
namespace EvvaDex.Core.Catalogue;

public sealed record JukeboxGenreBucket(string? Name, int Count)
{
	public bool IsUnknown => Name is null;
}

public static class JukeboxGenreIndex
{
	private static readonly HashSet<string> UnknownLabels = new(StringComparer.CurrentCultureIgnoreCase)
	{
		"Other",
		"Unknown",
		"Unknown Genre",
		"N/A",
		"None",
		"Uncategorised",
		"Uncategorized"
	};

	public static IReadOnlyList<string> GetUsefulGenres(
		IEnumerable<string?> rawGenres)
	{
		ArgumentNullException.ThrowIfNull(rawGenres);

		return rawGenres
			.SelectMany(JukeboxGenreText.Parse)
			.Where(genre => !UnknownLabels.Contains(genre))
			.Distinct(StringComparer.CurrentCultureIgnoreCase)
			.OrderBy(genre => genre, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}

	public static IReadOnlyList<JukeboxGenreBucket> Build(
		IEnumerable<IEnumerable<string?>> itemGenres)
	{
		ArgumentNullException.ThrowIfNull(itemGenres);

		// Keyed case-insensitively, but the first spelling seen names the bucket: "Rock" then
		// "rock" counts 2 under "Rock".
		var counts = new Dictionary<string, (string Name, int Count)>(
			StringComparer.CurrentCultureIgnoreCase);
		var unknownCount = 0;

		foreach (var item in itemGenres)
		{
			var genres = GetUsefulGenres(item);
			if (genres.Count == 0)
			{
				unknownCount++;
				continue;
			}

			foreach (var genre in genres)
			{
				if (counts.TryGetValue(genre, out var existing))
					counts[genre] = (existing.Name, existing.Count + 1);
				else
					counts[genre] = (genre, 1);
			}
		}

		var buckets = counts.Values
			.OrderBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase)
			.Select(value => new JukeboxGenreBucket(value.Name, value.Count))
			.ToList();
		// The unknown bucket goes after the alphabetical ones, and only when its count is above
		// zero.
		if (unknownCount > 0)
			buckets.Add(new JukeboxGenreBucket(null, unknownCount));

		return buckets;
	}

	public static bool Matches(
		IEnumerable<string?> rawGenres,
		string? selectedGenre,
		bool selectUnknown)
	{
		var genres = GetUsefulGenres(rawGenres);
		// When selectUnknown is set, selectedGenre is ignored.
		if (selectUnknown)
			return genres.Count == 0;

		return !string.IsNullOrWhiteSpace(selectedGenre) &&
			genres.Contains(selectedGenre, StringComparer.CurrentCultureIgnoreCase);
	}
}
