namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// The check type's answer to "can the Desktop run this remediation?".
/// </summary>
public enum MaintenanceRemediationMode
{
    /// <summary>The check never produces a maintenance action.</summary>
    None = 0,

    /// <summary>The Desktop can run the remediation itself.</summary>
    Automatic = 1,
}
