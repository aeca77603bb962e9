/*
 * Entry point that picks its action from the first argument and returns the process exit code.
 * Settings, the log level switch and the in-memory log buffer are created before the switch, so
 * both verbs start from the same configured log level. Exit codes are 0 for success, 1 when setup
 * failed and 2 for bad usage.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using prineVio.Collector;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Logging;

// The collector program: "run" is the service itself (CollectorServiceManager installs it as
// "<exe> run"), "setup --token <token>" pairs this machine with the cloud (RemoteInstaller runs it).
var verb = args.FirstOrDefault();
var settings = CollectorSettings.Load();
var levelSwitch = new DynamicLogLevelSwitch();
levelSwitch.TrySetFromString(settings.LogLevel);
var logBuffer = new InMemoryLogBuffer();

switch (verb)
{
    case "run":
    {
        // args[1..] removes the verb, so the host sees only the arguments after "run". Args cannot
        // be empty here because the verb matched.
        var builder = Host.CreateApplicationBuilder(args[1..]);
        builder.Services.AddSystemd();
        // Log entries go to the configured collector logging and also to the in-memory buffer, and
        // both honour the same level switch.
        builder.Logging.AddCollectorLogging(settings, levelSwitch).AddProvider(new BufferingLoggerProvider(logBuffer, levelSwitch));
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton(levelSwitch);
        builder.Services.AddSingleton(logBuffer);
        builder.Services.AddHostedService<CollectorWorker>();
        await builder.Build().RunAsync();
        return 0;
    }
    case "setup":
    {
        var tokenAt = Array.IndexOf(args, "--token");
        // Rejects a missing --token and also a --token given as the last argument, where no value
        // follows it.
        if (tokenAt < 0 || tokenAt + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: prinevio-collector setup --token <pairing token>");
            return 2;
        }
        using var loggers = LoggerFactory.Create(b => b.AddCollectorLogging(settings, levelSwitch));
        var ok = await SetupCommand.RunAsync(settings, args[tokenAt + 1], loggers,
            exePath => CollectorServiceManager.Install(exePath), () => CollectorServiceManager.Start());
        return ok ? 0 : 1;
    }
    default:
        Console.Error.WriteLine("usage: prinevio-collector run | setup --token <pairing token>");
        return 2;
}
