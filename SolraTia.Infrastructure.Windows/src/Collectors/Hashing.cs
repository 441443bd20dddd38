using System.Security.Cryptography;
using System.Text;

namespace SolraTia.Infrastructure.Windows.Collectors;

internal static class Hashing
{
    public static string? Sha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Gives an empty key when every part is blank, so the collector drops that component.
    /// </summary>
    public static string StableKey(string kind, params string?[] parts)
    {
        var present = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToArray();
        return present.Length == 0 ? string.Empty : kind + ":" + Sha256(string.Join("|", present));
    }
}
