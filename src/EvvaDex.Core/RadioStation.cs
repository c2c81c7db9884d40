/*
 * A radio station with its stream and descriptive fields, plus helpers that clean text and accept
 * only plain web addresses.
 */
namespace EvvaDex.Core;

public sealed record RadioStation(string Id, string Name, Uri Stream)
{
	public Uri? Logo { get; init; }
	public Uri? Homepage { get; init; }
	public string Country { get; init; } = "";
	public string Language { get; init; } = "";
	public string Tags { get; init; } = "";
	public string Codec { get; init; } = "";
	public int Bitrate { get; init; }
	public bool Working { get; init; }
	public long Popularity { get; init; }
	public bool Custom { get; init; }

	/// <summary>
	/// Stream may be null after deserialisation; the null-conditional keeps IsValid false instead
	/// of throwing.
	/// </summary>
	public bool IsValid => !string.IsNullOrEmpty(Id) && !string.IsNullOrWhiteSpace(Name) && WebUri(Stream?.OriginalString) is not null;

	public bool Matches(string term) =>
		Name.Contains(term, StringComparison.OrdinalIgnoreCase) || Tags.Contains(term, StringComparison.OrdinalIgnoreCase);

	public static string Text(string? value, int limit)
	{
		// Control characters are removed before the cut, so "Jazz", a newline and "FM" with limit
		// 4 gives "Jazz".
		var text = string.Concat((value ?? "").Where(c => !char.IsControl(c)));
		return text.Length > limit ? text[..limit] : text;
	}

	public static Uri? WebUri(string? value) =>
		Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.UserInfo.Length == 0 ? uri : null;
}
