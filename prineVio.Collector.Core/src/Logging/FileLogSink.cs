using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;

namespace prineVio.Collector.Core.Logging;

/// <summary>
/// The local log file: every line the current capture level captures is
/// appended to a size-capped, rolling set of local files, so the host keeps its
/// own evidence trail independent of the platform log.
///
/// Shape (rolling set, size-capped):
///   • Whenever the active file would exceed <c>maxBytes</c> it closes and a new
///     timestamped file opens — so no single file grows without limit.
///   • After each open the OLDEST files beyond <c>maxFiles</c> are
///     deleted, so the set as a whole is bounded too. The current active file
///     is never pruned.
///   • File names carry a timestamp and a sequence suffix, e.g.
///     <c>collector-20260628193303123-000001.log</c> (the sequence avoids
///     same-millisecond collisions).
///
/// Many logger threads append through one lock (local I/O only, never throws into
/// a logger). The file is opened lazily on the first write.
/// </summary>
public sealed class FileLogSink : IDisposable
{
    /// <summary>
    /// 5 MiB = 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    private const long DefaultMaxBytes = 5 * 1024 * 1024;
    private const int DefaultMaxFiles = 5;

    private readonly string _directory;
    private readonly string _stem;        // "collector"
    private readonly string _ext;         // ".log"
    private readonly long _maxBytes;
    private readonly int _maxFiles;

    private readonly object _gate = new();
    private StreamWriter? _writer;        // null until first write (lazy) and after a failed write
    private string? _currentPath;
    private volatile bool _openFailed;    // the log directory could not be created
    private DateTime _nextRetryUtc = DateTime.MinValue; // resume-after-failure retry window
    private static readonly TimeSpan RetryBackoff = TimeSpan.FromSeconds(5);

    // Running byte count of the active file, maintained off what the writer
    // appended + the size at open, so the roll check never queries the file per write.
    private long _currentBytes;
    // Collision tail for rolled file names.
    private int _rollSeq;

    /// <param name="directory">Where the log file set lives. Created if missing.</param>
    /// <param name="fileName">Default <c>collector.log</c>.
    /// Its stem (<c>collector</c>) seeds the rolled names; its extension (<c>.log</c>) is reused.</param>
    /// <param name="maxBytes">Roll when the active file reaches this size (default 5 MiB). Non-positive → the default.</param>
    /// <param name="maxFiles">Keep at most this many files in the set, pruning the oldest (default 5). Non-positive → the default.</param>
    public FileLogSink(string directory, string fileName = "collector.log",
        long maxBytes = DefaultMaxBytes, int maxFiles = DefaultMaxFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        _directory = directory;
        // For "collector.log" the stem is "collector" and the extension ".log"; an empty result
        // for either falls back to these.
        _stem = Path.GetFileNameWithoutExtension(fileName);
        _ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(_stem)) _stem = "collector";
        if (string.IsNullOrEmpty(_ext)) _ext = ".log";

        _maxBytes = maxBytes > 0 ? maxBytes : DefaultMaxBytes;
        _maxFiles = maxFiles > 0 ? maxFiles : DefaultMaxFiles;

        // A failure here is non-fatal: the file log is then disabled for this sink.
        try { if (!Directory.Exists(directory)) Directory.CreateDirectory(directory); }
        catch { _openFailed = true; }
    }

    // The resolved directory.
    public string LogDirectory => _directory;

    /// <summary>
    /// Appends one formatted line (timestamp · short level · category · message +
    /// exception). Never throws: any I/O failure drops the handle and schedules a
    /// retry. Single lock for the whole write (format + roll check + append).
    /// </summary>
    public void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // Read outside the lock; once set in the constructor the sink never writes.
        if (_openFailed) return;

        lock (_gate)
        {
            // After a failure, wait for the backoff before trying again.
            if (DateTime.UtcNow < _nextRetryUtc) return;

            try
            {
                var line = Format(level, category ?? "", message ?? "", exception);
                // Counted in UTF-8 bytes, matching the StreamWriter's default encoding, so the
                // running size tracks the file length.
                var incomingBytes = System.Text.Encoding.UTF8.GetByteCount(line);

                // May open a file and set _writer; if opening throws, the catch below arms the
                // retry window.
                EnsureWriterRollIfNeeded(incomingBytes);

                _writer!.Write(line);
                // Added only after a successful write, so a failed write does not inflate the
                // size.
                _currentBytes += incomingBytes;
            }
            catch
            {
                // Any I/O failure: drop the broken handle and arm a retry.
                try { _writer?.Dispose(); } catch { }
                _writer = null;
                // Writes in the next 5 seconds are dropped silently rather than retried.
                _nextRetryUtc = DateTime.UtcNow + RetryBackoff;
            }
        }
    }

    /// <summary>
    /// ONE formatted log line
    /// (<c>yyyy-MM-dd HH:mm:ss.fff [LVL] category: message</c>) plus the
    /// exception text on the next line, both scrubbed of secrets.
    /// </summary>
    private static string Format(LogLevel level, string category, string message, Exception? exception)
    {
        var sb = new StringBuilder(message.Length + 64);
        // The timestamp is taken at format time, not when the event was logged.
        sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        sb.Append(" [").Append(ShortLevel(level)).Append("] ");
        sb.Append(category).Append(": ");
        sb.Append(LogRedaction.Scrub(message));
        sb.Append('\n');
        if (exception is not null) sb.Append(LogRedaction.Scrub(RenderException(exception))).Append('\n');
        return sb.ToString();
    }

    // `exception.ToString()` can itself throw; logging must never do that.
    private static string RenderException(Exception ex)
    {
        try { return ex.ToString(); }
        catch (Exception inner)
        {
            try { return $"<exception of type {ex.GetType().FullName}; ToString() threw {inner.GetType().Name}: {inner.Message}>"; }
            catch { return "<unprintable exception>"; }
        }
    }

    private static string ShortLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???",
    };

    // ----------------------------- rolling ----------------------------------

    /// <summary>
    /// Ensures the active file is open with room for <paramref name="incomingBytes"/>.
    /// Rolls when the resulting size would exceed the cap, and opens the newest
    /// file on first use. Caller holds <see cref="_gate"/>.
    /// </summary>
    private void EnsureWriterRollIfNeeded(int incomingBytes)
    {
        if (_writer is null)
        {
            OpenCurrentOrNew();
            return;
        }
        // The _currentBytes > 0 guard lets a single line larger than _maxBytes go into an empty
        // file instead of rolling forever.
        if (_currentBytes > 0 && _currentBytes + incomingBytes > _maxBytes)
        {
            _writer.Dispose();
            _writer = null;
            // Prune runs after the new file opens, so the new file counts toward _maxFiles and is
            // spared as the current path.
            OpenAt(NextFilePath());
            Prune();
        }
    }

    /// <summary>
    /// On first use or after a failure: reopen the most recent file (so we keep
    /// appending rather than minting a needless new name) only if it still has
    /// room. Caller holds <see cref="_gate"/>.
    /// </summary>
    private void OpenCurrentOrNew()
    {
        var latest = NewestExistingFile();
        if (latest is not null)
        {
            try
            {
                var len = new FileInfo(latest).Length;
                // A full latest file is left as is and a fresh name is minted instead.
                if (len < _maxBytes)
                {
                    OpenAt(latest);
                    Prune();
                    return;
                }
            }
            catch { /* fall through to a fresh file */ }
        }
        OpenAt(NextFilePath());
        Prune();
    }

    private void OpenAt(string path)
    {
        // Append-open; shared for reading so the file can be viewed while it is written.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite)) { AutoFlush = true };
        _currentPath = path;
        // Starts from the existing length so appending to a reopened file keeps the roll check
        // correct.
        try { _currentBytes = _writer.BaseStream.Length; } catch { _currentBytes = 0; }
    }

    /// <summary>
    /// A fresh timestamp-based name so lexicographic order == chronological order,
    /// which keeps "newest" and "oldest" trivial. A monotonic sequence suffix plus
    /// File.Exists guards against reusing an existing name. Caller holds <see cref="_gate"/>.
    /// </summary>
    private string NextFilePath()
    {
        string path;
        do
        {
            // The counter rises for the life of the sink, so two rolls in the same millisecond
            // still get different names.
            var seq = ++_rollSeq;
            // Example: stem "collector" at 2026-06-28 19:33:03.123 with seq 1 gives
            // collector-20260628193303123-000001.log.
            var name = $"{_stem}-{DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)}-{seq:D6}{_ext}";
            path = Path.Combine(_directory, name);
        }
        while (File.Exists(path));
        return path;
    }

    /// <summary>All files matching the stem pattern, newest first (lexicographic desc,
    /// which matches chronological desc given the fixed-width timestamp + 6-digit seq suffix).</summary>
    private List<string> ExistingFilesNewestFirst()
    {
        try
        {
            // Only names of the form stem-*ext are listed, so the bare collector.log is never
            // counted or pruned.
            return Directory.GetFiles(_directory, _stem + "-*" + _ext)
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    private string? NewestExistingFile() => ExistingFilesNewestFirst().FirstOrDefault();

    /// <summary>
    /// Delete the OLDEST files beyond <see cref="_maxFiles"/> so the set is
    /// bounded. The active file is always spared. Caller holds <see cref="_gate"/>.
    /// </summary>
    private void Prune()
    {
        var files = ExistingFilesNewestFirst(); // newest first
        // Example: with _maxFiles 5 and 7 files, the two oldest are deleted.
        foreach (var path in files.Skip(_maxFiles))
        {
            // Never touch the file we're actively writing.
            if (string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(path); }
            catch { /* file locked/readonly — leave it */ }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Later Write calls reopen a file through the lazy path; disposal does not stop the
            // sink.
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
    }
}
