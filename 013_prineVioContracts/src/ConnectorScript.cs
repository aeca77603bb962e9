namespace prineVio.Contracts;

/// <summary>A collection script as the cloud API delivers it.</summary>
public class ConnectorScript
{
    /// <summary>The scope segments of a record from a per-database script.</summary>
    public static IReadOnlyList<string> PerDatabaseScopeSegments { get; } = ["database"];
}
