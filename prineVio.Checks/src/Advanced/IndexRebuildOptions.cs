using System;
using System.Collections.Generic;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    /// The options to put on a rebuild, how each one was arrived at, and the reason each
    /// other decision was left out.
    ///
    /// One builder so every check that rebuilds an index produces the same statement on
    /// the same index.
    /// </summary>
    public sealed record IndexRebuildOptions
    {
        /// <summary>
        /// Each property maps to one option in ToWithClause; a false bool or null value leaves that
        /// option out of the clause entirely.
        /// </summary>
        public bool Online { get; init; }
        public bool Resumable { get; init; }
        public bool SortInTempDb { get; init; }
        public int? MaxDop { get; init; }
        public int? MaxDurationMinutes { get; init; }
        public int? LockWaitMinutes { get; init; }
        public int? FillFactor { get; init; }
        public bool PadIndex { get; init; }
        public string? DataCompression { get; init; }

        /// <summary>
        /// The single 1-based partition this rebuild is narrowed to — PARTITION = n. Null
        /// means every partition is rebuilt (or an index that has only one of them).
        ///
        /// FILLFACTOR and PAD_INDEX apply to the whole index only, so when a partition is named
        /// <see cref="ToWithClause"/> leaves them out.
        /// </summary>
        public int? PartitionNumber { get; init; }

        /// <summary>
        /// The reason for each option, in the order the decisions were made.
        /// </summary>
        public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The partition narrowing this rebuild applies, as it sits between the object name and
        /// its WITH clause — empty when the rebuild covers every partition, exactly as
        /// <see cref="ToWithClause"/> is when it covers every option.
        /// </summary>
        public string ToPartitionClause() =>
            PartitionNumber is { } number ? $" PARTITION = {number}" : string.Empty;

        /// <summary>
        /// The WITH clause, leading space included — or an empty string when nothing applies,
        /// so `ALTER INDEX ... REBUILD{clause}` reads naturally either way.
        /// </summary>
        public string ToWithClause()
        {
            var parts = new List<string>();

            if (Online)
            {
                // WAIT_AT_LOW_PRIORITY is written inside the ONLINE option, so a lock wait without
                // Online set is never emitted.
                parts.Add(LockWaitMinutes is { } wait
                    ? $"ONLINE = ON (WAIT_AT_LOW_PRIORITY (MAX_DURATION = {wait} MINUTES, ABORT_AFTER_WAIT = SELF))"
                    : "ONLINE = ON");
            }
            // Nothing here stops Resumable and SortInTempDb both being set; ForRebuild keeps them
            // apart.
            if (Resumable)
            {
                parts.Add("RESUMABLE = ON");
                // MAX_DURATION is only emitted when a window was given.
                if (MaxDurationMinutes is { } duration)
                    parts.Add($"MAX_DURATION = {duration} MINUTES");
            }
            if (SortInTempDb)
                parts.Add("SORT_IN_TEMPDB = ON");
            if (MaxDop is { } dop)
                parts.Add($"MAXDOP = {dop}");
            // With PartitionNumber = 3 and FillFactor = 80, the clause carries no FILLFACTOR even
            // though the value is set.
            if (PartitionNumber is null)
            {
                // FILLFACTOR / PAD_INDEX are index-wide options and are not accepted on a
                // single-partition rebuild.
                if (FillFactor is { } fill)
                    parts.Add($"FILLFACTOR = {fill}");
                if (PadIndex)
                    parts.Add("PAD_INDEX = ON");
            }
            if (!string.IsNullOrEmpty(DataCompression))
                parts.Add($"DATA_COMPRESSION = {DataCompression}");

            // For Online only, with no wait given, this yields " WITH (ONLINE = ON)"; with nothing
            // set it yields an empty string.
            return parts.Count == 0 ? string.Empty : " WITH (" + string.Join(", ", parts) + ")";
        }
    }
}
