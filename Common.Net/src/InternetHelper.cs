using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace Common.Net;

public class InternetHelper
{
    private const int TIMEOUT_MS = 1500;
    private static bool? connected = null;

    // The address the connectivity probe asks; a run or a test points it elsewhere (e.g. 127.0.0.1)
    // with the PRINEVIO_CONNECTIVITY_PROBE_URL environment variable or by setting this property.
    public static string ProbeUrl { get; set; } =
        Environment.GetEnvironmentVariable("PRINEVIO_CONNECTIVITY_PROBE_URL") ?? "http://clients3.google.com/generate_204";

    public static bool CheckForInternetConnection()
    {
        // The result is cached for the process lifetime, so a connection gained or lost later is
        // not seen; this check is not locked, so concurrent first calls may each run the probe.
        if (!connected.HasValue)
        {
            connected = CheckForInternetConnectionImpl();
        }

        return connected.Value;
    }

    private static bool CheckForInternetConnectionImpl()
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMilliseconds(TIMEOUT_MS);
            using Stream? result = client.GetStreamAsync(ProbeUrl).Result;
            return true; // If we can reach the connectivity check URL
        }
        catch
        {
            return false; // Internet is not available
        }
    }
}
