using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects indexes whose key columns are a <i>left-prefix</i> of another index's key
/// columns - the wider index can service any query the narrower one serves, so the
/// narrower one is redundant.
/// </summary>
/// <remarks>
/// When the wider index does not already carry the narrower index's included columns, the
/// indexes are proposed for consolidation into one instead of a plain drop.
/// </remarks>
public sealed class OverlappingIndexCheck : IAdvancedCheck
{
    // -----------------------------------------------------------------------
    // Private types
    // -----------------------------------------------------------------------

    /// <summary>
    /// A candidate index together with the set of columns it currently carries. Before any
    /// merge the list is the index's own keys and includes; once the index has absorbed
    /// others it also holds every include they brought along.
    /// </summary>
    private sealed class Entry
    {
        // Maintained separately from [Columns], which grows as keepers absorb
        // includes - a property computed from the list would stop meaning "the
        // index's own columns".
        private readonly int _ownColumnCount;

        public Entry(IndexRedundancy.IndexFacts facts)
        {
            Facts = facts;
            // The count is taken before any absorb, so AddedIncludes can skip exactly the index's
            // own columns later. This relies on ColumnCount matching the length of AllColumns.
            this._ownColumnCount = facts.ColumnCount;
            Replaces = new List<IndexRedundancy.IndexFacts>();
            Available = true;
            Columns = facts.AllColumns.ToList();
        }

        public IndexRedundancy.IndexFacts Facts { get; }

        /// <summary>The indexes this one has taken over, empty until the first merge.</summary>
        public List<IndexRedundancy.IndexFacts> Replaces { get; }

        /// <summary>
        /// <see langword="false"/> once this index has been dropped or folded into another,
        /// so it is no longer offered as the wider side of a pair.
        /// </summary>
        public bool Available { get; set; }

        /// <summary><see langword="true"/> once at least one index has been absorbed here.</summary>
        public bool IsProposal => this.Replaces.Count > 0;

        /// <summary>
        /// The columns the candidate has to carry once the absorbed indexes are taken into
        /// account: its own keys, plus every include any absorbed index brought along.
        /// </summary>
        public List<string> Columns { get; }

        /// <summary>The include members this candidate did not carry before being absorbed.</summary>
        public IEnumerable<string> AddedIncludes => this.Columns.Skip(this._ownColumnCount);

        /// <summary>
        /// Absorbs <paramref name="superseded"/>, adding its included columns that are not
        /// already carried by this candidate.
        /// </summary>
        /// <remarks>
        /// Only the <i>includes</i> are folded up; the superseded index's <i>keys</i> are a
        /// prefix of the candidate's keys already.
        /// </remarks>
        public void Absorb(in IndexRedundancy.IndexFacts superseded)
        {
            // On the first absorb the candidate lists itself, so Replaces holds the keeper plus
            // every absorbed index. From then on it always has at least two entries.
            if (!IsProposal)
            {
                // Because the keeper is in Replaces, the merge script also drops it once the
                // consolidated index has been created.
                Replaces.Add(Facts);
            }

            this.Replaces.Add(superseded);

            foreach (string include in superseded.Includes)
            {
                // The duplicate test ignores case and only ever appends. Own columns therefore
                // stay at the front, in order, which AddedIncludes depends on.
                if (!this.Columns.Contains(include, StringComparer.OrdinalIgnoreCase))
                {
                    this.Columns.Add(include);
                }
            }
        }
    }

    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    public string CheckTypeName => "db.mssql.overlapping_indexes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        List<IndexRedundancy.IndexFacts> indexes = IndexRedundancy.Candidates(targetResource);

        // With fewer than two indexes there is no pair to compare.
        if (indexes.Count < 2)
        {
            return results;
        }

        var entries = indexes
            .Select(f => new Entry(f))
            .ToList();

        // Entries are visited in the order Candidates returns them. An index marked unavailable
        // earlier in the loop can no longer be chosen as the wider side, so the results depend on
        // that order.
        foreach (var entry in entries)
        {
            var narrower = entry.Facts;

            // A key-enforcing index, or one that can never be dropped, is not a cleanup
            // candidate as the narrower side.
            if (IndexRedundancy.CanNeverBeDropped(in narrower) || IndexRedundancy.EnforcesAConstraint(in narrower))
            {
                // Constraint or undroppable indexes can still serve as the wider side for others.
                // They are only skipped as the narrower side.
                continue;
            }

            // Only indexes still available are candidates as the wider side.
            var superset = entries
                .Where(e => e.Available)
                .Where(e => e != entry)
                .Where(e => e.Facts.Keys.Length > narrower.Keys.Length)
                .Where(e => IndexColumns.IsLeftPrefix(narrower.Keys, e.Facts.Keys))

                // A key-to-key-only match is not enough. Another index's key can occupy the
                // same column positions without the two indexes surfacing the same data.
                .Where(e => IndexRedundancy.Comparable(in narrower, e.Facts))
                .ToList();

            // With no wider index that has the same leading keys, this index is not reported at
            // all.
            if (superset.Count == 0)
            {
                continue;
            }

            // Does any index already cover this narrow index's includes, counting what it
            // has absorbed? If so the narrow one is simply redundant and can be dropped as-is.
            var covering = superset
                .Where(e => IndexRedundancy.CoversColumns(e.Facts.IsClustered, e.Columns, narrower.Includes))
                .ToList();

            if (covering.Count > 0)
            {
                // If several wider indexes cover it, only the preferred one is named. The other
                // matches are ignored.
                var keeper = Best(covering);

                // The flag is cleared before the absorb, so no later index can pick this one as
                // its wider side.
                entry.Available = false;

                // A proposal carries every index it has absorbed, so the dropped index joins it.
                if (keeper.IsProposal)
                {
                    // No separate drop result is produced here. The drop appears in the proposal's
                    // script instead.
                    keeper.Absorb(in narrower);
                }
                else
                {
                    // A plain drop result is produced only when the keeper has absorbed nothing so
                    // far.
                    results.Add(BuildDropResult(checkType, keeper, in narrower));
                }
            }
            else
            {
                // Nothing covers it yet. Fold this index's includes into the widest droppable
                // candidate, which then becomes a consolidation proposal.
                var targets = superset
                    .Where(e => !IndexRedundancy.CanNeverBeDropped(e.Facts) && !IndexRedundancy.EnforcesAConstraint(e.Facts))
                    .ToList();

                if (targets.Count == 0)
                {
                    continue;
                }

                entry.Available = false;
                // "Widest" counts absorbed includes as well as keys. Successive folds therefore
                // tend to pile onto the same candidate.
                WidestTarget(targets).Absorb(in narrower);
            }
        }

        // Proposals are built after the loop, so each one reflects every index it absorbed.
        foreach (var proposal in entries.Where(e => e.IsProposal))
        {
            results.Add(BuildMergeResult(checkType, serverResource, targetResource, proposal));
        }

        return results;
    }

    // -----------------------------------------------------------------------
    // Result building
    // -----------------------------------------------------------------------

    /// <summary>The first candidate in keeper preference order.</summary>
    private static Entry Best(List<Entry> options)
        => IndexRedundancy.ByKeeperPreference(options, o => o.Facts).First();

    /// <summary>Widest first, then lowest index id.</summary>
    private static Entry WidestTarget(List<Entry> options)
        => options
            .OrderByDescending(e => e.Columns.Count)
            .ThenBy(e => e.Facts.IndexId)
            .First();

    private static CheckResult BuildDropResult(
        CheckType checkType,
        Entry keeper,
        in IndexRedundancy.IndexFacts dropped)
    {
        var result = new CheckResult(checkType)
        {
            ResourceId = dropped.Node.ResourceId,
            ResourceName = dropped.Name,
            ObjectIdentifier = dropped.Node.FullPath,
            Severity = 16,
            Inactive = false,
            Foreground = Color.White,
            Background = ColorTranslator.FromHtml("#F0541E")
        };

        result.AddOutputText($"Overlaps with [{keeper.Facts.Name}].");

        result.AddFinding($"This index: [{dropped.Name}] — keys: {string.Join(", ", dropped.KeysWithDirection)}");

        result.AddFinding($"Overlaps with: [{keeper.Facts.Name}] — keys: {string.Join(", ", keeper.Facts.KeysWithDirection)}");

        result.AddFinding("The shorter index's key columns are a left-prefix of the longer index.");

        result.AddFinding("The longer index can satisfy all queries that use this shorter index.");

        if (keeper.Facts.IsClustered)
        {
            result.AddFinding(
                $"[{keeper.Facts.Name}] is the clustered index, so its rows already carry every column " +
                "this index included — nothing covered here is lost.");
        }
        else if (dropped.Includes.Length > 0)
        {
            result.AddFinding(
                $"[{keeper.Facts.Name}] already carries this index's included columns " +
                $"({string.Join(", ", dropped.Includes)}), so no covering is lost.");
        }

        // A null result means no size data, and the space finding is then omitted.
        string? sizing = IndexSpace.ReclaimableFinding(dropped.Node);

        if (sizing is not null)
        {
            result.AddFinding(sizing);
        }

        result.OutputTooltip =
            $"Index: [{dropped.Name}] ({string.Join(", ", dropped.KeysWithDirection)})\r\n" +
            $"Overlaps: [{keeper.Facts.Name}] ({string.Join(", ", keeper.Facts.KeysWithDirection)})\r\n\r\n" +
            "The wider index covers this one, so it can be dropped.";

        // The script only drops the narrower index; the keeper is left untouched.
        result.Script = AdvancedSqlContext.DropIndex(dropped.Node);

        // "Keep"/"Drop" are this check's cell vocabulary throughout.
        var comparison = IndexComparison.Build(keeper.Facts.Node, "Keep");
        // Only the two indexes involved are compared.
        var targetInfo = IndexComparison.Build(dropped.Node, "Drop");

        result.Actions.Add(IndexComparison.Action("Compare Indexes", comparison, targetInfo));

        return result;
    }

    private static CheckResult BuildMergeResult(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode table,
        Entry proposal)
    {
        var merged = proposal.Facts;
        var narrower = proposal.Replaces;
        var tableName = AdvancedSqlContext.GetTableName(table);

        // The tenant's naming setting wins; otherwise a generated name is used.
        string mergedName = IndexNamingSettings.FromTenantSettingsJson(checkType.TenantSettingsJson)
                                               .ProposedIndexName(tableName, merged.Keys, merged.Includes)
                            ?? IndexComparison.GenerateIndexName("IX_", tableName, merged.Keys, namedColumns: 2);

        var result = new CheckResult(checkType)
        {
            ResourceId = merged.Node.ResourceId,
            ResourceName = merged.Name,
            ObjectIdentifier = merged.Node.FullPath,
            Severity = 16,
            Inactive = false,
            Foreground = Color.White,
            Background = ColorTranslator.FromHtml("#F0541E")
        };

        // This list also names the proposal's own index, since it is the first entry in Replaces.
        string narrowNames = string.Join(", ", narrower.Select(f => $"[{f.Name}]"));

        var addedIncludes = proposal.AddedIncludes.ToList();

        // Everything carried except the keys becomes the include list. Example: keys (A,B) with
        // own include C and an absorbed include D give addedKeys [C,D] but addedIncludes [D].
        var addedKeys = proposal.Columns.Except(merged.Keys, StringComparer.OrdinalIgnoreCase).ToList();

        result.AddOutputText($"Overlapping indexes {narrowNames} can be consolidated into one.");

        foreach (var existing in narrower)
        {
            string include = existing.Includes.Length > 0
                ? $" include: {string.Join(", ", existing.Includes)}"
                : "";

            result.AddFinding($"[{existing.Name}] — keys: {string.Join(", ", existing.KeysWithDirection)}{include}");
        }

        result.AddFinding(
            "These indexes overlap on their leading key columns, but the wider one does not carry " +
            "everything the narrower one included — so dropping the narrower one on its own would " +
            "turn covered queries into key lookups.");

        if (addedIncludes.Count > 0)
        {
            result.AddFinding(
                $"Consolidating adds {string.Join(", ", addedIncludes)} to the wider index, " +
                "which then covers every query all of these serve.");
        }

        result.AddFinding(
            $"Proposed index: [{mergedName}] — keys: {string.Join(", ", merged.KeysWithDirection)}, " +
            $"include: {string.Join(", ", addedKeys)}");

        result.AddFinding(
            "The script creates the consolidated index before dropping the originals, " +
            "so the table is never left without the coverage.");

        // Indexes without a reserved-size figure add nothing to the sum. A total of 0 suppresses
        // the finding.
        long narrowerSpace = narrower.Select(f => IndexSpace.ReservedBytes(f.Node)).Where(b => b.HasValue).Sum(b => b!.Value);

        if (narrowerSpace > 0)
        {
            result.AddFinding(
                $"Space freed by the indexes being replaced: {IndexSpace.Format(narrowerSpace)} reserved " +
                $"(the consolidated index will reclaim some of it).");
        }

        result.OutputTooltip =
            $"Consolidate {narrowNames}\r\n" +
            $"Into: [{mergedName}] ({string.Join(", ", merged.KeysWithDirection)})\r\n\r\n" +
            "Creates the merged index, then drops the originals.";

        string script =
            IndexComparison.CreateMergedIndexScript(serverResource, table, in merged, addedKeys, mergedName);

        // Every replaced index is a plain drop appended after the create.
        foreach (var existing in narrower)
        {
            // The drops follow the create, so coverage is never removed before its replacement
            // exists.
            script += "\r\n" + AdvancedSqlContext.DropIndex(existing.Node);
        }

        result.Script = script;

        var infos = new List<IndexComparisonInfo> { IndexComparison.Merged(merged.Node, addedIncludes, mergedName, "Proposed index") };

        for (int i = 0; i < narrower.Count; i++)
        {
            // Numbering is 1-based in the same order as Replaces, so the first entry is always the
            // proposal's own index.
            infos.Add(IndexComparison.Build(narrower[i].Node, $"Index to drop ({i + 1})"));
        }

        result.Actions.Add(IndexComparison.Action("Compare Indexes", infos.ToArray()));

        return result;
    }
}
