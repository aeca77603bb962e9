using System;
using System.Collections.Generic;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Tells the maintenance page, for each optional <c>ALTER INDEX … REBUILD WITH (…)</c> clause, whether
/// the engine will write that clause into the statement it generates, and why.
/// </summary>
/// <remarks>
/// The reasons come from <see cref="IndexRebuildOptions.Reasons"/> where the builder recorded one, and
/// otherwise from the capability explanations and the index's own evidence; this class gathers both into
/// one row per option, in a fixed order.
/// </remarks>
public static class IndexRebuildExplainer
{
   private const string FillFactorAttribute = "db.mssql.database.table.index.fill_factor";
   private const string IsPaddedAttribute = "db.mssql.database.table.index.is_padded";

   /// <summary>The canonical order of the optional clauses, which is also the page's listing order.</summary>
   private static readonly string[] OptionOrder =
   [
      "ONLINE", "RESUMABLE", "SORT_IN_TEMPDB", "MAXDOP",
      "WAIT_AT_LOW_PRIORITY", "FILLFACTOR", "PAD_INDEX", "DATA_COMPRESSION",
   ];

   /// <summary>
   /// Builds the rebuild options for <paramref name="index"/> with the given overrides and returns them
   /// together with a per-option explanation.
   /// </summary>
   public static (IndexRebuildOptions Options, IReadOnlyList<MaintenanceOptionExplanation> Explanations) ForRebuildWithExplanation(
      IResourceNode index,
      SqlServerCapabilities caps,
      IndexMaintenancePolicy? policy = null,
      int? schedulerCount = null,
      int? windowMinutes = null,
      bool? preferResumable = null,
      string? dataCompression = null)
   {
      IndexRebuildOptions options = IndexOptionBuilder.ForRebuild(index, caps, policy, schedulerCount, windowMinutes, preferResumable, dataCompression);
      return (options, Explain(index, caps, options));
   }

   /// <summary>
   /// Explains each clause of an already-built <paramref name="options"/>.
   /// </summary>
   public static IReadOnlyList<MaintenanceOptionExplanation> Explain(
      IResourceNode index,
      SqlServerCapabilities caps,
      IndexRebuildOptions options)
   {
      ArgumentNullException.ThrowIfNull(index);
      ArgumentNullException.ThrowIfNull(caps);
      ArgumentNullException.ThrowIfNull(options);

      // The "NAME: reason" lines the builder recorded, keyed by option.
      Dictionary<string, string> recorded = new(StringComparer.Ordinal);
      foreach (string entry in options.Reasons)
      {
         // Only the first colon splits, so a reason that itself contains colons keeps them; lines
         // without any colon carry no option name and are skipped.
         int separator = entry.IndexOf(':');
         if (separator < 0)
         {
            continue;
         }

         // A later line for the same option overwrites an earlier one, so the builder's last word
         // on an option wins.
         recorded[entry[..separator].Trim()] = entry[(separator + 1)..].Trim();
      }

      List<MaintenanceOptionExplanation> rows = new(OptionOrder.Length);
      foreach (string option in OptionOrder)
      {
         // A recorded reason always takes precedence; the fallback only speaks for options the
         // builder said nothing about.
         string? reason = recorded.TryGetValue(option, out string? found) ? found : FallbackReason(option, index, caps);
         rows.Add(new MaintenanceOptionExplanation
         {
            Option = option,
            Applied = AppliedFor(option, options),
            Reason = reason,
         });
      }

      return rows;
   }

   /// <summary>Whether <paramref name="option"/> has a clause in <paramref name="options"/>.</summary>
   private static bool AppliedFor(string option, IndexRebuildOptions options)
   {
      // Names outside the fixed order fall through to false, so an unknown option is reported as
      // not applied rather than failing.
      return option switch
      {
         "ONLINE" => options.Online,
         "RESUMABLE" => options.Resumable,
         "SORT_IN_TEMPDB" => options.SortInTempDb,
         "MAXDOP" => options.MaxDop.HasValue,
         "WAIT_AT_LOW_PRIORITY" => options.LockWaitMinutes.HasValue,
         "FILLFACTOR" => options.FillFactor.HasValue && options.PartitionNumber is null,
         "PAD_INDEX" => options.PadIndex && options.PartitionNumber is null,
         "DATA_COMPRESSION" => !string.IsNullOrEmpty(options.DataCompression),
         _ => false,
      };
   }

   /// <summary>
   /// The reason for the clauses the builder does not record itself, stated in the same terms as
   /// <see cref="IndexRebuildOptions.Reasons"/>.
   /// </summary>
   private static string FallbackReason(string option, IResourceNode index, SqlServerCapabilities caps)
   {
      switch (option)
      {
         case "WAIT_AT_LOW_PRIORITY":
            // The capability's own explanation is spliced in, so its wording must read as the end
            // of a "because" sentence.
            return $"not set, because {caps.WaitAtLowPriority.Reason}";

         case "FILLFACTOR":
            // A collected value is described as the server default because the builder records its
            // own reason whenever it sets a fill factor; absent one, the existing value is left as
            // it is.
            int? fillFactor = index.GetInt(FillFactorAttribute);
            return fillFactor is not null
               ? $"not set, because this index's fill factor is already {fillFactor} — the server default — so restating it would change nothing"
               : "not set, because we have not collected this index's fill factor yet";

         case "PAD_INDEX":
            bool? isPadded = index.GetBool(IsPaddedAttribute);
            // Three states are kept apart: never collected, padded, and not padded, so a missing
            // attribute is not mistaken for off.
            return isPadded is null
               ? "not set, because we have not collected whether this index pads its pages yet"
               : isPadded == true
                  ? "on, because this index already has it set"
                  : "off, because this index does not currently pad its pages";

         default:
            return "not set — no reason was recorded for this option.";
      }
   }
}
