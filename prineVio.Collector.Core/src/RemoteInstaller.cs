/*
 * Installs the collector on a remote machine, either by piping a bash script over SSH or by
 * running PowerShell Invoke-Command over WinRM. Each public install method first checks the
 * pairing token, download URL, host and account against character allow-lists, and returns a
 * failed result without contacting the host if any check fails. It then builds a script that
 * creates the install directory, downloads the binary, runs its setup command with the token and
 * prints INSTALL_OK. A private runner starts the local ssh or powershell.exe process, and an
 * install succeeds only when that process exits with 0 and its output contains the marker.
 */
using System.Diagnostics;
using Alvavan.Shared.Logging;

namespace prineVio.Collector.Core;

public class RemoteInstaller
{
    private readonly IAfLogger<RemoteInstaller> _logger;

    public RemoteInstaller(IAfLogger<RemoteInstaller> logger) => _logger = logger;

    public async Task<RemoteInstallResult> InstallViaSshAsync(
        string host, string user, string collectorUrl, string pairingToken,
        CancellationToken ct = default)
    {
        // All checks run before logging or building the script, so rejected input is never logged
        // or sent; the Output field of these early results is empty.
        if (!IsValidPairingToken(pairingToken))
            return new RemoteInstallResult(false, "", "Invalid pairing token format.");
        if (!IsSafeCollectorUrl(collectorUrl))
            return new RemoteInstallResult(false, "", "Invalid collector download URL.");
        if (!IsSafeHost(host)) return new RemoteInstallResult(false, "", "Invalid host.");
        if (!IsSafeAccount(user)) return new RemoteInstallResult(false, "", "Invalid SSH user.");

        _logger.LogInformation("Installing collector on {User}@{Host} via SSH", user, host);

        // Because of set -e, bash stops at the first failing command, so a failed download or
        // setup never reaches the INSTALL_OK echo.
        var script = $"""
            set -e
            mkdir -p /opt/prinevio/collector
            cd /opt/prinevio/collector
            curl -sSL -o prinevio-collector '{collectorUrl}'
            chmod +x prinevio-collector
            ./prinevio-collector setup --token '{pairingToken}'
            echo "INSTALL_OK"
            """;

        var result = await RunSshAsync(host, user, script, ct);
        return result;
    }

    public async Task<RemoteInstallResult> InstallViaWinRmAsync(
        string host, string collectorUrl, string pairingToken,
        string? credential = null, CancellationToken ct = default)
    {
        if (!IsValidPairingToken(pairingToken))
            return new RemoteInstallResult(false, "", "Invalid pairing token format.");
        if (!IsSafeCollectorUrl(collectorUrl))
            return new RemoteInstallResult(false, "", "Invalid collector download URL.");
        if (!IsSafeHost(host)) return new RemoteInstallResult(false, "", "Invalid host.");
        // The credential is optional and is only validated when given.
        if (!string.IsNullOrEmpty(credential) && !IsSafeAccount(credential))
            return new RemoteInstallResult(false, "", "Invalid credential format (expected a bare account name).");

        _logger.LogInformation("Installing collector on {Host} via WinRM", host);

        // Setting ErrorActionPreference to Stop turns errors into terminating ones, so the marker
        // line is skipped when any earlier step fails.
        var script = $"""
            $ErrorActionPreference = 'Stop'
            $dir = 'C:\\Program Files\\Alvavan\\Collector'
            New-Item -ItemType Directory -Path $dir -Force | Out-Null
            Invoke-WebRequest -Uri '{collectorUrl}' -OutFile "$dir\\prinevio-collector.exe"
            & "$dir\\prinevio-collector.exe" setup --token '{pairingToken}'
            Write-Output "INSTALL_OK"
            """;

        var result = await RunPowerShellRemoteAsync(host, script, credential, ct);
        return result;
    }

    private async Task<RemoteInstallResult> RunSshAsync(string host, string user,
        string script, CancellationToken ct)
    {
        try
        {
            // accept-new trusts an unknown host key on first contact but refuses a changed one,
            // and ConnectTimeout gives up after 15 seconds; bash -s makes the remote shell read
            // the script from standard input.
            using var proc = Process.Start(new ProcessStartInfo("ssh",
                $"-o StrictHostKeyChecking=accept-new -o ConnectTimeout=15 {user}@{host} bash -s")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, UseShellExecute = false
            })!;

            // Line endings are normalized to LF so that bash on the remote host does not see
            // carriage returns when this runs on Windows.
            await proc.StandardInput.WriteAsync(script.ReplaceLineEndings("\n").AsMemory(), ct);
            // Closing standard input sends end-of-file, which lets bash -s finish reading and run
            // the script.
            proc.StandardInput.Close();
            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            var error = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            // A zero exit code alone is not enough: the marker proves that the script reached its
            // last line.
            var success = proc.ExitCode == 0 && output.Contains("INSTALL_OK");
            if (success) _logger.LogInformation("Remote install on {Host} succeeded", host);
            else _logger.LogError("Remote install on {Host} failed: {Error}", host, error);

            return new RemoteInstallResult(success, output, error);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct or a missing ssh executable,
            // becomes a failed result with the exception message instead of being thrown.
            _logger.LogError(ex, "SSH install failed for {Host}", host);
            return new RemoteInstallResult(false, "", ex.Message);
        }
    }

    private async Task<RemoteInstallResult> RunPowerShellRemoteAsync(
        string host, string script, string? credential, CancellationToken ct)
    {
        try
        {
            // Without a credential, the -Credential argument is left out.
            var credArg = !string.IsNullOrEmpty(credential) ? $"-Credential {credential}" : "";
            // The $$ raw string keeps single braces literal for the script block, and only double
            // braces are interpolated.
            var psScript = $$"""
                Invoke-Command -ComputerName {{host}} {{credArg}} -ScriptBlock { {{script}} }
                """;

            using var proc = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"{psScript}\"")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false
            })!;

            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            var error = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            var success = proc.ExitCode == 0 && output.Contains("INSTALL_OK");
            if (success) _logger.LogInformation("Remote install on {Host} succeeded", host);
            else _logger.LogError("Remote install on {Host} failed: {Error}", host, error);

            return new RemoteInstallResult(success, output, error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WinRM install failed for {Host}", host);
            return new RemoteInstallResult(false, "", ex.Message);
        }
    }

    // The pairing token and the account/host/URL strings flow from the operator on
    // the control plane into a remote start command. Each is restricted to known-safe
    // characters before it is ever interpolated into a remote SSH/PowerShell command,
    // so quoting or shell metacharacters cannot break the remote payload.

    private static bool IsValidPairingToken(string token) => !string.IsNullOrWhiteSpace(token)
        && token.Length <= 512
        && token.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Colons are allowed, so IPv6 literals such as fe80::1 pass.
    /// </summary>
    private static bool IsSafeHost(string host) => !string.IsNullOrWhiteSpace(host)
        && host.Length <= 255
        && host.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    private static bool IsSafeAccount(string account) => !string.IsNullOrWhiteSpace(account)
        && account.Length <= 256
        && account.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or '@' or '\\' or '$');

    private static bool IsSafeCollectorUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        // A well-formed URI with no whitespace or shell metacharacters cannot break out
        // of its own quoting when interpolated into the remote command.
        return !url.Any(c => c is '\'' or '"' or '$' or '`' or '&' or '|' or ';'
            or '<' or '>' or '(' or ')' or '\\' or ' ' or '\t' or '\r' or '\n');
    }
}

/// <summary>
/// Output holds the remote standard output; Error holds standard error, a validation message or an
/// exception message.
/// </summary>
public record RemoteInstallResult(bool Success, string Output, string Error);
