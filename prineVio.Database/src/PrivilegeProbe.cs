using System.Data.Common;

using prineVio.Contracts;

namespace prineVio.Database;

/// <summary>
/// Reads what the JOB is allowed to do, so collectors can SKIP with a precise "missing privilege"
/// reason instead of surfacing a raw "permission denied" mid-scan. Best-effort
/// and read-only: a probe that itself can't run (locked-down catalog views) returns "unknown →
/// assume granted" rather than blocking the scan.
/// </summary>
public sealed class PrivilegeProbe
{
    public string Engine { get; }
    public bool ProbeUnsupported { get; private init; }

    private PrivilegeProbe(string engine, bool probeUnsupported = false)
    {
        Engine = engine;
        ProbeUnsupported = probeUnsupported;
    }

    /// <summary>
    /// Every set here ignores case, so AcceptedNames match whatever casing the catalog returns.
    /// </summary>
    private readonly HashSet<string> _serverRoles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _serverPermissions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _rolesByDatabase = new(StringComparer.OrdinalIgnoreCase);
    private bool _isSuperuser;

    /// <summary>Probe an ALREADY-OPEN connection (the same one a pass's collectors share).</summary>
    public static async Task<PrivilegeProbe> RunAsync(string dbType, DbConnection openConnection,
        CancellationToken ct = default)
    {
        // Normalize decides the engine name compared below. Any engine other than mssql or oracle
        // yields a probe under which every check passes.
        var engine = DatabaseConnectionFactory.Normalize(dbType);
        if (engine != "mssql" && engine != "oracle")
            return new PrivilegeProbe(engine, probeUnsupported: true);

        var probe = new PrivilegeProbe(engine, probeUnsupported: false);
        try
        {
            if (engine == "mssql")
            {
                await using var cmd = openConnection.CreateCommand();
                cmd.CommandText = "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT)";
                // Each probe query has a 10-second limit, so a slow catalog ends in the catch and
                // is reported as unknown instead of stalling the pass.
                cmd.CommandTimeout = 10;
                var edition = await cmd.ExecuteScalarAsync(ct);
                // The probe built above is dropped here, so nothing already gathered survives.
                // Every later check on this instance passes because ProbeUnsupported is true.
                if (edition is int e && e == 5) // Azure SQL DB — no server-level role/permission model
                    return new PrivilegeProbe(engine, probeUnsupported: true);
                await PopulateSqlServerAsync(openConnection, probe, ct);
            }
            else
            {
                await PopulateOracleAsync(openConnection, probe, ct);
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Can't reliably read the grant surface → treat as unknown, never "missing". Never mask
            // cancellation — callers that set ct.IsCancellationRequested rely on it bubbling.
            return new PrivilegeProbe(engine, probeUnsupported: true);
        }
        return probe;
    }

    /// <summary>
    /// True when the connected principal meets every applicable entry in <paramref name="required"/>.
    /// Evaluation is OPTIMISTIC for unverifiable cases: if <see cref="ProbeUnsupported"/>
    /// (probing failed or is impossible) every entry is assumed granted — never reject on data we
    /// couldn't read. The real safety for dangerous operations is the OBSERVED-impact gate enforced
    /// by the action runners themselves, not this advisory check.
    /// </summary>
    public bool Satisfies(IEnumerable<RequiredPrivilege>? required, out List<RequiredPrivilege> missing)
    {
        // missing is always a fresh list, and it is empty when required is null.
        missing = new();
        if (required == null) return true;
        foreach (var p in required)
            if (AppliesToThisEngine(p) && !HasPrivilege(p)) missing.Add(p);
        return missing.Count == 0;
    }

    /// <summary>True when this single entry is satisfied (always true when probing is unsupported).</summary>
    public bool HasPrivilege(RequiredPrivilege p)
    {
        // The engine filter is repeated here because callers may call HasPrivilege directly and
        // bypass Satisfies.
        if (!AppliesToThisEngine(p)) return true;
        if (ProbeUnsupported) return true; // unknown grant surface → optimistic; advisory only

        // A missing Scope means a server check and a missing Type means a permission check. For
        // example, a null/null entry tests _serverPermissions.
        var scope = (p.Scope ?? "server").ToLowerInvariant();
        var type = (p.Type ?? "permission").ToLowerInvariant();
        var isSysadmin = _isSuperuser;
        bool HoldsAny(HashSet<string> held) =>
            p.AcceptedNames.Any(held.Contains);
        // db_owner functionally implies all fixed + custom database roles.
        bool HasDbRole(HashSet<string> roles) =>
            isSysadmin || roles.Contains("db_owner") || HoldsAny(roles);

        if (scope == "database" && !string.IsNullOrEmpty(p.Database))
        {
            // Only msdb is ever put in this map, so a role check against any other database name
            // falls through to optimistic true.
            if (!_rolesByDatabase.TryGetValue(p.Database!, out var dbRoles)) return true; // unknown → optimistic
            if (type == "role") return HasDbRole(dbRoles);
            return true; // database-scoped PERMISSIONS not probed → optimistic (advisory only)
        }
        // A database-scoped entry with no Database name cannot be looked up, so it passes.
        if (scope == "database") return true;

        if (scope == "server")
        {
            return type switch
            {
                "role" => isSysadmin ? true : HoldsAny(_serverRoles),
                "permission" => isSysadmin ? true : HoldsAny(_serverPermissions),
                _ => true,
            };
        }
        // Unrecognised types and scopes always pass, so a misspelt Scope never blocks a collector.
        return true; // unknown scope → optimistic
    }

    // "any"/null = any engine; "sqlserver" and "sql" = aliases for the SQL engine (mssql).
    private bool AppliesToThisEngine(RequiredPrivilege p) =>
        string.IsNullOrWhiteSpace(p.Engine)
        || string.Equals(p.Engine, "any", StringComparison.OrdinalIgnoreCase)
        || string.Equals(p.Engine, Engine, StringComparison.OrdinalIgnoreCase)
        || (Engine == "mssql"
            && (string.Equals(p.Engine, "sqlserver", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Engine, "sql", StringComparison.OrdinalIgnoreCase)));

    private static async Task PopulateOracleAsync(DbConnection conn, PrivilegeProbe probe, CancellationToken ct)
    {
        // SESSION_ROLES lists the roles enabled in this session; SESSION_PRIVS the system
        // privileges currently available to it. Holding DBA counts as superuser. Never use
        // ROLE_ROLE_PRIVS/ROLE_TAB_PRIVS, which describe what ANOTHER role can do.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT CAST('role' AS VARCHAR2(4)) AS Kind, ROLE AS Name FROM SESSION_ROLES
UNION ALL
SELECT CAST('perm' AS VARCHAR2(4)) AS Kind, PRIVILEGE AS Name FROM SESSION_PRIVS
""";
        cmd.CommandTimeout = 10;
        await using var rdr = await cmd.ExecuteReaderAsync(ct);
        while (await rdr.ReadAsync(ct))
        {
            // Rows with a NULL name are skipped so that GetString never throws on them.
            if (rdr.IsDBNull(1)) continue;
            var set = rdr.GetString(0) == "role" ? probe._serverRoles : probe._serverPermissions;
            set.Add(rdr.GetString(1));
        }
        // The set uses OrdinalIgnoreCase, so "DBA" matches regardless of how the view cases it.
        probe._isSuperuser = probe._serverRoles.Contains("DBA");
    }

    private static async Task PopulateSqlServerAsync(DbConnection conn, PrivilegeProbe probe, CancellationToken ct)
    {
        // Explicit SERVER permissions first, then the fixed server role memberships.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT permission_name FROM sys.fn_my_permissions(NULL, 'SERVER')";
            cmd.CommandTimeout = 10;
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct)) probe._serverPermissions.Add(rdr.GetString(0));
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
SELECT 'sysadmin'       AS RoleName, 'server' AS Scope, IS_SRVROLEMEMBER('sysadmin')       AS IsMember
UNION ALL SELECT 'serveradmin',     'server', IS_SRVROLEMEMBER('serveradmin')
UNION ALL SELECT 'securityadmin',   'server', IS_SRVROLEMEMBER('securityadmin')
UNION ALL SELECT 'processadmin',    'server', IS_SRVROLEMEMBER('processadmin')
UNION ALL SELECT 'setupadmin',      'server', IS_SRVROLEMEMBER('setupadmin')
UNION ALL SELECT 'bulkadmin',       'server', IS_SRVROLEMEMBER('bulkadmin')
UNION ALL SELECT 'diskadmin',       'server', IS_SRVROLEMEMBER('diskadmin')
UNION ALL SELECT 'dbcreator',       'server', IS_SRVROLEMEMBER('dbcreator')
UNION ALL SELECT 'public',          'server', IS_SRVROLEMEMBER('public')
""";
            cmd.CommandTimeout = 10;
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                // IS_SRVROLEMEMBER can return NULL, for example when it cannot evaluate the role.
                // NULL is counted as not a member.
                if (!rdr.IsDBNull(2) && rdr.GetInt32(2) == 1)
                    probe._serverRoles.Add(rdr.GetString(0));
            }
        }

        probe._isSuperuser = probe._serverRoles.Contains("sysadmin");

        // Probe msdb fixed database roles once (used for database-scope privilege checks).
        await ProbeMsdbAsync(conn, probe, ct);
    }

    /// <summary>
    /// msdb DATABASE roles via a SINGLE multi-result batch: HAS_DBACCESS first, then the role
    /// memberships evaluated inside msdb through msdb.sys.sp_executesql, so IS_ROLEMEMBER resolves
    /// against msdb and not the connection's current database. Never changes the shared connection's database.
    /// </summary>
    private static async Task ProbeMsdbAsync(DbConnection conn, PrivilegeProbe probe, CancellationToken ct)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
DECLARE @access INT = HAS_DBACCESS('msdb');
SELECT @access AS HasAccess;
IF @access = 1
    EXEC msdb.sys.sp_executesql N'
    SELECT ''SQLAgentUserRole''   AS RoleName, IS_ROLEMEMBER(''SQLAgentUserRole'')   AS IsMember
    UNION ALL SELECT ''SQLAgentReaderRole'',   IS_ROLEMEMBER(''SQLAgentReaderRole'')
    UNION ALL SELECT ''SQLAgentOperatorRole'', IS_ROLEMEMBER(''SQLAgentOperatorRole'')
    UNION ALL SELECT ''DatabaseMailUserRole'', IS_ROLEMEMBER(''DatabaseMailUserRole'')
    UNION ALL SELECT ''db_datareader'',        IS_ROLEMEMBER(''db_datareader'')
    UNION ALL SELECT ''db_owner'',             IS_ROLEMEMBER(''db_owner'')';
""";
            cmd.CommandTimeout = 10;
            await using var rdr = await cmd.ExecuteReaderAsync(ct);

            // First resultset: HAS_DBACCESS check. NULL or no row → msdb stays unknown (optimistic).
            if (!await rdr.ReadAsync(ct) || rdr.IsDBNull(0)) return;

            // An explicit 0 is recorded as an empty role set, so database role checks against msdb
            // fail. A NULL, handled above, leaves msdb absent and optimistic.
            if (rdr.GetInt32(0) != 1)
            {
                // No access to msdb → no roles there.
                probe._rolesByDatabase["msdb"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            // "public" is seeded because every principal with access to a database is a member of
            // its public role. It is never read from the batch.
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "public" };
            // The set is stored before the second resultset is read, so a failure partway through
            // still leaves the roles collected up to that point.
            probe._rolesByDatabase["msdb"] = roles;
            try
            {
                // Second resultset: role memberships evaluated in the msdb context.
                if (await rdr.NextResultAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        if (!rdr.IsDBNull(1) && rdr.GetInt32(1) == 1)
                            roles.Add(rdr.GetString(0));
                    }
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Keep the roles read so far.
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Outer exception → treat msdb as NOT usable (not "empty access").
            probe._rolesByDatabase.Remove("msdb");
        }
    }
}

/// <summary>
/// Classifies a collector/probe failure as a query TIMEOUT so the job
/// records CollectionFailureKind.Timeout instead of a generic collection failure — matters under a
/// job-level execution timeout, where generic catches would otherwise misreport "timeout".
/// </summary>
public static class QueryTimeoutError
{
    /// <summary>
    /// The decision rests entirely on DbErrorClassifier. This type only narrows its result to the
    /// Timeout kind.
    /// </summary>
    public static bool IsTimeout(Exception error) =>
        DbErrorClassifier.Classify(error) == CollectionFailureKind.Timeout;

    /// <summary>
    /// This overload is for callers that kept only the error text, or none at all.
    /// </summary>
    public static bool IsTimeout(string? message) =>
        DbErrorClassifier.Classify(message) == CollectionFailureKind.Timeout;
}
