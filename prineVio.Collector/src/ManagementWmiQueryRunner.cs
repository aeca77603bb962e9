/*
 * Runs a WQL query against WMI on the local machine and returns each result object as a dictionary
 * from property name to value. QueryAsync moves the blocking query onto the thread pool and throws
 * PlatformNotSupportedException off Windows. Query reads every result before returning, so callers
 * get the complete list or an exception.
 */
using System.Management;
using System.Runtime.Versioning;
using prineVio.Collector.Core.Host;

namespace prineVio.Collector;

/// <summary>WMI queries on this machine through System.Management (Windows only; elsewhere the
/// query throws and the WMI executor records the script as failed).</summary>
public sealed class ManagementWmiQueryRunner : IWmiQueryRunner
{
    /// <summary>
    /// The token only cancels the task if it fires before Task.Run starts the work; a query already
    /// running is not interrupted.
    /// </summary>
    public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string wql, CancellationToken ct)
        => Task.Run(() => OperatingSystem.IsWindows()
            ? Query(wql)
            : throw new PlatformNotSupportedException("WMI is only available on Windows."), ct);

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string wql)
    {
        using var searcher = new ManagementObjectSearcher(wql);
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var item in searcher.Get())
        {
            // Each result object is disposed as soon as its properties have been copied into the
            // row.
            using (item)
            {
                // Keys ignore case, so a caller asking for "name" gets the value WMI reported as
                // "Name".
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in item.Properties) row[property.Name] = property.Value;
                rows.Add(row);
            }
        }
        return rows;
    }
}
