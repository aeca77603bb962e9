/*
 * Maps each resource type to a fixed integer; the later members are aliases that reuse an earlier
 * member's value, so they compare equal to it and add no new number. Formatting an aliased value
 * may print any of the names that share it.
 */
namespace prineVio.Core.Enums;

/// <summary>
/// Resource types of the resource-type taxonomy.
/// </summary>
public enum ResourceType
{
    /// <summary>
    /// Values are explicit and may be persisted as integers; add new members at the end and never
    /// renumber.
    /// </summary>
    Subscription = 0,
    ResourceGroup = 1,
    VirtualMachine = 2,
    VirtualMachineScaleSet = 3,
    AppService = 4,
    AppServicePlan = 5,
    WebApp = 6,
    FunctionApp = 7,
    ContainerInstance = 8,
    KubernetesCluster = 9,
    SqlServer = 10,
    SqlDatabase = 11,
    CosmosDb = 12,
    PostgreSql = 13,
    MySql = 14,
    StorageAccount = 15,
    BlobContainer = 16,
    VirtualNetwork = 17,
    LoadBalancer = 18,
    ApplicationGateway = 19,
    PublicIpAddress = 20,
    KeyVault = 21,
    ApplicationInsights = 22,
    LogAnalyticsWorkspace = 23,
    ServiceBus = 24,
    EventHub = 25,
    ContainerRegistry = 26,
    ApiManagement = 27,
    LogicApp = 28,
    GenericResource = 29,
    /// <summary>
    /// Unknown is 30, not 0, so an uninitialised ResourceType reads as Subscription rather than
    /// Unknown.
    /// </summary>
    Unknown = 30,
    /// <summary>
    /// These members are numbered after Unknown, so a range check such as value &lt;= Unknown would
    /// leave them out.
    /// </summary>
    CloudRegion = 31,
    AzureTenant = 32,
    /// <summary>
    /// For example, CloudAccount equals Subscription (0) and AzureSqlServer equals SqlServer (10).
    /// </summary>
    CloudAccount = Subscription,
    DatabaseServer = SqlServer,
    Database = SqlDatabase,
    AppInsights = ApplicationInsights,
    LogAnalytics = LogAnalyticsWorkspace,
    Storage = StorageAccount,
    AzureResourceGroup = ResourceGroup,
    AzureSqlServer = SqlServer,
    AzureSqlDatabase = SqlDatabase,
    AzurePostgresFlex = PostgreSql,
    AzureMySqlFlex = MySql,
    AzureVirtualMachines = VirtualMachine,
    AzureAppService = AppService,
    AzureStorage = StorageAccount,
    AzureKeyVault = KeyVault,
    AzureAppInsights = ApplicationInsights,
    AzureCosmosDb = CosmosDb,
    AzureVirtualNetwork = VirtualNetwork,
    AzureLoadBalancer = LoadBalancer
}
