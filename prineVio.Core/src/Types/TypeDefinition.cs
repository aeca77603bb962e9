/*
 * Immutable display name, description and optional icon for one registered type id.
 */
namespace prineVio.Core.Types;
public record TypeDefinition(
    string Name,
    string Description,
    string? Icon = null);
