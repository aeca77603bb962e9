namespace Alvavan.Shared.Models;

/// <summary>A key column of an index.</summary>
public class IndexedColumn
{
    public string Name { get; set; } = "";

    public bool IsDescending { get; set; }
}
