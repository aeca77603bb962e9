namespace prineVio.Core;

/// <summary>
/// String constants for tenant-level RBAC permission aliases.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// Each new constant must also be added to All, which is documented as the complete set of
    /// valid aliases.
    /// </summary>
    public const string ManageTenant         = "manage_tenant";
    public const string ManageBilling        = "manage_billing";
    public const string ManageMembers        = "manage_members";
    public const string ManageWorkItemCatalogue = "manage_work_item_catalogue";

    /// <summary>All valid permission alias values.</summary>
    public static readonly string[] All =
    [
        ManageTenant,
        ManageBilling,
        ManageMembers,
        ManageWorkItemCatalogue,
    ];
}
