namespace prineVio.Collector.Core;

using System.IO;

/// <summary>
/// Writes a file so a reader (or a later run) never observes a partially written copy: the
/// content goes to a sibling ".tmp" file first and is then moved over the final name, which on
/// the same volume replaces the old file in one step.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A fixed temp name means two writers to the same path at once would share one temp file.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        // The overwrite move is what replaces the target in one step; without overwrite it throws
        // once the file exists.
        File.Move(tempPath, path, overwrite: true);
    }
}
