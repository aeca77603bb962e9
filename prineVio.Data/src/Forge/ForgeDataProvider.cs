/*
 * Builds an in-memory tree of Resource objects for one cloud subscription: three resource groups,
 * plus the web apps, database servers, databases and shared infrastructure beneath them. Each node
 * carries OpenTelemetry-style attributes, sample properties, synthetic metrics and logs.
 * GetAzureEstate is the only public entry point; it calls one builder per resource group, and
 * those call CreateWebApp, CreateDatabase and the per-type metric and log builders, which in turn
 * use GenerateMetricHistory and the trace and span id helpers. The only shared state is the
 * subscription id constant and one static Random, so each call returns a fresh tree with new
 * metric values, instance ids, trace ids and timestamps taken from DateTime.UtcNow at build time.
 */
using prineVio.Core.Models;
using prineVio.Core.Enums;

namespace prineVio.Data.Forge;

/// <summary>
/// Forge data provider that generates telemetry data per OpenTelemetry semantic conventions.
/// 
/// Resource Hierarchy (using semantic conventions):
/// - Cloud Account (Subscription/Organization)
///   - Cloud Region (Resource Group/Project)
///     - Service (App Service)
///     - Infrastructure (Database, Storage, Key Vault, Monitoring)
/// 
/// Attributes follow OTel resource semantic conventions:
/// - cloud.provider, cloud.account.id, cloud.region
/// - service.name, service.namespace, service.instance.id, service.version
/// - deployment.environment
/// - host.name, host.type, host.arch
/// - db.system.name, db.namespace (for databases)
/// </summary>
public class ForgeDataProvider : IForgeDataProvider
{
    /// <summary>
    /// Every resource id and every cloud.account.id attribute is built from this one value, so all
    /// ids in the tree share the /subscriptions/{SubscriptionId} prefix and change together if it
    /// changes.
    /// </summary>
    private const string SubscriptionId = "a1b2c3d4-e5f6-7890-abcd-ef1234567890";
    /// <summary>
    /// Static, so one generator is shared by every instance and every call; all random metric
    /// values and histories draw from it, and because it is created without a seed the output
    /// differs between runs.
    /// </summary>
    private static readonly Random _random = new();

    /// <summary>
    /// Get Azure estate with nested resources following OTelResource hierarchy
    /// </summary>
    public List<Resource> GetAzureEstate()
    {
        // The subscription is the root node; its Status is set directly here and is not computed
        // from its children, so a degraded child does not change it. Children are built in the
        // order web apps, databases, shared services, and consumers see them in that order.
        var estate = new Resource
        {
            Id = $"/subscriptions/{SubscriptionId}",
            Name = "Production Subscription",
            Type = ResourceType.CloudAccount,
            Status = ResourceStatus.Healthy,
            Description = "Main production Azure subscription",
            Location = "Global",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["deployment.environment"] = "production",
                ["telemetry.sdk.name"] = "opentelemetry",
                ["telemetry.sdk.language"] = "dotnet",
                ["telemetry.sdk.version"] = "1.7.0"
            },
            Tags = new Dictionary<string, string>
            {
                { "Environment", "Production" },
                { "Owner", "Platform Team" },
                { "CostCenter", "IT-001" }
            },
            Children = new List<Resource>
            {
                CreateWebAppResourceGroup(),
                CreateDatabaseResourceGroup(),
                CreateSharedServicesResourceGroup()
            }
        };

        // The list always holds exactly one element, the subscription root; callers walk Children
        // to reach every other resource.
        return new List<Resource> { estate };
    }

    /// <summary>
    /// Builds the web-app resource group and its four App Service children. The group's Status is
    /// fixed at Healthy even though one child is created Degraded, because nothing here aggregates
    /// child status upward.
    /// </summary>
    private Resource CreateWebAppResourceGroup()
    {
        // Resource ids nest like paths: the group id is the subscription id plus
        // /resourceGroups/{name}, and each child id extends its parent's id with a provider
        // segment.
        var rgId = $"/subscriptions/{SubscriptionId}/resourceGroups/rg-webapp-prod";
        
        // The Add calls below need Resource to provide a usable Children list, because this
        // initializer does not assign one.
        var resourceGroup = new Resource
        {
            Id = rgId,
            Name = "rg-webapp-prod",
            Type = ResourceType.CloudRegion,
            Status = ResourceStatus.Healthy,
            Description = "Production web applications",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.resource_id"] = rgId,
                ["deployment.environment"] = "production"
            },
            Tags = new Dictionary<string, string>
            {
                { "Environment", "Production" },
                { "Application", "CustomerPortal" }
            }
        };

        // Web Apps with OTel service attributes
        resourceGroup.Children.Add(CreateWebApp(
            name: "app-customer-portal-prod",
            displayName: "Customer Portal",
            version: "1.5.2",
            status: ResourceStatus.Healthy));

        // The only web app created Degraded; that status flows into CreateWebAppMetrics and
        // CreateWebAppLogs, which give it higher response time, CPU and error counts plus two
        // extra warning and error log entries.
        resourceGroup.Children.Add(CreateWebApp(
            name: "app-admin-dashboard-prod",
            displayName: "Admin Dashboard",
            version: "2.1.0",
            status: ResourceStatus.Degraded));

        // Healthy apps such as this one get the baseline metric ranges: response time around 120
        // ms and CPU around 35 percent.
        resourceGroup.Children.Add(CreateWebApp(
            name: "app-api-gateway-prod",
            displayName: "API Gateway",
            version: "3.0.1",
            status: ResourceStatus.Healthy));

        resourceGroup.Children.Add(CreateWebApp(
            name: "app-auth-service-prod",
            displayName: "Authentication Service",
            version: "1.2.8",
            status: ResourceStatus.Healthy));

        // Returned with four children, in the order they were added.
        return resourceGroup;
    }

    /// <summary>
    /// Builds the database resource group: a primary SQL server with four databases and a replica
    /// server with two. This group's Status is set to Degraded directly in the initializer,
    /// independent of the statuses of the databases beneath it.
    /// </summary>
    private Resource CreateDatabaseResourceGroup()
    {
        var rgId = $"/subscriptions/{SubscriptionId}/resourceGroups/rg-database-prod";
        
        var resourceGroup = new Resource
        {
            Id = rgId,
            Name = "rg-database-prod",
            Type = ResourceType.CloudRegion,
            Status = ResourceStatus.Degraded,
            Description = "Production database servers",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.resource_id"] = rgId,
                ["deployment.environment"] = "production"
            },
            Tags = new Dictionary<string, string>
            {
                { "Environment", "Production" },
                { "DataClassification", "Confidential" }
            }
        };

        // SQL Server with OTel database attributes
        var sqlServerId = $"{rgId}/providers/Microsoft.Sql/servers/sql-hollywood-prod";
        // Server ids extend the group id with a provider path. CreateDatabase appends
        // /databases/{name} to whichever server id it is given, so each database id nests under
        // its own server.
        var sqlServer = new Resource
        {
            Id = sqlServerId,
            Name = "sql-hollywood-prod",
            Type = ResourceType.DatabaseServer,
            Status = ResourceStatus.Healthy,
            Description = "Primary SQL Server",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_sql",
                ["cloud.resource_id"] = sqlServerId,
                ["deployment.environment"] = "production",
                ["service.name"] = "sql-hollywood-prod",
                ["service.namespace"] = "hollywood-database",
                ["host.name"] = "sql-hollywood-prod.database.windows.net",
                ["db.system.name"] = "mssql"
            },
            Properties = new Dictionary<string, object>
            {
                { "Version", "12.0" },
                { "AdminLogin", "sqladmin" },
                { "FullyQualifiedDomainName", "sql-hollywood-prod.database.windows.net" }
            }
        };
        
        // The sizePercent argument, 85.2 here, becomes both the Storage Usage metric value and the
        // CurrentSizeBytes property; 85.2 percent of 268435456000 bytes is about 228,707,008,512
        // bytes after truncation to long.
        sqlServer.Children.Add(CreateDatabase(sqlServerId, "sqldb-customers", "Customer Database", 85.2, ResourceStatus.Healthy));
        // Created Degraded, so its DTU Usage metric is drawn around 85 instead of 45. Its 92.1
        // percent storage sits past the 80 warning threshold but below the 95 critical one.
        sqlServer.Children.Add(CreateDatabase(sqlServerId, "sqldb-orders", "Orders Database", 92.1, ResourceStatus.Degraded));
        sqlServer.Children.Add(CreateDatabase(sqlServerId, "sqldb-inventory", "Inventory Database", 45.8, ResourceStatus.Healthy));
        sqlServer.Children.Add(CreateDatabase(sqlServerId, "sqldb-analytics", "Analytics Database", 78.3, ResourceStatus.Healthy));
        
        // The server is attached after its databases are added; since Children holds a reference
        // to the same object, either order produces the same tree.
        resourceGroup.Children.Add(sqlServer);

        // Secondary SQL Server (Replica)
        var sqlReplicaId = $"{rgId}/providers/Microsoft.Sql/servers/sql-hollywood-replica";
        // The replica repeats the primary's attributes apart from region ukwest and Location UK
        // West. It records the primary's name under ReplicaOf as a plain string, not as a
        // reference to the other Resource object.
        var sqlReplica = new Resource
        {
            Id = sqlReplicaId,
            Name = "sql-hollywood-replica",
            Type = ResourceType.DatabaseServer,
            Status = ResourceStatus.Healthy,
            Description = "Replica SQL Server",
            Location = "UK West",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "ukwest",
                ["cloud.platform"] = "azure_sql",
                ["cloud.resource_id"] = sqlReplicaId,
                ["deployment.environment"] = "production",
                ["service.name"] = "sql-hollywood-replica",
                ["service.namespace"] = "hollywood-database",
                ["host.name"] = "sql-hollywood-replica.database.windows.net",
                ["db.system.name"] = "mssql"
            },
            Properties = new Dictionary<string, object>
            {
                { "Version", "12.0" },
                { "AdminLogin", "sqladmin" },
                { "FullyQualifiedDomainName", "sql-hollywood-replica.database.windows.net" },
                { "ReplicaOf", "sql-hollywood-prod" }
            }
        };
        
        // Replica databases come from the same CreateDatabase helper, so their ids nest under
        // sqlReplicaId and their sizes, 85.0 and 91.8, are set independently of the primary's 85.2
        // and 92.1.
        sqlReplica.Children.Add(CreateDatabase(sqlReplicaId, "sqldb-customers-replica", "Customer Database Replica", 85.0, ResourceStatus.Healthy));
        // Both replica databases are Healthy, so no degraded state appears anywhere under the
        // replica server.
        sqlReplica.Children.Add(CreateDatabase(sqlReplicaId, "sqldb-orders-replica", "Orders Database Replica", 91.8, ResourceStatus.Healthy));
        
        resourceGroup.Children.Add(sqlReplica);

        return resourceGroup;
    }

    /// <summary>
    /// Builds the shared-services group with four children: Key Vault, Application Insights, Log
    /// Analytics and Storage. Each is built inline with its own metric builder, and only the first
    /// two are also given logs.
    /// </summary>
    private Resource CreateSharedServicesResourceGroup()
    {
        var rgId = $"/subscriptions/{SubscriptionId}/resourceGroups/rg-shared-prod";
        
        var resourceGroup = new Resource
        {
            Id = rgId,
            Name = "rg-shared-prod",
            Type = ResourceType.CloudRegion,
            Status = ResourceStatus.Healthy,
            Description = "Shared infrastructure services",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.resource_id"] = rgId,
                ["deployment.environment"] = "production"
            },
            Tags = new Dictionary<string, string>
            {
                { "Environment", "Production" },
                { "Purpose", "SharedServices" }
            }
        };

        // Key Vault with OTel attributes
        var keyVaultId = $"{rgId}/providers/Microsoft.KeyVault/vaults/kv-hollywood-prod";
        // Key Vault is the only resource whose logs come from CreateSecurityLogs; the vault name
        // passed there becomes the service.name resource attribute on the first log entry.
        resourceGroup.Children.Add(new Resource
        {
            Id = keyVaultId,
            Name = "kv-hollywood-prod",
            Type = ResourceType.KeyVault,
            Status = ResourceStatus.Healthy,
            Description = "Production secrets vault",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_key_vault",
                ["cloud.resource_id"] = keyVaultId,
                ["deployment.environment"] = "production",
                ["service.name"] = "kv-hollywood-prod",
                ["service.namespace"] = "hollywood-shared"
            },
            Properties = new Dictionary<string, object>
            {
                { "Sku", "Standard" },
                { "EnableSoftDelete", true },
                { "SecretsCount", 42 }
            },
            Metrics = CreateKeyVaultMetrics(),
            Logs = CreateSecurityLogs("kv-hollywood-prod")
        });

        // Application Insights
        var appInsightsId = $"{rgId}/providers/Microsoft.Insights/components/appi-hollywood-prod";
        // Application Insights takes its logs from CreateApplicationLogs, whose entries carry no
        // resource attributes linking them to this resource.
        resourceGroup.Children.Add(new Resource
        {
            Id = appInsightsId,
            Name = "appi-hollywood-prod",
            Type = ResourceType.AppInsights,
            Status = ResourceStatus.Healthy,
            Description = "Application performance monitoring",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_app_insights",
                ["cloud.resource_id"] = appInsightsId,
                ["deployment.environment"] = "production",
                ["service.name"] = "appi-hollywood-prod",
                ["service.namespace"] = "hollywood-shared"
            },
            Properties = new Dictionary<string, object>
            {
                { "InstrumentationKey", "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" },
                { "RetentionInDays", 90 },
                { "DailyQuotaGb", 10 }
            },
            Metrics = CreateAppInsightsMetrics(),
            Logs = CreateApplicationLogs()
        });

        // Log Analytics Workspace
        var logAnalyticsId = $"{rgId}/providers/Microsoft.OperationalInsights/workspaces/log-hollywood-prod";
        // Log Analytics is given metrics but no Logs are assigned to it.
        resourceGroup.Children.Add(new Resource
        {
            Id = logAnalyticsId,
            Name = "log-hollywood-prod",
            Type = ResourceType.LogAnalytics,
            Status = ResourceStatus.Healthy,
            Description = "Centralized logging workspace",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_log_analytics",
                ["cloud.resource_id"] = logAnalyticsId,
                ["deployment.environment"] = "production",
                ["service.name"] = "log-hollywood-prod",
                ["service.namespace"] = "hollywood-shared"
            },
            Properties = new Dictionary<string, object>
            {
                { "Sku", "PerGB2018" },
                { "RetentionInDays", 30 },
                { "DailyIngestionGb", 5.2 }
            },
            Metrics = CreateLogAnalyticsMetrics()
        });

        // Storage Account
        var storageId = $"{rgId}/providers/Microsoft.Storage/storageAccounts/sthollywoodprod";
        // Storage, like Log Analytics, is given metrics only.
        resourceGroup.Children.Add(new Resource
        {
            Id = storageId,
            Name = "sthollywoodprod",
            Type = ResourceType.Storage,
            Status = ResourceStatus.Healthy,
            Description = "General purpose storage",
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_storage",
                ["cloud.resource_id"] = storageId,
                ["deployment.environment"] = "production",
                ["service.name"] = "sthollywoodprod",
                ["service.namespace"] = "hollywood-shared"
            },
            Properties = new Dictionary<string, object>
            {
                { "Sku", "Standard_LRS" },
                { "Kind", "StorageV2" },
                { "AccessTier", "Hot" }
            },
            Metrics = CreateStorageMetrics()
        });

        // Returned with four children in the order Key Vault, Application Insights, Log Analytics,
        // Storage.
        return resourceGroup;
    }

    /// <summary>
    /// Builds one App Service resource under rg-webapp-prod. The status argument is copied to
    /// Status and also passed to the metric and log builders, which is what makes a Degraded app
    /// look degraded in its telemetry. Any other status value yields the healthy value ranges.
    /// </summary>
    private Resource CreateWebApp(string name, string displayName, string version, ResourceStatus status)
    {
        // The group segment is a literal here, so the child id nests under its parent only while
        // CreateWebAppResourceGroup still names the group rg-webapp-prod; renaming it there
        // requires the same change here.
        var resourceId = $"/subscriptions/{SubscriptionId}/resourceGroups/rg-webapp-prod/providers/Microsoft.Web/sites/{name}";
        // A new GUID on every call, so service.instance.id differs each time the estate is built,
        // while the resource id and service.name stay the same.
        var instanceId = System.Guid.NewGuid().ToString();
        
        // host.name and the DefaultHostName property are both derived from the name; for example,
        // app-api-gateway-prod becomes app-api-gateway-prod.azurewebsites.net.
        return new Resource
        {
            Id = resourceId,
            Name = name,
            Type = ResourceType.WebApp,
            Status = status,
            Description = displayName,
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_app_service",
                ["cloud.resource_id"] = resourceId,
                ["service.name"] = name,
                ["service.namespace"] = "hollywood-web",
                ["service.instance.id"] = instanceId,
                ["service.version"] = version,
                ["deployment.environment"] = "production",
                ["host.name"] = $"{name}.azurewebsites.net",
                ["host.type"] = "azure_app_service",
                ["host.arch"] = "amd64",
                ["telemetry.sdk.name"] = "opentelemetry",
                ["telemetry.sdk.language"] = "dotnet",
                ["telemetry.sdk.version"] = "1.7.0"
            },
            Properties = new Dictionary<string, object>
            {
                { "DefaultHostName", $"{name}.azurewebsites.net" },
                { "State", "Running" },
                { "RuntimeStack", ".NET 8" },
                { "AlwaysOn", true }
            },
            Metrics = CreateWebAppMetrics(status),
            Logs = CreateWebAppLogs(name, version, status)
        };
    }

    /// <summary>
    /// Builds one database under the given server. sizePercent is expected on a 0 to 100 scale: it
    /// is divided by 100 to compute CurrentSizeBytes and used unchanged as the storage metric, so a
    /// value above 100 gives a size beyond MaxSizeBytes and a negative value gives a negative size.
    /// </summary>
    private Resource CreateDatabase(string serverResourceId, string name, string displayName, double sizePercent, ResourceStatus status)
    {
        // Appends /databases/{name} to the caller's server id, so callers must pass the id of the
        // server that will hold this database.
        var dbResourceId = $"{serverResourceId}/databases/{name}";
        
        // db.namespace and service.name are both set to the database name, which links this
        // resource to log entries carrying the same db.namespace, such as those from
        // CreateDatabaseLogs.
        return new Resource
        {
            Id = dbResourceId,
            Name = name,
            Type = ResourceType.Database,
            Status = status,
            Description = displayName,
            Location = "UK South",
            Attributes = new Dictionary<string, object>
            {
                ["cloud.provider"] = "azure",
                ["cloud.account.id"] = SubscriptionId,
                ["cloud.region"] = "uksouth",
                ["cloud.platform"] = "azure_sql",
                ["cloud.resource_id"] = dbResourceId,
                ["service.name"] = name,
                ["service.namespace"] = "hollywood-database",
                ["deployment.environment"] = "production",
                ["db.system.name"] = "mssql",
                ["db.namespace"] = name
            },
            Properties = new Dictionary<string, object>
            {
                { "Edition", "Standard" },
                { "ServiceObjective", "S2" },
                { "MaxSizeBytes", 268435456000L },
                { "CurrentSizeBytes", (long)(268435456000L * (sizePercent / 100.0)) }
            },
            Metrics = CreateDatabaseMetrics(sizePercent, status),
            Logs = CreateDatabaseLogs(name)
        };
    }

    /// <summary>
    /// Produces five web-app metrics whose centres depend on status; only Degraded switches to the
    /// high baselines. Each Value is a single random draw and each History is drawn separately
    /// around the same baseline, so the current Value is not the last history point.
    /// </summary>
    private List<ResourceMetric> CreateWebAppMetrics(ResourceStatus status)
    {
        // A degraded baseline of 850 ms sits between the 500 warning and 1000 critical thresholds
        // below; the healthy 120 ms stays under both.
        var baseResponseTime = status == ResourceStatus.Degraded ? 850.0 : 120.0;
        // Degraded CPU of 78 plus a draw from -5 to 9 lands between 73 and 87, inside the 70 to 90
        // warning band; healthy CPU of 35 gives 30 to 44.
        var baseCpu = status == ResourceStatus.Degraded ? 78.0 : 35.0;
        
        // The error count follows the same upper-exclusive rule: a degraded app draws 5 to 14,
        // always at or above the warning of 5 and below the critical 20, while a healthy app draws
        // 0 to 2. Its history centres on 8 or 1 with a spread of 2.
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                // Random.Next excludes its upper bound, so the request count runs from 1000 to
                // 4999 and never reaches the 5000 critical threshold. Response time adds -20 to 49
                // to its baseline, giving 830 to 899 ms when degraded and 100 to 169 ms otherwise.
                Name = "http.server.request.count",
                DisplayName = "Request Count",
                Value = _random.Next(1000, 5000),
                Unit = "{request}/min",
                ThresholdWarning = 4000,
                ThresholdCritical = 5000,
                History = GenerateMetricHistory(2500, 500)
            },
            new ResourceMetric
            {
                Name = "http.server.request.duration",
                DisplayName = "Response Time",
                Value = baseResponseTime + _random.Next(-20, 50),
                Unit = "ms",
                ThresholdWarning = 500,
                ThresholdCritical = 1000,
                History = GenerateMetricHistory(baseResponseTime, 50)
            },
            new ResourceMetric
            {
                Name = "process.cpu.utilization",
                DisplayName = "CPU Usage",
                Value = baseCpu + _random.Next(-5, 10),
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                ThresholdWarning = 70,
                ThresholdCritical = 90,
                History = GenerateMetricHistory(baseCpu, 10)
            },
            new ResourceMetric
            {
                Name = "process.memory.utilization",
                DisplayName = "Memory Usage",
                Value = 62.5 + _random.Next(-5, 10),
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                ThresholdWarning = 80,
                ThresholdCritical = 95,
                History = GenerateMetricHistory(62.5, 8)
            },
            new ResourceMetric
            {
                Name = "http.server.request.error.count",
                DisplayName = "HTTP 5xx Errors",
                Value = status == ResourceStatus.Degraded ? _random.Next(5, 15) : _random.Next(0, 3),
                Unit = "{error}/min",
                ThresholdWarning = 5,
                ThresholdCritical = 20,
                History = GenerateMetricHistory(status == ResourceStatus.Degraded ? 8 : 1, 2)
            }
        };
    }

    /// <summary>
    /// Produces four database metrics. Only the DTU baseline depends on status; storage comes
    /// straight from sizePercent, and connections and deadlocks are drawn the same way for every
    /// database.
    /// </summary>
    private List<ResourceMetric> CreateDatabaseMetrics(double sizePercent, ResourceStatus status)
    {
        // Both operands are ints, so the Value sum below is integer arithmetic. Degraded gives 85
        // plus -5 to 9, so 80 to 94, at or over the 80 warning; otherwise the range is 40 to 54.
        var baseUtilization = status == ResourceStatus.Degraded ? 85 : 45;
        
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                // Storage Usage below has no random part in its Value, only in its History, which
                // wanders up to 2 points either side of sizePercent. Connections run from 10 to
                // 99, deadlocks are 0 or 1, and deadlock history stays between 0 and just under 1.
                Name = "db.client.operation.duration",
                DisplayName = "DTU Usage",
                Value = baseUtilization + _random.Next(-5, 10),
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                ThresholdWarning = 80,
                ThresholdCritical = 95,
                History = GenerateMetricHistory(baseUtilization, 10)
            },
            new ResourceMetric
            {
                Name = "db.storage.utilization",
                DisplayName = "Storage Usage",
                Value = sizePercent,
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                ThresholdWarning = 80,
                ThresholdCritical = 95,
                History = GenerateMetricHistory(sizePercent, 2)
            },
            new ResourceMetric
            {
                Name = "db.client.connection.count",
                DisplayName = "Active Connections",
                Value = _random.Next(10, 100),
                Unit = "{connection}",
                ThresholdWarning = 80,
                ThresholdCritical = 100,
                History = GenerateMetricHistory(50, 15)
            },
            new ResourceMetric
            {
                Name = "db.deadlock.count",
                DisplayName = "Deadlocks",
                Value = _random.Next(0, 2),
                Unit = "{deadlock}",
                ThresholdWarning = 1,
                ThresholdCritical = 5,
                History = GenerateMetricHistory(0.5, 0.5)
            }
        };
    }

    /// <summary>
    /// Two Key Vault metrics with fixed ranges that do not depend on any status: requests run from
    /// 100 to 499 per minute and latency from 5 to 19 ms, well under the 50 ms warning. The request
    /// metric sets no thresholds.
    /// </summary>
    private List<ResourceMetric> CreateKeyVaultMetrics()
    {
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                Name = "azure.keyvault.request.count",
                DisplayName = "API Requests",
                Value = _random.Next(100, 500),
                Unit = "{request}/min",
                History = GenerateMetricHistory(250, 50)
            },
            new ResourceMetric
            {
                Name = "azure.keyvault.request.duration",
                DisplayName = "API Latency",
                Value = _random.Next(5, 20),
                Unit = "ms",
                ThresholdWarning = 50,
                ThresholdCritical = 100,
                History = GenerateMetricHistory(12, 5)
            }
        };
    }

    /// <summary>
    /// Three Application Insights metrics. Availability uses NextDouble, which returns a value in
    /// [0, 1), so 99.95 plus up to 0.05 stays in [99.95, 100) and never reaches the 99.5 warning;
    /// its history, 99.97 plus or minus 0.02, stays in [99.95, 99.99).
    /// </summary>
    private List<ResourceMetric> CreateAppInsightsMetrics()
    {
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                // Request totals run from 50000 to 99999 per hour, and exceptions from 10 to 49,
                // so at most one below the warning threshold of 50.
                Name = "azure.appinsights.request.count",
                DisplayName = "Total Requests",
                Value = _random.Next(50000, 100000),
                Unit = "{request}/h",
                History = GenerateMetricHistory(75000, 10000)
            },
            new ResourceMetric
            {
                Name = "azure.appinsights.exception.count",
                DisplayName = "Exceptions",
                Value = _random.Next(10, 50),
                Unit = "{exception}/h",
                ThresholdWarning = 50,
                ThresholdCritical = 100,
                History = GenerateMetricHistory(25, 10)
            },
            new ResourceMetric
            {
                Name = "azure.appinsights.availability",
                DisplayName = "Availability",
                Value = 99.95 + (_random.NextDouble() * 0.05),
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                ThresholdWarning = 99.5,
                ThresholdCritical = 99.0,
                History = GenerateMetricHistory(99.97, 0.02)
            }
        };
    }

    /// <summary>
    /// Ingestion is 5.2 plus NextDouble times 2, so between 5.2 and just under 7.2 GiB a day, below
    /// the 8 warning. The query count has no thresholds.
    /// </summary>
    private List<ResourceMetric> CreateLogAnalyticsMetrics()
    {
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                Name = "azure.loganalytics.ingestion.volume",
                DisplayName = "Data Ingestion",
                Value = 5.2 + (_random.NextDouble() * 2.0),
                Unit = "GiBy/d",
                ThresholdWarning = 8,
                ThresholdCritical = 10,
                History = GenerateMetricHistory(5.5, 1.0)
            },
            new ResourceMetric
            {
                Name = "azure.loganalytics.query.count",
                DisplayName = "Queries Executed",
                Value = _random.Next(500, 2000),
                Unit = "{query}/h",
                History = GenerateMetricHistory(1000, 200)
            }
        };
    }

    /// <summary>
    /// Three storage metrics, none with thresholds. Availability is 99.99 plus up to 0.01, so in
    /// [99.99, 100), and its history spans roughly 99.992 to 99.998.
    /// </summary>
    private List<ResourceMetric> CreateStorageMetrics()
    {
        return new List<ResourceMetric>
        {
            new ResourceMetric
            {
                Name = "azure.storage.blob.capacity",
                DisplayName = "Used Capacity",
                Value = _random.Next(100, 500),
                Unit = "GiBy",
                History = GenerateMetricHistory(300, 50)
            },
            new ResourceMetric
            {
                Name = "azure.storage.transaction.count",
                DisplayName = "Transactions",
                Value = _random.Next(10000, 50000),
                Unit = "{transaction}/h",
                History = GenerateMetricHistory(30000, 5000)
            },
            new ResourceMetric
            {
                Name = "azure.storage.availability",
                DisplayName = "Availability",
                Value = 99.99 + (_random.NextDouble() * 0.01),
                Unit = "%",
                MinValue = 0,
                MaxValue = 100,
                History = GenerateMetricHistory(99.995, 0.003)
            }
        };
    }

    /// <summary>
    /// Builds two routine entries for every app, startup and health check, and for a Degraded app
    /// inserts a warning and an error in front of them. The list is kept newest first, which is why
    /// the inserts go to positions 0 and 1 rather than being appended.
    /// </summary>
    private List<ResourceLog> CreateWebAppLogs(string appName, string version, ResourceStatus status)
    {
        // Only the startup entry carries ResourceAttributes; the health-check entry leaves them
        // unset.
        var logs = new List<ResourceLog>
        {
            new ResourceLog
            {
                // Each entry calls GenerateTraceId separately, so each gets its own trace id.
                // Timestamps are taken from DateTime.UtcNow per entry, two and five minutes back.
                Timestamp = DateTime.UtcNow.AddMinutes(-2),
                SeverityNumber = OTelLogLevel.Info,
                Body = $"Application started successfully",
                InstrumentationScopeName = $"{appName}.Startup",
                InstrumentationScopeVersion = version,
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "application.start"
                },
                ResourceAttributes = new Dictionary<string, object>
                {
                    ["service.name"] = appName,
                    ["service.version"] = version,
                    ["deployment.environment"] = "production"
                }
            },
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-5),
                SeverityNumber = OTelLogLevel.Info,
                Body = "Health check passed",
                InstrumentationScopeName = $"{appName}.HealthCheck",
                InstrumentationScopeVersion = version,
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "health.check.passed",
                    ["health.status"] = "healthy"
                }
            }
        };

        // Any status other than Degraded returns just the two base entries.
        if (status == ResourceStatus.Degraded)
        {
            // Inserting at index 0 puts this 30-seconds-old warning ahead of the two-minute
            // startup entry. Its 850 and 500 attributes repeat the degraded response-time baseline
            // and warning threshold used in CreateWebAppMetrics, so changing one without the other
            // makes the log and the metric disagree.
            logs.Insert(0, new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddSeconds(-30),
                SeverityNumber = OTelLogLevel.Warn,
                Body = "High response time detected - average response time exceeded threshold",
                InstrumentationScopeName = $"{appName}.PerformanceMonitor",
                InstrumentationScopeVersion = version,
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "performance.degradation",
                    ["http.server.request.duration.avg"] = 850,
                    ["http.server.request.duration.threshold"] = 500,
                    ["url.path"] = "/api/orders,/api/customers"
                }
            });
            
            // Must run after the insert at index 0: index 1 then places this one-minute-old error
            // between the warning and the startup entry, giving the order 30 seconds, then 1, 2
            // and 5 minutes. It is the only web-app entry with a SpanId and exception fields, and
            // its db.namespace names the orders database whichever app it belongs to.
            logs.Insert(1, new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-1),
                SeverityNumber = OTelLogLevel.Error,
                Body = "Database query timeout occurred",
                InstrumentationScopeName = $"{appName}.DataAccess",
                InstrumentationScopeVersion = version,
                TraceId = GenerateTraceId(),
                SpanId = GenerateSpanId(),
                ExceptionType = "System.TimeoutException",
                ExceptionMessage = "The operation has timed out.",
                ExceptionEscaped = false,
                Attributes = new Dictionary<string, object>
                {
                    ["db.system.name"] = "mssql",
                    ["db.operation.name"] = "SELECT",
                    ["db.query.text"] = "SELECT * FROM Orders WHERE...",
                    ["db.namespace"] = "sqldb-orders",
                    ["db.collection.name"] = "Orders"
                }
            });
        }

        // Returns two entries for a healthy app and four for a degraded one.
        return logs;
    }

    /// <summary>
    /// Three maintenance entries for one database, 10, 30 and 60 minutes old, newest first. They
    /// carry no trace id and no ResourceAttributes; the database is identified only through the
    /// db.namespace attribute, which is the dbName argument.
    /// </summary>
    private List<ResourceLog> CreateDatabaseLogs(string dbName)
    {
        return new List<ResourceLog>
        {
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-10),
                SeverityNumber = OTelLogLevel.Info,
                Body = "Automatic index maintenance completed",
                InstrumentationScopeName = "Microsoft.SqlServer.IndexMaintenance",
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "index.maintenance.completed",
                    ["db.namespace"] = dbName,
                    ["db.system.name"] = "mssql",
                    ["index.rebuilt.count"] = 3,
                    ["index.reorganized.count"] = 12,
                    ["operation.duration"] = 45000
                }
            },
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-30),
                SeverityNumber = OTelLogLevel.Info,
                Body = "Statistics updated successfully",
                InstrumentationScopeName = "Microsoft.SqlServer.StatisticsUpdate",
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "statistics.update.completed",
                    ["db.namespace"] = dbName,
                    ["db.system.name"] = "mssql",
                    ["table.updated.count"] = 28
                }
            },
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddHours(-1),
                SeverityNumber = OTelLogLevel.Warn,
                Body = "Long running query detected",
                InstrumentationScopeName = "Microsoft.SqlServer.QueryMonitor",
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "query.long_running",
                    ["db.namespace"] = dbName,
                    ["db.system.name"] = "mssql",
                    ["db.client.operation.duration"] = 15000,
                    ["db.query.duration.threshold"] = 5000,
                    ["db.session.id"] = 52
                }
            }
        };
    }

    /// <summary>
    /// Two Key Vault entries, 5 and 15 minutes old. serviceName only reaches the first entry's
    /// ResourceAttributes; the second entry has none.
    /// </summary>
    private List<ResourceLog> CreateSecurityLogs(string serviceName)
    {
        var logs = new List<ResourceLog>();
        
        logs.Add(new ResourceLog
        {
            Timestamp = DateTime.UtcNow.AddMinutes(-5),
            SeverityNumber = OTelLogLevel.Info,
            Body = "Secret accessed: ConnectionStrings--DefaultConnection",
            InstrumentationScopeName = "Microsoft.KeyVault.SecretAccess",
            Attributes = new Dictionary<string, object>
            {
                ["event.name"] = "secret.accessed",
                ["enduser.id"] = "app-customer-portal-prod",
                ["azure.keyvault.operation"] = "SecretGet",
                ["azure.keyvault.secret.name"] = "ConnectionStrings--DefaultConnection"
            },
            ResourceAttributes = new Dictionary<string, object>
            {
                ["service.name"] = serviceName,
                ["cloud.provider"] = "azure",
                ["cloud.platform"] = "azure_key_vault"
            }
        });
        
        // The expiry attribute is computed when this runs, 365 days after now, and stored as a
        // round-trip ISO 8601 string through the o format rather than as a DateTime.
        logs.Add(new ResourceLog
        {
            Timestamp = DateTime.UtcNow.AddMinutes(-15),
            SeverityNumber = OTelLogLevel.Info,
            Body = "Certificate renewed successfully",
            InstrumentationScopeName = "Microsoft.KeyVault.CertificateManagement",
            Attributes = new Dictionary<string, object>
            {
                ["event.name"] = "certificate.renewed",
                ["azure.keyvault.certificate.name"] = "ssl-wildcard-cert",
                ["azure.keyvault.certificate.expiry"] = DateTime.UtcNow.AddDays(365).ToString("o")
            }
        });
        
        return logs;
    }

    /// <summary>
    /// Three sample application entries at 1, 3 and 7 minutes ago, newest first, each with its own
    /// trace id. Nothing in them depends on an argument, so every call yields the same bodies and
    /// attributes, with only timestamps and trace ids changing.
    /// </summary>
    private List<ResourceLog> CreateApplicationLogs()
    {
        return new List<ResourceLog>
        {
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-1),
                SeverityNumber = OTelLogLevel.Info,
                Body = "User login successful",
                InstrumentationScopeName = "prineVio.AuthenticationService",
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "user.login.success",
                    ["enduser.id"] = "usr_12345",
                    ["enduser.scope"] = "openid profile",
                    ["http.request.method"] = "POST",
                    ["url.path"] = "/auth/login",
                    ["client.address"] = "192.168.1.100"
                }
            },
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-3),
                SeverityNumber = OTelLogLevel.Warn,
                Body = "Rate limit approaching for API endpoint",
                InstrumentationScopeName = "prineVio.RateLimiter",
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "ratelimit.approaching",
                    ["url.path"] = "/api/orders",
                    ["http.route"] = "/api/orders",
                    ["ratelimit.current"] = 95,
                    ["ratelimit.max"] = 100,
                    ["ratelimit.window"] = "1m"
                }
            },
            new ResourceLog
            {
                Timestamp = DateTime.UtcNow.AddMinutes(-7),
                SeverityNumber = OTelLogLevel.Debug,
                Body = "Cache miss for user preferences",
                InstrumentationScopeName = "prineVio.CacheService",
                TraceId = GenerateTraceId(),
                Attributes = new Dictionary<string, object>
                {
                    ["event.name"] = "cache.miss",
                    ["cache.key"] = "user_prefs_12345",
                    ["cache.hit"] = false,
                    ["cache.type"] = "redis"
                }
            }
        };
    }

    /// <summary>
    /// Returns 25 hourly points, oldest first, from 24 hours before now up to now. Each point is
    /// baseValue plus a uniform offset in [-variance, +variance): for base 120 and variance 50, a
    /// NextDouble of 0.1 gives 120 + (10 - 50) = 80. Nothing clamps the result, so a metric's
    /// MinValue and MaxValue are not enforced here.
    /// </summary>
    private List<MetricDataPoint> GenerateMetricHistory(double baseValue, double variance)
    {
        var history = new List<MetricDataPoint>();
        // Read once, so all 25 timestamps are exact hour offsets from the same instant rather than
        // drifting as the loop runs.
        var now = DateTime.UtcNow;

        // Counting down from 24 to 0 inclusive gives 25 iterations and adds the points in
        // ascending time order; i = 0 yields the current instant.
        for (int i = 24; i >= 0; i--)
        {
            history.Add(new MetricDataPoint
            {
                Timestamp = now.AddHours(-i),
                Value = baseValue + (_random.NextDouble() * variance * 2 - variance)
            });
        }

        return history;
    }

    /// <summary>
    /// Each call makes a new random GUID, so trace ids have no relation to one another or to any
    /// span id.
    /// </summary>
    private string GenerateTraceId()
    {
        // W3C Trace Context: 32 lowercase hex characters
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Takes the first 16 of the 32 hex digits with a range slice and discards the rest. The span
    /// id is generated independently of the trace id on the same log entry.
    /// </summary>
    private string GenerateSpanId()
    {
        // W3C Trace Context: 16 lowercase hex characters
        return Guid.NewGuid().ToString("N")[..16];
    }
}
