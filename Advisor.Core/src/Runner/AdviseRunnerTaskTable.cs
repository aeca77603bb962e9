/*
 * Runs the table-level advisor checks of a job against one table and records each outcome as a
 * finding on the report. PerformTask makes sure instance, table and index metadata are loaded,
 * finds the table by database name and qualified name, then passes each selected check to
 * RunCheck, which dispatches to one routine per check. Each routine either adds findings or sets
 * the shared err string, and the loop turns a failure into an abort or an error finding. After all
 * checks, findings on an index that also carry a drop script cause that index's other findings to
 * be marked ignored.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Data;
using Advisor.Core.Check;
using Alvavan.Shared.Estate.Resources;
using Advisor.Core.SettingManager;
using Microsoft.Data.SqlClient;
using Advisor.Core.Reporting;
using Advisor.Core.Options;
using Alvavan.Shared.Utility;
using Alvavan.Shared.Utility.IndexNaming;
using System.Numerics;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Sql;
using System.Collections.Generic;
using Alvavan.Shared.Models;
using Alvavan.Shared.Logging;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Runner;

/// <summary>
/// Keeps only the database and table names; the connection, report and settings are passed into
/// PerformTask on each call, and the static check routines get everything they need through
/// parameters.
/// </summary>
public class AdviseRunnerTaskTable : IAdviseRunnerTask
{
    private readonly string dbName;
    /// <summary>
    /// Must be in the same form as Table.QualifiedSchemaAndName, because FindTable compares the two
    /// ordinally with case included; any other form makes FindTable throw.
    /// </summary>
    private readonly string tableName;
    
    public AdviseRunnerTaskTable(string dbName, string tableName)
    {
        this.dbName = dbName;
        this.tableName = tableName;
    }
    
    public string? GetDatabaseName()
    {
        return this.dbName;
    }

    /// <summary>
    /// Example: dbName "Sales" with tableName "T" gives "Table: Sales.T"; the table part is printed
    /// exactly as it was passed to the constructor.
    /// </summary>
    public string GetNameDesc()
    {
        return "Table: " + this.dbName + "." + this.tableName;
    }
    
    /// <summary>
    /// Returns null on success, or an error text when metadata loading fails or when a check fails
    /// while the job has AbortOnError set. Progress messages go through worker.ReportProgress with
    /// 0 percent, so the worker must have progress reporting enabled, or BackgroundWorker throws on
    /// the first call.
    /// </summary>
    public string? PerformTask(ConnectionState connection, BackgroundWorker worker, AdviseReport report,
        IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
    {
            AdviseJob job = report.Job;
            Instance instance = report.Instance;
            string? err = null;

            // Runs before FindTable, which walks instance.Databases; a non-null err ends the task
            // with that text before any table lookup is tried.
            InstanceUtil.EnsureInstancePropertiesRetrieved(instance, connection, ref err);
            if (err != null)
            {
                return err;
            }

            // Throws when the table is not found; that exception leaves PerformTask as it is,
            // because only RunCheck sits inside the try below.
            Table table = FindTable(instance);

            // Populate columns when instance Database.Populate does not do it.
            // The necessary query to get the columns and properties is very heavy,
            // so it is only done when needed.
            TableUtil.EnsureAllTableDataPopulated(connection, table, ref err);

            if (err != null)
            {
                return err;
            }

            _ = table.Columns;

            // Get indexes
            if (table.Indexes == null)
            {
                // Index metadata is fetched only while table.Indexes is null; the result is stored
                // on the Table object, so a later run holding the same Table skips this query.
                worker.ReportProgress(0, new AdviseProgressResult(this, "Retrieving index metadata...", ExecutionState.RUNNING));
                table.Indexes = IndexUtil.GetIndexes(connection, table, ref err);
                if (err != null)
                {
                    return err;
                }
            }

            // The same list object is handed to every check and to IgnoreRedundantIndexItems, so
            // anything a check writes onto an Index, such as EffectiveFillFactor in
            // CheckFillFactors, is visible to the checks that run after it.
            List<Index> indexes = table.Indexes;
            // Checks run in the order this list holds them, and findings are added to the report
            // in that same order.
            List<Advisor.Core.Check.AdvisorCheck> checks = job.GetSteps(Advisor.Core.AdvisorProperties.AdviseSubject.TABLE);
            // Only the list used for dispatch loses the duplicate check.
            // CheckDuplicateAndOverlappingIndexes still asks job.HasStep for both check types, so
            // the single call made for the overlapping check also emits the duplicate findings and
            // the duplicate pass finding.
            if (checks.Contains(Advisor.Core.Check.AdvisorCheck.TABLE_DUPLICATE_INDEXES)
                && checks.Contains(AdvisorCheck.TABLE_OVERLAPPING_INDEXES))
            {
                // When both types of check are running, we can save some time by only running the overlapping index check. It will include the results of the duplicate index check.
                checks.Remove(Advisor.Core.Check.AdvisorCheck.TABLE_DUPLICATE_INDEXES);
            }
            
            // A check can fail in two ways: it sets err, as the query-based routines do, or it
            // throws, as RunCheck does for an unknown check, the identity check for an unsupported
            // width, or the naming check for a null generated name. Both paths end in err and are
            // handled the same way below.
            foreach (Advisor.Core.Check.AdvisorCheck check in checks)
            {
                worker.ReportProgress(0, new AdviseProgressResult(this, "Checking " + check.Name + "...", ExecutionState.RUNNING));
                
                try
                {
                    RunCheck(check, job, connection, table, report, indexes, dialogManagerFactory, profileManager, ref err);
                }
                catch (Exception e)
                {
                    SharedLogger.LogException("Error running check ", e);
                    // Only the message is kept in err; the full exception is written to
                    // SharedLogger first.
                    err = e.Message;
                }

                if (err != null)
                {
                    // With AbortOnError the remaining checks and the ignore pass are skipped, so
                    // findings already added stay on the report without the ignore filtering.
                    if (job.AbortOnError)
                    {
                        return err;
                    }
                    else
                    {
                        // Without AbortOnError the failure becomes an error finding on the table,
                        // with the message placed after a line break, and the loop moves on to the
                        // next check.
                        AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                            .WithCheck(check)
                            .WithSubject(table)
                            .IsError()
                            .WithFinding("There was an error running this check:\r\n" + err)
                            .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
                        report.AddFinding(builder);
                        // The reset is needed because err is shared across iterations and tested
                        // after every check; if it stayed set, each later check would be recorded
                        // as failing with the same message.
                        err = null;
                    }
                }
            }

            // Runs last so it sees every finding that the checks above attached to an index.
            IgnoreRedundantIndexItems(indexes, report);
            
            return null;
    }

    /// <summary>
    /// Maps a check to its routine through a chain of == comparisons; each routine adds its own
    /// findings to report. Routines that do not query the database take no err and can only fail by
    /// throwing. A new table check needs a branch here, otherwise it reaches the final throw and
    /// becomes an error finding or aborts the job.
    /// </summary>
    private void RunCheck(AdvisorCheck check, AdviseJob job, ConnectionState connection, Table table,
        AdviseReport report, List<Index> indexes,
        IDialogManagerFactory dialogManagerFactory,
        ISettingManager profileManager,
        ref string? err)
    {
        if (check == AdvisorCheck.TABLE_DEPRECATED_DATA_TYPES)
        {
            // Check for deprecated data types
            CheckForDeprecatedColumnTypes(connection, table, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_WRONGLY_NAMED_INDEX)
        {
            // Check for wrongly named indexes
            CheckForWronglyNamedIndexes(table, indexes, report, dialogManagerFactory, profileManager);
        }
        else if (check == AdvisorCheck.TABLE_FILL_FACTOR)
        {
            CheckFillFactors(connection, table, indexes, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_NO_CLUSTERED_INDEX)
        {
            CheckForClusteredIndex(connection, table, indexes, report, dialogManagerFactory, profileManager, ref err);
        }
        else if (check == AdvisorCheck.TABLE_HYPOTHETICAL_INDEX)
        {
            CheckForHypotheticalIndexes(connection, table, indexes, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_DISABLED_INDEX)
        {
            CheckForDisabledIndexes(connection, table, indexes, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_NOT_USED)
        {
            CheckForUnusedEmptyTable(connection, table, indexes, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_INDEX_NOT_USED)
        {
            CheckForUnusedIndexes(connection, table, indexes, report, dialogManagerFactory, profileManager, ref err);
        }
        else if (check == AdvisorCheck.TABLE_DUPLICATE_INDEXES
                 || check == AdvisorCheck.TABLE_OVERLAPPING_INDEXES)
        {
            CheckDuplicateAndOverlappingIndexes(table, indexes, report, dialogManagerFactory, profileManager);
        }
        else if (check == AdvisorCheck.TABLE_FRAGMENTED_INDEX)
        {
            CheckForFragmentedIndexes(job, connection, table, indexes,
                report, dialogManagerFactory, profileManager, ref err);
        }
        else if (check == AdvisorCheck.TABLE_POTENTIAL_UNIQUE_INDEX)
        {
            CheckForPotentiallyUniqueIndexes(connection, table, indexes, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_SUGGESTED_INDEX)
        {
            CheckForMissingIndexes(connection, table, indexes, report, dialogManagerFactory, profileManager, ref err);
        }
        else if (check == AdvisorCheck.TABLE_IDENTITY_NEAR_MAX)
        {
            CheckForIdentityColumnNearMax(table, report, dialogManagerFactory, profileManager, ref err);
        }
        else if (check == AdvisorCheck.TABLE_DISABLED_CHECK_CONSTRAINT)
        {
            CheckDisabledConstraint(connection, table, report, dialogManagerFactory, ref err);
        }
        else if (check == AdvisorCheck.TABLE_DISABLED_FOREIGN_KEY)
        {
            CheckDisabledForeignKey(connection, table, report, dialogManagerFactory, ref err);
        }
        else
        {
            throw new Exception("Unexpected table check " + check);
        }
    }


    /// <summary>
    /// Lists the table's foreign keys from sys.foreign_keys by object id and treats a key whose
    /// is_not_trusted is set as disabled. One medium finding is added per such key, with a WITH
    /// CHECK CHECK CONSTRAINT script, which enables the key and validates existing rows. A table
    /// with no keys gets a not-checked finding, and a table whose keys are all trusted gets one
    /// pass finding.
    /// </summary>
    private void CheckDisabledForeignKey(ConnectionState connection, Table table, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        string query = "SELECT name, is_not_trusted FROM sys.foreign_keys WHERE parent_object_id = @tableid;";
        SqlCommand command = new SqlCommand {
            CommandText = query
        };
        command.Parameters.AddWithValue("tableid", table.TableId);

        DataTable? results = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
        // On a query error nothing is added for this check; err stays set for PerformTask to
        // report.
        if (err != null)
        {
            return;
        }
        
        // Check if foreign keys exist at all
        if (results.Rows.Count == 0)
        {
            // No keys means there is nothing to judge, so the outcome is not-checked rather than
            // pass.
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DISABLED_FOREIGN_KEY)
                .WithSubject(table)
                .IsNotChecked()
                .WithFinding("The table has no foreign keys to analyse")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            
            report.AddFinding(builder);
            return;
        }
        
        // Check each foreign key
        bool found = false;
        foreach (DataRow row in results.Rows)
        {
            string fkName = (string) row["name"];
            bool isDisabled = (bool) row["is_not_trusted"];
            
            if (isDisabled)
            {
                string alterSql = "ALTER TABLE " + table.QualifiedSchemaAndName + " WITH CHECK CHECK CONSTRAINT " + fkName + ";";
                    
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    table, "View Script", alterSql, dialogManagerFactory.Create());
                
                string message = "Foreign key [" + fkName + "] is disabled, meaning the constraint is not applied.";
                string suggestion = "Enable the foreign key constraint to ensure data integrity. This can be done by running the provided SQL script.";
                    
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_DISABLED_FOREIGN_KEY)
                    .WithSubject(table)
                    .IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithAction(scriptAction);
                report.AddFinding(builder);
                found = true;
            }
        }
                
        // No disabled foreign keys, everything is fine.
        if (!found)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DISABLED_FOREIGN_KEY)
                .WithSubject(table)
                .IsPass()
                .WithFinding("All foreign keys on the table are enabled")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    /// <summary>
    /// Mirrors CheckDisabledForeignKey for check constraints. It uses the same query shape against
    /// sys.check_constraints, leaves out rows with is_ms_shipped set, and has the same three
    /// outcomes: not-checked when none exist, one medium finding per constraint with is_not_trusted
    /// set, or a single pass.
    /// </summary>
    private void CheckDisabledConstraint(ConnectionState connection, Table table, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        string query = "SELECT name, is_not_trusted FROM sys.check_constraints WHERE parent_object_id = @tableid AND is_ms_shipped = 0;";
        SqlCommand command = new SqlCommand {
            CommandText = query
        };
        command.Parameters.AddWithValue("tableid", table.TableId);

        DataTable? results = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
        if (err != null)
        {
            return;
        }
        
        // Check if any constraints exist at all
        if (results.Rows.Count == 0)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DISABLED_CHECK_CONSTRAINT)
                .WithSubject(table)
                .IsNotChecked()
                .WithFinding("The table has no check constraints to analyse")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            
            report.AddFinding(builder);
            return;
        }
        
        // Check each constraint
        bool found = false;
        foreach (DataRow row in results.Rows)
        {
            string constraintName = (string) row["name"];
            bool isDisabled = (bool) row["is_not_trusted"];
            
            if (isDisabled)
            {
                string alterSql = "ALTER TABLE " + table.QualifiedSchemaAndName + " WITH CHECK CHECK CONSTRAINT " + constraintName + ";";
                    
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    table, "View Script", alterSql, dialogManagerFactory.Create());
                
                string message = "Check constraint " + constraintName	 + " is disabled, meaning the constraint is not applied.";
                string suggestion = "Enable the check constraint to ensure data integrity. This can be done by running the provided SQL script.";
                    
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_DISABLED_CHECK_CONSTRAINT)
                    .WithSubject(table)
                    .IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithAction(scriptAction);
                report.AddFinding(builder);
                found = true;
            }
        }
                
        // No disabled constraints, everything is fine.
        if (!found)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DISABLED_CHECK_CONSTRAINT)
                .WithSubject(table)
                .IsPass()
                .WithFinding("All check constraints on the table are enabled")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    private void CheckForIdentityColumnNearMax(Table table, AdviseReport report,
        IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager,
        ref string? err)
    {
        // Exactly one finding is added at the end. The builder is created up front with the check,
        // subject and properties action, and each branch below only adds a status and text:
        // not-checked without an identity column, pass when it has no last value, otherwise a
        // severity taken from how close the last value is to the width's maximum.
        AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.TABLE_IDENTITY_NEAR_MAX)
            .WithSubject(table)
            .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
        
        IdentityColumn? identity = table.Identity;

        if (identity == null)
        {
            // We don't analyse tables that don't have an identity column
            builder.IsNotChecked().WithFinding("Table does not have an identity column");
        }
        else if (identity.LastValue == null)
        {
            // We can't calculate the identity column's next value, so we cannot perform the check.
            string desc = "Identity column " + identity.Name + " has never been used";
            builder.IsPass().WithFinding(desc); // This used to be set as a warning, but since there is no data, there is no reason to include it on a report with only issues.
        }
        else
        {
            // Note that any boundary int may be passed as the last value, even if the column is a different type, the actual value stored in the column may be smaller than the max.
            BigInteger maxValue;
            BigInteger lastValue;
            
            short maxLength = identity.MaxLength;

            // maxLength selects the maximum: 1, 2, 4 and 8 use 255 and the maximums of short, int
            // and long, and 9 uses the fixed bound of nineteen nines. Any other width throws,
            // which PerformTask records as an error finding or an abort.
            if (maxLength == 1)
            {
                maxValue = new BigInteger(255);
                lastValue = new BigInteger((byte) identity.LastValue!);
            }
            else if (maxLength == 2)
            {
                maxValue = new BigInteger(short.MaxValue);
                lastValue = new BigInteger((short)identity.LastValue!);
            }
            else if (maxLength == 4)
            {
                maxValue = int.MaxValue;
                lastValue = new BigInteger((int)identity.LastValue!);
            }
            else if (maxLength == 8)
            {
                maxValue = long.MaxValue;
                lastValue = new BigInteger((long)identity.LastValue!);
            }
            else if (maxLength == 9)
            {
                maxValue = 9999999999999999999;
                // Uses Convert.ToInt64 instead of an unboxing cast, so any boxed numeric type is
                // accepted; a value above long.MaxValue makes the conversion throw.
                lastValue = new BigInteger(Convert.ToInt64(identity.LastValue));
            }
            else
            {
                throw new Exception("Unsupported max length [" + maxLength + "] for identity column [" + table.GetFullDesc() + "].[" + identity.Name + "]");
            }
            
            // Integer percentage, truncated. A width-1 column with last value 200 gives 20000 /
            // 255 = 78, and a width-2 column at 32767 gives 100. BigInteger keeps lastValue * 100
            // from overflowing even for long values.
            int percOfMax = (int)((lastValue * 100) / maxValue);

            // The threshold is the check's first parameter, taken from the job when it is set
            // there and from the settings default otherwise; the job value is cast from object to
            // int, so it must be a boxed int.
            IAdviseOptionParameter param = AdvisorCheck.TABLE_IDENTITY_NEAR_MAX.Parameters[0];
            object? profilePtThresholdValue = report.Job.GetParameterValue(param);
            int ptThreshold = profilePtThresholdValue == null
                ? (int)  profileManager.GetDefaultFromSettings(param)
                : (int) profilePtThresholdValue;

            // The 100% test comes before the threshold, so an exhausted column is high severity
            // whatever the configured threshold. Example with threshold 80: 78% passes, 85% is
            // medium and 100% is high.
            if (percOfMax >= 100)
            {
                string finding = "The identity column [" + identity.Name + "] on [" + table.Name + "] has reached its maximum value, and run out of keys. Inserts into this table will fail.";
                string suggestion = "Consider changing the column type to a larger data type or reseeding the identity value.";
                builder.IsHighSeverity().WithFinding(finding).WithSuggestion(suggestion);
            }
            else if (percOfMax >= ptThreshold)
            {
                string finding = "The identity column [" + identity.Name + "] on [" + table.Name + "] is " + percOfMax + "% of the way to its maximum.";
                string suggestion = "Monitor the identity column usage and consider changing the column type to a larger data type or reseeding the identity value.";
                builder.IsMediumSeverity().WithFinding(finding).WithSuggestion(suggestion);
            }
            else
            {
                string finding = "The identity column [" + identity.Name + "] on [" + table.Name + "] is " + percOfMax + "% of the way to its maximum.";
                builder.IsPass().WithFinding(finding); // This used to be set as a info, but since there is no warning or error, there is no reason to include it on a report with only issues.
            }
        }
        
        report.AddFinding(builder);
    }

    /// <summary>
    /// Finds the table through ordinal, case-sensitive matches on the database name and on
    /// QualifiedSchemaAndName, and returns the first hit. It throws when nothing matches.
    /// </summary>
    private Table FindTable(Instance instance)
    {
        foreach (Database db in instance.Databases)
        {
            if (!db.Name.Equals(dbName, StringComparison.Ordinal))
            {
                continue;
            }
            
            foreach (Table table in db.Tables)
            {
                if (table.QualifiedSchemaAndName.Equals(tableName, StringComparison.Ordinal))
                {
                    return table;
                }
            }
        }

        throw new Exception("Failed to find table " + tableName + " in " + dbName);
    }
    
    /// <summary>
    /// True only for a show-SQL action whose script Index.IsDropSql accepts; properties and compare
    /// actions never count.
    /// </summary>
    private static bool IsDropIndexAction(IAdviseReportAction action)
    {
        return action is AdviseReportActionShowSql showSql
               && Index.IsDropSql(showSql.Script);
    }

    /// Ignore issues where the fix would choose an index that is later ignored
    private void IgnoreRedundantIndexItems(List<Index> indexes, AdviseReport report)
    {
        // For each index, if at least one of its findings offers a drop script, every other
        // finding on that index is set to Ignored, because acting on them no longer matters once
        // the index is dropped. Example: an index with an unused-index finding (drop script) and a
        // fill factor finding keeps the first and has the fill factor one ignored. Indexes without
        // a drop finding are left as they are, and findings that offer a drop are not ignored
        // here.
        foreach (Index index in indexes)
        {
            List<AdviseReportItem> findings = report.GetFindings(index);
            HashSet<AdviseReportItem> itemsToRetain = new HashSet<AdviseReportItem>();
            
            // Collect items that drop the current index
            foreach (AdviseReportItem item in findings)
            {
                foreach (IAdviseReportAction action in item.Actions)
                {
                    if (IsDropIndexAction(action))
                    {
                        itemsToRetain.Add(item);
                        // One drop action is enough to retain the finding, so the scan of its
                        // actions stops there.
                        break;
                    }
                }
            }
            
            if (itemsToRetain.Count > 0)
            {
                // Mark all findings that don't drop the index as ignored
                foreach (AdviseReportItem item in findings)
                {
                    if (!itemsToRetain.Contains(item))
                    {
                        item.Status = AdviseReportItem.DoneStatus.Ignored;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the duplicate pass and then the overlapping pass over one shared index tree and one
    /// shared set of undroppable indexes. The order matters: the duplicate pass calls RemoveIndex
    /// for each index it drops and adds to indexesCannotDrop any unique index that has no unique
    /// replacement, and the overlap pass then works on that tree and skips those indexes. A pass
    /// finding is added for each of the two checks that the job has as a step and that produced no
    /// finding.
    /// </summary>
    private static void CheckDuplicateAndOverlappingIndexes(Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
    {
        // Find indexes that cannot be dropped
        HashSet<Index> indexesCannotDrop = FindIndexesThatCannotBeDropped(indexes);

        // Create a tree (like a trie) of the indexes
        IndexTreeNode indexTreeNode = IndexTreeNode.CreateIndexTree(indexes);
        // Find duplicate indexes
        bool duplicatesFound = CheckDuplicateIndexes(indexTreeNode, indexesCannotDrop, report, dialogManagerFactory);

        // Find overlapping indexes
        bool overlapsFound = CheckOverlappingIndexes(indexTreeNode, indexesCannotDrop, report, dialogManagerFactory, profileManager);

        // Report that all good if no duplicates or overlaps found
        if (!duplicatesFound && report.Job.HasStep(Advisor.Core.Check.AdvisorCheck.TABLE_DUPLICATE_INDEXES))
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(Advisor.Core.Check.AdvisorCheck.TABLE_DUPLICATE_INDEXES)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No duplicate indexes were found")
                .WithTitleParameter("es")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }

        if (!overlapsFound && report.Job.HasStep(Advisor.Core.Check.AdvisorCheck.TABLE_OVERLAPPING_INDEXES))
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(Advisor.Core.Check.AdvisorCheck.TABLE_OVERLAPPING_INDEXES)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No overlapping indexes were found")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                .WithTitleParameter("es");
            report.AddFinding(builder);
        }
    }

    /// <summary>
    /// Walks the tree depth first and finishes every child before the current node, so deeper
    /// merges are in place when a node's own indexes are compared with those below it. At a node,
    /// each droppable index at this level is either reported as covered by an index below it (drop
    /// only) or merged into the index below it that sorts last, which yields a proposed
    /// replacement. Returns true when any node in this subtree produced an overlapping finding.
    /// </summary>
    private static bool CheckOverlappingIndexes(IndexTreeNode indexTreeNode, HashSet<Index> indexesCannotDrop,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
    {
        bool foundAny = false;

        // Check child nodes
        foreach (IndexTreeNode childNode in indexTreeNode.Children)
        {
            if (CheckOverlappingIndexes(childNode, indexesCannotDrop, report, dialogManagerFactory, profileManager))
            {
                foundAny = true;
            }
        }

        // Check this node
        List<Index> indexesAtThisLevel = indexTreeNode.IndexesAtThisLevel;
        List<Index> indexesBelowThisLevel = indexTreeNode.IndexesBelowThisLevel;
        
        // indicesToDrop maps a level index to the index below that covers its included columns;
        // driedIndicesToReplace maps a level index to the pair of the index below it merges into
        // and the proposed merged copy.
        Dictionary<Index, Index> indicesToDrop = new Dictionary<Index, Index>();
        Dictionary<Index, Tuple<Index, Index>> driedIndicesToReplace = new Dictionary<Index, Tuple<Index, Index>>();

        // Check only if there are additional indexes below
        if (indexesBelowThisLevel.Count > 0)
        {
            // Clone level list before processing it
            indexesAtThisLevel = new List<Index>(indexesAtThisLevel);

            // Sort child indexes by included column count
            indexesBelowThisLevel.Sort((c1, c2) => c1.TotalColumnCount.CompareTo(c2.TotalColumnCount));

            // The loop runs over a copy of the level list, so the enumeration is not disturbed if
            // RemoveIndex changes the node's own list during the loop. After the ascending sort by
            // TotalColumnCount, Last() on the below list returns the index with the highest count.
            foreach (Index index in indexesAtThisLevel)
            {
                // Clustered, primary key, clustered columnstore and heap indexes, plus the unique
                // indexes the duplicate pass kept, are not proposed for dropping.
                if (indexesCannotDrop.Contains(index))
                {
                    continue;
                }

                // Check if it is overlapping a wider index
                HashSet<Index> widerIndexes = FindIndexesWithSameOrBetterIncludedColumns(index.IncludedColumns,
                    indexesBelowThisLevel);
                // When several indexes below cover it, the one named in the finding comes from
                // First() on the HashSet, not from the sort order.
                if (widerIndexes.Count > 0)
                {
                    Index overlapping = widerIndexes.First();
                    indicesToDrop.Add(index, overlapping);
                    indexTreeNode.RemoveIndex(index);
                    continue;
                }
                else
                {
                    // Doesn't overlap any wider indexes, so overlap a narrow one, and drop that index, combining the INCLUDE clause.
                    Index overlapping = indexesBelowThisLevel.Last();
                    List<string> newInclusions = FindAdditionalIncludedColumnsRequired(index.IncludedColumns,overlapping);
                    
                    // Copy the index to replace the overlapping
                    Index proposed = (Index) overlapping.Clone();
                    proposed.IncludedColumns.AddRange(newInclusions);
                    // And generate an appropriate name for it.
                    string generateName = IndexNameGenerator.Instance(profileManager).GenerateExpectedName(proposed, profileManager);
                    proposed.Name = generateName;
                    
                    Tuple<Index, Index> indexToProposed = new Tuple<Index, Index>(overlapping, proposed);
                    driedIndicesToReplace.Add(index, indexToProposed);
                    
                    // Remove the superseded index
                    indexesBelowThisLevel.Remove(overlapping);
                    indexesBelowThisLevel.Add(proposed);

                    // Update tree
                    indexTreeNode.ReplaceInChildNode(overlapping, proposed);
                }
            }
        }

        // Create report items for found duplicate and overlapping indexes
        foreach (Index indexToDrop in indicesToDrop.Keys)
        {
            // Drop-only findings: the saving shown is the size of the index to drop, and the
            // script only drops it. HasStep is tested per item, so with only the duplicate step
            // selected this pass still runs and changes the tree but reports nothing.
            Index indexToKeep = indicesToDrop[indexToDrop];
            string finding = "Index [" + indexToDrop.Name + "] is overlapped by [" + indexToKeep.Name + "].\r\nPotential Saving:\t" + FileUtil.SizeToString(indexToDrop.SizeBytes);

            string suggestion =
                "Dropping overlapping indexes can reduce unnecessary storage usage and improve performance.";
            IAdviseReportAction compareIndexesAction = new AdviseReportActionCompareIndexes(
                new []{ indexToKeep, indexToDrop },
                new []{ "Index to Keep", "Index to Drop" }, dialogManagerFactory.Create());
            IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
            indexToDrop, "View Script", indexToDrop.GetDropSql(indexToDrop.OwningTable), dialogManagerFactory.Create());
            if (report.Job.HasStep(AdvisorCheck.TABLE_OVERLAPPING_INDEXES))
            {

                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_OVERLAPPING_INDEXES)
                .WithSubject(indexToDrop)
                .IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(indexToDrop, dialogManagerFactory.Create()))
                .WithAction(compareIndexesAction)
                .WithAction(scriptAction);
                report.AddFinding(builder);
                foundAny = true;
            }
        }

        // Create report items for found overlapping indexes where included columns are different. Showing a proposed index.
        foreach (Index indexToDrop in driedIndicesToReplace.Keys)
        {
            // Merge findings: the script creates the proposal first and then drops the level index
            // and the index it merged into, separated by blank lines, so the covering index exists
            // before either original is removed.
            Tuple<Index, Index> indices = driedIndicesToReplace[indexToDrop];
            Index existingIndex = indices.Item1;
            Index proposedIndex = indices.Item2;
            
            // Needed because index is not known, as it doesn't exist yet.
            Table table = indexToDrop.OwningTable;
            string scriptText = AdviseReportSqlHelper.GetCreateSql(proposedIndex, table, report)
                                + "\r\n\r\n" + indexToDrop.GetDropSql(table) + "\r\n\r\n" + existingIndex.GetDropSql(table);
            string finding = "Index [" + indexToDrop.Name + "] is overlapped by [" + existingIndex.Name + "] but the included columns differ.\r\nPotential Saving:\t" + FileUtil.SizeToString(indexToDrop.SizeBytes);

            string suggestion = "Merging indexes can improve performance and reduce storage usage.";
            IAdviseReportAction compareIndexesAction = new AdviseReportActionCompareIndexes(
                new []{ proposedIndex, indexToDrop, existingIndex },
                new []{ "Proposed Index", "Index to Drop (1)", "Index to Drop (2)" }, dialogManagerFactory.Create());
            IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                indexToDrop, "View Script", scriptText, dialogManagerFactory.Create());
            if (report.Job.HasStep(AdvisorCheck.TABLE_OVERLAPPING_INDEXES))
            {
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_OVERLAPPING_INDEXES)
                .WithSubject(indexToDrop)
                .IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(indexToDrop, dialogManagerFactory.Create()))
                .WithAction(compareIndexesAction)
                .WithAction(scriptAction);
                report.AddFinding(builder);
                foundAny = true;
            }
        }

        return foundAny;
    }

    /// Find the included columns that are not already part of the index to merge into
    private static List<string> FindAdditionalIncludedColumnsRequired(List<string> includedColumns, Index indexToMergeInto)
    {
        // Returns the given included columns, in their order, that are not in the target's name
        // set. Example: includes [A, B, C] against a target set {K, A} give [B, C]; an empty
        // include list gives an empty result.
        HashSet<string> existingColumns = indexToMergeInto.GetColumnsNamesAndIncludedColumns();
        List<string> newInclusions = new List<string>();
        foreach (string includedColumn in includedColumns)
        {
            if (!existingColumns.Contains(includedColumn))
            {
                newInclusions.Add(includedColumn);
            }
        }
        return newInclusions;
    }

    /// <summary>
    /// Settles duplicates within one node, then recurses into its children, so a parent level is
    /// decided before its children. Undroppable indexes seed the keep set; unique candidates may
    /// only be replaced by a unique, unique constraint or primary key index from that set; other
    /// candidates are compared widest first so the widest one survives. Each index to drop is
    /// removed from the node and, if the job has the duplicate step and the keeper is not a Missing
    /// index, reported. Returns true when this node or any child produced a finding.
    /// </summary>
    private static bool CheckDuplicateIndexes(IndexTreeNode indexTreeNode, HashSet<Index> indexesCannotDrop,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory)
    {
        List<Index> indexesAtThisLevel = indexTreeNode.IndexesAtThisLevel;
        HashSet<Index> indexesToKeep = [];   // Indexes to keep for this level
        Dictionary<Index, Index> indicesToDrop = new Dictionary<Index, Index>();  // Indexes to drop from this level, mapped to their overlaps.
        
        List<Index> indexesToCheckForDuplicates = new List<Index>();
        
        bool foundAny = false;

        // Remove disabled and hypothetical indexes
        for (int i = indexesAtThisLevel.Count-1; i >= 0; i--)
        {
            // Disabled and hypothetical indexes are taken out of the level list before any
            // comparison, so they can neither be reported as duplicates nor kept as replacements.
            // The loop runs backwards so a removal does not shift items still to be visited.
            Index index = indexesAtThisLevel[i];
            if (index.IsDisabled || index.IsHypothetical)
            {
                indexesAtThisLevel.Remove(index);
            }
        }
        
        // Find indexes we should only keep
        foreach (Index index in indexesAtThisLevel)
        {
            if (indexesCannotDrop.Contains(index))
            {
                indexesToKeep.Add(index);
            }
            else
            {
                indexesToCheckForDuplicates.Add(index);
            }
        }

        // Remove indices from index list, if they are not unique or duplicated
        for (int i = indexesToCheckForDuplicates.Count-1; i >= 0; i--)
        {
            Index index = indexesToCheckForDuplicates[i];
            // Unique candidates are handled first and only against indexesToKeep as it stands, so
            // they can match the undroppable indexes and unique indexes kept earlier in this loop,
            // never a non-unique candidate.
            if (index.IsUnique || index.IsUniqueConstraint)
            {
                HashSet<Index> duplicateIndexes = FindIndexesWithSameOrBetterIncludedColumns(index.IncludedColumns, indexesToKeep);
                
                // Find indexes that are unique or constraints
                List<Index> uniqueIndexes = new List<Index>();
                foreach (Index overlappingIndex in duplicateIndexes)
                {
                    if (overlappingIndex.IsUnique || overlappingIndex.IsUniqueConstraint || overlappingIndex.IsPrimaryKey)
                    {
                        uniqueIndexes.Add(overlappingIndex);
                    }
                }

                // With no unique or key replacement the unique index is kept and added to
                // indexesCannotDrop; because that set is shared with the overlap pass, the overlap
                // pass leaves it alone as well.
                if (uniqueIndexes.Count == 0)
                {
                    // If there are no potential unique replacements, keep the index anyway.
                    indexesToKeep.Add(index);
                    indexesCannotDrop.Add(index);
                }
                else
                {
                    // Otherwise, mark as duplicated
                    Index indexToReplace = uniqueIndexes[0];
                    indicesToDrop.Add(index, indexToReplace);
                }
                indexesToCheckForDuplicates.RemoveAt(i);
            }
        }
        
        // Add remaining indexes to the indexes to keep. This ensures it can be compared to other indexes once the level is complete.
        indexesToCheckForDuplicates.Sort((c1, c2) => c1.IncludedColumnCount.CompareTo(c2.IncludedColumnCount));
        
        // After the ascending sort by IncludedColumnCount, the backward loop visits the widest
        // candidate first. Example with includes {A, B}, {A} and {} and no undroppable index on
        // the level: {A, B} is kept, {A} is covered by it and dropped, and {} matches any kept
        // index because an empty include list always counts as covered. If the level also holds a
        // clustered index, all three are covered by it.
        for (int i = indexesToCheckForDuplicates.Count-1; i >= 0; i--)
        {
            Index index = indexesToCheckForDuplicates[i];
            HashSet<Index> duplicateIndexes = FindIndexesWithSameOrBetterIncludedColumns(index.IncludedColumns, indexesToKeep);
            if (duplicateIndexes.Count == 0)
            {
                // If there are no potential replacements, keep the index.
                indexesToKeep.Add(index);
            }
            else
            {
                // Otherwise, mark as duplicated
                Index indexToReplace = duplicateIndexes.First();
                indicesToDrop.Add(index, indexToReplace);
            }
            indexesToCheckForDuplicates.RemoveAt(i);
        }

        // Create report items for found duplicate indexes
        bool found2 = false;
        foreach (Index indexToDrop in indicesToDrop.Keys)
        {
            Index indexToKeep = indicesToDrop[indexToDrop];
            // RemoveIndex is called even when the finding is skipped below, so every drop decided
            // here is applied to the tree, reported or not.
            indexTreeNode.RemoveIndex(indexToDrop);

            if (!report.Job.HasStep(AdvisorCheck.TABLE_DUPLICATE_INDEXES) || indexToKeep.Missing)
            {
                // Just removing if not needed is enough. If the index is to be created,
                // that is reported by the missing index check.
                continue;
            }

            string finding = "Index [" + indexToDrop.Name + "] is duplicated by [" + indexToKeep.Name + "].";
            string suggestion =
                "Dropping duplicate indexes can improve performance by reducing unnecessary overhead.";
            IAdviseReportAction compareIndexesAction = new AdviseReportActionCompareIndexes(
                new []{ indexToKeep, indexToDrop },
                new []{ "Index to Keep", "Index to Drop" }, dialogManagerFactory.Create());
            IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                indexToDrop, "View Script", indexToDrop.GetDropSql(indexToDrop.OwningTable), dialogManagerFactory.Create());

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DUPLICATE_INDEXES)
                .WithSubject(indexToDrop)
                .IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(indexToDrop, dialogManagerFactory.Create()))
                .WithAction(compareIndexesAction)
                .WithAction(scriptAction);
            report.AddFinding(builder);
            found2 = true;
        }

        // Check child nodes for duplicates
        foreach (IndexTreeNode childNode in indexTreeNode.Children)
        {
            if (CheckDuplicateIndexes(childNode, indexesCannotDrop, report, dialogManagerFactory))
            {
                found2 = true;
            }
        }

        return found2;
    }

    private static HashSet<Index> FindIndexesThatCannotBeDropped(List<Index> indexes)
    {
        // The set starts with these structural indexes only; CheckDuplicateIndexes later adds
        // unique indexes to the same set object.
        HashSet<Index> cannotDrop = [];
        // Standard index types
        foreach (Index index in indexes)
        {
            // Clustered indexes
            if (index.Type == Index.Types.CLUSTERED
                // or we can't drop it because it's a primary key
                || index.IsPrimaryKey
                // it's a column store index and we cannot drop 
                || index.Type == Index.Types.CLUSTERED_COLUMN_STORE
                // or it is a heap
                || index.Type == Index.Types.HEAP)
            {
                cannotDrop.Add(index);
            }
        }
        return cannotDrop;
    }

    private static HashSet<Index> FindIndexesWithSameOrBetterIncludedColumns(List<string> includedColumns,
        ICollection<Index> indexes)
    {
        // Collects every index in the given collection that ContainsSameOrBetterIncludedColumns
        // accepts; callers pass the keep set or the indexes below a node, and use First() when
        // more than one is returned.
        HashSet<Index> found = [];
        
        // Check the remaining indexes for overlapping or duplication
        foreach (Index index in indexes)
        {
            // Check if index has the same or more included columns than includedColumns
            if (ContainsSameOrBetterIncludedColumns(includedColumns, index))
            {
                found.Add(index);
            }
        }

        return found;
    }
    
    private static bool ContainsSameOrBetterIncludedColumns(List<string> includedColumns, Index index)
    {
        // Only the included-column list of the index being tested is compared; its key columns
        // play no part in this method.
        if (includedColumns.Count == 0)
        {
            // There are no columns specified in the INCLUDE part; this means any index with at least the
            // same number of columns in the 'normal' index would "overlap" any index that
            // N includes columns.
            return true;
        }

        // Clustered indexes contain all columns
        if (index.Type == Index.Types.CLUSTERED
            // as do clustered column stores
            || index.Type == Index.Types.CLUSTERED_COLUMN_STORE)
        {
            // A clustered or clustered columnstore candidate accepts any include list, so such an
            // index can stand in for any droppable index in both passes.
            return true;
        }

        // If the index doesn't contain any included columns, bail out
        if (index.IncludedColumns.Count == 0)
        {
            // A candidate without included columns is rejected even when its key columns would
            // contain every requested name.
            return false;
        }

        // Check if other's included columns COULD be in index's key columns
        HashSet<string> columns = index.GetColumnsNamesAndIncludedColumns();

        // Every requested name must be in the candidate's name set. Example: requested [A, B]
        // against a set {K, A} fails on B; against {K, A, B, C} it succeeds.
        foreach (string otherColumn in includedColumns)
        {
            if (!columns.Contains(otherColumn))
            {
                // Different column found
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This functions base solely on one level; Don't call this on a vertical trie, because
    /// there may be an INCLUDE in between that would cause the SQL to throw an exception if
    /// the script generated is applied
    /// </summary>
    private static List<string> FindExtraIncludedColumns(Table table, Index index, Index overlappingIndex)
    {
        // Wraps the single index in a list so both overloads share one implementation.
        List<Index> tmp = new List<Index>();
        tmp.Add(index);
        return FindExtraIncludedColumns(table, tmp, overlappingIndex);
    }
    
    private static List<string> FindExtraIncludedColumns(Table table, List<Index> indexes, Index overlappingIndex)
    {
        // For each included column of the given indexes, decides whether the overlapping index
        // already carries it, and returns the names it lacks, each once, in first-seen order. A
        // name counts as carried when it is among the overlapping index's included columns or key
        // column names (both case-sensitive), or when the table has a column of that name,
        // compared ignoring case, whose MaxLength is -1. Example: includes [X, Y, Z] against an
        // index including [X] on key Y give [Z], unless Z is such a table column.
        List<string> extraIncludedColumns = [];
        // Get extra columns
        foreach (Index index in indexes)
        {
            foreach (string otherColumn in index.IncludedColumns)
            {
                bool overlaps = false;
                if (overlappingIndex.IncludedColumns.Contains(otherColumn))
                {
                    overlaps = true;
                }

                foreach (Alvavan.Shared.Models.IndexedColumn c in overlappingIndex.Columns)
                {
                    if (c.Name.Equals(otherColumn, StringComparison.Ordinal))
                    {
                        overlaps = true;
                        break;
                    }
                }

                // Some columns may have been moved or copied down the trie, this just checks the table for the column as last resort and most expensive option.
                if (!overlaps)
                {
                    foreach (TableColumn column in table.Columns)
                    {
                        if (column.Name.Equals(otherColumn, StringComparison.OrdinalIgnoreCase)
                            && column.MaxLength == -1)
                        {
                            overlaps = true;
                            break;
                        }
                    }
                }

                if (!overlaps)
                {
                    if (!extraIncludedColumns.Contains(otherColumn))
                    {
                        extraIncludedColumns.Add(otherColumn);
                    }
                }
            }
        }

        return extraIncludedColumns;
    }
    
    private static Index? FindOverlappingIndex(Table table, Index index, List<Index> indexes)
    {
        // Picks one best match, or null, from the other indexes that ContainsSameColumnsOrMore
        // accepts and that are neither disabled nor hypothetical. Ties are narrowed in stages:
        // keep those with the highest ColumnCount, then those with the highest
        // IncludedColumnCount, then prefer a clustered or clustered columnstore index, and finally
        // take the first left in list order. Example: candidates with 3 key and 1 included, 3 and
        // 2, and 2 and 5 columns narrow to the 3 and 2 one.
        List<Index> overlappingIndexes = [];
        foreach (Index other in indexes)
        {
            // Compared with ==, so passing a list that holds the index itself, as
            // CheckForMissingIndexes does, does not make it match itself.
            if (other == index)
            {
                // Can't overlap itself
                continue;
            }

            if (other.ContainsSameColumnsOrMore(index) && !other.IsDisabled && !other.IsHypothetical)
            {
                overlappingIndexes.Add(other);
            }
        }

        // Deal with multiple indexes by picking the one with the most columns first
        if (overlappingIndexes.Count > 1)
        {
            int maxColCount = 0;
            foreach (Index i in overlappingIndexes)
            {
                // Get the max number of columns found on any overlapping index
                maxColCount = Math.Max(maxColCount, i.ColumnCount);
            }
            
            // Remove any overlapping indexes that do not have that same or more amount of columns
            for (int i = overlappingIndexes.Count-1; i >= 0; i--)
            {
                Index ix = overlappingIndexes[i];
                if (ix.ColumnCount < maxColCount)
                {
                    overlappingIndexes.RemoveAt(i);
                }
            }
        }

        // Still more than one? Try again but now on included column count
        if (overlappingIndexes.Count > 1)
        {
            int maxIncludedColCount = 0;
            foreach (Index i in overlappingIndexes)
            {
                // Get the max number of columns found on any overlapping index
                maxIncludedColCount = Math.Max(maxIncludedColCount, i.IncludedColumnCount);
            }
            
            // Remove any overlapping indexes that do not have that same or more amount of columns
            for (int i = overlappingIndexes.Count-1; i >= 0; i--)
            {
                Index ix = overlappingIndexes[i];
                if (ix.IncludedColumnCount < maxIncludedColCount)
                {
                    overlappingIndexes.RemoveAt(i);
                }
            }
        }

        // Possibly more than one; prefer a clustered index or clustered column store
        if (overlappingIndexes.Count > 1)
        {
            foreach (Index i in overlappingIndexes)
            {
                if (i.Type == Index.Types.CLUSTERED
                    || i.Type == Index.Types.CLUSTERED_COLUMN_STORE)
                {
                    // A clustered or clustered columnstore candidate wins outright among the tied
                    // ones, before list order is used.
                    return i;
                }
            }
        }

        // If we have any then pick one that has the most columns
        if (overlappingIndexes.Count > 0)
        {
            return overlappingIndexes.First();
        }

        return null;
    }

    public static void CheckFillFactors(ConnectionState connection, Table table, 
        List<Index> indexes, AdviseReport report,
        IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
            // Adds one finding per index, comparing its FillFactor with the server's configured
            // fill factor.
            int serverFillFactor = (int) report.Instance.GetConfigurationValueInUse("fill factor (%)");
            foreach (Index index in indexes)
            {
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_FILL_FACTOR)
                    .WithSubject(index)
                    .WithAction(new AdviseReportActionShowProperties(index, dialogManagerFactory.Create()));
                // EffectiveFillFactor is written onto the shared Index here, so later checks and
                // reports see the server value for indexes without an explicit fill factor.
                if (index.FillFactor == 0)
                {
                    // 0 means that the server default is in use.
                    index.EffectiveFillFactor = (byte) serverFillFactor;
                    builder
                        .IsPass()
                        .WithFinding("Index has no explicit fill factor and is using server default of " + serverFillFactor)
                        .WithSuggestion("Consider explicitly setting the fill factor if different fragmentation behavior is desired.");
                }
                else if (index.FillFactor == serverFillFactor
                         || (serverFillFactor == 0 && index.FillFactor == 100))
                {
                    // An explicit value equal to the server setting is only info, and an explicit
                    // 100 also counts as equal when the server is set to 0. Example: server 0 with
                    // index 100 is info with the Default title; server 90 with index 80 falls to
                    // the low-severity Non-Default branch.
                    string finding = "The index fill factor (" + index.FillFactor + ") is explicitly set to the same server default (" + serverFillFactor + ") and will not update should the default change.";
                    builder
                        .IsInfo()
                        .WithFinding(finding)
                        .WithTitleParameter("Default")
                        .WithSuggestion("Review if explicit setting of the fill factor is necessary, as it matches the server default.");
                }
                else
                {
                    // given value does not match other, customised.
                    string finding = "Fill factor set to " + index.FillFactor + " (server default = " + serverFillFactor + ")";
                    builder
                        .IsLowSeverity()
                        .WithFinding(finding)
                        .WithTitleParameter("Non-Default")
                        .WithSuggestion("Consider aligning the fill factor with the server default if uniformity is desired, or adjust it based on index usage patterns.");
                }

                report.AddFinding(builder);
            }
    }

    public static void CheckForMissingIndexes(ConnectionState connection, Table table, 
        List<Index> indexes, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string? err)
    {
        // Get profile for threshold
        AdviseOptionParameterInt thresholdParam = (AdviseOptionParameterInt) AdvisorCheck.TABLE_SUGGESTED_INDEX.Parameters[0];
        // Turns SQL Server's missing-index suggestions for this table into proposed nonclustered
        // indexes, keeps those whose estimated impact reaches the threshold, drops those
        // outmatched by another suggestion, and stores the rest on table.SuggestedIndexes. Each
        // remaining suggestion then absorbs the existing droppable indexes it covers, and one
        // medium finding per suggestion carries a create-then-drop script; with none left a single
        // pass finding is added. The job threshold value must be a boxed int.
        object? profilePtThresholdValue = report.Job.GetParameterValue(thresholdParam);
        int ptThreshold = profilePtThresholdValue == null
            ? (int)  profileManager.GetDefaultFromSettings(thresholdParam)
            : (int) profilePtThresholdValue;
        
        string query = GetMissingIndexPerTableQuery();
        SqlCommand command = new SqlCommand {
            CommandText = query
        };
        command.Parameters.AddWithValue("tableid", table.TableId);

        // Errors leave err set and add nothing; a result without rows goes straight to the pass
        // finding.
        DataTable? missingIndexData = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
        if (err != null)
        {
            return;
        }
        
        // A proposed index to be made NONCLUSTERED
        List<Index> cleanedSuggestedIndexes = new List<Index>();
        
        // User data about the suggested index
        Dictionary<Index, double> indexQueryUserImpact = new Dictionary<Index, double>();
        Dictionary<Index, double> indexQueryUserCost = new Dictionary<Index, double>();
        Dictionary<Index, long> indexQueryUserSeek = new Dictionary<Index, long>();
        Dictionary<Index, long> indexQueryUserScan = new Dictionary<Index, long>();
        // The five maps are keyed by the proposed Index objects created in the loop below and are
        // read back for each kept suggestion when its message is built.
        Dictionary<Index, double> indexQueryUserImpactValue = new Dictionary<Index, double>();
        
        foreach (DataRow row in missingIndexData.Rows)
        {
            // Each value is unboxed with a cast, so the column types returned by
            // GetMissingIndexPerTableQuery must match these C# types exactly; a mismatch makes the
            // cast throw and the check fails.
            double queryUserImpact = (double) row["avg_user_impact"];
            double queryTotalUserCost = (double) row["avg_total_user_cost"];
            long queryUserSeeks =  (long) row["user_seeks"];
            long queryUserScans = (long) row["user_scans"];
            double impact = (double) row["EstimatedImpact"];
            
            // Only the server-computed EstimatedImpact is tested. Example: 10 seeks, 0 scans, cost
            // 2.5 and impact 80 give 10 * 2.5 * 80 = 2000, which passes a threshold of 1000.
            if (impact >= ptThreshold)
            {
                string equalityColumns = row.IsNull("equality_columns") ? null : (string) row["equality_columns"];
                string inequalityColumns =
                    row.IsNull("inequality_columns") ? null : (string) row["inequality_columns"];
                string includedColumns = row.IsNull("included_columns") ? null : (string) row["included_columns"];

                // Equality columns come first and inequality columns after, joined by ", " only
                // when both are present, so the proposal's key order is equality then inequality.
                string columnsString = "";
                if (equalityColumns != null)
                {
                    columnsString += equalityColumns;
                }

                if (equalityColumns != null && inequalityColumns != null)
                {
                    columnsString += ", ";
                }

                if (inequalityColumns != null)
                {
                    columnsString += inequalityColumns;
                }

                // Example: "[A], [B]" becomes A and B; a null include string becomes an empty
                // list.
                List<string> cols = TokeniseColumnString(columnsString);
                List<string> included = TokeniseColumnString(includedColumns);

                // Missing = true marks the index as not yet existing; CheckDuplicateIndexes skips
                // reporting a duplicate whose keeper carries this flag.
                Index proposedIndex = new Index(table)
                {
                    Type = Index.Types.NONCLUSTERED,
                    TypeDesc = "NONCLUSTERED",
                    Missing = true,
                    IncludedColumns = included
                };
                foreach (string col in cols)
                {
                    IndexedColumn column = new IndexedColumn { Name = col};
                    proposedIndex.Columns.Add(column);
                }

                // Make an appropriate name for proposed index
                string generateName =
                    IndexNameGenerator.Instance(profileManager).GenerateExpectedName(proposedIndex, profileManager);
                // A null generated name falls back to a fixed placeholder text so the finding and
                // script still carry a name.
                proposedIndex.Name = generateName ?? "FAILED_TO_GENERATE_INDEX_NAME";
                
                proposedIndex.EstimatedImpact = impact;
                cleanedSuggestedIndexes.Add(proposedIndex);
                indexQueryUserImpact.Add(proposedIndex, queryUserImpact);
                indexQueryUserCost.Add(proposedIndex, queryTotalUserCost);
                indexQueryUserSeek.Add(proposedIndex, queryUserSeeks);
                indexQueryUserScan.Add(proposedIndex, queryUserScans);
                indexQueryUserImpactValue.Add(proposedIndex, impact);
            }
        }

        // superseded collects the suggestions that are kept. Each suggestion is judged by its best
        // overlapping suggestion: none means keep; more key columns or more included columns on
        // the overlapping one means skip; an overlap with equal counts is kept only if the
        // overlapping one has not been kept already. So of two suggestions that match each other
        // with equal counts, the first is kept and the second is skipped.
        List<Index> superseded = new List<Index>();
            
        // Only keep suggestions that aren't overlapped by a wider suggested index
        foreach (Index suggestion in cleanedSuggestedIndexes)
        {
            Index? overlapping = FindOverlappingIndex(table, suggestion, cleanedSuggestedIndexes);
            bool keep = overlapping is null
                        || (overlapping.ColumnCount == suggestion.ColumnCount
                            && overlapping.IncludedColumnCount <= suggestion.IncludedColumnCount
                            && (overlapping.IncludedColumnCount != suggestion.IncludedColumnCount
                                || !superseded.Contains(overlapping)));
            if (!keep)
            {
                continue;
            }
            superseded.Add(suggestion);
        }

        // Save the suggestions to the table to allow generating a report later
        table.SuggestedIndexes = superseded;

        bool found2 = false;
        // For each kept suggestion, the existing droppable indexes (not clustered, clustered
        // columnstore, heap or primary key) whose best overlapping suggestion is this one are
        // listed for dropping, and their included columns that the suggestion lacks are added to
        // it.
        foreach (Index suggestion in superseded)
        {
            List<Index> indicesSupersededByReport = new List<Index>(); 
            // Find out index to drop that this overlaps
            foreach (Index existingIndex in indexes)
            {
                // Don't check clustered, primary key or clustered columnstore indexes, or the heap
                if (existingIndex.Type != Index.Types.CLUSTERED_COLUMN_STORE
                    && existingIndex.Type != Index.Types.CLUSTERED
                    && existingIndex.Type != Index.Types.HEAP
                    && !existingIndex.IsPrimaryKey)
                {
                    // An existing index joins this suggestion only if FindOverlappingIndex, run
                    // against all kept suggestions as they stand at that moment, picks this one.
                    Index overlapping = FindOverlappingIndex(table, existingIndex, superseded);
                    if (overlapping != null && overlapping == suggestion)
                    {
                        List<string> extraIncludedColumns = FindExtraIncludedColumns(table, existingIndex, overlapping);
                        // The suggestion's include list grows before the next existing index is
                        // checked, so an include shared by several replaced indexes is added once,
                        // and later FindOverlappingIndex calls in this loop see the wider
                        // suggestion.
                        suggestion.IncludedColumns.AddRange(extraIncludedColumns);
                        
                        indicesSupersededByReport.Add(existingIndex);
                    }
                }
            }

            // Shorten details of created index to work out if it differs from the existing index
            List<string> includedSuperseded = new List<string>();
            foreach (Index superseededIndex in indicesSupersededByReport)
            {
                includedSuperseded.Add(superseededIndex.Name);
            }

            string msg = "SQL Server suggests an additional index on [" + string.Join(", ", suggestion.ColumnNames) + "]";
            
            if (indicesSupersededByReport.Count > 0)
            {
                // Example: two replaced indexes give "which could replace the following (2)
                // indexes:" followed by one bracketed name per line.
                msg += indicesSupersededByReport.Count == 1
                    ? ", which could replace: "
                    : ", which could replace the following (" + indicesSupersededByReport.Count + ") indexes:";
                foreach (Index superseededIndex in indicesSupersededByReport)
                {
                    msg += "\r\n\t[" + superseededIndex.Name + "]";
                }
            }

            // The report lines come from the stored row values: the Total Query Cost line shows
            // avg_total_user_cost (held in impact), Query Reduction shows avg_user_impact, and the
            // closing line shows EstimatedImpact.
            double impact = indexQueryUserCost[suggestion];
            double improvement = indexQueryUserImpact[suggestion];
            long potentialreadsScans = indexQueryUserScan[suggestion];
            long potentialreadsSeeks = indexQueryUserSeek[suggestion];
            double impactValue = indexQueryUserImpactValue[suggestion];

            msg +=
                "\r\n\r\nTotal Query Cost (Avg.):\t" + impact + "\r\n" +
                "Query Reduction (Avg.):\t" + improvement + "%" + "\r\n" +
                "Potential Use (Scans):\t" + potentialreadsScans + "\r\n" +
                "Potential Use (Seeks):\t" + potentialreadsSeeks + "\r\n" +
                "\r\nMissing Index Impact:\t\t" + impactValue + " (user_reads * total_user_cost * user_impact)";

            IAdviseReportAction scriptAction = null;
            // If building the create script throws, the error text is appended to the finding,
            // scriptAction stays null, and the finding is still added.
            try
            {
                string createScript =
                    AdviseReportSqlHelper.GetCreateSql(suggestion, table, report);
                foreach (Index dropIndex in indicesSupersededByReport)
                {
                    // The create statement comes first and each replaced index's drop follows, so
                    // the new index exists before the ones it supersedes are removed.
                    createScript += "\r\n\r\n" + dropIndex.GetDropSql(table);
                }
                scriptAction = new AdviseReportActionShowSql(
                    suggestion, "View Script", createScript, dialogManagerFactory.Create());
            }
            catch (Exception e)
            {
                msg += "\r\n\r\nIt wasn't possible to generate the index creation SQL: " + e.Message;
            }

            // The suggestion is shown first and each replaced index after it, with one title for
            // each, so the title list stays the same length as the index list.
            List<Index> indexesToShow = new List<Index> { suggestion };
            List<string> indexTitles = new List<string> { "Superseded Index" };
            if (indicesSupersededByReport.Count > 0)
            {
                indexesToShow.AddRange(indicesSupersededByReport);
                indexTitles.AddRange(indicesSupersededByReport.Select(_ => "Index(s) to Drop"));
            }
            IAdviseReportAction compareIndexesAction = new AdviseReportActionCompareIndexes(
                indicesSupersededByReport.Count > 0 ? "Compare Indexes" : "Index Details", indexesToShow,
                indexTitles, dialogManagerFactory.Create());

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_SUGGESTED_INDEX)
                .WithSubject(table)
                .IsMediumSeverity()
                .WithFinding(msg)
                .WithSuggestion("Consider implementing the suggested index to improve query performance.")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                .WithAction(compareIndexesAction)
                .WithAction(scriptAction);
            report.AddFinding(builder);
            found2 = true;
        }
            // Report that all good if not found
            if (!found2)
            {
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_SUGGESTED_INDEX)
                    .WithSubject(table)
                    .IsPass()
                    .WithFinding("No missing indexes were suggested for this table" )
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithTitleParameter("es");
                report.AddFinding(builder);
            }
    }
    
    /// Tokenise a bracketed column list into column names
    private static List<string> TokeniseColumnString(string? s)
    {
        List<string> tokens = new List<string>();
        
        if (s == null)
        {
            return tokens;
        }
        
        // Splitting on both bracket characters leaves the names and the separators between them.
        // Example: "[A], [B]" splits into "", "A", ", ", "B", ""; the empty pieces and the comma
        // piece are skipped, giving A and B. Names keep any spaces inside the brackets.
        string[] arr = s.Split('[', ']');
        foreach (string tok in arr)
        {
            if (string.IsNullOrEmpty(tok) || tok.Trim().Equals(",", StringComparison.Ordinal))
            {
                continue;
            }

            tokens.Add(tok);
        }

        return tokens;
    }

    internal static void CheckForClusteredIndex(ConnectionState connection, Table table,
        List<Index> indexes, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string? err)
    {
        // Adds one finding on whether the table lacks a clustered index. Empty, unknown-size or
        // small tables (fewer than 255 rows) are not checked; a clustered or clustered columnstore
        // index passes; a heap with no scans is not checked; otherwise a used heap gets a medium
        // finding with a script suggestion, tried in order: the primary key, then an identity
        // column, then the widest eligible unique index. Neither a clustered index nor a heap is
        // recorded as an error finding.
        bool clusteredIndexFound = false;
        bool heapFound = false;
        bool primaryKeyFound = false;
        Index primaryKey = null;
        Index biggestUniqueIndex = null;
        Index heap = null;
        
        AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.TABLE_NO_CLUSTERED_INDEX)
            .WithSubject(table)
            .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));

        // A null row count is treated like an empty table.
        if (table.RowCount == null || table.RowCount == 0)
        {
            // None or empty table
            builder.IsNotChecked().WithFinding("Check not performed because table is empty");
            report.AddFinding(builder);
            return;
        }
        
        // Check for small table
        if (table.RowCount < 255)
        {
            builder.IsNotChecked().WithFinding("Check not performed because table is small");
            report.AddFinding(builder);
            return;
        }
        
        // Is there a clustered index / clustered column store?
        foreach (Index index in indexes)
        {
            // The loop stops at the first clustered index because that alone decides the outcome;
            // the heap, primary key and unique index gathered before it are then not used.
            if (index.Type == Index.Types.CLUSTERED || index.Type == Index.Types.CLUSTERED_COLUMN_STORE)
            {
                clusteredIndexFound = true;
                break;
            }

            if (index.Type == Index.Types.HEAP)
            {
                heapFound = true;
                heap = index;
            }
            
            if (index.IsPrimaryKey)
            {
                primaryKeyFound = true;
                primaryKey = index;
            }

            if (index.IsUnique
                && index.ColumnCount == 1 // Clustered unique indexes (PK) don't allow nulls
                && !index.IgnoreDuplicateKeys) // Clustered unique indexes don't allow this option
            {
                // Among single-column unique indexes without IgnoreDuplicateKeys, the one with the
                // most included columns wins; because the test is strictly greater, the first one
                // seen wins a tie.
                if (biggestUniqueIndex == null || index.IncludedColumnCount > biggestUniqueIndex.IncludedColumnCount)
                {
                    // Bigger unique index found
                    biggestUniqueIndex = index;
                }
            }
        }

        if (clusteredIndexFound)
        {
            builder.IsPass().WithFinding("Clustered index or clustered column store found on table.");
            report.AddFinding(builder);
            return;
        }

        if (heapFound)
        {
            // Scans on the heap entry is the usage signal: zero scans means the table is treated
            // as unused and is not judged.
            if (heap.Scans == 0)
            {
                builder.IsNotChecked().WithFinding("Check not performed because table is unused");
                report.AddFinding(builder);
                return;
            }
            
            string msg = "No clustered index found on [" + table.Name + "].";
            msg += "\r\nTable Size:\t\t" + FileUtil.SizeToString(table.SizeBytes);
            msg += "\r\nTable Scans (Total):\t" + heap.Scans;

            // The primary key branch wins over the identity and unique index options even when
            // those exist.
            if (primaryKeyFound)
            {
                msg += "\n\nConsider converting the existing primary key [" + primaryKey.Name + "] to be clustered.";
                // The drop script is built from the primary key, and proposedIndex is a copy of it,
                // so the primary key itself keeps its name and type.
                string scriptText = primaryKey.GetDropSql(table) + "\r\nGO\r\n";
                Index proposedIndex = (Index) primaryKey.Clone();
                proposedIndex.Type = Index.Types.CLUSTERED;
                proposedIndex.TypeDesc = "CLUSTERED";
                proposedIndex.Missing = true;
                proposedIndex.Name = IndexNameGenerator.Instance(profileManager).GenerateExpectedName(proposedIndex,
                    profileManager) ?? "FAILED_TO_GENERATE_INDEX_NAME";
                scriptText += AdviseReportSqlHelper.GetCreateSql(proposedIndex, table, report) + "\r\nGO\r\n";
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    proposedIndex, "View Script", scriptText, dialogManagerFactory.Create());
                builder.WithAction(scriptAction);
            }
            else
            {
                // Check for potential identity column (not primary key obviously)
                string idCheckQuery = "SELECT name FROM sys.columns WHERE object_id = " + table.TableId + " AND is_identity = 1;";
                // A null result is taken to mean no identity column; a query error returns without
                // adding a finding and leaves err for PerformTask.
                string identityColumn = SqlUtil.executeQuerySingleCellResultString(connection, idCheckQuery, ref err);
                if (err != null)
                {
                    return;
                }

                if (identityColumn != null)
                {
                    msg += "\n\nConsider converting the identity column [" + identityColumn + "] to a clustered primary key.";
                    
                    // Generate script for converting to primary key
                    IndexedColumn col = new IndexedColumn
                    {
                        Name = identityColumn
                    };
                    
                    // The proposal is a new clustered, unique primary key on that single column,
                    // marked Missing; only a create script is offered, since there is no existing
                    // key to drop.
                    Index proposedIndex = new Index(table)
                    {
                        Type = Index.Types.CLUSTERED,
                        TypeDesc = "CLUSTERED",
                        IsPrimaryKey = true,
                        Missing = true,
                        IsUnique = true
                    };
                    proposedIndex.Columns.Add(col);

                    // Make an appropriate name for proposed index
                    string generateName =
                        IndexNameGenerator.Instance(profileManager).GenerateExpectedName(proposedIndex, profileManager);
                    proposedIndex.Name = generateName ?? "FAILED_TO_GENERATE_INDEX_NAME";
                    
                    string scriptText = AdviseReportSqlHelper.GetCreateSql(proposedIndex, table, report);
                    IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                        proposedIndex, "View Script", scriptText, dialogManagerFactory.Create());
                    builder.WithAction(scriptAction);
                }
                else if (biggestUniqueIndex != null)
                {
                    msg += "\n\nConsider converting the unique index [" + biggestUniqueIndex.Name + "] to a clustered unique index.";

                    // Create clustered index from existing unique index
                    string scriptText = biggestUniqueIndex.GetDropSql(table) + "\r\nGO\r\n";
                    // As in the primary key branch, the script drops the unique index and
                    // recreates a renamed clustered copy, with GO separating the batches.
                    Index proposedIndex = (Index) biggestUniqueIndex.Clone();
                    proposedIndex.Type = Index.Types.CLUSTERED;
                    proposedIndex.TypeDesc = "CLUSTERED";
                    proposedIndex.Missing = true;
                    // Make an appropriate name for proposed index
                    string generateName =
                        IndexNameGenerator.Instance(profileManager).GenerateExpectedName(proposedIndex, profileManager);
                    proposedIndex.Name = generateName ?? "FAILED_TO_GENERATE_INDEX_NAME";
                    
                    scriptText += AdviseReportSqlHelper.GetCreateSql(proposedIndex, table, report) + "\r\nGO\r\n";
                    IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                        proposedIndex, "View Script", scriptText, dialogManagerFactory.Create());
                    builder.WithAction(scriptAction);
                }
                else
                {
                    msg += "\n\nThe table has no identity column, primary key or unique index, therefore no suggestion could be made.";
                }
            }
            builder.IsMediumSeverity().WithFinding(msg).WithSuggestion("Consider implementing a clustered index to improve performance.").WithTitleParameter("No");
            report.AddFinding(builder);
        }
        else
        {
            // Without a clustered index or heap entry among the indexes the table cannot be
            // classified, which is recorded as an error finding rather than a failure.
            builder.IsError().WithFinding("No clustered index or heap found on table.");
            report.AddFinding(builder);
        }
    }
    
    /// Sum the reads of all indexes on the table
    private static long CalculateTotalReads(List<Index> indexes)
    {
        // Sums TotalReads over all indexes; CheckForUnusedIndexes uses it as the denominator of
        // each index's read share.
        long totalReads = 0;
        foreach (Index index in indexes)
        {
            totalReads += index.TotalReads;
        }

        return totalReads;
    }
    
    internal static void CheckForUnusedEmptyTable(ConnectionState connection, Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        // Adds one finding: not-checked when the instance or the table is younger than 60 days,
        // low severity when no index was read and the table has exactly zero rows, and pass
        // otherwise, including when the row count is unknown.
        AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.TABLE_NOT_USED)
            .WithSubject(table)
            .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));

        // Use the greater of the instance start date or the table creation date.
        DateTime instanceStartTime = report.Instance.StartDateTime;
        int minUsageTime = 60;
        bool serverRestarted = !HasServerBeenUpLongEnoughForUnusedObject(table, instanceStartTime, minUsageTime);
        if (serverRestarted)
        {
            builder.IsNotChecked().WithFinding("Skipping check because there is less than " + minUsageTime + " days of usage data.");
            report.AddFinding(builder);
            return;
        }
        
        // Check for empty
        long total = 0;

        foreach (Index index in indexes)
        {
            // Reads here are lookups, scans and seeks summed over all indexes, the heap entry
            // included, so any read on any index makes the table count as used.
            long indexReads = index.Lookups + index.Scans + index.Seeks;
            total += indexReads;
        }

        long? rowCount = table.RowCount;
        if (total == 0 && rowCount != null && rowCount == 0)
        {
            string message =  "Table is empty and has not been read from since the usage statistics were reset, " + report.Instance.GetStartDatePeriodDesc() + " ago.";
            string suggestion = "Consider removing the unused table to improve database performance and manageability.";
            builder.IsLowSeverity().WithFinding(message).WithSuggestion(suggestion);
        }else{
            builder.IsPass().WithFinding("The table isn't empty and is in use.");
        }
        report.AddFinding(builder);
    }

    /// <summary>
    /// Checks if one or more indexes of a table are unused
    /// </summary>
    internal static void CheckForUnusedIndexes(ConnectionState connection, Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string? err)
    {
        // Adds a finding per index about its share of the table's reads, after two table-level
        // exits: under 90 days of instance uptime or table age, or no reads at all on a table with
        // zero rows.
        DateTime instanceStartTime = report.Instance.StartDateTime;

        // Skip if the server has not been up for an arbitrary number of days
        int minUsageTime = 90;
        bool serverRestarted = !HasServerBeenUpLongEnoughForUnusedObject(table, instanceStartTime, minUsageTime);
        if (serverRestarted)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_INDEX_NOT_USED)
                .WithSubject(table)
                .IsNotChecked()
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                .WithFinding("Skipping check because there is less than " + minUsageTime + " days of usage data.");
            report.AddFinding(builder);
            return;
        }
        
        long total = CalculateTotalReads(indexes);

        // Table is most likely empty (or no index access since last SQL restart).
        if (total == 0)
        {
            long? rowCount = table.RowCount;

            // When total is zero but the row count is non-zero or unknown, the check goes on;
            // every read share below is then 0 / 0.0, which is NaN, so NaN >= ptThreshold is false
            // and an index that is not a key or unique falls to the unused branch on indexReads ==
            // 0.
            if (rowCount != null && rowCount == 0)
            {
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_INDEX_NOT_USED)
                    .WithSubject(table)
                    .IsNotChecked()
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithFinding("The check for unused indexes was skipped because the table is empty and has not been accessed.");
                report.AddFinding(builder);
                return;
            }
        }

        // The threshold is cast from object to double, so a job value must be a boxed double.
        IAdviseOptionParameter ptThresholdParam = AdvisorCheck.TABLE_INDEX_NOT_USED.Parameters[0];
        object? profilePtThresholdValue = report.Job.GetParameterValue(ptThresholdParam);
        double ptThreshold = profilePtThresholdValue == null
            ? (double)  profileManager.GetDefaultFromSettings(ptThresholdParam)
            : (double) profilePtThresholdValue;
        foreach (Index index in indexes)
        {
            long indexReads = index.TotalReads;
            // Share in percent of all reads on the table. Example: 50 reads out of 2,000 give 2.5.
            double readPtOfTable = 100d * (indexReads / (double) total);
                
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_INDEX_NOT_USED)
                .WithSubject(index)
                .WithAction(new AdviseReportActionShowProperties(index, dialogManagerFactory.Create()));

            // Ignore unused primary keys, unique indexes and unique constraints
            if (index.IsPrimaryKey)
            {
                builder.IsNotChecked()
                    .WithFinding("The unused index check was skipped because the index is a primary key.");
                // Actions from other checks would be ignored, primary key indexes cannot be dropped. This would reclassify them as ignored on the report.
            }
            else if (index.IsUnique || index.IsUniqueConstraint)
            {
                builder.IsNotChecked()
                    .WithFinding("The unused index check was skipped because the index is or acts as a unique constraint.");
                // No action needed, any action taken on a unique index can change the nature of the constraint, and would be ignored on the report.
            }
            // Check if there are actual reads on the index
            else if (indexReads > 0 || readPtOfTable >= ptThreshold)
            {
                // Any reads or a percentage of reads that meets the threshold, is sufficient to consider the index used
                builder.IsPass()
                    .WithFinding("The index is in use, having been used for " + readPtOfTable.ToString("0.##") + "% of total reads on the table.");
            }
            else if (indexReads == 0 || readPtOfTable < ptThreshold)
            {
                // None/very few reads, index is not used
                string scriptText = index.GetDropSql(table);
                // Any positive read count passes above, so reaching here needs no reads and a
                // share below ptThreshold; when other indexes were read, a zero-read index has
                // share 0 and lands here whenever ptThreshold is above 0.
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    index, "View Script", scriptText, dialogManagerFactory.Create());

                string message;
                if (indexReads == 0)
                {
                    message =  "Index has not been used since the usage statistics were reset, " + report.Instance.GetStartDatePeriodDesc() + " ago.";
                }
                else
                {
                    message =  "Index has only been used for " + readPtOfTable.ToString("0.##")
                                                               + "% of total index reads" + index.GetIndexUsageStatsText() + " since the usage statistics were reset, "
                                                               + report.Instance.GetStartDatePeriodDesc() +" ago.";
                    builder.WithTitleParameter("Almost");
                }

                // Some additional information about the age of the table
                DateTime tableCreatedDate = table.CreationDate;
                // The note is added when the table was created after the instance started, so the
                // reader sees that the table is younger than the usage period quoted above.
                if (tableCreatedDate > instanceStartTime)
                {
                    message += "\r\n\r\nNote: the table was only created " +
                               DateTimeUtil.FormatDifferenceFromNow(tableCreatedDate) +
                               " ago.";
                }

                string suggestion = "Consider removing the unused index to improve database performance.";
                builder.IsLowSeverity().WithFinding(message).WithSuggestion(suggestion).WithAction(scriptAction);
            }
            else
            {
                // Handle unexpected case where neither condition is met
                builder.IsNotChecked()
                    .WithFinding("Skipping: Unable to ascertain index usage.");
            }

            report.AddFinding(builder);
        }
    }
    
    private static bool HasServerBeenUpLongEnoughForUnusedObject(Table table, DateTime serverStart, int minUptime)
    {
        // True only when both the instance start and the table creation are at least minUptime
        // days before now, measured with the local DateTime.Now. Example with 60: an instance up
        // 100 days and a table created 30 days ago give false.
        DateTime minDate = serverStart;
        TimeSpan timeSinceServerStart = DateTime.Now - minDate;
        if (timeSinceServerStart.TotalDays < minUptime)
        {
            return false;
        }

        // The table must also be older than the minimum uptime
        DateTime tableCreatedDate = table.CreationDate;
        TimeSpan timeSinceTableCreated = DateTime.Now - tableCreatedDate;
        return !(timeSinceTableCreated.TotalDays < minUptime);
    }

    /// <summary>
    /// Checks if an index is fragmented.
    /// </summary>
    internal static void CheckForFragmentedIndexes(AdviseJob job,
        ConnectionState connection, Table table, List<Index> indexes, AdviseReport report,
        IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string? err)
    {
        // Get profile values for threshold
        AdviseOptionParameterDouble fragThresholdParam = (AdviseOptionParameterDouble) AdvisorCheck.TABLE_FRAGMENTED_INDEX.Parameters[0];
        // Reports indexes whose fragmentation percent and page count are both above the configured
        // thresholds; the job values must be a boxed double and a boxed int. Above 30%
        // fragmentation on an Enterprise or Developer edition a rebuild script is offered, and
        // every other reported index gets a reorganise script. With nothing reported a single pass
        // finding is added.
        object? profileFragThresholdValue = report.Job.GetParameterValue(fragThresholdParam);
        double fragPtThreshold = profileFragThresholdValue == null
            ? (double)  profileManager.GetDefaultFromSettings(fragThresholdParam)
            : (double) profileFragThresholdValue;
        AdviseOptionParameterInt pageThresholdParam = (AdviseOptionParameterInt) AdvisorCheck.TABLE_FRAGMENTED_INDEX.Parameters[1];
        object? profilePageThresholdValue = report.Job.GetParameterValue(pageThresholdParam);
        int pageThreshold = profilePageThresholdValue == null
            ? (int) profileManager.GetDefaultFromSettings(pageThresholdParam)
            : (int) profilePageThresholdValue;
        
        bool foundAny = false;
        foreach (Index index in indexes)
        {
            // Both limits are exclusive, and failing either one skips the index. Example with 10%
            // and 1000 pages: 25% on 5000 pages is reported, 25% on 1000 pages is not.
            if (index.PercentFragmentation <= fragPtThreshold || index.PageCount <= pageThreshold)
            {
                continue;
            }

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_FRAGMENTED_INDEX)
                .WithSubject(index)
                .WithAction(new AdviseReportActionShowProperties(index, dialogManagerFactory.Create()));

            string edition = report.Instance.Edition;
            // The 30% split is fixed and independent of the configured threshold. Example: 40% on
            // an edition string containing Enterprise gets a rebuild; 40% on any edition string
            // without either marker falls through to reorganise.
            if (index.PercentFragmentation > 30)
            {
                // Index is very fragmented, so recommend rebuilding it.
                if (edition.Contains("Enterprise") || edition.Contains("Developer Edition"))
                {
                    // Rebuild is an online option for enterprise editions or when the instance is Developer Edition.
                    string rebuildScript = GetRebuildIndexesql(index, table);
                    IAdviseReportAction rebuildScriptAction = new AdviseReportActionShowSql(
                        index, "View Script", rebuildScript, dialogManagerFactory.Create());
                    string msg2 = "Rebuild index [" + index.Name +
                                  "]\r\n" +
                                  "\r\nFragmentation:\t" + index.PercentFragmentation.ToString("0.##") + "%" +
                                  "\r\nIndex Usage:\t\t" + index.GetIndexUsageStatsText() +
                                  "\r\nIndex Size:\t\t" + FileUtil.SizeToString(index.SizeBytes);

                    string suggestion = "Consider rebuilding the index [" + index.Name +
                                        "] to reduce fragmentation and improve performance.";
                    builder.WithTitleParameter("Rebuild").WithFinding(msg2).WithSuggestion(suggestion)
                        .WithAction(rebuildScriptAction).IsMediumSeverity();
                    report.AddFinding(builder);
                    foundAny = true;
                    // continue skips the reorganise finding, so each index gets only one
                    // fragmentation finding.
                    continue;
                }
            }
            
            // Reorganising the index is an option for any type of index type.
            string reorganiseScript = GetReorganiseIndexesql(index, table);
            IAdviseReportAction reorganiseScriptAction = new AdviseReportActionShowSql(
                index, "View Script", reorganiseScript, dialogManagerFactory.Create());

            string msg = "Reorganise index [" + index.Name +
                          "]\r\n" +
                          "\r\nFragmentation:\t" + index.PercentFragmentation.ToString("0.##") + "%" +
                          "\r\nIndex Usage:\t\t" + index.GetIndexUsageStatsText() +
                         "\r\nIndex Size:\t\t" + FileUtil.SizeToString(index.SizeBytes);
            
            builder.WithTitleParameter("Reorganise");
            
            
            string reorganiseSuggestion = "Consider reorganising the index [" + index.Name + "] to reduce fragmentation and improve performance.";
            builder.WithFinding(msg).WithSuggestion(reorganiseSuggestion).WithAction(reorganiseScriptAction).IsMediumSeverity();
            report.AddFinding(builder);
            foundAny = true;
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_FRAGMENTED_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No overly fragmented indexes were found on the table")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }
    
    private static string GetRebuildIndexesql(Index index, Table table)
    {
        // ONLINE = ON matches the edition test in CheckForFragmentedIndexes; the statement is
        // prefixed with the table's database selection statement.
        string createDdl = table.UseDatabaseStatement
                           + "ALTER INDEX [" + index.Name + "] ON " + table.QualifiedSchemaAndName + " REBUILD WITH (ONLINE = ON, SORT_IN_TEMPDB = ON);";
        return createDdl;
    }
    
    private static string GetReorganiseIndexesql(Index index, Table table)
    {
        string createDdl = table.UseDatabaseStatement
                           + "ALTER INDEX [" + index.Name + "] ON " + table.QualifiedSchemaAndName + " REORGANIZE;";
        return createDdl;
    }



    internal static void CheckForPotentiallyUniqueIndexes(ConnectionState connection, Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        // First, we find all columns in table that is or has a unique index on it.
        HashSet<string> uniqueColumns = new HashSet<string>();
        
        // Gathers the key column names of all non-hypothetical unique constraints into one set;
        // indexes flagged only IsUnique do not contribute. Example: constraints on (A, B) and on
        // (C) give {A, B, C}.
        foreach (Index index in indexes)
        {
            if (index.IsUniqueConstraint && !index.IsHypothetical)
            {
                foreach (IndexedColumn column in index.Columns)
                {
                    if (!uniqueColumns.Contains(column.Name))
                    {
                        uniqueColumns.Add(column.Name);
                    }
                }
            }
        }

        if (uniqueColumns.Count == 0)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_POTENTIAL_UNIQUE_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("Table has no unique columns, so no indexes can be made unique")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
            return;
        }
        
        // Now, we find out if any indexes can be made unique.
        bool foundAny = false;
        foreach (Index index in indexes)
        {
            if (index.IsUnique || index.IsUniqueConstraint)
            {
                continue;
            }

            List<string> commonColumns = new List<string>();
            foreach (IndexedColumn column in index.Columns)
            {
                if (uniqueColumns.Contains(column.Name))
                {
                    commonColumns.Add(column.Name);
                }
            }
            // An index qualifies when its key columns contain every name in the set. Example with
            // {A, B}: an index on (A, B, C) qualifies and one on (A) does not; with {A, B, C} from
            // two constraints, an index needs all three.
            if (commonColumns.Count == uniqueColumns.Count)
            {
                string common = string.Join(", ", commonColumns);
                string indexListMsg = (commonColumns.Count == 1 ? "unique column " : "unique columns ") + common + ", consider recreating as a unique index";
                long reads = index.Seeks + index.Scans + index.Lookups;
                long totalAccess = index.Updates + reads;
                string roPtOfAccess = null;
                if (totalAccess > 0)
                {
                    // reads counts seeks, scans and lookups, and the read share passed on is reads
                    // over reads plus updates, with a tolerance of 0.01. Example: 75 reads and 25
                    // updates give 0.75.
                    NumberUtil.Fraction frac = NumberUtil.RealToFraction(reads / (double) totalAccess, 0.01);
                    int num = frac.N;
                    int den = frac.D - num;
                    roPtOfAccess = " (" + num + ":" + den + " read:write ratio)";
                }
                else
                {
                    // With no reads or updates at all, the text says the ratio could not be
                    // calculated instead of dividing by zero.
                    roPtOfAccess = " (the read:write ratio couldn't be calculated)";
                }
                string finding = "Index includes " + indexListMsg + roPtOfAccess + index.GetIndexUsageStatsText() + ".";
                string suggestion =
                    "Consider recreating the index [" + index.Name +
                    "] with unique constraint to improve data integrity.";

                // The index is dropped and created again as unique, and the create fails if
                // duplicate keys exist.
                Index uniqueIndex = (Index) index.Clone();
                uniqueIndex.IsUnique = true;
                string script = index.GetDropSql(table) + "\r\nGO\r\n"
                                + AdviseReportSqlHelper.GetCreateSql(uniqueIndex, table, report) + "\r\nGO\r\n";
                
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    index, "View Script", script, dialogManagerFactory.Create());

                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_POTENTIAL_UNIQUE_INDEX)
                    .WithSubject(table)
                    .IsLowSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithAction(scriptAction);
                report.AddFinding(builder);
                foundAny = true;
            }
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_POTENTIAL_UNIQUE_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("Table has unique columns, but no indexes are candidates for being made unique")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    private static string GetMissingIndexPerTableQuery()
    {
        return "SELECT dm_mid.object_id, ROUND(dm_migs.avg_total_user_cost,2) AS avg_total_user_cost, " +
               "dm_migs.avg_user_impact, dm_migs.user_seeks, dm_migs.user_scans, dm_mid.equality_columns, dm_mid.inequality_columns, " +
               "dm_mid.included_columns, ROUND((dm_migs.user_seeks + dm_migs.user_scans) * dm_migs.avg_total_user_cost * " +
               "dm_migs.avg_user_impact,0) AS EstimatedImpact FROM " +
               "sys.dm_db_missing_index_groups AS dm_mig " +
               "INNER JOIN sys.dm_db_missing_index_group_stats AS dm_migs ON dm_migs.group_handle = dm_mig.index_group_handle " +
               "INNER JOIN sys.dm_db_missing_index_details AS dm_mid ON dm_mig.index_handle = dm_mid.index_handle " +
               "WHERE dm_mid.database_id = DB_ID() AND dm_mid.object_id = @tableid;";
    }
    
    internal static void CheckForWronglyNamedIndexes(Table table, List<Index> indexes, AdviseReport report,
        IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
    {
        // Compares each remaining index's name with the name generator's expected name through
        // IndexNamingPolicy.NameComplies; hypothetical, disabled and heap entries are skipped. A
        // non-complying name gets a low finding with an sp_rename script; a null expected name
        // throws, which ends this check at that index and keeps the findings already added.
        bool foundAny = false;
        foreach (Index index in indexes)
        {
            if (index.IsHypothetical || index.IsDisabled || index.Type == Index.Types.HEAP)
            {
                // Ignore checking names of these for now.
                continue;
            }

            string name = index.Name;
            string expectedName = IndexNameGenerator.Instance(profileManager).GenerateExpectedName(index, profileManager);
            if (expectedName == null)
            {
                throw new Exception("Failed to generate expected name for index " + index.Name);
            }
            
            if (!IndexNamingPolicy.NameComplies(name, expectedName))
            {
                string message =  "[" + name + "] violates the defined naming convention.";
                string suggestion =  $"Consider renaming index [{name}] to [{expectedName}] to comply with naming conventions.";
                // sp_rename's first argument joins the table's qualified name with the index's
                // QualifiedName, and the third argument N'INDEX' tells it that the object being
                // renamed is an index.
                string script = table.UseDatabaseStatement + $"EXEC sp_rename N'{table.QualifiedSchemaAndName}.{index.QualifiedName}', N'{expectedName}', N'INDEX';";
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    index, "View Script", script, dialogManagerFactory.Create());
                IAdviseReportAction propertiesAction = new AdviseReportActionCompareIndexes(
                    "View Index", new []{ index }, new []{ "Index Properties" }, dialogManagerFactory.Create());
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_WRONGLY_NAMED_INDEX)
                    .WithSubject(table)
                    .IsLowSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(propertiesAction)
                    .WithAction(scriptAction)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
                    report.AddFinding(builder);
                foundAny = true;
            }
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_WRONGLY_NAMED_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("All index names match the policy")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    /// Hypothetical indexes are not usable and should be dropped.
    internal static void CheckForHypotheticalIndexes(ConnectionState connection, Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        // Each hypothetical index gets a low finding with a DROP INDEX script; the finding's
        // subject is the table, while the script action points at the index.
        bool foundAny = false;
        foreach (Index index in indexes)
        {
            if (index.IsHypothetical)
            {
                string message =  "Index is hypothetical, not usable and should be dropped.";
                string suggestion =  "Drop the hypothetical index [" + index.Name + "] as it is not usable.";
                string script = table.UseDatabaseStatement + $"DROP INDEX [{index.Name}] ON {table.QualifiedSchemaAndName};";
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    index, "View Script", script, dialogManagerFactory.Create());
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_HYPOTHETICAL_INDEX)
                    .WithSubject(table)
                    .IsLowSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(scriptAction)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
                report.AddFinding(builder);
                foundAny = true;
            }
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_HYPOTHETICAL_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No hypothetical indexes were found")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    /// Disabled indexes are not usable.
    /// They should instead be dropped if they are not wanted.
    internal static void CheckForDisabledIndexes(ConnectionState connection, Table table, List<Index> indexes,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        bool foundAny = false;
        foreach (Index index in indexes)
        {
            // Hypothetical indexes are left out here, so an index that is both is reported only by
            // the hypothetical check.
            if (index.IsDisabled && !index.IsHypothetical)
            {
                string message =  "Index is disabled, not usable and should be dropped.";
                string suggestion =  "Drop the disabled index [" + index.Name + "] as it is not usable.";
                string script = table.UseDatabaseStatement + $"DROP INDEX [{index.Name}] ON {table.QualifiedSchemaAndName};";
                IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                    index, "View Script", script, dialogManagerFactory.Create());
                AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                    .WithCheck(AdvisorCheck.TABLE_DISABLED_INDEX)
                    .WithSubject(table)
                    .IsLowSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                    .WithAction(scriptAction);
                report.AddFinding(builder);
                foundAny = true;
            }
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DISABLED_INDEX)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No disabled indexes were found")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }

    /// Deprecated data types (TEXT, NTEXT and IMAGE)
    /// @see https://msdn.microsoft.com/en-us/library/ms187752.aspx
    internal static void CheckForDeprecatedColumnTypes(ConnectionState connection, Table table,
        AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
    {
        // Looks at each column's type name and flags text, ntext and image with an info finding
        // and an ALTER COLUMN script to the matching MAX type. The comparison is ordinal and
        // case-sensitive, so only lowercase type names match.
        bool foundAny = false;
        foreach (TableColumn column in table.Columns)
        {
            string typeName = column.Type;

            string? message = null;
            string? suggestion = null;
            string? script = null;
            if (typeName.Equals("text", StringComparison.Ordinal))
            {
                message = "TEXT data type is deprecated, and should be converted to VARCHAR(MAX)";
                suggestion = "Consider altering the column [" + column.Name + "] to VARCHAR(MAX) to avoid using deprecated data types.";
                // The column is named through QualifiedName and the table through
                // QualifiedSchemaAndName, with the table's database selection statement in front
                // of the script.
                script = table.UseDatabaseStatement + $"ALTER TABLE {table.QualifiedSchemaAndName} ALTER COLUMN {column.QualifiedName} VARCHAR(MAX);";
            }
            else if (typeName.Equals("ntext", StringComparison.Ordinal))
            {
                message =  "NTEXT data type is deprecated, and should be converted to NVARCHAR(MAX)";
                suggestion =  "Consider altering the column [" + column.Name + "] to NVARCHAR(MAX) to avoid using deprecated data types.";
                script = table.UseDatabaseStatement + $"ALTER TABLE {table.QualifiedSchemaAndName} ALTER COLUMN {column.QualifiedName} NVARCHAR(MAX);";
            }
            else if (typeName.Equals("image", StringComparison.Ordinal))
            {
                message = "IMAGE data type is deprecated, and should be converted to VARBINARY(MAX)";
                suggestion = "Consider altering the column [" + column.Name + "] to VARBINARY(MAX) to avoid using deprecated data types.";
                script = table.UseDatabaseStatement + $"ALTER TABLE {table.QualifiedSchemaAndName} ALTER COLUMN {column.QualifiedName} VARBINARY(MAX);";
            }
            else
            {
                // Any other type adds nothing and moves on to the next column.
                continue;
            }
            IAdviseReportAction scriptAction = new AdviseReportActionShowSql(
                column, "View Script", script, dialogManagerFactory.Create());
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DEPRECATED_DATA_TYPES)
                .WithSubject(table)
                .IsInfo()
                .WithFinding(message)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()))
                .WithAction(scriptAction);
            report.AddFinding(builder);
            foundAny = true;
        }

        if (!foundAny)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.TABLE_DEPRECATED_DATA_TYPES)
                .WithSubject(table)
                .IsPass()
                .WithFinding("No deprecated column types were found on the table")
                .WithAction(new AdviseReportActionShowProperties(table, dialogManagerFactory.Create()));
            report.AddFinding(builder);
        }
    }
}
