using System.Text.Json.Serialization;

namespace prineVio.Collector.Core;

/// <summary>
/// Persistent state file for auto-update tracking.
/// Written before restart, checked on startup.
/// </summary>
public sealed class UpdateState
{
    [JsonPropertyName("pendingVersion")]
    public string? PendingVersion { get; set; }

    [JsonPropertyName("previousVersion")]
    public string? PreviousVersion { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }

    /// <summary>
    /// The number of startups seen while this update is pending. Recovery starts once it exceeds 3.
    /// </summary>
    [JsonPropertyName("attemptCount")]
    public int AttemptCount { get; set; }

    /// <summary>True once a re-download of the exact PendingVersion has been
    /// attempted, so recovery never re-downloads more than once.</summary>
    [JsonPropertyName("redownloadAttempted")]
    public bool RedownloadAttempted { get; set; }

    /// <summary>
    /// Whether previous binary rollback is still trustworthy. Cleared once a
    /// re-download has been attempted, because after that the binaries on
    /// disk are no longer <see cref="PreviousVersion"/>.
    /// </summary>
    [JsonPropertyName("rollbackTrusted")]
    public bool RollbackTrusted { get; set; }

    /// <summary>Files newly added by the in-flight swap that rollback can remove.</summary>
    [JsonPropertyName("addedFiles")]
    public List<string> AddedFiles { get; set; } = new();

    /// <summary>
    /// UTC time the current update was staged.
    /// </summary>
    [JsonPropertyName("stagedAtUtc")]
    public DateTime StagedAtUtc { get; set; }

    /// <summary>
    /// Versions that already failed a post-update startup and must not be
    /// re-applied, so a broken release cannot trap the install in a swap loop.
    /// The list is kept bounded.
    /// </summary>
    [JsonPropertyName("failedVersions")]
    public List<string> FailedVersions { get; set; } = new();

    [JsonIgnore]
    public bool HasPendingUpdate => !string.IsNullOrEmpty(PendingVersion);

    public void ClearPending()
    {
        PendingVersion = null;
        PreviousVersion = null;
        DownloadUrl = null;
        Checksum = null;
        AttemptCount = 0;
        RedownloadAttempted = false;
        // Clearing leaves RollbackTrusted false. ApplyUpdateAsync sets it to true again for each
        // new update.
        RollbackTrusted = false;
        StagedAtUtc = default;
        AddedFiles.Clear();
    }
}
