using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Defines the contract for an advanced check implementation.
/// </summary>
public interface IAdvancedCheck
{
    /// <summary>
    /// Gets the check type handled by this implementation.
    /// </summary>
    string CheckTypeName { get; }

    /// <summary>
    /// Executes the advanced check logic against the supplied resources.
    /// </summary>
    /// <param name="checkType">The loaded check type.</param>
    /// <param name="serverResource">The parent server resource.</param>
    /// <param name="targetResource">The evaluated resource.</param>
    /// <returns>The generated results.</returns>
    IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource);
}
