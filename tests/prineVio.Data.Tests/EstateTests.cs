/*
 * Runs IEstateService end to end through the statically imported StartAsync, with Resource(n) and
 * Event(n) giving the guids of numbered seeded records. One test browses the estate under tenant
 * "t1". One creates records, reads them back and moves a resource. One applies finding actions and
 * checks their effect through event reads and the problem worklist. Each test starts its own
 * instance and disposes it asynchronously at the end.
 */
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using static prineVio.Data.Tests.StandIn;

namespace prineVio.Data.Tests;

public class EstateTests
{
    [Fact]
    public async Task Browsing_the_estate_walks_roots_children_ancestors_and_a_resource()
    {
        await using var api = await StartAsync();
        var estate = api.Get<IEstateService>();

        // Names are sorted before they are compared, so the order the roots come back in does not
        // matter.
        var roots = await estate.GetRootResourcesAsync("t1");
        Assert.Equal(["Pit extinguisher", "sql-prod-01", "sql-test-01"], roots!.Select(r => r.Name).Order());
        var prod = roots!.Single(r => r.Name == "sql-prod-01");
        Assert.Equal("SQL Server", prod.TypeDisplayName);

        // With limit 2, only two children come back, and truncated reports that more exist.
        var (children, truncated) = await estate.GetChildrenPageAsync(prod.ResourceGuid!.Value, limit: 2);
        Assert.Equal(["AllowOffice", "HR"], children.Select(c => c.Name));
        Assert.True(truncated);

        // The single path runs from the root down and ends with the resource itself.
        var path = await estate.GetAncestorPathAsync(Resource(8));
        Assert.Equal(["sql-prod-01", "Sales", "dbo.Orders", "IX_Orders_Date"], path!.Select(r => r.Name));
        // The batch form is keyed by resource guid, and its chain stops at the parent, leaving out
        // the resource itself.
        var chains = await estate.GetAncestorPathsAsync([Resource(8)]);
        Assert.Equal(["sql-prod-01", "Sales", "dbo.Orders"], chains![Resource(8)].Select(r => r.Name));

        // The lowercase query matches "dbo.Orders" twice, under the filter list [3].
        var found = await estate.SearchResourcesAsync("orders", [3]);
        Assert.Equal(["dbo.Orders", "dbo.Orders"], found!.Items.Select(r => r.Name));

        var facets = await estate.GetFacetSummaryAsync(Resource(1));
        Assert.Equal(3, facets!.AttributeCount);
        Assert.True(facets.HasMetrics && facets.HasLogs);

        var attributes = await estate.GetResourceAttributesAsync(Resource(2));
        Assert.Contains(attributes!, a => a.AttributeTypeName == "Max memory (MB)" && a.DisplayValue == "4096");

        // The prod server's own finding and the one on its database both count in its subtree.
        var issues = await estate.GetTreeIssueCountsAsync("t1", true);
        // Counting the subtree gives more than counting the server's own findings alone.
        Assert.True(issues![1].Total(includeChildren: true) > issues[1].Total(includeChildren: false));

        var view = await estate.GetResourceViewAsync(prod);
        // Exactly one finding appears across both cards, and the problems underneath include the
        // HR scope.
        Assert.Contains("Max server memory", view!.WhatToDoFirst.Rows.Concat(view.AlsoOpen.Rows).Single().Title);
        Assert.Contains(view.Underneath.Rows, p => p.ScopeName == "HR");
    }

    [Fact]
    public async Task Estate_writes_create_resources_attributes_mappings_events_and_move_a_resource()
    {
        await using var api = await StartAsync();
        var estate = api.Get<IEstateService>();
        // ResourceGuid is never set here, yet every later call reads replica.ResourceGuid, so the
        // request object carries the new resource's guid.
        var replica = new ResourceCreateRequest { Name = "Sales_replica", ResourceTypeId = 2, ParentResourceGuid = Resource(2) };

        // Each create call returns how many records it created.
        Assert.Equal(1, await estate.CreateResourcesAsync([replica]));
        Assert.Equal(1, await estate.CreateAttributesAsync([new AttributeCreateRequest
            { ResourceGuid = replica.ResourceGuid, AttributeTypeId = 3, ValueString = "FULL" }]));
        Assert.Equal(1, await estate.CreateMappingsAsync([new MappingCreateRequest
            { ResourceGuid = replica.ResourceGuid, RelatedResourceGuid = Resource(3), MappingTypeId = 1 }]));
        Assert.Equal(2, await estate.CreateEventsAsync([
            new EventCreateRequest { ResourceGuid = replica.ResourceGuid, EventTypeId = 1, Title = "Replica lags", Severity = "Warning", IsOpen = true },
            new EventCreateRequest { ResourceGuid = replica.ResourceGuid, EventTypeId = 1, Title = "Replica caught up", Severity = "Info", IsOpen = false }]));

        var children = await estate.GetChildrenAsync(Resource(2));
        var created = children!.Single(c => c.Name == "Sales_replica");
        Assert.Equal("FULL", (await estate.GetResourceAttributesAsync(replica.ResourceGuid))!.Single().DisplayValue);
        // Mapping type 1 reads back by its name, "Replica of".
        Assert.Equal("Replica of", (await estate.GetMappingsForResourceAsync(replica.ResourceGuid))!.Single().MappingTypeName);
        Assert.Equal("Replica lags", (await estate.GetEventsForResourceAsync(replica.ResourceGuid, isOpen: true))!.Single().Title);
        Assert.Equal("Replica caught up", (await estate.GetEventsForResourceAsync(replica.ResourceGuid, isOpen: false))!.Single().Title);

        // After the move, the path's root is the prod server; with a null parent, the path is only
        // the resource itself.
        Assert.True(await estate.SetContainmentParentAsync(created, Resource(1)));
        Assert.Equal("sql-prod-01", (await estate.GetAncestorPathAsync(replica.ResourceGuid))![0].Name);
        Assert.True(await estate.SetContainmentParentAsync(created, null));
        Assert.Single((await estate.GetAncestorPathAsync(replica.ResourceGuid))!);
    }

    [Fact]
    public async Task Finding_actions_change_what_is_open_and_what_is_ignored()
    {
        await using var api = await StartAsync();
        var estate = api.Get<IEstateService>();
        // Looks up an event with no open filter, so closed and resolved events are still found.
        async Task<ResourceEvent?> Finding(int n, Guid resource) =>
            (await estate.GetEventsForResourceAsync(resource))!.SingleOrDefault(e => e.EventGuid == Event(n));

        // Acknowledging stamps a time; resolving then closes the event.
        Assert.True(await estate.AcknowledgeEventAsync(Event(2)));
        Assert.NotNull((await Finding(2, Resource(1)))!.AcknowledgedAtUtc);
        Assert.True(await estate.ResolveEventAsync(Event(2)));
        Assert.False((await Finding(2, Resource(1)))!.IsOpen);
        Assert.True(await estate.CloseEventAsync(Event(3)));
        Assert.False((await Finding(3, Resource(5)))!.IsOpen);

        // An ignored finding leaves the worklist; restored, it comes back.
        async Task<int> Worklist() => (await estate.GetProblemRowsAsync())!.Sum(p => p.Count);
        // The worklist total is the sum of the problem row counts; ignoring one finding lowers it
        // by exactly one.
        var before = await Worklist();
        Assert.True(await estate.IgnoreEventAsync(Event(1), "Reporting index"));
        Assert.Equal(before - 1, await Worklist());
        Assert.True(await estate.RestoreEventAsync(Event(1)));
        Assert.Equal(before, await Worklist());

        // An unknown event guid gives false rather than an exception.
        Assert.False(await estate.AcknowledgeEventAsync(Guid.NewGuid()));
    }
}
