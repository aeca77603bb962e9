using System;
using System.Collections.Generic;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    /// Decides, for one index, how its rebuild and its reorganize should be performed —
    /// ONLINE, RESUMABLE, SORT_IN_TEMPDB, and the lock and CPU budget around them — from
    /// what this server is known to be able to do and from the index's own size.
    /// </summary>
    public static class IndexOptionBuilder
    {
        /// <summary>
        /// Matches the 1024-based units in Describe, so the resumable threshold and the reason text
        /// agree on what a megabyte is.
        /// </summary>
        const long BytesPerMb = 1024 * 1024;

        /// <summary>
        /// The options for rebuilding <paramref name="index"/> on this server.
        /// </summary>
        /// <remarks>
        /// <paramref name="windowMinutes"/> is the window the rebuild is expected to fit into,
        /// and only matters when the result is resumable — it becomes the MAX_DURATION the
        /// engine pauses at, so a rebuild that outruns its window stops cleanly instead of
        /// crossing into the business day.
        ///
        /// MAXDOP is half the schedulers, bounded by the policy.
        /// </remarks>
        public static IndexRebuildOptions ForRebuild(
            IResourceNode index,
            SqlServerCapabilities caps,
            IndexMaintenancePolicy? policy = null,
            int? schedulerCount = null,
            int? windowMinutes = null,
            bool? preferResumable = null,
            string? dataCompression = null,
            // Set when the rebuild covers exactly one partition rather than the whole index.
            // FILLFACTOR and PAD_INDEX are then left out of the WITH clause, and ONLINE is only
            // kept when the server can also rebuild a single partition online.
            int? partitionNumber = null)
        {
            ArgumentNullException.ThrowIfNull(index);
            ArgumentNullException.ThrowIfNull(caps);
            policy ??= IndexMaintenancePolicy.Default;
            // Zero and negative numbers are rejected before any work; a null partition number
            // passes and means the whole index.
            if (partitionNumber is { } targeted && targeted <= 0)
                throw new ArgumentOutOfRangeException(nameof(partitionNumber), partitionNumber, "Partition numbers are 1-based.");

            var reasons = new List<string>();

            // A partition number only narrows the rebuild when the index is actually divided
            // across more than one partition; otherwise the rebuild covers the whole index.
            var partitionCount = GetPartitionCount(index);
            // A target on an unpartitioned or single-partition index is dropped rather than sent,
            // and the reason says why.
            var partition = partitionNumber is not null && partitionCount > 1;

            if (partition)
                reasons.Add($"PARTITION: {partitionNumber}, because this rebuild targets only the fragmented partition rather than every partition of the index");
            else if (partitionNumber is { } targetPartition)
                reasons.Add($"PARTITION: not set, because this index has {(partitionCount <= 1 ? "only one collected partition" : $"{partitionCount} partitions")} — a target of {targetPartition} would rebuild the whole index anyway");

            // A partition rebuild stays ONLINE only when the server supports online partition
            // rebuilds as well as online index rebuilds.
            bool online = policy.PreferOnline && caps.OnlineIndexRebuild.Supported;
            // This check comes before the ONLINE reason is written, so only one ONLINE line ever
            // appears in the reasons.
            if (partition && online && !caps.OnlinePartitionRebuild.Supported)
            {
                online = false;
                reasons.Add($"ONLINE: off for this partition rebuild, because {caps.OnlinePartitionRebuild.Reason}");
            }
            else
                reasons.Add(online
                    ? $"ONLINE: on, because {caps.OnlineIndexRebuild.Reason}"
                    : $"ONLINE: off, because {(policy.PreferOnline ? caps.OnlineIndexRebuild.Reason : "an offline rebuild was requested")}");

            // The collected index size, falling back to the page count when no size was collected.
            var sizeBytes = MaintenanceIndexSizeBytes(index);
            // Integer division floors the size: 1,073,741,823 bytes is 1023 MB and stays below the
            // default 1024 threshold.
            var estimatedMb = sizeBytes / BytesPerMb;
            // The caller may decide; otherwise an index at or above the policy threshold goes
            // resumable, as long as the rebuild is ONLINE and the server supports it.
            bool resumable = preferResumable ?? (sizeBytes > 0 && estimatedMb >= policy.ResumableAboveMb);
            // The reason branches below test the server support first, so an offline rebuild on a
            // capable server falls to the size-based "off" reason.
            resumable = online && caps.ResumableIndexRebuild.Supported && resumable;
            if (resumable)
                reasons.Add(preferResumable == true
                    ? "RESUMABLE: on, because this rebuild is not expected to finish inside one window"
                    : $"RESUMABLE: on, because this index is {Describe(sizeBytes)} and a rebuild that overruns the window would roll back entirely");
            else if (!caps.ResumableIndexRebuild.Supported)
                reasons.Add($"RESUMABLE: off, because {caps.ResumableIndexRebuild.Reason}");
            else
                reasons.Add(sizeBytes > 0
                    ? $"RESUMABLE: off, because this index is {Describe(sizeBytes)} and will finish comfortably inside the window"
                    : "RESUMABLE: off, because we have not collected this index's size yet");

            // SORT_IN_TEMPDB is not allowed with RESUMABLE.
            var sortInTempDb = policy.PreferSortInTempDb && !resumable;
            // Computed after resumable is final, so the two options can never both be on.
            reasons.Add(sortInTempDb
                ? "SORT_IN_TEMPDB: on, because the sort can safely live in tempdb when the rebuild is not resumable"
                : resumable
                    ? "SORT_IN_TEMPDB: off, because SQL Server does not allow it with RESUMABLE — a resumable operation keeps its sort in the user database so the state survives a pause"
                    : "SORT_IN_TEMPDB: off, because it was turned off by policy");

            int? maxDop = null;
            if (schedulerCount is > 0)
            {
                // 12 schedulers give 6; 40 give 20, capped at 8; 1 gives 0, raised to 1 so MAXDOP
                // = 0 (no limit) is never produced.
                maxDop = Math.Max(1, Math.Min(schedulerCount.Value / 2, policy.MaxDopCap));
                reasons.Add($"MAXDOP: {maxDop}, because that is half of this server's {schedulerCount} schedulers, capped at {policy.MaxDopCap}");
            }
            else
                reasons.Add("MAXDOP: not set, because we have not collected this server's scheduler count — the instance's own setting applies");

            // The low-priority wait is not added to a resumable rebuild.
            int? lockWait = null;
            // An offline rebuild gets no WAIT_AT_LOW_PRIORITY reason line at all, since none of
            // these branches match.
            if (online && caps.WaitAtLowPriority.Supported && !resumable)
            {
                lockWait = policy.LockWaitMinutes;
                reasons.Add($"WAIT_AT_LOW_PRIORITY: {lockWait} minute(s) then abort, because {caps.WaitAtLowPriority.Reason}");
            }
            else if (online && caps.WaitAtLowPriority.Supported && resumable)
                reasons.Add("WAIT_AT_LOW_PRIORITY: not set, because this rebuild is resumable and the engine pauses it at the window edge instead");
            else if (online)
                reasons.Add($"WAIT_AT_LOW_PRIORITY: not set, because {caps.WaitAtLowPriority.Reason}");

            int? fillFactor = null;
            bool padIndex = false;
            // FILLFACTOR and PAD_INDEX are index-wide options and are not accepted on a
            // single-partition rebuild.
            if (partition)
            {
                reasons.Add("FILLFACTOR: not set, because SQL Server does not accept FILLFACTOR on a single-partition rebuild — it applies to the whole index only");
                reasons.Add("PAD_INDEX: not set, because SQL Server does not accept PAD_INDEX on a single-partition rebuild — it applies to the whole index only");
            }
            else
            {
                // Carry over whatever this index was built with — a rebuild that reset a
                // deliberately low fill factor to the server default would be a
                // regression rather than a recommendation.
                var existingFill = index.GetInt("db.mssql.database.table.index.fill_factor");
                // 0 and 100 both mean a full page, so they are treated as the default and not
                // carried over.
                fillFactor = existingFill is > 0 and < 100 ? existingFill : null;
                if (fillFactor is { } fill)
                    reasons.Add($"FILLFACTOR: {fill}, because that is this index's existing fill factor and a rebuild would otherwise reset it to the server default");
                // A missing attribute counts as not padded.
                padIndex = index.GetBool("db.mssql.database.table.index.is_padded") == true;
                if (padIndex)
                    reasons.Add("PAD_INDEX: on, because this index already has it set");
            }

            // A compression the server cannot use is named in the reasons but left off the options
            // below, so the statement keeps the existing compression.
            if (dataCompression is null)
                reasons.Add("DATA_COMPRESSION: left unstated, so the index keeps the compression it already has");
            else
                reasons.Add(caps.DataCompression.Supported
                    ? $"DATA_COMPRESSION: {dataCompression}, because {caps.DataCompression.Reason}"
                    : $"DATA_COMPRESSION: {dataCompression} was requested but this server cannot use it, because {caps.DataCompression.Reason}");

            return new IndexRebuildOptions
            {
                Online = online,
                Resumable = resumable,
                SortInTempDb = sortInTempDb,
                MaxDop = maxDop,
                // A window only means anything when the rebuild is resumable; carried along
                // otherwise it would read as a deadline for work SQL Server cannot pause.
                MaxDurationMinutes = resumable ? windowMinutes : null,
                LockWaitMinutes = lockWait,
                FillFactor = fillFactor,
                PadIndex = padIndex,
                DataCompression = dataCompression is not null && caps.DataCompression.Supported ? dataCompression : null,
                // Only the single-partition case narrows the rebuild. The reason line above
                // already says what was declined or chosen.
                PartitionNumber = partition ? partitionNumber : null,
                Reasons = reasons
            };
        }

        /// <summary>
        /// How many partitions this index's data is divided across, read from the partition
        /// count on the parent table.
        ///
        /// An index with no partition scheme name is treated as having one partition, and so
        /// is one whose table carries no partition count.
        /// </summary>
        static int GetPartitionCount(IResourceNode index)
        {
            // The scheme name decides first; a partition count on the table is ignored for an
            // index with no scheme.
            if (string.IsNullOrEmpty(index.GetAttribute("db.mssql.database.table.index.partition_scheme_name")))
                return 1;

            var count = index.Parent?.GetInt("db.mssql.database.table.partition_count");
            // A missing, zero or one count all become 1, so callers never see a count below one.
            return count is > 1 and var partitions ? partitions : 1;
        }

        /// <summary>
        /// ALTER INDEX REORGANIZE does not accept MAXDOP or the rebuild-only options.
        /// It does accept PARTITION and the LOB_COMPACTION option, which is the part that
        /// shrinks off-row LOB storage; it is on unless turned off here.
        /// </summary>
        public static string ReorganizeWithClause(bool lobCompaction = true, int? partitionNumber = null)
        {
            // Unlike ForRebuild, this does not check the number against the index's partitions or
            // reject values below 1.
            var partition = partitionNumber is { } ? $" PARTITION = {partitionNumber}" : string.Empty;
            var compaction = lobCompaction ? " WITH (LOB_COMPACTION = ON)" : string.Empty;
            return partition + compaction;
        }

        /// <summary>
        /// The size of the index a rebuild or reorganize moves: the collected size when there is
        /// one, otherwise the page count times the 8 KB page size, otherwise zero.
        /// </summary>
        static long MaintenanceIndexSizeBytes(IResourceNode index)
        {
            var logical = index.GetMetricLong("db.mssql.database.table.index.size_bytes") ?? 0;
            if (logical > 0)
                return logical;

            var reserved = index.GetMetricLong("db.mssql.database.table.index.page_count") ?? 0;
            // Falls back to 8,192-byte pages: 131,072 pages come to 1,073,741,824 bytes, exactly 1
            // GB.
            return reserved > 0 ? reserved * 8_192L : 0;
        }

        /// <summary>
        /// 1,610,612,736 bytes reads "1.5 GB"; 524,288,000 bytes reads "500 MB".
        /// </summary>
        static string Describe(long bytes)
        {
            // Microsoft SQL Server measures storage in powers of 1024: 1 KB = 1,024 B,
            // 1 MB = 1,048,576 B, 1 GB = 1,073,741,824 B.
            const double wanted = 1024.0 * 1024.0;
            var mb = bytes / wanted;
            return mb >= 1024 ? $"{mb / 1024:N1} GB" : $"{mb:N0} MB";
        }
    }
}
