/*
 * Serialisable snapshot of an advise report, with server and client metadata. Name is excluded
 * from JSON. The constructor stamps the UTC creation time, the format version and the assembly
 * version. Deserialisation then overwrites these with any stored values. The client version
 * becomes empty when the assembly has no version.
 */
using System.Text.Json.Serialization;
using Advisor.Core.Reporting;
using Alvavan.Shared.Models;

namespace Advisor.Core.Snapshots;
public class AdviseSnapshot
{
    private const string CURRENT_VERSION = "1.1";

    [JsonIgnore]
    public string Name { get; set; }

    public string Version { get; set; }

    public string ClientVersion { get; set; }

    public string SQLServerName { get; set; }

    public string SQLServerVersion { get; set; }

    public DateTime Created { get; set; }

    public List<AdviseReportItem> Results { get; set; }

    public IDatabaseObject InstanceProperties { get; set; }

    // Deserialisation
    public AdviseSnapshot()
    {
        Created = DateTime.UtcNow;
        Version = CURRENT_VERSION;
        ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
    }
}
