namespace prineVio.Collector.Core;

public static class CollectorVersion
{
    /// <summary>
    /// Normalises a collector version string into a Version.
    /// Delegates to prineVio.Contracts.ReleaseVersion.Normalize.
    /// </summary>
    public static Version? Normalize(string? version) => prineVio.Contracts.ReleaseVersion.Normalize(version);
    /// <summary>
    /// The overload taking a Version lets an already parsed value go through the same normalisation
    /// as a string.
    /// </summary>
    public static Version? Normalize(Version? v) => prineVio.Contracts.ReleaseVersion.Normalize(v);

    /// <summary>
    /// Reads the embedded ProductVersion string from a collector exe.
    /// Returns null if the file can't be read.
    /// </summary>
    public static string? ReadProductVersionString(string exePath)
        => prineVio.Contracts.ArtefactVersion.ReadVersionString(exePath, prineVio.Contracts.VersionSource.ProductVersion);

    /// <summary>
    /// Reads the ProductVersion string from a collector exe and normalises it
    /// into a Version. Returns null if the file can't be read.
    /// </summary>
    public static Version? ReadFileVersion(string exePath)
        => Normalize(ReadProductVersionString(exePath));
}
