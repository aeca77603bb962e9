using System.Text.Json;
using System.Text.Json.Serialization;
using Alvavan.Shared.Utility.IndexNaming;
using Alvavan.Shared.Utility.Scripting;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A tenant's index naming convention, read from its tenant settings and turned into the facts the convention is
/// written over for each index the platform looks at.
/// </summary>
public sealed record IndexNamingSettings
{
    public const string SettingsKey = "indexNaming";

    /// <summary>
    /// SQL Server allows 128 characters for an identifier.
    /// </summary>
    private const int MaxIdentifierLength = 128;

    /// <summary>
    /// The policy a tenant is held on until one is chosen for it.
    /// </summary>
    public static IndexNamingSettings Default { get; } = new();

    /// <summary>The checks whose results depend on the naming policy.</summary>
    public static IReadOnlyList<string> DependentCheckTypeNames { get; } =
    [
        "db.mssql.wrongly_named_index",
        "db.mssql.table_suggested_indexes",
        "db.mssql.overlapping_indexes",
    ];

    /// <summary>
    /// The key of the policy set in the tenant's settings.
    ///
    /// A known policy, or <c>custom</c> with <see cref="CustomScript"/> set. Anything else is refused in
    /// <see cref="FromTenantSettingsJson"/> rather than quietly read back as the default, which would disable the
    /// naming check on the strength of a typo.
    /// </summary>
    [JsonPropertyName("policy")]
    public string Policy { get; init; } = "IndexNameDefault1";

    /// <summary>
    /// The text of a custom policy, used when <see cref="Policy"/> is <c>"custom"</c>.
    /// </summary>
    [JsonPropertyName("customScript")]
    public string? CustomScript { get; init; }

    /// <summary>The DSL the policy compiles to — the policy's own tokens, or <see cref="CustomScript"/>.</summary>
    public string Script => IndexNamingPolicy.GetScript(Policy, CustomScript);

    /// <summary>
    /// Reads the naming policy out of a tenant's settings JSON.
    /// </summary>
    public static IndexNamingSettings FromTenantSettingsJson(string? tenantSettingsJson)
    {
        // Blank or missing settings mean no tenant choice yet, so the default policy applies.
        if (string.IsNullOrWhiteSpace(tenantSettingsJson))
        {
            return Default;
        }

        IndexNamingSettings? settings;
        try
        {
            using JsonDocument document = JsonDocument.Parse(tenantSettingsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(SettingsKey, out JsonElement element)
                || element.ValueKind == JsonValueKind.Null)
            {
                return Default;
            }

            // A JSON null value for the key returns Default above, but Deserialize can still yield
            // null, handled below.
            settings = element.Deserialize<IndexNamingSettings>();
        }
        catch (JsonException exception)
        {
            // Only malformed JSON is wrapped; an absent or null key is not an error and yields the
            // default.
            throw new InvalidOperationException("The tenant's index naming policy could not be read.", exception);
        }

        if (settings is null)
        {
            return Default;
        }

        // A known policy is required, so a misspelt key fails loudly rather than silently applying
        // the default.
        if (!IndexNamingPolicy.IsKnownPolicy(settings.Policy))
        {
            throw new InvalidOperationException(
                $"The tenant's index naming policy '{settings.Policy}' is not one this platform knows.");
        }

        // Custom needs a non-blank script; Script would otherwise have nothing to compile.
        if (settings.Policy == "custom" && string.IsNullOrWhiteSpace(settings.CustomScript))
        {
            throw new InvalidOperationException(
                "The tenant's index naming policy is set to custom but no custom policy is stored.");
        }

        return settings;
    }

    /// <summary>
    /// The tenant-settings JSON for this policy, shaped as the server-settings machinery expects.
    /// </summary>
    public string ToTenantSettingsJson() => JsonSerializer.Serialize(
        new System.Collections.Generic.Dictionary<string, IndexNamingSettings> { [SettingsKey] = this });

    /// <summary>
    /// The facts a policy is written over, taken from the observation the platform already makes of an index.
    /// </summary>
    public static IndexNamingFacts FactsFor(IResourceNode index, string tableName, int typeId) => new()
    {
        TableName = tableName,
        IsPrimaryKey = index.GetBool("db.mssql.database.table.index.is_primary_key") == true,
        IsClusteredIndex = typeId == 1,
        IsColumnstoreIndex = typeId == 5,
        IsNonClusteredColumnStoreIndex = typeId == 6,
        IsUniqueIndex = index.GetBool("db.mssql.database.table.index.is_unique") == true,
        IsUniqueConstraint = index.GetBool("db.mssql.database.table.index.is_unique_constraint") == true,
        IndexedColumns = IndexColumns.Parse(
            index.GetAttribute("db.mssql.database.table.index.key_columns")).ToList(),
        IncludedColumns = IndexColumns.Parse(
            index.GetAttribute("db.mssql.database.table.index.included_columns")).ToList(),
    };

    /// <summary>The name one index should carry under this policy.</summary>
    public string NameFor(IndexNamingFacts facts) =>
        IndexNamingPolicy.GenerateName(IndexNamingPolicy.GetProgram(Script), facts);

    /// <summary>
    /// The name one index *should* carry, for the result text that points at it — or <c>null</c> where the policy
    /// generates no name for it. Names longer than SQL Server allows are cut to the identifier limit.
    /// </summary>
    public string? ProposedIndexName(
        string tableName,
        IEnumerable<string> keyColumns,
        IEnumerable<string> includedColumns)
    {
        // Only table and columns are set, so every other fact keeps its default: the name is
        // proposed as for a plain non-unique non-clustered index.
        string? name = NameFor(new IndexNamingFacts
        {
            TableName = tableName,
            IndexedColumns = keyColumns.ToList(),
            IncludedColumns = includedColumns.ToList(),
        });
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Truncation keeps the first 128 characters, so two long names sharing that prefix become
        // identical.
        return name.Length <= MaxIdentifierLength ? name : name[..MaxIdentifierLength];
    }
}
