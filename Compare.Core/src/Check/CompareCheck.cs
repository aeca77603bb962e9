/*
 * Turns a comparison snapshot into per-query check results and builds the resource tree those
 * results refer to. AddResultsAndMapResources first maps the config file as the root ResourceMap.
 * For each server it then adds a Server child, and for each query that names a database it adds a
 * Database child under that server. Each node gets a resource id looked up in the mappings read
 * once from the store cache. Every query becomes a CompareCheckResult tied to its server or
 * database mapping and is filed in Results under the query Guid.
 */
using System.Text.Json.Serialization;
using Alvavan.Shared.Check;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Estate.Resources.DataTransferObjects;
using Alvavan.Shared.Models;
using Compare.Core.Models;

namespace Compare.Core.Check
{
    public class CompareCheck : ICheck
    {
        //Check
        public Guid Guid { get; init; }
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Both interval settings default to -1, and no constructor here sets them.
        /// </summary>
        public int Interval { get; set; } = -1;
        public double IntervalActiveMultiplier { get; set; } = -1;

        public CompareCheck()
        {

        }

        /// <summary>
        /// A null query leaves Guid at Guid.Empty and Name empty, so any result built from a null
        /// query is filed under the empty Guid.
        /// </summary>
        public CompareCheck(ComparisonSnapshotQuery? query)
        {
            if (query == null)
                return;

            Guid = query.Guid;
            Name = query.Name;
        }
    }
    
    public class CompareCheckResult : ICheckResult<CompareCheck>
    {
        //CheckResult
        public CompareCheck Check { get; init; }
        /// <summary>
        /// Stamped in UTC when the result object is constructed, not when the query ran.
        /// </summary>
        public DateTime InitialResultDateTime { get; init; } = DateTime.UtcNow;
        public DateTime? InactiveDateTime { get; private set; }
        public bool Inactive { get; private set; } = false;
        public bool IsError { get; private set; } = false;
        public CheckType CheckType { get; private set; }
        public string OutputText { get; private set; } = string.Empty;
        public CheckResultResourceMapping ResourceMapping { get; init; }
        public BaggageTable? Baggage { get; set; }
        public int Severity { get; private set; } = -1;
        /// <summary>
        /// The check is always rebuilt from the query, even when the query is null; only a null
        /// resourceMapping is rejected.
        /// </summary>
        public CompareCheckResult(
            ComparisonSnapshotQuery? check, 
            CheckResultResourceMapping resourceMapping)
        {
            Check = new CompareCheck(check);
            ResourceMapping = resourceMapping ?? throw new ArgumentNullException(nameof(resourceMapping), "Resource Mapping cannot be null");
        }

        /// <summary>
        /// Marks the result as an error and forces the check type to ComparisonMissingResultSet,
        /// overriding any type set earlier.
        /// </summary>
        public void AddError(string outputText, int severity)
        {
            IsError = true;
            OutputText = outputText;
            Severity = severity;
            CheckType = CheckType.ComparisonMissingResultSet;
        }

        public void AddOutputText(string outputText)
        {
            OutputText = outputText;
        }

        public void AddCheckType(CheckType checkType)
        {
            CheckType = checkType;
        }

        /// <summary>
        /// Deactivation is one-way: nothing here clears Inactive once it is set.
        /// </summary>
        public void Deactivate(DateTime deactivatedAt)
        {
            Inactive = true;
            InactiveDateTime = deactivatedAt;
        }
    }

    public class CompareCheckResultsForServer : ICheckResultsForServer<CompareCheckResult, CompareCheck>
    {
        private readonly IAfLogger<CompareCheckResultsForServer>? _log;
        /// <summary>
        /// Read from the store cache once, at construction. It is null when the cache is null or
        /// yields null, and then every id lookup returns -1.
        /// </summary>
        private readonly List<RelatedResourceDto>? _resourceMappings;

        //ICheckResultsForServer
        public DateTime TimeStamp { get; init; }
        /// <summary>
        /// Root of the resource tree. MapConfigFile sets it, and it must be set before MapServer
        /// runs, because MapServer dereferences it.
        /// </summary>
        public IResource? ResourceMap { get; private set; }
        /// <summary>
        /// Keyed by query Guid, so results for the same query from different servers land in the
        /// same list.
        /// </summary>
        public Dictionary<Guid, List<CompareCheckResult>> Results { get; private set; } = [];
        /// <summary>
        /// ExecutionState and ComparisonSnapshot are left out of JSON serialization.
        /// </summary>
        [JsonIgnore]
        public ExecutionState ExecutionState { get; set; } = ExecutionState.NotStarted;
        [JsonIgnore]
        public ComparisonSnapshot? ComparisonSnapshot { get; set; }

        private readonly StoreCache? _storeCache;

        public CompareCheckResultsForServer(
            StoreCache storeCache,
            IAfLogger<CompareCheckResultsForServer>? logger = null)
        {
            TimeStamp = DateTime.UtcNow;
            _storeCache = storeCache;
            _resourceMappings = storeCache?.TryGetResourceMappings();
            _log = logger;
        }

        public void AddResult(CompareCheckResult result)
        {
            // Files the single result under its check's Guid, or under Guid.Empty when the check
            // is null.
            AddResults(result.Check?.Guid ?? Guid.Empty, [result]);
        }

        private void MapConfigFile(string compareConfigFilename)
        {
            _log?.LogDebug("Mapping {CompareConfigFileName} As Config File to resource map", compareConfigFilename);

            // Replaces any earlier ResourceMap, so calling this again discards servers mapped
            // before.
            ResourceMap = new AdcFile(compareConfigFilename);
            // The config file uses the "configuration" mapping type with null related name and
            // type, so only mapping records whose related fields are also null can supply its id.
            CheckResultResourceMapping crrr = new(
                ResourceMap.GetResourceName(),
                ((int)ResourceMap.ResourceType),
                _storeCache.TryGetMappingType("configuration")?.MappingTypeId,
                null,
                null
            );
            ResourceMap.SetResourceId(TryGetResourceId(crrr, _resourceMappings));
        }

        private CheckResultResourceMapping MapServer(Server sqlServer)
        {
            _log?.LogDebug("Mapping {ServerAlias} As SQL Server to resource map", sqlServer.Alias);

            // Servers carry no mapping type or related resource, so only records with all three of
            // those fields null can match.
            CheckResultResourceMapping crrrServer = new(
                sqlServer.GetResourceName(),
                (int)sqlServer.ResourceType,
                null,
                null,
                null);
            sqlServer.SetResourceId(TryGetResourceId(crrrServer, _resourceMappings));
            // Creates the child list on first use; each call appends without checking for a server
            // of the same name.
            ResourceMap!.ChildResources ??= [];
            ResourceMap!.ChildResources.Add(sqlServer);
            return crrrServer;
        }

        private CheckResultResourceMapping MapDatabase(Database database, Server parentServer)
        {
            parentServer.ChildResources ??= [];
            // Looks for an already-mapped Database child with the same name, ignoring case;
            // queries against "Sales" and "SALES" on one server share one node.
            Database? dbFound = parentServer.ChildResources.FirstOrDefault(a => string.Equals(a.GetResourceName(), database.GetResourceName(), StringComparison.InvariantCultureIgnoreCase) && a is Database) as Database;
            // A repeat returns a fresh mapping for the existing node, with no second id lookup and
            // no duplicate child.
            if (dbFound != null)
            {
                return new CheckResultResourceMapping(
                    dbFound.GetResourceName(),
                    (int)dbFound.ResourceType,
                    _storeCache.TryGetMappingType("child")?.MappingTypeId,
                    parentServer.GetResourceName(),
                    (int)parentServer.ResourceType);
            }

            _log?.LogDebug("Mapping {DatabaseName} As SQL Server DB to resource map", database.Name);

            // Databases use the "child" mapping type and name their parent server, so the lookup
            // matches only records that relate this database to this server.
            CheckResultResourceMapping crrrDatabase = new(
                database.GetResourceName(),
                (int)database.ResourceType,
                _storeCache.TryGetMappingType("child")?.MappingTypeId,
                parentServer.GetResourceName(),
                (int)parentServer.ResourceType);

            database.SetResourceId(TryGetResourceId(crrrDatabase, _resourceMappings));
            parentServer.ChildResources.Add(database);
            return crrrDatabase;
        }

        /// <summary>
        /// Returns the id of the first record whose five fields all equal the wanted ones, with
        /// names compared case-sensitively and nulls matching nulls. It returns -1 when there is no
        /// list or no match.
        /// </summary>
        private int TryGetResourceId(CheckResultResourceMapping resultResourceRelation, IEnumerable<IResourceMapping>? relatedResourceRecords)
        {
            var resultResource = relatedResourceRecords?.FirstOrDefault(a =>
                a.ResourceName == resultResourceRelation.ResourceName &&
                a.ResourceTypeId == resultResourceRelation.ResourceTypeId &&
                a.MappingTypeId == resultResourceRelation.MappingTypeId &&
                a.RelatedResourceName == resultResourceRelation.RelatedResourceName &&
                a.RelatedResourceTypeId == resultResourceRelation.RelatedResourceTypeId
            );
            return resultResource?.ResourceId ?? -1;
        }

        public void AddResultsAndMapResources(Dictionary<Guid, CheckType> comparisonCheckTypes, ComparisonSnapshot results, string compareConfigFilename)
        {
            // Runs first so ResourceMap exists before MapServer attaches servers to it.
            MapConfigFile(compareConfigFilename);
            foreach (ComparisonSnapshotServer sqlServerResults in results.Servers)
            {
                // A new Server node for each snapshot server entry; MapServer assigns its id.
                var sqlServer = new Server(sqlServerResults.ServerName)
                {
                    ServerName = sqlServerResults.ServerName
                };
                CheckResultResourceMapping crrrServer = MapServer(sqlServer);

                foreach (ComparisonSnapshotQuery resultSet in sqlServerResults.Queries)
                {
                    // Tied to the server mapping by default. It is rebuilt against the database
                    // mapping when the query names a database.
                    CompareCheckResult ccr = new(resultSet, crrrServer);
                    if (resultSet.DatabaseName != null)
                    {
                        var database = new Database(resultSet.DatabaseName);
                        CheckResultResourceMapping crrrDatabase = MapDatabase(database, sqlServer);

                        ccr = new(resultSet, crrrDatabase);
                    }

                    ccr.Baggage = new BaggageTable();
                    foreach (ComparisonSnapshotResultSetRow row in resultSet.ResultSetRows)
                    {
                        // Null cell values are stored as empty strings.
                        ccr.Baggage.Values = row.Values.ToDictionary(kvp => kvp.Key, kvp => kvp.Value ?? String.Empty);
                    }
                    // An empty result set always gets ComparisonNoResults and a "No Results Found
                    // To Compare" suffix, whatever type the caller supplied.
                    if (resultSet.ResultSetRows.Count == 0)
                    {
                        ccr.AddOutputText(resultSet.Name + " - No Results Found To Compare");
                        ccr.AddCheckType(CheckType.ComparisonNoResults);
                    }
                    else
                    {
                        ccr.AddOutputText(resultSet.Name);
                        // Throws KeyNotFoundException when comparisonCheckTypes lacks this query's
                        // Guid; queries with no rows never reach this lookup.
                        ccr.AddCheckType(comparisonCheckTypes[resultSet.Guid]);
                    }

                    // Results from every server for the same query Guid are collected in one list.
                    if (Results.ContainsKey(resultSet.Guid))
                    {
                        Results[resultSet.Guid].Add(ccr);
                    }
                    else
                    {
                        Results[resultSet.Guid] = [ccr];
                    }
                }
            }
        }

        public void AddResults(Guid checkGuid, List<CompareCheckResult> results)
        {
            // Creates the list the first time a Guid is seen; later calls append, so adding the
            // same result twice stores it twice.
            if (!Results.TryGetValue(checkGuid, out List<CompareCheckResult>? value))
            {
                value = [];
                Results.Add(checkGuid, value);
            }
            value.AddRange(results);
        }
    }
}
