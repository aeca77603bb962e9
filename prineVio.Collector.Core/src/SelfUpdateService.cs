using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Alvavan.Shared.Logging;

namespace prineVio.Collector.Core;

/// <summary>
/// Automatic self-update with rollback protection.
///
/// Flow:
///   1. ApplyUpdateAsync()
///      - Skip versions on the failed-version denylist
///      - Download the package and verify its SHA-256 checksum
///      - Optionally require the downloaded binary to be newer than the running one
///      - Rotate each current binary to .old and move the staged .new file into place
///      - Persist the state file with the pending version and rollback baseline
///   2. Next startup → RecoverPendingUpdateAsync()
///      - No pending update: nothing to do.
///      - Up to three startups with a pending update: let it prove itself.
///      - After that: roll back to the .old binaries when trusted, otherwise
///        re-download the exact pending version once, otherwise stay on the
///        current binaries.
///      - The failed pending version is recorded on a bounded denylist.
///   3. Healthy startup → CommitPendingUpdate()
///      - Clear the pending state and delete the .old backups.
/// </summary>
public class SelfUpdateService
{
    private readonly IAfLogger<SelfUpdateService> _logger;
    private readonly UpdateStateStore _stateStore;

    // Versions this install already failed on, so we never pull the same
    // broken artifact again. Loaded lazily from the state file.
    private HashSet<string>? _failedVersions;

    public SelfUpdateService(IAfLogger<SelfUpdateService> logger, UpdateStateStore stateStore)
    {
        _logger = logger;
        _stateStore = stateStore;
    }

    /// <summary>
    /// Apply an update: download, stage, swap.
    /// </summary>
    public async Task<bool> ApplyUpdateAsync(string downloadUrl, string? expectedChecksum = null, string? targetVersion = null, bool requireNewerThanRunning = true, CancellationToken ct = default)
    {
        // The denylist check is skipped when requireNewerThanRunning is false, so a forced update
        // can re-apply a version that failed before. A null or blank targetVersion never matches
        // the denylist.
        if (requireNewerThanRunning && IsFailedVersion(targetVersion))
        {
            _logger.LogWarning("Refusing to apply v{Version}: it is on the failed-version denylist.", targetVersion);
            return false;
        }

        // Load the existing state so the failed-version list is carried forward;
        // only the pending-update fields are reset.
        var state = _stateStore.Load();
        // A missing target version is stored as "(unknown)" rather than null, because a null
        // PendingVersion would make HasPendingUpdate false and startup recovery would ignore this
        // update.
        state.PendingVersion = targetVersion ?? "(unknown)";
        state.PreviousVersion = CurrentVersion();
        state.DownloadUrl = downloadUrl;
        state.Checksum = expectedChecksum;
        // Resetting the recovery fields here means a new update never inherits the attempt count,
        // redownload flag or added-file list of an earlier pending update.
        state.AttemptCount = 0;
        state.RedownloadAttempted = false;
        state.RollbackTrusted = true;
        state.AddedFiles.Clear();
        state.StagedAtUtc = DateTime.UtcNow;

        return await DownloadStageAndSwapAsync(state, ct, requireNewerThanRunning);
    }

    private async Task<bool> DownloadStageAndSwapAsync(UpdateState state, CancellationToken ct, bool requireNewerThanRunning = false)
    {
        // Callers must set DownloadUrl first. ApplyUpdateAsync always sets it, and the recovery
        // path only calls this after checking it is non-empty.
        var downloadUrl = state.DownloadUrl!;
        _logger.LogInformation("Downloading update from {Url}", downloadUrl);

        // The random suffix gives each attempt its own scratch directory, so concurrent or
        // leftover runs cannot mix files. The finally block removes it on every exit path.
        var tempDir = Path.Combine(Path.GetTempPath(), $"prinevio-update-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        try
        {
            var downloadPath = Path.Combine(tempDir, "update-package");

            using var http = CollectorHttp.Create(downloadUrl, TimeSpan.FromMinutes(10));
            // Stream the response to disk instead of buffering the whole
            // package in memory.
            await using (var stream = await http.GetStreamAsync(downloadUrl, ct))
            await using (var file = File.Create(downloadPath))
            {
                await stream.CopyToAsync(file, ct);
                await file.FlushAsync(ct);
            }

            _logger.LogInformation("Download complete ({Size} bytes)", new FileInfo(downloadPath).Length);

            // An update whose server offers no checksum is not safe to swap in.
            // Refuse it before it is moved into the install directory.
            if (string.IsNullOrEmpty(state.Checksum))
            {
                _logger.LogError("Update to v{Version} has no checksum; refusing to apply an unverified binary.",
                    state.PendingVersion);
                return false;
            }

            var actualChecksum = await ComputeChecksumAsync(downloadPath, ct);
            // The hash is written as lowercase hex and compared case-insensitively, so an
            // uppercase expected checksum still matches.
            if (!string.Equals(actualChecksum, state.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError("Checksum mismatch: expected {Expected}, got {Actual}",
                    state.Checksum, actualChecksum);
                return false;
            }

            _logger.LogInformation("Checksum verified");

            // Determine if it's a zip (multi-file) or a single binary
            var extractDir = Path.Combine(tempDir, "extracted");
            Directory.CreateDirectory(extractDir);

            if (IsZipFile(downloadPath))
            {
                ZipFile.ExtractToDirectory(downloadPath, extractDir, overwriteFiles: true);
            }
            else
            {
                // Single binary: place it under the service binary's name.
                var binaryName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "prinevio-collector.exe"
                    : "prinevio-collector";
                var singleFile = Path.Combine(extractDir, binaryName);
                // The raw download is renamed rather than copied. Its own path is then empty,
                // which is fine because only extractDir is read from here on.
                File.Move(downloadPath, singleFile);
            }

            // This check runs on the extracted tree, so a zip package must contain the service
            // binary at its root to pass.
            if (requireNewerThanRunning && !DownloadedBinaryIsNewer(extractDir))
                return false;

            // Staging-path safety: every file the package will put in place must
            // resolve to a path inside the install directory, so a '../' entry
            // cannot write a file elsewhere.
            var installDir = AppContext.BaseDirectory;
            var fullInstallDir = Path.GetFullPath(installDir);

            try
            {
                var files = Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories);

                var resolvedTargets = new List<string>();
                foreach (var sourcePath in files)
                {
                    var relativePath = Path.GetRelativePath(extractDir, sourcePath);
                    // GetFullPath collapses '..' segments, so the containment check below sees
                    // where the entry would really land.
                    var targetPath = Path.GetFullPath(Path.Combine(installDir, relativePath));
                    if (!IsWithin(fullInstallDir, targetPath))
                    {
                        _logger.LogError(
                            "Refusing update package: entry '{Entry}' resolves outside the install directory.",
                            relativePath);
                        // Returning here can leave .new files that were already copied for earlier
                        // entries in the install directory. No live binary has been replaced yet.
                        return false;
                    }

                    var newPath = targetPath + ".new";
                    var targetDir = Path.GetDirectoryName(targetPath)!;
                    Directory.CreateDirectory(targetDir);
                    // Every file is staged as a sibling .new first, so the later swap is a
                    // same-volume move rather than a copy.
                    File.Copy(sourcePath, newPath, overwrite: true);
                    resolvedTargets.Add(targetPath);
                }

                // Persist the baseline BEFORE the swap so a crash mid-swap still has a
                // recoverable record.
                _stateStore.Save(state);

                // Track any newly added files (not in the old set at all).
                foreach (var addedPath in PerformSwap(installDir, resolvedTargets))
                {
                    // The duplicate check matters when recovery reuses the same state object for a
                    // redownload, which adds the same files a second time.
                    if (!state.AddedFiles.Contains(addedPath, StringComparer.OrdinalIgnoreCase))
                        state.AddedFiles.Add(addedPath);
                }

                // Persist the full added-file list as soon as the swap completes so a
                // crash during restart still has the rollback target-remove list.
                _stateStore.Save(state);
            }
            catch (UnauthorizedAccessException accessEx)
            {
                var remedy = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "re-run the installer (which grants the service account Modify there) or grant it Modify manually"
                    : "ensure the service account owns the install directory (chown) or can otherwise write to it";
                _logger.LogError(accessEx,
                    "Update failed: the service account cannot write to the install directory ({InstallDir}). Self-update needs write access there; {Remedy}.",
                    installDir, remedy);
                return false;
            }

            _logger.LogInformation("Update applied. Service will restart.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update failed");
            return false;
        }
        finally
        {
            // Clean up temp
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Per-file swap: move each current binary aside to .old, then put the
    /// staged .new file in its place. Returns the relative paths of NEW files
    /// (those with no pre-existing target) so rollback can remove them too.
    /// </summary>
    private static List<string> PerformSwap(string installDir, IEnumerable<string> stagedTargets)
    {
        var added = new List<string>();

        // stagedTargets were resolved and containment-checked by the caller.
        foreach (var targetPath in stagedTargets)
        {
            var stagedPath = targetPath + ".new";

            // A target whose .new file has disappeared is skipped, and the file already in place
            // is left untouched.
            if (!File.Exists(stagedPath)) continue;

            var oldPath = targetPath + ".old";

            if (File.Exists(targetPath))
            {
                // Existing file: rotate to .old first, then move staged -> target.
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(targetPath, oldPath);
            }
            else
            {
                // New file: no old version to preserve. Record it relative to the
                // install root so rollback can remove it from the right place.
                added.Add(Path.GetRelativePath(installDir, targetPath));
            }

            MoveIntoPlace(stagedPath, targetPath);
        }

        return added;
    }

    /// <summary>
    /// Conservative service-name shape check. The name is interpolated into a
    /// shell/PowerShell restart command, so only plain service-name characters
    /// are accepted.
    /// </summary>
    private static bool IsSafeServiceName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 256 &&
        name.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// True when <paramref name="candidate"/> is still inside
    /// <paramref name="fullInstallDir"/> (a fully-resolved directory path).
    /// Pure string math: Path.GetFullPath has already resolved dot segments, so
    /// a traversal ('..') shows up as escaping the directory here.
    /// </summary>
    private static bool IsWithin(string fullInstallDir, string candidate)
    {
        var root = fullInstallDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The root is compared with a separator appended, so a sibling such as "/opt/app2" does
        // not count as inside "/opt/app". The comparison is ordinal and case-sensitive on every
        // platform.
        return string.Equals(candidate, root, StringComparison.Ordinal)
            || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Restart the service. On Windows, defers the stop-then-start to a
    /// background PowerShell process so the currently running process can
    /// fully exit first; the background command retries the start until the
    /// service is running. On other platforms, asks systemctl to restart it.
    /// </summary>
    public static void RestartService(string serviceName = "prinevio-collector")
    {
        if (!IsSafeServiceName(serviceName))
        {
            // Never interpolate an unvalidated name into a restart command.
            Environment.Exit(1);
            return;
        }

        // Windows PowerShell is resolved by absolute path when present.
        const string loopBody =
            "Start-Sleep -Seconds 2; " +
            "Stop-Service -Name '{SVC}' -Force -ErrorAction SilentlyContinue; " +
            "for ($i = 0; $i -lt 10; $i++) { " +
            "try { Start-Service -Name '{SVC}' -ErrorAction Stop } catch { } " +
            "if ((Get-Service -Name '{SVC}').Status -eq 'Running') { break } " +
            "Start-Sleep -Seconds 3 " +
            "}";
        var psCommand = loopBody.Replace("{SVC}", serviceName);

        var posh = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

        try
        {
            var p = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Process.Start(new ProcessStartInfo
                {
                    FileName = File.Exists(posh) ? posh : "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -Command \"{psCommand}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                })
                : Process.Start("systemctl", $"restart {serviceName}");

            if (p is null)
                Environment.Exit(1);
        }
        catch
        {
            Environment.Exit(1);
        }

        // Immediately exit so the service manager sees the process stop.
        Environment.Exit(1);
    }

    /// <summary>
    /// Finalise a pending update on healthy startup: release the running and
    /// pending versions from the failed-version list, clear the pending state
    /// and delete the .old backup files.
    /// </summary>
    public void CommitPendingUpdate()
    {
        var state = _stateStore.Load();
        if (!state.HasPendingUpdate) return;

        _logger.LogInformation("Update to v{Version} verified healthy; finalising.", state.PendingVersion);

        // Release this successful target from the failed-version list, also
        // matching normalized version forms.
        var runningVersion = CurrentVersion();
        var runningNorm = CollectorVersion.Normalize(runningVersion);
        var pendingNorm = CollectorVersion.Normalize(state.PendingVersion);
        state.FailedVersions.RemoveAll(v =>
            string.Equals(v, runningVersion, StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, state.PendingVersion, StringComparison.OrdinalIgnoreCase)
            || (runningNorm != null && CollectorVersion.Normalize(v) == runningNorm)
            || (pendingNorm != null && CollectorVersion.Normalize(v) == pendingNorm));

        state.ClearPending();
        // PersistState also drops the cached denylist, so IsFailedVersion sees the entries removed
        // above.
        PersistState(state);

        // The backups are deleted only after the cleared state is saved. If a crash happens in
        // between, there is no pending record that could point at missing .old files.
        DeleteOldFiles();
    }

    /// <summary>
    /// Recover from a failed pending update on startup.
    /// </summary>
    public async Task<UpdateRecoveryOutcome> RecoverPendingUpdateAsync(CancellationToken ct = default)
    {
        var state = _stateStore.Load();
        if (!state.HasPendingUpdate)
            return UpdateRecoveryOutcome.None;

        // Count this startup attempt.
        state.AttemptCount++;
        _stateStore.Save(state);

        if (state.AttemptCount <= 3)
        {
            _logger.LogInformation(
                "Pending update v{Version} on startup attempt {Attempt}/{Max}; allowing it to prove itself.",
                state.PendingVersion, state.AttemptCount, 3);
            return UpdateRecoveryOutcome.Continue;
        }

        _logger.LogWarning("Pending update v{Version} failed to start after {Attempts} attempts; recovering.",
            state.PendingVersion, state.AttemptCount);

        // 1) Preferred: roll back to the previously-working binaries.
        if (state.RollbackTrusted && RollbackToPrevious(state.AddedFiles))
        {
            var rolledBackTo = state.PreviousVersion;
            MarkPendingFailed(state);
            _logger.LogWarning("Rolled back to previous binaries (v{Version}).", rolledBackTo);
            return UpdateRecoveryOutcome.RolledBack;
        }

        // 2) Fallback: re-download the exact pending version once, from the URL
        // stored in state.
        if (!string.IsNullOrEmpty(state.DownloadUrl) && !state.RedownloadAttempted)
        {
            _logger.LogWarning("No rollback target; re-downloading once from {Url}.", state.DownloadUrl);
            state.RedownloadAttempted = true;
            state.RollbackTrusted = false; // previous set is gone; only this redownload is possible now
            // The redownload passes requireNewerThanRunning as false, since the version on disk
            // may already equal the pending one. The attempt count restarts from zero for the new
            // binaries.
            state.AttemptCount = 0;

            // If the redownload fails, RedownloadAttempted is set only in memory at this point.
            // MarkPendingFailed below clears the pending state anyway.
            if (await DownloadStageAndSwapAsync(state, ct))
                return UpdateRecoveryOutcome.Repaired;
        }

        // 3) Last resort: mark the failed version blocked and stay on the
        // current binaries so the daemon remains available.
        var failedVersion = state.PendingVersion;
        MarkPendingFailed(state);
        _logger.LogError("Update recovery exhausted for v{Version}; staying on current binaries.", failedVersion);
        return UpdateRecoveryOutcome.Exhausted;
    }

    private void PersistState(UpdateState state)
    {
        _stateStore.Save(state);
        // Clearing the cache keeps IsFailedVersion from answering with a denylist loaded before
        // this save.
        _failedVersions = null; // force reload of the newly persisted denylist
    }

    private void MarkPendingFailed(UpdateState state)
    {
        if (!string.IsNullOrEmpty(state.PendingVersion) &&
            !state.FailedVersions.Contains(state.PendingVersion, StringComparer.OrdinalIgnoreCase))
        {
            state.FailedVersions.Add(state.PendingVersion);
            // Older entries sit at the front, so trimming from index 0 keeps the 20 most recent
            // failures. Adding a 21st entry drops the oldest one.
            const int maxFailedVersions = 20;
            var overflow = state.FailedVersions.Count - maxFailedVersions;
            if (overflow > 0) state.FailedVersions.RemoveRange(0, overflow);
        }

        state.ClearPending();
        PersistState(state);
    }

    /// <summary>Restore *.old binaries and remove files added by the failed update.</summary>
    private bool RollbackToPrevious(IEnumerable<string> addedFiles)
    {
        try
        {
            var installDir = AppContext.BaseDirectory;

            var oldFiles = EnumerateOldFiles(installDir);
            if (oldFiles.Length == 0) return false;

            foreach (var oldFile in oldFiles)
            {
                // Removes the 4-character ".old" suffix. For example, "bin/a.dll.old" is restored
                // to "bin/a.dll".
                var target = oldFile[..^4]; // strip ".old"
                MoveIntoPlace(oldFile, target);
            }

            foreach (var addedRel in addedFiles)
            {
                try
                {
                    // A failure to delete one added file is ignored, so a single locked file does
                    // not cancel a rollback whose restores already finished.
                    var p = Path.Combine(installDir, addedRel);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rollback to previous binaries failed.");
            return false;
        }
    }

    private static void DeleteOldFiles()
    {
        try
        {
            foreach (var f in EnumerateOldFiles(AppContext.BaseDirectory))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// <summary>All *.old backup files anywhere under the install tree.</summary>
    private static string[] EnumerateOldFiles(string installDir) =>
        Directory.GetFiles(installDir, "*.old", SearchOption.AllDirectories);

    /// <summary>
    /// Move <paramref name="source"/> onto <paramref name="target"/>: delete any
    /// existing target first, then mark it executable on Unix.
    /// </summary>
    private static void MoveIntoPlace(string source, string target)
    {
        // File.Move does not overwrite here, so the target is deleted first. For a short moment
        // between the two calls, the target does not exist.
        if (File.Exists(target)) File.Delete(target);
        File.Move(source, target);

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            Process.Start("chmod", $"+x \"{target}\"")?.WaitForExit();
    }

    /// <summary>The version of the running entry assembly, or null when unknown.</summary>
    private static string? CurrentVersion()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version == null ? null : version.ToString();
    }

    /// <summary>
    /// Restart-loop guard: the downloaded service binary must report a version
    /// strictly newer than the running binary; otherwise the swap is refused.
    /// </summary>
    private bool DownloadedBinaryIsNewer(string extractDir)
    {
        var binaryName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "prinevio-collector.exe"
            : "prinevio-collector";
        var extractedBinary = Path.Combine(extractDir, binaryName);

        if (!File.Exists(extractedBinary))
        {
            _logger.LogWarning("Update package contains no '{Binary}' to version-check — refusing the swap.",
                binaryName);
            return false;
        }

        var downloaded = CollectorVersion.ReadFileVersion(extractedBinary);
        var running = CollectorVersion.Normalize(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version);

        if (downloaded is null)
        {
            _logger.LogWarning("Downloaded collector has no readable version — refusing the swap.");
            return false;
        }

        // An unknown running version must vote NO.
        if (running is null)
        {
            _logger.LogWarning("Cannot determine the running collector version — refusing the automatic swap (an operator-forced update bypasses this check).");
            return false;
        }

        // Must be STRICTLY newer, not merely different, so a stale binary can
        // never downgrade the collector.
        if (downloaded <= running)
        {
            _logger.LogWarning(
                "Downloaded collector v{Downloaded} is not newer than the running v{Running} — refusing the swap. The served binary likely lags the version the server advertised; republish the collector binary or set Collector:Version on the server.",
                downloaded, running);
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="version"/> is on the denylist of versions this
    /// install already failed to start. Loads the denylist lazily from the
    /// state file so updates never hit the same broken artifact.
    /// </summary>
    public bool IsFailedVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;

        // The denylist is cached on first use. Only PersistState clears it, so changes saved some
        // other way are not seen until then.
        _failedVersions ??= new HashSet<string>(
            _stateStore.Load().FailedVersions, StringComparer.OrdinalIgnoreCase);
        if (_failedVersions.Contains(version)) return true;

        // Versions are normalized before comparison so different forms of the
        // same version still match.
        var normalized = CollectorVersion.Normalize(version);
        return normalized != null &&
            _failedVersions.Any(v => CollectorVersion.Normalize(v) == normalized);
    }

    private static async Task<string> ComputeChecksumAsync(string filePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // The hash is returned as lowercase hex to match the form the comparison expects, for
        // example "ab12...".
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool IsZipFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // ZIP starts with PK\x03\x04
            Span<byte> header = stackalloc byte[4];
            // A file shorter than 4 bytes, or one that cannot be read, is treated as a single
            // binary rather than a zip.
            if (stream.Read(header) < 4) return false;
            return header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04;
        }
        catch { return false; }
    }
}
