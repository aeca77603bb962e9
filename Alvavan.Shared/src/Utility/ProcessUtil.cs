using System.Diagnostics;
using Alvavan.Shared.Logging;

namespace Alvavan.Shared.Utility;

public static class ProcessUtil
{
    /// <summary>Opens a file or an address with the program the system associates with it.</summary>
    public static void StartUsingShell(string pathOrUrl)
    {
        try
        {
            Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SharedLogger.LogException("Could not open " + pathOrUrl, ex);
        }
    }
}
