namespace prineVio.Contracts;

/// <summary>Which version stamp of a built file to read.</summary>
public enum VersionSource
{
    FileVersion,
    ProductVersion,
}
