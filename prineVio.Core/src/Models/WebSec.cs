using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>A connection that reached a guarded SQL Server — one row
/// in the per-instance connection table. Built by the agent's web-
/// security module from Extended Events; consumed by the dashboard
/// and policy authoring. Attributes are extracted at sample time
/// into a real row, not left in a payload to be grepped for.</summary>
public class WebGuardConnection
{
    public Guid ResourceGuid { get; set; }

    [MaxLength(200)] public string? ServerName { get; set; }
    [MaxLength(256)] public string LoginName { get; set; } = "";
    [MaxLength(256)] public string? DatabaseName { get; set; }
    [MaxLength(256)] public string ApplicationName { get; set; } = "";
    [MaxLength(256)] public string HostName { get; set; } = "";
    [MaxLength(64)]  public string ClientAddress { get; set; } = "";

    /// <summary>How the connection authenticated — Login:SQL
    /// Server, Login:Windows, etc., straight off the event.
    /// Optional future axis for policy match.</summary>
    [MaxLength(64)] public string? AuthScheme { get; set; }

    /// <summary>
    /// FirstSeenUtc and LastSeenUtc bound the sightings summed in Count, one row per distinct
    /// connection shape.
    /// </summary>
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    /// <summary>
    /// The number of sightings folded into this row between the first and last seen times.
    /// </summary>
    public int Count { get; set; }

    /// <summary>Category is derived and persisted at ingest, never
    /// recomputed at read. Lets the policy editor, the
    /// "policy would have blocked N rows" preview, and a
    /// retroactive view all answer the same question from the row.</summary>
    public GuardCategory Category { get; set; }

    /// <summary>The policy that named this connection — set when the
    /// agent matched one of its rules during sampling and tagged the
    /// row. Null when no policy matched (a default connection, or one
    /// observed before any policy was deployed).</summary>
    [MaxLength(200)] public string? MatchedPolicyName { get; set; }
}

/// <summary>Parent web-security policy. One per (resource, policy
/// name). The agent POSTs its own config snapshot on each
/// agent-config carrier, the fleet overwrites its row for that
/// resource. The local row here is the agent's cached copy of its
/// own config, fetched at heartbeat and consumed by the reconcile
/// pass.
///
/// The name is unique per resource so the fleet can locate a
/// policy without a database round-trip on every read; the agent
/// is the authoritative source.</summary>
public class WebGuardPolicy
{
    /// <summary>Identity carried from the agent.</summary>
    public Guid? PolicyGuid { get; set; }

    /// <summary>The agent resource this policy is deployed to.
    /// Stamped fleet-side from the HMAC-authenticated
    /// AgentResourceGuid — never trusted from the body.</summary>
    public Guid? ResourceGuid { get; set; }

    [MaxLength(200)] public string Name { get; set; } = "";
    public GuardPolicyMode Mode { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// The rule list carries the catch-all default as an ordinary row, so the Allow and Block
    /// counts below include it.
    /// </summary>
    public List<WebGuardRule> Rules { get; set; } = [];

    /// <summary>When the policy body was last stored fleet-side;
    /// not the rule-by-rule edit time. Used to surface drift if
    /// the agent's view of its policies stops updating.</summary>
    public DateTime LastUpdatedAtUtc { get; set; }

    /// <summary>
    /// Both counts are computed over Rules on each read, so they always match the current list.
    /// </summary>
    public int AllowRuleCount =>
        Rules.Count(r => r.Action == GuardRuleAction.Allow);

    public int BlockRuleCount =>
        Rules.Count(r => r.Action == GuardRuleAction.Block);
}

/// <summary>A single rule. Every non-null match field must match
/// the connection for the rule to apply; null = wildcard. A rule
/// with every field null is the catch-all (matches every
/// connection) — typically the existing default Allow/Block
/// carried forward.
///
/// Schedule fields:
/// - <see cref="MatchDays"/>: empty = every day. ISO weekday
///   numbers (1=Mon … 7=Sun) otherwise.
/// - <see cref="AfterMinuteOfDay"/> / <see cref="BeforeMinuteOfDay"/>:
///   minutes since midnight, local time, half-open window. Either
///   may be null (open-ended); both null matches any time of day.
///   The overnight case (after &gt; before) wraps and the agent-side
///   parser handles it.</summary>
public class WebGuardRule
{
    /// <summary>Identity carried from the agent — the cross-reference
    /// key for the rule that named a guarded connection.</summary>
    public Guid RuleGuid { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Within a policy, the catch-all Allow or Block is just a rule whose match fields are all
    /// empty.
    /// </summary>
    public GuardRuleAction Action { get; set; }

    [MaxLength(256)] public string? LoginName { get; set; }
    [MaxLength(256)] public string? ApplicationName { get; set; }

    /// <summary>True when ApplicationName was deliberately left as
    /// NULL on the wire (the ".unset" suffix). The evaluator treats
    /// this as a positive match against connections with no
    /// Application Name; without it the schema's NULL would mean
    /// "wildcard," which is what the unset suffix is the
    /// alternative to. Round-trips through the agent unchanged.</summary>
    public bool ApplicationUnset { get; set; }

    [MaxLength(64)] public string? SourceAddress { get; set; }

    /// <summary>Ordered weekday set — empty = every day.
    /// ISO 1-7 (Mon-Sun).</summary>
    public List<int> MatchDays { get; set; } = [];

    /// <summary>
    /// A value of 0 means midnight. When After is greater than Before, the window wraps past
    /// midnight, for example 1320 to 360 covers 22:00 to 06:00.
    /// </summary>
    public int? AfterMinuteOfDay { get; set; }
    public int? BeforeMinuteOfDay { get; set; }

    /// <summary>True when the rule is fully wildcard — the slot
    /// the loader uses as the default Allow/Block (which are now
    /// just rows in the rule list, possibly preceded by branch
    /// rules).</summary>
    public bool IsCatchAll
        => string.IsNullOrWhiteSpace(LoginName)
        && string.IsNullOrWhiteSpace(ApplicationName)
        && !ApplicationUnset
        && string.IsNullOrWhiteSpace(SourceAddress)
        && MatchDays.Count == 0
        && AfterMinuteOfDay is null
        && BeforeMinuteOfDay is null;
}

/// <summary>An audit-only firewall rule the agent read off the local
/// IPAddressFirewallRules table at sample time. Each row is a real
/// allow/deny listener-IP entry, surfaced read-only so users can
/// compare it against what they've authored elsewhere. This lives
/// beside the guard policies but isn't part of the policy carrier or
/// delta.
///
/// Identity is carried; ServerName is cached redundantly (derivable
/// from ServerGuid against the guarded server set).</summary>
public class WebGuardFirewallRule
{
    /// <summary>Identity carried from the agent. Stamped fleet-side
    /// from the HMAC-authenticated AgentResourceGuid — never
    /// trusted from the body.</summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>
    /// The name is kept for display only; rows are matched by identity, not by this name.
    /// </summary>
    [MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>The guarded server this listener IP applies to —
    /// identity carried. Null in the case where the agent didn't
    /// see the GUID; the page still shows the rule but we can't fold
    /// it under the right server.</summary>
    public Guid? ServerGuid { get; set; }

    /// <summary>Cached UI display name, redundant on identity that's
    /// on the sibling guarded server set. Null when ServerGuid
    /// doesn't resolve to a known server.</summary>
    [MaxLength(200)]
    public string? ServerName { get; set; }

    /// <summary>
    /// Start and end addresses are kept as text in the form the agent read them off the table.
    /// </summary>
    [MaxLength(64)]
    public string? StartIpAddress { get; set; }

    [MaxLength(64)]
    public string? EndIpAddress { get; set; }
}

/// <summary>A guarded SQL Server grouping. The agent's group key
/// (instance name or cluster virtual-server name) — connections,
/// policies, and audit-only firewall rules all key on it. <see
/// cref="Name"/> is the display string.
///
/// The agent observes every <c>sqlserver.dbinstance</c> it can query
/// locally, clustered or not — <c>AuditingEnabled</c> is nullable and
/// the agent sets it true or false reflecting the server's actual
/// state. Whether the guard *acts* on that server is a separate
/// fleet-set question: audit-only servers warn rather than block.
///
/// <para>The GUID lets the fleet locate a server independent of its
/// display name, which the Windows Network Name resource can
/// change.</para></summary>
public class WebGuardServer
{
    /// <summary>The cluster virtual server's GUID, emitted at each
    /// ingest.</summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>
    /// Name can change when the network name resource is renamed, so lookups should go through
    /// ResourceGuid.
    /// </summary>
    [MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>True = server audit on; false = audit off; null = the
    /// agent hasn't established the state yet (Status = "detected").
    /// The agent records the real state either way: it observes every
    /// guarded instance, clustered or not. Whether the guard *acts*
    /// (blocking) on the server is a separate, fleet-set question.
    /// Leaving auditing untouched is a legit, common state.</summary>
    public bool? AuditingEnabled { get; set; }
}

/// <summary>Snapshot of the agent's local web-security audit
/// installation status — what's on the guarded SQL Server. Off /
/// Auditing / Blocking are <i>enforcement</i> states: what the agent
/// read off the local box. Detected is the discovery state — the agent
/// found instances but hasn't been deployed yet, so it isn't visibly
/// auditing. The fleet controller derives the per-server
/// <c>AuditingEnabled</c> bit from this status value.
///
/// <para>ServerName is a soft reference (no FK at the database
/// level) — the agent posts the server name, the fleet resolves
/// it to a WebGuardServer row lazily. This keeps the agent's
/// ingest schema loosely coupled: the agent doesn't need to know
/// the fleet's ResourceGuid for the server.</para></summary>
public class WebGuardEnforcement
{
    /// <summary>
    /// Status is compared as lowercase text: off, detected, auditing or blocking.
    /// </summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>off / detected / auditing / blocking. A string
    /// rather than an enum so the wire shape doesn't have to flip
    /// in lockstep when a fifth state arrives.</summary>
    [MaxLength(20)]
    public string Status { get; set; } = "off";

    [MaxLength(200)]
    public string? ServerName { get; set; }

    /// <summary>Whether the fleet wants this server blocking rather
    /// than audit-only. The agent reports this back so the UI shows
    /// each server's actual state when reconciling with
    /// policy.</summary>
    public bool DesiredBlocking { get; set; }

    /// <summary>Agent's side of the round-trip — the per-platform
    /// error string (or null when the last write or the last
    /// inspection cycle succeeded). Surfaced to the operator on
    /// the server row.</summary>
    [MaxLength(1000)]
    public string? LastError { get; set; }

    /// <summary>
    /// Time of the agent's last report for this server, used to judge whether the status is stale.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>One row in the combined enforcement plan returned on
/// each heartbeat — the single agent/fleet contract. Carries
/// everything the agent needs to hold a server at its desired
/// state without ever re-deriving policy or assuming what's local:
/// the reconcile action, the compiled SQL to apply, a sha256 of
/// that SQL so the agent can skip rewrites on a match, and
/// <see cref="HasCollector"/> so it can take over the local XEvent
/// session when no collector elsewhere in the fleet is running it.
///
/// HasCollector applies to every action.</summary>
public class WebGuardEnforcementPlanItem
{
    /// <summary>
    /// One plan item per guarded server in each heartbeat response.
    /// </summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>none / deploy / disable / awaiting_approval — the
    /// reconcile action for this server.</summary>
    [MaxLength(20)]
    public string Action { get; set; } = "none";

    [MaxLength(200)]
    public string? ServerName { get; set; }

    /// <summary>Whether the fleet wants this server blocking rather
    /// than audit-only. It rides the plan as a status echo;
    /// <see cref="IsChange"/> is the deploy signal.</summary>
    public bool DesiredBlocking { get; set; }

    /// <summary>Name of the policy that drove this plan item.
    /// Surfaced for observability — agent log lines and the
    /// fleet's activity feed reference the policy without
    /// re-resolving the GUID.</summary>
    [MaxLength(200)]
    public string? PolicyName { get; set; }

    /// <summary>The compiled SQL to apply. Always sent on
    /// changesets; not persisted on the agent's local copy.</summary>
    public string? Sql { get; set; }

    /// <summary>Sha256 (lowercase hex) of <see cref="Sql"/>. The
    /// agent persists this against the live XEvent session — when
    /// the hash on its row matches the desired hash on the next
    /// changeset, the deploy is a no-op and the action returns
    /// "none".</summary>
    [MaxLength(64)]
    public string? DesiredHash { get; set; }

    /// <summary>True when the fleet designates this agent the
    /// collector for the named server this cycle. Off-plan or
    /// HasCollector=false → the agent must not spawn its own web-
    /// security module (other processes are writing the same
    /// event_file target) and must drop any running instance.</summary>
    public bool HasCollector { get; set; }

    /// <summary>True when this item represents reconcile work —
    /// deploy, disable, or awaiting approval. "none" doesn't affect
    /// agent inspection state.</summary>
    public bool IsChange
        => Action == "deploy"
        || Action == "disable"
        || Action == "awaiting_approval";

    /// <summary>True when the server row is held by an approval
    /// gate. The agent logs this and waits — no state change on
    /// its side.</summary>
    public bool NeedsApproval
        => Action == "awaiting_approval";
}

/// <summary>
/// The one definition of a data page's load lifecycle, so the bar reads
/// the same on every page: a centered "Loading…", then an inline error
/// when the load fails, then the "nothing here yet" empty state, then
/// the real data.
/// </summary>
public static class LoadPhases
{
    /// <summary>The label on the offline bar's action button, so every
    /// page's retry reads identically.</summary>
    public const string RetryActionLabel = "Try again";

    public const string DefaultLoadingMessage = "Loading…";

    /// <summary>The phase from the three things a page tracks — a
    /// loading flag, an error string, and whether it holds any rows.
    /// Pages with more states derive their phase through this and keep
    /// their own icon and chrome mapping on top.</summary>
    /// <remarks>
    /// Loading wins over every other answer, so a refresh never claims
    /// what the previous load found. Failed wins over Empty: a page can
    /// hold no rows because the load succeeded with nothing, or because
    /// it failed — and the failure is the one worth saying, with retry.
    /// A Failed page can still hold good data underneath; the About
    /// readout is what says that.
    /// </remarks>
    /// <example>
    /// <code>
    /// var phase = LoadPhases.Resolve(_loading, _error, _hosts.Count > 0);
    /// </code>
    /// </example>
    public static LoadPhase Resolve(bool loading, string? error, bool hasRows)
    {
        // The checks run in a fixed order. Loading with an error and no rows still returns
        // Loading, and an error with rows present returns Failed.
        if (loading) return LoadPhase.Loading;
        // An empty error string counts as no error, the same as null.
        if (!string.IsNullOrEmpty(error)) return LoadPhase.Failed;
        if (!hasRows) return LoadPhase.Empty;
        return LoadPhase.Ready;
    }

    /// <summary>True when the about readout may consume the phase's
    /// data. Loading and Failed are transient; Ready and Empty are real
    /// states.</summary>
    /// <example>
    /// <code>
    /// value = phase == LoadPhase.Ready ? _hosts.Count.ToString() : "–";
    /// </code>
    /// </example>
    public static bool CanClaimAboutData(this LoadPhase phase)
        => phase is LoadPhase.Ready or LoadPhase.Empty;
}
