namespace prineVio.Collector.Core.Cache;

/// <summary>
/// Canonical string keys for the collector-side settings that are engine policy
/// and so belong in the SQLite settings table, not in a JSON file.
/// <para>
/// Centralising the key strings here means every reader and writer references the SAME constant,
/// so a typo or a case drift cannot silently fork a setting into two rows. Never introduce a second
/// spelling of any of these keys.
/// </para>
/// </summary>
public static class CollectorSettingKeys
{
    /// <summary>Seconds between collections.</summary>
    public const string IntervalSeconds = "interval_seconds";

    /// <summary>
    /// Maximum rows carried in ONE collect batch.
    /// <para>Distinct from the cursor's per-query fetch cap, which governs the read, not the shipment.</para>
    /// </summary>
    public const string MaxRowsPerBatch = "max_rows_per_batch";

    /// <summary>How long rows wait for the central service to come back before they are dropped.</summary>
    public const string MaxOfflineRetentionDays = "max_offline_retention_days";

    /// <summary>
    /// The ordered central delivery target list, stored as JSON.
    /// </summary>
    public const string CentralTargets = "central_targets_json";

    /// <summary>The collector's own identity, made on its first start.</summary>
    public const string AgentInstanceId = "agent_instance_id";
}
