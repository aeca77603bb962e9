/*
 * Gathers check results for one server into lists keyed by check Guid. When given an advisor
 * report, it also builds a resource tree under the report's server and gives each resource a
 * stored ID. AddResults(AdviseReport) maps the server first, then routes each finding's resource
 * by type to MapDatabase or MapChildResource. Those methods attach the resource under its parent
 * and call TryGetResourceId against mappings fetched from the store cache at construction. Parents
 * are found by name among resources already attached, so a table's database or an index's table is
 * found only if an earlier step put it in the tree.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Advisor.Core.Reporting;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Check;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Estate.Resources.DataTransferObjects;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Models;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Check;

public class AdvisorCheckResultsForServer : ICheckResultsForServer<AdvisorCheckResult, AdvisorCheck>
{
    private readonly IAfLogger<AdvisorCheckResultsForServer>? _log;
    /// <summary>
    /// Fetched once in the constructor and used for every ID lookup; it is null when no store cache
    /// is given, and then every lookup yields -1.
    /// </summary>
    private readonly List<RelatedResourceDto>? _resourceMappings;
    private readonly StoreCache? _storeCache;
    
    /// <summary>
    /// Set by MapServer to the report's server, whose child resources form the tree that the
    /// mapping methods extend.
    /// </summary>
    public IResource? ResourceMap { get; private set; }
    /// <summary>
    /// Each list keeps every result added for that check, duplicates included.
    /// </summary>
    public Dictionary<Guid, List<AdvisorCheckResult>> Results { get; }
    
    public DateTime TimeStamp { get; init; }
    
    [JsonIgnore]
    public ExecutionState ExecutionState { get; set; } = ExecutionState.Stopped;


    public AdvisorCheckResultsForServer(StoreCache? storeCache, IAfLogger<AdvisorCheckResultsForServer>? logger = null)
    {
        Results = new();
        TimeStamp = DateTime.UtcNow;
        _storeCache = storeCache;
        _resourceMappings = storeCache?.TryGetResourceMappings();
        _log = logger;
    }

    public void AddResult(AdvisorCheckResult result)
    {
        // A result without a check is filed under Guid.Empty.
        AddResults(result.Check?.Guid ?? Guid.Empty, new List<AdvisorCheckResult>{result});
    }
    
    public void AddResults(Guid checkGuid, List<AdvisorCheckResult> results)
    {
        if (!Results.TryGetValue(checkGuid, out var checkResults))
        {
            checkResults = new List<AdvisorCheckResult>();
            Results.Add(checkGuid, checkResults);
        }
        
        checkResults.AddRange(results);
    }

    private void MapServer(Server server)
    {
        _log?.LogDebug("Mapping {SqlServer} As SQL Server to resource map", server.Name);
        ResourceMap = server;
        // Built from name and type only, with no parent; this mapping is used just to look up the
        // server's ID and is not returned.
        var resMapping = new CheckResultResourceMapping(server.GetResourceName(), (int)server.ResourceType);
        server.SetResourceId(TryGetResourceId(resMapping, _resourceMappings));
    } 
    
    private CheckResultResourceMapping MapDatabase(Database database, Server parentServer)
    {
        // Matches a Database by case-insensitive name. When one is found, a mapping is rebuilt
        // from it without repeating the ID lookup or the file mapping, so each database is set up
        // once per tree.
        var existingDatabase = parentServer.ChildResources?.FirstOrDefault(a =>
            string.Equals(a.GetResourceName(), database.GetResourceName(), StringComparison.InvariantCultureIgnoreCase) 
            && a is Database);
        
        if (existingDatabase is Database db)
        {
            return new CheckResultResourceMapping(db.GetResourceName(), (int)db.ResourceType, _storeCache?.TryGetMappingType("child")?.MappingTypeId, parentServer.GetResourceName(), (int)parentServer.ResourceType);    
        }
        
        _log?.LogDebug("Mapping {DatabaseName} As SQL Server DB to resource map", database.Name);
        // A new database is tied to the server through the child mapping type, which is null if
        // there is no store cache.
        var resMapping = new CheckResultResourceMapping(database.GetResourceName(), (int)database.ResourceType, _storeCache?.TryGetMappingType("child")?.MappingTypeId, parentServer.GetResourceName(), (int)parentServer.ResourceType);
        database.SetResourceId(TryGetResourceId(resMapping, _resourceMappings));
        if (database.Files != null)
        {
            // Files are mapped with the database as their parent and attached under it before the
            // database itself joins the server.
            foreach (var file in database.Files)
            {
                _log?.LogDebug("Mapping {DatabaseFile} As SQL Server Database File to resource map", file.Name);
                var efileRMap = new CheckResultResourceMapping(file.GetResourceName(),(int) file.ResourceType, _storeCache?.TryGetMappingType("child")?.MappingTypeId, database.GetResourceName(), (int)database.ResourceType);
                file.SetResourceId(TryGetResourceId(efileRMap, _resourceMappings));
                database.ChildResources?.Add(file);
            }
        }
        // If the server's ChildResources is null, the add is skipped, so later findings for this
        // database repeat the full mapping.
        parentServer.ChildResources?.Add(database);
        return resMapping;
    }
    
    private CheckResultResourceMapping MapChildResource(IResource childResource, IResource? parentResource)
    {
        // Unlike MapDatabase, the match also requires the same resource type; a null parent never
        // matches.
        var existingResource = parentResource?.ChildResources?.FirstOrDefault(a => string.Equals(a.GetResourceName(), childResource.GetResourceName(),StringComparison.InvariantCultureIgnoreCase) && a.ResourceType == childResource.ResourceType);
        if (existingResource != null)
        {
            return new CheckResultResourceMapping(existingResource.GetResourceName(), (int)existingResource.ResourceType, _storeCache?.TryGetMappingType("child")?.MappingTypeId, parentResource.GetResourceName(),(int)parentResource.ResourceType);    
        }
        
        _log?.LogDebug("Mapping {ResourceName} As SQL Server DB to resource map", childResource.Name);
        // With a null parent, the parent name and type are null and the resource is attached
        // nowhere, but it still gets an ID lookup.
        var resMapping = new CheckResultResourceMapping(
            childResource.GetResourceName(), 
            (int)childResource.ResourceType,
            _storeCache?.TryGetMappingType("child")?.MappingTypeId,
            parentResource?.GetResourceName(),
            (int?)parentResource?.ResourceType);
        childResource.SetResourceId(TryGetResourceId(resMapping, _resourceMappings));
        parentResource?.ChildResources?.Add(childResource);
        return resMapping;
    }
    
    private int TryGetResourceId(CheckResultResourceMapping resultResourceRelation, IEnumerable<IResourceMapping>? RelatedResources)
    {
        var relation = RelatedResources?.FirstOrDefault(a =>
                a.ResourceName == resultResourceRelation.ResourceName &&
                a.ResourceTypeId == resultResourceRelation.ResourceTypeId &&
                a.MappingTypeId == resultResourceRelation.MappingTypeId &&
                a.RelatedResourceName == resultResourceRelation.RelatedResourceName &&
                a.RelatedResourceTypeId == resultResourceRelation.RelatedResourceTypeId);
        
        // -1 means no stored mapping matched, including when no mappings were loaded.
        return relation?.ResourceId ?? -1;
    }
    
    
    
    public void AddResults(AdviseReport report)
    {
        MapServer(report.Instance.Server);
        
        foreach (var reportItem in report.FindingsList)
        {
            // Findings whose object is not a resource are dropped without a result or a log entry.
            if (reportItem.DatabaseObject is IResource resource)
            {
                CheckResultResourceMapping? resultResourceRelation = null;
                switch ((ResourceTypeEnum)resource.ResourceType)
                {
                    case ResourceTypeEnum.Database:
                    {
                        resultResourceRelation = MapDatabase((Database)resource, report.Instance.Server);
                        break;
                    }
                    case ResourceTypeEnum.Table:
                    {
                        var table = (Table)resource;
                        // The parent is the server child whose name matches the owning database,
                        // case-insensitively and of any type; if none is attached yet, the parent
                        // is null.
                        resultResourceRelation = MapChildResource(table, report.Instance.Server.ChildResources?.FirstOrDefault(a => string.Equals(a.GetResourceName(), table.OwningDatabase.GetResourceName(), StringComparison.InvariantCultureIgnoreCase)));
                        break;
                    }
                    case ResourceTypeEnum.Index:
                    {
                        var index = (Index)resource;
                        // Heap indexes are skipped entirely, so their findings record no result.
                        if (index.Type == Index.Types.Heap)
                        {
                            continue;
                        }
                        // Walks from the server to the owning database to the owning table by
                        // name; a missing level makes the parent null.
                        resultResourceRelation = MapChildResource(index, 
                            report.Instance.Server.ChildResources?.FirstOrDefault(a => string.Equals(a.GetResourceName(), index.OwningTable.OwningDatabase.GetResourceName(), StringComparison.InvariantCultureIgnoreCase))
                            ?.ChildResources?.FirstOrDefault(a => string.Equals(a.GetResourceName(), index.OwningTable.GetResourceName(), StringComparison.InvariantCultureIgnoreCase )));
                        break;
                    }
                    case ResourceTypeEnum.Instance:
                    {
                        var instance = (Instance)resource;
                        // An instance finding points at the instance's server, with no parent and
                        // no ID lookup.
                        resultResourceRelation = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType);
                        break;
                    }
                    default:
                        // Unsupported types are logged and produce no result.
                        SharedLogger.LogWarning($"Resource type not yet mapped to SysOptics: {resource.ResourceType}");
                        continue;
                }
                
                var r = ConvertToCheckResult(reportItem, resultResourceRelation);
                
                // Keyed by the finding's check, so one check's results across many resources share
                // a list.
                if (!Results.ContainsKey(reportItem.Check.Guid))
                {
                    Results[reportItem.Check.Guid] = new List<AdvisorCheckResult>();
                }
                Results[reportItem.Check.Guid].Add(r);
            }
        }
    }

    private static AdvisorCheckResult ConvertToCheckResult(AdviseReportItem item, CheckResultResourceMapping resourceRelation)
    {
        var result = new AdvisorCheckResult(item.Check, resourceRelation);
        // Findings are joined with a comma and a space, so a and b become "a, b".
        result.AddOutputText(string.Join(", ", item.Findings));
        // Only Error items call AddError, so only they carry a severity and the Error check type;
        // other items keep Severity at zero and take CheckType from the check.
        if (item.Severity == AdvisorProperties.AdviseSeverity.Error)
            result.AddError(String.Join(", ", item.Findings), (int)item.Severity);

        // Ignored findings are kept but deactivated at the current UTC time.
        if (item.Status == AdviseReportItem.DoneStatus.Ignored)
        {
            result.Deactivate(DateTime.UtcNow);
        }
        return result;
    }
}
