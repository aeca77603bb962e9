/*
 * Hosts a web page inside a WinForms control, using WebView2 when its runtime is found and the
 * legacy WebBrowser control otherwise. The choice is made once in the constructor, and every
 * public method branches on whichever backing field is non-null. WebView2 setup runs
 * asynchronously, and its completion handler resolves a shared completion source that each
 * WebView2 operation awaits first. TryNavigateToUrlAsync adds a static HTML cache that is filled
 * from the rendered page and replayed through NavigateToString on later calls. Public operations
 * log failures to a file instead of throwing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Common.UtilityDialogs;
using System.Collections.Concurrent;
using Alvavan.Shared.Utility;

namespace CommonUI.Components
{
    public class AfWebBrowser : UserControl
    {
        // Cache the loaded page HTML per URL so repeated navigations are served from memory.
        private static readonly ConcurrentDictionary<string, string?> _pageCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only one of this and fallbackWebBrowser is assigned, by the constructor path, and
        /// neither is reassigned afterward.
        /// </summary>
        private WebView2? webView2;
        private WebBrowser? fallbackWebBrowser;
        private string? urlAllowToDisplay;
        /// <summary>
        /// Written only by TryNavigateToUrlAsync; a later call overwriting it makes the earlier
        /// call return false.
        /// </summary>
        private string? _pendingNavigationUrl;  // tracks the URL whose navigation is in-flight
        /// <summary>
        /// Resolved once by the WebView2 init path. On the fallback path nothing resolves it, so
        /// only the WebView2 branches await it.
        /// </summary>
        private TaskCompletionSource<bool> initializationTaskSource = new TaskCompletionSource<bool>();
        private bool _isStatusBarEnabled = true;

        public AfWebBrowser()
        {
            InitializeComponent();
            if (IsWebView2RuntimeInstalled())
            {
                InitializeWebView2();
            }
            else
            {
                InitializeFallbackWebBrowser();
            }
        }

        /// <summary>
        /// Can be set before WebView2 is ready; the stored value is applied again by the init
        /// completion handler.
        /// </summary>
        [DefaultValue(true)]
        public bool IsStatusBarEnabled
        {
            get => _isStatusBarEnabled;
            set
            {
                _isStatusBarEnabled = value;
                ApplyStatusBarSetting();
            }
        }

        private void InitializeComponent()
        {
        }

        private void InitializeWebView2()
        {
            webView2 = new WebView2
            {
                Dock = DockStyle.Fill
            };
            // Subscribed before initialization starts so the completion event, which resolves
            // initializationTaskSource, cannot be missed.
            webView2.CoreWebView2InitializationCompleted += WebView2_CoreWebView2InitializationCompleted;
            Controls.Add(webView2);

            // Not awaited: the constructor returns before the core exists, and callers wait
            // through EnsureWebView2InitializedAsync.
            InitializeAsync();
        }

        /// <summary>
        /// async void because it is started from the constructor. The catch keeps environment or
        /// core creation failures from escaping and marks initialization failed so that waiters are
        /// released.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                // Browser profile data goes in a fixed subfolder of the user's local application
                // data folder, shared by every instance.
                string env_path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "prineVio", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: env_path,
                    options: null);
                await webView2!.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                LogError("Initialization error: " + ex.Message);
                initializationTaskSource.TrySetResult(false);
            }
        }

        private void InitializeFallbackWebBrowser()
        {
            fallbackWebBrowser = new WebBrowser
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(fallbackWebBrowser);
        }

        private void WebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure the user sees an error dialog as well as the log entry, and later
            // WebView2 operations throw inside EnsureWebView2InitializedAsync.
            if (!e.IsSuccess)
            {
                MsgDialog.ShowError("WebView2 initialization failed: " + e.InitializationException.Message);
                LogError("Initialization completed with error: " + e.InitializationException.Message);
                initializationTaskSource.SetResult(false);
            }
            else
            {
                // Settings that need CoreWebView2 are applied before the completion source is
                // resolved, so the first navigation already has them.
                webView2!.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                webView2.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
                ApplyStatusBarSetting();
                initializationTaskSource.SetResult(true);
            }
        }

        /// <summary>
        /// Does nothing until CoreWebView2 exists, so an early property set only takes effect
        /// through the call in the init handler.
        /// </summary>
        private void ApplyStatusBarSetting()
        {
            if (webView2?.CoreWebView2 != null)
            {
                webView2.CoreWebView2.Settings.IsStatusBarEnabled = _isStatusBarEnabled;
            }
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own popup window.
            // Absolute http and https links go to the system shell instead; any other scheme, or a
            // relative or malformed URI, is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? requested)
                && (requested.Scheme == Uri.UriSchemeHttp || requested.Scheme == Uri.UriSchemeHttps))
            {
                ProcessUtil.StartUsingShell(e.Uri);
            }
        }

        /// <summary>
        /// Returns at once if initialization has already finished. It throws
        /// InvalidOperationException on failure, and the public methods catch and log that
        /// exception.
        /// </summary>
        public async Task EnsureWebView2InitializedAsync()
        {
            if (!initializationTaskSource.Task.IsCompleted)
            {
                await initializationTaskSource.Task;
            }
            if (!initializationTaskSource.Task.Result)
            {
                throw new InvalidOperationException("WebView2 initialization failed.");
            }
        }

        /// <summary>
        /// Sets Source without waiting for the load; unlike TryNavigateToUrlAsync, it neither
        /// caches the page nor updates _pendingNavigationUrl.
        /// </summary>
        public async Task NavigateToUrl(string url)
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    urlAllowToDisplay = url;
                    webView2.Source = new Uri(url);
                }
                else if (fallbackWebBrowser != null)
                {
                    fallbackWebBrowser.Navigate(url);
                }
            }
            catch (Exception ex)
            {
                LogError("Navigate to URL error: " + ex.Message);
            }
        }

        /// <summary>
        /// Navigates to the URL using the internal WebView2 if available.
        /// Caches the loaded HTML source per URL so repeated navigations are instant.
        /// Returns false when navigation fails or is superseded (no exception thrown).
        /// </summary>
        public async Task<bool> TryNavigateToUrlAsync(string url)
        {
            try
            {
                // The lookup ignores case, so URLs that differ only in letter case share one cache
                // entry.
                if (_pageCache.TryGetValue(url, out string? cachedContent))
                {
                    // Cache hit — paint the stored HTML directly, no network needed
                    urlAllowToDisplay = url;
                    try
                    {
                        await DisplayCachedHtml(cachedContent);
                        return true;
                    }
                    catch (ArgumentException)
                    {
                        // A stored page that cannot be loaded as a string is dropped and fetched live.
                        _pageCache.TryRemove(url, out _);
                    }
                }

                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    urlAllowToDisplay = url;
                    _pendingNavigationUrl = url;   // guard against double-caching on stale events

                    var navigationCompletedTaskSource = new TaskCompletionSource<bool>();

                    // Removes itself on the first NavigationCompleted, so the await below sees
                    // exactly one event, whichever navigation raised it.
                    void NavigationCompletedHandler(object? s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        webView2.NavigationCompleted -= NavigationCompletedHandler;
                        navigationCompletedTaskSource.TrySetResult(e.IsSuccess);
                    }

                    webView2.NavigationCompleted += NavigationCompletedHandler;
                    // The handler is attached before Source is set so that a fast completion is
                    // not missed.
                    webView2.Source = new Uri(url);

                    // Waits with no timeout. A failed navigation, or one replaced by a newer
                    // navigation, resolves with IsSuccess false.
                    bool success = await navigationCompletedTaskSource.Task;

                    // Only cache if this URL is still the active navigation (not superseded)
                    bool stillCurrent = string.Equals(_pendingNavigationUrl, url, StringComparison.OrdinalIgnoreCase);

                    if (success && stillCurrent)
                    {
                        try
                        {
                            // ExecuteScriptAsync returns the result as JSON, so the HTML arrives
                            // as a quoted, escaped string that Deserialize<string> turns back into
                            // markup.
                            var outerHtml = await webView2.CoreWebView2.ExecuteScriptAsync(
                                "document.documentElement.outerHTML");
                            string? html = JsonSerializer.Deserialize<string>(outerHtml);
                            if (!string.IsNullOrEmpty(html))
                            {
                                // Inject a <base> so sub-resources (images, scripts, CSS)
                                // on the cached page continue to resolve against the original URL.
                                string baseTag = $"<base href=\"{url}\">";
                                // Example: in "<html><head lang=en><title>", headIdx finds "<head"
                                // and closeIdx is the '>' that ends that tag, so the base tag goes
                                // right after it. A page without "<head" is cached unchanged.
                                int headIdx = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
                                if (headIdx >= 0)
                                {
                                    int closeIdx = html.IndexOf('>', headIdx);
                                    if (closeIdx >= 0)
                                        html = html.Insert(closeIdx + 1, baseTag);
                                }
                                // Overwrites any earlier entry. The dictionary is static, so all
                                // instances share it, and an entry is removed only when replaying
                                // it throws ArgumentException.
                                _pageCache[url] = html;
                            }
                        }
                        catch { }
                    }

                    // Capture errors are swallowed above, so a successful, current navigation
                    // returns true even if nothing was cached.
                    return success && stillCurrent;
                }
                else if (fallbackWebBrowser != null)
                {
                    // Returns true as soon as navigation starts and never fills the cache.
                    fallbackWebBrowser.Navigate(url);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogError("TryNavigateToUrl error: " + ex.Message);
            }

            // Reached after a logged exception, or when neither browser field is set.
            return false;
        }

        /// <summary>
        /// Replays cached markup. An ArgumentException from NavigateToString reaches
        /// TryNavigateToUrlAsync, which then drops the entry.
        /// </summary>
        private async Task DisplayCachedHtml(string html)
        {
            if (webView2 != null)
            {
                await this.EnsureWebView2InitializedAsync();
                webView2.NavigateToString(html);
            }
            else if (fallbackWebBrowser != null)
            {
                fallbackWebBrowser.DocumentText = html;
            }
        }

        public async Task NavigateToBlank()
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    // The blank page is markup rather than a URL, so the remembered URL is
                    // cleared.
                    urlAllowToDisplay = null;
                    webView2.NavigateToString("<html><head></head><body></body></html>");
                }
                else if (fallbackWebBrowser != null)
                {
                    fallbackWebBrowser.DocumentText = "<html><head></head><body></body></html>";
                }
            }
            catch (Exception ex)
            {
                LogError("Navigate to blank error: " + ex.Message);
            }
        }

        public async Task SetDocumentText(string htmlContent)
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    // NavigateToString returns before the content finishes loading, so the await
                    // only covers initialization.
                    webView2.NavigateToString(htmlContent);
                }
                else if (fallbackWebBrowser != null)
                {
                    fallbackWebBrowser.DocumentText = htmlContent;
                }
            }
            catch (Exception ex)
            {
                LogError("Set document text error: " + ex.Message);
            }
        }

        public async Task Reload()
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    webView2.Reload();
                }
                else if (fallbackWebBrowser != null)
                {
                    fallbackWebBrowser.Refresh();
                }
            }
            catch (Exception ex)
            {
                LogError("Reload error: " + ex.Message);
            }
        }

        public async Task GoBack()
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    // At the start of the history this call is a silent no-op; GoForward behaves
                    // the same way at the end.
                    if (webView2.CanGoBack)
                    {
                        webView2.GoBack();
                    }
                }
                else if (fallbackWebBrowser != null)
                {
                    if (fallbackWebBrowser.CanGoBack)
                    {
                        fallbackWebBrowser.GoBack();
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GoBack error: " + ex.Message);
            }
        }

        public async Task GoForward()
        {
            try
            {
                if (webView2 != null)
                {
                    await this.EnsureWebView2InitializedAsync();
                    if (webView2.CanGoForward)
                    {
                        webView2.GoForward();
                    }
                }
                else if (fallbackWebBrowser != null)
                {
                    if (fallbackWebBrowser.CanGoForward)
                    {
                        fallbackWebBrowser.GoForward();
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GoForward error: " + ex.Message);
            }
        }

        private void LogError(string message)
        {
            // The path is relative, so the log file is created in the process's current working
            // directory on the first write.
            File.AppendAllText("webview_errors.log", message + Environment.NewLine);
        }

        public static bool IsWebView2RuntimeInstalled()
        {
            try
            {
                // Any non-empty version string counts as an installed runtime.
                string versionInfo = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrEmpty(versionInfo);
            }
            catch (Exception)
            {
                // No runtime, or no loader for it (WebView2Loader.dll exists only on Windows).
                return false;
            }
        }
    }
}
