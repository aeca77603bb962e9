using Alvavan.Shared.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using prineVio.Contracts;
using prineVio.Core;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

// Form catalog backed by the Form_Type tables (PRJ001-145).
//
//   - System (built-in) forms: fetched once and cached for the life of the
//     process, returned with IsSystem = true.
//   - User forms: rows for the signed-in user's workspace profile, returned
//     with IsSystem = false.
//
// The full AireForms definition (preFormulas, footer, actions — per-type
// settings the flat columns can't carry) is stored as the definition_json
// blob and deserialized with JsonOpts.
public class FormCatalogService : IFormCatalogService
{
    private readonly ApiQueryClient _client;
    private readonly UserFormsCache _userFormsCache;
    /// <summary>
    /// Built once in the constructor, so each cache lookup reuses the same delegate instead of
    /// allocating a closure.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<ApiUserFormTypeDto>>> _userFormsLoader;
    private readonly IAfLogger<FormCatalogService> _logger;
    /// <summary>
    /// Null means not loaded yet. A failed fetch leaves it null so the next call tries again.
    /// </summary>
    private List<FormDefinition>? _systemFormsCache;
    /// <summary>
    /// Lets only one caller fetch system forms at a time; a second caller waits and then sees the
    /// filled cache.
    /// </summary>
    private readonly SemaphoreSlim _systemFormsGate = new(1, 1);

    // How forms are parsed: web defaults (camelCase, case-insensitive), enums as strings
    // (required by FormField.DataType), comments skipped and trailing commas allowed.
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public FormCatalogService(ApiQueryClient client, UserFormsCache userFormsCache, IAfLogger<FormCatalogService> logger)
    {
        _client = client;
        _userFormsCache = userFormsCache;
        _logger = logger;
        // Gives the user-forms cache a loader it can call on a miss.
        _userFormsLoader = async c => await _client.GetUserFormTypesAsync(c);
    }

    public async Task<List<FormDefinition>> GetFormsAsync(string? skin = null, string? tenantCacheKey = null, bool forceRefresh = false, CancellationToken ct = default)
    {
        // System forms are tenant-independent, so they're cached for the life of the process. User forms are
        // tenant-scoped: a process-wide cache filled for one work estate would keep
        // that estate's personal forms over a different workspaces profile, so they're
        // served by the cache under a key that changes with the workspaces profile.
        var fields = await GetSystemFormsAsync(ct);

        var all = new List<FormDefinition>(fields);

        // Added after the system forms, so in the combined list system forms always come first.
        var userForms = await LoadUserFormsAsync(tenantCacheKey, forceRefresh, ct);
        all.AddRange(userForms);

        // With no skin given, every form is returned with no filtering.
        if (string.IsNullOrEmpty(skin))
        {
            return all;
        }

        // Forms with no skin apply to every skin. A skin match ignores case.
        return all.Where(f => string.IsNullOrEmpty(f.Skin) || string.Equals(f.Skin, skin, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// System forms win: a user form with the same name is never returned here.
    /// </summary>
    public async Task<FormDefinition?> GetFormAsync(string name, CancellationToken ct = default)
    {
        var systemForms = await GetSystemFormsAsync(ct);
        var systemMatch = systemForms.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (systemMatch != null)
        {
            return systemMatch;
        }

        // The null key skips the tenant cache and loads the default profile's forms directly.
        var personalForms = await LoadUserFormsAsync(null, false, ct);
        return personalForms.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<List<FormDefinition>> GetSystemFormsAsync(CancellationToken ct)
    {
        // Fast path without the gate. Once set, the cache is only changed under the gate.
        if (_systemFormsCache is not null)
            return _systemFormsCache;

        await _systemFormsGate.WaitAsync(ct);
        try
        {
            // Checked again because another caller may have filled the cache while this one
            // waited.
            if (_systemFormsCache is not null)
                return _systemFormsCache;

            var forms = new List<FormDefinition>();
            try
            {
                List<JsonElement> systemTypes = await _client.GetSystemFormTypesAsync(ct);
                foreach (var element in systemTypes)
                {
                    // A null result is dropped, so one empty entry doesn't make the whole fetch
                    // fail.
                    var form = JsonSerializer.Deserialize<FormDefinition>(element, JsonOpts);
                    if (form != null)
                    {
                        form.IsSystem = true;
                        forms.Add(form);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load system form types");
                    ApiCallStatus.RecordFailure("Loading system form types failed");   // PRJ001-145 Phase 4C: banner wiring
                
                // A failure stops the loop, but forms already parsed are returned to this caller.
                return forms;   // don't cache a failed/empty fetch — retry next call
            }

            // Cached only after the whole list parsed without an exception. An empty list is also
            // cached.
            _systemFormsCache = forms;
            return forms;
        }
        finally
        {
            _systemFormsGate.Release();
        }
    }

    /// <summary>
    /// On a load failure this logs, records the failure for the banner, and returns an empty list
    /// instead of throwing.
    /// </summary>
    private async Task<List<FormDefinition>> LoadUserFormsAsync(string? tenantCacheKey, bool forceRefresh, CancellationToken ct)
    {
        var forms = new List<FormDefinition>();
        IReadOnlyList<ApiUserFormTypeDto> userTypes;
        try
        {
            // A specific workspaces profile: cached under the tenant key with
            // single-flight and TTL. A null key (no opinion) keeps the
            // default-profile call.
            userTypes = tenantCacheKey is null
                ? await _client.GetUserFormTypesAsync(ct)
                : await _userFormsCache.GetAsync(tenantCacheKey, _userFormsLoader, forceRefresh, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load user form types");
                ApiCallStatus.RecordFailure("Loading user form types failed");   // PRJ001-145 Phase 4C: banner wiring
            
            return forms;
        }

        foreach (var t in userTypes)
        {
            // Rows with no definition have nothing to parse and are skipped.
            if (string.IsNullOrEmpty(t.DefinitionJson)) continue;

            FormDefinition? form;
            try
            {
                form = JsonSerializer.Deserialize<FormDefinition>(t.DefinitionJson, JsonOpts);
            }
            catch (JsonException ex)
            {
                // A bad definition skips only that row; the rest still load.
                _logger.LogWarning(ex, "Skipping unparseable user form definition {Form}", t.FormTypeName);
                continue;
            }
            if (form == null) continue;

            // Re-stamped from the authoritative columns (the in-JSON copies can
            // drift from a server-side Name/Title/Category edit); a missing
            // column value keeps the definition's own.
            form.Id = t.FormTypeId;
            form.Name = t.FormTypeName;
            // A Title that is empty or missing keeps the definition's title. The other columns
            // fall back only on null, so an empty string overwrites.
            if (!string.IsNullOrEmpty(t.Title)) form.Title = t.Title;
            form.Description = t.Description ?? form.Description;
            form.Category = t.Category ?? form.Category;
            form.Skin = t.Skin ?? form.Skin;
            form.IsSystem = false;
            forms.Add(form);
        }

        return forms;
    }

    public async Task<bool> SaveUserFormAsync(FormDefinition form, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(form);

        // Users never save System forms: the save always writes a personal row, so the form is flagged non-System here.
        form.IsSystem = false;

        // The definition JSON is the round-trip source of truth; the flat columns mirror it as a summary.
        var dto = new ApiUserFormTypeDto
        {
            FormTypeId = form.Id,
            FormTypeName = form.Name,
            Title = form.Title,
            Description = form.Description,
            Category = form.Category,
            Skin = form.Skin,
            DefinitionJson = JsonSerializer.Serialize(form, JsonOpts)
        };

        // Sent as a one-item batch. Success means the server reports at least one row affected.
        var affected = await _client.BulkUpsertUserFormTypesAsync(new List<ApiUserFormTypeDto> { dto }, ct);
        return affected > 0;
    }

    /// <summary>Dev tools / form-editor invalidation: the next System-form read refetches form_types.</summary>
    public void InvalidateSystemFormsCache()
    {
        // Blocks synchronously until any fetch in progress finishes, so that fetch can't store its
        // result after the reset.
        _systemFormsGate.Wait();
        try { _systemFormsCache = null; }
        finally { _systemFormsGate.Release(); }
    }
}
