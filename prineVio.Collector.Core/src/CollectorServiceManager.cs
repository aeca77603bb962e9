using System.Runtime.InteropServices;

namespace prineVio.Collector.Core;

/// <summary>
/// Manages installation and lifecycle of the collector as a system service.
/// Windows: Windows Service registered through sc.exe.
/// Linux:   systemd unit file under /etc/systemd/system/.
/// </summary>
public static class CollectorServiceManager
{
    private const string DefaultServiceName = "prinevio-collector";

    public static bool Install(string executablePath, string? serviceName = null, string? displayName = null, string? description = null, string? serviceUser = null, string? servicePassword = null)
    {
        serviceName ??= DefaultServiceName;
        displayName ??= "prineVio Collector";
        description ??= "Collects data from this machine's network and pushes it to prineVio.";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return InstallWindows(executablePath, serviceName, displayName, description, serviceUser, servicePassword);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return InstallLinux(executablePath, serviceName, displayName, description, serviceUser);

        return false;
    }

    public static bool Uninstall(string? serviceName = null)
    {
        serviceName ??= DefaultServiceName;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return UninstallWindows(serviceName);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return UninstallLinux(serviceName);

        return false;
    }

    /// <summary>
    /// Re-applies the service's failure-recovery action manually. <c>sc config type= own</c> on
    /// the service wipes it, so the self-updater calls this after its <c>stop+delete</c> +
    /// <c>sc create</c> cycle to make sure the service comes back up after a crash.
    /// On Linux this is a no-op: the systemd unit already declares <c>Restart=on-failure</c>
    /// and that survives systemctl operations.
    /// </summary>
    public static void EnsureRecoveryActions(string? serviceName = null)
    {
        serviceName ??= DefaultServiceName;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try { ConfigureWindowsRecovery(serviceName); } catch { } // best-effort — never fails the caller
    }

    private static void ConfigureWindowsRecovery(string serviceName)
    {
        // failure actions are stored per-service and wiped by `sc config type= own`, so this
        // must be called on every fresh create AND after every self-update cycle. Restart after
        // 30s on the first failure, 10 min after that; reset the failure counter after a day.
        RunProcess("sc.exe", $"failure {serviceName} reset= 86400 actions= restart/30000/restart/600000/restart/600000");
    }

    public static ServiceStatus GetStatus(string? serviceName = null)
    {
        serviceName ??= DefaultServiceName;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return GetStatusWindows(serviceName);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return GetStatusLinux(serviceName);

        return ServiceStatus.Unsupported;
    }

    public static bool Start(string? serviceName = null)
    {
        serviceName ??= DefaultServiceName;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunProcess("sc.exe", $"start {serviceName}") == 0;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RunProcess("systemctl", $"start {serviceName}") == 0;
        return false;
    }

    public static bool Stop(string? serviceName = null)
    {
        serviceName ??= DefaultServiceName;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunProcess("sc.exe", $"stop {serviceName}") == 0;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RunProcess("systemctl", $"stop {serviceName}") == 0;
        return false;
    }

    private static bool InstallWindows(string exePath, string serviceName, string displayName, string description, string? serviceUser, string? servicePassword)
    {
        // The executable path is wrapped in escaped quotes so that the binPath value, itself
        // quoted on the sc.exe command line, keeps a path containing spaces as one token; "run"
        // follows as the agent's argument.
        var args = $"\\\"{exePath}\\\" run";
        var displayNameEscaped = displayName.Replace("\"", "\\\"");

        var createArgs = $"create {serviceName} binPath= \"{args}\" start= delayed-auto DisplayName= \"{displayNameEscaped}\"";

        if (!string.IsNullOrWhiteSpace(serviceUser))
        {
            var account = NormaliseServiceUser(serviceUser);
            // A message is printed only when normalisation changed the name, which happens only
            // for a bare local user.
            if (!string.Equals(account, serviceUser, StringComparison.Ordinal))
                Console.WriteLine($"  Treating service account '{serviceUser}' as local account '{account}'.");

            var accountEscaped = account.Replace("\"", "\\\"");
            createArgs += $" obj= \"{accountEscaped}\"";

            // Managed and virtual service accounts have no password to hand the SCM.
            if (!IsPasswordlessServiceAccount(account) && !string.IsNullOrWhiteSpace(servicePassword))
            {
                var passwordEscaped = servicePassword.Replace("\"", "\\\"");
                createArgs += $" password= \"{passwordEscaped}\"";
            }
        }

        var exitCode = 0;
        var stdout = "";
        var stderr = "";
        // Up to 10 attempts one second apart, so a service deleted just before can take up to
        // about 10 seconds to clear before creation is reported as failed.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            (exitCode, stdout, stderr) = RunProcessFull("sc.exe", createArgs);
            if (exitCode == 0) break;

            // A service that was just deleted lingers until the SCM releases it
            // (1072: marked for deletion, 1073: already exists) — wait and retry.
            var output = stderr + stdout;
            // Matching on both the error codes and the English text covers sc.exe builds that
            // print either form.
            var pendingDelete = output.Contains("1072")
                || output.Contains("1073")
                || output.Contains("marked for deletion", StringComparison.OrdinalIgnoreCase)
                || output.Contains("already exists", StringComparison.OrdinalIgnoreCase);
            // Any other failure is final; retrying would only repeat the same error.
            if (!pendingDelete) break;

            Thread.Sleep(1000);
        }

        if (exitCode != 0)
        {
            // sc.exe may write its failure message to stdout or stderr depending on Windows
            // version. Fall back to the exit code when neither carries a message.
            var msg = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim()
                    : !string.IsNullOrWhiteSpace(stdout) ? stdout.Trim()
                    : $"exit code {exitCode}";
            Console.Error.WriteLine($"sc.exe create failed: {msg}");
            return false;
        }

        var descriptionEscaped = description.Replace("\"", "\\\"");
        // A failure here leaves the service installed, just without a description; the exit code
        // is ignored.
        RunProcess("sc.exe", $"description {serviceName} \"{descriptionEscaped}\"");
        // This must run after every create, because the failure actions do not survive sc config
        // type= own.
        ConfigureWindowsRecovery(serviceName);

        if (!string.IsNullOrWhiteSpace(serviceUser))
            GrantInstallDirAccess(Path.GetDirectoryName(exePath), serviceUser);

        return true;
    }

    private static void GrantInstallDirAccess(string? installDir, string serviceUser)
    {
        if (string.IsNullOrWhiteSpace(installDir))
        {
            Console.Error.WriteLine("Warning: could not resolve the install directory to grant self-update permissions.");
            return;
        }

        var account = IcaclsAccount(NormaliseServiceUser(serviceUser));
        // A trailing backslash would escape the closing quote, so double it.
        var dir = installDir.EndsWith('\\') ? installDir + "\\" : installDir;
        // /grant:r replaces any earlier grant for this account instead of adding to it; (OI)(CI)
        // lets files and subfolders inherit Modify, and /T applies it to what already exists.
        var (exitCode, _, stderr) = RunProcessFull("icacls.exe", $"\"{dir}\" /grant:r \"{account}:(OI)(CI)M\" /T");
        if (exitCode == 0)
        {
            Console.WriteLine($"  Granted '{account}' modify rights on {installDir} (required for self-update).");
            return;
        }
        var msg = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : $"exit code {exitCode}";
        Console.Error.WriteLine($"Warning: could not grant '{account}' modify rights on {installDir} — self-update will fail until this is fixed ({msg}).");
        if (account.Contains('@'))
            Console.Error.WriteLine($"  '{account}' looks like a UPN; icacls cannot resolve UPNs. Re-run with the down-level form (DOMAIN\\user).");
    }

    private static bool UninstallWindows(string serviceName)
    {
        // Stop is best-effort, since it fails on a service that is already stopped, and delete
        // decides the result.
        RunProcess("sc.exe", $"stop {serviceName}");
        return RunProcess("sc.exe", $"delete {serviceName}") == 0;
    }

    private static ServiceStatus GetStatusWindows(string serviceName)
    {
        var output = RunProcessCapture("sc.exe", $"query {serviceName}");
        // sc query exits non-zero for an unknown service, and RunProcessCapture turns that into
        // null.
        if (output is null) return ServiceStatus.NotInstalled;
        if (output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)) return ServiceStatus.Running;
        if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) return ServiceStatus.Stopped;
        // Transitional states such as START_PENDING match neither word and are reported as
        // NotInstalled.
        return ServiceStatus.NotInstalled;
    }

    private static bool InstallLinux(string exePath, string serviceName, string displayName, string description, string? serviceUser)
    {
        // This fallback is used only when exePath has no directory part.
        var installDir = Path.GetDirectoryName(exePath) ?? "/opt/prinevio";

        // systemd `Description=` is what shows up in `systemctl status`. Use the
        // supplied displayName, with the description appended when there is one.
        var unitDescription = string.IsNullOrWhiteSpace(description)
            ? displayName
            : $"{displayName} — {description}";

        // The line carries its own newline, so when there is no user the template leaves no blank
        // line before Restart=.
        var userLine = string.IsNullOrWhiteSpace(serviceUser) ? "" : $"User={serviceUser}\n";

        // The indentation before the closing quotes is stripped from every line of this raw
        // string, so the unit file starts at column zero.
        var unit = $"""
            [Unit]
            Description={unitDescription}
            After=network.target
            # Never give up restarting. By default systemd stops restarting a unit
            # that fails StartLimitBurst (5) times within StartLimitIntervalSec (10s)
            # and leaves it dead until an operator intervenes. A collector that
            # crash-loops should keep backing off and retrying (RestartSec below),
            # not get permanently parked — so disable the start rate-limiter.
            StartLimitIntervalSec=0

            [Service]
            Type=notify
            ExecStart={exePath} run
            WorkingDirectory={installDir}
            {userLine}Restart=on-failure
            RestartSec=600
            KillSignal=SIGINT
            SyslogIdentifier={serviceName}
            Environment=DOTNET_ENVIRONMENT=Production

            [Install]
            WantedBy=multi-user.target
            """;

        var unitPath = $"/etc/systemd/system/{serviceName}.service";
        try
        {
            // This needs root, because writing under /etc/systemd/system otherwise throws and the
            // install returns false.
            File.WriteAllText(unitPath, unit);
            // daemon-reload must come before enable, or systemd will not yet know the new unit
            // file.
            RunProcess("systemctl", "daemon-reload");
            RunProcess("systemctl", $"enable {serviceName}");

            // When running as a dedicated service account, the unit file drops root privilege —
            // which means the self-updater can no longer write to the install directory. Hand it
            // to that account so it can write the new binaries on the next update.
            if (!string.IsNullOrWhiteSpace(serviceUser))
                ChownInstallDir(installDir, serviceUser);

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ChownInstallDir(string installDir, string serviceUser)
    {
        var (exitCode, _, stderr) = RunProcessFull("chown", $"-R \"{serviceUser}\" \"{installDir}\"");
        if (exitCode == 0)
        {
            Console.WriteLine($"  Gave '{serviceUser}' ownership of {installDir} (required for self-update).");
            return;
        }
        var msg = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : $"exit code {exitCode}";
        Console.Error.WriteLine($"Warning: could not give '{serviceUser}' ownership of {installDir} — self-update will fail until this is fixed ({msg}).");
    }

    private static bool UninstallLinux(string serviceName)
    {
        RunProcess("systemctl", $"stop {serviceName}");
        RunProcess("systemctl", $"disable {serviceName}");

        var unitPath = $"/etc/systemd/system/{serviceName}.service";
        // The unit is removed only after it has been stopped and disabled, so no symlink is left
        // pointing at a missing file.
        if (File.Exists(unitPath)) File.Delete(unitPath);

        RunProcess("systemctl", "daemon-reload");
        return true;
    }

    private static ServiceStatus GetStatusLinux(string serviceName)
    {
        // is-active exits non-zero for inactive units, so its output is read regardless of the
        // exit code; "inactive" counts as stopped only when the unit file is present.
        var (_, output, _) = RunProcessFull("systemctl", $"is-active {serviceName}");
        if (string.IsNullOrWhiteSpace(output)) return ServiceStatus.NotInstalled;

        var status = output.Trim();
        return status == "active" ? ServiceStatus.Running
             : status == "inactive" && File.Exists($"/etc/systemd/system/{serviceName}.service") ? ServiceStatus.Stopped
             : ServiceStatus.NotInstalled;
    }

    /// <summary>
    /// gMSA / virtual service accounts authenticate to AD using the machine account —
    /// there is no password to hand the SCM, so none is passed to sc.exe create.
    /// </summary>
    private static bool IsPasswordlessServiceAccount(string serviceUser)
    {
        if (string.IsNullOrWhiteSpace(serviceUser)) return false;
        // A trailing "$" marks a gMSA, for example "CORP\svc$".
        if (serviceUser.EndsWith("$", StringComparison.Ordinal)) return true;
        if (serviceUser.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (serviceUser.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Normalises a service account spec into the form passed to sc.exe via <c>obj=</c>.
    ///
    /// Accepts:
    ///   "DOMAIN\user"          → "DOMAIN\user" (unchanged)
    ///   "user@domain.local"    → "user@domain.local" (UPN, unchanged)
    ///   "user"                 → ".\user"  — bare local account.
    /// </summary>
    internal static string NormaliseServiceUser(string serviceUser)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceUser);
        var trimmed = serviceUser.Trim();

        if (trimmed.Contains('\\'))
        {
            // Already in DOMAIN\user form (includes DOMAIN\gmsa$ and NT SERVICE\name).
            return trimmed;
        }

        if (trimmed.Contains('@'))
        {
            // UPN — passed through as-is.
            return trimmed;
        }

        // Bare username — treat as a local account.
        return ".\\" + trimmed;
    }

    /// <summary>
    /// Converts a normalised service account into the form icacls accepts: a local
    /// account's ".\" prefix is stripped, everything else passes through unchanged.
    /// </summary>
    internal static string IcaclsAccount(string serviceUser)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceUser);
        var trimmed = serviceUser.Trim();

        // Only an exact ".\" prefix is removed; ".\bob" becomes "bob".
        if (!trimmed.StartsWith(".\\", StringComparison.Ordinal))
        {
            return trimmed;
        }

        return trimmed[2..];
    }

    private static int RunProcess(string command, string arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(command, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = System.Diagnostics.Process.Start(psi);
            // Both streams are drained before WaitForExit so a child that fills a pipe buffer
            // cannot block forever.
            process?.StandardOutput.ReadToEnd();
            process?.StandardError.ReadToEnd();
            process?.WaitForExit();
            // -1 means the process could not be started, so it is never mistaken for success.
            return process?.ExitCode ?? -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Run a child process and capture exit code + stdout + stderr. Used when sc.exe
    /// silently returns non-zero on create — we want the actual diagnostic message
    /// to report rather than a mysterious "refused".
    /// </summary>
    private static (int ExitCode, string Stdout, string Stderr) RunProcessFull(string command, string arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(command, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null) return (-1, "", "");
            // stdout is read to the end before stderr; a child that writes a lot to stderr first
            // could stall until stdout closes.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stdout, stderr);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }

    private static string? RunProcessCapture(string command, string arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(command, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = System.Diagnostics.Process.Start(psi);
            var stdout = process?.StandardOutput.ReadToEnd();
            process?.WaitForExit();
            // Any non-zero exit returns null, which callers treat as not installed.
            return process?.ExitCode == 0 ? stdout : null;
        }
        catch { return null; }
    }
}
