/*
 * Checks that AdviseSeverityUtils turns advisor severities into the shared Severity scale, display
 * labels, colours and emoji, and how it handles a value outside the enum.
 */
using Advisor.Core.AdvisorProperties;
using Alvavan.Shared.Enums;
using Xunit;

namespace Advisor.Core.Tests;

public class SeverityTests
{
    [Fact]
    public void Severities_map_to_shared_levels_labels_and_colours()
    {
        Assert.Equal(Severity.Critical, AdviseSeverityUtils.MapToGenericSeverity(AdviseSeverity.High));
        Assert.Equal(Severity.Low, AdviseSeverityUtils.MapToGenericSeverity(AdviseSeverity.Pass));
        // An undefined value such as 42 does not throw: it maps to None here, to the label "???"
        // below and to a null foreground.
        Assert.Equal(Severity.None, AdviseSeverityUtils.MapToGenericSeverity((AdviseSeverity)42));
        Assert.Equal("Skipped", AdviseSeverityUtils.SeverityTypeDesc(AdviseSeverity.NotChecked));
        Assert.Equal("Failed", AdviseSeverityUtils.SeverityTypeDesc(AdviseSeverity.Error));
        Assert.Equal("???", AdviseSeverityUtils.SeverityTypeDesc((AdviseSeverity)42));
        Assert.Equal(AdviseSeverityUtils.ColorError, AdviseSeverityUtils.GetColorForSeverity(AdviseSeverity.Error));
        Assert.Equal(AdviseSeverityUtils.ColorCriticalImpact, AdviseSeverityUtils.GetBackgroundForSeverity(AdviseSeverity.Critical));
        Assert.Null(AdviseSeverityUtils.GetForegroundForSeverity((AdviseSeverity)42));
        // The test only requires Pass and High to get different emoji and does not pin the
        // characters.
        Assert.NotEqual(AdviseSeverityUtils.GetSeverityEmoji(AdviseSeverity.Pass), AdviseSeverityUtils.GetSeverityEmoji(AdviseSeverity.High));
    }
}
