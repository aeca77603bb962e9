/*
 * Drives the screen-side controllers and services against the seeded API host: the resource tree
 * with its search and selection, global search across sources, the two-server compare, the merged
 * activity feed, notifications and the demo estate. The tree and search controllers are built by
 * hand from services resolved out of the provider. A recording notifier lets the messages the tree
 * shows be asserted as text. The demo-estate test builds its own provider with only the source
 * data registrations and starts no host.
 */
using Alvavan.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using prineVio.Core.Models.Search;
using prineVio.Core.Services;
using prineVio.Data.Api;
using prineVio.Data.Forge;
using prineVio.Data.Search;
using prineVio.Data.Tree;
using static prineVio.Data.Tests.StandIn;

namespace prineVio.Data.Tests;

/// <summary>The tree, global search, compare, activity, notifications and the demo estate.</summary>
public class ViewsTests
{
    /// <summary>
    /// Records each message with its level as a prefix, so a test can assert on the last thing the
    /// tree reported.
    /// </summary>
    private sealed class Notifier : ITreeNotifier
    {
        public List<string> Said { get; } = [];
        public void Error(string message) => Said.Add("error: " + message);
        public void Warning(string message) => Said.Add("warning: " + message);
        public void Info(string message) => Said.Add("info: " + message);
        public void Success(string message) => Said.Add("success: " + message);
    }

    [Fact]
    public async Task The_tree_loads_lazily_splices_search_hits_cascades_selection_and_acts_on_findings()
    {
        await using var api = await StartAsync();
        var state = new ResourceTreeState();
        var notifier = new Notifier();
        // The controller is disposable, so using ends it with the test; the state object is passed
        // in and read directly by the assertions.
        using var tree = new ResourceTreeController(state, api.Get<IEstateService>(), api.Get<ReferenceDataCache>(),
            api.Get<TenantContext>(), notifier, api.Get<IOptions<ApiConfiguration>>(), api.Get<IAfLogger<ResourceTreeController>>());

        // Roots load without children; children arrive only when a node is expanded.
        await tree.EnsureRootsLoadedAsync();
        var prod = state.Roots.Single(r => r.Name == "sql-prod-01");
        Assert.Empty(prod.Children);
        // The firewall rule's type is hidden from the tree, so only the databases show.
        Assert.Equal(2, await tree.ExpandAsync(prod));
        Assert.Equal(["HR", "Sales"], prod.Children.Select(c => c.Name));

        // A search for IX_Orders builds a separate result tree in SearchResults, with one root for
        // each server that holds a match.
        await tree.SearchAsync("IX_Orders");
        var hitRoots = state.SearchResults!.Select(r => r.Name).Order();
        Assert.Equal(["sql-prod-01", "sql-test-01"], hitRoots);
        // The hit sits below its server through a single database and a single table, with the
        // index as the only child at the end of the path.
        var hit = state.SearchResults!.Single(r => r.Name == "sql-prod-01").Children.Single().Children.Single().Children.Single();
        Assert.Equal("IX_Orders_Date", hit.Name);

        var sales = prod.Children.Single(c => c.Name == "Sales");
        await tree.ExpandAsync(sales);
        Assert.Equal(["dbo.Orders"], sales.Children.Select(c => c.Name));
        // With a predicate matching type 2, Selectable returns only Sales itself; with type 3,
        // nothing under Sales qualifies.
        Assert.Equal([sales], TreeSelectionCascade.Selectable(sales, r => r.ResourceTypeId == 2));
        Assert.Empty(TreeSelectionCascade.Selectable(sales, r => r.ResourceTypeId == 3));

        // Filtering to the prod server puts resource id 8 among the rail scope ids.
        await tree.SetFilterToAsync(prod);
        Assert.Contains(8, state.RailScope.Ids);

        // The open event on Resource(1) is acknowledged through the tree, which reports success
        // through the notifier.
        var finding = (await api.Get<IEstateService>().GetEventsForResourceAsync(Resource(1)))!.Single();
        await tree.HandleEventActionAsync(("ack", finding));
        Assert.Equal("success: Event acknowledged.", notifier.Said.Last());
        // An event guid the API does not know produces a warning message rather than an exception.
        await tree.HandleEventActionAsync(("ack", new ResourceEvent { EventGuid = Guid.NewGuid() }));
        Assert.StartsWith("warning:", notifier.Said.Last());
    }

    [Fact]
    public async Task Global_search_lists_resources_and_work_items()
    {
        await using var api = await StartAsync();
        // A zero debounce lets SearchAsync run straight away, so the sections are filled when it
        // returns.
        var search = new GlobalSearchController(api.Get<IEnumerable<ISearchSource>>(), debounce: TimeSpan.Zero);

        await search.SearchAsync("HR");

        // The one term finds the HR database among resources and a work item by its title, and no
        // section was cut short.
        Assert.Equal("HR", search.Sections.Single(s => s.Kind == SearchKinds.Resources).Rows.Single().Title);
        Assert.Equal("Fix HR backups", search.Sections.Single(s => s.Kind == SearchKinds.WorkItems).Rows.Single().Title);
        Assert.False(search.HasIncompleteSection);
    }

    [Fact]
    public async Task Compare_lines_up_two_servers_and_keeps_only_the_differences()
    {
        await using var api = await StartAsync();
        var compare = api.Get<ICompareService>();

        // Comparable resources for type 1 are the two servers; Resource(3) is not among them, and
        // comparing against it later yields a refusal.
        Assert.Equal(["sql-prod-01", "sql-test-01"], (await compare.GetComparableResourcesAsync(1)).Select(r => r.Name));
        var result = await compare.CompareResourcesAsync([Resource(1), Resource(2)]);

        Assert.Null(result!.Refusal);
        Assert.Equal(["sql-prod-01", "sql-test-01"], result.Columns.Select(c => c.Name));
        // Attribute 2 differs, 8192 against 4096, so its row stays; attribute 1 matches on both
        // sides and is dropped while differencesOnly keeps its default.
        var memory = result.Root!.Rows.Single(r => r.AttributeTypeId == 2);
        Assert.Equal(["8192", "4096"], memory.Values);
        Assert.DoesNotContain(result.Root.Rows, r => r.AttributeTypeId == 1); // same version on both
        // HR and the firewall rule exist on one side only; Sales differs in its recovery model.
        Assert.Equal(["HR", "Sales", "AllowOffice"], result.Root.Children.Select(c => c.Label));
        // Children[0] is HR, which exists on one server only, so it is flagged as missing; Sales
        // exists on both and carries its one differing row.
        Assert.True(result.Root.Children[0].IsMissingOnSome);
        Assert.Equal(["FULL", "SIMPLE"], result.Root.Children[1].Rows.Single().Values);
        Assert.False(result.Root.Children[1].IsMissingOnSome);

        // With differencesOnly false, the matching attribute 1 is kept and marked Same.
        var all = await compare.CompareResourcesAsync([Resource(1), Resource(2)], differencesOnly: false);
        Assert.Equal(DiffType.Same, all!.Root!.Rows.Single(r => r.AttributeTypeId == 1).DiffType);
        Assert.NotNull((await compare.CompareResourcesAsync([Resource(1), Resource(3)]))!.Refusal);
        // ValuesEqual compares by data type: decimals by numeric value, so 1.50 equals 1.5; bools
        // so that 1 equals True; strings case-sensitively, so FULL differs from full.
        Assert.True(CompareService.ValuesEqual("1.50", "1.5", "decimal"));
        Assert.True(CompareService.ValuesEqual("1", "True", "bool"));
        Assert.False(CompareService.ValuesEqual("FULL", "full", "string"));
    }

    [Fact]
    public async Task Activity_merges_the_feeds_newest_first_and_names_a_feed_it_cannot_read()
    {
        await using var api = await StartAsync();
        // Creating a resource first puts a fresh entry at the head of the feed.
        await api.Get<IEstateService>().CreateResourcesAsync([new ResourceCreateRequest { Name = "Spare", ResourceTypeId = 7 }]);
        var activity = api.Get<IActivityService>();

        // take 3 cuts the merged feed to three rows, and HasMore reports that more exist.
        var page = await activity.GetActivityAsync([ActivitySource.Audit, ActivitySource.Activity, ActivitySource.Log], take: 3);

        Assert.Equal("Added Spare (Extinguisher) to the estate", page.Rows[0].What);
        Assert.Equal(3, page.Rows.Count);
        Assert.True(page.HasMore);
        // Each row is compared with the next one; the timestamps never rise, so the merge keeps
        // the newest first.
        Assert.True(page.Rows.Zip(page.Rows.Skip(1)).All(p => p.First.WhenUtc >= p.Second.WhenUtc));
        Assert.Empty(page.Unreadable);

        // Disposing here stops the API host and the provider; the activity service resolved
        // earlier is still called, and the log feed it cannot reach is named in Unreadable instead
        // of failing the call.
        await api.DisposeAsync();
        var down = await activity.GetActivityAsync([ActivitySource.Log]);
        Assert.Equal([ActivitySource.Log], down.Unreadable);
    }

    [Fact]
    public async Task Notifications_come_from_the_inbox_and_are_marked_read_there()
    {
        await using var api = await StartAsync();
        using var scope = api.Services.CreateScope();
        // The service is resolved inside a scope that ends with the test.
        var bell = scope.ServiceProvider.GetRequiredService<NotificationService>();

        await bell.RefreshAsync();
        Assert.Equal(1, bell.UnreadCount);
        bell.MarkAsRead(bell.GetNotifications().Single(n => !n.IsRead).Id);

        var inbox = api.Get<ApiQueryClient>();
        // MarkAsRead returns nothing to await, so the inbox is polled up to 50 times at 20 ms
        // intervals until the query with these arguments comes back empty.
        for (var i = 0; i < 50 && (await inbox.GetInboxAsync(true, 0, 10))!.Items.Count > 0; i++) await Task.Delay(20);
        Assert.Empty((await inbox.GetInboxAsync(true, 0, 10))!.Items);
    }

    [Fact]
    public void The_demo_estate_is_a_tree_of_azure_resources()
    {
        var services = new ServiceCollection();
        // A provider with a logger and the source data registrations is enough for the demo
        // estate; no host is started.
        services.AddSingleton(typeof(IAfLogger<>), typeof(AfNullLogger<>));
        prineVio.Data.Extensions.SourceServiceCollectionExtensions.AddSourceData(services);
        using var provider = services.BuildServiceProvider();

        // The estate has one subscription at the top, of type CloudAccount.
        var subscription = Assert.Single(provider.GetRequiredService<IForgeDataProvider>().GetAzureEstate());

        Assert.Equal(Core.Enums.ResourceType.CloudAccount, subscription.Type);
        Assert.All(subscription.Children, region => Assert.Equal(Core.Enums.ResourceType.CloudRegion, region.Type));
        // At least one resource under a region has children of its own, so the tree goes at least
        // three levels below the subscription.
        Assert.Contains(subscription.Children.SelectMany(r => r.Children), r => r.Children.Count > 0);
    }
}
