/*
 * Names fixed (TypeClass, TypeSub) pairs, grouped by class number, that identify rows of the
 * ResourceType table. TypeSub restarts at 1 in each class, so SqlServer, Windows, AzureVM and
 * Subscription all have TypeSub 1 and differ only by TypeClass. Every pair declared here is
 * distinct, so a pair maps back to one field.
 */
namespace prineVio.Core.Types;

/// <summary>
/// Well-known (TypeClass, TypeSub) pairs for the ResourceType table.
/// </summary>
public static class ResourceTypeIds
{
    // Class 1 — Database
    public static readonly (int TypeClass, int TypeSub) SqlServer      = (1, 1);
    /// <summary>
    /// Like any ValueTuple&lt;int, int&gt;, these pairs compare by value and ignore element names,
    /// so SqlServer (1, 1) is equal to MetricTypeIds.CpuPercent (1, 1); a resource pair compared
    /// with a metric pair can therefore match.
    /// </summary>
    public static readonly (int TypeClass, int TypeSub) Oracle         = (1, 2);
    public static readonly (int TypeClass, int TypeSub) PostgreSql     = (1, 3);
    public static readonly (int TypeClass, int TypeSub) MySql          = (1, 4);
    public static readonly (int TypeClass, int TypeSub) CosmosDb       = (1, 5);
    public static readonly (int TypeClass, int TypeSub) SqlDatabase    = (1, 6);
    public static readonly (int TypeClass, int TypeSub) LocalDb        = (1, 7);

    // Class 2 — OS
    public static readonly (int TypeClass, int TypeSub) Windows        = (2, 1);
    /// <summary>
    /// OS subtypes run from 1 to 4, and Ubuntu (2, 3) and RHEL (2, 4) are pairs of their own,
    /// separate from Linux (2, 2), so a test for Linux alone does not match them.
    /// </summary>
    public static readonly (int TypeClass, int TypeSub) Linux          = (2, 2);
    public static readonly (int TypeClass, int TypeSub) Ubuntu         = (2, 3);
    public static readonly (int TypeClass, int TypeSub) RHEL           = (2, 4);

    // Class 3 — Cloud Infra
    public static readonly (int TypeClass, int TypeSub) AzureVM              = (3, 1);
    /// <summary>
    /// Cloud infrastructure subtypes run without gaps from 1 to 24, so the next unused TypeSub in
    /// class 3 is 25.
    /// </summary>
    public static readonly (int TypeClass, int TypeSub) AzureSQL             = (3, 2);
    public static readonly (int TypeClass, int TypeSub) AwsRds               = (3, 3);
    public static readonly (int TypeClass, int TypeSub) AwsEc2               = (3, 4);
    public static readonly (int TypeClass, int TypeSub) AzureWebApp          = (3, 5);
    public static readonly (int TypeClass, int TypeSub) AzureFunctionApp     = (3, 6);
    public static readonly (int TypeClass, int TypeSub) AzureStorageAccount  = (3, 7);
    public static readonly (int TypeClass, int TypeSub) AzureKeyVault        = (3, 8);
    public static readonly (int TypeClass, int TypeSub) AzureAppInsights     = (3, 9);
    public static readonly (int TypeClass, int TypeSub) AzureLogAnalytics    = (3, 10);
    public static readonly (int TypeClass, int TypeSub) AzureServiceBus      = (3, 11);
    public static readonly (int TypeClass, int TypeSub) AzureEventHub        = (3, 12);
    public static readonly (int TypeClass, int TypeSub) AzureContainerRegistry = (3, 13);
    public static readonly (int TypeClass, int TypeSub) AzureApiManagement   = (3, 14);
    public static readonly (int TypeClass, int TypeSub) AzureLogicApp        = (3, 15);
    public static readonly (int TypeClass, int TypeSub) AzureVNet            = (3, 16);
    public static readonly (int TypeClass, int TypeSub) AzureLoadBalancer    = (3, 17);
    public static readonly (int TypeClass, int TypeSub) AzureAppGateway      = (3, 18);
    public static readonly (int TypeClass, int TypeSub) AzurePublicIP        = (3, 19);
    public static readonly (int TypeClass, int TypeSub) AzureKubernetes      = (3, 20);
    public static readonly (int TypeClass, int TypeSub) AzureContainerInstance = (3, 21);
    public static readonly (int TypeClass, int TypeSub) AzureAppServicePlan  = (3, 22);
    public static readonly (int TypeClass, int TypeSub) AzureBlobContainer   = (3, 23);
    public static readonly (int TypeClass, int TypeSub) AzureVMScaleSet      = (3, 24);

    // Class 10 — Generic Cloud
    public static readonly (int TypeClass, int TypeSub) Subscription   = (10, 1);
    public static readonly (int TypeClass, int TypeSub) ResourceGroup  = (10, 2);
    /// <summary>
    /// GenericResource uses TypeSub 99 instead of the next number after ResourceGroup's 2, leaving
    /// 3 to 98 unused in class 10.
    /// </summary>
    public static readonly (int TypeClass, int TypeSub) GenericResource = (10, 99);
}
