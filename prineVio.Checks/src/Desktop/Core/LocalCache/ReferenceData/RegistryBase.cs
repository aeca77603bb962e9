namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>Simple CEL threshold configuration. All fields optional — set only what applies.
/// SPEC-DMVM-CREATE-CHECK-TYPE, SPEC-DMVM-CREATE-CHECK-SIMPLIFIED.</summary>
public class SimpleCheckConfig
{
    /// <summary>
    /// This names the input the thresholds are compared against. Threshold bands do nothing without
    /// it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("attributePath")]
    public string? AttributePath { get; set; }

    /// <summary>
    /// Null means no warning band.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("warningThreshold")]
    public double? WarningThreshold { get; set; }

    /// <summary>
    /// Null means no critical band. With both thresholds null, only DeclaredSeverity can raise a
    /// result.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("criticalThreshold")]
    public double? CriticalThreshold { get; set; }

    /// <summary>
    /// The default is true, matching CheckThresholds. Set it to false for checks where a falling
    /// value is the problem.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("higherIsWorse")]
    public bool HigherIsWorse { get; set; } = true;

    /// <summary>Escape hatch — when set, used verbatim in place of all threshold bands.
    /// Must return true (critical) / false (warning) / null (pass).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("declaredSeverity")]
    public string? DeclaredSeverity { get; set; }

    /// <summary>Severity name for passing results. Default Green.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("passColour")]
    public string PassColour { get; set; } = "Green";

    /// <summary>Severity name for warning results. Default Orange.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("warningColour")]
    public string WarningColour { get; set; } = "Orange";

    /// <summary>Severity name for critical results. Default Red.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("criticalColour")]
    public string CriticalColour { get; set; } = "Red";

    /// <summary>Timeline text colour. Default White.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("textColour")]
    public string TextColour { get; set; } = "White";

    /// <summary>Text shown in the timeline when the condition passes. Empty when omitted — disabled rows are vestigial and the server no longer sends them.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("passText")]
    public string? PassText { get; set; }

    /// <summary>Text shown in the timeline when the warning condition matches. Empty when omitted — see PassText.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("warningText")]
    public string? WarningText { get; set; }

    /// <summary>Text shown in the timeline when the critical condition matches. Empty when omitted — see PassText.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("criticalText")]
    public string? CriticalText { get; set; }
}

/// <summary>
/// Generic registry base providing common ID lookup, name lookup, registration,
/// and clearing operations. Eliminates duplicated boilerplate across registry types.
/// </summary>
public abstract class RegistryBase<T> where T : class
{
    /// <summary>
    /// Every item is kept in both maps. Each add and remove must update the two together under
    /// Lock, or the lookups go out of step.
    /// </summary>
    private readonly Dictionary<int, T> _byId = new();
    /// <summary>
    /// Names are case-insensitive, so names differing only by case take the same slot.
    /// </summary>
    private readonly Dictionary<string, T> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Subclasses lock on this same object, so their own fields change atomically with the maps.
    /// </summary>
    protected readonly object Lock = new();

    /// <summary>Key selector for the primary ID lookup</summary>
    protected abstract int GetId(T item);

    /// <summary>Key selector for the name lookup</summary>
    protected abstract string GetName(T item);

    /// <summary>Get by ID</summary>
    public T? GetById(int id)
    {
        // Returns null for an unknown id. It never throws.
        lock (Lock) return _byId.TryGetValue(id, out var item) ? item : null;
    }

    /// <summary>Get by name (case-insensitive)</summary>
    public virtual T? GetByName(string name)
    {
        lock (Lock) return GetByNameCore(name);
    }

    /// <summary>
    /// The caller must already hold Lock.
    /// </summary>
    protected T? GetByNameCore(string name)
    {
        return _byName.TryGetValue(name, out var item) ? item : null;
    }

    /// <summary>Get all registered items</summary>
    public virtual IEnumerable<T> GetAll()
    {
        // Returns a snapshot list, so callers can enumerate it while other threads change the
        // registry.
        lock (Lock) return _byId.Values.ToList();
    }

    /// <summary>Register an item in the registry</summary>
    public virtual void Register(T item)
    {
        // Duplicates overwrite the earlier entry. Nothing here rejects a repeated id or name.
        lock (Lock) RegisterCore(item);
    }

    /// <summary>
    /// The caller must hold Lock. Dictionary indexers replace any existing entry rather than throw
    /// on a duplicate.
    /// </summary>
    protected void RegisterCore(T item)
    {
        // An item renamed after registration keeps its old name key. Removing it by id would then
        // fail to drop that key.
        _byId[GetId(item)] = item;
        _byName[GetName(item)] = item;
    }

    /// <summary>Clear all registered items</summary>
    public virtual void Clear()
    {
        lock (Lock) ClearCore();
    }

    /// <summary>
    /// Atomically replace the registry's entire contents with <paramref name="items"/>:
    /// clear and re-register inside one lock so a GetAll / GetById / GetByName
    /// read on another thread never sees a half populated state.
    /// </summary>
    public virtual void ReplaceAll(IEnumerable<T> items)
    {
        // The input is copied before locking, so a lazy sequence is evaluated outside the lock and
        // only once.
        ArgumentNullException.ThrowIfNull(items);
        var snapshot = items as ICollection<T> ?? items.ToList();
        lock (Lock)
        {
            // These are the virtual public methods, so subclass overrides such as id assignment
            // still run. Lock is reentrant for the same thread.
            Clear();
            foreach (var item in snapshot) Register(item);
        }
    }

    protected void ClearCore()
    {
        // OnRemoved is not called here, so a clear does not notify subclasses about each item.
        _byId.Clear();
        _byName.Clear();
    }

    /// <summary>Remove a registered item by ID. Returns true if it was found and removed.</summary>
    public bool RemoveById(int id)
    {
        lock (Lock)
        {
            // The name key is found through the stored item, so the removal matches that item's
            // current name.
            if (_byId.TryGetValue(id, out var item))
            {
                _byId.Remove(id);
                // OnRemoved runs inside the lock. Overrides must not block or wait on other
                // threads.
                _byName.Remove(GetName(item));
                OnRemoved(item);
                return true;
            }
            return false;
        }
    }

    /// <summary>Remove a registered item by name (case-insensitive). Returns true if it was found and removed.</summary>
    public bool RemoveByName(string name)
    {
        lock (Lock)
        {
            if (_byName.TryGetValue(name, out var item))
            {
                // Removes the name key that was looked up. The id is taken from the item, so both
                // indexes drop it.
                _byName.Remove(name);
                _byId.Remove(GetId(item));
                OnRemoved(item);
                return true;
            }
            return false;
        }
    }

    /// <summary>Called when an item is removed. Override in subclasses to evict memory caches.</summary>
    protected virtual void OnRemoved(T item) { }

    /// <summary>Get count of registered items</summary>
    public int Count
    {
        get { lock (Lock) return _byId.Count; }
    }

    /// <summary>Get items matching a predicate (used by GetByTargetResourceType, GetByDisplayCategory).</summary>
    protected IEnumerable<T> GetWhere(Func<T, bool> predicate)
    {
        // The predicate runs while the lock is held. It must be quick and must not call back into
        // another thread that needs this lock.
        lock (Lock) return _byId.Values.Where(predicate).ToList();
    }
}
