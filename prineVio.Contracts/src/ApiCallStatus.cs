using Alvavan.Shared.Logging;

namespace prineVio.Contracts;

/// <summary>Where services report an API read that failed or came back short.</summary>
public static class ApiCallStatus
{
    /// <summary>Writes the failure to the shared log, where the host's status banner can pick it up.</summary>
    public static void RecordFailure(string message) => SharedLogger.LogWarning("API call: " + message);
}
