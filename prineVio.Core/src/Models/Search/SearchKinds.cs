using System;

namespace prineVio.Core.Models.Search;

/// <summary>
/// Bit flags controlling which sections of a global search are queried.
/// The set lets pickers restrict to one section (e.g. WorkItems picker
/// passes <see cref="WorkItems"/> only) or open the full GitHub-style
/// dropdown that fans out across both.
/// </summary>
[Flags]
public enum SearchKinds
{
    /// <summary>
    /// None is zero so an empty flag set queries no section.
    /// </summary>
    None = 0,
    Resources = 1 << 0,
    WorkItems = 1 << 1,
    /// <summary>
    /// All must be widened whenever a new section bit is added, or the full dropdown will skip it.
    /// </summary>
    All = Resources | WorkItems
}
