namespace prineVio.Core.Models;

/// <summary>
/// One threshold/silence edit submitted from the Alert Types page.
/// </summary>
public record AlertOverrideEdit(
    bool IsEnabled,
    double? ThresholdOverride,
    bool TenantWide,
    bool Remove = false);
