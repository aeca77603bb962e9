namespace prineVio.Contracts;

/// <summary>The result of a telemetry upload, as the API returns it.</summary>
public class ApiTelemetryIngestResultDto { }
