/*
 * Compares the result sets of the same comparison queries across servers and snapshots, producing
 * one result row per compared value. ParseComparisonData finds each distinct comparison and the
 * databases its queries ran against. Per database, or once at instance level, it either matches
 * rows by primary-key tuple or requires at most one row per server. Both paths map each server
 * wrapper to a row wrapper that holds the row or the reason it is absent. CompareColumnsInRows
 * turns that map into per-column rows in one shared list, and ReadInputFile loads a job from an
 * encrypted JSON file.
 */
using System.Text.Json;
using Alvavan.Shared.Common.File;
using Alvavan.Shared.Sql;
using Compare.Core.Models;

namespace Compare.Core.Helpers
{
    public static class ComparisonHelper
    {
        public static readonly ComparisonSnapshotServerWrapper COMPARE_EARLIEST = new(null, null);
        public static readonly ComparisonSnapshotServerWrapper COMPARE_LATEST = new(null, null);

        /// <summary>
        /// Keeps first-seen order; duplicates (comparisons with the same Guid) are dropped.
        /// Snapshots without a job add nothing.
        /// </summary>
        public static List<Comparison> GetDistinctComparisons(List<ComparisonSnapshot> datas)
        {
            List<Comparison> distinctComparisons = [];
            foreach (ComparisonSnapshot data in datas)
            {
                if(data.Job == null)
                    continue;

                foreach (Comparison comparison in data.Job.Comparisons)
                {
                    if (!distinctComparisons.Contains(comparison))
                        distinctComparisons.Add(comparison);
                }
            }
            return distinctComparisons;
        }

        /// <summary>
        /// Appends rows comparison by comparison into one list, so output follows first-seen
        /// comparison order, then database order within each comparison.
        /// </summary>
        public static List<ComparisonResultRow> ParseComparisonData(List<ComparisonSnapshot> datas)
        {
            List<ComparisonResultRow> resultRows = [];

            List<Comparison> comparisons = GetDistinctComparisons(datas);
            foreach (Comparison comp in comparisons)
            {
                ParseComparisonData(comp, datas, resultRows);
            }

            return resultRows;
        }

        private static void ParseComparisonData(Comparison comp, List<ComparisonSnapshot> datas, List<ComparisonResultRow> resultRows)
        {
            //Find databases the query has been ran against across all the default databases the comparison is using
            List<string> databaseNames = FindDistinctDatabaseNames(datas, comp);

            // Decided once per comparison: any PrimaryKey column rule selects key matching for
            // every database of that comparison.
            bool haveAnyPrimaryKeysBeenSpecified = comp.GetColumnNames(ColumnRuleType.PrimaryKey).Count > 0;
            //If none found then its not a database level comparison just a check against instance / server level resources
            if (databaseNames.Count == 0)
            {
                if (haveAnyPrimaryKeysBeenSpecified)
                {
                    CompareResultsUsingPrimaryKeys(comp, null, datas, resultRows);
                }
                else
                {
                    CompareSingleRowResults(comp, null, datas, resultRows);
                }
                return;
            }

            //Otherwise carry out comparison against each database found across the servers for that comparison
            foreach (string databaseName in databaseNames)
            {
                if (haveAnyPrimaryKeysBeenSpecified)
                {
                    CompareResultsUsingPrimaryKeys(comp, databaseName, datas, resultRows);
                }
                else
                {
                    CompareSingleRowResults(comp, databaseName, datas, resultRows);
                }
            }
        }

        /// <summary>
        /// Collects database names from every query whose Guid matches the comparison, across all
        /// snapshots and servers. Names are deduplicated ignoring case and keep their first
        /// spelling, so "Sales" then "SALES" yields just "Sales". Queries without a database name
        /// add nothing.
        /// </summary>
        private static List<string> FindDistinctDatabaseNames(List<ComparisonSnapshot> datas, Comparison comp)
        {
            List<string> databaseNames = [];

            foreach (ComparisonSnapshot data in datas)
            {
                foreach (ComparisonSnapshotServer server in data.Servers)
                {
                    foreach (ComparisonSnapshotQuery query in server.Queries)
                    {
                        // Guids are compared through their string form.
                        if (!query.Guid.ToString().Equals(comp.Guid.ToString(), StringComparison.Ordinal))
                            continue;

                        string? databaseName = query.DatabaseName;
                        if (databaseName == null)
                            continue;

                        if (databaseNames.FindIndex(x => x.Equals(databaseName, StringComparison.OrdinalIgnoreCase)) == -1)
                            databaseNames.Add(databaseName);
                    }
                }
            }

            return databaseNames;
        }

        /// <summary>
        /// Gathers every distinct key tuple for the given database across all servers and
        /// snapshots. Tuples match when each position is equal ignoring case, with null matching
        /// only null; ["dbo","Orders"] and ["DBO","orders"] count once, and the first one seen is
        /// kept.
        /// </summary>
        private static List<string[]> FindDistinctValuesInResultSets(Comparison comp, string? databaseName, List<ComparisonSnapshot> datas, List<string> columnNames)
        {
            var distinctPrimaryKeyNames = new List<string[]>();
            foreach (ComparisonSnapshot data in datas)
            {
                foreach (ComparisonSnapshotServer server in data.Servers)
                {
                    ComparisonSnapshotQuery? query = server.FindQueryForComparisonGuid(comp.Guid.ToString(), databaseName);
                    if (query == null)
                        continue;

                    foreach (string[] key in query.getResultValuesForColumn(columnNames))
                    {
                        bool alreadyLogged = false;
                        foreach (string[] storedArray in distinctPrimaryKeyNames)
                        {
                            bool thisArrayMatches = true;
                            for (int i = 0; i < storedArray.Length; i++)
                            {
                                string? storedValue = storedArray[i];
                                string? keyValue = key[i];
                                // A mismatch is exactly one side null, or both set and different
                                // ignoring case.
                                if (storedValue == null != (keyValue == null) || storedValue != null && keyValue != null && !storedValue.Equals(keyValue, StringComparison.OrdinalIgnoreCase))
                                {
                                    thisArrayMatches = false;
                                    break;
                                }
                            }
                            if (thisArrayMatches)
                            {
                                alreadyLogged = true;
                                break;
                            }
                        }
                        if (!alreadyLogged)
                            distinctPrimaryKeyNames.Add(key);
                    }
                }
            }
            return distinctPrimaryKeyNames;
        }

        private static void CompareResultsUsingPrimaryKeys(Comparison comp, string? databaseName, List<ComparisonSnapshot> datas, List<ComparisonResultRow> resultRows)
        {
            List<string> pkNames = comp.GetColumnNames(ColumnRuleType.PrimaryKey);
            List<string[]> distinctValues = FindDistinctValuesInResultSets(comp, databaseName, datas, pkNames);

            // One comparison unit per distinct key. Every server in every snapshot gets an entry,
            // so a server lacking the key still shows up.
            foreach (string[] values in distinctValues)
            {
                Dictionary<ComparisonSnapshotServerWrapper, ComparisonSnapshotRowWrapper> results = [];
                foreach (ComparisonSnapshot data in datas)
                {
                    foreach (ComparisonSnapshotServer server in data.Servers)
                    {
                        ComparisonSnapshotQuery? query = server.FindQueryForComparisonGuid(comp.Guid.ToString(), databaseName);
                        var wrapper = new ComparisonSnapshotServerWrapper(server, data);

                        ComparisonSnapshotRowWrapper rowWrapper;
                        // Absence reasons are checked in order: no result set, then an error, then
                        // a missing row for this key. Read-only availability group errors are kept
                        // apart from other errors.
                        if (query == null)
                        {
                            rowWrapper = ComparisonSnapshotRowWrapper.factoryMissingResultSet();
                        }
                        else if (query.Error != null)
                        {
                            if (SqlUtil.IsAvailabilityGroupNonReadableError(query.Error))
                            {
                                rowWrapper = ComparisonSnapshotRowWrapper.factoryNonReadableAvailabilityGroup(query.Error);
                            }
                            else
                            {
                                rowWrapper = ComparisonSnapshotRowWrapper.factoryError(query.Error);
                            }
                        }
                        else
                        {
                            ComparisonSnapshotResultSetRow? row = query.GetResultRowForMatchingCell(pkNames, values);
                            if (row != null)
                            {
                                rowWrapper = ComparisonSnapshotRowWrapper.factory(row);
                            }
                            else
                            {
                                rowWrapper = ComparisonSnapshotRowWrapper.factoryMissingRow();
                            }
                        }
                        results.Add(wrapper, rowWrapper);
                    }
                }

                // The database name, when present, becomes objectDesc and the key values form
                // subObjectDesc. "Sales" with keys ["dbo","Orders"] gives "Sales" and "dbo
                // Orders"; without a database the same keys give "dbo" and "Orders".
                var distinctValuesList = new List<string>();
                if (!string.IsNullOrEmpty(databaseName))
                {
                    distinctValuesList.Add(databaseName);
                }
                distinctValuesList.AddRange(values);

                string objectDesc = distinctValuesList[0];
                distinctValuesList.RemoveAt(0);
                string subObjectDesc = string.Join(" ", distinctValuesList);

                CompareColumnsInRows(comp, datas, results, resultRows, objectDesc, subObjectDesc);
            }
        }

        private static void CompareSingleRowResults(Comparison comp, string? databaseName, List<ComparisonSnapshot> datas, List<ComparisonResultRow> resultRows)
        {
            //Collate results from each server into one blob - should only be one result set given no primary keys specified
            Dictionary<ComparisonSnapshotServerWrapper, ComparisonSnapshotRowWrapper> results = [];
            foreach (ComparisonSnapshot data in datas)
            {
                foreach (ComparisonSnapshotServer server in data.Servers)
                {
                    ComparisonSnapshotQuery? query = server.FindQueryForComparisonGuid(comp.Guid.ToString(), databaseName);
                    ComparisonSnapshotRowWrapper rowWrapper;
                    if (query == null)
                    {
                        rowWrapper = ComparisonSnapshotRowWrapper.factoryMissingResultSet();
                    }
                    else if (query.Error != null)
                    {
                        if (SqlUtil.IsAvailabilityGroupNonReadableError(query.Error))
                        {
                            rowWrapper = ComparisonSnapshotRowWrapper.factoryNonReadableAvailabilityGroup(query.Error);
                        }
                        else
                        {
                            rowWrapper = ComparisonSnapshotRowWrapper.factoryError(query.Error);
                        }
                    }
                    else
                    {
                        // Without primary keys each server may return at most one row; two or more
                        // throw and abort the whole parse.
                        if (query.ResultSetRows.Count > 1)
                            throw new Exception("Multiple result rows found for " + comp.Name + " comparison.\n\nIs this comparison missing a primary key?");

                        // Zero rows counts as a missing row, not a missing result set.
                        if (query.ResultSetRows.Count < 1)
                        {
                            rowWrapper = ComparisonSnapshotRowWrapper.factoryMissingRow();
                        }
                        else
                            rowWrapper = ComparisonSnapshotRowWrapper.factory(query.ResultSetRows[0]);
                    }
                    results.Add(new ComparisonSnapshotServerWrapper(server, data), rowWrapper);
                }
            }
            // objectDesc is the database name; at instance level it is null, and
            // CompareColumnsInRows turns that into an empty string.
            CompareColumnsInRows(comp, datas, results, resultRows, databaseName, "");
        }

        /// <summary>
        /// Produces one result row per value column, with one cell per server in every snapshot.
        /// Column names are the union over the rows present, so a column returned by only one
        /// server still gets a cell for every server.
        /// </summary>
        private static void CompareColumnsInRows(Comparison comp, List<ComparisonSnapshot> datas, Dictionary<ComparisonSnapshotServerWrapper, ComparisonSnapshotRowWrapper> rowsForEachServer, List<ComparisonResultRow> resultRows, string? objectDesc, string? subObjectDesc)
        {
            List<string> columnNames = FindDistinctColumnNames(datas, rowsForEachServer);
            objectDesc ??= "";
            subObjectDesc ??= "";
            // The lookup is case-sensitive, so a key or ignore rule only skips a column spelled
            // with the same case.
            var pkAndIgnoreLookup = new HashSet<string>();
            foreach (string pk in comp.GetColumnNames(ColumnRuleType.PrimaryKey))
            {
                pkAndIgnoreLookup.Add(pk);
            }
            foreach (string ig in comp.GetColumnNames(ColumnRuleType.Ignore))
            {
                pkAndIgnoreLookup.Add(ig);
            }
            bool hasAnyResults = false;
            for (int i = 0; i < columnNames.Count; i++)
            {
                string columnName = columnNames[i];
                if (!pkAndIgnoreLookup.Contains(columnName))
                {
                    ComparisonColumnRule colRule = comp.GetComparisonRule(columnName);
                    List<ComparisonResultCell> resultCells = [];
                    foreach (ComparisonSnapshot data in datas)
                    {
                        foreach (ComparisonSnapshotServer server in data.Servers)
                        {
                            var wrapper = new ComparisonSnapshotServerWrapper(server, data);

                            //Fetch each wrapper and the row class within them
                            rowsForEachServer.TryGetValue(wrapper, out var rowWrapper);
                            ComparisonSnapshotResultSetRow? row = rowWrapper?.Row;

                            //Need to know wether row was null, missing row or missing column
                            string? val = null;
                            NullType type;
                            string? resultError = null;
                            if (row != null)
                            {
                                // getValue fills val and returns the null type for this column in
                                // this row.
                                type = row.getValue(columnName, ref val);
                            }
                            else
                            {
                                // With no row, the wrapper's status and error explain the gap; a
                                // server absent from the map counts as a missing result set with
                                // no error.
                                type = rowWrapper?.Status ?? NullType.MISSING_RESULT_SET;
                                resultError = rowWrapper?.Error;
                            }
                            var resultCell = new ComparisonResultCell(wrapper, val, type, resultError, row);
                            resultCells.Add(resultCell);
                        }
                    }

                    addResultRow(comp, colRule, resultRows, objectDesc, subObjectDesc, columnName, resultCells);
                    hasAnyResults = true;
                }
            }

            //If we failed to find any results for any value columns its probably because there are none defined purely for output by primary keys
            //Still need to check the key values though - create results with blank value columns but will still check missing rows / read only flags
            if (!hasAnyResults)
            {
                List<ComparisonResultCell> resultCells = [];
                foreach (ComparisonSnapshot data in datas)
                {
                    foreach (ComparisonSnapshotServer server in data.Servers)
                    {
                        var wrapper = new ComparisonSnapshotServerWrapper(server, data);

                        //Fetch each wrapper and the row class within them
                        rowsForEachServer.TryGetValue(wrapper, out var rowWrapper);
                        ComparisonSnapshotResultSetRow? row = rowWrapper?.Row;

                        string? val = null;
                        NullType type;
                        string? resultError = null;
                        if (row != null)
                        {
                            // Present rows all get the same fixed value marked not-null, so only
                            // missing rows, errors and read-only states can differ between
                            // servers.
                            val = "y";
                            type = NullType.VALUE_NOT_NULL;
                        }
                        else
                        {
                            type = rowWrapper?.Status ?? NullType.MISSING_RESULT_SET;
                            resultError = rowWrapper?.Error;
                        }
                        var resultCell = new ComparisonResultCell(wrapper, val, type, resultError, row);
                        resultCells.Add(resultCell);
                    }
                }

                // Uses no column rule and an empty property description.
                addResultRow(comp, null, resultRows, objectDesc, subObjectDesc, "", resultCells);
            }
        }

        /// <summary>
        /// The list keeps first-seen column order while the case-sensitive hash set blocks repeats;
        /// servers with no row add no columns.
        /// </summary>
        private static List<string> FindDistinctColumnNames(List<ComparisonSnapshot> datas, Dictionary<ComparisonSnapshotServerWrapper, ComparisonSnapshotRowWrapper> rowsForEachServer)
        {
            List<string> columnNames = [];
            HashSet<string> columnNameLookup = [];
            foreach (ComparisonSnapshot data in datas)
            {
                foreach (ComparisonSnapshotServer server in data.Servers)
                {
                    var wrapper = new ComparisonSnapshotServerWrapper(server, data);
                    rowsForEachServer.TryGetValue(wrapper, out var rowWrapper);
                    ComparisonSnapshotResultSetRow? row = rowWrapper?.Row;
                    if (row == null)
                        continue;

                    foreach (string key in row.ColumnNames)
                    {
                        if (!columnNameLookup.Contains(key))
                        {
                            columnNames.Add(key);
                            columnNameLookup.Add(key);
                        }
                    }
                }
            }
            return columnNames;
        }

        public static void addResultRow(Comparison comp, ComparisonColumnRule? columnRule, List<ComparisonResultRow> resultRows, string objectDesc, string subObjectDesc, string propertyDesc, List<ComparisonResultCell> results)
        {
            var resultRow = new ComparisonResultRow(comp, columnRule, objectDesc, subObjectDesc, propertyDesc, results);

            resultRows.Add(resultRow);
        }

        /// <summary>
        /// Any failure, including the not-readable checks below and JSON errors, is replaced by one
        /// ArgumentException that tells the caller to check the file and the password; the original
        /// exception is not attached.
        /// </summary>
        public static ComparisonJob ReadInputFile(string inputFile, string password)
        {
            try
            {
                // The reader is disposed when the try block is left.
                using var reader = EncryptedFile.TryRead(inputFile, password, "<ENCRYPTION_KEY>", true);
                if (reader == null)
                    throw new ArgumentException("File " + inputFile + " could not be read");
                    
                string json = reader.ReadToEnd();
                // JSON that deserializes to null is rejected the same way as an unreadable file.
                return JsonSerializer.Deserialize<ComparisonJob>(json) ?? throw new ArgumentException("File " + inputFile + " could not be read");
            }
            catch (Exception)
            {
                throw new ArgumentException("File " + inputFile + " could not be read. Check file exists and password is correct");
            }
        }
    }
}
