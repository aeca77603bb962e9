/*
 * Translates the advisor's own severity enum into the shared severity scale, display labels, emoji
 * markers and drawing colours, each through a separate switch over the same eight members. The
 * methods share no state except the static colour fields. Those fields feed both the plain colour
 * lookup and the nullable background lookup, so editing one field changes both. A value outside
 * the eight members falls to a default arm: None, a logged placeholder string or emoji, black, or
 * null, depending on the method.
 */
using System.Drawing;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Logging;

namespace Advisor.Core.AdvisorProperties;

public static class AdviseSeverityUtils
{
    /// <summary>
    /// Maps Advisor severity levels to standardized shared severity levels.
    /// </summary>
    public static Severity MapToGenericSeverity(AdviseSeverity adviseSeverity)
    {
        // Shifts most levels up one step on the shared scale: Low becomes Medium, Medium becomes
        // High and High becomes Critical. Pass and Info both collapse to Low, and Critical and
        // Error both become Critical, so the mapping cannot be reversed.
        return adviseSeverity switch
        {
            AdviseSeverity.NotChecked => Severity.None,
            AdviseSeverity.Pass => Severity.Low,
            AdviseSeverity.Info => Severity.Low,
            AdviseSeverity.Low => Severity.Medium,
            AdviseSeverity.Medium => Severity.High,
            AdviseSeverity.High => Severity.Critical,
            AdviseSeverity.Critical => Severity.Critical,
            AdviseSeverity.Error => Severity.Critical,
            _ => Severity.None
        };
    }
    
    /// <summary>
    /// Gives the display label for a level. NotChecked reads as Skipped and Error as Failed rather
    /// than their enum names, and an unlisted value is logged at debug level before a placeholder
    /// is returned.
    /// </summary>
    public static string SeverityTypeDesc(AdviseSeverity severity)
    {
        switch (severity)
        {
            case AdviseSeverity.Critical:
                return "Critical";
            case AdviseSeverity.High:
                return "High";
            case AdviseSeverity.Medium:
                return "Medium";
            case AdviseSeverity.Low:
                return "Low";
            case AdviseSeverity.Info:
                return "Info";
            case AdviseSeverity.Pass:
                return "Pass";
            case AdviseSeverity.NotChecked:
                return "Skipped";
            case AdviseSeverity.Error:
                return "Failed";
            default:
                SharedLogger.LogDebug("Unknown severity " + severity.ToString());
                return "???";
        }
    }
    
    /// <summary>
    /// Covers the same cases as the label lookup but returns an emoji marker; an unlisted value is
    /// logged and gets a question-mark marker.
    /// </summary>
    public static string GetSeverityEmoji(AdviseSeverity severity)
    {
        switch (severity)
        {
            case AdviseSeverity.Critical:
                return "🔥"; // Fire
            case AdviseSeverity.High:
                return "🔴"; // Red Circle
            case AdviseSeverity.Medium:
                return "🟠"; // Orange Circle
            case AdviseSeverity.Low:
                return "🟡";
            case AdviseSeverity.Info:
                return "🔵";
            case AdviseSeverity.Pass:
                return "🟢"; // Green Circle
            case AdviseSeverity.NotChecked:
                return "⚪"; // White Circle
            case AdviseSeverity.Error:
                return "⛔"; // No Entry
            default:
                SharedLogger.LogDebug("Unknown severity " + severity.ToString());
                return "❓";
        }
    }
    
    /// <summary>
    /// Shared by GetColorForSeverity and GetBackgroundForSeverity; each is built from red, green
    /// and blue components with full opacity.
    /// </summary>
    public static readonly Color ColorHighImpact = Color.FromArgb(221, 0, 17);
    public static readonly Color ColorCriticalImpact = Color.FromArgb(139, 0,0);
    public static readonly Color ColorMediumImpact = Color.FromArgb(240, 129, 21);
    public static readonly Color ColorLowImpact = Color.FromArgb(243, 207, 25);
    public static readonly Color ColorInfo = Color.FromArgb(48, 123, 190);
    public static readonly Color ColorPass = Color.FromArgb(0, 168, 89);
    public static readonly Color ColorSkipped = Color.FromArgb(200, 200, 200);
    public static readonly Color ColorError = Color.FromArgb(80, 0, 0);
    /// <summary>
    /// Always returns a colour, falling back to black for values outside the eight members.
    /// </summary>
    public static Color GetColorForSeverity(AdviseSeverity severity)
    {
        return severity switch
        {
            AdviseSeverity.Critical => ColorCriticalImpact,
            AdviseSeverity.High => ColorHighImpact,
            AdviseSeverity.Medium => ColorMediumImpact,
            AdviseSeverity.Low => ColorLowImpact,
            AdviseSeverity.Info => ColorInfo,
            AdviseSeverity.Pass => ColorPass,
            AdviseSeverity.NotChecked => ColorSkipped,
            AdviseSeverity.Error => ColorError,
            _ => Color.Black
        };
    }
    
    /// <summary>
    /// All eight members share a white foreground, so only an unknown value differs, giving null to
    /// show that no colour applies.
    /// </summary>
    public static Color? GetForegroundForSeverity(AdviseSeverity severity)
    {
        return severity switch
        {
            AdviseSeverity.Critical => Color.White,
            AdviseSeverity.High => Color.White,
            AdviseSeverity.Medium => Color.White,
            AdviseSeverity.Low => Color.White,
            AdviseSeverity.Info => Color.White,
            AdviseSeverity.Pass => Color.White,
            AdviseSeverity.NotChecked => Color.White,
            AdviseSeverity.Error => Color.White,
            _ => null
        };
    }
    
    /// <summary>
    /// Returns the same colours as GetColorForSeverity, but an unknown value gives null instead of
    /// black.
    /// </summary>
    public static Color? GetBackgroundForSeverity(AdviseSeverity severity)
    {
        return severity switch
        {
            AdviseSeverity.Critical => ColorCriticalImpact,
            AdviseSeverity.High => ColorHighImpact,
            AdviseSeverity.Medium => ColorMediumImpact,
            AdviseSeverity.Low => ColorLowImpact,
            AdviseSeverity.Info => ColorInfo,
            AdviseSeverity.Pass => ColorPass,
            AdviseSeverity.NotChecked => ColorSkipped,
            AdviseSeverity.Error => ColorError,
            _ => null
        };
    }
}
