using Alvavan.Shared.Utility.Scripting;
using Alvavan.Shared.Utility.IndexNaming;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Returns an informational result for every index whose name deviates from the mandated
/// naming convention.
///
/// <para>
/// The expected name comes from the naming rule in the check type's tenant settings,
/// evaluated here against the index's metrics. A rule that generates no name emits no finding.
/// </para>
/// </summary>
public sealed class WronglyNamedIndexCheck : IAdvancedCheck
{
    /// <summary>
    /// Gets the check type handled by this implementation.
    /// </summary>
    public string CheckTypeName => "db.mssql.wrongly_named_index";

    /// <summary>
    /// Returns informational results for misnamed indexes on the given table.
    /// </summary>
    /// <param name="checkType">The loaded check type.</param>
    /// <param name="serverResource">The parent server resource.</param>
    /// <param name="targetResource">The table resource being evaluated.</param>
    /// <returns>The generated results.</returns>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        List<CheckResult> results = [];

        string tableName = targetResource.Name;

        // The naming program is built once per run and shared by every index on the table.
        SyntaxTreeProgram program = IndexNamingPolicy.GetProgram(
            IndexNamingSettings.FromTenantSettingsJson(checkType.TenantSettingsJson).Script);

        // ToList takes a snapshot of the children before the loop walks them.
        foreach (IResourceNode index in targetResource.ChildrenOfType("db.mssql.database.table.index").ToList())
        {
            // 0 = HEAP. Heaps carry no name and their name is never flagged.
            int? typeId = index.GetInt("db.mssql.database.table.index.type_id");

            // An index with no type id is skipped just like a heap, so missing metadata never
            // produces a rename.
            if (typeId is null || typeId.Value == 0)
            {
                continue;
            }

            // Disabled indexes cannot be renamed, and hypothetical and suggested indexes
            // are system-managed: the engine generates their names.
            if (index.GetBool("db.mssql.database.table.index.is_disabled") == true
                || index.GetBool("db.mssql.database.table.index.is_hypothetical") == true
                || index.GetBool("db.mssql.database.table.index.is_suggested") == true)
            {
                continue;
            }

            string currentName = index.Name;
            // The table name and type id are passed in along with the index, so the rule can make
            // names that depend on them.
            string expectedName = IndexNamingPolicy.GenerateName(
                program,
                IndexNamingSettings.FactsFor(index, tableName, typeId.Value));

            // An empty generated name means the rule has nothing to say about this index.
            if (string.IsNullOrEmpty(expectedName) || IndexNamingPolicy.NameComplies(currentName, expectedName))
            {
                continue;
            }

            CheckResult result = new(checkType)
            {
                ResourceId = index.ResourceId,
                ResourceName = index.Name,
                ObjectIdentifier = index.FullPath,
                Severity = 8,
                Inactive = false,
                Foreground = System.Drawing.Color.White,
                Background = System.Drawing.Color.FromArgb(99, 192, 223),
            };

            result.AddOutputText($"Index [{currentName}] does not follow the naming convention.");
            result.AddFinding($"Current name: [{currentName}]");
            result.AddFinding($"Expected name: [{expectedName}]");
            result.AddFinding("Consistent index naming makes maintenance and troubleshooting easier.");

            result.OutputTooltip = $"Current: [{currentName}]\r\nExpected: [{expectedName}]";

            // Emitted only when the generated name is concrete. A name still containing
            // the per-index description placeholder is one the operator must finish, and a
            // literal placeholder must not be emitted as SQL.
            if (!expectedName.Contains("<description>", StringComparison.Ordinal))
            {
                // Without a script the finding still gets reported; it just offers no rename for
                // the operator to run.
                result.Script = AdvancedSqlContext.RenameIndex(index, expectedName);
            }

            results.Add(result);
        }

        return results;
    }
}
