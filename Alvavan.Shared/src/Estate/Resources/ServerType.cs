/*
 * Models SQL Server kinds as a closed set of singletons. The constructor is private, so only the
 * static fields exist, and comparing by reference is exact. Each ONWARDS array lists the kinds
 * from one release upward and leaves out the earlier ones. JSON goes through the converter, which
 * writes Name and maps it back with GetForName.
 */
using System.Text.Json.Serialization;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>
/// The kind of SQL Server a server is (its major version, or Azure). Each kind is one static
/// instance, compared by reference; the static sets say which kinds a check applies to.
/// </summary>
[JsonConverter(typeof(ServerTypeJsonConverter))]
public sealed class ServerType
{
    /// <summary>
    /// These are declared before the arrays that use them. Static fields are initialised in text
    /// order, so an array moved above them would hold nulls.
    /// </summary>
    public static readonly ServerType SqlServerPre2005 = new("SQL Server (pre 2005)");
    public static readonly ServerType SqlServer2005 = new("SQL Server 2005");
    public static readonly ServerType SqlServer2008 = new("SQL Server 2008");
    public static readonly ServerType SqlServer2008R2 = new("SQL Server 2008 R2");
    public static readonly ServerType SqlServer2012 = new("SQL Server 2012");
    public static readonly ServerType SqlServer2014 = new("SQL Server 2014");
    public static readonly ServerType SqlServer2016 = new("SQL Server 2016");
    public static readonly ServerType SqlServer2017 = new("SQL Server 2017");
    public static readonly ServerType SqlServer2019 = new("SQL Server 2019");
    public static readonly ServerType SqlServer2022 = new("SQL Server 2022");
    public static readonly ServerType AzureDb = new("Azure SQL Database");

    /// <summary>
    /// AzureDb is in none of the ONWARDS sets; AZURE_ONLY is the only set that holds it.
    /// </summary>
    public static readonly ServerType[] ONWARDS_FROM_2008 = { SqlServer2008, SqlServer2008R2, SqlServer2012, SqlServer2014, SqlServer2016, SqlServer2017, SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] ONWARDS_FROM_2012 = { SqlServer2012, SqlServer2014, SqlServer2016, SqlServer2017, SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] ONWARDS_FROM_2014 = { SqlServer2014, SqlServer2016, SqlServer2017, SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] ONWARDS_FROM_2016 = { SqlServer2016, SqlServer2017, SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] ONWARDS_FROM_2017 = { SqlServer2017, SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] ONWARDS_FROM_2019 = { SqlServer2019, SqlServer2022 };
    public static readonly ServerType[] AZURE_ONLY = { AzureDb };

    /// <summary>
    /// GetForName searches this list. A kind left out of it could not be found by name or read back
    /// from JSON.
    /// </summary>
    private static readonly ServerType[] All = { SqlServerPre2005, SqlServer2005, SqlServer2008, SqlServer2008R2, SqlServer2012, SqlServer2014, SqlServer2016, SqlServer2017, SqlServer2019, SqlServer2022, AzureDb };

    public string Name { get; }

    private ServerType(string name) => Name = name;

    /// <summary>The kind of that name (exact), or null.</summary>
    public static ServerType? GetForName(string? name) => All.FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// Gives the display name, e.g. "SQL Server 2019". This is the same string the converter
    /// writes.
    /// </summary>
    public override string ToString() => Name;
}
