namespace EvvaDex.Core;

/// <summary>
/// With IdentityScope "p1" and no TvgId, channel "News" gets key "v2:p1:News".
/// </summary>
public sealed record IptvChannel(string Name, Uri Stream, string Group, Uri? Logo, string? TvgId)
{
	public string? IdentityScope { get; init; }

	public bool IsLive { get; init; } = true;

	public string? TvgName { get; init; }

	// The stable id is never the stream address: provider addresses carry the password.
	public string FavouriteKey => (IdentityScope is null ? "" : "v2:" + IdentityScope + ":") + (TvgId ?? Name);
}
