/*
 * Checks an activation code's shape and returns it trimmed and upper-cased, or null when it is
 * rejected.
 */
namespace EvvaDex.Core.Licensing;

public static class ActivationCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string? Normalize(string? input)
    {
        if (input is null || input.Length > 128)
        {
            return null;
        }

        var normalized = input.Trim().ToUpperInvariant();
        var groups = normalized.Split('-');
        // Requires JKS followed by four six-character groups drawn from Alphabet, which lacks I,
        // L, O and U; the 128-character limit is checked before trimming.
        if (groups.Length != 5 || groups[0] != "JKS" || groups.Skip(1).Any(group =>
                group.Length != 6 || group.Any(character => !Alphabet.Contains(character))))
        {
            return null;
        }

        return normalized;
    }
}
