namespace prineVio.Contracts;

/// <summary>The status a project reports: healthy, at risk, off track, blocked or no update yet.</summary>
public static class ProjectRagStatuses
{
    /// <summary>Every status, best first.</summary>
    public static IReadOnlyList<string> All { get; } = ["Healthy", "AtRisk", "OffTrack", "Blocked", "NoUpdate"];
}
