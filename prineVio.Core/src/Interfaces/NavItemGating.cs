using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Core.Interfaces
{
    // The nav visibility gate over feature flag, deployment mode, role permission and
    // tenant entitlement.
    public static class NavItemGating
    {
        // Visible when EVERY set gate holds (a null gate never fails). The flag side compares
        // case-insensitively; the mode/permission/entitlement sides are comma-separated
        // OR-sets intersected with the enabled modes / held permissions / enabled entitlements.
        // A permission or entitlement gate that is set while its input is absent hides the item.
        public static bool IsVisible(NavItem item,
            IReadOnlyCollection<string> enabledFlags,
            IReadOnlyCollection<string> enabledModes,
            IReadOnlyCollection<string>? heldPermissions = null,
            IReadOnlyCollection<string>? enabledEntitlements = null)
        {
            // Gates run in order flag, mode, permission, entitlement; the first failing one hides
            // the item and later ones are not evaluated.
            if (item.RequiredFeatureFlag != null
                && !enabledFlags.Contains(item.RequiredFeatureFlag, StringComparer.OrdinalIgnoreCase))
                return false;
            // Unlike permission and entitlement, enabledModes is required, so an empty mode
            // collection hides any mode-gated item.
            if (item.RequiredMode != null
                && !item.RequiredMode.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Any(m => enabledModes.Contains(m, StringComparer.OrdinalIgnoreCase)))
                return false;
            // Permissions compare case-sensitively (Ordinal), while flags, modes and entitlements
            // ignore case; "Admin" does not match "admin".
            if (item.RequiredPermission != null
                && !(heldPermissions is not null
                     && item.RequiredPermission.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Any(p => heldPermissions.Contains(p, StringComparer.Ordinal))))
                return false;
            // A gate of only commas or blanks, such as ",", splits to nothing and so always hides
            // the item.
            if (item.RequiredEntitlement != null
                && !(enabledEntitlements is not null
                     && item.RequiredEntitlement.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Any(e => enabledEntitlements.Contains(e, StringComparer.OrdinalIgnoreCase))))
                return false;
            // Reached when every set gate matched at least one entry, or no gate is set.
            return true;
        }
    }
}
