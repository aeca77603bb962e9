/*
 * Shared helpers for the collector tests: a PostgreSQL connection string read from the
 * environment, fresh temporary directories, and loggers that write nowhere.
 */
using Alvavan.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace prineVio.Collector.Tests;

public static class TestEnv
{
    /// <summary>tests/run exports it; the tests use their own names on that server.</summary>
    public static string Postgres => Environment.GetEnvironmentVariable("PRINEVIO_TEST_PG")
        ?? throw new InvalidOperationException("PRINEVIO_TEST_PG is not set; run the tests through tests/run.");

    /// <summary>
    /// Each call creates a new uniquely named directory under the system temp folder. Nothing here
    /// deletes it.
    /// </summary>
    public static string TempDir() => Directory.CreateTempSubdirectory("collector-test-").FullName;

    public static IAfLogger<T> Log<T>() => AfNullLogger<T>.Instance;

    /// <summary>
    /// A factory with no providers, so every logger created from it discards its output. One
    /// instance is shared by all tests.
    /// </summary>
    public static readonly ILoggerFactory Loggers = LoggerFactory.Create(_ => { });
}
