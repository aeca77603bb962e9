namespace prineVio.Contracts;

/// <summary>Release versions compared as major.minor.build: a missing part counts as 0 and the
/// revision is dropped, so "1.4" and "1.4.0.0" are the same release.</summary>
public static class ReleaseVersion
{
    /// <summary>Parses "1.4.2", "v1.4.2" or "1.4.2-beta+abc"; null when no version can be read.</summary>
    public static Version? Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var text = version.Trim().TrimStart('v', 'V');
        var end = text.IndexOfAny(['-', '+', ' ']);
        if (end >= 0) text = text[..end];
        return Version.TryParse(text.Contains('.') ? text : text + ".0", out var parsed) ? Normalize(parsed) : null;
    }

    public static Version? Normalize(Version? v)
        => v is null ? null : new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
}
