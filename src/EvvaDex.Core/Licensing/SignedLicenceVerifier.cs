/*
 * Verifies a server-signed licence with the imported public key, reads its claims, then judges
 * them for this device and the current time.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvaDex.Core.Licensing;

/// <summary>
/// Checks a licence the server signed: base64url(JSON claims) "." base64url(ECDSA P-256 SHA-256 signature of those bytes).
/// </summary>
public sealed class SignedLicenceVerifier
{
	private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
	/// <summary>
	/// Web defaults match camelCase property names without regard to case.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
	private readonly ECDsa _key = ECDsa.Create();

	public SignedLicenceVerifier(string pem) => _key.ImportFromPem(pem);

	public LicenceValidationStatus Verify(string signedLicence, string deviceId, DateTimeOffset now, out LicenceClaims? claims)
	{
		claims = null;
		var parts = signedLicence.Split('.');
		try
		{
			if (parts.Length != 2) return LicenceValidationStatus.Invalid;
			var payload = Base64Url.DecodeFromChars(parts[0]);
			// The signature covers the decoded payload bytes, not the base64url text.
			if (!_key.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256)) return LicenceValidationStatus.Invalid;
			claims = JsonSerializer.Deserialize<LicenceClaims>(payload, JsonOptions);
		}
		catch (FormatException) { return LicenceValidationStatus.Invalid; }
		catch (JsonException) { return LicenceValidationStatus.Invalid; }
		// The checks run in order: shape, device, issue time, trial expiry. An issue time more
		// than 5 minutes ahead counts as a clock change, so IssuedAt 12:10 fails at 12:04 but
		// passes at 12:06; paid licences never expire here.
		return claims switch
		{
			null or { Kind: not ("trial" or "paid") } or { Kind: "trial", ExpiresAt: null } => LicenceValidationStatus.Invalid,
			_ when claims.DeviceId != deviceId => LicenceValidationStatus.WrongComputer,
			_ when now + ClockTolerance < claims.IssuedAt => LicenceValidationStatus.ClockChanged,
			{ Kind: "trial" } when now >= claims.ExpiresAt => LicenceValidationStatus.Expired,
			_ => LicenceValidationStatus.Valid
		};
	}
}
