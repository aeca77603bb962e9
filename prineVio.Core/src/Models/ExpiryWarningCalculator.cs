using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// The expiry-warning rule, single implementation. Deterministic: the result
/// depends only on the arguments, including the caller-supplied "now".
/// </summary>
public static class ExpiryWarningCalculator
{
    public const int DefaultDueSoonDays = 60;

    /// <summary>
    /// Due within <paramref name="dueSoonDays"/> (inclusive both ends) warns;
    /// earlier is expired; later is ok. <paramref name="isRequired"/> with no
    /// date is Missing — a required safety item with nothing recorded; a
    /// missing date that is not required is Ok.
    /// </summary>
    public static (WarningState State, int? DaysRemaining) EvaluateDate(
        DateTime? dueUtc, bool isRequired, DateTime nowUtc, int dueSoonDays = DefaultDueSoonDays)
    {
        if (dueUtc is null)
            return (isRequired ? WarningState.Missing : WarningState.Ok, null);

        // Both sides are cut to midnight before subtracting, so the time of day never matters: due
        // 10 Mar 08:00 against now 9 Mar 23:00 gives 1, not 0.
        int days = (dueUtc.Value.Date - nowUtc.Date).Days;
        // Zero (due today) and exactly dueSoonDays both count as DueSoon; only a negative count is
        // Expired, so with the default 60, day 61 is Ok.
        WarningState state = days >= 0
            ? (days <= dueSoonDays ? WarningState.DueSoon : WarningState.Ok)
            : WarningState.Expired;
        return (state, days);
    }

    public static IEnumerable<ExpiryWarning> Evaluate(
        Guid resourceGuid,
        int resourceId,
        string resourceName,
        string resourceTypeName,
        DateTime? expiryUtc,
        DateTime? serviceDueUtc,
        bool isRequiredSafetyItem,
        DateTime nowUtc,
        int dueSoonDays = DefaultDueSoonDays,
        bool includeOk = false)
    {
        // A non-required item with no expiry date yields no Expiry warning at all, even with
        // includeOk set; a required one with no date yields Missing.
        if (expiryUtc is not null || isRequiredSafetyItem)
        {
            (WarningState state, int? daysRemaining) =
                EvaluateDate(expiryUtc, isRequiredSafetyItem, nowUtc, dueSoonDays);
            if (includeOk || state != WarningState.Ok)
                yield return new ExpiryWarning(resourceGuid, resourceId, resourceName, resourceTypeName,
                    WarningKind.Expiry, expiryUtc, state, daysRemaining);
        }

        // The service date is never required, so a missing one is skipped rather than reported as
        // Missing.
        if (serviceDueUtc is not null)
        {
            (WarningState state, int? daysRemaining) =
                EvaluateDate(serviceDueUtc, isRequired: false, nowUtc, dueSoonDays);
            if (includeOk || state != WarningState.Ok)
                yield return new ExpiryWarning(resourceGuid, resourceId, resourceName, resourceTypeName,
                    WarningKind.Service, serviceDueUtc, state, daysRemaining);
        }
    }
}
