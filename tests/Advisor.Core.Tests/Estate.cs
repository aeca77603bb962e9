/*
 * Builds a small in-memory server, instance, database and table that the other tests share. It
 * also provides a dialog factory that records, as text lines, what report actions ask the host to
 * show.
 */
using Advisor.Core.Reporting;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;
using Microsoft.Data.SqlClient;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

/// <summary>A small estate built in memory, as the loaders would fill it: one instance, one database, one table.</summary>
internal sealed class Estate
{
    /// <summary>
    /// The server's Name "prod" is what the recorded SQL dialog line shows after "on".
    /// </summary>
    public readonly Server Server = new("prod") { ServerName = "prod.local", ServerType = ServerType.SqlServer2019 };
    public readonly Instance Instance;
    public readonly Database Database;
    public readonly Table Table;

    public Estate(string edition = "Enterprise Edition (64-bit)")
    {
        // The edition is a parameter so that a test can pass Standard Edition, whose index create
        // script carries no ONLINE option.
        Instance = new Instance(Server, new ConnectionState("Server=127.0.0.1", new SqlConnection("Server=127.0.0.1")))
        {
            Edition = edition,
            ProductVersion = "15.0.4345.5",
        };
        // Files and Tables start as empty lists rather than null, so the Tables! below and later
        // additions can use them directly.
        Database = new Database("Sales") { Server = Server, Files = [], Tables = [] };
        Instance.Databases.Add(Database);
        // Indexes starts empty so that AddIndex can append to it.
        Table = new Table(Database, "dbo", "Orders") { TableId = 101, Indexes = [] };
        Database.Tables!.Add(Table);
    }

    public Index AddIndex(string name, Index.Types type, string[] keys, params string[] included)
    {
        // TypeDesc is the enum name, and the included names are copied into a new list; key
        // columns are then added one IndexedColumn per name in the given order, and key-prefix
        // checks depend on that order.
        var index = new Index(Table) { Name = name, Type = type, TypeDesc = type.ToString(), IncludedColumns = [.. included] };
        index.Columns.AddRange(keys.Select(k => new IndexedColumn { Name = k }));
        Table.Indexes!.Add(index);
        return index;
    }
}

/// <summary>Records what the report actions ask the host's dialogs to show.</summary>
internal sealed class RecordingDialogs : IDialogManagerFactory, IDialogManager
{
    /// <summary>
    /// One line per dialog call, so a test can assert both the content and the order in which the
    /// actions ran.
    /// </summary>
    public readonly List<string> Shown = [];

    /// <summary>
    /// Create returns this same object, so every action built from it records into the one Shown
    /// list.
    /// </summary>
    public IDialogManager Create() => this;
    public void ShowPropertiesDialog(IDatabaseObject dbObject) => Shown.Add("properties " + dbObject.GetDesc(null));
    public void ShowCompareDialog(string text, List<Index> indexes, List<string> titles) =>
        Shown.Add(text + ": " + string.Join(", ", indexes.Zip(titles, (i, t) => t + "=" + i.Name)));
    public void ShowSqlDialog(string sql, string title, Server server) => Shown.Add(title + " on " + server.Name + ": " + sql);
    public void ShowError(string errorMessage) => Shown.Add("error " + errorMessage);
}
