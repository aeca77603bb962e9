namespace prineVio.Checks.Advanced;

/// <summary>The answer to "can we read this attribute group at all?"</summary>
public readonly record struct SqlCapability(bool Supported, string Reason)
{
    public static SqlCapability Yes(string reason) => new(Supported: true, reason);
    public static SqlCapability No(string reason) => new(Supported: false, reason);
}
