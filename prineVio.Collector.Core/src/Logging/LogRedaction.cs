/*
 * Masks secrets in log text: three case-insensitive regex replacements run in turn over
 * connection-string password values, bearer tokens and api-key assignments, each keeping the key
 * and replacing the value with the mask; null or empty text comes back unchanged.
 */
using System.Text.RegularExpressions;

namespace prineVio.Collector.Core.Logging;

public static partial class LogRedaction
{
    private const string Mask = "***";

    [GeneratedRegex(@"(?i)\b(password|pwd)\s*=\s*[^;]*", RegexOptions.CultureInvariant)]
    private static partial Regex ConnStringPassword();

    [GeneratedRegex(@"(?i)\bbearer\s+[A-Za-z0-9._\-]+", RegexOptions.CultureInvariant)]
    private static partial Regex BearerToken();

    [GeneratedRegex(@"(?i)\b(api[_-]?key)\b[""']?\s*[:=]\s*[""']?[^""'\s;,&]+", RegexOptions.CultureInvariant)]
    private static partial Regex ApiKeyAssignment();

    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static string? Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Example: "Pwd = abc;Uid=x" becomes "Pwd=***;Uid=x", because the matched value stops at
        // the next semicolon.
        text = ConnStringPassword().Replace(text, $"$1={Mask}");
        text = BearerToken().Replace(text, $"Bearer {Mask}");
        text = ApiKeyAssignment().Replace(text, $"$1={Mask}");
        return text;
    }
}
