namespace prineVio.Checks.Advanced
{
    /// <summary>
    /// How we choose between the ways SQL Server can rebuild an index: when a rebuild goes
    /// resumable, how far MAXDOP may rise, how long ONLINE waits at low priority for its locks,
    /// and whether ONLINE and SORT_IN_TEMPDB are wanted at all.
    ///
    /// The settings here are defaults. A site that knows better overrides them.
    /// </summary>
    public sealed record IndexMaintenancePolicy
    {
        /// <summary>
        /// A single shared instance is safe to hand out because the record has only init setters;
        /// overrides use a with-expression and leave it untouched.
        /// </summary>
        public static IndexMaintenancePolicy Default { get; } = new();

        /// <summary>
        /// Resumable is offered once the index is at least this large, in MB, unless the
        /// caller decides for itself. Below this the rebuild runs as one statement.
        /// </summary>
        public long ResumableAboveMb { get; init; } = 1024;

        /// <summary>The ceiling placed on MAXDOP. Recommended settings are capped, not matched.</summary>
        public int MaxDopCap { get; init; } = 8;

        /// <summary>How long WAIT_AT_LOW_PRIORITY waits before the rebuild aborts entirely.</summary>
        public int LockWaitMinutes { get; init; } = 1;

        /// <summary>Whether ONLINE rebuilds are wanted at all.</summary>
        public bool PreferOnline { get; init; } = true;

        /// <summary>
        /// Whether a non-resumable rebuild may put its sort in tempdb to finish faster,
        /// trading tempdb space for log and lock time. Not available with RESUMABLE, which
        /// keeps the sort in the user database.
        /// </summary>
        public bool PreferSortInTempDb { get; init; } = true;
    }
}
