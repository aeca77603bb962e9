namespace Advisor.Core.Reporting;

/// <summary>
/// Implement this if you want to provide scripts that can be run, using hints from the advisor check, and then updated if it's still valid.
/// </summary>
public interface IAdviseReportAction
{
    /// <summary>
    /// Name shown for the action.
    /// </summary>
    string GetName();
    void PerformAction();
    /// <summary>
    /// Returns SQL for writing to a file.
    /// </summary>
    string GetSqlForFile();
}
