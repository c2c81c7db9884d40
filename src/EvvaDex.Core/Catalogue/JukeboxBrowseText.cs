/*
 * Turns a raw catalogue title into browse details, and tests free-text search terms against
 * several fields. Parse first strips a leading catalogue or track-number prefix. It then takes an
 * A–Z browse initial from the first letter of what remains. Finally it splits artist from song on
 * the first " - ", or, when that separator fails its position check, on a digit-prefixed,
 * underscore-joined name. MatchesSearch stands apart: every whitespace-separated term must appear
 * in at least one supplied value, ignoring case and accents.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvvaDex.Core.Catalogue;

public static class JukeboxBrowseText
{
	private static readonly char[] SearchSeparators = [' ', '\t', '\r', '\n'];

	public static JukeboxBrowseDetails Parse(string? catalogueTitle)
	{
		var originalTitle = catalogueTitle?.Trim() ?? string.Empty;
		var title = RemoveLeadingCataloguePrefix(originalTitle);
		var firstLetter = FindFirstLetterIndex(title);
		// Text from the first letter onward, so "(99) Red" browses from "Red". With no letter at
		// all, the whole title is kept.
		var initialSource = firstLetter >= 0 ? title[firstLetter..].Trim() : title;
		var initial = FindBrowseInitial(initialSource);
		var artist = string.Empty;
		var song = title;
		var separatorIndex = title.IndexOf(" - ", StringComparison.Ordinal);
		// Needs text on both sides of the separator. "X - " gives index 1, which is not below 4 -
		// 3, so it is not split.
		if (separatorIndex > 0 && separatorIndex < title.Length - 3)
		{
			var possibleArtist = title[..separatorIndex].Trim();
			var possibleSong = title[(separatorIndex + 3)..].Trim();
			// A second part opening with a featuring credit means the dash is not an artist split.
			// The artist stays empty and the song stays the whole title.
			if (!possibleSong.StartsWith("Featuring ", StringComparison.CurrentCultureIgnoreCase) &&
				!possibleSong.StartsWith("Feat. ", StringComparison.CurrentCultureIgnoreCase) &&
				!possibleSong.StartsWith("Feat ", StringComparison.CurrentCultureIgnoreCase))
			{
				artist = possibleArtist;
				song = possibleSong;
			}
		}
		else if (TrySplitSceneStyleTitle(originalTitle, title, out var sceneArtist, out var sceneSong))
		{
			artist = sceneArtist;
			song = sceneSong;
		}

		return new JukeboxBrowseDetails(initialSource, initial, artist, song);
	}

	public static bool MatchesSearch(string? query, params string[] searchableValues)
	{
		// Splitting on space, tab and line breaks with empty entries removed means a null or blank
		// query has no terms and matches everything.
		var terms = (query ?? string.Empty).Split(
			SearchSeparators,
			StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (terms.Length == 0)
			return true;

		var compareInfo = CultureInfo.CurrentCulture.CompareInfo;
		// Each term must be found in some non-blank value. IgnoreNonSpace lets "cafe" match
		// "café".
		return terms.All(term =>
			searchableValues.Any(value =>
				!string.IsNullOrWhiteSpace(value) &&
				compareInfo.IndexOf(
					value!,
					term,
					CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0));
	}

	private static int FindFirstLetterIndex(string value)
	{
		for (var index = 0; index < value.Length; index++)
		{
			if (char.IsLetter(value[index]))
				return index;
		}
		return -1;
	}

	/// <summary>
	/// Works in two stages: a run of leading digits followed by a marker character, then a prefix
	/// ending at the first " - ". If neither stage applies, the value comes back unchanged.
	/// </summary>
	private static string RemoveLeadingCataloguePrefix(string value)
	{
		var index = 0;
		while (index < value.Length && char.IsDigit(value[index]))
			index++;

		if (index > 0 && index < value.Length)
		{
			var marker = value[index];
			var end = index;
			while (end < value.Length && char.IsWhiteSpace(value[end]))
				end++;

			var remainder = value[index..];
			// Digits followed by '-' count as a prefix only when the rest holds two or more dashes
			// and an underscore. For example, "12-Artist_Name-Song_Title" becomes
			// "Artist_Name-Song_Title".
			var looksLikeSplitTitle = marker == '-' &&
				remainder.Count(character => character == '-') >= 2 &&
				remainder.Contains('_', StringComparison.Ordinal);
			var hasPrefixMarker = marker is '.' or ')' ||
				marker == '_';
			// A number starting with '0' is also stripped before whitespace, so "07 Song" gives
			// "Song". "1999 Song" is left for the second stage, which keeps it whole.
			var numberMayBeYearOrTrackZero = value[0] == '0' &&
				(char.IsWhiteSpace(marker) || marker is ')' or '-' or '.' or '_');

			if (hasPrefixMarker || looksLikeSplitTitle || numberMayBeYearOrTrackZero)
			{
				while (end < value.Length &&
					(char.IsWhiteSpace(value[end]) || value[end] is ')' or '-' or '.' or '_'))
				{
					end++;
				}

				// If only separators follow the digits, as in "12.", nothing is stripped here and
				// the second stage sees the untouched value.
				if (end < value.Length)
					return value[end..].Trim();
			}
		}

		var firstSeparator = value.IndexOf(" - ", StringComparison.Ordinal);
		if (firstSeparator <= 0)
			return value;

		var secondSeparator = value.IndexOf(" - ", firstSeparator + 3, StringComparison.Ordinal);
		var prefix = value[..firstSeparator].Trim();
		var digitCount = prefix.Count(char.IsDigit);
		var hasTwoSeparators = secondSeparator > firstSeparator + 3;
		// Requires a second " - " with at least one character between the two separators. "3 -
		// Artist - Song" gives "Artist - Song", but "2024 - A - B" stays as it is because only
		// 1–99 qualify.
		var numericTrackPrefix = hasTwoSeparators &&
			int.TryParse(prefix, out var trackNumber) &&
			trackNumber is >= 1 and <= 99;
		// A single-word prefix with a letter and three or more digits, or two digits plus a dash,
		// is also dropped.
		var textPrefix = hasTwoSeparators &&
			!prefix.Any(char.IsWhiteSpace) &&
			prefix.Any(char.IsLetter) &&
			(digitCount >= 3 ||
				(digitCount >= 2 && prefix.Contains('-', StringComparison.Ordinal)));
		if (!numericTrackPrefix && !textPrefix)
			return value;

		return value[(firstSeparator + 3)..].Trim();
	}

	/// <summary>
	/// Applies only when the original title began with digits directly followed by '-' or '_'. It
	/// splits the prefix-stripped title at its first '-' and needs an underscore on either side,
	/// then turns underscores into spaces. For example, "12-Artist_Name-Song_Title" gives artist
	/// "Artist Name" and song "Song Title".
	/// </summary>
	private static bool TrySplitSceneStyleTitle(
		string originalTitle,
		string searchableTitle,
		out string artist,
		out string songTitle)
	{
		artist = string.Empty;
		songTitle = searchableTitle;
		var prefixLength = 0;
		while (prefixLength < originalTitle.Length && char.IsDigit(originalTitle[prefixLength]))
			prefixLength++;
		if (prefixLength == 0 ||
			prefixLength >= originalTitle.Length ||
			originalTitle[prefixLength] is not ('-' or '_'))
		{
			return false;
		}

		var separatorIndex = searchableTitle.IndexOf('-', StringComparison.Ordinal);
		if (separatorIndex <= 0 || separatorIndex >= searchableTitle.Length - 1)
			return false;

		var artistPart = searchableTitle[..separatorIndex].Trim();
		var titlePart = searchableTitle[(separatorIndex + 1)..].Trim();
		if (!artistPart.Contains('_', StringComparison.Ordinal) &&
			!titlePart.Contains('_', StringComparison.Ordinal))
		{
			return false;
		}

		artist = artistPart.Replace('_', ' ').Trim();
		songTitle = titlePart.Replace('_', ' ').Trim();
		return artist.Length > 0 && songTitle.Length > 0;
	}

	/// <summary>
	/// FormD decomposition lets "É" yield 'E'. A letter with no A–Z base, such as a Greek one,
	/// gives null.
	/// </summary>
	private static char? FindBrowseInitial(string value)
	{
		var firstLetter = FindFirstLetterIndex(value);
		if (firstLetter < 0)
			return null;

		var expandedLetter = value[firstLetter].ToString().Normalize(NormalizationForm.FormD);
		for (var index = 0; index < expandedLetter.Length; index++)
		{
			var candidate = char.ToUpperInvariant(expandedLetter[index]);
			if (candidate is >= 'A' and <= 'Z')
				return candidate;
		}
		return null;
	}
}
