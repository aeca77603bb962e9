/*
 * Produces a T-SQL statement that recreates an index on its table from the index's stored
 * metadata. The statement begins with the table's UseDatabaseStatement text. It then defines a
 * primary-key or unique constraint, or a CREATE INDEX for clustered and nonclustered indexes. The
 * bracketed column list, any INCLUDE list, any filter and a WITH clause follow; the WITH clause is
 * built from the index's options and the instance edition. Unsupported index types, disabled
 * indexes and hypothetical indexes throw instead of returning SQL.
 */
using Alvavan.Shared.Estate.Resources;
using System;
using System.Collections.Generic;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Reporting
{
    public static class AdviseReportSqlHelper
    {
        public static string GetCreateSql(Index index, Table table, AdviseReport report)
        {
            string createSql = table.UseDatabaseStatement;

            // Constraint-backed indexes are scripted as ALTER TABLE ... ADD CONSTRAINT, with
            // index.TypeDesc appended after the constraint kind; only plain indexes go through
            // CREATE.
            if (index.IsPrimaryKey)
            {
                createSql = createSql + "ALTER TABLE " + table.QualifiedSchemaAndName;
                createSql = createSql + " ADD CONSTRAINT [" + index.Name + "] PRIMARY KEY " + index.TypeDesc;
            }
            else if (index.IsUniqueConstraint)
            {
                createSql = createSql + "ALTER TABLE " + table.QualifiedSchemaAndName;
                createSql = createSql + " ADD CONSTRAINT [" + index.Name + "] UNIQUE " + index.TypeDesc;
            }
            else
            {
                createSql = createSql + "CREATE ";
                if (index.IsUnique)
                {
                    createSql = createSql + "UNIQUE ";
                }

                // Only clustered and nonclustered types can be scripted here; any other type, such
                // as columnstore, throws.
                if (index.Type == Index.Types.Clustered)
                {
                    createSql = createSql + "CLUSTERED ";
                }
                else if (index.Type == Index.Types.Nonclustered)
                {
                    createSql = createSql + "NONCLUSTERED ";
                }
                else
                {
                    throw new Exception("Unsupported index type " + index.Type);
                }

                createSql = createSql + "INDEX [" + index.Name + "] ON " + table.QualifiedSchemaAndName;
            }

            // Each key column goes on its own tab-indented line in square brackets; columns A and
            // B give ' (\r\n\t[A],\r\n\t[B]\r\n)'.
            createSql = createSql + " (\r\n\t[";
            createSql = createSql + string.Join("],\r\n\t[", index.ColumnNames);
            createSql = createSql + "]\r\n)";

            // Included columns are written only for nonclustered indexes and are left out for
            // other types.
            if (index.IncludedColumns.Count > 0 && index.Type == Index.Types.Nonclustered)
            {
                createSql = createSql + " INCLUDE (\r\n\t[";
                createSql = createSql + string.Join("],\r\n\t[", index.IncludedColumns);
                createSql = createSql + "]\r\n)";
            }

            if (index.HasFilter)
            {
                createSql = createSql + " WHERE " + index.FilterDefinition + "\r\n";
            }

            List<string> options = GetIndexCreateOptions(index, report);
            // GetIndexCreateOptions returns at least four options, so the WITH clause is always
            // written.
            if (options.Count > 0)
            {
                createSql = createSql + " WITH (";
                createSql += string.Join(", ", options);
                createSql = createSql + ")";
            }

            createSql = createSql + ";";
            return createSql;
        }

        /// <summary>
        /// Always emits PAD_INDEX, ALLOW_ROW_LOCKS, ALLOW_PAGE_LOCKS and IGNORE_DUP_KEY. It adds
        /// FILLFACTOR only when the fill factor is above zero, and ONLINE = ON when the edition
        /// text contains Enterprise or Developer Edition. Disabled and hypothetical indexes throw
        /// here, after the list is built, which aborts GetCreateSql.
        /// </summary>
        private static List<string> GetIndexCreateOptions(Index index, AdviseReport report)
        {
            string edition = report.Instance.Edition;
            var options = new List<string>
            {
                index.IsPadded ? "PAD_INDEX = ON" : "PAD_INDEX = OFF",
                index.AllowRowLocks ? "ALLOW_ROW_LOCKS = ON" : "ALLOW_ROW_LOCKS = OFF",
                index.AllowPageLocks ? "ALLOW_PAGE_LOCKS = ON" : "ALLOW_PAGE_LOCKS = OFF"
            };

            if (index.FillFactor > 0)
            {
                options.Add("FILLFACTOR = " + index.FillFactor);
            }

            // A null edition simply leaves ONLINE out.
            if (edition != null)
            {
                if (edition.IndexOf("Enterprise") > -1 || edition.IndexOf("Developer Edition") > -1)
                {
                    options.Add("ONLINE = ON");
                }
            }

            if (index.IgnoreDuplicateKeys)
            {
                options.Add("IGNORE_DUP_KEY = ON");
            }
            else
            {
                options.Add("IGNORE_DUP_KEY = OFF");
            }

            if (index.IsDisabled)
            {
                throw new Exception("Cannot generate SQL script for disabled indexes");
            }

            if (index.IsHypothetical)
            {
                throw new Exception("Cannot generate SQL script for hypothetical indexes");
            }

            return options;
        }
    }

}
