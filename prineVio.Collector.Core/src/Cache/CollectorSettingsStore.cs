/*
 * Stores the collector's settings as text key/value rows in a table of the encrypted cache
 * database. The constructor opens the connection through CollectorCacheDb.Open and then creates
 * the settings table if it is absent, so every later method can assume the table exists. The
 * instance owns that one connection until Dispose.
 */
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;

namespace prineVio.Collector.Core.Cache;

/// <summary>
/// Durable name/value store for the collector's own operational settings, kept in the same
/// encrypted cache database as its other tables.
///
/// Values are opaque text; typed wrappers live next to their consumers, not here — storage stays
/// dumb on purpose.
/// </summary>
public sealed class CollectorSettingsStore : IDisposable
{
    private readonly SqliteConnection _conn;

    public CollectorSettingsStore(string dbPath, IAfLogger<CollectorSettingsStore> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentNullException.ThrowIfNull(logger);

        // Open replaces an unreadable cache file with an empty one, so settings held in that file
        // read as missing afterwards.
        _conn = CollectorCacheDb.Open(dbPath, logger);
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS settings (
                key         TEXT PRIMARY KEY,
                value       TEXT NOT NULL,
                updated_utc TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public string? Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // When no row matches, ExecuteScalar returns null, so a missing key yields null rather
        // than an exception.
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        using var cmd = _conn.CreateCommand();
        // The upsert keeps one row per key: setting an existing key overwrites its value and
        // updated_utc instead of failing on the primary key.
        cmd.CommandText = """
            INSERT INTO settings (key, value, updated_utc) VALUES ($k, $v, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_utc = excluded.updated_utc
            """;
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyDictionary<string, string> GetAll()
    {
        // Ordinal comparison matches SQLite's default binary, case-sensitive comparison of TEXT
        // keys.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM settings";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            map[reader.GetString(0)] = reader.GetString(1);
        }

        return map;
    }

    public void Dispose() => _conn.Dispose();
}
