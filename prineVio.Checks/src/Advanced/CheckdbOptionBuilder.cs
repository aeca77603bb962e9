using System.Collections.Generic;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Structured assembly of <c>DBCC CHECKDB</c> <c>WITH</c> options.
/// </summary>
/// <remarks>
/// <para>
/// Composition only. <see cref="ToWithClause"/> produces the clause that is
/// appended to a <c>DBCC CHECKDB</c> verb; it never emits a complete
/// <c>DBCC CHECKDB(...)</c> statement.
/// </para>
/// <para>
/// <c>PHYSICAL_ONLY</c> and <c>DATA_PURITY</c> are mutually exclusive (SQL
/// Server error 2532): a requested purity test is a requested logical test,
/// and <c>PHYSICAL_ONLY</c> declines to do either. <see cref="ToWithClause"/>
/// raises on the combination rather than quietly dropping one side, because
/// a silently dropped check reports as a pass. <c>NO_INFOMSGS</c> and
/// <c>ALL_ERRORMSGS</c> are combinable.
/// </para>
/// </remarks>
public sealed record CheckdbOptions
{
    /// <summary>Skip the logical checks, for a database too large to verify in full. Excludes <see cref="DataPurity"/> and <see cref="ExtendedLogicalChecks"/>.</summary>
    public bool PhysicalOnly { get; init; }

    /// <summary>Logical purity test: checks column values against their data types.</summary>
    public bool DataPurity { get; init; }

    /// <summary>Extended logical consistency checks. Off by default: it is costly and not part of routine checking.</summary>
    public bool ExtendedLogicalChecks { get; init; }

    /// <summary>
    /// Caller asserts no writers during the run. Trades concurrency for
    /// latency on large databases, so it is <b>off by default</b> and
    /// can only be requested deliberately.
    /// </summary>
    public bool TableLock { get; init; }

    /// <summary>
    /// Emitted even at <c>1</c>, which makes single-threaded execution
    /// explicit and stops a future server-wide MAXDOP change from making
    /// DBCC heavier.
    /// </summary>
    public int? MaxDop { get; init; }

    /// <summary>Full error text rather than the abbreviated form the server would otherwise write.</summary>
    public bool AllErrorMessages { get; init; } = true;

    /// <summary>Suppress the per-object informational noise, keeping the result stream readable.</summary>
    public bool NoInformationalMessages { get; init; } = true;

    /// <summary>
    /// The clause to append to <c>DBCC CHECKDB</c>, empty when there is
    /// nothing to say. Each phrase is emitted at most once.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// <see cref="PhysicalOnly"/> combined with <see cref="DataPurity"/> or
    /// <see cref="ExtendedLogicalChecks"/>. SQL Server would reject that
    /// combination anyway (error 2532); refusing here keeps the error next
    /// to the intent rather than at run time.
    /// </exception>
    public string ToWithClause()
    {
        // Both exclusion checks run before any phrase is built, so an invalid combination never
        // yields a partial clause.
        if (PhysicalOnly && DataPurity)
        {
            throw new System.InvalidOperationException(
                "DBCC CHECKDB cannot combine PHYSICAL_ONLY with DATA_PURITY " +
                "(SQL Server error 2532): PHYSICAL_ONLY skips the logical " +
                "checks that DATA_PURITY asks for.");
        }

        if (PhysicalOnly && ExtendedLogicalChecks)
        {
            throw new System.InvalidOperationException(
                "DBCC CHECKDB cannot combine PHYSICAL_ONLY with " +
                "EXTENDED_LOGICAL_CHECKS (SQL Server error 2532): PHYSICAL_ONLY " +
                "skips the logical checks that EXTENDED_LOGICAL_CHECKS extends.");
        }

        var parts = new List<string>();
        // The phrases are emitted in a fixed order and each flag adds at most one phrase, so equal
        // options always give identical text.
        if (PhysicalOnly)
        {
            parts.Add("PHYSICAL_ONLY");
        }
        if (DataPurity)
        {
            parts.Add("DATA_PURITY");
        }
        if (ExtendedLogicalChecks)
        {
            parts.Add("EXTENDED_LOGICAL_CHECKS");
        }
        if (TableLock)
        {
            parts.Add("TABLOCK");
        }
        if (AllErrorMessages)
        {
            parts.Add("ALL_ERRORMSGS");
        }
        if (NoInformationalMessages)
        {
            parts.Add("NO_INFOMSGS");
        }
        // A null, zero or negative MaxDop emits nothing, which leaves the server's own degree of
        // parallelism in force.
        if (MaxDop is > 0)
        {
            parts.Add($"MAXDOP = {MaxDop.Value}");
        }

        // The result is either empty or begins with a leading space, so it can be appended
        // directly after the CHECKDB verb. With the defaults it gives " WITH ALL_ERRORMSGS,
        // NO_INFOMSGS".
        return parts.Count == 0 ? string.Empty : " WITH " + string.Join(", ", parts);
    }
}

/// <summary>
/// Operator policy, kept apart from <see cref="CheckdbOptions"/> because it
/// is configuration rather than a DBCC construct.
/// </summary>
/// <param name="PhysicalOnlyAboveGb">
/// The size above which logical checks are dropped so a very large database
/// still gets verified inside the window.
/// </param>
/// <param name="MaxDopCap">Conservative: DBCC competes with the workload.</param>
public sealed record CheckdbPolicy(int PhysicalOnlyAboveGb = 200, int MaxDopCap = 4);

/// <summary>
/// Builds <see cref="CheckdbOptions"/> for the two call sites.
/// </summary>
/// <remarks>
/// <para>
/// Both use <c>MAXDOP</c> only when the server supports it, as reported by
/// <see cref="SqlServerCapabilities"/> rather than assumed.
/// </para>
/// </remarks>
public static class CheckdbOptionBuilder
{
    /// <summary>
    /// Options for routine consistency checking.
    /// </summary>
    /// <param name="databaseSizeGb">Null when the size is unknown.</param>
    /// <param name="dataPurityAlreadyValidated">
    /// True when the database's data purity has already been validated.
    /// Folding <c>DATA_PURITY</c> back in would re-pay that logical read.
    /// </param>
    /// <exception cref="System.ArgumentNullException"><paramref name="capabilities"/> is null.</exception>
    public static CheckdbOptions ForRoutineCheck(
        SqlServerCapabilities capabilities,
        double? databaseSizeGb,
        bool dataPurityAlreadyValidated,
        CheckdbPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        policy ??= new CheckdbPolicy();

        // An unknown size never counts as oversized, and the boundary is inclusive. With the
        // default 200 GB policy, a 200.0 GB database gets PHYSICAL_ONLY and 199.9 GB does not.
        var oversized = databaseSizeGb is { } gb && gb >= policy.PhysicalOnlyAboveGb;

        // DataPurity is requested only when PhysicalOnly is off, so the options built here never
        // trip the error-2532 exclusion in ToWithClause.
        var options = new CheckdbOptions
        {
            PhysicalOnly = oversized,
            DataPurity = !oversized && !dataPurityAlreadyValidated,
            ExtendedLogicalChecks = false,
            MaxDop = capabilities.CheckDbMaxDop.Supported ? policy.MaxDopCap : null,
        };

        return options;
    }

    /// <summary>
    /// Options for a deliberate operator-run deep check, which is the one
    /// place to pay for the extended logical consistency checks.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="capabilities"/> is null.</exception>
    public static CheckdbOptions ForDeepCheck(
        SqlServerCapabilities capabilities, CheckdbPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        policy ??= new CheckdbPolicy();

        // PhysicalOnly is forced off here because both logical options are on, and the combination
        // would otherwise throw.
        return new CheckdbOptions
        {
            PhysicalOnly = false,
            DataPurity = true,
            ExtendedLogicalChecks = true,
            MaxDop = capabilities.CheckDbMaxDop.Supported ? policy.MaxDopCap : null,
        };
    }
}
