/*
 * Describes one outcome of a check: its text, error state, severity, activity and mapped resource.
 * TCheck is covariant (out), so a result of a derived check type also serves where its base check
 * type is expected.
 */
using Alvavan.Shared.Enums;

namespace Alvavan.Shared.Check;

public interface ICheckResult<out TCheck> where TCheck : ICheck
{
    TCheck Check { get; }
    DateTime InitialResultDateTime { get; }
    DateTime? InactiveDateTime { get; }
    bool Inactive { get; }
    bool IsError { get; }
    CheckType CheckType { get; }
    string OutputText { get; }
    CheckResultResourceMapping ResourceMapping { get; }
    BaggageTable? Baggage { get; set; }
    int Severity { get; }

    void AddError(string outputText, int severity);
    void AddOutputText(string outputText);
    void Deactivate(DateTime deactivatedAt);
}
