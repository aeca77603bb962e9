// Stand-in for a SQL Server instance (not SQL Server): the fixture one stand-in instance answers from.
// A fixture is a JSON file: { "server": "NAME", "version": "16.0.4135", "rules": [ rule, ... ] } where a rule is
// { "sql": "regex on the SQL text", "database": "db", "params": { "@p": "value" }, "delayMs": 0,
//   "results": [ { "columns": [ "name nvarchar", "id int", "size decimal(18,2)" ], "rows": [ [ "a", 1, 2.5 ] ] } ],
//   "error": { "number": 229, "class": 14, "message": "..." } }.
// The first rule whose pattern matches (and whose database and parameters match, where given) answers.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer;

public sealed class Fixture
{
    public string ServerName { get; init; } = "STANDIN";
    public Version Version { get; init; } = new(16, 0, 1000);
    public IReadOnlyList<Rule> Rules { get; init; } = [];

    public static Fixture Load(string path) => Parse(File.ReadAllText(path));

    public static Fixture Parse(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        return new Fixture
        {
            ServerName = root.TryGetProperty("server", out var s) ? s.GetString()! : "STANDIN",
            Version = root.TryGetProperty("version", out var v) ? Version.Parse(v.GetString()!) : new Version(16, 0, 1000),
            Rules = root.GetProperty("rules").EnumerateArray().Select(Rule.Parse).ToList(),
        };
    }

    public Rule? Match(string sql, string database, IReadOnlyDictionary<string, object?> parameters)
        => Rules.FirstOrDefault(r => r.Matches(sql, database, parameters));
}

public sealed class Rule
{
    public required Regex Pattern { get; init; }
    public string? Database { get; init; }
    public IReadOnlyDictionary<string, string?> Parameters { get; init; } = new Dictionary<string, string?>();
    public int DelayMs { get; init; }
    public ErrorAnswer? Error { get; init; }
    public IReadOnlyList<ResultSet> Results { get; init; } = [];

    internal static Rule Parse(JsonElement e) => new()
    {
        Pattern = new Regex(e.GetProperty("sql").GetString()!, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant),
        Database = e.TryGetProperty("database", out var d) ? d.GetString() : null,
        Parameters = e.TryGetProperty("params", out var p)
            ? p.EnumerateObject().ToDictionary(x => x.Name.TrimStart('@'), x => x.Value.ValueKind == JsonValueKind.Null ? null : x.Value.ToString(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string?>(),
        DelayMs = e.TryGetProperty("delayMs", out var ms) ? ms.GetInt32() : 0,
        Error = e.TryGetProperty("error", out var err)
            ? new ErrorAnswer(err.GetProperty("number").GetInt32(), err.TryGetProperty("class", out var c) ? c.GetByte() : (byte)16, err.GetProperty("message").GetString()!)
            : null,
        Results = e.TryGetProperty("results", out var r) ? r.EnumerateArray().Select(ResultSet.Parse).ToList() : [],
    };

    public bool Matches(string sql, string database, IReadOnlyDictionary<string, object?> parameters)
        => Pattern.IsMatch(sql)
           && (Database == null || string.Equals(Database, database, StringComparison.OrdinalIgnoreCase))
           && Parameters.All(p => parameters.TryGetValue(p.Key, out var v) && p.Value == (v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture)));
}

public sealed record ErrorAnswer(int Number, byte Class, string Message);

public sealed class ResultSet
{
    public required IReadOnlyList<Column> Columns { get; init; }
    public required IReadOnlyList<object?[]> Rows { get; init; }

    internal static ResultSet Parse(JsonElement e)
    {
        var columns = e.GetProperty("columns").EnumerateArray().Select(c => Column.Parse(c.GetString()!)).ToList();
        var rows = e.TryGetProperty("rows", out var r)
            ? r.EnumerateArray().Select(row => row.EnumerateArray().Select((v, i) => columns[i].Convert(v)).ToArray()).ToList()
            : [];
        return new ResultSet { Columns = columns, Rows = rows };
    }
}

/// <summary>A result column: "name type", type one of int, bigint, smallint, tinyint, bit, float, decimal(p,s),
/// nvarchar[(n|max)], varbinary[(n|max)], datetime2, uniqueidentifier.</summary>
public sealed class Column
{
    private static readonly Regex Spec = new(@"^(?<name>.*?)\s*\b(?<type>[a-z0-9]+)\s*(\(\s*(?<a>\w+)\s*(,\s*(?<b>\d+)\s*)?\))?$", RegexOptions.IgnoreCase);

    public required string Name { get; init; }
    public required string Type { get; init; }
    public byte Precision { get; init; }
    public byte Scale { get; init; }
    /// <summary>Characters (nvarchar) or bytes (varbinary); -1 for max, 0 when the rows decide.</summary>
    public int Length { get; init; }

    public static Column Parse(string spec)
    {
        var m = Spec.Match(spec.Trim());
        if (!m.Success) throw new FormatException($"column '{spec}' is not 'name type'");
        var type = m.Groups["type"].Value.ToLowerInvariant();
        var a = m.Groups["a"].Value;
        if (type == "numeric") type = "decimal";
        // Only these eleven types are served, and numeric is folded into decimal. Any other SQL
        // Server type, such as varchar, date or money, makes the fixture fail to load.
        if (type is not ("int" or "bigint" or "smallint" or "tinyint" or "bit" or "float" or "decimal" or "nvarchar" or "varbinary" or "datetime2" or "uniqueidentifier"))
            throw new FormatException($"column '{spec}': type {type} is not served by the stand-in");
        return new Column
        {
            Name = m.Groups["name"].Value,
            Type = type,
            Precision = type == "decimal" ? (a.Length > 0 ? byte.Parse(a) : (byte)18) : (byte)0,
            Scale = type == "decimal" ? (m.Groups["b"].Success ? byte.Parse(m.Groups["b"].Value) : (byte)(a.Length > 0 ? 0 : 2)) : (byte)0,
            Length = a.Length == 0 ? 0 : a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a),
        };
    }

    public object? Convert(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Null) return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        return Type switch
        {
            "int" or "bigint" or "smallint" or "tinyint" => long.Parse(text, CultureInfo.InvariantCulture),
            "bit" => v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && text != "0" && !text.Equals("false", StringComparison.OrdinalIgnoreCase)),
            "float" => double.Parse(text, CultureInfo.InvariantCulture),
            "decimal" => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            "varbinary" => System.Convert.FromHexString(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text),
            "datetime2" => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            "uniqueidentifier" => Guid.Parse(text),
            _ => text,
        };
    }
}
