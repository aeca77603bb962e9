using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Alvavan.Shared.Utility.Scripting;

namespace Alvavan.Shared.Utility.IndexNaming;

/// <summary>
/// The index naming policies ("IndexNameDefault1", "IndexNameDefault2", "blank", "custom") and the
/// naming scripts they stand for (see <see cref="SyntaxTreeProgram"/> for the language). A script
/// reads the properties of <see cref="IndexNamingFacts"/> by name; an empty name means the index
/// is not named by the policy.
/// </summary>
public static class IndexNamingPolicy
{
    /// <summary>Text in an expected name that stands for any description the operator chose.</summary>
    private const string DescriptionPlaceholder = "<description>";

    private static readonly Dictionary<string, Func<IndexNamingFacts, object>> Facts = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(IndexNamingFacts.TableName)] = f => f.TableName,
        [nameof(IndexNamingFacts.IsPrimaryKey)] = f => f.IsPrimaryKey,
        [nameof(IndexNamingFacts.IsClusteredIndex)] = f => f.IsClusteredIndex,
        [nameof(IndexNamingFacts.IsColumnstoreIndex)] = f => f.IsColumnstoreIndex,
        [nameof(IndexNamingFacts.IsNonClusteredColumnStoreIndex)] = f => f.IsNonClusteredColumnStoreIndex,
        [nameof(IndexNamingFacts.IsUniqueIndex)] = f => f.IsUniqueIndex,
        [nameof(IndexNamingFacts.IsUniqueConstraint)] = f => f.IsUniqueConstraint,
        [nameof(IndexNamingFacts.IndexedColumns)] = f => f.IndexedColumns,
        [nameof(IndexNamingFacts.IncludedColumns)] = f => f.IncludedColumns,
    };

    private static readonly ConcurrentDictionary<string, SyntaxTreeProgram> Programs = new();

    /// <summary>A prefix for the kind of index, the table, then the key columns.</summary>
    public const string DefaultScript1 =
        "# A prefix for the kind of index, the table, then the key columns.\n" +
        "if IsPrimaryKey then \"PK_\" + TableName\n" +
        "if IsUniqueConstraint then \"UQ_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsColumnstoreIndex then \"CCI_\" + TableName\n" +
        "if IsNonClusteredColumnStoreIndex then \"NCCI_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsClusteredIndex then \"CIX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsUniqueIndex then \"UX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "else \"IX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n";

    /// <summary>As <see cref="DefaultScript1"/>, with a non-clustered index's included columns after "_INC_".</summary>
    public const string DefaultScript2 =
        "# As the first default, with a non-clustered index's included columns after _INC_.\n" +
        "if IsPrimaryKey then \"PK_\" + TableName\n" +
        "if IsUniqueConstraint then \"UQ_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsColumnstoreIndex then \"CCI_\" + TableName\n" +
        "if IsNonClusteredColumnStoreIndex then \"NCCI_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsClusteredIndex then \"CIX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IsUniqueIndex then \"UX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n" +
        "if IncludedColumns then \"IX_\" + TableName + \"_\" + join(IndexedColumns, \"_\") + \"_INC_\" + join(IncludedColumns, \"_\")\n" +
        "else \"IX_\" + TableName + \"_\" + join(IndexedColumns, \"_\")\n";

    /// <summary>No rules: no index gets an expected name, so none is reported as wrongly named.</summary>
    public const string BlankScript = "# No naming convention: no index gets an expected name.\n";

    /// <summary>The script of a policy: the custom script for "custom", null for a policy that is not known.</summary>
    public static string? GetScript(string? policy, string? customScript) => policy switch
    {
        null or "" or "IndexNameDefault1" => DefaultScript1,
        "IndexNameDefault2" => DefaultScript2,
        "blank" => BlankScript,
        "custom" => customScript,
        _ => null,
    };

    public static bool IsKnownPolicy(string? policy) =>
        policy is "IndexNameDefault1" or "IndexNameDefault2" or "blank" or "custom";

    /// <summary>The parsed script, kept so that each script text is parsed once; throws as <see cref="ParseScript"/>.</summary>
    public static SyntaxTreeProgram GetProgram(string script) => Programs.GetOrAdd(script ?? string.Empty, ParseScript);

    /// <summary>Parses a naming script; throws <see cref="FormatException"/> for a script that is not valid.</summary>
    public static SyntaxTreeProgram ParseScript(string script) => SyntaxTreeProgram.Parse(script, Facts.Keys);

    /// <summary>The name the script gives an index with these facts; empty when it gives none.</summary>
    public static string GenerateName(SyntaxTreeProgram program, IndexNamingFacts facts) =>
        program.Run(name => Facts[name](facts));

    /// <summary>
    /// True when <paramref name="currentName"/> is the expected name, where each "&lt;description&gt;"
    /// in the expected name stands for any non-empty text. An empty expected name asks for nothing.
    /// </summary>
    public static bool NameComplies(string? currentName, string? expectedName)
    {
        if (string.IsNullOrEmpty(expectedName)) return true;
        if (currentName is null) return false;
        string pattern = string.Join(".+", expectedName!.Split(new[] { DescriptionPlaceholder }, StringSplitOptions.None).Select(Regex.Escape));
        return Regex.IsMatch(currentName, "^" + pattern + "$", RegexOptions.Singleline);
    }

    /// <summary>Sample indexes on one table, one of each kind, for previewing a script.</summary>
    public static IEnumerable<(string Label, IndexNamingFacts Facts)> SampleIndexes()
    {
        IndexNamingFacts Sample(string[] keys, string[]? included = null) => new()
        {
            TableName = "Orders",
            IndexedColumns = keys.ToList(),
            IncludedColumns = (included ?? Array.Empty<string>()).ToList(),
        };

        var primaryKey = Sample(new[] { "OrderId" });
        primaryKey.IsPrimaryKey = primaryKey.IsClusteredIndex = primaryKey.IsUniqueIndex = true;
        yield return ("Primary key", primaryKey);
        var clustered = Sample(new[] { "OrderDate" });
        clustered.IsClusteredIndex = true;
        yield return ("Clustered index", clustered);
        var uniqueConstraint = Sample(new[] { "OrderNumber" });
        uniqueConstraint.IsUniqueConstraint = uniqueConstraint.IsUniqueIndex = true;
        yield return ("Unique constraint", uniqueConstraint);
        var unique = Sample(new[] { "CustomerId", "OrderNumber" });
        unique.IsUniqueIndex = true;
        yield return ("Unique index", unique);
        yield return ("Non-clustered index", Sample(new[] { "CustomerId", "OrderDate" }));
        yield return ("Non-clustered index with included columns", Sample(new[] { "CustomerId" }, new[] { "TotalDue", "Status" }));
        var columnstore = Sample(Array.Empty<string>());
        columnstore.IsColumnstoreIndex = true;
        yield return ("Clustered columnstore index", columnstore);
        var nonClusteredColumnstore = Sample(new[] { "OrderDate", "TotalDue" });
        nonClusteredColumnstore.IsNonClusteredColumnStoreIndex = true;
        yield return ("Non-clustered columnstore index", nonClusteredColumnstore);
    }
}
