/*
 * Maps (Type, SubId) pairs to display definitions through two static dictionaries, one for
 * resource ids and one for metric ids. Each dictionary is filled once by its initializer and is
 * only read afterwards, so the lookups take no lock. GetName always yields a string, falling back
 * to an "Unknown (category, subId)" label, while GetDefinition returns null for an unregistered
 * pair. TypeExtensions.GetName and GetMetricName route through these classes and pass the tuple's
 * Type as the category.
 */
using System;
using System.Collections.Generic;
namespace prineVio.Core.Types;
// ResourceTypeRegistry and MetricTypeRegistry consolidated into this file
public static class ResourceTypeRegistry
{
    /// <summary>
    /// The dictionary is built with indexer initializers, which call the setter. If two
    /// ResourceTypeIds fields ever held the same pair, the later entry would replace the earlier
    /// one without an error, where Add would throw, and the first type would show the second one's
    /// name. No entry sets Icon, so every definition here has a null Icon. The keys are the
    /// ResourceTypeIds values themselves, so changing an id there moves its entry with it.
    /// </summary>
    private static readonly Dictionary<(int Type, int SubId), TypeDefinition> _types = new()
    {
        // Database Types
        [ResourceTypeIds.SqlServer] = new TypeDefinition("SQL Server", "Microsoft SQL Server database"),
        [ResourceTypeIds.Oracle] = new TypeDefinition("Oracle", "Oracle database"),
        [ResourceTypeIds.PostgreSql] = new TypeDefinition("PostgreSQL", "PostgreSQL database"),
        [ResourceTypeIds.MySql] = new TypeDefinition("MySQL", "MySQL database"),
        [ResourceTypeIds.CosmosDb] = new TypeDefinition("Cosmos DB", "Azure Cosmos DB"),
        [ResourceTypeIds.SqlDatabase] = new TypeDefinition("SQL Database", "Azure SQL Database"),
        [ResourceTypeIds.LocalDb] = new TypeDefinition("LocalDB", "SQL Server LocalDB"),
        
        // OS Types
        [ResourceTypeIds.Windows] = new TypeDefinition("Windows", "Windows operating system"),
        [ResourceTypeIds.Linux] = new TypeDefinition("Linux", "Linux operating system"),
        [ResourceTypeIds.Ubuntu] = new TypeDefinition("Ubuntu", "Ubuntu Linux"),
        [ResourceTypeIds.RHEL] = new TypeDefinition("RHEL", "Red Hat Enterprise Linux"),
        
        // Cloud Types
        [ResourceTypeIds.AzureVM] = new TypeDefinition("Virtual Machine", "Azure Virtual Machine"),
        [ResourceTypeIds.AzureSQL] = new TypeDefinition("Azure SQL", "Azure SQL Server"),
        [ResourceTypeIds.AwsRds] = new TypeDefinition("AWS RDS", "AWS Relational Database Service"),
        [ResourceTypeIds.AwsEc2] = new TypeDefinition("AWS EC2", "AWS Elastic Compute Cloud"),
        [ResourceTypeIds.AzureWebApp] = new TypeDefinition("Web App", "Azure App Service Web App"),
        [ResourceTypeIds.AzureFunctionApp] = new TypeDefinition("Function App", "Azure Function App"),
        [ResourceTypeIds.AzureStorageAccount] = new TypeDefinition("Storage Account", "Azure Storage Account"),
        [ResourceTypeIds.AzureKeyVault] = new TypeDefinition("Key Vault", "Azure Key Vault"),
        [ResourceTypeIds.AzureAppInsights] = new TypeDefinition("Application Insights", "Azure Application Insights"),
        [ResourceTypeIds.AzureLogAnalytics] = new TypeDefinition("Log Analytics", "Azure Log Analytics Workspace"),
        [ResourceTypeIds.AzureServiceBus] = new TypeDefinition("Service Bus", "Azure Service Bus"),
        [ResourceTypeIds.AzureEventHub] = new TypeDefinition("Event Hub", "Azure Event Hub"),
        [ResourceTypeIds.AzureContainerRegistry] = new TypeDefinition("Container Registry", "Azure Container Registry"),
        [ResourceTypeIds.AzureApiManagement] = new TypeDefinition("API Management", "Azure API Management"),
        [ResourceTypeIds.AzureLogicApp] = new TypeDefinition("Logic App", "Azure Logic App"),
        [ResourceTypeIds.AzureVNet] = new TypeDefinition("Virtual Network", "Azure Virtual Network"),
        [ResourceTypeIds.AzureLoadBalancer] = new TypeDefinition("Load Balancer", "Azure Load Balancer"),
        [ResourceTypeIds.AzureAppGateway] = new TypeDefinition("Application Gateway", "Azure Application Gateway"),
        [ResourceTypeIds.AzurePublicIP] = new TypeDefinition("Public IP", "Azure Public IP Address"),
        [ResourceTypeIds.AzureKubernetes] = new TypeDefinition("AKS", "Azure Kubernetes Service"),
        [ResourceTypeIds.AzureContainerInstance] = new TypeDefinition("Container Instance", "Azure Container Instance"),
        [ResourceTypeIds.AzureAppServicePlan] = new TypeDefinition("App Service Plan", "Azure App Service Plan"),
        [ResourceTypeIds.AzureBlobContainer] = new TypeDefinition("Blob Container", "Azure Blob Container"),
        [ResourceTypeIds.AzureVMScaleSet] = new TypeDefinition("VM Scale Set", "Azure VM Scale Set"),
        
        // Logical Types
        [ResourceTypeIds.Subscription] = new TypeDefinition("Subscription", "Cloud subscription"),
        [ResourceTypeIds.ResourceGroup] = new TypeDefinition("Resource Group", "Resource group"),
        [ResourceTypeIds.GenericResource] = new TypeDefinition("Resource", "Generic resource"),
    };
    /// <summary>
    /// Looks up the exact pair, with no fallback to a category-level name. A miss returns a label
    /// built from the inputs; for example, GetName(9, 4) gives "Unknown (9, 4)". Callers can
    /// display the result directly but cannot use it to detect an unknown id; use IsKnown or
    /// GetDefinition for that.
    /// </summary>
    public static string GetName(int category, int subId) => 
        _types.TryGetValue((category, subId), out var t) ? t.Name : $"Unknown ({category}, {subId})";
    
    /// <summary>
    /// Returns the whole definition, including Description, or null for an unregistered pair. A
    /// null result reliably means unknown, since every stored value is a non-null TypeDefinition.
    /// </summary>
    public static TypeDefinition? GetDefinition(int category, int subId) => 
        _types.TryGetValue((category, subId), out var t) ? t : null;
    
    /// <summary>
    /// True exactly when GetDefinition would return non-null; it checks only whether the key is
    /// present and does not build the fallback label.
    /// </summary>
    public static bool IsKnown(int category, int subId) => _types.ContainsKey((category, subId));
}
/// <summary>
/// Uses the same lookup shape as ResourceTypeRegistry but over MetricTypeIds keys. The two
/// dictionaries are separate, so the same pair can have one name as a resource and another as a
/// metric.
/// </summary>
public static class MetricTypeRegistry
{
    /// <summary>
    /// Indexer initializers again mean a repeated MetricTypeIds pair would overwrite rather than
    /// throw. The descriptions carry the unit, such as MB, GB, milliseconds or percentage, which
    /// Name often omits; for example, "Disk Free" pairs with "Free disk space in GB".
    /// </summary>
    private static readonly Dictionary<(int Type, int SubId), TypeDefinition> _types = new()
    {
        [MetricTypeIds.CpuPercent] = new TypeDefinition("CPU %", "CPU utilization percentage"),
        [MetricTypeIds.AvailMemMB] = new TypeDefinition("Available Memory", "Available memory in MB"),
        [MetricTypeIds.MemPercent] = new TypeDefinition("Memory %", "Memory utilization percentage"),
        [MetricTypeIds.DiskFreeGB] = new TypeDefinition("Disk Free", "Free disk space in GB"),
        [MetricTypeIds.DiskFreePercent] = new TypeDefinition("Disk Free %", "Free disk space percentage"),
        [MetricTypeIds.PageLifeExpectancy] = new TypeDefinition("PLE", "Page Life Expectancy"),
        [MetricTypeIds.BatchRequestsPerSec] = new TypeDefinition("Batch Req/sec", "Batch requests per second"),
        [MetricTypeIds.UserConnections] = new TypeDefinition("User Connections", "Active user connections"),
        [MetricTypeIds.DtuUsage] = new TypeDefinition("DTU Usage", "DTU utilization percentage"),
        [MetricTypeIds.StorageUsage] = new TypeDefinition("Storage Usage", "Storage utilization percentage"),
        [MetricTypeIds.ActiveConnections] = new TypeDefinition("Active Connections", "Active database connections"),
        [MetricTypeIds.Deadlocks] = new TypeDefinition("Deadlocks", "Number of deadlocks"),
        [MetricTypeIds.RequestCount] = new TypeDefinition("Request Count", "Number of requests"),
        [MetricTypeIds.ResponseTimeMs] = new TypeDefinition("Response Time", "Response time in milliseconds"),
        [MetricTypeIds.ErrorCount] = new TypeDefinition("Error Count", "Number of errors"),
        [MetricTypeIds.Availability] = new TypeDefinition("Availability", "Availability percentage"),
        [MetricTypeIds.ApiRequests] = new TypeDefinition("API Requests", "Number of API requests"),
        [MetricTypeIds.ApiLatencyMs] = new TypeDefinition("API Latency", "API latency in milliseconds"),
        [MetricTypeIds.DataIngestionGB] = new TypeDefinition("Data Ingestion", "Data ingestion in GB"),
        [MetricTypeIds.QueryCount] = new TypeDefinition("Query Count", "Number of queries executed"),
        [MetricTypeIds.UsedCapacityGB] = new TypeDefinition("Used Capacity", "Used storage capacity in GB"),
        [MetricTypeIds.Transactions] = new TypeDefinition("Transactions", "Number of transactions"),
        [MetricTypeIds.ExceptionCount] = new TypeDefinition("Exceptions", "Number of exceptions"),
    };
    
    /// <summary>
    /// An unregistered pair yields "Unknown (category, subId)" rather than null, matching the
    /// resource registry so that GetMetricName and GetName behave alike for callers.
    /// </summary>
    public static string GetName(int category, int subId) => 
        _types.TryGetValue((category, subId), out var t) ? t.Name : $"Unknown ({category}, {subId})";
    
    /// <summary>
    /// Returns null for an unregistered metric pair; read Description here when a display needs the
    /// unit.
    /// </summary>
    public static TypeDefinition? GetDefinition(int category, int subId) => 
        _types.TryGetValue((category, subId), out var t) ? t : null;
}
