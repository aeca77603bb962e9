namespace Alvavan.Shared.Models;

/// <summary>An object of a database estate that a finding can be about.</summary>
public interface IDatabaseObject
{
    /// <summary>The object's name as seen from <paramref name="selected"/> (shorter when that is its parent).</summary>
    string GetDesc(IDatabaseObject? selected);

    string GetTypeDesc();
}
