/*
 * Turns collected host Resources into local command targets for the collector's own machine. A
 * Resource qualifies when it has a type and an external id, its host type maps to the collector's
 * OS family, and MachineNameMatch treats its name as this machine. Only the first Resource for
 * each external id is kept. Each target uses the local transport for its OS family and carries the
 * Resource's Guid.
 */
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Host;

public static class HostTargetResolver
{
    /// <summary>Collected host Resources on the collector's own machine → LocalShell/LocalPowerShell targets.</summary>
    public static List<HostTarget> ResolveLocalTargets(
        IEnumerable<Resource> collectedResources,
        string collectorMachineName,
        HostOsFamily collectorOs)
    {
        ArgumentNullException.ThrowIfNull(collectedResources);

        var targets = new List<HostTarget>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in collectedResources)
        {
            if (r is null || string.IsNullOrEmpty(r.Type) || string.IsNullOrEmpty(r.ExternalId)) continue;

            var os = OsFamilyFor(r.Type);
            if (os is null) continue;                            // not a host Resource type
            if (os != collectorOs) continue;                     // wrong transport family for this agent
            if (!IsLocalMachine(r.Name, collectorMachineName)) continue;
            if (!seen.Add(r.ExternalId!)) continue;              // de-dupe by ExternalId

            // A blank Resource name falls back to the collector's machine name.
            targets.Add(new HostTarget
            {
                Name = string.IsNullOrWhiteSpace(r.Name) ? collectorMachineName : r.Name!,
                HostExternalId = r.ExternalId!,
                ResourceGuid = r.ResourceGuid,
                OsFamily = os.Value,
                Transport = HostTransports.For(os.Value, remote: false),
                Address = null,
                Enabled = true,
            });
        }

        return targets;
    }

    private static HostOsFamily? OsFamilyFor(string resourceType)
    {
        // This is a prefix match, so "host.windows.service" maps to Windows; any other type
        // returns null and is skipped.
        if (resourceType.StartsWith("host.windows", StringComparison.OrdinalIgnoreCase)) return HostOsFamily.Windows;
        if (resourceType.StartsWith("host.linux", StringComparison.OrdinalIgnoreCase)) return HostOsFamily.Linux;
        return null;
    }

    /// <summary>Same-machine match, delegating to <see cref="MachineNameMatch"/>.</summary>
    public static bool IsLocalMachine(string? hostMachineName, string? collectorMachineName) =>
        MachineNameMatch.IsSameMachine(hostMachineName, collectorMachineName);
}
