/*
 * Holds a database's settings as plain read-write values, with no logic of its own.
 */
namespace Alvavan.Shared.Estate.Resources;

/// <summary>A database's settings as sys.databases holds them.</summary>
public class DatabaseProperties
{
    public bool AutoClose { get; set; }
    public bool AutoShrink { get; set; }
    public bool AutoCreateStats { get; set; }
    public bool AutoUpdateStats { get; set; }
    public string PageVerifyDesc { get; set; } = "";
    public int CompatibilityLevel { get; set; }
    public string DelayedDurabilityDesc { get; set; } = "";
    public string DBOwnerName { get; set; } = "";
    public string RecoveryModel { get; set; } = "";
    /// <summary>
    /// Null until it is set. The strings start empty, the bools false and the level 0.
    /// </summary>
    public byte[]? OwnerSid { get; set; }
    public string Collation { get; set; } = "";
}
