namespace prineVio.Contracts;

/// <summary>Whether two machine names (bare or fully qualified) name the same machine.</summary>
public static class MachineNameMatch
{
    /// <summary>Compares the first DNS label, ignoring case: "DB01" and "db01.corp.local" match.</summary>
    public static bool IsSameMachine(string? a, string? b)
    {
        var left = FirstLabel(a);
        var right = FirstLabel(b);
        return left.Length > 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstLabel(string? name)
    {
        var trimmed = name?.Trim() ?? "";
        var dot = trimmed.IndexOf('.');
        return dot >= 0 ? trimmed[..dot] : trimmed;
    }
}
