namespace prineVio.Data.Models
{
    /// <summary>Lifecycle state of a monitoring alert.</summary>
    public enum MonitoringAlertState
    {
        /// <summary>
        /// Alert states in lifecycle order, from Open to Closed.
        /// </summary>
        Open,
        Acknowledged,
        Resolved,
        Closed
    }
}
