using System.Collections.Generic;
using System.Text.Json.Serialization;
using prineVio.Contracts;

namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Represents a predefined operational check template.
/// From reference data dictionary Section 6.2 - matches CheckType entity.
/// Maps to the server-side AriaMetadataRoot.CheckType JSON structure.
/// </summary>
public class CheckType
{
    /// <summary>Unique identifier for this check type. Matches server value.</summary>
    [JsonPropertyName("checkTypeId")]
    public int CheckTypeId { get; set; }

    /// <summary>Unique name for this check type (e.g., "storage.disk_space")</summary>
    [JsonPropertyName("checkTypeName")]
    public string CheckTypeName { get; set; } = string.Empty;

    /// <summary>Display name shown to engineers</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Explicit resource type this check targets (e.g., "prineVio.GenericOS"). From server JSON.</summary>
    [JsonPropertyName("targetResourceTypeName")]
    public string? TargetResourceTypeName { get; set; }

    /// <summary>Version number of the check type definition (from analysis pack or server)</summary>
    [JsonPropertyName("version")]
    public long Version { get; set; } = 0;

    /// <summary>Detailed description of what this check does</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Monitoring objective statement. What this check aims to keep true.</summary>
    [JsonPropertyName("statement")]
    public string? Statement { get; set; }

    /// <summary>
    /// Server-assigned remediation guidance ("state what to do"). Display-only,
    /// surfaced via the HelpProvider; the engineer can edit the displayed text
    /// in-memory. Spec: server remediationVerb field.
    /// </summary>
    [JsonPropertyName("remediationVerb")]
    public string? RemediationVerb { get; set; }

    /// <summary>
    /// Author name. The DLL is registered as authored by "Alvavan";
    /// any other author means a third-party / imported check definition.
    /// </summary>
    [JsonPropertyName("author")]
    public string Author { get; set; } = "Alvavan";

    /// <summary>Display category used to group checks</summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>Default severity of the check's results</summary>
    [JsonPropertyName("defaultSeverity")]
    public string DefaultSeverity { get; set; } = "Medium";

    /// <summary>Default evaluation interval in seconds</summary>
    [JsonPropertyName("defaultIntervalSeconds")]
    public int DefaultIntervalSeconds { get; set; } = 60;

    /// <summary>True if the check honours maintenance windows</summary>
    [JsonPropertyName("honourMaintenanceWindow")]
    public bool HonourMaintenanceWindow { get; set; } = true;

    /// <summary>Attribute type names required as inputs (e.g., "DiskUsedPercent"). From JSON as strings.</summary>
    [JsonPropertyName("inputAttributeTypeNames")]
    public List<string>? InputAttributeTypeNames { get; set; }

    /// <summary>Metric type names required as inputs (e.g., "CpuPercent"). From JSON as strings.</summary>
    [JsonPropertyName("inputMetricTypeNames")]
    public List<string>? InputMetricTypeNames { get; set; }

    /// <summary>
    /// Optional Attribute type names that may also feed the check. The server
    /// validation tree checks the union of required + optional attribute type
    /// names.
    /// </summary>
    [JsonPropertyName("optionalInputAttributeTypeNames")]
    public List<string>? OptionalInputAttributeTypeNames { get; set; }

    /// <summary>Optional Metric type names. Same union semantics as attributes.</summary>
    [JsonPropertyName("optionalInputMetricTypeNames")]
    public List<string>? OptionalInputMetricTypeNames { get; set; }

    /// <summary>Event type IDs this check produces. From JSON as integers.</summary>
    [JsonPropertyName("outputEventTypeIds")]
    public List<int>? OutputEventTypeIds { get; set; }

    /// <summary>JavaScript check logic. Must return standardized check result.</summary>
    [JsonPropertyName("analysisScript")]
    public string? AnalysisScript { get; set; }

    /// <summary>
    /// CEL expressions keyed by output field. The agent evaluates the
    /// active / severity / status / text / tooltip expressions against the same
    /// activation it builds for the rest of the analysis. Fields without an
    /// expression fall back to the hardcoded default, so a script only has to
    /// describe what differs.
    /// </summary>
    [JsonPropertyName("celExpressions")]
    public Dictionary<string, string>? CelExpressions { get; set; }
    /// <summary>
    /// Keys are matched case-insensitively, so "Severity" passes as well as "severity". Any other
    /// key ends up in InvalidCelFields, and that keeps the whole check from running.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AllowedCelFields =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "active", "severity", "status", "text", "tooltip", "fg", "bg", "identifier"
        };

    /// <summary>
    /// If true, the agent evaluates this check once per database as it runs on a
    /// SQL Server instance. Object-scoped checks and plain infrastructure checks leave
    /// this false. Spec 0:SPEC-DMVM-CHECK-PROFILE §Instance-and-database checks.
    /// </summary>
    [JsonPropertyName("perDatabase")]
    public bool PerDatabase { get; set; }

    /// <summary>
    /// If set, the check must run against the named database. Takes precedence
    /// over <see cref="PerDatabase"/>; an engineer selecting these checks pins the
    /// database, with a library-wide convention matching them.
    /// </summary>
    [JsonPropertyName("namedDatabase")]
    public string? NamedDatabase { get; set; }

    /// <summary>
    /// Per-severity thresholds, with optional per-resource-profile overrides
    /// (Threshold Reference). Null on checks without numeric thresholds, which
    /// keeps their thresholds UI hidden. The server-delivered shape of this
    /// field will be reconciled by spec:prineVio-Advisor-Threshold-Resolution.
    /// </summary>
    [JsonPropertyName("thresholds")]
    public CheckThresholds? Thresholds { get; set; }

    /// <summary>
    /// Tenant's stored settings for this check type (parsed JSON object).
    /// Runtime only - populated client-side, never serialised into definitions.
    /// </summary>
    [JsonIgnore]
    public string? TenantSettingsJson { get; set; }

    /// <summary>Shallow copy used to apply tenant-specific thresholds without mutating the shared library instance.</summary>
    public CheckType ShallowCopyForThresholds() => (CheckType)MemberwiseClone();

    /// <summary>Custom attributes (shown in table as additional metadata)</summary>
    [JsonPropertyName("customAttributes")]
    public Dictionary<string, object>? CustomAttributes { get; set; }

    /// <summary>Documentation URL for this check. Opened when "More info" is clicked.</summary>
    [JsonPropertyName("docsUrl")]
    public string? DocsUrl { get; set; }

    /// <summary>Reference links shown in details panel (for admins to document sources)</summary>
    [JsonPropertyName("referenceLinks")]
    public List<ReferenceLink>? ReferenceLinks { get; set; }

    /// <summary>Remediation suggestions shown in details panel</summary>
    [JsonPropertyName("suggestions")]
    public List<string>? Suggestions { get; set; }

    /// <summary>Score category for advisory checks (health, performance, best_practice, security, availability, reliability)</summary>
    [JsonPropertyName("advisorCategory")]
    public string? AdvisorCategory { get; set; }

    /// <summary>If set, use an advanced check processor instead of the custom analysis script. E.g. "network.connection_matrix"</summary>
    [JsonPropertyName("advancedCheckType")]
    public string? AdvancedCheckType { get; set; }

    /// <summary>
    /// Release posture of this check (registration state). Alpha and Beta checks
    /// default to off on new accounts; Stable checks are visible by default. UAO
    /// carries NeedsApproval as a separate decision item. Spec:
    /// prineVio-Check-Release-State.
    /// </summary>
    [JsonPropertyName("releaseState")]
    [JsonConverter(typeof(prineVio.Contracts.RuleReleaseStateJsonConverter))]
    public RuleReleaseState ReleaseState { get; set; }

    /// <summary>
    /// How a check with no analysis script is run (SPEC-DMVM-CONNECTOR-AND-PROGRAMS).
    /// Default = executed by an engine agent; Connector = executed by the backend's system
    /// processor. Checks with an analysis script are unaffected (always agent-run).
    /// Serialised as the enum name; System.Text.Json binds it case-insensitively.
    /// </summary>
    [JsonPropertyName("runMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CheckRunMode RunMode { get; set; } = CheckRunMode.Default;

    /// <summary>
    /// Attribute type name (the value's own <c>type</c> discriminator must be
    /// "attribute") whose presence marks the container as a deliberate trigger
    /// of the check, used with RunMode=Connector. Example: "OSKernel" on a
    /// GenericOS card. Spec:prineVio-Programs-Trigger-Condition.
    /// </summary>
    [JsonPropertyName("triggerMarkerAttributeName")]
    public string? TriggerMarkerAttributeName { get; set; }

    /// <summary>
    /// Script id of a connector detection script agent-run by the evaluation
    /// orchestrator (spec:prineVio-Detection-Script-Catalogue). RunMode:Connector
    /// checks name a detection script and a trigger; the orchestrator runs the
    /// script when the trigger is present and submits the resulting TCL
    /// attributes. The programming agent resolves the name against its installed
    /// detection catalogue.
    /// </summary>
    [JsonPropertyName("connectorScriptId")]
    public string? ConnectorScriptId { get; set; }

    /// <summary>
    /// Optional precondition gate evaluated against the trigger card set by the
    /// orchestrator for RunMode=Connector checks. Two forms, distinguished by
    /// prefix (spec:prineVio-Check-Guard-CEL-Predicate, supersedes the
    /// <c>requires.platform.*</c> markers of spec:prineVio-Check-Guard-Clause-v2,
    /// which are rejected):
    /// <c>cql:</c> predicate runs against the trigger-card snapshot via the
    /// tenant-scoped /cql endpoint.
    /// bare DSL: evaluated locally by the orchestrator against the snapshot
    /// and its ancestor chain using AvailabilityRule grammar.
    /// A false result submits nothing (the guard outcome is never persisted);
    /// an engine-side error submits an execution-error event instead.
    /// </summary>
    [JsonPropertyName("guardExpression")]
    public string? GuardExpression { get; set; }

    /// <summary>True when the catalogue carries a non-blank guard expression. Client-side convenience; never serialised.</summary>
    [JsonIgnore]
    public bool HasGuardExpression => !string.IsNullOrWhiteSpace(GuardExpression);

    /// <summary>
    /// Maintenance remediation identity (spec:prineVio-Maintenance-Remediation-Programs):
    /// path of a maintenance script agent-run by the remediation-launch
    /// EvaluationProgram when a violation event passes dedupe.
    /// </summary>
    [JsonPropertyName("remediationScriptId")]
    public string? RemediationScriptId { get; set; }

    /// <summary>Maintenance remediation mode. None = detection only (the default).</summary>
    [JsonPropertyName("remediationMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MaintenanceRemediationMode RemediationMode { get; set; } = MaintenanceRemediationMode.None;

    /// <summary>
    /// Maintenance remediation dedupe cooldown in seconds. Null = engine default
    /// (SPEC-DMVM-MAINTENANCE-CONTRACT). Ignored when remediation is off.
    /// </summary>
    [JsonPropertyName("cooldownSeconds")]
    public int? CooldownSeconds { get; set; }

    /// <summary>True when the catalogue marks this check as maintenance remediation. Client-side convenience; never serialised.</summary>
    [JsonIgnore]
    public bool IsMaintenanceRemediation => RemediationMode != MaintenanceRemediationMode.None;

    /// <summary>
    /// Platform privileges the check needs the evaluating agent's connector to
    /// grant (spec:prineVio-Check-Required-Privileges). Server-delivered, from
    /// GET /check-types/offline-pack; null when none are carried. Drives the
    /// credentials page panel and the AgentOffline passes-2 privilege rule.
    /// </summary>
    [JsonPropertyName("requiredPrivileges")]
    public List<RequiredPrivilege>? RequiredPrivileges { get; set; }

    /// <summary>
    /// True when this catalogue entry was created by the end user (via Create Check
    /// Type) rather than the Alvavan reference data. Client-side only - the server
    /// does not set this; it is stamped at the local definition store surface.
    /// </summary>
    [JsonPropertyName("isUserDefined")]
    public bool IsUserDefined { get; set; }

    /// <summary>
    /// For user-defined checks created via "Create Check Type", the simple threshold
    /// configuration the user set. Null otherwise. Used by the UI to populate the
    /// same thresholds row + threshold editor that built-in conditional checks use.
    /// Hybrid:user-defined-check-conditional-thresholds.
    /// </summary>
    [JsonPropertyName("simpleConfig")]
    public SimpleCheckConfig? SimpleConfig { get; set; }

    // Computed properties

    /// <summary>True if this check has a JavaScript analysis script</summary>
    [JsonIgnore]
    public bool HasAnalysisScript => !string.IsNullOrEmpty(AnalysisScript);

    /// <summary>True if this check defines its fields by CEL expression.</summary>
    [JsonIgnore]
    public bool HasCelExpressions => CelExpressions is { Count: > 0 };

    /// <summary>True if this is an advanced check requiring a C# processor</summary>
    [JsonIgnore]
    public bool HasAdvancedCheck => !string.IsNullOrEmpty(AdvancedCheckType);

    /// <summary>
    /// CEL output fields the definition names that the evaluator cannot act on.
    /// Non-empty means the check will not run: the agent rejects the whole check
    /// rather than literal-substituting the expression text. Validate it at the
    /// catalogue rather than finding out at evaluation.
    /// </summary>
    [JsonIgnore]
    public List<string> InvalidCelFields => CelExpressions?.Keys
        .Where(k => !AllowedCelFields.Contains(k))
        .ToList() ?? new List<string>();

    /// <summary>
    /// The resource type this check targets. Uses the server-provided targetResourceTypeName
    /// field when available, falling back to derivation from CheckTypeName for legacy definitions.
    /// </summary>
    [JsonIgnore]
    public string ResolvedTargetResourceTypeName
    {
        // Resolution order: the explicit TargetResourceTypeName first, then the first two dotted
        // segments of CheckTypeName, then "unknown". The result is never null or empty, so callers
        // can compare it without a null check.
        get
        {
            // An explicit value wins even when it disagrees with the name prefix. An empty string
            // counts as unset and falls through to derivation.
            if (!string.IsNullOrEmpty(TargetResourceTypeName))
                return TargetResourceTypeName;

            // A blank name gives "unknown" rather than an empty type. This keeps resource-type
            // lookups from matching checks that have no name.
            if (!string.IsNullOrEmpty(CheckTypeName))
            {
                // Example: "storage.disk_space.free" splits into three parts, and only
                // "storage.disk_space" is kept. A name with no dot, such as "diskspace", gives one
                // part and falls through to "unknown".
                var parts = CheckTypeName.Split('.');
                // Two segments are needed because the target type is itself dotted, as in
                // "prineVio.GenericOS". A one-part name therefore cannot yield a type.
                if (parts.Length >= 2) return $"{parts[0]}.{parts[1]}";
            }

            // Sentinel value. GetByTargetResourceType("unknown") returns every check whose type
            // could not be resolved.
            return "unknown";
        }
    }

    /// <summary>Display name for UI</summary>
    public override string ToString() => $"[{CheckTypeId}] {CheckTypeName} ({DisplayName})";
}

/// <summary>
/// Reference link for checks - stored in CheckType.ReferenceLinks.
/// Links are admin-provided documentation references for analysis sources.
/// </summary>
public class ReferenceLink
{
    /// <summary>Display name for the link (e.g., "Microsoft SQL Server Documentation")</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>URL to the reference documentation</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>Description of where the link comes from (e.g., "Microsoft", "Internal")</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Per-severity thresholds for a check. Mirrors the server's catalogue thresholds
/// block (meaning-based names; warning/critical match the agent severity enum).
/// Populated client-side from a user-defined local file; server delivery per
/// spec:prineVio-Advisor-Threshold-Resolution.
/// </summary>
public class CheckThresholds
{
    /// <summary>
    /// Each band is nullable, and null means that severity has no threshold. Comparisons run in the
    /// direction HigherIsWorse gives.
    /// </summary>
    [JsonPropertyName("critical")] public double? Critical { get; set; }
    /// <summary>
    /// With HigherIsWorse true, Warning is expected to sit below Critical, for example 80 and 90
    /// percent. When it is false the order reverses.
    /// </summary>
    [JsonPropertyName("warning")] public double? Warning { get; set; }
    /// <summary>
    /// Info is only on the base thresholds. ProfileThresholds has no Info override, so a profile
    /// cannot change it.
    /// </summary>
    [JsonPropertyName("info")] public double? Info { get; set; }
    /// <summary>Measurement unit the values are in (e.g. "percent"); engineer-confirmed, never guessed.</summary>
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    /// <summary>True when a higher value is worse; false for availability-style checks (lower is worse).</summary>
    [JsonPropertyName("higherIsWorse")] public bool HigherIsWorse { get; set; } = true;
    /// <summary>Per-resource-profile overrides, keyed by profile name (e.g. "Standard").</summary>
    [JsonPropertyName("byProfile")] public Dictionary<string, ProfileThresholds>? ByProfile { get; set; }
}

/// <summary>Per-profile threshold overrides; null means fall back to the base values.</summary>
public class ProfileThresholds
{
    /// <summary>
    /// Null here means the base CheckThresholds.Warning applies for this profile.
    /// </summary>
    [JsonPropertyName("warning")] public double? Warning { get; set; }
    /// <summary>
    /// Null here means the base CheckThresholds.Critical applies. Each band falls back on its own,
    /// independently of the other.
    /// </summary>
    [JsonPropertyName("critical")] public double? Critical { get; set; }
}
