/*
 * Exercises the collector's logging through its public behaviour. It covers the buffering logger
 * provider with separate capture and ship level switches, the file logging that
 * AddCollectorLogging wires into a logger factory, and the scrubbing of secrets from log text and
 * from kept SQL statements. Each test builds its own objects, so no state is shared between them.
 */
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core.Logging;
using Xunit;

namespace prineVio.Collector.Tests;

public class LoggingTests
{
    [Fact]
    public void Buffered_lines_below_the_ship_level_travel_only_as_context_of_a_shipped_line()
    {
        // The context capacity of 2 is why only "two" and "three" travel with "shipped". "one" is
        // captured at Debug, but it is pushed out of the two-line context before the warning
        // arrives.
        var buffer = new InMemoryLogBuffer(capacity: 10, contextCapacity: 2);
        var capture = new DynamicLogLevelSwitch(LogLevel.Debug);
        // The first switch sets the capture level and the second sets the ship level. Lines
        // between the two levels are only held as context, so the drain below stays empty until a
        // Warning is logged.
        var logger = new BufferingLoggerProvider(buffer, capture, new DynamicLogLevelSwitch(LogLevel.Warning)).CreateLogger("test");

        logger.LogTrace("below capture");
        logger.LogDebug("one");
        logger.LogInformation("two");
        logger.LogInformation("three");
        Assert.Empty(buffer.DrainUpTo(10));

        logger.LogWarning("shipped");
        Assert.Equal(["two", "three", "shipped"], buffer.DrainUpTo(10).Select(e => e.Message));

        Assert.True(capture.TrySetFromString("trace"));
        // An unknown level name returns false and leaves the level as it was. The MinLevel check
        // shows that the lower-case "trace" set just before still holds.
        Assert.False(capture.TrySetFromString("loud"));
        Assert.Equal(LogLevel.Trace, capture.MinLevel);
    }

    [Fact]
    public void The_level_switch_alone_decides_so_a_debug_line_passes_once_debug_is_set()
    {
        var settings = new CollectorSettings { DataDirectory = TestEnv.TempDir() };
        var levelSwitch = new DynamicLogLevelSwitch();
        // The using block disposes the factory before the log file is read back, so the read
        // happens only after logging has ended.
        using (var loggers = LoggerFactory.Create(b => b.AddCollectorLogging(settings, levelSwitch)))
        {
            var logger = loggers.CreateLogger("test");
            logger.LogDebug("before");
            // A switch built with no argument filters Debug out, which is why "before" must be
            // absent. Changing the level affects the logger already created, without rebuilding
            // it.
            levelSwitch.TrySetFromString("Debug");
            logger.LogDebug("after");
        }
        // Single() requires exactly one file in the logs folder under the data directory.
        var logged = File.ReadAllText(Directory.GetFiles(Path.Combine(settings.DataDirectory, "logs")).Single());
        Assert.DoesNotContain("before", logged);
        Assert.Contains("[DBG] test: after", logged);
    }

    [Fact]
    public void Redaction_masks_passwords_bearer_tokens_and_api_keys()
    {
        Assert.Equal("Host=db;Password=***;User=sa Bearer *** api_key=***&x=1",
            LogRedaction.Scrub("Host=db;Password=s3cret;User=sa Bearer abc.def-1 api_key=k123&x=1"));
        // A kept statement's password literal is masked whole, doubled quotes included.
        Assert.Equal("ALTER LOGIN [app] WITH PASSWORD = '***';", prineVio.Collector.Core.Change.ChangeSignalNormaliser.ApplySqlTextPolicy(
            "ALTER LOGIN [app] WITH PASSWORD = 'it''s-s3cret';", prineVio.Collector.Core.Change.SqlTextPolicy.Truncated));
    }
}
