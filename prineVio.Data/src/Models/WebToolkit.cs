using System;
using System.Linq;

namespace prineVio.Data.Models
{
    /// <summary>
    /// Represents a WebToolkit script entry.
    /// </summary>
    public class WebToolkitScript
    {
        /// <summary>
        /// Gets or sets the unique identifier (GUID) for the script.
        /// </summary>
        public Guid ToolkitScriptGuid { get; set; }

        /// <summary>
        /// Gets or sets the script name.
        /// </summary>
        public string ScriptName { get; set; } = "";

        /// <summary>
        /// Gets or sets the display name for UI.
        /// </summary>
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Gets or sets the script content.
        /// </summary>
        public string Script { get; set; } = "";

        /// <summary>
        /// Gets or sets the description of what the script does.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets the category (Monitoring, Maintenance, Discovery, etc.)
        /// </summary>
        public string? Category { get; set; }

        /// <summary>
        /// Gets or sets the platform (SQLServer, MySQL, PostgreSQL, Windows, AD, Azure, General)
        /// </summary>
        public string? Platform { get; set; }

        /// <summary>
        /// Gets or sets whether this script is active and available for execution.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Represents a web execution (equivalent to managed job execution).
    /// </summary>
    public class WebExecution
    {
        /// <summary>
        /// Gets or sets the unique identifier (GUID) for the execution.
        /// </summary>
        public Guid ResourceGuid { get; set; }

        /// <summary>
        /// Gets or sets the name/identifier of the script that was executed.
        /// </summary>
        public string ResourceName { get; set; } = "";

        /// <summary>
        /// Gets or sets the type of execution: "Script" or "Action".
        /// </summary>
        public string ExecutionType { get; set; } = "";

        /// <summary>
        /// Gets or sets the ID of the script that was executed.
        /// </summary>
        public int DefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the current execution status.
        /// </summary>
        public string Status { get; set; } = "";

        /// <summary>
        /// Gets or sets the UTC timestamp when the execution was queued.
        /// </summary>
        public DateTime QueuedUtc { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp when the execution started.
        /// </summary>
        public DateTime? StartedUtc { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp when the execution completed.
        /// </summary>
        public DateTime? CompletedUtc { get; set; }

        /// <summary>
        /// Gets or sets the number of rows returned/affected.
        /// </summary>
        public int? RowCount { get; set; }

        /// <summary>
        /// Gets or sets the error message if the execution failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the type of operation: "Query", "Execute", "Find", "Install", "Update", "Remove".
        /// </summary>
        public string? Operation { get; set; }

        /// <summary>
        /// Gets or sets the server/host the operation targeted.
        /// </summary>
        public string? TargetServer { get; set; }

        /// <summary>
        /// Gets or sets the database the operation used.
        /// </summary>
        public string? TargetDatabase { get; set; }

        /// <summary>
        /// Gets or sets the object (table, procedure, module) the operation targeted.
        /// </summary>
        public string? TargetObject { get; set; }

        /// <summary>
        /// Gets or sets the SQL statement(s) executed.
        /// </summary>
        public string? Sql { get; set; }

        /// <summary>
        /// Gets or sets the reason the operation was executed.
        /// </summary>
        public string? Reason { get; set; }

        /// <summary>
        /// Gets or sets the GUID of the event recording this execution.
        /// </summary>
        public Guid? EventGuid { get; set; }

        /// <summary>
        /// Gets a combined label describing what the operation targeted, in
        /// "Server / Database / Object" form, omitting any blank parts.
        /// </summary>
        public string Target =>
            string.Join(" / ", new[] { TargetServer, TargetDatabase, TargetObject }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// Gets the time the operation took to run, or <c>null</c> when either
        /// timestamp is not available.
        /// </summary>
        public TimeSpan? Duration => StartedUtc.HasValue && CompletedUtc.HasValue
            ? CompletedUtc.Value - StartedUtc.Value
            : null;
    }
}
