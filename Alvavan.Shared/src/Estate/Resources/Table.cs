using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>
/// A user table. Name, schema, size and row count come with the database; columns and identity
/// with <see cref="Utility.TableUtil.EnsureAllTableDataPopulated"/>, indexes with
/// <see cref="Utility.IndexUtil.GetIndexes"/>.
/// </summary>
public class Table : ResourceBase, IDatabaseObject, IServerObject
{
    public Table(Database owningDatabase, string schemaName, string name)
    {
        OwningDatabase = owningDatabase;
        SchemaName = schemaName;
        Name = name;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.Table;

    public Database OwningDatabase { get; }
    public string SchemaName { get; }
    public int TableId { get; set; }
    public long? RowCount { get; set; }
    public long SizeBytes { get; set; }
    public DateTime CreationDate { get; set; }

    public List<TableColumn>? Columns { get; set; }
    public IdentityColumn? Identity { get; set; }
    public List<Index>? Indexes { get; set; }
    public List<Index>? SuggestedIndexes { get; set; }

    /// <summary>e.g. [dbo].[Orders]</summary>
    public string QualifiedSchemaAndName => Bracket(SchemaName) + "." + Bracket(Name);

    /// <summary>e.g. "USE [Sales];\r\n", put before the scripts made for this table.</summary>
    public string UseDatabaseStatement => "USE " + Bracket(OwningDatabase.Name) + ";\r\n";

    /// <summary>e.g. [Sales].[dbo].[Orders]</summary>
    public string GetFullDesc() => Bracket(OwningDatabase.Name) + "." + QualifiedSchemaAndName;

    public override string GetResourceName() => SchemaName + "." + Name;

    public string GetDesc(IDatabaseObject? selected) => selected == OwningDatabase ? QualifiedSchemaAndName : GetFullDesc();

    public string GetTypeDesc() => "Table";

    public Server? GetServer() => OwningDatabase.GetServer();

    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";
}
