using System.Diagnostics;
using System.Reflection;

namespace prineVio.Contracts;

/// <summary>Reads the version a built program or library carries.</summary>
public static class ArtefactVersion
{
    /// <summary>
    /// The file's version resource (Windows PE files). A .NET apphost on Linux carries none; its
    /// version is then read from the managed assembly of the same name beside it. Null when
    /// neither gives one.
    /// </summary>
    public static string? ReadVersionString(string path, VersionSource source)
    {
        if (!File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        var stamp = source == VersionSource.ProductVersion ? info.ProductVersion : info.FileVersion;
        if (!string.IsNullOrWhiteSpace(stamp)) return stamp;

        var assemblyPath = Path.ChangeExtension(path, ".dll");
        if (!File.Exists(assemblyPath)) return null;
        try
        {
            var name = AssemblyName.GetAssemblyName(assemblyPath);
            return name.Version?.ToString();
        }
        catch (BadImageFormatException)
        {
            return null;
        }
    }
}
