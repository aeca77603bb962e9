/*
 * Stores a change-feed read position (a nullable file name and a nullable offset) for each target
 * and source pair in a table of the Collector cache database. Every public method opens its own
 * connection through Open, which creates the table if it is missing, and disposes that connection
 * before returning. Get falls back to the beginning when no row exists, Save inserts or replaces
 * the row, and both Clear overloads delete rows. A SqliteException from any of them is logged as a
 * warning and not rethrown.
 */
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;
using prineVio.Collector.Core.Cache;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Persists the change-feed read position per target and event source so the Collector resumes
/// after a restart instead of reprocessing every change since the beginning.
///
/// <para>Clearing these rows forces the next read to start again from the oldest retained event.</para>
///
/// <para>Stored in the Collector cache database.</para>
/// </summary>
public class ChangeCheckpointStore
{
    /// <summary>
    /// Passed to CollectorCacheDb.Open on each call; no connection is kept between calls.
    /// </summary>
    private readonly string _dbPath;
    private readonly IAfLogger _logger;

    public ChangeCheckpointStore(string dbPath, IAfLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentNullException.ThrowIfNull(logger);
        _dbPath = dbPath;
        _logger = logger;
    }

    /// <summary>
    /// Runs CREATE TABLE IF NOT EXISTS on every open, so a new cache database needs no separate
    /// setup step. The caller owns and must dispose the returned connection.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = CollectorCacheDb.Open(_dbPath, _logger);
        using var command = connection.CreateCommand();
        // COLLATE NOCASE on both key columns makes the primary key case-insensitive, so "Prod" and
        // "prod" share one row and the WHERE clauses below match either spelling.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS change_checkpoints (
                target_name TEXT NOT NULL COLLATE NOCASE,
                source_key TEXT NOT NULL COLLATE NOCASE,
                file_name TEXT NULL,
                file_offset INTEGER NULL,
                updated_utc TEXT NOT NULL,
                PRIMARY KEY (target_name, source_key)
            );
            """;
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>The last position read for the given target and source.</summary>
    public virtual ChangeCheckpoint Get(string targetName, string sourceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);

        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT file_name, file_offset FROM change_checkpoints WHERE target_name = $target AND source_key = $source";
            command.Parameters.AddWithValue("$target", targetName);
            command.Parameters.AddWithValue("$source", sourceKey);

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                // No row means nothing has been saved for this pair, or it was cleared, so reading
                // restarts at the oldest retained event.
                return ChangeCheckpoint.Beginning;
            }

            // Both columns are nullable, and a NULL is returned as null rather than as an empty
            // string or zero.
            var fileName = reader.IsDBNull(0) ? null : reader.GetString(0);
            long? offset = reader.IsDBNull(1) ? null : reader.GetInt64(1);
            return new ChangeCheckpoint(fileName, offset);
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught here. A failed read degrades to reprocessing from the
            // start, and other exception types still reach the caller.
            _logger.LogWarning(ex, "Failed to read the change-feed checkpoint for {Target}/{Source}; restarting from the oldest retained event.",
                targetName, sourceKey);
            return ChangeCheckpoint.Beginning;
        }
    }

    /// <summary>Stores the position read up to for the given target and source.</summary>
    public virtual void Save(string targetName, string sourceKey, ChangeCheckpoint checkpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        ArgumentNullException.ThrowIfNull(checkpoint);

        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The upsert keys on the primary key, so saving twice for the same pair leaves one row
            // holding the latest file, offset and timestamp.
            command.CommandText = """
                INSERT INTO change_checkpoints (target_name, source_key, file_name, file_offset, updated_utc)
                VALUES ($target, $source, $file, $offset, $now)
                ON CONFLICT (target_name, source_key) DO UPDATE SET
                    file_name = excluded.file_name,
                    file_offset = excluded.file_offset,
                    updated_utc = excluded.updated_utc
                """;
            command.Parameters.AddWithValue("$target", targetName);
            command.Parameters.AddWithValue("$source", sourceKey);
            // Null members are bound as DBNull.Value so they are stored as SQL NULL, which Get
            // reads back as null.
            command.Parameters.AddWithValue("$file", (object?)checkpoint.FileName ?? DBNull.Value);
            command.Parameters.AddWithValue("$offset", (object?)checkpoint.Offset ?? DBNull.Value);
            // The round-trip "o" format keeps the UTC kind in the stored text.
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            // A failed save is only logged, so after a restart Get returns the last stored
            // position and the events since then are read again.
            _logger.LogWarning(ex, "Failed to store the change-feed checkpoint for {Target}/{Source}.", targetName, sourceKey);
        }
    }

    /// <summary>Removes every source checkpoint for the target, forcing the next read to start over.</summary>
    public virtual void Clear(string targetName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetName);

        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Deletes the rows for every source of this target, so the next Get for any of them
            // returns the beginning.
            command.CommandText = "DELETE FROM change_checkpoints WHERE target_name = $target";
            command.Parameters.AddWithValue("$target", targetName);
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            _logger.LogWarning(ex, "Failed to clear change-feed checkpoints for {Target}.", targetName);
        }
    }

    /// <summary>
    /// Removes a single checkpoint row, so the next read of that source starts over.
    /// </summary>
    public virtual void Clear(string targetName, string sourceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);

        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Other sources of the same target keep their positions.
            command.CommandText = "DELETE FROM change_checkpoints WHERE target_name = $target AND source_key = $source";
            command.Parameters.AddWithValue("$target", targetName);
            command.Parameters.AddWithValue("$source", sourceKey);
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            _logger.LogWarning(ex, "Failed to clear the change-feed checkpoint for {Target} / {Source}.", targetName, sourceKey);
        }
    }
}
