/*
 * Adds the collector's own machine to a payload as a host Resource, with hostname, logical CPU and
 * architecture attributes chosen by OS family. It does nothing when the name is blank or the
 * payload already holds a Resource with the derived external id.
 */
using System.Globalization;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Host;

public static class LocalHostProjection
{
    /// <summary>Adds the local host Resource and its inventory attributes, unless a Resource with the same external id is already present.</summary>
    public static void Project(
        CollectionPayload payload,
        string machineName,
        HostOsFamily osFamily,
        int? logicalCpus,
        string? architecture)
    {
        ArgumentNullException.ThrowIfNull(payload);

        if (string.IsNullOrWhiteSpace(machineName)) return;

        machineName = machineName.Trim();
        var externalId = "host://" + machineName.ToLowerInvariant();

        if (payload.Resources.Any(r => string.Equals(r.ExternalId, externalId, StringComparison.Ordinal)))
            return;

        var hostType = osFamily == HostOsFamily.Linux ? "host.linux" : "host.windows";
        payload.Resources.Add(new Resource
        {
            ExternalId = externalId,
            Name = machineName,
            Type = hostType,
            Source = "collector:localhost",
        });

        // Invariant culture keeps the count culture-neutral, so 8 becomes "8". A null count stays
        // null and its attribute is skipped.
        var cpus = logicalCpus?.ToString(CultureInfo.InvariantCulture);
        if (osFamily == HostOsFamily.Linux)
        {
            AddIfPresent("host.linux.hostname", machineName, 20660);
            AddIfPresent("host.linux.logical_cpus", cpus, 20668);
            AddIfPresent("host.linux.arch", architecture, 20662);
        }
        else
        {
            AddIfPresent("host.windows.computer_name", machineName, 12476);
            AddIfPresent("host.windows.logical_processors", cpus, 12480);
            AddIfPresent("host.windows.os_architecture", architecture, 12489);
        }

        void AddIfPresent(string name, string? value, int attributeTypeId)
        {
            if (!string.IsNullOrWhiteSpace(value))
                PayloadBuilder.AddAttribute(payload, externalId, name, value, attributeTypeId, name, null);
        }
    }
}
