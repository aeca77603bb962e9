namespace prineVio.Core.Entities;

public abstract class EntityBase
{
    public long Id { get; set; }

    /// <summary>
    /// New entities default to tenant 1 unless set.
    /// </summary>
    public int TenantId { get; set; } = 1;

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ModifiedAt { get; set; }

    public string? UnstructuredData { get; set; }

    /// <summary>
    /// Gets the unstructured data as a dictionary, or an empty one when it is missing or unreadable.
    /// </summary>
    public Dictionary<string, object> GetUnstructuredData()
    {
        // Null or empty storage reads as an empty dictionary, never null.
        if (string.IsNullOrEmpty(UnstructuredData))
            return new Dictionary<string, object>();

        try
        {
            // Values come back as JsonElement, not their original CLR types.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(UnstructuredData) ?? new Dictionary<string, object>();
        }
        catch
        {
            return new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Sets the unstructured data from a dictionary.
    /// </summary>
    public void SetUnstructuredData(Dictionary<string, object> data) =>
        UnstructuredData = data != null && data.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(data)
            : null;
}
