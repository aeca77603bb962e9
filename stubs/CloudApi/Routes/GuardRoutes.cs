// Part of the cloud API stand-in: the connection guard — observed connections, policies, and
// the enforcement state, its plan and approvals.
using System.Security.Cryptography;
using System.Text;
using prineVio.Contracts;

namespace CloudApi;

public static class GuardRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/guard/connections", (HttpContext http, Guid? resourceGuid, DateTime? snapshot, int? limit) =>
            EstateApi.List(http.Estate().GuardConnections
                .Where(c => (resourceGuid is null || c.ResourceGuid == resourceGuid) && (snapshot is null || c.FirstSeenUtc <= snapshot))
                .OrderByDescending(c => c.LastSeenUtc), 0, limit));

        api.MapGet("/guard/policies", (HttpContext http, Guid? resourceGuid) =>
            EstateApi.Data(http.Estate().GuardPolicies.Where(p => resourceGuid is null || p.ResourceGuid == resourceGuid).ToList()));

        api.MapPut("/guard/policies", (HttpContext http, GuardPolicyUpsertRequestDto body) =>
        {
            var policies = http.Estate().GuardPolicies;
            var guid = body.PolicyGuid ?? Guid.NewGuid();
            policies.RemoveAll(p => p.PolicyGuid == guid);
            var saved = new ApiGuardPolicyDto
            {
                PolicyGuid = guid, ResourceGuid = body.ResourceGuid, Name = body.Name, Mode = body.Mode,
                IsEnabled = body.IsEnabled, Rules = body.Rules, LastUpdatedAtUtc = DateTime.UtcNow,
            };
            foreach (var rule in saved.Rules.Where(r => r.RuleGuid == Guid.Empty)) rule.RuleGuid = Guid.NewGuid();
            policies.Add(saved);
            return EstateApi.Data(saved);
        });

        api.MapDelete("/guard/policies/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().GuardPolicies.RemoveAll(p => p.PolicyGuid == guid) > 0 ? EstateApi.Data(true) : Results.NotFound());

        api.MapGet("/guard/enforcement", (HttpContext http) => EstateApi.Data(http.Estate().GuardEnforcement));

        api.MapGet("/guard/enforcement/plan", (HttpContext http) => EstateApi.Data(Plan(http.Estate())));

        api.MapPost("/guard/enforcement/sync", (HttpContext http) =>
        {
            // Each server's enforcement row follows its plan: it waits for approval where the
            // blocking it should have differs from what it has.
            var estate = http.Estate();
            var plan = Plan(estate);
            foreach (var item in plan)
            {
                var row = estate.GuardEnforcement.FirstOrDefault(e => e.ResourceGuid == item.ResourceGuid);
                if (row is null) estate.GuardEnforcement.Add(row = new ApiGuardEnforcementDto { ResourceGuid = item.ResourceGuid, ServerName = item.ServerName });
                if (item.Action != "none") (row.DesiredBlocking, row.Status, row.UpdatedAtUtc) = (item.DesiredBlocking, "pending", DateTime.UtcNow);
            }
            return EstateApi.Data(new { planned = plan.Count(p => p.Action != "none") });
        });

        api.MapPost("/guard/enforcement/approve", (HttpContext http, GuardEnforcementApproveRequestDto body) =>
        {
            var estate = http.Estate();
            var item = Plan(estate).FirstOrDefault(p => p.ResourceGuid == body.ResourceGuid);
            // An approval names the plan it saw; a plan that changed since is refused.
            if (item is null || item.DesiredHash != body.DesiredHash) return Results.Conflict();
            var row = estate.GuardEnforcement.FirstOrDefault(e => e.ResourceGuid == body.ResourceGuid);
            if (row is null) estate.GuardEnforcement.Add(row = new ApiGuardEnforcementDto { ResourceGuid = item.ResourceGuid, ServerName = item.ServerName });
            (row.DesiredBlocking, row.Status, row.LastError, row.UpdatedAtUtc) = (item.DesiredBlocking, "approved", null, DateTime.UtcNow);
            return EstateApi.Data(true);
        });
    }

    /// <summary>Per server with a policy: whether it should block (an enabled block-and-alert policy), what changes
    /// (blocking waits for approval) and the SQL that holds the server there, with its hash.</summary>
    private static List<ApiGuardEnforcementPlanItemDto> Plan(Estate estate) =>
        estate.GuardPolicies.Where(p => p.ResourceGuid is not null).GroupBy(p => p.ResourceGuid!.Value).Select(g =>
        {
            var blocking = g.FirstOrDefault(p => p.IsEnabled && p.Mode == 1);
            var current = estate.GuardEnforcement.FirstOrDefault(e => e.ResourceGuid == g.Key);
            var desired = blocking is not null;
            var sql = Sql(blocking);
            return new ApiGuardEnforcementPlanItemDto
            {
                ResourceGuid = g.Key,
                ServerName = estate.Resource(g.Key)?.Name,
                DesiredBlocking = desired,
                PolicyName = (blocking ?? g.First()).Name,
                Action = (current?.DesiredBlocking ?? false) == desired && current?.Status == "approved" ? "none" : desired ? "awaiting_approval" : "disable",
                Sql = sql,
                DesiredHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sql))),
                HasCollector = estate.Resources.Any(r => r.ResourceGuid == g.Key && r.IsActive),
            };
        }).ToList();

    /// <summary>A logon trigger from the blocking policy's allow and block rules (the first that matches decides),
    /// or, with no blocking policy, dropping it.</summary>
    private static string Sql(ApiGuardPolicyDto? blocking) => blocking is null
        ? "DROP TRIGGER IF EXISTS [prinevio_guard] ON ALL SERVER;"
        : "CREATE OR ALTER TRIGGER [prinevio_guard] ON ALL SERVER FOR LOGON AS\nBEGIN\n"
            + string.Concat(blocking.Rules.Where(r => r.Action is 0 or 1).Select(r => $"  IF {Match(r)} {(r.Action == 1 ? "ROLLBACK" : "RETURN")};\n"))
            + "END;";

    private static string Match(GuardRuleDto rule) => string.Join(" AND ",
        new[] { ("ORIGINAL_LOGIN()", rule.LoginName), ("APP_NAME()", rule.ApplicationName), ("CONVERT(nvarchar(48), CONNECTIONPROPERTY('client_net_address'))", rule.SourceAddress) }
            .Where(f => !string.IsNullOrEmpty(f.Item2))
            .Select(f => $"{f.Item1} LIKE N'{f.Item2!.Replace("'", "''").Replace('*', '%')}'")
            .DefaultIfEmpty("1 = 1"));
}
