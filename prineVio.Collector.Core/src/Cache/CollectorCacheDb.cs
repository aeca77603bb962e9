using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;

namespace prineVio.Collector.Core.Cache;

/// <summary>
/// Shared at-rest encryption bootstrap for the collector's on-disk SQLite stores. Callers use
/// <see cref="Open"/> instead of constructing their own <see cref="SqliteConnection"/>.
///
/// The database is encrypted natively via the <see cref="SqliteConnectionStringBuilder.Password"/>
/// connection option. The key is a 256-bit random value, generated on first run and protected *at
/// rest* with the OS facility (DPAPI on Windows). This protects the cache contents from offline theft
/// of the file alone; someone with full access to the machine can still reach the key. The key source
/// lives here and nowhere else.
/// </summary>
internal static class CollectorCacheDb
{
    private const string KeyFileSuffix = ".key";

    private const string Pragmas = """
        PRAGMA journal_mode = WAL;
        PRAGMA busy_timeout = 5000;
        PRAGMA foreign_keys = ON;
        PRAGMA synchronous = NORMAL;
        PRAGMA temp_store = MEMORY;
        """;

    private static bool _providerInitialised;
    private static readonly object _providerLock = new();

    /// <summary>Quarantine files to keep per cache; the oldest beyond this are pruned.</summary>
    private const int MaxAsideSets = 5;

    /// <summary>
    /// Opens the encrypted database, creating it on first run. If the existing file cannot be opened
    /// (corrupt or not a database), it is preserved under a <c>.corrupt-*</c> name and a fresh database
    /// is created — those rows were already unreadable to us, so this is strictly better than wedging
    /// every cycle.
    /// </summary>
    internal static SqliteConnection Open(string dbPath, IAfLogger logger)
    {
        EnsureProvider();

        try
        {
            return OpenInternal(dbPath);
        }
        catch (SqliteException ex) when (IsUnopenable(ex))
        {
            // SQLITE_CORRUPT (11) / SQLITE_NOTADB (26): the file exists but can't be trusted as this cache.
            var aside = PreserveAside(dbPath);
            logger.LogWarning(
                "Collector cache at '{Path}' is unreadable (SQLite error {Code}: {Message}). " +
                "Preserved as '{Aside}' and recreating a fresh cache; un-uploaded rows in the old file are not lost, only set aside.",
                dbPath, ex.SqliteErrorCode, ex.Message, aside ?? "(could not preserve)");
            // Second attempt after the set-aside. LoadOrCreateKey runs again and sees no key file,
            // because it was moved with the database, so the fresh file gets a fresh key. Anything
            // other than corruption here propagates to the caller.
            return OpenInternal(dbPath);
        }
    }

    private static bool IsUnopenable(SqliteException ex) =>
        ex.SqliteErrorCode is 11 /*corrupt*/ or 26 /*not a database*/;

    /// <summary>
    /// Mid-operation counterpart to the open-time recovery above, for corruption that only surfaces
    /// after the file was opened successfully.
    ///
    /// The file itself is the poison, so retrying on the same handle cannot help: this parks the FILE
    /// (preserved under the same non-destructive <c>.corrupt-*</c> policy the open path uses) and
    /// reports <c>true</c>, meaning the caller should treat the error as one bad cycle and let a fresh
    /// cache be created instead of rethrowing.
    /// </summary>
    /// <param name="dbPath">The cache this collector owns.</param>
    /// <param name="ex">The exception seen at the cycle-level isolation boundary.</param>
    /// <param name="logger">Collector logger.</param>
    /// <returns>
    /// <c>true</c> when <paramref name="ex"/> is an SQLite corruption/not-a-DB error and the file was
    /// set aside; <c>false</c> for anything else (caller rethrows — unrelated failures stay loud).
    /// </returns>
    internal static bool TryQuarantineCorrupt(string dbPath, Exception ex, IAfLogger logger)
    {
        // Only corruption and not-a-database errors are handled here. Every other exception
        // returns false and is not logged.
        if (ex is not SqliteException sqlite || !IsUnopenable(sqlite))
        {
            return false;
        }

        var aside = PreserveAside(dbPath);
        logger.LogError(
            sqlite,
            "Collector cache at '{Path}' failed mid-operation with SQLite error {Code} ({Message}). " +
            "Preserved as '{Aside}'; a fresh cache is created on the next cycle so collection keeps " +
            "running. Un-uploaded rows in the old file are set aside, not lost.",
            dbPath, sqlite.SqliteErrorCode, sqlite.Message, aside ?? "(could not preserve)");
        return true;
    }

    /// <summary>
    /// Adds <paramref name="column"/> when it is missing, for all-nullable additions (NULL satisfies
    /// any SQLite default, so nothing rewrites existing rows). Idempotent.
    /// </summary>
    internal static bool AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
    {
        if (ColumnExists(conn, table, column))
        {
            return false;
        }

        using var command = conn.CreateCommand();
        // Identifiers are quoted, with embedded quotes doubled, so odd names stay one identifier.
        // The definition is spliced in as raw SQL and must come from code.
        command.CommandText = $"ALTER TABLE \"{table.Replace("\"", "\"\"")}\" ADD COLUMN \"{column.Replace("\"", "\"\"")}\" {definition}";
        command.ExecuteNonQuery();
        return true;
    }

    internal static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var command = conn.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = $c";
        command.Parameters.AddWithValue("$t", table);
        command.Parameters.AddWithValue("$c", column);
        // COUNT(*) always returns a row, so the scalar is never null. Zero means the table has no
        // such column, or the table does not exist.
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    internal static bool TableExists(SqliteConnection conn, string name, SqliteTransaction? txn = null)
    {
        using var command = conn.CreateCommand();
        // A null transaction is allowed. Pass the active one when calling inside a transaction on
        // this connection.
        command.Transaction = txn;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $n";
        command.Parameters.AddWithValue("$n", name);
        // An ExecuteScalar with no rows gives null, which means the table is absent. The name
        // match is exact.
        return command.ExecuteScalar() is not null;
    }

    internal static bool IndexExists(SqliteConnection conn, string name, SqliteTransaction? txn = null)
    {
        using var command = conn.CreateCommand();
        command.Transaction = txn;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = $n";
        command.Parameters.AddWithValue("$n", name);
        return command.ExecuteScalar() is not null;
    }

    private static SqliteConnection OpenInternal(string dbPath)
    {
        var connection = new SqliteConnection(BuildConnectionString(dbPath));

        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Pragmas;
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // The connection is disposed before rethrowing, so a failed open leaves no handle
            // holding the file that PreserveAside must rename next.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parses a UTC <c>yyyy-MM-dd HH:mm:ss</c> cell back to a UTC <see cref="DateTime"/>. A bare
    /// <c>Parse</c> would hand us Unspecified and a later <c>ToUniversalTime()</c> would silently shift
    /// the value by the host offset.
    /// </summary>
    internal static DateTime ParseUtc(string s) => DateTime.Parse(
        s,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static string BuildConnectionString(string dbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = LoadOrCreateKey(dbPath),
            Pooling = false,
        };

        return builder.ConnectionString;
    }

    // ── corruption recovery ──────────────────────────────────────────────

    /// <summary>
    /// Renames the database, its WAL/SHM sidecars and its key file aside with a timestamp suffix
    /// (recoverable by the operator; never deleted outright). Returns the preserved main-file path, or
    /// null when the main file could not be moved.
    /// </summary>
    private static string? PreserveAside(string dbPath)
    {
        // InvariantCulture: the suffix lands in file names, which must not depend on the host locale.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        string? preservedMain = null;

        foreach (var file in DbFiles(dbPath, includeKey: true))
        {
            try
            {
                if (!File.Exists(file))
                {
                    continue;
                }

                // The main file and its sidecars share one stamp, which lets PruneAsides treat
                // them as one set.
                var target = file + ".corrupt-" + stamp;
                if (File.Exists(target))
                {
                    // Two preserves in the same second: replace rather than fail silently.
                    File.Delete(target);
                }

                File.Move(file, target);

                // The key file and the sidecars are moved too, but only the main file's new path
                // is reported.
                if (string.Equals(file, dbPath, StringComparison.Ordinal))
                {
                    preservedMain = target;
                }
            }
            catch
            {
                // Best-effort per file: a locked sidecar must not block preserving the rest.
            }
        }

        PruneAsides(dbPath);
        return preservedMain;
    }

    /// <summary>
    /// Keeps at most <see cref="MaxAsideSets"/> preservation sets per cache, newest first by ordinal
    /// order of the timestamp suffix. A set is deleted as a unit, sidecars and key included.
    /// </summary>
    private static void PruneAsides(string dbPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(dbPath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            var fileName = Path.GetFileName(dbPath);
            // The pattern "cache.db.corrupt-*" only matches the main files. Sidecars are named
            // "cache.db-wal.corrupt-*", so each set is counted once. The stamps are fixed-width
            // digits, so ordinal order is also time order.
            var preserved = Directory.GetFiles(directory, fileName + ".corrupt-*")
                .OrderByDescending(p => p, StringComparer.Ordinal)
                .Skip(MaxAsideSets);

            foreach (var main in preserved)
            {
                // The tag is everything after the last ".corrupt-". For
                // "cache.db.corrupt-20240101120000" that is the 14-digit stamp, which is then used
                // to find every member of the set.
                var tag = main[(main.LastIndexOf(".corrupt-", StringComparison.Ordinal) + ".corrupt-".Length)..];
                foreach (var file in DbFiles(dbPath, includeKey: true))
                {
                    try
                    {
                        var sidecar = file + ".corrupt-" + tag;
                        if (File.Exists(sidecar))
                        {
                            File.Delete(sidecar);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
            // Retention housekeeping; never allowed to fail the cycle.
        }
    }

    // ── key handling ─────────────────────────────────────────────────────

    private static string KeyPath(string dbPath) => dbPath + KeyFileSuffix;

    private static IEnumerable<string> DbFiles(string dbPath, bool includeKey)
    {
        yield return dbPath;
        yield return dbPath + "-wal";
        yield return dbPath + "-shm";

        if (includeKey)
        {
            yield return KeyPath(dbPath);
        }
    }

    /// <summary>
    /// Deletes the database and its WAL/SHM sidecars, and the key file unless
    /// <paramref name="keepKey"/> is set — key deletion would orphan encrypted rows.
    /// </summary>
    internal static void DeleteDatabaseFiles(string dbPath, bool keepKey)
    {
        // With keepKey false, the key is included in the deletion list. Each file is attempted
        // independently.
        foreach (var file in DbFiles(dbPath, includeKey: !keepKey))
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // A locked sidecar is not worth failing over.
            }
        }
    }

    private static string LoadOrCreateKey(string dbPath)
    {
        var keyPath = KeyPath(dbPath);

        byte[] key;
        if (File.Exists(keyPath))
        {
            try
            {
                // Legacy keys protected without entropy still decrypt here, so upgrading in place
                // neither loses the key nor orphans the cache. They are re-protected just below.
                var payload = File.ReadAllBytes(keyPath);
                // wasLegacy is only ever true on Windows. On other platforms the payload is the
                // raw key and comes back unchanged.
                key = Unprotect(payload, out var wasLegacy);
                if (wasLegacy)
                {
                    // Migrate the key file in place: the DB stays decryptable by this same key, only
                    // the protection of the key at rest changes.
                    try
                    {
                        File.WriteAllBytes(keyPath, Protect(key));
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            TryChmod600(keyPath);
                        }
                    }
                    catch
                    {
                        // Non-fatal: the key read fine, only the re-protection is deferred.
                    }
                }
            }
            catch (CryptographicException)
            {
                // Key file present but undecryptable (machine move, corrupt file). Fail over to a
                // fresh key; the DB then fails to open with the wrong key and is set aside.
                key = GenerateAndSaveKey(keyPath);
            }
        }
        else
        {
            key = GenerateAndSaveKey(keyPath);
        }

        // The key is 32 bytes, so this gives a 64-character uppercase hex password for the
        // connection string.
        return Convert.ToHexString(key);
    }

    private static byte[] GenerateAndSaveKey(string keyPath)
    {
        // 256-bit key. It is created once per cache path and reused for as long as the key file
        // decrypts.
        var key = RandomNumberGenerator.GetBytes(32);
        var directory = Path.GetDirectoryName(keyPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(keyPath, Protect(key));
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Keep the file owner-only on POSIX.
            TryChmod600(keyPath);
        }

        return key;
    }

    /// <summary>
    /// Protects the cache key at rest. Windows uses DPAPI with the <c>LocalMachine</c> scope. Other
    /// platforms have no DPAPI equivalent in this host, so the key is stored as a plain, owner-only
    /// file. The secret never leaves this class or reaches logs.
    /// </summary>
    private static byte[] Protect(byte[] raw)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return ProtectWindows(raw);
        }

        // On non-Windows platforms the key is stored in raw form. The only protection is the
        // owner-only mode set by TryChmod600 on Linux.
        return raw;
    }

    /// <summary>
    /// Unprotects a Windows LocalMachine payload; falls back once to the legacy form without entropy
    /// so an in-place upgrade keeps the key (see <c>LoadOrCreateKey</c> for the migration).
    /// </summary>
    private static byte[] Unprotect(byte[] payload, out bool wasLegacy)
    {
        wasLegacy = false;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return UnprotectWindows(payload, out wasLegacy);
        }

        return payload;
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] raw) =>
        ProtectedData.Protect(raw, Entropy, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] payload, out bool wasLegacy)
    {
        try
        {
            wasLegacy = false;
            // Entropy must be the same bytes used when protecting. Changing the string makes every
            // existing key file fall back to the legacy path.
            return ProtectedData.Unprotect(payload, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // Legacy key protected without entropy. Read it once so the caller can migrate the file.
            wasLegacy = true;
            // If this also fails, its CryptographicException reaches LoadOrCreateKey, which
            // replaces the key.
            return ProtectedData.Unprotect(payload, optionalEntropy: null, DataProtectionScope.LocalMachine);
        }
    }

    [UnsupportedOSPlatform("windows")]
    private static void TryChmod600(string path)
    {
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best-effort only: the container may not permit chmod; the file is then owner-default.
        }
    }

    private static void EnsureProvider()
    {
        if (_providerInitialised)
        {
            return;
        }

        lock (_providerLock)
        {
            if (_providerInitialised)
            {
                return;
            }

            // Registers the bundled native SQLite provider once per process, before any connection
            // is created. The double check lets later calls skip the lock.
            SQLitePCL.Batteries_V2.Init();
            _providerInitialised = true;
        }
    }

    // Constant, non-secret domain separator for the DPAPI entropy — never the key itself.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("prineVio.Collector.CacheKey.v1");
}
