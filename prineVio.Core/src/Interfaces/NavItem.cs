using System.Collections.Generic;

namespace prineVio.Core.Interfaces
{
    // One entry in the navigation.
    public record NavItem(
        string Href,
        string Label,
        string Icon,
        string Match = "Prefix",
        string? Group = null,
        int Order = 0,
        // Kind = "page" | "wiki" | "achievement".
        string Kind = "page",
        IReadOnlyList<int>? RootResourceTypeIds = null,
        // Optional route prefix keeping the parent tab lit on child pages,
        // e.g. '/data/testsources' for /data/testsources/{id}.
        string? ParentRoute = null,
        // An item with children is a parent row with these children as sub-items.
        // A childless item is a plain leaf row.
        IReadOnlyList<NavItem>? Children = null,
        // Module names the owning component; RequiredFeatureFlag is the feature code
        // that must be enabled. Both nullable: unset means ungated.
        string? Module = null,
        string? RequiredFeatureFlag = null,
        // RequiredMode names the deployment mode(s) that must be enabled,
        // comma-separated when more than one would qualify. Null means ungated.
        string? RequiredMode = null,
        // RequiredPermission names the role permission(s) that must be held and
        // RequiredEntitlement the tenant entitlement(s) that must be enabled, each
        // comma-separated when more than one would qualify. Null means ungated.
        string? RequiredPermission = null,
        string? RequiredEntitlement = null);
}
