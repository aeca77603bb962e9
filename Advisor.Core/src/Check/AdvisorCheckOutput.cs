/*
 * Carries descriptive metadata for one check as init-only properties, whose strings start empty
 * and whose lists start as new empty lists.
 */
using Advisor.Core.AdvisorProperties;
using Alvavan.Shared.Check;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;

namespace Advisor.Core.Check;

public class AdvisorCheckOutput
{
    public Guid Guid { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string AdvisorDocsPage { get; init; } = string.Empty;
    public List<URL> URLs { get; init; } = new();
    public string Subject { get; init; } = string.Empty;
    public List<string> Categories { get; init; } = new();
    public List<ServerType> ServerVersions { get; init; } = new();
    public List<object> Parameters { get; init; } = new();
}
