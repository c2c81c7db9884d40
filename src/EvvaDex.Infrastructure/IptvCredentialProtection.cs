/*
 * Stores server, username and password as a JSON array, encrypted with DPAPI for the current
 * Windows user and then base64-encoded; Unprotect reverses these steps.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Keeps a provider login in settings protected by DPAPI for the current Windows user.</summary>
[SupportedOSPlatform("windows")]
public static class IptvCredentialProtection
{
    public static string Protect(IptvProviderLogin login) => Convert.ToBase64String(ProtectedData.Protect(
        JsonSerializer.SerializeToUtf8Bytes(new[] { login.Server, login.Username, login.Password }), null, DataProtectionScope.CurrentUser));

    public static IptvProviderLogin? Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // Bad base64 or data protected by another user throws here; a decoded array that is not
        // exactly three entries throws InvalidDataException.
        var parts = JsonSerializer.Deserialize<string[]>(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        return parts is [var server, var username, var password] ? new IptvProviderLogin(server, username, password) : throw new InvalidDataException("Saved login is not readable.");
    }
}
