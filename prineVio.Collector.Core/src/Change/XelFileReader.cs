using System.Data;
using Alvavan.Shared.Logging;
using prineVio.Database;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Reads <c>sys.fn_xe_file_target_read_file</c> for an Extended Events session writing to a file
/// target. The event payload is XML; it is parsed in C# via
/// <see cref="ChangeSignalNormaliser.FromXeEventXml"/>.
/// </summary>
public sealed class XelFileReader : IChangeSourceReader
{
    private const int CommandTimeoutSeconds = 30;
    /// <summary>
    /// As with the audit reader, a read that reaches this cap is held back to the last complete
    /// block.
    /// </summary>
    private const int MaxRowsPerRead = 5000;

    private readonly string _sessionName;
    private readonly ChangeSourceKind _sourceKind;
    private readonly SqlTextPolicy _sqlTextPolicy;
    private readonly IAfLogger<XelFileReader> _logger;

    public XelFileReader(
        string sessionName,
        ChangeSourceKind sourceKind,
        SqlTextPolicy sqlTextPolicy,
        IAfLogger<XelFileReader> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName, nameof(sessionName));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        _sessionName = sessionName;
        _sourceKind = sourceKind;
        _sqlTextPolicy = sqlTextPolicy;
        _logger = logger;
    }

    /// <summary>
    /// The prefix keeps session keys apart from "audit:" keys.
    /// </summary>
    public string SourceKey => "xe:" + _sessionName;

    /// <summary>
    /// Reads at most <see cref="MaxRowsPerRead"/> events at or after the checkpoint and returns
    /// the last one's position as the checkpoint. A read that hits the cap advances only to the
    /// last block known to be complete, so events after it are not skipped.
    /// </summary>
    public async Task<ChangeReadResult> ReadAsync(
        string connectionString,
        ChangeCheckpoint from,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString, nameof(connectionString));
        ArgumentNullException.ThrowIfNull(from, nameof(from));

        // Session files are named <sessionName>_<n>_<timestamp>.xel
        var path = _sessionName + "*.xel";

        try
        {
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", connectionString, ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT TOP (@max) f.file_name, f.file_offset, f.event_data
                FROM   sys.fn_xe_file_target_read_file(@path, NULL, @initFile, @initOffset) AS f
                """;
            cmd.CommandTimeout = CommandTimeoutSeconds;
            AddParam(cmd, "@max", MaxRowsPerRead);
            AddParam(cmd, "@path", path);
            AddParam(cmd, "@initFile", from.FileName ?? (object)DBNull.Value);
            AddParam(cmd, "@initOffset", from.Offset ?? (object?)DBNull.Value);

            var signals = new List<NormalisedChangeSignal>();
            var checkpoint = from;
            var skipped = 0;
            var rows = 0;

            // All events of a block share one offset, so only this caller can tell what of a
            // block was already read. lastCompletedBlock is the last block known to be fully
            // read: a block is only known to be over once a different one has started after it.
            ChangeCheckpoint? lastCompletedBlock = null;
            string? blockFile = null;
            long? blockOffset = null;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The columns are read by position, so they must match the SELECT order: file,
                // offset, event data.
                var fileName = reader.GetString(0);
                var offset = reader.GetInt64(1);
                var xml = reader.GetString(2);
                rows++;

                // A block is known to be complete only when the next row's offset or file
                // (compared without case) differs from it.
                if (blockOffset is not null &&
                    (offset != blockOffset.Value ||
                     !string.Equals(fileName, blockFile, StringComparison.OrdinalIgnoreCase)))
                    lastCompletedBlock = new ChangeCheckpoint(blockFile, blockOffset.Value);
                blockFile = fileName;
                blockOffset = offset;

                // A null signal is counted as skipped, but the checkpoint still moves past that
                // event.
                var signal = ChangeSignalNormaliser.FromXeEventXml(xml, _sourceKind, fileName, offset, _sqlTextPolicy);
                if (signal is null) skipped++;
                else signals.Add(signal);
                checkpoint = new ChangeCheckpoint(fileName, offset);
            }

            // If the read hit the row cap, advance only to the last block known to be complete,
            // not to the last row it happened to return.
            if (rows >= MaxRowsPerRead && lastCompletedBlock is not null)
            {
                // If the checkpoint is pulled back to the last complete block, the events of the
                // unfinished block after it are returned again on the next read.
                if (!lastCompletedBlock.Equals(checkpoint))
                {
                    _logger.LogDebug(
                        "Change feed '{Session}': read hit the {Max}-row cap mid-block; resuming from the last complete block ({File} @ {Offset}) so the rest of the partial block is not skipped.",
                        _sessionName, MaxRowsPerRead, lastCompletedBlock.FileName, lastCompletedBlock.Offset);
                    checkpoint = lastCompletedBlock;
                }
            }
            else if (rows >= MaxRowsPerRead && lastCompletedBlock is null)
            {
                // One block alone is bigger than the cap. Nothing to do here; scheduled
                // reconciliation is what repairs the gap this leaves.
                _logger.LogWarning(
                    "Change feed '{Session}': {Max} events in a single block, which is more than one read can return, so some events in it are skipped. Scheduled reconciliation repairs the gap.",
                    _sessionName, MaxRowsPerRead);
            }

            if (skipped > 0)
                _logger.LogDebug(
                    "Change feed '{Session}': skipped {Skipped} event(s) as unparseable or not committed.",
                    _sessionName, skipped);

            return new ChangeReadResult(signals, checkpoint, CheckpointInvalidated: false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (IsCheckpointGone(ex))
        {
            _logger.LogWarning(
                ex,
                "Change-feed checkpoint for '{Session}' is no longer readable (files rolled over). Restarting from the oldest retained file and forcing a reconciliation pass.",
                _sessionName);
            // This returns no signals and restarts at Beginning, with checkpointReset set so the
            // caller can reconcile.
            return new ChangeReadResult(Array.Empty<NormalisedChangeSignal>(), ChangeCheckpoint.Beginning, CheckpointInvalidated: true);
        }
    }

    /// <summary>
    /// Shared, unit-testable test for "the saved checkpoint is no longer readable": matches a
    /// missing file, a file that cannot be opened and an invalid file offset.
    /// </summary>
    public static bool IsCheckpointGone(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex, nameof(ex));
        // Any message containing one of these phrases resets the checkpoint, including failures
        // that have nothing to do with the saved position.
        return ex.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("cannot be opened", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Invalid file offset", StringComparison.OrdinalIgnoreCase);
    }

    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
