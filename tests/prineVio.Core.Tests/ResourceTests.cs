/*
 * Checks the presenters behind a resource page and the estate tree. ResourcePresenter splits a
 * resource's findings into fix-now and also-open cards, with the problems underneath it. The
 * components presenter reads hidden child types from a catalogue loaded through
 * ReferenceCatalogue, and a catalogue that fails to load answers as if empty. Tree badges total
 * issue counts per resource and add them up over the children of a virtual group.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class ResourceTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The id doubles as the title, and minutes sets the finding's time relative to T0.
    /// </summary>
    private static ResourceFinding F(string id, string band, int minutes, bool muted = false) =>
        new(id, id, "why", "Check", band, T0.AddMinutes(minutes), IsMuted: muted);

    [Fact]
    public void Resource_view_splits_findings_into_cards_and_lifts_counts_to_the_totals()
    {
        // The Check:2 snapshot sits on scope "me", which excludeScopeId removes, so only Check:1
        // remains underneath.
        var underneath = ProblemRowPresenter.Build(
        [
            new FindingSnapshot("Check:1", "Below", "High", "child", "Child", T0),
            new FindingSnapshot("Check:2", "Self", "High", "me", "Me", T0),
        ]);
        // crit is timed after err yet is listed first, so the fix-now rows are ordered by
        // severity, not by time.
        var view = ResourcePresenter.Build(
            [F("low", "Low", 0), F("crit", "Critical", 5), F("err", "Error", 1), F("muted", "Critical", 0, muted: true)],
            underneath, totalFindings: 10, excludeScopeId: "me");

        Assert.Equal(ResourceViewStatus.FixNow, view.Status);
        // The sentence counts the two fix-now rows; the muted Critical finding is not among them.
        Assert.Equal("2 things to fix.", view.StatusSentence);
        Assert.Equal(["crit", "err"], view.WhatToDoFirst.Rows.Select(f => f.FindingId));
        // Muted findings never reach the fix-now card; they trail the also-open card.
        Assert.Equal(["low", "muted"], view.AlsoOpen.Rows.Select(f => f.FindingId));
        // Both totals read 8 although each card holds two rows, so the totals do not come from the
        // rows shown.
        Assert.Equal((8, 8), (view.WhatToDoFirst.Total, view.AlsoOpen.Total));
        Assert.Equal("Check:1", Assert.Single(view.Underneath.Rows).CheckTypeKey);

        // Being uncollected outranks a Critical finding.
        var uncollected = ResourcePresenter.Build([F("crit", "Critical", 0)], [], isCollected: false);
        Assert.Equal(ResourceViewStatus.NotCollected, uncollected.Status);
        Assert.False(ResourcePresenter.LooksCollected(null));
        // A resource whose only Critical finding is muted is worth watching, not fix-now.
        Assert.Equal(ResourceViewStatus.WorthWatching, ResourcePresenter.Build([F("m", "Critical", 0, muted: true)], []).Status);
    }

    [Fact]
    public async Task Components_section_names_the_hidden_child_types_from_the_loaded_catalogue()
    {
        var cache = await ReferenceCatalogue.LoadAsync();

        Assert.True(cache.IsLoaded);
        Assert.True(ResourceComponentsPresenter.HasComponents(cache, 1));
        // Type 1 has three hidden children. The blank display name falls back to the type name
        // "host.firewall", display names are lowercased, two types are named and the third is
        // counted.
        Assert.Equal("agent, host.firewall or 1 other type", ResourceComponentsPresenter.DescribeHiddenTypes(cache, 1));
        // The database's only hidden child is named, lowercased, in the empty-state sentence.
        Assert.Equal("No web app have been collected for this resource.", ResourceComponentsPresenter.EmptyMessage(cache, 2));
        Assert.False(ResourceComponentsPresenter.HasComponents(cache, 3));
        // Without a catalogue the wording falls back to the plain word "components".
        Assert.Equal("components", ResourceComponentsPresenter.DescribeHiddenTypes(null, 1));

        // A blank display name falls back to the type name; a resource with neither goes under
        // "Other". Headers are sorted, and rows within a group are sorted by name.
        var groups = ResourceComponentsPresenter.Group(
        [
            new Resource { Name = "b", TypeDisplayName = "Web app" },
            new Resource { Name = "A", TypeDisplayName = " ", ResourceTypeOTelName = "host.firewall" },
            new Resource { Name = "a", TypeDisplayName = "Web app" },
            new Resource { Name = "z" },
        ]);
        Assert.Equal(["host.firewall", "Other", "Web app"], groups.Select(g => g.Header));
        Assert.Equal(["a", "b"], groups[2].Rows.Select(c => c.Name));
    }

    [Fact]
    public async Task A_catalogue_that_cannot_be_read_stays_unloaded_and_answers_empty()
    {
        // Only the type list is served, so the containment request gets a 503. The cache then
        // stays unloaded, and even a type it did receive is answered with an empty name.
        var cache = await ReferenceCatalogue.LoadAsync(path => path.EndsWith("resource-types") ? ReferenceCatalogue.ResourceTypes : null);

        Assert.False(cache.IsLoaded);
        Assert.False(ResourceComponentsPresenter.HasComponents(cache, 1));
        Assert.Equal("", cache.GetResourceTypeName(1));
    }

    [Fact]
    public void Tree_badges_count_the_branch_and_virtual_groups_fold_their_children()
    {
        // Resource 1 has issues both on itself and below it, resource 2 only on itself, and
        // resource 3 has none.
        var badges = TreeRowBadge.FromIssueCounts(new Dictionary<int, ResourceIssueCount>
        {
            [1] = new(1, 5, 1, 1, "Low", "Critical"),
            [2] = new(2, 2, 0, 0, "High", "High"),
            [3] = new(0, 0, 0, 0, "Info", "Info"),
        });

        // The badge shows the branch total; the tooltip adds the resource's own share only when
        // the two totals differ.
        Assert.Equal(new TreeRowBadge(6, "Critical", "6 open issues in this branch — 2 on this resource"), badges[1]);
        Assert.Equal("2 open issues on this resource", badges[2].Tooltip);
        // A resource with no issues gets no entry at all, not a zero badge.
        Assert.False(badges.ContainsKey(3));

        var group = new Resource
        {
            IsVirtualGroup = true,
            Children = [new Resource { ResourceId = 1 }, new Resource { ResourceId = 2 }, new Resource { ResourceId = 3 }],
        };
        // A virtual group adds up its children's badges: 6 + 2, with nothing for child 3, gives 8,
        // and the worst severity is Critical.
        Assert.Equal(new TreeRowBadge(8, "Critical", "8 open issues in this group"), TreeRowBadge.ResolveFor(group, badges));
        // Resource id 0 or a null badge map gives the default badge.
        Assert.Equal(default, TreeRowBadge.ResolveFor(new Resource { ResourceId = 0 }, badges));
        Assert.Equal(default, TreeRowBadge.ResolveFor(group, null));
    }
}
