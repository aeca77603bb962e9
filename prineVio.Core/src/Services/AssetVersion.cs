using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
namespace prineVio.Core.Services;
/// <summary>
/// Derives a static asset version token — a pure function of the shipped asset
/// bytes and, optionally, what it returns when there are none. The token is
/// embedded in cache-busting URLs and drives the service worker's cache
/// generation.
///
/// Keying on the served bytes means a release that ships different bytes
/// produces a different token, changing every precache URL and forcing
/// install-time cache busting, so no one has to remember to bump a token.
/// </summary>
public static class AssetVersion
{
    /// <summary>
    /// Returned when there are no assets to derive a token from and no usable
    /// fallback.
    /// </summary>
    public const string Fallback = "dev";
    // Number of commit SHA characters kept in a token.
    private const int ShaLength = 8;
    // Number of leading hex characters of the content digest kept in a token.
    private const int ContentHashLength = 12;
    /// <summary>
    /// Derives the token from asset content: the leading hex of a SHA-256
    /// accumulated over each asset's name and bytes, in the supplied order.
    /// Assets without content are skipped.
    ///
    /// Each asset's name participates so that renaming one asset changes the
    /// token even when the concatenated bytes happen to be byte-identical.
    /// </summary>
    public static string FromContent(IEnumerable<(string Name, Stream? Content)> assets, string fallback)
    {
        // A null sequence throws, whereas null entries inside it are skipped below.
        ArgumentNullException.ThrowIfNull(assets);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var consumed = 0;
        // One 64 KiB buffer is reused for every asset; only the bytes actually read are hashed.
        var buffer = new byte[65536];
        foreach (var (name, content) in assets)
        {
            // An asset with null content contributes neither its name nor bytes and does not count
            // toward consumed.
            if (content is null)
            {
                continue;
            }
            // Names are hashed without a separator or length prefix before the bytes, and order
            // matters: reordering the same assets yields a different token.
            hash.AppendData(Encoding.UTF8.GetBytes(name));
            int read;
            // Reads each stream from its current position to the end; a stream already read to the
            // end contributes only its name.
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash.AppendData(buffer, 0, read);
            }
            consumed++;
        }
        // Only when every asset was null or the sequence was empty; an asset with zero bytes still
        // counts, because its name was hashed.
        if (consumed == 0)
        {
            // No assets at all: the digest of the empty string carries no
            // information, so degrade to the caller's fallback rather than
            // stamping a static-but-deceptive "release" token.
            return Sanitise(fallback) is { Length: > 0 } token ? token : Fallback;
        }
        // Twelve lowercase hex characters, 48 bits of the SHA-256 digest.
        return Convert.ToHexStringLower(hash.GetHashAndReset())[..ContentHashLength];
    }
    /// <summary>
    /// Builds <c>version-sha</c> from the two; either side may be empty.
    /// The SHA is cut to its first eight characters; with both sides empty
    /// the result is <see cref="Fallback"/>.
    /// </summary>
    public static string Token(string version, string commitSha)
    {
        // Both inputs are filtered first, so a version of only disallowed characters counts as
        // empty.
        var v = Sanitise(version);
        var sha = Sanitise(commitSha);
        // Truncation happens after filtering, so eight allowed characters remain; for example
        // "1.2.0" and "abcdef123456" give "1.2.0-abcdef12".
        if (sha.Length > ShaLength)
        {
            sha = sha[..ShaLength];
        }
        // With only one side non-empty no hyphen is added, so "1.2.0" alone stays "1.2.0".
        return (v.Length, sha.Length) switch
        {
            (0, 0) => Fallback,
            (0, _) => sha,
            (_, 0) => v,
            _ => $"{v}-{sha}",
        };
    }
    // Conservative whitelist (ASCII letters, digits, '.' and '-')
    // drops anything else, including whitespace. Blacklisting control characters
    // alone would let through chars outside the safe page area — U+200B–U+200F
    // (zero-widths / BiDi marks), U+2028/U+2029 (line/paragraph separators), and
    // space-class characters (U+00A0, U+1680, U+2000–U+200A, U+202F, U+205F, U+3000) —
    // any of which can break a `?v=` URL downstream.
    private static string Sanitise(string? value)
    {
        // Null, empty and whitespace-only input all become empty, which callers treat as absent.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
#pragma warning disable IDE0370
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Only ASCII letters, digits, '.' and '-' survive; for example "v 1.2+b" becomes
            // "v1.2b".
            if (char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-')
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
#pragma warning restore IDE0370
    }
}
