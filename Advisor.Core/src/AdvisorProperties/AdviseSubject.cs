namespace Advisor.Core.AdvisorProperties;

/// <summary>
/// The object your check affects
/// </summary>
public enum AdviseSubject
{
    /// <summary>
    /// Ordered from widest object to narrowest.
    /// </summary>
    INSTANCE, TEMPDB, DATABASE, TABLE
}
