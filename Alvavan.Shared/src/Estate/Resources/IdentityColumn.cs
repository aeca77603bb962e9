namespace Alvavan.Shared.Estate.Resources;

/// <summary>A table's identity column and the last value it gave (boxed as its own integer type).</summary>
public class IdentityColumn
{
    public string Name { get; set; } = "";
    public object? LastValue { get; set; }
    public short MaxLength { get; set; }
}
