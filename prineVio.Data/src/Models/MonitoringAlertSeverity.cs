namespace prineVio.Data.Models
{
    /// <summary>Severity carried on a monitoring alert.</summary>
    public enum MonitoringAlertSeverity
    {
        /// <summary>
        /// Listed in ascending order of severity.
        /// </summary>
        Info,
        Warning,
        Critical
    }
}
