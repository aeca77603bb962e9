using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Facts about a table's indexes (<see cref="IndexFacts"/>) and the rules that work out when one index can
/// be dropped without losing anything another one already provides.
/// </summary>
/// <remarks>
/// When an index that enforces uniqueness is dropped, <b>the guarantee goes with it</b> unless another index
/// enforces the same key set; the recommendation must say that.
/// </remarks>
public static class IndexRedundancy
{
   private const string IndexType = "db.mssql.database.table.index";

   /// <summary>The <c>IndexType</c> values, which are fixed by the server (<c>sys.indexes</c>).</summary>
   private const int Clustered = 1;
   private const int NonClustered = 2;
   private const int Heap = 0;
   private const int ClusteredColumnStore = 5;

   /// <summary>
   /// Reads an index <paramref name="index"/> into the facts this comparison works from, split so that the
   /// decision below reads naturally and the decision itself can be covered without a server.
   /// </summary>
   private static IndexFacts Read(IResourceNode index)
   {
      // Directions are split once here and kept in both forms: bare names for set comparisons,
      // directed names for writing statements.
      string[] keysWithDirection = IndexColumns.SplitWithDirection(index.GetAttribute("db.mssql.database.table.index.key_columns"));
      return new IndexFacts(
         Node: index,
         Name: index.Name,
         IndexId: index.GetLong("db.mssql.database.table.index.index_id") ?? long.MaxValue,
         TypeId: index.GetInt("db.mssql.database.table.index.type_id"),
         IsPrimaryKey: index.GetBool("db.mssql.database.table.index.is_primary_key") ?? false,
         IsUniqueConstraint: index.GetBool("db.mssql.database.table.index.is_unique_constraint") ?? false,
         IsUnique: index.GetBool("db.mssql.database.table.index.is_unique") ?? false,
         HasFilter: index.GetBool("db.mssql.database.table.index.has_filter") ?? false,
         FilterDefinition: index.GetAttribute("db.mssql.database.table.index.filter_definition"),
         // Direction belongs to the statement, not to the column's place in the key.
         Keys: [.. keysWithDirection.Select(c => IndexColumns.SplitDirection(c).Item1)],
         KeysWithDirection: keysWithDirection,
         Includes: IndexColumns.Parse(index.GetAttribute("db.mssql.database.table.index.included_columns")));
   }

   /// <summary>
   /// The indexes of <paramref name="table"/> that this comparison can reason about at all, widest key first
   /// and then by index id. Suggested, disabled, and hypothetical indexes are excluded, and nothing is
   /// returned when fewer than two indexes remain.
   /// </summary>
   public static List<IndexFacts> Candidates(IResourceNode table)
   {
      List<IResourceNode> indexes = table.ChildrenOfType(IndexType)
         .Where(ix => ix.GetBool("db.mssql.database.table.index.is_suggested") != true)
         .Where(ix => ix.GetBool("db.mssql.database.table.index.is_disabled") != true)
         .Where(ix => ix.GetBool("db.mssql.database.table.index.is_hypothetical") != true)
         // Heaps have no keys; columnstore rows carry none either. Neither can be one half of a comparison.
         .Where(ix => ix.GetInt("db.mssql.database.table.index.type_id") is Clustered or NonClustered)
         .ToList();

      // The count check runs before indexes without keys are removed, so the result can still hold
      // fewer than two entries.
      if (indexes.Count < 2)
      {
         return [];
      }

      return indexes
         .Select(Read)
         .Where(f => f.Keys.Length > 0)
         .OrderByDescending(f => f.Keys.Length)
         .ThenBy(f => f.IndexId)
         .ToList();
   }

   /// <summary>
   /// An index that cannot be dropped, whatever its shape. The heap and the clustered index are the storage;
   /// the clustered columnstore is what remains of it when there is one. A primary key's index is
   /// structurally required whether it is clustered or not — <c>DROP INDEX</c> on a nonclustered primary key
   /// is refused the same as on a clustered one, because it is the enforcement.
   /// </summary>
   public static bool CanNeverBeDropped(in IndexFacts index) =>
      index.TypeId is Heap or Clustered or ClusteredColumnStore || index.IsPrimaryKey;

   /// <summary>
   /// An index that enforces a constraint — a primary key's own index, a unique constraint's, or a unique
   /// index. Dropping any of them removes the guarantee; see <see cref="PreservesUniqueness"/> for when
   /// <i>another</i> index gives it back.
   /// </summary>
   public static bool EnforcesAConstraint(in IndexFacts index) =>
      index.IsPrimaryKey || index.IsUniqueConstraint || index.IsUnique;

   /// <summary>
   /// Whether this index cannot be dropped at all — a change that introduces such an index must say so
   /// rather than advising anyone to remove it. An index of unknown type counts, and so does a primary key's
   /// index, even a nonclustered one: <c>DROP INDEX</c> is refused on it.
   /// </summary>
   public static bool CannotBeDropped(IResourceNode index)
   {
      int? typeId = index.GetInt("db.mssql.database.table.index.type_id");
      // Unlike CanNeverBeDropped, a missing type id counts as undroppable here, because the node
      // has not been screened by Candidates.
      return typeId is null or Heap or Clustered or ClusteredColumnStore
         || index.GetBool("db.mssql.database.table.index.is_primary_key") == true;
   }

   /// <summary>
   /// Whether dropping this index would remove a guarantee rather than only a structure. A primary key's
   /// index, a unique constraint's index and a plain <c>CREATE UNIQUE INDEX</c> are each the enforcement.
   /// </summary>
   public static bool DropWouldRemoveAGuarantee(IResourceNode index)
   {
      // Each flag must be explicitly true; a missing attribute counts as no guarantee.
      return index.GetBool("db.mssql.database.table.index.is_primary_key") == true
         || index.GetBool("db.mssql.database.table.index.is_unique_constraint") == true
         || index.GetBool("db.mssql.database.table.index.is_unique") == true;
   }

   /// <summary>
   /// Whether two indexes are <i>comparable</i>: whether one can possibly stand in for the other.
   /// A filtered index holds a subset of the rows, so a filtered and an unfiltered index are never
   /// comparable, and two filtered indexes are only when their filter definitions match.
   /// </summary>
   public static bool Comparable(in IndexFacts a, in IndexFacts b)
   {
      // Two unfiltered indexes are always comparable; this must come before the mismatch check so
      // both-false is not read as both-filtered.
      if (!a.HasFilter && !b.HasFilter)
      {
         return true;
      }

      if (a.HasFilter != b.HasFilter)
      {
         return false;
      }

      // Filters are compared as trimmed text ignoring case, so logically equal filters written
      // differently count as different.
      return string.Equals(
         (a.FilterDefinition ?? string.Empty).Trim(),
         (b.FilterDefinition ?? string.Empty).Trim(),
         StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Whether <paramref name="keeper"/> holds every included column of <paramref name="dropped"/>, so that
   /// <paramref name="dropped"/> can be removed without losing the columns it carries.
   /// </summary>
   public static bool Covers(in IndexFacts keeper, in IndexFacts dropped)
   {
      return CoversColumns(keeper.IsClustered, keeper.AllColumns, dropped.Includes);
   }

   /// <summary>
   /// The column-set half of <see cref="Covers"/>, for the structural findings that compare a
   /// constraint's backing index to a newly created one rather than two existing indexes.
   /// A clustered keeper is the whole row; a nonclustered one holds its keys and includes.
   /// </summary>
   public static bool CoversColumns(bool keeperIsClustered, IEnumerable<string> keeperColumns, IReadOnlyList<string> requiredIncludes)
   {
      // An index with no includes is always covered, whatever the keeper holds.
      if (requiredIncludes.Count == 0)
      {
         return true;
      }

      // A clustered keeper holds every column of the row, so its column list is not consulted.
      if (keeperIsClustered)
      {
         return true;
      }

      // Column names are compared ignoring case, matching how the key comparisons below treat
      // them.
      HashSet<string> columns = new(keeperColumns, StringComparer.OrdinalIgnoreCase);
      return requiredIncludes.All(columns.Contains);
   }

   /// <summary>
   /// Whether the <i>constraint</i> the victim enforces has somewhere to go if the victim is dropped:
   /// the keeper must enforce a constraint too, over exactly the same key columns.
   /// </summary>
   public static bool PreservesUniqueness(in IndexFacts keeper, in IndexFacts dropped)
   {
      // A victim that enforces nothing loses no guarantee, so any keeper will do.
      if (!EnforcesAConstraint(in dropped))
      {
         return true;
      }

      if (!EnforcesAConstraint(in keeper))
      {
         return false;
      }

      // Key order is ignored: (A, B) and (B, A) enforce the same uniqueness, but (A) and (A, B) do
      // not, so the lengths must match as well as the sets.
      return keeper.Keys.Length == dropped.Keys.Length
         && new HashSet<string>(keeper.Keys, StringComparer.OrdinalIgnoreCase)
            .SetEquals(dropped.Keys);
   }

   /// <summary>
   /// Orders indexes for the keeper end of a comparison: structurally irreplaceable first, then the
   /// uniqueness backstops (primary key / unique constraint), then unique indexes, then the heavier index by
   /// column count, and finally by index id.
   /// </summary>
   public static IOrderedEnumerable<IndexFacts> ByKeeperPreference(IEnumerable<IndexFacts> indexes)
   {
      return ByKeeperPreference(indexes, f => f);
   }

   /// <summary>
   /// The same preference order as <see cref="ByKeeperPreference(IEnumerable{IndexFacts})"/>, over any items
   /// that expose their facts — so a finder holding richer candidate structures need not discard the
   /// structure before ordering.
   /// </summary>
   public static IOrderedEnumerable<T> ByKeeperPreference<T>(IEnumerable<T> items, Func<T, IndexFacts> facts)
   {
      return items
         .OrderByDescending(x => CanNeverBeDropped(facts(x)))
         .ThenByDescending(x => facts(x).IsPrimaryKey || facts(x).IsUniqueConstraint)
         .ThenByDescending(x => facts(x).IsUnique)
         .ThenByDescending(x => facts(x).ColumnCount)
         .ThenBy(x => facts(x).IndexId);
   }

   /// <summary>What this comparison knows about one index.</summary>
   public readonly record struct IndexFacts(
      IResourceNode Node,
      string Name,
      long IndexId,
      int? TypeId,
      bool IsPrimaryKey,
      bool IsUniqueConstraint,
      bool IsUnique,
      bool HasFilter,
      string? FilterDefinition,
      string[] Keys,
      string[] KeysWithDirection,
      string[] Includes)
   {
      public bool IsClustered => TypeId == Clustered;

      /// <summary>
      /// Keys come first, then includes, and duplicates are not removed; callers that need a set
      /// build one.
      /// </summary>
      public IEnumerable<string> AllColumns => Keys.Concat(Includes);

      public int ColumnCount => Keys.Length + Includes.Length;
   }
}
