using System.Collections.Generic;
using System.Linq;

namespace prineVio.Core.Interfaces
{
    // Headers of the Account nav.
    public static class AccountNavGroups
    {
        /// <summary>
        /// Values must stay equal to the literals in All and TenantAdminOnly, which repeat the
        /// strings rather than reference these constants.
        /// </summary>
        public const string You = "You";
        public const string Organisation = "Your organisation";
        public const string Collection = "What we collect";
        public const string Knowledge = "Knowledge";

        // The Account nav group set, in order.
        public static readonly IReadOnlyList<string> All =
        [
            "You", "Your organisation", "What we collect", "Knowledge",
        ];

        // Whether a group holds only tenant-admin tiles (case-insensitive).
        public static bool IsTenantAdminOnly(string? group)
            => group is not null && TenantAdminOnly.Contains(group, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Declared after IsTenantAdminOnly but initialised as a static field before any call, so
        /// the method never sees it null.
        /// </summary>
        public static readonly IReadOnlyList<string> TenantAdminOnly =
        [
            "Your organisation", "What we collect",
        ];
    }
}
