/*
 * A table column that names itself relative to a selected object and reaches its server through
 * its owning table, if it has one.
 */
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>A column of a table; MaxLength -1 means a (MAX) type.</summary>
public class TableColumn : IDatabaseObject, IServerObject
{
    public Table? OwningTable { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public short MaxLength { get; set; }
    public bool IsNullable { get; set; }

    /// <summary>The bracketed name, e.g. [Column].</summary>
    public string QualifiedName => "[" + Name.Replace("]", "]]") + "]";

    /// <summary>
    /// With no owning table, or when the selected object is that table, this gives the bare name;
    /// otherwise the table's description is prefixed, e.g. [Sales].[dbo].[Orders].[Col] when
    /// selected is null.
    /// </summary>
    public string GetDesc(IDatabaseObject? selected) =>
        selected == OwningTable || OwningTable == null ? Name : OwningTable.GetDesc(selected) + "." + QualifiedName;

    public string GetTypeDesc() => "Column";

    /// <summary>
    /// Null when the column has no owning table.
    /// </summary>
    public Server? GetServer() => OwningTable?.GetServer();
}
