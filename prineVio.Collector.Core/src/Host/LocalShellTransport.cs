/*
 * Runs a command as a child process with /bin/sh -c and returns its standard output. A non-zero
 * exit becomes an InvalidOperationException carrying the trimmed stderr, and cancellation kills
 * the process tree before rethrowing.
 */
using System.Diagnostics;

namespace prineVio.Collector.Core.Host;

/// <summary>Runs a shell command locally via /bin/sh.</summary>
public sealed class LocalShellTransport : IHostCommandTransport
{
    public async Task<string> RunCommandAsync(string command, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        var startInfo = new ProcessStartInfo("/bin/sh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes the whole command as one argument, so it needs no extra quoting.
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(command);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start /bin/sh for local host command.");

        try
        {
            // Both pipes are read concurrently before waiting for exit, so a child that fills
            // either output buffer cannot block.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            var stdout = await stdoutTask;

            if (process.ExitCode != 0)
            {
                var stderr = await stderrTask;
                throw new InvalidOperationException($"Local host command exited {process.ExitCode}: {stderr.Trim()}");
            }

            return stdout;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw;
        }
    }
}
