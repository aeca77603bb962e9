using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Consumer seam for Guard — the overlay arm that evaluates externally-supplied
/// observations against declared policies. Per-resource windows feed the detail
/// panel; the estate-wide sweeps build Posture's decision inputs (server<!-- -->→<!-- -->connection
/// join, server<!-- -->→<!-- -->policy via the containing estate in the caller) and
/// Compliance's firewall-anomaly feed.
/// </summary>
public interface IGuardService
{
    /// <summary>
    /// Live-discovered SQL Servers grouped by network host (estate sweep).
    /// Never null — empty when the sweep fails.
    /// </summary>
    Task<List<WebGuardServer>> GetServersAsync(CancellationToken ct = default);

    /// <summary>
    /// Live-discovered connections joined to their server and server→policy
    /// bindings (estate sweeps), TLS state judged against the selectable policies.
    /// Pass <see cref="GetPoliciesAsync"/>'s result: it is consulted first, so the
    /// three estate sweeps of one refresh share one read. Never null.
    /// </summary>
    Task<List<WebGuardConnection>> GetConnectionsAsync(
        IReadOnlyList<WebGuardPolicy> policies,
        CancellationToken ct = default);

    /// <summary>
    /// Discovered firewall rules joined to their server (estate sweep) — the feed
    /// Compliance's firewall-anomaly layer derives addressing conflicts from.
    /// Never null.
    /// </summary>
    Task<List<WebGuardFirewallRule>> GetFirewallRulesAsync(
        IReadOnlyList<WebGuardServer> servers,
        CancellationToken ct = default);

    /// <summary>
    /// Defined policies for the tenant (lineage resolved) — the policy picker
    /// source. Never null.
    /// </summary>
    Task<List<WebGuardPolicy>> GetPoliciesAsync(CancellationToken ct = default);

    /// <summary>
    /// Records a policy definition (UpsertGuardPolicy): the Guid is the client's
    /// identity; null creates, non-null overwrites. Returns the saved policy, or
    /// null on rejection.
    /// </summary>
    Task<WebGuardPolicy?> SavePolicyAsync(WebGuardPolicy policy, CancellationToken ct = default);

    /// <summary>
    /// Returns false when deleting fails.
    /// </summary>
    Task<bool> DeletePolicyAsync(Guid policyGuid, CancellationToken ct = default);

    /// <summary>
    /// Desired- and observed-hash compliance of the tenant's bindings (Govern's
    /// per-binding compliance read for the server→policy links). Never null.
    /// </summary>
    Task<List<WebGuardEnforcement>> GetEnforcementAsync(CancellationToken ct = default);

    /// <summary>
    /// Enforces observed-drifted bindings through the agent's certificate
    /// write-back (EnforceGuardBindings). Pending bindings are never enforced.
    /// </summary>
    Task<GuardEnforcementResultDto?> SyncEnforcementAsync(CancellationToken ct = default);

    /// <summary>
    /// Cert-enforcement runbook rows (Advisories tab): drift awaiting approval,
    /// approved-but-unenforced (Go's third reason), and failures. Never null.
    /// </summary>
    Task<List<WebGuardEnforcementPlanItem>> GetEnforcementPlanAsync(CancellationToken ct = default);

    /// <summary>Approves the server→policy binding at its current desired state. False on rpc failure.</summary>
    Task<bool> ApproveEnforcementAsync(Guid resourceGuid, string desiredHash, CancellationToken ct = default);
}
