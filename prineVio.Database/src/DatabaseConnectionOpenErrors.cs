using System.Data.Common;

using prineVio.Contracts;

namespace prineVio.Database;

/// <summary>
/// Tells a failure to reach the server apart from a failure inside one database, so a fan-out
/// stops at the first instead of reporting every database as skipped.
/// </summary>
public static class DatabaseConnectionOpenErrors
{
    private static readonly string[] ServerKeywords = ["Data Source", "Server", "Host", "Address"];

    /// <summary>
    /// True when <paramref name="error"/> says the server could not be reached; then
    /// <paramref name="openFailure"/> wraps it with a message that names the server and the
    /// database but nothing else of the connection string.
    /// </summary>
    public static bool TryBuildOpenFailure(Exception error, string connectionString, string databaseName, out Exception openFailure)
    {
        openFailure = error;
        if (DbErrorClassifier.Classify(error) != CollectionFailureKind.ProviderDown)
            return false;

        openFailure = new InvalidOperationException(
            $"Could not connect to server '{ServerOf(connectionString)}' for database '{databaseName}': {error.Message}", error);
        return true;
    }

    private static string ServerOf(string connectionString)
    {
        try
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (var keyword in ServerKeywords)
            {
                if (builder.TryGetValue(keyword, out var value) && value?.ToString() is { Length: > 0 } server)
                    return server;
            }
        }
        catch (ArgumentException)
        {
            // Not a keyword/value string: the server stays unnamed rather than leaking the text.
        }
        return "unknown";
    }
}
