using System.Data.Common;
using Alvavan.Shared.Logging;
using prineVio.Database;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Installs or refreshes Alvavan's OWN change-feed SQL audit (server-level
/// <c>CREATE SERVER AUDIT</c> + specification), and removes it again on request.
/// <para>
/// Every DDL this type issues is a standard SQL Server construct (the
/// <c>CREATE/ALTER/DROP SERVER AUDIT</c> family). On Azure SQL Database server
/// audits cannot be created, so the install attempt is skipped there outright by
/// reading <c>EngineEdition</c> first — see <see cref="AzureSqlDatabaseEngineEdition"/>.
/// </para>
/// <para>
/// An audit that already exists under this collector's expected name but carries
/// action groups this collector never authors (see <see cref="IsOwnedDefinition"/>)
/// is read as it stands: it is never replaced, extended, enabled or dropped.
/// </para>
/// </summary>
public class ChangeAuditInstaller
{
    /// <summary>Default server-audit name.</summary>
    public const string DefaultAuditName = "Alvavan_Audit";

    /// <summary>Default server-audit-specification name — see <see cref="DefaultAuditName"/>.</summary>
    public const string DefaultSpecificationName = "Alvavan_Audit_Spec";

    /// <summary>
    /// <c>EngineEdition</c> value meaning Azure SQL Database — see
    /// <see cref="ChangeSourceCapabilities.EngineEdition"/>. A managed platform on
    /// which <c>CREATE SERVER AUDIT</c> is not available, so no install is attempted.
    /// </summary>
    private const int AzureSqlDatabaseEngineEdition = 5;

    private readonly IAfLogger<ChangeAuditInstaller> _logger;
    private readonly string _auditName;
    private readonly string _specificationName;

    /// <summary>
    /// Keeps this type transport-agnostic: every operation takes a bare
    /// <c>connectionString</c>.
    /// </summary>
    public ChangeAuditInstaller(
        IAfLogger<ChangeAuditInstaller> logger,
        string auditName = DefaultAuditName,
        string specificationName = DefaultSpecificationName)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        ArgumentException.ThrowIfNullOrWhiteSpace(specificationName);
        _logger = logger;
        _auditName = auditName;
        _specificationName = specificationName;
    }

    /// <summary>
    /// Brings this collector's own audit + specification to the desired state
    /// (<see cref="ChangeAuditDefinition.DesiredActionGroups"/>): creates whatever
    /// is missing (a specification that lacks a desired group is created again) and
    /// enables whatever is disabled. An enabled audit that already
    /// covers the required action groups is used as it is, and a same-named audit
    /// this collector did not author is left untouched.
    /// </summary>
    /// <param name="connectionString">The <c>MsSqlSource</c>'s own connection string.</param>
    /// <param name="capabilities">The freshly polled capability snapshot this attempt is gated on — it must show that audit files can be read.</param>
    /// <param name="requiredActionGroups">
    /// The action groups that must be covered by an existing audit for it to count
    /// as already covering the need, or null/empty for
    /// <see cref="ChangeAuditDefinition.DesiredActionGroups"/>. A newly created
    /// specification always carries <see cref="ChangeAuditDefinition.DesiredActionGroups"/>.
    /// </param>
    public virtual async Task<AuditInstallOutcome> EnsureAsync(
        string connectionString,
        ChangeSourceCapabilities capabilities,
        IReadOnlySet<string>? requiredActionGroups = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentNullException.ThrowIfNull(capabilities);

        if (!capabilities.CanReadAuditFile)
        {
            return AuditInstallOutcome.NotPossible;
        }

        // An enabled audit already covering every required action group (whatever
        // it is named) is a complete answer — no new server object needed.
        var coveringAudit = FindCoveringAudit(capabilities, requiredActionGroups);
        if (coveringAudit is not null)
        {
            _logger.LogInformation(
                "An existing audit '{Audit}' already covers every action group this collector reads; nothing created.",
                coveringAudit);
            return AuditInstallOutcome.AlreadyCovered;
        }

        if (capabilities.EngineEdition == AzureSqlDatabaseEngineEdition)
        {
            return AuditInstallOutcome.NotPossible;
        }

        try
        {
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(
                "mssql", connectionString, ct).ConfigureAwait(false);

            var live = await ReadLiveStateAsync(conn, _auditName, _specificationName, ct).ConfigureAwait(false);
            // An audit present with no specification attached at all counts as a repair case: ownership is
            // not checked, so the specification is recreated under the existing audit.
            var specificationMissing = live.AuditExists && !live.SpecificationExists && live.ActionGroups.Count == 0;
            // Ownership is judged from the action groups of every specification attached to the
            // audit, so a second specification holding any other group makes the audit foreign.
            // With no specification the group set is empty, and IsOwnedDefinition would return
            // false.
            if (live.AuditExists && !specificationMissing && !IsOwnedDefinition(_auditName, _auditName, live.ActionGroups))
            {
                _logger.LogInformation(
                    "Audit '{Audit}' was not authored by this collector (action groups: {Groups}), so it is read as it stands rather than replaced or extended.",
                    _auditName,
                    live.ActionGroups.Count == 0 ? "none" : string.Join(", ", live.ActionGroups.Order(StringComparer.Ordinal)));
                // A foreign audit is never enabled here. It counts as covering only if it and the
                // specification are already both on and it carries every required action group,
                // and otherwise nothing can be done.
                return live.AuditEnabled && live.SpecificationEnabled
                       && (requiredActionGroups is { Count: > 0 }
                           ? requiredActionGroups
                           : ChangeAuditDefinition.DesiredActionGroups).All(live.ActionGroups.Contains)
                    ? AuditInstallOutcome.AlreadyCovered
                    : AuditInstallOutcome.NotPossible;
            }

            // Besides the state only missing groups count, not extra ones, so an owned audit that is
            // enabled but still carries dropped groups such as DBCC_GROUP is left as it is.
            var specificationCurrent = live.SpecificationExists
                && ChangeAuditDefinition.DesiredActionGroups.All(live.ActionGroups.Contains);
            if (live.AuditExists && live.AuditEnabled && live.SpecificationEnabled && specificationCurrent)
            {
                return AuditInstallOutcome.AlreadyCurrent;
            }

            // The permission check runs after the read-only outcomes so that a low-privilege login
            // can still report AlreadyCovered or AlreadyCurrent.
            if (!live.CanAlterServerAudit)
            {
                _logger.LogInformation(
                    "This login cannot create or alter a server audit, so audit '{Audit}' is left unmanaged; the server stays on scheduled polling for these signals.",
                    _auditName);
                return AuditInstallOutcome.NotPossible;
            }

            if (!live.AuditExists)
            {
                // If the error-log directory could not be derived, LogDirectory is empty and
                // BuildCreateAuditSql throws. The general catch turns that into Failed.
                await ExecuteAsync(conn, ChangeAuditDefinition.BuildCreateAuditSql(_auditName, live.LogDirectory), ct)
                    .ConfigureAwait(false);
            }
            // A newly created audit is disabled, so AuditEnabled from the earlier read is false
            // and this branch always runs after a create.
            if (!live.AuditEnabled)
            {
                await ExecuteAsync(conn, ChangeAuditDefinition.BuildEnableAuditSql(_auditName), ct).ConfigureAwait(false);
            }

            // A specification that lacks a desired group is dropped and created again with all of
            // them. A new specification is created with STATE = ON, so it needs no separate enable step.
            if (live.SpecificationExists && !specificationCurrent)
            {
                await ExecuteAsync(conn, ChangeAuditDefinition.BuildDropSpecificationSql(_specificationName), ct)
                    .ConfigureAwait(false);
            }
            if (!specificationCurrent)
            {
                await ExecuteAsync(conn,
                    ChangeAuditDefinition.BuildCreateSpecificationSql(
                        _specificationName, _auditName, ChangeAuditDefinition.DesiredActionGroups), ct)
                    .ConfigureAwait(false);
            }
            else if (!live.SpecificationEnabled)
            {
                await ExecuteAsync(conn, ChangeAuditDefinition.BuildEnableSpecificationSql(_specificationName), ct)
                    .ConfigureAwait(false);
            }

            _logger.LogInformation(
                "Installed change-feed audit '{Audit}' + specification '{Spec}' carrying {Count} action group(s).",
                _auditName, _specificationName, ChangeAuditDefinition.DesiredActionGroups.Count);
            // Installed is returned even when the only change was enabling a disabled object.
            return AuditInstallOutcome.Installed;
        }
        catch (OperationCanceledException)
        {
            // This has to come before the general catch, or a cancellation would be reported as
            // Failed.
            throw; // CancellationToken discipline — never swallowed.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not install the change-feed audit '{Audit}'; the server stays on scheduled polling.",
                _auditName);
            return AuditInstallOutcome.Failed;
        }
    }

    /// <summary>
    /// Removes this collector's own audit + specification. An audit that is
    /// absent, or whose specification carries an action group outside
    /// <see cref="ChangeAuditDefinition.AllAuthoredActionGroups"/> (see
    /// <see cref="IsOwnedDefinition"/>), is left entirely alone.
    /// </summary>
    public virtual async Task<bool> RemoveAsync(string connectionString, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        try
        {
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(
                "mssql", connectionString, ct).ConfigureAwait(false);
            var live = await ReadLiveStateAsync(conn, _auditName, _specificationName, ct).ConfigureAwait(false);
            if (!live.AuditExists)
            {
                return false;
            }
            // A specification that is missing skips the ownership check, so a bare audit with this
            // name is dropped even if it has no action groups.
            if (live.SpecificationExists && !IsOwnedDefinition(_auditName, _auditName, live.ActionGroups))
            {
                _logger.LogInformation(
                    "Leaving audit '{Audit}' in place — this collector did not author it.", _auditName);
                return false;
            }

            // The specification comes off before the audit itself is dropped.
            if (live.SpecificationExists)
            {
                await ExecuteAsync(conn, ChangeAuditDefinition.BuildDropSpecificationSql(_specificationName), ct)
                    .ConfigureAwait(false);
            }
            // Any other specifications attached to this audit are not dropped here. In that case
            // the drop fails, and the catch returns false.
            await ExecuteAsync(conn, ChangeAuditDefinition.BuildDropAuditSql(_auditName), ct)
                .ConfigureAwait(false);
            _logger.LogInformation(
                "Removed change-feed audit '{Audit}' and its specification.", _auditName);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // CancellationToken discipline — never swallowed.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not remove the change-feed audit '{Audit}'; it may need dropping by hand.", _auditName);
            return false;
        }
    }

    /// <summary>
    /// Whether an audit NAMED <paramref name="candidateAuditName"/>, carrying
    /// exactly <paramref name="candidateActionGroups"/>, is this collector's OWN
    /// to alter/drop: its name matches <paramref name="ownedAuditName"/>
    /// (case-insensitively) and it carries a non-empty subset of
    /// <see cref="ChangeAuditDefinition.AllAuthoredActionGroups"/>.
    /// </summary>
    public static bool IsOwnedDefinition(
        string ownedAuditName,
        string candidateAuditName,
        IReadOnlySet<string> candidateActionGroups)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedAuditName);
        ArgumentNullException.ThrowIfNull(candidateActionGroups);
        // The ordinal ignore-case comparison matches SQL Server's usual case-insensitive naming,
        // so "alvavan_audit" counts as the same name.
        if (!string.Equals(candidateAuditName, ownedAuditName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // An empty set is never owned. An audit with no groups gives no sign that this collector
        // wrote it.
        return candidateActionGroups.Count > 0
            && candidateActionGroups.IsSubsetOf(ChangeAuditDefinition.AllAuthoredActionGroups);
    }

    // -----------------------------------------------------------------------
    // Internals.
    // -----------------------------------------------------------------------

    private static string? FindCoveringAudit(
        ChangeSourceCapabilities capabilities, IReadOnlySet<string>? requiredActionGroups)
    {
        // A null or empty request falls back to the full desired set, so at least one group is
        // always checked.
        var required = requiredActionGroups is { Count: > 0 }
            ? requiredActionGroups
            : ChangeAuditDefinition.DesiredActionGroups;
        foreach (var auditName in capabilities.EnabledAudits)
        {
            // An audit whose file path cannot be resolved is skipped, because the collector could
            // not read its output.
            if (capabilities.AuditFilePathFor(auditName) is null)
            {
                continue;
            }
            if (required.All(g => capabilities.AuditCovers(auditName, g)))
            {
                return auditName;
            }
        }
        return null;
    }

    /// <summary>One round-trip: existence/state of both objects, plus the log
    /// directory derived from the instance's own <c>ErrorLogFileName</c>.</summary>
    /// <param name="AuditExists">A server audit with the configured name exists.</param>
    /// <param name="AuditEnabled">…and is currently enabled.</param>
    /// <param name="SpecificationExists">A server audit specification with the configured name exists.</param>
    /// <param name="SpecificationEnabled">…and is currently enabled.</param>
    /// <param name="ActionGroups">The action groups the NAMED AUDIT carries, across
    /// every specification attached to it — not only the specification this
    /// collector manages by its own configured name.</param>
    /// <param name="LogDirectory">The server's own error-log directory with a trailing separator (empty if none could be derived).</param>
    /// <param name="CanAlterServerAudit">Whether the current login holds <c>ALTER ANY SERVER AUDIT</c> or <c>CONTROL SERVER</c>.</param>
    private sealed record LiveState(
        bool AuditExists,
        bool AuditEnabled,
        bool SpecificationExists,
        bool SpecificationEnabled,
        IReadOnlySet<string> ActionGroups,
        string LogDirectory,
        bool CanAlterServerAudit);

    private static async Task<LiveState> ReadLiveStateAsync(
        DbConnection conn, string auditName, string specificationName, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // The batch returns four result sets in a fixed order, and the reader below walks them in
        // that same order.
        cmd.CommandText = """
            SET NOCOUNT ON;

            SELECT CAST(CASE WHEN a.name IS NULL THEN 0 ELSE 1 END AS INT) AS audit_exists,
                   CAST(CASE WHEN a.is_state_enabled = 1 THEN 1 ELSE 0 END AS INT) AS audit_enabled,
                   CAST(CASE WHEN sp.name IS NULL THEN 0 ELSE 1 END AS INT) AS spec_exists,
                   CAST(CASE WHEN sp.is_state_enabled = 1 THEN 1 ELSE 0 END AS INT) AS spec_enabled
            FROM (SELECT @auditName AS auditName, @specName AS specName) AS q
            LEFT JOIN sys.server_audits AS a ON a.name = q.auditName
            LEFT JOIN sys.server_audit_specifications AS sp ON sp.name = q.specName;

            -- Every action group the named AUDIT carries, across every specification attached to
            -- it - not just the one specification this installer manages. Ownership is a
            -- property of the audit as a whole; see the remarks on IsOwnedDefinition for why a
            -- specification-scoped read would miss a customer-added second specification.
            SELECT d.audit_action_name
            FROM sys.server_audits AS a
            JOIN sys.server_audit_specifications AS sp2 ON sp2.audit_guid = a.audit_guid
            JOIN sys.server_audit_specification_details AS d
                ON d.server_specification_id = sp2.server_specification_id
            WHERE a.name = @auditName;

            SELECT p.permission_name
            FROM sys.fn_my_permissions(NULL, 'SERVER') AS p
            WHERE p.permission_name IN ('ALTER ANY SERVER AUDIT', 'CONTROL SERVER');

            SELECT CAST(SERVERPROPERTY('ErrorLogFileName') AS NVARCHAR(4000)) AS error_log_path;
            """;
        AddParam(cmd, "@auditName", auditName);
        AddParam(cmd, "@specName", specificationName);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        var auditExists = false;
        var auditEnabled = false;
        var specExists = false;
        var specEnabled = false;
        // If no row comes back, both objects are treated as absent and disabled.
        if (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            auditExists = reader.GetInt32(0) == 1;
            auditEnabled = reader.GetInt32(1) == 1;
            specExists = reader.GetInt32(2) == 1;
            specEnabled = reader.GetInt32(3) == 1;
        }

        // Case-insensitive comparison so this matches the sets in ChangeAuditDefinition for
        // IsSubsetOf.
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (await reader.NextResultAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (!reader.IsDBNull(0))
                {
                    groups.Add(reader.GetString(0));
                }
            }
        }

        var permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (await reader.NextResultAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (!reader.IsDBNull(0))
                {
                    permissions.Add(reader.GetString(0));
                }
            }
        }

        var logDirectory = string.Empty;
        if (await reader.NextResultAsync(ct).ConfigureAwait(false)
            && await reader.ReadAsync(ct).ConfigureAwait(false)
            && !reader.IsDBNull(0))
        {
            logDirectory = ResolveLogDirectory(reader.GetString(0));
        }

        return new LiveState(
            auditExists,
            auditEnabled,
            specExists,
            specEnabled,
            groups,
            logDirectory,
            permissions.Contains("ALTER ANY SERVER AUDIT") || permissions.Contains("CONTROL SERVER"));
    }

    private static string ResolveLogDirectory(string errorLogPath)
    {
        var trimmed = errorLogPath.Trim();
        // Accepts both separators, because the error log path may be a Windows or a Linux path.
        var separator = trimmed.LastIndexOfAny(['/', '\\']);
        if (separator < 0)
        {
            return string.Empty;
        }
        // Backslash is used only when the path has no forward slash, so a mixed path ends in '/'.
        // For example, "C:\Log\ERRORLOG" gives "C:\Log\" and "/var/opt/mssql/log/errorlog" gives
        // "/var/opt/mssql/log/".
        var separatorChar = trimmed.Contains('\\') && !trimmed.Contains('/') ? '\\' : '/';
        // Trailing separators are trimmed first so that a doubled separator collapses to exactly
        // one.
        var dir = trimmed[..separator].TrimEnd('/', '\\');
        return $"{dir}{separatorChar}";
    }

    private static async Task ExecuteAsync(DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A fixed 60 seconds, in place of the provider default, for every DDL statement.
        cmd.CommandTimeout = 60;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
