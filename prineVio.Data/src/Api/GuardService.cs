/*
 * Turns data from the API query client into the web-facing guard models, and passes policy and
 * enforcement calls through to that same client. Server and firewall-rule reads look up a resource
 * type by name in the reference cache. They drain every active resource of that type, then join
 * estate-wide attribute rows onto the resources by resource guid in memory. Connection reads fetch
 * one estate-wide snapshot and label each row against the supplied policies. Firewall-rule reads
 * take a server list to resolve parent names, so the server read has to come first for those names
 * to appear. An unknown reference type or an empty result gives an empty list rather than an
 * error.
 */
using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Guard;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Guard read service + management/enforcement wrappers.
/// </summary>
public class GuardService : IGuardService
{
    /// <summary>
    /// These names are looked up in the reference cache on every call. If a name is absent there,
    /// the matching read returns an empty list or an empty attribute map instead of failing.
    /// </summary>
    private const string ServerTypeName = "db.mssql";
    private const string FirewallRuleTypeName = "db.mssql.firewall_rule";
    private const string AuditingAttributeName = "db.mssql.security.auditing_enabled";
    private const string FirewallStartIpAttributeName = "db.mssql.firewall_rule.start_ip_address";
    private const string FirewallEndIpAttributeName = "db.mssql.firewall_rule.end_ip_address";

    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly IAfLogger<GuardService> _logger;

    public GuardService(
        ApiQueryClient client,
        ReferenceDataCache refCache,
        IAfLogger<GuardService> logger)
    {
        _client = client;
        _refCache = refCache;
        _logger = logger;
    }

    // -------------------------------------------------------------------
    // Read
    // -------------------------------------------------------------------

    public async Task<List<WebGuardServer>> GetServersAsync(CancellationToken ct = default)
    {
        var typeEntry = _refCache.GetResourceTypeByName(ServerTypeName);
        if (typeEntry is null)
        {
            return new List<WebGuardServer>();
        }

        // Drain every active server rather than reading a single
        // fixed-size page.
        var resources = await _client.DrainResourcesAsync(
            typeId:             typeEntry.Id,
            activeOnly:         true,
            ct:                 ct,
            onSafetyCapReached: () => _logger.LogWarning(
                "Guard server drain hit its {Max}-row ceiling; the list is a prefix of the estate.",
                100_000));
        // An empty drain returns here, before any attribute pages are requested.
        if (resources.Count == 0)
        {
            return new List<WebGuardServer>();
        }

        // Paged read of the auditing attribute across every resource
        // (resourceGuid=null); matching by ResourceGuid in memory.
        var auditByResource = new Dictionary<Guid, bool>();
        // If the auditing attribute type is unknown, the dictionary stays empty and every server
        // reports AuditingEnabled as null, which is distinct from false.
        var auditType = _refCache.GetAttributeTypeByName(AuditingAttributeName);
        if (auditType is not null)
        {
            // Pages of 1000 rows are read until a short page comes back.
            var auditRows = await PagedReads.DrainAsync(
                offset => _client.GetAttributesAsync(
                    resourceGuid: null,
                    attributeTypeId: auditType.Id,
                    snapshot: null,
                    pageIndex: offset,
                    pageSize: 1000,
                    ct: ct),
                1000);
            foreach (var row in auditRows)
            {
                // A typed bit takes precedence, and the string is parsed only when the bit is
                // null. For example, ValueString "1" gives true, while an unreadable string gives
                // null and the row is skipped. When several rows share a resource, the last one
                // read overwrites the earlier ones.
                var bit = row.ValueBit ?? ParseBool(row.ValueString);
                if (bit is bool b)
                {
                    auditByResource[row.ResourceGuid] = b;
                }
            }
        }

        return resources.Select(r =>
        {
            // TryGetValue leaves audit as false for a missing key, so ContainsKey chooses between
            // the found value and null. A server with no usable row therefore reports null, not
            // false.
            auditByResource.TryGetValue(r.ResourceGuid, out var audit);
            return new WebGuardServer
            {
                ResourceGuid    = r.ResourceGuid,
                Name            = r.Name,
                AuditingEnabled = auditByResource.ContainsKey(r.ResourceGuid) ? audit : null,
            };
        }).ToList();
    }

    /// <summary>
    /// The snapshot is requested with maxRows 5000. The policies are used only to categorise rows,
    /// and the result keeps the snapshot's order.
    /// </summary>
    public async Task<List<WebGuardConnection>> GetConnectionsAsync(
        IReadOnlyList<WebGuardPolicy> policies,
        CancellationToken ct = default)
    {
        // ResourceGuid null = estate-wide.
        var snapshot = await _client.GetGuardConnectionsAsync(
            resourceGuid: null, snapshot: null, maxRows: 5000, ct: ct);

        if (snapshot.Count == 0)
        {
            return new List<WebGuardConnection>();
        }

        // Null login, application, host and address values become empty strings, so the evaluator
        // always receives strings. DatabaseName and AuthScheme pass through unchanged. A count of
        // 3,000,000,000 becomes 2,147,483,647.
        var resolved = snapshot.Select(d => new WebGuardConnection
        {
            ResourceGuid    = d.ResourceGuid,
            ServerName      = d.ServerName,
            LoginName       = d.LoginName ?? "",
            ApplicationName = d.ApplicationName ?? "",
            HostName        = d.HostName ?? "",
            ClientAddress   = d.ClientAddress ?? "",
            DatabaseName    = d.DatabaseName,
            AuthScheme      = d.AuthScheme,
            FirstSeenUtc    = d.FirstSeenUtc,
            LastSeenUtc     = d.LastSeenUtc,
            // Convert long to int, clamped at int.MaxValue
            Count           = (int)Math.Min(d.Count, int.MaxValue)
        }).ToList();

        foreach (var c in resolved)
        {
            // Categorise receives the connection after its strings are normalised. The category
            // and matched policy name are written back onto the same object, so the returned list
            // holds the updated connections.
            var (category, matchedName) = GuardRuleEvaluator.Categorise(c, policies);
            c.Category          = category;
            c.MatchedPolicyName = matchedName;
        }

        return resolved;
    }

    /// <summary>
    /// The servers must have unique ResourceGuid values, because ToDictionary throws
    /// ArgumentException on a duplicate key. Only these servers can supply rule names.
    /// </summary>
    public async Task<List<WebGuardFirewallRule>> GetFirewallRulesAsync(
        IReadOnlyList<WebGuardServer> servers,
        CancellationToken ct = default)
    {
        var typeEntry = _refCache.GetResourceTypeByName(FirewallRuleTypeName);
        if (typeEntry is null)
        {
            return new List<WebGuardFirewallRule>();
        }

        // Firewall rules are unscoped — drain them, same as the server
        // read above.
        var rules = await _client.DrainResourcesAsync(
            typeId:             typeEntry.Id,
            activeOnly:         true,
            ct:                 ct,
            onSafetyCapReached: () => _logger.LogWarning(
                "Guard firewall-rule drain hit its {Max}-row ceiling; the list is a prefix.",
                100_000));
        if (rules.Count == 0)
        {
            return new List<WebGuardFirewallRule>();
        }

        // The two IP attributes are read one after the other, each as a full estate-wide drain.
        // Both are joined to rules by the rule's own resource guid, not by the parent server's
        // guid.
        var startIp = await GetAttributeMapAsync(FirewallStartIpAttributeName, ct);
        var endIp = await GetAttributeMapAsync(FirewallEndIpAttributeName, ct);
        var serverNames = servers.ToDictionary(s => s.ResourceGuid, s => s.Name);

        // ServerName is null when a rule has no parent guid or its parent is not in the supplied
        // servers. The IP fields are null when the rule has no non-empty attribute row.
        return rules.Select(r => new WebGuardFirewallRule
        {
            ResourceGuid = r.ResourceGuid,
            ServerGuid   = r.ParentResourceGuid,
            ServerName   = r.ParentResourceGuid is { } g &&
                           serverNames.TryGetValue(g, out var name) ? name : null,
            Name           = r.Name,
            // The raw address strings are surfaced as stored.
            StartIpAddress = startIp.GetValueOrDefault(r.ResourceGuid),
            EndIpAddress   = endIp.GetValueOrDefault(r.ResourceGuid),
        })
        .ToList();
    }

    /// <summary>
    /// Estate-wide read of one string attribute type keyed by resource
    /// guid (read in pages of 1000 rows).
    /// </summary>
    private async Task<Dictionary<Guid, string>> GetAttributeMapAsync(string attributeName, CancellationToken ct)
    {
        // An unknown attribute type yields an empty map, so every lookup against it returns null.
        var map = new Dictionary<Guid, string>();
        var attrType = _refCache.GetAttributeTypeByName(attributeName);
        if (attrType is null)
        {
            return map;
        }

        var rows = await PagedReads.DrainAsync(
            offset => _client.GetAttributesAsync(
                resourceGuid: null,
                attributeTypeId: attrType.Id,
                snapshot: null,
                pageIndex: offset,
                pageSize: 1000,
                ct: ct),
            1000);

        foreach (var row in rows)
        {
            // Null or empty values are dropped, so they read as absent. For duplicate rows on one
            // resource, the last non-empty value wins.
            if (!string.IsNullOrEmpty(row.ValueString))
            {
                map[row.ResourceGuid] = row.ValueString;
            }
        }

        return map;
    }

    // -------------------------------------------------------------------
    // Guard management — policies + enforcement driver
    // -------------------------------------------------------------------

    public async Task<List<WebGuardPolicy>> GetPoliciesAsync(CancellationToken ct = default)
    {
        var dtos = await _client.GetGuardPoliciesAsync(null, ct);
        return dtos.Select(ToWebPolicy).ToList();
    }

    public async Task<WebGuardPolicy?> SavePolicyAsync(
        WebGuardPolicy policy,
        CancellationToken ct = default)
    {
        // Mode is sent as its int value. ToRuleDto assigns a new guid to any rule that has none
        // before the request goes out.
        var request = new GuardPolicyUpsertRequestDto
        {
            PolicyGuid   = policy.PolicyGuid,
            ResourceGuid = policy.ResourceGuid,
            Name         = policy.Name,
            Mode         = (int)policy.Mode,
            IsEnabled    = policy.IsEnabled,
            Rules        = policy.Rules.Select(ToRuleDto).ToList()
        };

        var saved = await _client.UpsertGuardPolicyAsync(request, ct);
        // A null reply from the client is passed on as null. Otherwise the policy returned by the
        // API is mapped back, so the result reflects the stored copy rather than the input object.
        return saved is null ? null : ToWebPolicy(saved);
    }

    public Task<bool> DeletePolicyAsync(Guid policyGuid, CancellationToken ct = default)
        => _client.DeleteGuardPolicyAsync(policyGuid, ct);

    public async Task<List<WebGuardEnforcement>> GetEnforcementAsync(CancellationToken ct = default)
    {
        // Enforcement rows are mapped field for field, with no filtering or reordering.
        var dtos = await _client.GetGuardEnforcementAsync(ct);
        return dtos.Select(d => new WebGuardEnforcement
        {
            ResourceGuid    = d.ResourceGuid,
            ServerName      = d.ServerName,
            DesiredBlocking = d.DesiredBlocking,
            Status          = d.Status,
            LastError       = d.LastError,
            UpdatedAtUtc    = d.UpdatedAtUtc
        }).ToList();
    }

    // -------------------------------------------------------------------
    // DB-Collector guard enforcement — server-side broker
    // -------------------------------------------------------------------

    public Task<prineVio.Contracts.GuardEnforcementResultDto> SyncEnforcementAsync(
        CancellationToken ct = default)
        => _client.SyncGuardEnforcementAsync(ct);

    public async Task<List<WebGuardEnforcementPlanItem>> GetEnforcementPlanAsync(
        CancellationToken ct = default)
    {
        // Each plan item carries a DesiredHash, which ApproveEnforcementAsync sends back together
        // with the resource guid.
        var dtos = await _client.GetGuardEnforcementPlanAsync(ct);
        return dtos.Select(d => new WebGuardEnforcementPlanItem
        {
            ResourceGuid    = d.ResourceGuid,
            ServerName      = d.ServerName,
            DesiredBlocking = d.DesiredBlocking,
            PolicyName      = d.PolicyName,
            Action          = d.Action,
            Sql             = d.Sql,
            DesiredHash     = d.DesiredHash,
            HasCollector    = d.HasCollector
        }).ToList();
    }

    /// <summary>
    /// The approval is keyed by resource guid plus desired hash, as found on a plan item. The
    /// client's bool result is returned unchanged.
    /// </summary>
    public Task<bool> ApproveEnforcementAsync(
        Guid resourceGuid,
        string desiredHash,
        CancellationToken ct = default)
        => _client.ApproveGuardEnforcementAsync(new GuardEnforcementApproveRequestDto
        {
            ResourceGuid = resourceGuid,
            DesiredHash  = desiredHash
        }, ct);

    // -------------------------------------------------------------------
    // DTO mapping
    // -------------------------------------------------------------------

    private static WebGuardPolicy ToWebPolicy(ApiGuardPolicyDto d) => new()
    {
        PolicyGuid       = d.PolicyGuid,
        ResourceGuid     = d.ResourceGuid,
        Name             = d.Name,
        Mode             = (GuardPolicyMode)d.Mode,
        IsEnabled        = d.IsEnabled,
        LastUpdatedAtUtc = d.LastUpdatedAtUtc,
        Rules            = d.Rules.Select(ToWebRule).ToList()
    };

    /// <summary>
    /// An empty RuleGuid is replaced by a new random guid on every mapping, so a stored rule with
    /// no id gets a different id each time policies are read. Null MatchDays become an empty list.
    /// </summary>
    private static WebGuardRule ToWebRule(GuardRuleDto r) => new()
    {
        RuleGuid         = r.RuleGuid == Guid.Empty ? Guid.NewGuid() : r.RuleGuid,
        Action           = (GuardRuleAction)r.Action,
        LoginName        = r.LoginName,
        ApplicationName  = r.ApplicationName,
        ApplicationUnset = r.ApplicationUnset,
        SourceAddress    = r.SourceAddress,
        MatchDays        = r.MatchDays?.ToList() ?? new List<int>(),
        AfterMinuteOfDay  = r.AfterMinuteOfDay,
        BeforeMinuteOfDay = r.BeforeMinuteOfDay
    };

    /// <summary>
    /// Mirrors ToWebRule: an empty day list is sent as null, so null and empty are interchangeable
    /// across a round trip. A non-empty list is sent as a copy.
    /// </summary>
    private static GuardRuleDto ToRuleDto(WebGuardRule r) => new()
    {
        RuleGuid         = r.RuleGuid == Guid.Empty ? Guid.NewGuid() : r.RuleGuid,
        Action           = (int)r.Action,
        LoginName        = r.LoginName,
        ApplicationName  = r.ApplicationName,
        ApplicationUnset = r.ApplicationUnset,
        SourceAddress    = r.SourceAddress,
        MatchDays        = r.MatchDays.Count == 0 ? null : r.MatchDays.ToList(),
        AfterMinuteOfDay  = r.AfterMinuteOfDay,
        BeforeMinuteOfDay = r.BeforeMinuteOfDay
    };

    // Values normally arrive typed; string attribute values are still
    // tolerated.
    private static bool? ParseBool(string value)
    {
        // bool.TryParse accepts "true" and "false" in any letter case, and "1" and "0" are then
        // handled explicitly. Anything else, such as "yes", gives null.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (bool.TryParse(value, out var b))
            return b;
        return value switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };
    }
}
