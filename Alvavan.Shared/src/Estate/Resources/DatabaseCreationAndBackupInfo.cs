namespace Alvavan.Shared.Estate.Resources;

/// <summary>When a database was created and last backed up (from msdb's history).</summary>
public class DatabaseCreationAndBackupInfo
{
    public DateTime CreateDate { get; set; }
    public DateTime? FullBackupDate { get; set; }
    public DateTime? LogBackupDate { get; set; }
}
