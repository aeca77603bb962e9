namespace prineVio.Core.Models;

/// <summary>
/// Visual classification of a row's <c>CtaLabel</c>. Renderers (Web via CSS class,
/// MAUI via BindableProperty.BackgroundColor through an IValueConverter) bind to this
/// enum instead of doing string-match heuristics over <c>CtaLabel</c> at the call site.
/// </summary>
/// <remarks>
/// Values:
/// <list type="bullet">
/// <item><description>None — no button. The type has no row-level write action defined
///   (em dash in the disposition column).</description></item>
/// <item><description>Primary — a type-specific write button. Teal-filled.</description></item>
/// <item><description>Secondary — a navigation button. Muted.</description></item>
/// </list>
/// </remarks>
public enum RowActionShape
{
    /// <summary>
    /// None is zero, so a row whose shape is never assigned renders no button.
    /// </summary>
    None = 0,
    /// <summary>
    /// Renderers map these values to a CSS class or colour converter, so adding a value needs a
    /// style in each renderer.
    /// </summary>
    Primary = 1,
    Secondary = 2
}
