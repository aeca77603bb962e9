/*
 * Lists form definitions, optionally by skin, fetches one by name, saves a user form, and drops
 * the cached system forms.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface IFormCatalogService
{
    Task<List<FormDefinition>?> GetFormsAsync(
        string? skin = null,
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        CancellationToken ct = default);

    Task<FormDefinition?> GetFormAsync(string name, CancellationToken ct = default);

    Task<bool> SaveUserFormAsync(FormDefinition form, CancellationToken ct = default);

    /// <summary>
    /// This is the only synchronous member, and it returns nothing.
    /// </summary>
    void InvalidateSystemFormsCache();
}
