/*
 * Covers the navigation and search helpers through static calls alone, with no shared state.
 * Global search builds its see-all links, section order and empty or incomplete wording. Nav items
 * are shown or hidden by the feature flags, modes, permissions and entitlements the caller holds.
 * Resource icons are found by walking a dotted type name up to its nearest known ancestor. The
 * type registries give names and classes for id pairs.
 */
using prineVio.Core.Icons;
using prineVio.Core.Interfaces;
using prineVio.Core.Models.Search;
using prineVio.Core.Navigation;
using prineVio.Core.Types;

namespace prineVio.Core.Tests;

public class NavigationAndSearchTests
{
    [Fact]
    public void Search_orders_sections_links_see_all_and_words_empty_results()
    {
        // The query is trimmed and then URL-encoded, so the inner space becomes %20. For All, the
        // first link goes to resources, which are shown before work items.
        Assert.Equal("/resources?search=sql%20prod", GlobalSearchPresenter.FirstSeeAllHref(SearchKinds.All, "  sql prod "));
        Assert.Equal("/work-items?search=x", GlobalSearchPresenter.FirstSeeAllHref(SearchKinds.WorkItems, "x"));
        // A query of only spaces gives no link at all.
        Assert.Null(GlobalSearchPresenter.FirstSeeAllHref(SearchKinds.All, "   "));
        Assert.True(GlobalSearchPresenter.DisplayOrder(SearchKinds.Resources) < GlobalSearchPresenter.DisplayOrder(SearchKinds.WorkItems));
        Assert.Equal("No matching resources or work items.", GlobalSearchPresenter.EmptySentence(SearchKinds.All));
        Assert.Equal("There is nothing to search here.", GlobalSearchPresenter.EmptySentence(SearchKinds.None));
        // Each part is trimmed and the parts are joined with a middle dot; when all are blank the
        // result is null.
        Assert.Equal("Orders · Database", GlobalSearchPresenter.ResourceSubtitle(" Orders ", "Database"));
        Assert.Null(GlobalSearchPresenter.ResourceSubtitle(" ", null));
        Assert.Equal("Work items could not be searched. Try again in a moment.", GlobalSearchPresenter.IncompleteSentence(SearchKinds.WorkItems));
    }

    [Fact]
    public void Nav_items_show_only_when_their_flag_mode_permission_and_entitlement_are_held()
    {
        // Mode and permission requirements are comma lists, with or without spaces, and holding
        // any one entry is enough.
        var item = new NavItem("/guard", "Guard", "shield", Module: NavModules.Govern, RequiredFeatureFlag: "guard",
            RequiredMode: "cloud, hybrid", RequiredPermission: "manage_guard,view_guard", RequiredEntitlement: "Enterprise");
        string[] flags = ["GUARD"], modes = ["Hybrid"], perms = ["view_guard"], entitlements = ["enterprise"];

        // Flags, modes and entitlements are compared without regard to case.
        Assert.True(NavItemGating.IsVisible(item, flags, modes, perms, entitlements));
        Assert.False(NavItemGating.IsVisible(item, [], modes, perms, entitlements));
        Assert.False(NavItemGating.IsVisible(item, flags, ["onprem"], perms, entitlements));
        // Permissions are not: "VIEW_GUARD" does not satisfy "view_guard".
        Assert.False(NavItemGating.IsVisible(item, flags, modes, ["VIEW_GUARD"], entitlements));
        // A null entitlement list hides any item that needs an entitlement.
        Assert.False(NavItemGating.IsVisible(item, flags, modes, perms, null));
        // An item with no requirements is visible even with empty lists, and the entitlement
        // argument can be left out.
        Assert.True(NavItemGating.IsVisible(new NavItem("/", "Home", "home"), [], []));
    }

    [Fact]
    public void Icons_resolve_through_the_nearest_known_ancestor_type()
    {
        // A type with no entry of its own takes the concept of its nearest listed ancestor: a
        // column takes its table's concept, and the postgres replica resolves to Server.
        Assert.Equal(ResourceIconConcept.Index, ResourceTypeIconTokens.GetConcept("db.mssql.database.table.index"));
        Assert.Equal(ResourceIconConcept.Table, ResourceTypeIconTokens.GetConcept("db.mssql.database.table.column"));
        Assert.Equal(ResourceIconConcept.Server, ResourceTypeIconTokens.GetConcept("db.postgres.replica"));
        // With no listed ancestor, or with an empty name, the result is null rather than a default
        // concept.
        Assert.Null(ResourceTypeIconTokens.GetConcept("cloud.azure"));
        Assert.Null(ResourceTypeIconTokens.GetConcept(""));
        // Every concept in the enum is used by at least one entry in All.
        Assert.Equal(Enum.GetValues<ResourceIconConcept>().Length, ResourceTypeIconTokens.All.Select(r => r.Concept).Distinct().Count());
    }

    [Fact]
    public void Type_registries_name_known_pairs_and_classify_them()
    {
        Assert.Equal("Windows", ResourceTypeIds.Windows.GetName());
        Assert.Equal("SQL Server", ResourceTypeIds.SqlServer.GetName());
        // The ids are pairs, so a bare tuple works too; an unknown pair is named "Unknown (a, b)".
        Assert.Equal("Unknown (9, 9)", (9, 9).GetName());
        Assert.Equal("CPU %", MetricTypeIds.CpuPercent.GetMetricName());
        Assert.True(ResourceTypeIds.SqlServer.IsSqlServer());
        // IsSqlServer is true only for the server type, not for its databases.
        Assert.False(ResourceTypeIds.SqlDatabase.IsSqlServer());
        Assert.True(ResourceTypeIds.Oracle.IsDatabase());
        Assert.True(ResourceTypeIds.AzureVM.IsCloud());
        Assert.False(ResourceTypeIds.Windows.IsCloud());
        Assert.False(ResourceTypeRegistry.IsKnown(1, 99));
    }
}
