/*
 * Lists expiry warnings. dueSoonDays defaults to 60 when omitted.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface IWarningsService
{
    Task<List<ExpiryWarning>> GetWarningsAsync(int dueSoonDays = 60, CancellationToken ct = default);
}
