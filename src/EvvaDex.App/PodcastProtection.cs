using System.Security.Cryptography;
using System.Text;

namespace EvvaDex.App;

/// <summary>
/// Keeps the serialised podcast library unreadable to other Windows users (DPAPI, current user).
/// </summary>
internal static class PodcastProtection
{
    /// <summary>
    /// The entropy must stay unchanged. Libraries already saved under another value no longer
    /// unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDex.Podcasts.v1");

    /// <summary>
    /// Only the same Windows user account can reverse this. Any other account gets an exception.
    /// </summary>
    public static string Protect(string json)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser));

    // Nothing saved yet gives an empty library; a damaged or foreign value throws.
    public static string Unprotect(string? value)
        => string.IsNullOrEmpty(value)
            ? string.Empty
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
}
