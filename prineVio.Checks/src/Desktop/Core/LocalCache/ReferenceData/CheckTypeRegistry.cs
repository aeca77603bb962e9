using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Registry of check types (monitoring check types).
/// Central authority for check type definitions.
/// From reference data dictionary Section 6.2 - Check Type Schema.
/// </summary>
public static class CheckTypeRegistry
{
    /// <summary>
    /// A single process-wide instance is shared by every static call. All thread safety comes from
    /// the lock inside RegistryBase.
    /// </summary>
    private static readonly Impl _impl = new();

    /// <summary>
    /// Null properties are left out, so an exported file carries only the fields that are set. The
    /// JsonPropertyName attributes on CheckType take precedence over the camel-case policy.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Get check type by ID</summary>
    public static CheckType? GetById(int checkTypeId) => _impl.GetById(checkTypeId);

    /// <summary>Get check type by name (exact match)</summary>
    public static CheckType? GetByName(string name) => _impl.GetByName(name);

    /// <summary>Get all registered check types</summary>
    public static IEnumerable<CheckType> GetAll() => _impl.GetAll();

    /// <summary>Get check types that target a specific resource type</summary>
    public static IEnumerable<CheckType> GetByTargetResourceType(string resourceTypeName) =>
        _impl.GetWhere(ct => ct.ResolvedTargetResourceTypeName.Equals(resourceTypeName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Get check types in a display category</summary>
    public static IEnumerable<CheckType> GetByDisplayCategory(string displayCategory) =>
        _impl.GetWhere(ct => ct.Category.Equals(displayCategory, StringComparison.OrdinalIgnoreCase));

    /// <summary>Get check types by author</summary>
    public static IEnumerable<CheckType> GetByAuthor(string author) =>
        _impl.GetWhere(ct => ct.Author.Equals(author, StringComparison.OrdinalIgnoreCase));

    /// <summary>Get check types that use a specific input Attribute type</summary>
    public static IEnumerable<CheckType> GetByInputAttributeTypeId(string attributeTypeId) =>
        _impl.GetWhere(ct => ct.InputAttributeTypeNames != null &&
            ct.InputAttributeTypeNames.Contains(attributeTypeId, StringComparer.OrdinalIgnoreCase));

    /// <summary>Get check types by type category path (convenience - delegates to target resource type)</summary>
    public static IEnumerable<CheckType> GetByTypeCategory(int typeCategory) =>
        GetByTargetResourceType(CheckTypeCategories.GetResourceTypeName(typeCategory));

    /// <summary>Register a check type in the registry</summary>
    public static void Register(CheckType checkType)
    {
        // Registering under an existing id or name silently replaces the earlier entry. The event
        // still fires for a user-defined replacement, not only for additions.
        _impl.Register(checkType);
        // The event is raised outside the registry lock, so handlers may call back into the
        // registry without deadlocking.
        if (checkType.IsUserDefined)
            UserDefinedChanged?.Invoke();
    }

    /// <summary>Clear all registered check types (useful for testing)</summary>
    public static void Clear() => _impl.ClearWithNextId();

    /// <summary>Remove a check type by ID from the registry</summary>
    public static bool Remove(int checkTypeId)
    {
        // The entry is read before removal, because after RemoveById it can no longer be looked up
        // to see whether it was user-defined.
        var checkType = _impl.GetById(checkTypeId);
        // The lookup and the removal take the lock separately. Another thread can change the entry
        // in between, so the IsUserDefined test uses the copy read just above.
        var removed = _impl.RemoveById(checkTypeId);
        // Removing a reference-data check raises no event. Listeners only track user-owned checks.
        if (removed && checkType?.IsUserDefined == true)
            UserDefinedChanged?.Invoke();
        return removed;
    }

    /// <summary>Remove a check type by name from the registry</summary>
    public static bool Remove(string checkTypeName)
    {
        // As with the id overload, the entry is captured first so its IsUserDefined flag can be
        // checked once it has been removed.
        var checkType = _impl.GetByName(checkTypeName);
        // Name matching is case-insensitive, so "Storage.Disk_Space" removes "storage.disk_space".
        var removed = _impl.RemoveByName(checkTypeName);
        if (removed && checkType?.IsUserDefined == true)
            UserDefinedChanged?.Invoke();
        // Returns false for an unknown name, and no event is raised in that case.
        return removed;
    }

    /// <summary>Export registry to JSON for persistence</summary>
    public static string ExportToJson()
    {
        // Sorting by id gives a stable file order between runs, whatever order the dictionary
        // holds its items in.
        var storeData = new CheckTypesExportModel(_impl.GetAll().OrderBy(ct => ct.CheckTypeId).ToList());
        return JsonSerializer.Serialize(storeData, ExportJsonOptions);
    }

    /// <summary>Save registry to a JSON file</summary>
    public static void SaveToFile(string path)
    {
        var json = ExportToJson();
        // The whole file is overwritten in one call. An existing file at the path is replaced, not
        // merged.
        File.WriteAllText(path, json);
    }

    /// <summary>Get count of registered check types</summary>
    public static int Count => _impl.Count;

    /// <summary>Get display name for a check type</summary>
    public static string GetDisplayName(int checkTypeId)
    {
        var checkType = GetById(checkTypeId);
        // A missing id gives "Unknown (42)" for id 42 rather than null. So does a check whose
        // DisplayName is null.
        return checkType?.DisplayName ?? $"Unknown ({checkTypeId})";
    }

    // --- User-defined check management ---

    /// <summary>Fires when user-defined checks are added or removed</summary>
    public static event Action? UserDefinedChanged;

    /// <summary>Get all checks created by the user (not shipped with the app)</summary>
    public static IEnumerable<CheckType> GetUserDefined() =>
        _impl.GetWhere(ct => ct.IsUserDefined);

    /// <summary>Export only user-defined checks to JSON for persistence to a user-owned file.</summary>
    public static string ExportUserChecksToJson()
    {
        // Only IsUserDefined entries are written. Reference checks never reach the user's file, so
        // reloading it cannot duplicate them.
        var storeData = new CheckTypesExportModel(_impl.GetWhere(ct => ct.IsUserDefined)
            .OrderBy(ct => ct.CheckTypeId).ToList());
        return JsonSerializer.Serialize(storeData, ExportJsonOptions);
    }

    /// <summary>Save only user-defined checks to a file — does NOT touch reference-data.json</summary>
    public static void SaveUserChecksToFile(string path)
    {
        // An empty user set still writes a valid file with an empty list, which clears any
        // previously saved checks.
        var json = ExportUserChecksToJson();
        File.WriteAllText(path, json);
    }

    private sealed class Impl : RegistryBase<CheckType>
    {
        /// <summary>
        /// This tracks one past the highest id seen. It is only used to place locally created ids
        /// after every known id.
        /// </summary>
        private int _nextId = 1;

        /// <summary>
        /// Id 0 marks an unassigned check. Register replaces it before RegisterCore indexes the
        /// item, so no entry is ever stored under 0.
        /// </summary>
        protected override int GetId(CheckType item) => item.CheckTypeId;
        protected override string GetName(CheckType item) => item.CheckTypeName;

        /// <summary>
        /// Id assignment and indexing happen under one lock, so two concurrent registrations can
        /// never receive the same id.
        /// </summary>
        public override void Register(CheckType item)
        {
            lock (Lock)
            {
                // Assigned ids start at 1_000_000. If an id above that was seen earlier, the next
                // one follows it: after 1_000_004 the next is 1_000_005.
                if (item.CheckTypeId == 0)
                {
                    // Assign unique ID for new check types. Namespace 1_000_000+
                    // never clashes with server-assigned integer IDs (which start
                    // at 1), and keeps Desktop-side additions visually
                    // distinguishable in logs / exports.
                    item.CheckTypeId = Math.Max(_nextId, 1_000_000);
                    // This mutates the caller's object. The assigned id is visible to the caller
                    // after Register returns.
                    _nextId = item.CheckTypeId + 1;
                }
                else if (item.CheckTypeId >= _nextId)
                {
                    // Explicit ids also advance the counter, so a later 0-id check never reuses an
                    // id that was supplied earlier.
                    _nextId = item.CheckTypeId + 1;
                }

                // A later item with the same name but a different id replaces the name entry. The
                // old item then stays reachable by id only.
                RegisterCore(item);
            }
        }

        /// <summary>
        /// The counter is reset together with the maps, so ids assigned after a clear start again
        /// from 1_000_000.
        /// </summary>
        public void ClearWithNextId()
        {
            lock (Lock)
            {
                ClearCore();
                // Removal never lowers _nextId. Only a full clear resets it.
                _nextId = 1;
            }
        }

        /// <summary>
        /// This makes the protected base query public to the static wrapper without widening
        /// RegistryBase itself.
        /// </summary>
        public new IEnumerable<CheckType> GetWhere(Func<CheckType, bool> predicate) =>
            base.GetWhere(predicate);
    }
}
