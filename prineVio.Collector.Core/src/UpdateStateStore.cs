using System.Text.Json;

namespace prineVio.Collector.Core;

/// <summary>
/// Disk-persisted updater state: the pending update and the failed-versions blocklist. Without
/// it, every timer tick and every start would rediscover and re-apply the same release in a loop;
/// with it, one update is applied once, with a bounded number of start attempts.
/// The state lives in <c>update-state.json</c> inside the given directory.
/// </summary>
public sealed class UpdateStateStore
{
    /// <summary>
    /// Upper bound on start attempts for one pending update; the enforcing code lives with the
    /// updater.
    /// </summary>
    public const int DefaultMaxStartAttempts = 3;
    /// <summary>
    /// Cap on the failed-versions blocklist kept in the state file.
    /// </summary>
    public const int MaxFailedVersions = 20;

    private const string FileName = "update-state.json";
    private readonly string _path;

    public UpdateStateStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>Full path of the state file (diagnostics).</summary>
    public string FilePath => _path;

    /// <summary>Loads the persisted state; a missing/corrupt file is an empty state, never a throw
    /// (a bad file must not wedge the updater).</summary>
    public UpdateState Load()
    {
        try
        {
            if (!File.Exists(_path)) return new UpdateState();
            var json = File.ReadAllText(_path);
            // A file holding the JSON literal null deserializes to null, so it also falls back to
            // an empty state.
            return JsonSerializer.Deserialize<UpdateState>(json, JsonOptions.CaseInsensitive) ?? new UpdateState();
        }
        catch
        {
            return new UpdateState();       // corrupt state → behave as no-pending, never crash
        }
    }

    /// <summary>Persists the state; when nothing is pending and the blocklist is empty, deletes the
    /// file (the state always reflects reality).</summary>
    public void Save(UpdateState state)
    {
        // An empty state is represented by the absence of the file, so Load of a missing file and
        // of an empty state agree.
        if (!state.HasPendingUpdate && state.FailedVersions.Count == 0)
        {
            Clear();
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a side file and then moving it over the target means a crash mid-write leaves
        // the previous state file intact, not a truncated one.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions.Export));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>Deletes the state file (best-effort; transient lock → the next Save overwrites).</summary>
    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch { /* best-effort */ }
    }
}
