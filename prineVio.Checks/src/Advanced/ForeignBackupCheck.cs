using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Reports a database whose most recent backup was written somewhere other than this system's
/// configured destination – and was not copy-only.
/// </summary>
/// <remarks>
/// <para>
/// A <em>copy-only</em> backup is <c>BACKUP DATABASE ... WITH COPY_ONLY</c>. It is excluded from the
/// normal restore chain, so taking one elsewhere is harmless.
/// </para>
/// <para>
/// A backup that is <b>not</b> copy-only is different. A full backup changes the differential base,
/// and a log backup takes the log records that the rest of the chain needs. From that moment the
/// restore chain this system depends on is no longer solely ours to maintain – and the consequence
/// stays hidden until somebody needs to restore.
/// </para>
/// <para>
/// This is reported in red rather than amber. It is the usual reason a backup tile finds a gap the
/// system did not leave: the data being protected was written by something else.
/// </para>
/// </remarks>
public sealed class ForeignBackupCheck : IAdvancedCheck
{
	private const string LastDeviceAttribute = "db.mssql.database.backup.last_device";
	private const string LastCopyOnlyAttribute = "db.mssql.database.backup.last_is_copy_only";

	public string CheckTypeName => "db.mssql.backup.foreign_chain_write";

	public IReadOnlyList<CheckResult> Run(
		CheckType checkType,
		IResourceNode serverResource,
		IResourceNode targetResource)
	{
		var results = new List<CheckResult>();

		// Only meaningful for databases where this system owns the backup regime. Otherwise whatever
		// backups do exist are not ours to account for.
		if (!BackupChainOwnership.Resolve(targetResource))
			return results;

		BackupDestinationResolution destination = BackupDestinationResolver.Resolve(targetResource);
		if (!destination.IsUsable)
			return results;

		string? device = targetResource.GetAttribute(LastDeviceAttribute);
		// With no recorded device there is nothing to compare, so no result is produced.
		if (string.IsNullOrWhiteSpace(device))
			return results;

		// A copy-only backup cannot disturb the chain, so it is not a finding at all.
		if (targetResource.GetBool(LastCopyOnlyAttribute) is not false)
			return results;

		if (IsWithin(device, destination.Value))
			return results;

		var result = new CheckResult(checkType)
		{
			ResourceId = targetResource.ResourceId,
			ResourceName = targetResource.Name,
			ObjectIdentifier = targetResource.FullPath,
			Severity = 24,
			Inactive = false,
			Foreground = Color.White,
			Background = Color.FromArgb(192, 57, 43)
		};

		result.AddOutputText(
			$"A backup of [{targetResource.Name}] was taken by something else and is not copy-only.");
		result.AddFinding($"The most recent backup was written to {device}.");
		result.AddFinding($"Backups for this database are configured to go to {destination.Value}.");
		result.AddFinding(
			"Because that backup was not copy-only, it has taken over the restore chain: a full backup "
				+ "resets the differential base, and a log backup takes the log records this chain needs.");
		result.AddFinding(
			"Either stop the other backup, or set it to copy-only so it takes a copy without altering "
				+ "the chain.");

		result.OutputTooltip =
			$"Most recent backup: {device}\r\n"
			+ $"Configured destination: {destination.Value}\r\n"
			+ "Copy-only: no\r\n\r\n"
			+ "A copy-only backup would be harmless here. This one is not, so the restore chain this "
			+ "database depends on is no longer solely ours — which usually only becomes apparent "
			+ "during a restore.";

		results.Add(result);
		return results;
	}

	/// <summary>
	/// Whether <paramref name="device"/> is the configured destination or lies beneath it.
	/// </summary>
	public static bool IsWithin(string device, string destination)
	{
		string deviceNormalised = Normalise(device);
		// Trailing slashes are trimmed so "X:/b/" and "X:/b" match alike; a destination that is
		// empty after trimming never matches anything.
		string destinationNormalised = Normalise(destination).TrimEnd('/');
		if (destinationNormalised.Length == 0)
			return false;

		// Appending "/" before the prefix test stops "X:/backup2" counting as under "X:/backup".
		// Comparison ignores case.
		return deviceNormalised.Equals(destinationNormalised, StringComparison.OrdinalIgnoreCase)
			|| deviceNormalised.StartsWith(destinationNormalised + "/", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Backslashes become forward slashes so Windows and URL-style paths compare in one form.
	/// </summary>
	private static string Normalise(string path) => path.Trim().Replace('\\', '/');
}
