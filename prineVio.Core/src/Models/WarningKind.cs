namespace prineVio.Core.Models;

/// <summary>
/// Discriminator on <see cref="WarningEntry.Kind"/> — same stream carries both cert
/// expiry warnings and service warnings.
/// </summary>
public enum WarningKind
{
    /// <summary>
    /// Adding a kind here means every consumer that branches on Kind needs a new case.
    /// </summary>
    Expiry,
    Service
}
