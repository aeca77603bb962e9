/*
 * Collects the findings produced for one advise job on one instance and answers queries about
 * them. Each finding is stored twice: in a map keyed by the database object it concerns, for
 * per-object lookup, and in a flat list that keeps the order in which findings were added.
 * Per-object lookups return copies, and the tree walk merges an object's findings with those of
 * its tables, indexes and columns. The job's mode and its database or table selections decide
 * which databases and tables count as advised.
 */
using Alvavan.Shared.Estate.Resources;
using Index = Alvavan.Shared.Estate.Resources.Index;
using Alvavan.Shared.Utility;
using Advisor.Core.Options;
using Advisor.Core.Runner;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Advisor.Core.Reporting
{
    public class AdviseReport
    {
        [JsonIgnore]
        public Instance Instance { get; }

        [JsonIgnore]
        public AdviseJob Job { get; }

        public string? Name { get; }

        /// <summary>
        /// AddFinding takes its lock on this dictionary and updates both it and FindingsList inside
        /// that lock.
        /// </summary>
        private Dictionary<Alvavan.Shared.Models.IDatabaseObject, List<AdviseReportItem>> findingsMap = new Dictionary<Alvavan.Shared.Models.IDatabaseObject, List<AdviseReportItem>>();
        /// <summary>
        /// Every finding in the order it was added; GetAllFindings hands out this same list rather
        /// than a copy.
        /// </summary>
        public List<AdviseReportItem> FindingsList { get; } = new List<AdviseReportItem>();

        public AdviseReport(Instance instance, AdviseJob job, string? name)
        {
            this.Instance = instance;
            this.Job = job;
            this.Name = name;
        }

        /// <summary>
        /// The item is built here, so a builder missing its check, subject or severity throws and
        /// nothing is added.
        /// </summary>
        public void AddFinding(AdviseReportItemBuilder builder)
        {
            AddFinding(builder.Build());
        }

        private void AddFinding(AdviseReportItem result)
        {
            Alvavan.Shared.Models.IDatabaseObject key = result.DatabaseObject;

            lock (findingsMap)
            {
                List<AdviseReportItem>? finds = null;
                // The first finding for an object creates its bucket; later findings append to it.
                if (!findingsMap.TryGetValue(key, out finds))
                {
                    finds = new List<AdviseReportItem>();
                    findingsMap.Add(key, finds);
                }
                finds.Add(result);

                FindingsList.Add(result);
            }
        }

        /// <summary>
        /// Returns a new list holding the object's own findings first. For a table it then adds
        /// those of each index, each suggested index and each column, in that order. For a database
        /// it adds the combined results of each table. Other object types yield only their own
        /// findings. Example: a database with one table that has two indexes gives database, table,
        /// index 1, index 2, then column findings.
        /// </summary>
        public List<AdviseReportItem> GetFindingsAndChildren(Alvavan.Shared.Models.IDatabaseObject databaseObject)
        {
            // GetFindings returns a copy, so the AddRange calls below never alter the lists stored
            // in the map.
            List<AdviseReportItem> findings = GetFindings(databaseObject);

            if (databaseObject is Table table)
            {
                // Get table's indexes
                if (table.Indexes != null)
                {
                    foreach (Index index in table.Indexes)
                    {
                        findings.AddRange(GetFindingsAndChildren(index));
                    }
                }

                // Get table's suggested indexes
                if (table.SuggestedIndexes != null)
                {
                    foreach (Index index in table.SuggestedIndexes)
                    {
                        findings.AddRange(GetFindingsAndChildren(index));
                    }
                }

                // Get table's columns
                if (table.Columns != null)
                {
                    foreach (TableColumn column in table.Columns)
                    {
                        findings.AddRange(GetFindingsAndChildren(column));
                    }
                }
            }
            else if (databaseObject is Database database)
            {
                // Get db's tables
                if (database.Tables != null)
                {
                    foreach (Table dbTable in database.Tables)
                    {
                        findings.AddRange(GetFindingsAndChildren(dbTable));
                    }
                }
            }

            return findings;
        }

        /// <summary>
        /// Drops every finding of the given check from each object's bucket and from the flat list;
        /// buckets left empty stay in the map as keys.
        /// </summary>
        public void RemoveFindingsForCheck(Check.AdvisorCheck check)
        {
            foreach (Alvavan.Shared.Models.IDatabaseObject databaseObject in findingsMap.Keys)
            {
                findingsMap.TryGetValue(databaseObject, out var objectFindings);
                if (objectFindings != null)
                {
                    // Walking backwards keeps RemoveAt from shifting an unvisited item into the
                    // current slot, where it would be skipped.
                    for (int i = objectFindings.Count - 1; i >= 0; i--)
                    {
                        if (objectFindings[i].Check == check)
                        {
                            objectFindings.RemoveAt(i);
                        }
                    }
                }
            }

            for (int i = FindingsList.Count - 1; i >= 0; i--)
            {
                if (FindingsList[i].Check == check)
                {
                    FindingsList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// An unknown object gives an empty list, and a known one gives a copy of its bucket.
        /// </summary>
        public List<AdviseReportItem> GetFindings(Alvavan.Shared.Models.IDatabaseObject databaseObject)
        {
            findingsMap.TryGetValue(databaseObject, out var findings);
            if (findings == null)
            {
                findings = new List<AdviseReportItem>();
            }

            return new List<AdviseReportItem>(findings);
        }

        /// <summary>
        /// In database mode, a null selection returns the instance's own list; otherwise only
        /// databases whose Name is selected are returned. In table mode, SpecificTables is keyed by
        /// database name, so databases with an entry there are returned, or all of them when it is
        /// null. Any other mode gives an empty list.
        /// </summary>
        public List<Database> GetDatabasesAdvised()
        {
            if (Job.IsAdviseDatabases())
            {
                if (Job.SpecificDatabases == null)
                {
                    return Instance.Databases;
                }

                HashSet<string> databaseNames = new HashSet<string>(Job.SpecificDatabases);
                List<Database> databases = new List<Database>();
                foreach (Database database in Instance.Databases)
                {
                    if (databaseNames.Contains(database.Name))
                    {
                        databases.Add(database);
                    }
                }

                return databases;
            }
            else if (Job.IsAdviseTables())
            {
                if (Job.SpecificTables == null)
                {
                    return Instance.Databases;
                }

                var tableNames = new HashSet<string>(Job.SpecificTables.Keys);
                List<Database> databases = new List<Database>();
                foreach (Database db in Instance.Databases)
                {
                    if (tableNames.Contains(db.Name))
                    {
                        databases.Add(db);
                    }
                }
                return databases;
            }
            else
            {
                return new List<Database>();
            }
        }

        /// <summary>
        /// SpecificTables maps a database name to the QualifiedSchemaAndName values chosen in that
        /// database. When it is null, every table is advised; a database with no entry or no tables
        /// gives an empty list. The job mode is not consulted here.
        /// </summary>
        public List<Table> GetTablesAdvised(Database database)
        {
            if (Job.SpecificTables == null)
            {
                return database.Tables ?? new List<Table>();
            }

            var result = new List<Table>();

            HashSet<string>? tableNames = null;
            if (!Job.SpecificTables.TryGetValue(database.Name, out tableNames))
            {
                return result;
            }

            HashSet<string> specificTableNames = new HashSet<string>(tableNames);

            if (database.Tables == null)
            {
                return result;
            }

            foreach (Table table in database.Tables)
            {
                if (specificTableNames.Contains(table.QualifiedSchemaAndName))
                {
                    result.Add(table);
                }
            }
            return result;
        }

        public List<AdviseReportItem> GetAllFindings()
        {
            return FindingsList;
        }
    }
}
