/*
 * Reads the entry assembly's version metadata once, at construction, falling back to the executing
 * assembly, and serves it through plain getters. The informational version is split at its first
 * '+' into version and commit hash; without it, the three-part assembly version is used and the
 * hash stays empty. The build date is the assembly file's last write time, else today's UTC date.
 */
using Microsoft.Extensions.Hosting;
using System.Reflection;
using prineVio.Core.Interfaces;

namespace prineVio.Core.Services;

/// <summary>
/// Service for application version information
/// </summary>
public class VersionService : IVersionService
{
    private readonly IHostEnvironment _environment;
    private readonly string _version;
    private readonly string _commitSha;
    private readonly string _buildDate;

    public VersionService(IHostEnvironment environment)
    {
        _environment = environment;

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        // ── Parse InformationalVersion (e.g. "0.1.0+abc1234" or "0.1.0-rc.1+sha") ───
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrEmpty(informational))
        {
            // Only the first '+' splits, so "0.1.0-rc.1+sha" gives version "0.1.0-rc.1" and commit
            // "sha": a pre-release suffix stays in the version.
            var plus = informational.IndexOf('+');
            if (plus >= 0)
            {
                _version = informational[..plus];
                _commitSha = informational[(plus + 1)..];
            }
            else
            {
                _version = informational;
                _commitSha = "";
            }
        }
        else
        {
            // Fallback: strip Revision so 0.210.366.0 → 0.210.366
            _version = assembly.GetName().Version?.ToString(3) ?? "Unknown";
            _commitSha = "";
        }

        _buildDate = GetBuildDate(assembly);
    }

    public string GetVersion() => _version;
    public string GetCommitSha() => _commitSha;
    public string GetBuildDate() => _buildDate;
    /// <summary>
    /// Unlike the other values, this is read from the host environment on each call rather than
    /// cached.
    /// </summary>
    public string GetEnvironment() => _environment.EnvironmentName;

    private static string GetBuildDate(Assembly assembly)
    {
        try
        {
            // An empty location, a missing file or a thrown exception all fall through to today's
            // UTC date, so the reported date is then the startup day.
            var location = assembly.Location;
            if (!string.IsNullOrEmpty(location) && File.Exists(location))
            {
                var lastWrite = File.GetLastWriteTimeUtc(location);
                return lastWrite.ToString("yyyy-MM-dd");
            }
        }
        catch
        {
            // Ignore errors, fallback below
        }

        return DateTime.UtcNow.ToString("yyyy-MM-dd");
    }
}
