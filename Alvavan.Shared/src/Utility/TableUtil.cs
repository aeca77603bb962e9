/*
 * Reads a table's columns and its identity column in a single round trip, with a two-statement
 * batch run in the owning database and filtered by the table's object id. The column list fills
 * Columns, and the first identity row, if there is one, fills Identity. A non-null Columns marks
 * the work as done; it is checked under a lock on the table. A failed query leaves Columns null,
 * so a later call tries again.
 */
using System.Data;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using Microsoft.Data.SqlClient;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;

namespace Alvavan.Shared.Utility;

/// <summary>Reads a table's columns and identity column from SQL Server.</summary>
public static class TableUtil
{
    /// <summary>
    /// {0} is the slot filled through DatabaseUtil.InDatabase with the owning database's name.
    /// ORDER BY column_id keeps the columns in their defined order, and the second result set holds
    /// at most one row, as a table has no more than one identity column.
    /// </summary>
    private const string ColumnsSql =
        "SELECT c.name, ty.name AS type_name, c.max_length, c.is_nullable FROM {0}.sys.columns c "
        + "JOIN {0}.sys.types ty ON ty.user_type_id = c.user_type_id WHERE c.object_id = @object_id ORDER BY c.column_id; "
        + "SELECT ic.name, ic.max_length, ic.last_value FROM {0}.sys.identity_columns ic WHERE ic.object_id = @object_id;";

    /// <summary>Reads the columns and the identity column, unless they are read already.</summary>
    public static void EnsureAllTableDataPopulated(ConnectionState connection, Table table, ref string? err)
    {
        lock (table)
        {
            if (table.Columns != null)
                return;

            using var command = new SqlCommand(DatabaseUtil.InDatabase(table.OwningDatabase.Name, ColumnsSql));
            // The object id is sent as a typed parameter, and both statements use it.
            command.Parameters.Add("@object_id", SqlDbType.Int).Value = table.TableId;
            DataSet? result = SqlUtil.ExecuteQuery(command, connection, ref err);
            if (result == null)
                return;

            // max_length is the column's size in bytes as the catalog reports it.
            table.Columns = result.Tables[0].Rows.Cast<DataRow>().Select(row => new TableColumn
            {
                OwningTable = table,
                Name = (string)row["name"],
                Type = (string)row["type_name"],
                MaxLength = Convert.ToInt16(row["max_length"]),
                IsNullable = Convert.ToBoolean(row["is_nullable"]),
            }).ToList();

            // When the table has no identity column the second result set is empty, and Identity
            // is left unchanged.
            if (result.Tables.Count > 1 && result.Tables[1].Rows.Count > 0)
            {
                DataRow identity = result.Tables[1].Rows[0];
                short maxLength = Convert.ToInt16(identity["max_length"]);
                table.Identity = new IdentityColumn
                {
                    Name = (string)identity["name"],
                    MaxLength = maxLength,
                    LastValue = identity.IsNull("last_value") ? null : Box(identity["last_value"], maxLength),
                };
            }
        }
    }

    // The last value in the column's own integer type, as the checks unbox it by its size.
    private static object Box(object value, short maxLength) => maxLength switch
    {
        1 => Convert.ToByte(value),
        2 => Convert.ToInt16(value),
        4 => Convert.ToInt32(value),
        8 => Convert.ToInt64(value),
        _ => value,
    };
}
