/*
 * Reports whether code runs under the designer, via the LicenseManager usage mode.
 */
namespace CommonUI.Misc;

using System.ComponentModel;

public class DesignTime
{
    public static bool IsDesignTime()
    {
        return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
    }
}
