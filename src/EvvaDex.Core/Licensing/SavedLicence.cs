using System.Text.Json.Serialization;

namespace EvvaDex.Core.Licensing;

/// <summary>This computer's licence state: the server's signed licence and the local checkpoint around it.</summary>
public sealed record SavedLicence
{
	/// <summary>
	/// HasValidShape needs a positive revision and a non-empty signed licence.
	/// </summary>
	public long Revision { get; init; }

	public DateTimeOffset LastObservedUtc { get; init; }

	public string SignedLicence { get; init; } = string.Empty;

	/// <summary>Set before a deactivation request is sent; a retry sends the same id.</summary>
	public string? PendingTransferId { get; init; }

	public bool Deactivated { get; init; }

	/// <summary>
	/// Derived, so it is never written to the saved JSON.
	/// </summary>
	[JsonIgnore]
	public bool HasValidShape => Revision > 0 && SignedLicence.Length > 0;
}
