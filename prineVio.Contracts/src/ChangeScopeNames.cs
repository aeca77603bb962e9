namespace prineVio.Contracts;

/// <summary>The names of the levels a change can be scoped to, widest first.</summary>
public static class ChangeScopeNames
{
    public const string Host = "host";
    public const string Instance = "instance";
    public const string Database = "database";
    public const string Table = "table";
    public const string Index = "index";

    private static readonly string[] Ordered = [Host, Instance, Database, Table, Index];

    /// <summary>Depth of a scope name (wider scopes rank lower); -1 for an unknown or missing name.</summary>
    public static int Rank(string? scopeName)
        => scopeName is null ? -1 : Array.FindIndex(Ordered, n => string.Equals(n, scopeName.Trim(), StringComparison.OrdinalIgnoreCase));
}
