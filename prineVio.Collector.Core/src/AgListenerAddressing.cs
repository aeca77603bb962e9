/*
 * Decides whether a dialled address reached an availability-group listener rather than the server
 * itself, and returns the matching listener name or null. Addresses and names are cut to their
 * first DNS label and compared without regard to case.
 */
using System;
using System.Collections.Generic;

namespace prineVio.Collector.Core;

public static class AgListenerAddressing
{
    public const string ListenerDnsNameAttribute = "db.mssql.availability_group.listener.dns_name";

    public static string? MatchListener(string dialledAddress, string reportedServerName, IEnumerable<string> listenerDnsNames)
    {
        var dialled = HostOf(dialledAddress);
        if (dialled is null || listenerDnsNames is null) return null;
        // A dialled host that matches the reported server's own label is a direct connection, so
        // no listener is returned.
        if (SameHost(dialled, LabelOf(reportedServerName))) return null;
        foreach (var listener in listenerDnsNames)
        {
            var host = LabelOf(listener);
            if (host is not null && SameHost(dialled, host)) return listener.Trim();
        }
        return null;
    }

    private static string? HostOf(string? dataSource)
    {
        if (string.IsNullOrWhiteSpace(dataSource)) return null;
        var rest = dataSource.Trim();
        var colon = rest.IndexOf(':');
        // Exactly one colon drops a prefix: "tcp:db1.corp,1433" becomes "db1.corp,1433", the comma
        // cut leaves "db1.corp", and the label is "db1".
        if (colon > 0 && rest.IndexOf(':', colon + 1) < 0) rest = rest.Substring(colon + 1);
        var cut = rest.IndexOfAny(new[] { ',', '\\' });
        if (cut >= 0) rest = rest.Substring(0, cut);
        return LabelOf(rest);
    }

    private static string? LabelOf(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var host = name.Trim();
        var dot = host.IndexOf('.');
        // Only a dot after the first character cuts, so ".local" stays whole.
        if (dot > 0) host = host.Substring(0, dot);
        return host.Length == 0 ? null : host;
    }

    private static bool SameHost(string? a, string? b)
        => a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
