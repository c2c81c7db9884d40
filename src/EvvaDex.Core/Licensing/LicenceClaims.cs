namespace EvvaDex.Core.Licensing;

/// <summary>What a signed licence states: kind "trial" (with ExpiresAt) or "paid".</summary>
public sealed record LicenceClaims(string Kind, string DeviceId, DateTimeOffset IssuedAt, DateTimeOffset? ExpiresAt, int? TransfersUsed);
