namespace prineVio.Contracts;

/// <summary>What a maintenance execution was asked to do, read from its custom attributes.</summary>
public sealed class MaintenanceDetail
{
    public string? Operation { get; init; }
    public string? Server { get; init; }
    public string? Database { get; init; }
    public string? Target { get; init; }
    public string? Sql { get; init; }
    public string? Reason { get; init; }
    public Guid? EventGuid { get; init; }
}
