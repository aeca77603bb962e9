using System;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Alvavan.Shared.Logging;





namespace CommonUI.Misc;


/// <summary>
/// Queries the release-info endpoint, compares versions, downloads installers and opens release
/// notes. Only the latest-version lookup is cached.
/// </summary>
public class VersionChecker
{
    /// <summary>
    /// version, date, url for full release notes, url for direct download
    /// </summary>
    public struct UpdateInfo
    {
        public string version;
        public DateTime releaseDate;
        public string fullReleaseNotesUrl;
        public string directDownloadUrl;
        
        public string embeddedReleaseNotesUrl;
    }

    private const string PRODUCT_INFO_URL = "https://www.alvavan.com/api/GetReleaseInfo?productName=prinevio";
    // The release-info address; a run or a test points it elsewhere (e.g. 127.0.0.1) with the
    // PRINEVIO_RELEASE_INFO_URL environment variable or by setting this property.
    public static string ProductInfoUrl { get; set; } =
        Environment.GetEnvironmentVariable("PRINEVIO_RELEASE_INFO_URL") ?? PRODUCT_INFO_URL;
    private static readonly int WEBTIMEOUT = 5000; // 5 seconds for version check
    /// <summary>
    /// A failed lookup leaves the cache null and the flag false, so every later call retries the
    /// network. After the first success, the same value is returned for the rest of the process.
    /// </summary>
    private static UpdateInfo? cachedVersionInfo = null;
    private static bool haveCheckedForVersionInfo = false;

    public static UpdateInfo? GetLatestVersionInfo()
    {
        if (!haveCheckedForVersionInfo)
        {
            cachedVersionInfo = MakeAPICallForVersionInfo();
            if (cachedVersionInfo != null)
            {
                haveCheckedForVersionInfo = true; // Cache successful response
            }
        }
        return cachedVersionInfo;
    }

    /// <summary>
    /// Gets information about a specific version from the PrineVio API.
    /// This bypasses any caching and forces a fresh API call.
    /// </summary>
    /// <param name="specifiedVersion">The specific version to look up.</param>
    /// <returns>Information about the specified version, or an entry holding only the requested version if the request fails.</returns>
    public static UpdateInfo? GetVersionInfo(string specifiedVersion)
    {
        // Always a fresh request, and it never touches the latest-version cache.
        var request = MakeAPICallForVersionInfo(specifiedVersion);

        if (request == null)
        {
            // On failure a placeholder holding only the requested version is returned, with a
            // default date and null URLs. So this method never returns null, and callers must
            // check the URLs.
            request = new UpdateInfo { version = specifiedVersion };
        }

        return request;
        
    }

    
    private static string StripBuildMetadata(string version)
    {
        // System.Version cannot parse semver build metadata ("1.2.6+2e39daf").
        // Strip it before comparing; metadata never affects version precedence.
        if (string.IsNullOrEmpty(version))
        {
            // A missing version compares as the lowest possible version.
            return "0.0.0.0";
        }
        int plus = version.IndexOf('+');
        // Only the part after '+' is removed. For example, "1.2.6+2e39daf" becomes "1.2.6". Any
        // other suffix still reaches new Version and throws there.
        return plus >= 0 ? version.Substring(0, plus) : version;
    }

    /// <summary>
    /// Synchronized on a static method locks on the type. The latest lookup and the specific lookup
    /// therefore run one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private static UpdateInfo? MakeAPICallForVersionInfo(string? version = null)
    {
        ServicePointManager.Expect100Continue = false;
        // The version is appended with '&' as is. Any override of ProductInfoUrl must therefore
        // already carry a query string.
        string url = ProductInfoUrl + (version != null ? $"&Version={version}" : "");
        // A new client per call with a 5-second timeout. Send is synchronous, so the calling
        // thread, possibly the UI thread, blocks up to that long.
        using (HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(WEBTIMEOUT) })
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                try
                {
                    HttpResponseMessage response = httpClient.Send(request);
                    // Non-success statuses return null, which is not cached.
                    if (!response.IsSuccessStatusCode)
                    {
                        SharedLogger.LogEvent($"HTTP request failed with status code: {response.StatusCode} for URL: {url}");
                        return null!;
                    }

                    using (var stream = new StreamReader(response.Content.ReadAsStream()))
                    {
                        using (JsonDocument doc = JsonDocument.Parse(stream.ReadToEnd()))
                        {
                            var root = doc.RootElement;

                            // A missing field makes GetProperty throw, and a missing or null
                            // "date" makes DateTime.Parse("") throw. Both are caught below and
                            // yield null.
                            var versionInfo = new UpdateInfo
                            {
                                version = root.GetProperty("version").GetString(),
                                releaseDate = DateTime.Parse(root.GetProperty("date").GetString() ?? string.Empty),
                                fullReleaseNotesUrl = root.GetProperty("updateURL").GetString(),
                                embeddedReleaseNotesUrl = root.GetProperty("changesURL").GetString(),
                                directDownloadUrl = root.GetProperty("downloadURL").GetString()
                            };

                            // Compare with current version
                            var currentVersion = new Version(StripBuildMetadata(Application.ProductVersion));
                            
                            if (new System.Version(versionInfo.version ?? "0.0.0.0") > currentVersion)
                            {
                                SharedLogger.LogEvent("A new version is available.");
                                
                                return versionInfo;
                            }
                            else
                            {
                                SharedLogger.LogEvent("You are up to date.");
                                return versionInfo;
                            }
                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, network errors and parse errors all end here as null.
                    SharedLogger.LogError("Error checking for updates: " + ex.Message);
                    return null!;
                }
            }
        }
    }

    /// <summary>
    /// Compares against the entry assembly's version, not Application.ProductVersion as above. For
    /// example, latest "2.0.0" against current 1.9.3 gives true. No entry assembly counts as a
    /// major change, and an unparseable or null string counts as not major.
    /// </summary>
    public static bool IsMajorVersionChange(string latestVersionStr)
    {
        try
        {
            // Get current version of the executable
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            Version latestVersion = new Version(latestVersionStr);
            
            // Check if major version changed
            return currentVersion is null || (latestVersion.Major != currentVersion.Major);
        }
        catch
        {
            return false; // If there's any error in parsing versions, default to minor update
        }
    }

    /// <summary>
    /// Downloads the installer from the specified URL to the specified destination path.
    /// </summary>
    /// <param name="downloadUrl">The URL to download the installer from</param>
    /// <param name="destinationPath">The local path where the installer should be saved</param>
    /// <param name="progressCallback">Optional callback to report download progress (0-100)</param>
    /// <returns>The path to the downloaded installer if successful, null otherwise</returns>
    public static async Task<string> DownloadInstallerAsync(string downloadUrl, string destinationPath, Action<double?> progressCallback)
    {
        try
        {
            // Create HTTP client with extended timeout for large downloads
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(30); // 30 minutes timeout for large files

                // Send GET request to download the file
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A failing status throws into the catch below. That cleanup deletes whatever
                    // is at destinationPath, including a file that existed before this call.
                    response.EnsureSuccessStatusCode();

                    // Get content length if available
                    long? totalBytes = response.Content.Headers.ContentLength;

                    // Create file stream to write to
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        long totalBytesRead = 0;
                        byte[] buffer = new byte[8192];
                        int bytesRead;

                        // Read from response and write to file
                        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            totalBytesRead += bytesRead;

                            // Report progress if total size is known
                            if (totalBytes.HasValue && totalBytes.Value > 0 && progressCallback != null)
                            {
                                // Reported after every 8 KB chunk, rounded to one decimal. For
                                // example, 4,096,000 of 8,192,000 bytes gives 50.0. Without a
                                // Content-Length header, no progress is reported until the final
                                // call.
                                double progressPercentage = Math.Round((totalBytesRead / (double)totalBytes.Value) * 100, 1);
                                progressCallback(progressPercentage);
                            }
                        }

                        // Ensure 100% is reported at the end
                        if (progressCallback != null)
                        {
                            // 100 is always reported on success, even when the length was unknown.
                            progressCallback(100);
                        }

                        return destinationPath;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SharedLogger.LogError("Failed to download installer: " + ex.Message);

            // Clean up partial download if it exists
            try
            {
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }

            return null!;
        }
    }


    /// <summary>
    /// Uses the cached latest info and opens its full release-notes URL through the shell. A failed
    /// lookup or an empty URL only logs.
    /// </summary>
    public static void ViewChangeLog()
    {
        var version = GetLatestVersionInfo();
        if (!version.HasValue)
        {
            SharedLogger.LogEvent("Failed to retrieve latest version from web");
            return;
        }
        string changeLogURL = version.Value.fullReleaseNotesUrl;
        
        if (string.IsNullOrEmpty(changeLogURL))
        {
            SharedLogger.LogEvent("No change log URL available");
            return;
        }
        
        SharedLogger.LogEvent("Opening change log page " + changeLogURL);
        Alvavan.Shared.Utility.ProcessUtil.StartUsingShell(changeLogURL);
    }
}
