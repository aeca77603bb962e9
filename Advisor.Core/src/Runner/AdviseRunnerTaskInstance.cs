/*
 * Runs the instance-level SQL Server checks of an advise job and adds their findings to the
 * report. PerformTask first makes sure the instance properties are loaded. It then walks the job's
 * instance steps, reports progress for each, and sends each step through RunCheck to one check
 * method. Check methods either read configuration values cached on report.Instance or run their
 * own queries on the shared connection, then build findings with a severity, text and optional
 * actions such as a T-SQL script to view. Failures come back as a string through a ref parameter
 * or as exceptions; PerformTask either stops with that text or turns it into an error finding and
 * moves on. Static helpers at the end derive edition limits for memory, cores and sockets and the
 * memory SQL Server may take from the host, which the memory and core checks compare against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using Advisor.Core.Options;
using Advisor.Core.Reporting;
using Advisor.Core.SettingManager;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Sql;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Alvavan.Shared.Utility;
using Microsoft.Data.SqlClient;

namespace Advisor.Core.Runner
{
	/// <summary>
	/// Holds only the address given at construction; everything a check needs comes from the
	/// report, connection and factories passed into PerformTask, and every finding goes back into
	/// that report.
	/// </summary>
	public class AdviseRunnerTaskInstance : IAdviseRunnerTask
	{
		/// <summary>
		/// Read only by GetNameDesc; the checks reach the server through report.Instance and the
		/// connection, never through this address.
		/// </summary>
		private string instanceAddress;

		public AdviseRunnerTaskInstance(string instanceAddress)
		{
			this.instanceAddress = instanceAddress;
		}

		public string GetDatabaseName()
		{
			return "";
		}

		/// <summary>
		/// The label is the fixed prefix followed by the constructor argument; no other state feeds
		/// it.
		/// </summary>
		public string GetNameDesc()
		{
			return "Instance: " + instanceAddress;
		}

		/// <summary>
		/// Returns null once every step has run, whether cleanly or with its failure turned into an
		/// error finding. It returns the error text early when loading the instance properties
		/// fails, or when a check fails while job.AbortOnError is set. Callers can therefore read a
		/// non-null result as the reason the task stopped.
		/// </summary>
		public string PerformTask(ConnectionState connection, BackgroundWorker worker, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
		{
			AdviseJob job = report.Job;
			Instance jobInstance = report.Instance;
			string err = null;
			// Properties must be loaded before any check runs, because most checks read
			// configuration values, edition, version, core and memory figures from report.Instance
			// instead of querying. A failure here stops the task before any progress is reported
			// or any finding is added.
			InstanceUtil.EnsureInstancePropertiesRetrieved(jobInstance, connection, ref err);
			if (err != null) {

				// Error retrieving instance properties
				return err;
			}

			// The checks run one after another on the same connection, in the order this list
			// holds them.
			List<AdvisorCheck> steps = job.GetSteps(AdviseSubject.INSTANCE);

			// Remove from the steps the "INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED" if "INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL" is present
			if (steps.Contains(AdvisorCheck.INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL) && steps.Contains(AdvisorCheck.INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED))
			{
				// CheckSysConfigurationMaxMemory writes both memory findings in one call, choosing
				// them by job.HasStep. With both entries left in the list, that method would run
				// twice and file each memory finding twice. With one entry removed it runs once
				// and still decides by HasStep which findings to write.
				steps.Remove(AdvisorCheck.INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED);
			}

			foreach (AdvisorCheck aCheck in steps) {
				// The percentage is always passed as 0; only the message, such as "Checking "
				// followed by the check's name, and the BUSY state vary per check.
				worker.ReportProgress(0, new AdviseProgressResult(this, "Checking " + aCheck.Name + "...", ExecutionState.BUSY));
				try
				{
					// err is always null at this call. It starts null, the property step returned
					// early if it was set, and the non-abort branch below clears it after every
					// failure, so each check starts with an empty error slot.
					this.RunCheck(aCheck, job, connection, report, dialogManagerFactory, profileManager, ref err);
				}
				catch (Exception ex)
				{
					SharedLogger.LogError("Error running check " + aCheck);
					SharedLogger.LogException("Error running check ", ex);
					// An exception is handled the same way as an error set through the ref
					// parameter. A query failure, a failed cast of a configuration value or a
					// parse failure inside a check all reach the branch below as message text.
					err = ex.Message;
				}

				if (err != null)
				{
					// With AbortOnError set, the remaining checks are skipped and the message goes
					// back to the caller; findings added by earlier checks stay in the report.
					if (job.AbortOnError)
					{
						return err;
					}
					else
					{
						// Otherwise the failure becomes an error finding for this check, with the
						// message placed after a fixed first line. Its subject and its properties
						// action both use report.Instance.TempDB.
						AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
							.WithCheck(aCheck)
							.WithSubject(report.Instance.TempDB)
							.IsError()
							.WithFinding("There was an error running this check:\r\n" + err)
							.WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));
						report.AddFinding(builder);
						// Reset error after reporting to allow next check to continue
						err = null;
					}
				}
			}

			// Reached after the loop even when some checks ended in error findings; null tells the
			// caller that the task itself completed.
			return null;
		}

		/// <summary>
		/// Dispatches on the check value through a chain of equality tests, where the first match
		/// wins and both memory checks share one branch. Each target method reports by adding
		/// findings to the report, and signals failure by setting err or by throwing. Some branches
		/// apply an edition test first and add nothing when it fails.
		/// </summary>
		private void RunCheck(AdvisorCheck check, AdviseJob job, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
		{
			if (check == AdvisorCheck.INSTANCE_VERSION)
			{
				CheckVersion(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_SUPPORT)
			{
				CheckSupport(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_PROFILER_RUNNING)
			{
				CheckIfProfilerIsRunning(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.ORPHANED_DISTRIBUTED_TRANSACTION)
			{
				CheckForOrphanedDistributedTransaction(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_CONFIGURATION_RUNNING_VALUES)
			{
				CheckSysConfigurationRunningValues(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_PARALLELISM_COST_THRESHOLD)
			{
				CheckSysConfigurationParallelismCostThreshold(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_BACKUP_CHECKSUM_DEFAULT)
			{
				CheckSysConfigurationOptionIsEnabled(check, connection, report, dialogManagerFactory, ref err, "backup checksum default");
			}
			else if (check == AdvisorCheck.INSTANCE_CORES_PER_SOCKET)
			{
				CheckCoresPerSocket(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_BACKUP_COMPRESS_DEFAULT)
			{
				
				// Backup compression is checked only when the edition text contains one of these
				// three words. For any other edition, for example one containing only "Express",
				// this check adds no finding at all, not even a pass.
				if (report.Instance.Edition.Contains("Enterprise") || report.Instance.Edition.Contains("Standard") || report.Instance.Edition.Contains("Developer")) {
					CheckSysConfigurationOptionIsEnabled(check, connection, report, dialogManagerFactory, ref err, "backup compression default");
				}
			}
			else if (check == AdvisorCheck.INSTANCE_OPTIMIZE_FOR_ADHOC_WORK)
			{
				CheckSysConfigurationOptionIsEnabled(check, connection, report, dialogManagerFactory, ref err, "optimize for ad hoc workloads");
			}
			else if (check == AdvisorCheck.INSTANCE_DEDICATED_ADMIN_CONNECTIONS)
			{
				CheckSysConfigurationOptionIsEnabled(check, connection, report, dialogManagerFactory, ref err, "remote admin connections");
			}
			else if (check == AdvisorCheck.INSTANCE_INDEX_CREATE_MEMORY)
			{
				CheckSysConfigurationIndexCreateMemory(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_INDEX_FILL_FACTOR)
			{
				CheckSysConfigurationIndexFillFactor(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_MAXDOP)
			{
				CheckSysConfigurationMaxdop(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL || check == AdvisorCheck.INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED)
			{
				CheckSysConfigurationMaxMemory(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_FAILED_LOGIN)
			{
				CheckErrorLogForFailedLogins(check, connection, report, dialogManagerFactory, profileManager, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_IO_BOTTLENECK_DETECTED)
			{
				CheckErrorLogForLongIORequests(check, connection, report, dialogManagerFactory, profileManager, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_OLD_BACKUPS)
			{
				CheckBackupSetEntries(check, connection, report, dialogManagerFactory, profileManager, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_MEMORY_MODEL)
			{
				CheckMemoryModel(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_AFFINITY_TYPE)
			{
				CheckAffinityType(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_BOOST_SQL_PRIORITY)
			{
				CheckBoostSQLServerPriority(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_CLR_INTEGRATION)
			{
				CheckCLRIntegration(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_XP_CMDSHELL)
			{
				CheckXPCMDShell(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_SCAN_FOR_STARTUP_PROCS)
			{
				CheckScanForStartupProcs(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_REMOTE_ACCESS)
			{
				CheckRemoteAccess(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_WORKER_THREADS)
			{
				CheckWorkerThreads(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_BLOCKED_PROCESS_THRESHOLD)
			{
				BlockedProcessThreshold(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_OLE_AUTOMATION_PROCEDURES)
			{
				OleAutomationProcedures(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_LOW_MEMORY_WARNING)
			{
				CheckLowMemory(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_SA_RENAMED)
			{
				CheckSaRenamed(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_TRACEFLAG_QUERY_STORE) {
				// Editions whose text contains "Express" skip the Query Store trace flag check and
				// get no finding for it.
				if (!report.Instance.Edition.Contains("Express")) {
					CheckQueryStoreTraceFlags(check, connection, report, dialogManagerFactory, ref err);
				}
			}
			else if (check == AdvisorCheck.INSTANCE_TRACEFLAG_BACKUP_MESSAGES)
			{
				CheckBackupMessagingTraceFlags(check, connection, report, dialogManagerFactory, ref err);
			}
			else if (check == AdvisorCheck.INSTANCE_AGENT_JOBS_NON_VALID_OWNERS)
			{
				CheckSqlAgentJobsNonValidOwners(check, connection, report, dialogManagerFactory, ref err);
			}
			else
			{
				// An unmatched check is only logged. No finding is added and err stays null, so
				// PerformTask moves on as if the check had completed.
				SharedLogger.LogError("Unexpected instance check " + check);
			}
		}

		/// <summary>
		/// Reads the two memory signal flags from the single row the query returns. It raises a
		/// high-severity finding only when the low signal is set and the high signal is not; every
		/// other combination produces the pass item.
		/// </summary>
		private static void CheckLowMemory(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if the system has low memory using a dedicated query (Needs VIEW SERVER STATE)
			String sql_low_mem = @"SELECT system_low_memory_signal_state, system_high_memory_signal_state FROM sys.dm_os_sys_memory;";

			DataTable tableLowMem = SqlUtil.executeQuerySingleResultSet(connection, sql_low_mem, ref err);
			if (err != null) {
				return;
			}

			DataRow row = tableLowMem.Rows[0];
			bool lowMemState = (bool)row["system_low_memory_signal_state"];
			bool highMemState = (bool)row["system_high_memory_signal_state"];
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			// Example: low true with high false gives the high-severity finding, while low true
			// with high true falls to the pass branch.
			if (lowMemState && !highMemState) {
				String finding = "SQL Server reports having low physical memory available.";
				String suggestion = "Investigate memory usage and consider adding more memory or optimizing current usage.";
				builder.IsHighSeverity()
				.WithFinding(finding)
				.WithSuggestion(suggestion);
			}
			else {
				builder.IsPass().WithFinding("No apparent issues with low available memory.");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Counts msdb backup history rows whose start date is older than a number of days, and
		/// offers a cleanup script when there are many. The day count comes from the job's value
		/// for the check's first parameter, or from the settings default when the job's value is
		/// null.
		/// </summary>
		private static void CheckBackupSetEntries(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
		{
			IAdviseOptionParameter dateParam = check.Parameters[0];
			object value = report.Job.GetParameterValue(dateParam);
			// Either source must hold a boxed int; any other type throws InvalidCastException
			// here, which PerformTask reports as this check's error.
			int maxDaysOldBackupHistory = value == null ? (int)profileManager.GetDefaultFromSettings(dateParam) : (int)value;
			// In T-SQL, subtracting an integer from GETDATE() subtracts that many days, so with 90
			// the cutoff is 90 days before the server's current time. The same number is reused in
			// the script and in both messages.
			string sql = "SELECT COUNT(1) FROM msdb.dbo.backupset WHERE backup_start_date < GETDATE()-" + maxDaysOldBackupHistory + ";";
			int oldBackupSetEntries = SqlUtil.executeQuerySingleCellResultInt(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			// Report backup history entries older than maxDaysOldBackupHistory old
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			// The count must exceed 1000 to raise a finding. For example, 1500 old rows give a
			// low-severity item with the script, while 1000 or fewer produce the pass text. The
			// script computes the same cutoff as a DATE and passes it to sp_delete_backuphistory.
			if (oldBackupSetEntries > 1000)
			{
				string finding = "Found " + oldBackupSetEntries + " row(s) of backup history older than " + maxDaysOldBackupHistory + " days.";
				string suggestion = "Consider cleaning up old backup history to maintain the performance of the backup history tables.";
				string script = "USE [master]\r\nGO\r\n" +
								"DECLARE @oldest_date DATE = DATEADD(day, -" + maxDaysOldBackupHistory +", GETDATE());\r\n" +
								"EXEC msdb..sp_delete_backuphistory @oldest_date;";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				builder.IsLowSeverity().WithFinding(finding).WithSuggestion(suggestion).WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("No backup history older than " + maxDaysOldBackupHistory + " days.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Compares each option's configured value with its running value, files one high-severity
		/// finding per mismatch, and files the single pass item only when nothing differs. Both
		/// values come from report.Instance, loaded in PerformTask, so no query runs here.
		/// </summary>
		private static void CheckSysConfigurationRunningValues(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if all configuration options are currently runnning with the same value as the configured value
			bool allPass = true;
			foreach (string configName in report.Instance.ConfigurationNames) {
				object value = report.Instance.GetConfigurationValue(configName);
				object valueInUse = report.Instance.GetConfigurationValueInUse(configName);
				// Comparing the ToString results lets values of different boxed numeric types
				// still match by text. "min server memory (MB)" is skipped by an exact,
				// case-sensitive name match, so it never produces a finding.
				if (!value.ToString().Equals(valueInUse.ToString()) && !String.Equals(configName, "min server memory (MB)", StringComparison.Ordinal)) {
					string finding = configName + " running value (" + valueInUse + ") differs from configured value (" + value + ").";
					string suggestion = "Run RECONFIGURE or restart SQL Server to apply the configured values.";
                    string script = "RECONFIGURE --Some configuration options require a stop and restart of SQL Server to update the currently running value.";
					IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
					AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
						.WithCheck(check)
						.WithSubject(report.Instance)
						.IsHighSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion)
						.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()))
						.WithAction(action);
					report.AddFinding(builder);

					// Only report existing of at least one mismatch
					allPass = false;
				}
			}

			// allPass turns false on the first mismatch and never back. The pass item is therefore
			// added only when the loop found no difference, including when ConfigurationNames is
			// empty.
			if (allPass)
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.IsPass()
				.WithFinding("All configuration options have the same running value as the configured value.")
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Compares "cost threshold for parallelism" with half of the recommended 50, which is 25
		/// under integer division. Example: 20 gives a medium-severity finding and a script that
		/// sets 50, while 25 or 30 passes because the test is strictly less than 25.
		/// </summary>
		private static void CheckSysConfigurationParallelismCostThreshold(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			int recommendedCostThreshold = 50;
			string costThresholdConfig = "cost threshold for parallelism";
			object value = report.Instance.GetConfigurationValue(costThresholdConfig);

			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			// The cached value is unboxed straight to int, so it must be stored as a boxed int;
			// the other configuration checks below depend on the same thing.
			if ((int)value < (recommendedCostThreshold/2))
			{
				// The script turns on 'show advanced options' first, because sp_configure accepts
				// advanced settings only while that option is on. It then applies the value with
				// RECONFIGURE WITH OVERRIDE and turns advanced options back off. The GO lines
				// split it into batches for a client that understands them, and the other
				// sp_configure scripts in this class follow the same shape.
				string script = "USE [master]\r\nGO\r\n" +
				"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
				"RECONFIGURE;\r\n" +
				"GO\r\n" +
				"EXEC sys.sp_configure @configname = N'" + costThresholdConfig + "', @configvalue = N'" + recommendedCostThreshold + "';\r\n" +
				"RECONFIGURE WITH OVERRIDE;\r\n" +
				"GO\r\n" +
				"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
				"RECONFIGURE;\r\n" +
				"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Consider increasing the cost threshold for parallelism from " + value + " to " + recommendedCostThreshold + ".";
				string suggestion = "Increasing the cost threshold for parallelism can help optimize query performance on modern hardware.";
				builder.IsMediumSeverity()
				.WithFinding(finding)
				.WithSuggestion(suggestion)
				.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Cost threshold for parallelism is set to " + value + ", which is within the recommended range.");
			}
			report.AddFinding(builder);
		}
		/// <summary>
		/// Compares the host's logical core and socket counts from report.Instance with the edition
		/// limits, and raises a finding when either count exceeds its limit. Severity is high when
		/// cores equal sockets, when sockets exceed the socket limit, or when cores are below the
		/// core limit; otherwise it is medium.
		/// </summary>
		private void CheckCoresPerSocket(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			int actualLogicalCores = report.Instance.CpuCores;
			int actualSockets = report.Instance.SocketCount;
			// Both limits come from the edition text and version through the static helpers below.
			// A limit of Int32.MaxValue can never be exceeded, so for such editions only the other
			// limit can trigger a finding.
			int maxEditionCores = CalculateMaxEditionCores(report.Instance.Edition, report.Instance.ProductVersion);	
			int maxEditionSockets = CalculateMaxEditionSockets(report.Instance.Edition, report.Instance.ProductVersion);
			string finding;

			// Check if the host has exceeded the maximum allowed for this edition
			if (actualLogicalCores > maxEditionCores || actualSockets > maxEditionSockets)
			{
				// Examples for Standard from 2016 onward. 8 sockets with 8 logical cores exceeds
				// the 4-socket limit, and because cores equal sockets the result is high severity.
				// 2 sockets with 32 cores exceeds the 24-core limit, but neither high condition
				// holds, so the result is the medium finding.
				if (actualLogicalCores == actualSockets)
				{
					builder.IsHighSeverity();
					finding = "The host is incorrectly configured, which is limiting SQL Server to " + maxEditionSockets + " cores.";
				}
				else if (actualSockets > maxEditionSockets || actualLogicalCores < maxEditionCores)
				{
					builder.IsHighSeverity();
					finding = "The host is incorrectly configured, which is limiting SQL Server to " + maxEditionSockets + " cores.";
				}
				else
				{
					builder.IsMediumSeverity();
					finding = "The operating system has more cores than SQL Server can address. Possibly due to an incorrectly configured or oversized host.";
				}
				string suggestion = "Consider the following steps to address this issue:\n" +
					"1. Verify the configuration of your SQL Server instance and ensure it matches the expected setup for your edition and version.\n" +
					"2. If you have more physical cores than SQL Server can utilise, consider upgrading your SQL Server edition to one that supports more cores.\n" +
					"3. Reconfigure the host to ensure that the number of logical cores is within the supported limits for your SQL Server edition.";

				builder.WithSuggestion(suggestion);
			}
			else
			{
				finding = "The host does not exceed SQL Server maximum core or sockets for this edition.";
				builder.IsPass();
			}
			// The actual and maximum figures are appended to every outcome, the pass included, as
			// two tab-separated lines. An unlimited value prints as 2147483647.
			finding = finding + "\r\n" +
				"OS(Actual):\t\tSockets: " + actualSockets + "\tCores: " + actualLogicalCores + "\r\n" +
				"SQL(Max):\t\tSockets: " + maxEditionSockets + "\tCores: " + maxEditionCores;

			builder.WithFinding(finding);

			report.AddFinding(builder);
		}

		/// <summary>
		/// Shared by four options that should be on. configurationName is the sp_configure name,
		/// used both to read the cached value and inside the script. Only a value of exactly 0
		/// raises the low-severity finding with a script that sets 1; any nonzero value passes.
		/// </summary>
		private static void CheckSysConfigurationOptionIsEnabled(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err, string configurationName)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 0)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'1';\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Configuration setting, " + configurationName + " should be enabled.";
				string suggestion = "Enable the configuration option for optimal performance and security.";
				builder.IsLowSeverity()
				.WithFinding(finding)
				.WithSuggestion(suggestion)
				.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Configuration option " + configurationName + " is enabled.");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Any nonzero "index create memory (KB)" raises a low-severity finding with a script that
		/// sets it to 0; only exactly 0 passes.
		/// </summary>
		private static void CheckSysConfigurationIndexCreateMemory(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			string configurationName = "index create memory (KB)";
			object value = report.Instance.GetConfigurationValue(configurationName);

			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			if ((int)value != 0)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'0';\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Configuration setting, " + configurationName + " should be set to 0 (self-configuring).";
				string suggestion = "Set the index create memory configuration to 0 to allow SQL Server to self-configure.";
				builder.IsLowSeverity()
				.WithFinding(finding)
				.WithSuggestion(suggestion)
				.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Configuration option " + configurationName + " is enabled.");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Only values other than 0 and 100 are flagged. For example, 80 raises a low-severity
		/// finding whose script sets 0, while the pass message quotes the actual value.
		/// </summary>
		private static void CheckSysConfigurationIndexFillFactor(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that the index fill factor is set correctly
			string configurationName = "fill factor (%)";
			object value = report.Instance.GetConfigurationValue(configurationName);
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			// The two values that pass are tested separately, so 0 and 100 are treated the same.
			if ((int)value != 0 && (int)value != 100)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'0';\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Configuration setting, " + configurationName + " should be set to 0 or 100.";
				string suggestion = "Set the fill factor configuration to 0 or 100 for optimal performance.";
				builder.IsLowSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Configuration option " + configurationName + " is set to " + value + ".");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Derives a recommended MAXDOP from logical cores and NUMA nodes. With one node it is the
		/// core count capped at 8, on any version. With several nodes it is cores per node under
		/// integer division, capped at 16 from 2017 onward and at 8 before.
		/// </summary>
		private static void CheckSysConfigurationMaxdop(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that the MAX DOP is set correctly
			// SQL Server 2014 and below have different behavior than 2016 and above
			// https://support.microsoft.com/en-gb/help/2806535/recommendations-and-guidelines-for-the-max-degree-of-parallelism-confi
			string configurationName = "max degree of parallelism";
			object value = report.Instance.GetConfigurationValue(configurationName);
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			int actualMaxdop = (int)value;
			int numas = report.Instance.Numas;
			int totalCores = report.Instance.CpuCores;
			int recommendedMaxdop;
			ServerType serverType = report.Instance.GetServerType();
			// Example from 2017 onward: 32 cores over 2 nodes gives 32 / 2 = 16, within the cap,
			// so 16. The same hardware on an older version is capped at 8.
			if (ServerType.ONWARDS_FROM_2017.Contains(serverType))
			{
				if (numas == 1)
				{
					recommendedMaxdop = totalCores > 8 ? 8 : totalCores;
				}
				else
				{
					int totalNumaCore = totalCores / numas;
					recommendedMaxdop = totalNumaCore > 16 ? 16 : totalNumaCore;
				}
			}
			else
			{
				if (numas == 1)
				{
					recommendedMaxdop = totalCores > 8 ? 8 : totalCores;
				}
				else
				{
					int totalNumaCore = totalCores / numas;
					recommendedMaxdop = totalNumaCore > 8 ? 8 : totalNumaCore;
				}
			}

			// A setting of 0 passes whenever the recommendation is 8 or less. Otherwise a finding
			// is raised when the setting is below the recommendation or above the core count.
			// Examples: a recommendation of 16 with MAXDOP 0 gives 0 < 16 and a medium finding; a
			// recommendation of 8 with MAXDOP 0 passes; MAXDOP 12 on 32 cores with a
			// recommendation of 8 passes, being neither below 8 nor above 32.
			if (recommendedMaxdop <= 8 && actualMaxdop == 0)
			{
				builder.IsPass();
				builder.WithFinding("Max Degree of Parallelism (MAXDOP) is set to " + actualMaxdop + ", which is appropriate with " + totalCores + " logical cores");
			}
			else if (actualMaxdop < recommendedMaxdop || actualMaxdop > totalCores)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'" + recommendedMaxdop + "';\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding;
				if (!ServerType.ONWARDS_FROM_2016.Contains(serverType))
				{
					finding = "The recommended setting for SQL Server 2014 and below, with " + totalCores + " logical cores over " + numas +
									 " NUMA node(s) is " + recommendedMaxdop + ".\r\n\r\n";
				}
				else
				{
					finding = "The recommended setting for SQL Server 2016 and above, with " + totalCores + " logical cores over " + numas +
							  " NUMA node(s) is " + recommendedMaxdop + ".\r\n\r\n";
				}

				finding += "MAXDOP (Current):\t\t" + actualMaxdop + "\r\n" +
						   "MAXDOP (Suggested):\t" + recommendedMaxdop + "\r\n";
				string suggestion = "Adjust the MAXDOP setting to the suggested value for optimal performance.";
				builder.IsMediumSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass();
				builder.WithFinding("Max Degree of Parallelism (MAXDOP) is set to " + actualMaxdop + ", which is appropriate with " + totalCores + " logical cores");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Serves both memory checks in one call, since both compare the configured max server
		/// memory with the same recommendation. The recommendation is the smaller of the edition's
		/// memory limit and what CalculateMaxOsFreeMemory leaves for SQL Server. Each half runs
		/// only when the job includes its check, and files its finding under that check rather than
		/// under the check argument.
		/// </summary>
		private static void CheckSysConfigurationMaxMemory(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			string configurationName = "max server memory (MB)";
			// The setting is in MB; dividing by 1024 gives GB, rounded to one decimal with
			// midpoints away from zero. Example: 40960 MB becomes 40.0 GB, and 30000 MB becomes
			// 29.296875, shown as 29.3 GB.
			decimal actualMaxMemory = (decimal)(int)report.Instance.GetConfigurationValue(configurationName) / 1024;
			actualMaxMemory = Math.Round(actualMaxMemory, 1, MidpointRounding.AwayFromZero);
			decimal physicalMemGb = report.Instance.PhysicalMemGb;
			string edition = report.Instance.Edition;
			string version = report.Instance.ProductVersion;

			decimal maxEditionMemory = CalculateMaxEditionMemory(edition, version);
			decimal maxOsFreeMemory = CalculateMaxOsFreeMemory(physicalMemGb);
			// Example: 32 GB of physical memory on Standard from 2016 gives min(192, 28) = 28 GB.
			// For an edition whose limit is decimal.MaxValue, the physical-memory figure alone
			// decides.
			decimal maxRecommendedMemory = Math.Min(maxEditionMemory, maxOsFreeMemory);
			// Converted back to MB for sp_configure, so 28 GB becomes 28672. Convert.ToInt32
			// rounds any fraction to the nearest integer, sending midpoints to the even value.
			int maxRecommendedMemoryInt = Convert.ToInt32(maxRecommendedMemory * 1024);
			
			if (report.Job.HasStep(AdvisorCheck.INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL))
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(AdvisorCheck.INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL)
					.WithSubject(report.Instance)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
				// The test is strictly greater than. With 28 GB recommended, a 40 GB setting gives
				// the high-severity finding and a script that sets 28672, while exactly 28 GB
				// passes.
				if (actualMaxMemory > maxRecommendedMemory)
				{
					string script = "USE [master]\r\nGO\r\n" +
									"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
									"RECONFIGURE;\r\n" +
									"GO\r\n" +
									"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'" + maxRecommendedMemoryInt + "';\r\n" +
									"RECONFIGURE WITH OVERRIDE;\r\n" +
									"GO\r\n" +
									"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
									"RECONFIGURE;\r\n" +
									"GO";
					IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
					string finding = "Maximum memory is set to " + actualMaxMemory + "GB, which could cause stability issues.";
					string suggestion = "Lower the maximum memory to " + maxRecommendedMemory + "GB, which is optimal for this version of " + edition + ".";
					builder.IsHighSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion)
						.WithAction(action);
				}
				else
				{
					builder.IsPass().WithFinding("Maximum memory is set to " + actualMaxMemory + "GB, which isn't more than the suggested maximum of " + maxRecommendedMemory + "GB");
				}
				report.AddFinding(builder);
			}

			if (report.Job.HasStep(AdvisorCheck.INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED))
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(AdvisorCheck.INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED)
					.WithSubject(report.Instance)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
				// Allows 5% slack: the setting plus a twentieth of itself must still fall below
				// the recommendation to be flagged. With 28 GB recommended, 24 GB gives 24 + 1.2 =
				// 25.2 < 28 and a medium finding, while 27 GB gives 28.35 and passes.
				if (actualMaxMemory + (actualMaxMemory / 20) < maxRecommendedMemory)
				{
					string script = "USE [master]\r\nGO\r\n" +
									"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
									"RECONFIGURE;\r\n" +
									"GO\r\n" +
									"EXEC sys.sp_configure @configname = N'" + configurationName + "', @configvalue = N'" + maxRecommendedMemoryInt + "';\r\n" +
									"RECONFIGURE WITH OVERRIDE;\r\n" +
									"GO\r\n" +
									"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
									"RECONFIGURE;\r\n" +
									"GO";
					IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
					string finding = "Maximum memory is set to " + actualMaxMemory + "GB, which is possibly too low.";
					string suggestion = "Increase the maximum memory to " + maxRecommendedMemory + "GB, which is optimal for this version of " + edition + ".";
					builder.IsMediumSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion)
						.WithAction(action);
				}
				else
				{
					builder.IsPass().WithFinding("Maximum memory is set to " + actualMaxMemory + "GB, which is (or is near) the suggested maximum of " + maxRecommendedMemory + "GB");
				}
				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Looks up the server's build in the version data from SqlServerVersionUtil and compares
		/// it with the newest update listed there. When no data comes back, the finding is high
		/// severity and carries no suggestion or script.
		/// </summary>
		private static void CheckVersion(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that this SQL Server is on the latest CU
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			// ProductVersion must parse as a System.Version with two to four numeric parts;
			// otherwise the constructor throws and PerformTask reports this check as an error.
			Version serverBuild = new Version(report.Instance.ProductVersion);
			JsonObject buildObject = SqlServerVersionUtil.GetVersionObject(serverBuild);
			if (buildObject == null)
			{
				string finding = "Enable access to www.alvavan.com to retrieve the latest SQL Server build information and more accurate advice.";
				builder.IsHighSeverity()
					.WithFinding(finding);
			}
			else
			{
				string buildName = buildObject["Name"].ToString();
				string updateUrl = buildObject["UpdateUrl"]?.ToString();

				// The first entry of "Updates" is taken as the latest build. An empty array makes
				// First throw, which also ends as this check's error finding.
				JsonObject latestBuild = (JsonObject)((JsonArray)buildObject["Updates"]).First();
				string latestBuildName = latestBuild["Name"].ToString();
				string latestBuildVersion = latestBuild["Version"].ToString();
				// The release date must be written exactly as yyyy-MM-dd. It is shown in the
				// finding as a difference from now.
				DateTime? releaseDate = DateTime.ParseExact(latestBuild["Released"].ToString(), "yyyy-MM-dd", CultureInfo.InstalledUICulture);

				// Prefer "UpdateUrl" from the latest build if available
				updateUrl = latestBuild["UpdateUrl"]?.ToString() ?? updateUrl;

				Version latestBuildVersionNumber = new Version(latestBuildVersion);
				// Version comparison goes part by part, so 15.0.4000.0 counts as older than
				// 15.0.4355.3 and gets a medium-severity finding; equal or newer builds pass.
				if (serverBuild < latestBuildVersionNumber)
				{
					string finding = "Current Version:\t" + serverBuild + "\r\n" +
									 "Latest Version:\t" + latestBuildVersionNumber + " [" + latestBuildName + "], released " + DateTimeUtil.FormatDifferenceFromNow(releaseDate.Value) + " ago.";
					string suggestion = "Update " + buildName + " to " + latestBuildName + " to ensure you have all the latest features and security updates.";
					AdviseReportActionShowUrl action = null;
					// A download action is created only when the latest build entry or the base
					// entry has a URL; otherwise action is still null when it is passed to
					// WithAction.
					if (!string.IsNullOrEmpty(updateUrl))
					{
						action = new AdviseReportActionShowUrl(updateUrl, "Download Update");
					}
					builder.IsMediumSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion)
						.WithAction(action);
				}
				else
				{
					builder.IsPass().WithFinding("SQL Server is on the latest update");
				}
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Classifies support status from the mainstream and extended end dates of the server's
		/// build. Missing version data gives an error finding here, unlike the high severity used
		/// in CheckVersion.
		/// </summary>
		private static void CheckSupport(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that this SQL Server version is still supported
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			Version serverBuild = new Version(report.Instance.ProductVersion);
			JsonObject buildObject = SqlServerVersionUtil.GetVersionObject(serverBuild);
			if (buildObject == null)
			{
				string finding = "Enable access to www.alvavan.com to retrieve the latest SQL Server build information and more accurate advice.";
				builder.IsError()
					.WithFinding(finding);
			}
			else
			{
				string buildName = buildObject["Name"].ToString();
				JsonObject latestBuild = (JsonObject)((JsonArray)buildObject["Updates"]).First();
				DateTime mainstreamSupport = SqlServerVersionUtil.GetMainstreamSupport(serverBuild);
				DateTime extendedSupport = SqlServerVersionUtil.GetExtendedSupport(serverBuild);
				// The tests run from most to least serious, so a build past both dates gets only
				// the extended-support finding. Example: mainstream ending in 60 days, with
				// extended support years away, gives low severity; ending in 200 days passes.
				// Dates are compared with DateTime.Today, so an end date equal to today does not
				// count as past.
				if (extendedSupport < DateTime.Today)
				{
					string finding = "Extended support for " + buildName + " ended on " + extendedSupport.ToShortDateString() + ".";
					string suggestion = "Upgrade to a supported version to ensure continued support and updates.";
					builder.IsHighSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);
				}
				else if (mainstreamSupport < DateTime.Today)
				{
					string finding = "Mainstream support for " + buildName + " ended on " + mainstreamSupport.ToShortDateString() + ", and extended support ends on " + extendedSupport.ToShortDateString() + ".";
					string suggestion = "Plan to upgrade to a supported version before extended support ends.";
					builder.IsMediumSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);
				}
				else if (mainstreamSupport < DateTime.Today.AddDays(120))
				{
					string finding = "Mainstream support for " + buildName + " ends on " + mainstreamSupport.ToShortDateString() + ".";
					string suggestion = "Consider upgrading to a version with longer mainstream support.";
					builder.IsLowSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);
				}
				else
				{
					builder.IsPass().WithFinding("SQL Server is supported.");
				}
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Flags only the exact text "CONVENTIONAL", with a medium finding and a suggestion but no
		/// script; any other non-null value passes.
		/// </summary>
		private static void CheckMemoryModel(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// This is "CONVENTIONAL", "LOCK_PAGES" or "LARGE_PAGES"
			string memoryModel = report.Instance.MemoryModelDesc;
			// When the memory model text is null, the method returns without a finding and without
			// setting err, so this check leaves nothing in the report.
			if (memoryModel == null)
			{
				return;
			}

			// Lock pages in memory
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			if (memoryModel.Equals("CONVENTIONAL", StringComparison.Ordinal))
			{
				string finding = "Consider using lock pages in memory, which may improve performance.";
				string suggestion = "Enable the 'lock pages in memory' option to enhance performance.";
				builder.IsMediumSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion);
			}
			else
			{
				builder.IsPass().WithFinding("Memory model is already set to LOCK_PAGES or LARGE_PAGES.");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Looks at the processor affinity mode and "affinity I/O mask" together. Manual processor
		/// affinity or a nonzero I/O mask gives one high-severity finding, whose script holds only
		/// the parts needed. AUTO mode with a zero mask passes, and any other mode with a zero mask
		/// is reported with error status.
		/// </summary>
		private static void CheckAffinityType(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "affinity I/O mask";
			object value = report.Instance.GetConfigurationValue(configurationName);
			// If Microsoft SQL Server is configured with CPU Affinity, mapped to CPU 0,1  and 2, verify that the I/O Affinity, 
			// is mapped to all CPUs.
			string affinityMode = report.Instance.AffinityTypeDesc;
			// Examples: mode MANUAL with mask 0 gives a script with only the ALTER SERVER
			// CONFIGURATION reset; mode AUTO with mask 6 gives only the sp_configure reset; both
			// together give both sections, processor first.
			if (affinityMode.Equals("MANUAL", StringComparison.Ordinal) || (int)value != 0) {
				string script = "USE [master]\r\nGO\r\n\r\n";
				if (affinityMode.Equals("MANUAL", StringComparison.Ordinal)) {
					// https://www.mssqltips.com/sqlservertip/4079/sql-server-process-affinity-cpu-mask-configuration/
					script += "--Reset processor affinity back to auto\r\n" +
						"ALTER SERVER CONFIGURATION SET PROCESS AFFINITY CPU = AUTO\r\n" +
						"GO\r\n" +
						"RECONFIGURE\r\n" +
						"GO\r\n" + "\r\n";
				}
				if ((int)value != 0) {
					script += "--Reset I/O affinity back to auto\r\n" +
						"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
						"RECONFIGURE;\r\n" +
						"GO\r\n" +
						"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
						"RECONFIGURE WITH OVERRIDE;\r\n" +
						"GO\r\n" +
						"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
						"RECONFIGURE;\r\n" +
						"GO";
				}
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Affinity has been set for at least one CPU, which may result in performance and reliability issues.";
				string suggestion = "Set processor affinity and I/O affinity to AUTO for optimal performance and reliability.";
				builder.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else if(affinityMode.Equals("AUTO", StringComparison.Ordinal))
			{
				builder.IsPass().WithFinding("Processor affinity is currently set to AUTO, meaning SQL Server can freely move threads between CPUs.");
			}
			else
			{
				// Reached for a mode text other than MANUAL or AUTO with a mask of 0. The
				// comparisons are ordinal, so a lower-case "auto" also lands here; the item has no
				// script.
				builder.IsError().WithFinding("Processor affinity is set to " + affinityMode + ", which was unexpected.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Only exactly 1 for "priority boost" counts as enabled and raises the high-severity
		/// finding with a script that sets 0; every other value passes.
		/// </summary>
		private static void CheckBoostSQLServerPriority(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
			string configurationName = "priority boost";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Boost SQL Server Priority is enabled.";
				string suggestion = "Disable Boost SQL Server Priority to prevent potential performance and stability issues.";
				builder.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Boost SQL Server priority is disabled (default).");
			}
			report.AddFinding(builder);
		}

		/// <summary>
		/// Reads "clr enabled" and, only when that is 1, also "clr strict security". CLR on with
		/// strict security on gives medium severity. Strict security at 0 calls the builder again
		/// with high severity and new text. The script grows in three parts: disable CLR,
		/// optionally enable strict security, then switch advanced options off.
		/// </summary>
		private static void CheckCLRIntegration(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "clr enabled";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n";
				string finding = "CLR integration is enabled.";
				string suggestion = "Disable CLR integration if it is not required to enhance security and performance.";
				builder.IsMediumSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);

				// Exception, if CLR is enabled, but strict security is not
				configurationName = "clr strict security";
				value = report.Instance.GetConfigurationValue(configurationName);
				// Only exactly 0 counts as strict security being off. Its script part turns
				// advanced options on again before setting the option to 1.
				if ((int)value == 0)// clr strict security is set to 0
				{
					script += "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 1;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n";

					finding = "CLR integration is enabled and CLR Strict Security is disabled.";
					suggestion = "Enable CLR Strict Security to enhance security.";
					builder.IsHighSeverity()
									.WithFinding(finding)
									.WithSuggestion(suggestion);
				}
				// Appended in both paths, so advanced options are switched off once, at the end of
				// the combined script. The action is attached only after the script is complete.
				script += "EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
					   "RECONFIGURE;\r\n" +
					   "GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				builder.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("CLR enabled is false (default).");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Only exactly 1 for xp_cmdshell gives a high-severity finding with a disabling script;
		/// other values pass.
		/// </summary>
		private static void CheckXPCMDShell(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that xp_CMDShell is not enabled and raise a warning if so
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "xp_cmdshell";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "The xp_cmdshell extended stored procedure is enabled and can be executed on this system.";
				string suggestion = "Disable xp_cmdshell unless it is absolutely necessary, as it can pose a significant security risk.";
				builder.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("The xp_cmdshell extended stored procedure is disabled (default).");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// "scan for startup procs" at exactly 1 raises a high-severity finding with a script that
		/// sets 0; any other value passes.
		/// </summary>
		private void CheckScanForStartupProcs(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that scan for startup procs is not enabled and raise an error if so
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "scan for startup procs";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Scan for startup procs is enabled, which can pose a security risk.";
				string suggestion = "Disable scan for startup procs to enhance security.";
				builder.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Scan for startup procs is disabled (default).");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// "remote access" at exactly 1 is flagged, and every other value passes.
		/// </summary>
		private void CheckRemoteAccess(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that remote access is not enabled and raise a warning if so
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "remote access";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Remote Access is enabled. " +
					"This configuration option is an obscure SQL Server to SQL Server communication feature that is deprecated, and you probably shouldn't be using it.";
				string suggestion = "Disable remote access to enhance security and reduce unnecessary features.";
				// Flagged only as Info, unlike the other disabled-by-default options, but the item
				// still carries the disabling script.
				builder.IsInfo()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Remote Access is disabled (default).");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Counts the threads in sys.dm_os_threads with started_by_sqlservr = 0 and expresses them
		/// as a whole percentage of report.Instance.MaxWorkerCount. A finding is raised when that
		/// percentage exceeds 60, or when "max worker threads" is set to anything other than 0.
		/// </summary>
		private void CheckWorkerThreads(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that worker threads are not maxed out and raise error if so
			int warnLimit = 60;
			int errorLimit = 80;
			int maxLimit = 90;

			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			// No of worker threads
			string sql = "SELECT COUNT(1) AS current_worker_threads FROM sys.dm_os_threads WHERE started_by_sqlservr = 0; ";
			int value = SqlUtil.executeQuerySingleCellResultInt(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			// Max worker threads
			int maxWorkers = report.Instance.MaxWorkerCount;
			string configurationName = "max worker threads";
			object configValue = report.Instance.GetConfigurationValue(configurationName);

			// No of threads used as percentage of total
			int percentage = (int)((double)value / maxWorkers * 100);
			// The percentage truncates toward zero, so 600 threads against 704 workers is 85.2 and
			// becomes 85. The bands are strict: above 90 is high, above 80 medium, above 60 low.
			// Exactly 60 reaches the pass item unless the setting is nonzero.
			if (percentage > warnLimit || (int)configValue != 0)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());

				string finding = "";
				string suggestion = "";
				if (percentage > maxLimit)
				{
					finding = "Current worker threads is within " + percentage + "% of the maximum value. Immediate action is required.";
					suggestion = "Review and adjust the worker threads usage to prevent performance issues.";
					builder.IsHighSeverity();
				}
				else if(percentage > errorLimit)
				{
					finding = "Current worker threads is within " + percentage + "% of the maximum value. Take immediate action.";
					suggestion = "Ensure monitoring is in place to track worker threads usage over time.";
					builder.IsMediumSeverity();
				}
				else if(percentage > warnLimit)
				{
					finding = "Current worker threads is within " + percentage + "% of the maximum value.";
					suggestion = "Consider reviewing the current max worker threads settings.";
					builder.IsLowSeverity();
				}

				// A nonzero setting either adds a note to a usage finding, keeping that finding's
				// severity and suggestion, or becomes the finding itself with medium severity when
				// usage is 60% or less. The reset script is attached only in this branch, so usage
				// findings on their own carry no script. Example: 50% usage with a setting of 512
				// gives the medium configuration finding.
				if ((int)configValue != 0)
				{
					string changedFinding = "Max worker threads has been manually defined and could cause stability issues. We recommend setting this back to default (0).";
					if (finding != "")
					{
						finding = finding + "\n\nNOTE: " + changedFinding;
					}
					else
					{
						finding = changedFinding;
						suggestion = "Set the max worker threads back to the default value (0) to avoid potential stability issues.";
						builder.IsMediumSeverity();
					}
					builder.WithAction(action);
				}
				builder.WithFinding(finding).WithSuggestion(suggestion);
				report.AddFinding(builder);
				// Returning here skips the pass item, so each successful query adds exactly one
				// finding for this check.
				return;
			}
			builder.IsPass().WithFinding("No worker threads issues detected.");
			report.AddFinding(builder);
		}

		/// <summary>
		/// "blocked process threshold (s)" below 5 gives a high-severity finding with a script that
		/// sets 20; 5 and above pass, quoting the value. The $ prefixes below contain no
		/// placeholders, so those strings stay literal.
		/// </summary>
		private static void BlockedProcessThreshold(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "blocked process threshold (s)";
			object value = report.Instance.GetConfigurationValue(configurationName);
			int recommendedValue = 20;
			if ((int)value < 5)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
							   $"GO\r\n" +
							   $"EXEC sp_configure '" + configurationName + "', " + recommendedValue + ";\r\n" +
							   $"RECONFIGURE WITH OVERRIDE;\r\n" +
							   $"GO\r\n" +
							   $"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
							   $"RECONFIGURE;\r\n" +
							   $"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding;
				string suggestion;
				// Both branches use high severity; only the wording differs between 0, shown as
				// disabled, and 1 to 4, shown as too low. Example: 3 gives the too-low text.
				if ((int)value == 0)
				{
					finding = $"The blocked process threshold is disabled.";
					suggestion = $"Enable the blocked process threshold by setting it to at least 5 seconds to generate blocked process reports. The recommended value is " + recommendedValue + " seconds.";
					builder.IsHighSeverity();
				}
				else
				{
					finding = $"The value for 'blocked process threshold (s)' is too low.";
					suggestion = $"Setting the blocked process threshold to a value less than 5 seconds can cause the deadlock monitor to run constantly. Increase the threshold to at least 5 seconds, with a recommended value of " + recommendedValue + " seconds.";
					builder.IsHighSeverity();
				}
				builder
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding($"The blocked process threshold is set to " + value + " seconds, which is within the acceptable range.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// "Ole Automation Procedures" at exactly 1 raises a high-severity finding with a script
		/// that sets 0; other values pass.
		/// </summary>
		private void OleAutomationProcedures(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check that Ole Automation Procedures are not enabled and raise an error if so
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			string configurationName = "Ole Automation Procedures";
			object value = report.Instance.GetConfigurationValue(configurationName);
			if ((int)value == 1)
			{
				string script = "USE [master]\r\nGO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO\r\n" +
								"EXEC sp_configure '" + configurationName + "', 0 ;\r\n" +
								"RECONFIGURE WITH OVERRIDE;\r\n" +
								"GO\r\n" +
								"EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
								"RECONFIGURE;\r\n" +
								"GO";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string finding = "Ole Automation Procedures are enabled. ";
				string suggestion = "Disable Ole Automation Procedures as they pose a security risk.";
				builder.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(action);
			}
			else
			{
				builder.IsPass().WithFinding("Ole Automation Procedures are disabled (default)");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Searches the SQL Server error log for entries containing a fixed text within a recent
		/// number of days, and counts the matching rows. The day count comes from the job parameter
		/// or its settings default, as in the backup history check. Any match gives a high-severity
		/// finding with no script.
		/// </summary>
		private void CheckErrorLogForLongIORequests(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
		{
			// Check if there are long-running I/O request in the SQL Server error log over the last maxLongTimeFrameDays days
			IAdviseOptionParameter option = check.Parameters[0];
			object value = report.Job.GetParameterValue(option);
			int maxLongTimeFrameDays = value == null ? (int)profileManager.GetDefaultFromSettings(option) : (int)value;
			string searchTxt = "I/O requests taking longer than 15 seconds to complete";
			// The cutoff is computed on the server as a DATE N days back and passed, together with
			// the search text, to xp_readerrorlog. The leading 0 and 1 arguments select the
			// current log and the SQL Server log type.
			string sql = "DECLARE @EndDate VARCHAR(255) = CONVERT(DATE, DATEADD(day, -" + maxLongTimeFrameDays + ", GETDATE()));" +
						 "DECLARE @SearchText1 NVARCHAR(4000) = '" + searchTxt + "';" +
						 "EXEC master.dbo.xp_readerrorlog 0, 1, @SearchText1, NULL, @EndDate, NULL;";

			// Query the error log
			int longRunningIoRequestsCount = 0;
			// The command runs directly on connection.Connection instead of through SqlUtil.
			// Locking the shared ConnectionState keeps other code that locks the same object off
			// the connection while the reader is open.
			lock (connection) {
				try
				{
					SqlCommand cmd = new SqlCommand(sql, connection.Connection);
					// Allows up to 600 seconds instead of the SqlCommand default of 30.
					cmd.CommandTimeout = 600;
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						// This will add up the number of reported long-running I/O requests over the last maxLongTimeFrameDays days
						while (reader.Read()) {
							// Only the row count is used; no column of the rows is read.
							longRunningIoRequestsCount++;
						}
					}
				}
				catch (Exception ex)
				{
					SharedLogger.LogException("Error with SQL [" + sql + "]", ex);
					err = ex.Message;
					// On failure, err carries the exception message and no finding is added;
					// PerformTask then either stops or files the error finding.
					return;
				}
			}

			// Report this to the customer
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			if (longRunningIoRequestsCount > 0)
			{
				string finding = "The SQL Server error log showed " + longRunningIoRequestsCount + " occurrences of " + searchTxt + " in the last " + maxLongTimeFrameDays + " days.";
				string suggestion = "Investigate the underlying storage subsystem and I/O patterns to identify potential bottlenecks and improve performance.";
				builder.IsHighSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);
			}
			else
			{
				builder.IsPass().WithFinding("The SQL Server error log did not report any long-running I/O requests in the last " + maxLongTimeFrameDays + " days.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Reads error log rows containing "login failed" over the configured number of days. The
		/// finding lists the total, the last ten rows read, and the messages repeated most often.
		/// Any match gives a medium-severity finding.
		/// </summary>
		private void CheckErrorLogForFailedLogins(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
		{
			// Check if there are failed login requests in the SQL Server error log over the last maxLongTimeFrameDays days
			IAdviseOptionParameter option = check.Parameters[0];
			object value = report.Job.GetParameterValue(option);
			int maxLongTimeFrameDays = value == null ? (int)profileManager.GetDefaultFromSettings(option) : (int)value;
			string searchTxt = "login failed";
			string sql = "DECLARE @EndDate VARCHAR(255) = CONVERT(DATE, DATEADD(day, -" + maxLongTimeFrameDays + ", GETDATE()));" +
						 "DECLARE @SearchText1 NVARCHAR(4000) = '" + searchTxt + "';" +
						 "EXEC master.dbo.xp_readerrorlog 0, 1, @SearchText1, NULL, @EndDate, NULL;";

			// Query the error log
			int loginFailedCount = 0;
			// Both collections are filled in the same pass over the reader, so the log is read
			// once for the recent list and for the grouping.
			List<string> recentAttempts = new List<string>();
			Dictionary<string, int> sameErrorCount = new Dictionary<string, int>();
			lock (connection) {
				try
				{
					SqlCommand cmd = new SqlCommand(sql, connection.Connection);
					cmd.CommandTimeout = 600;
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						// This will add up the number of reported failed login requests over the last maxLongTimeFrameDays days
						while (reader.Read()) {
							loginFailedCount++;

							DateTime logDate = (DateTime)reader["LogDate"];
							string text = (string)reader["Text"];
							// Text is trimmed before use, so messages that differ only by outer
							// whitespace group together. Dates are formatted as month/day/year
							// with 24-hour time.
							text = text.Trim();

							string formattedErrorMessage = logDate.ToString("MM/dd/yyyy HH:mm") + ": " + text;
							recentAttempts.Add(formattedErrorMessage);
							// A rolling window: once an add pushes the list past 10, the oldest
							// entry is dropped, so it holds the last ten rows in reader order.
							if (recentAttempts.Count > 10)
							{
								recentAttempts.RemoveAt(0);
							}

							// Group identical errors
							if (!sameErrorCount.ContainsKey(text))
							{
								sameErrorCount[text] = 1;
							}
							else
							{
								sameErrorCount[text]++;
							}
						}
					}
				}
				catch (Exception ex)
				{
					SharedLogger.LogException("Error with SQL [" + sql + "]", ex);
					err = ex.Message;
					return;
				}
			}

			// Report this to the customer
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			if (loginFailedCount > 0)
			{
				string finding = "The SQL Server error log showed " + loginFailedCount + " failed logins in the last " + maxLongTimeFrameDays + " days.";
				finding += "\r\n";
				finding += "\r\nMost Recent Attempts (Top 10):";
				foreach (string recentAttempt in recentAttempts)
				{
					finding += "\r\n" + recentAttempt;
				}

				// Group identical errors
				List<int> errors = new List<int>();
				Dictionary<int, List<string>> groupedErrors = new Dictionary<int, List<string>>();
				// Inverts the map, so counts become keys and each holds every message seen that
				// many times; errors records each distinct count once. Example: A and B seen 5
				// times, C twice and D once give {5: A, B}, {2: C} and {1: D}.
				foreach (KeyValuePair<string, int> sameError in sameErrorCount)
				{
					if (!groupedErrors.ContainsKey(sameError.Value))
					{
						groupedErrors[sameError.Value] = new List<string>();
						errors.Add(sameError.Value);
					}
					groupedErrors[sameError.Value].Add(sameError.Key);
				}
				// Sorting descending orders the example as 5, 2, 1. At most the ten highest
				// distinct counts are visited, and each may hold several messages.
				errors.Sort((x, y) => y.CompareTo(x));

				for (int i = 0; i < errors.Count && i < 10; i++)
				{
					int key = errors[i];
					// The heading is written only when the top count exceeds 1. Messages seen once
					// are never listed, but each visited count still adds a line break. The
					// example prints the heading, then "5 x A", "5 x B" and "2 x C".
					if (i == 0 && key > 1)
					{
						finding += "\r\n";
						finding += "\r\nMost Frequent Attempts (Top 10):";
					}
					finding += "\r\n";
					foreach (string errorText in groupedErrors[key])
					{
						// Minimum 2 occurances in the error log to be considered relevant
						if (key > 1)
						{
							finding += "\r\n" + key + " x " + errorText;
						}
					}
				}

				string suggestion = "Investigate repeated failed login attempts to identify potential security issues. " +
					"Consider implementing IP whitelisting, account lockout policies, or enhanced monitoring.";
				builder.IsMediumSeverity()
						.WithFinding(finding)
						.WithSuggestion(suggestion);
			}
			else
			{
				builder.IsPass().WithFinding("The SQL Server error log did not report any failed logins in the last " + maxLongTimeFrameDays + " days.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Finds sessions whose program name starts with "SQL Server Profiler - " and whose status
		/// is 'running'. Each session gets its own medium finding with a KILL script for its
		/// session id, and the pass item appears only when no rows come back.
		/// </summary>
		private void CheckIfProfilerIsRunning(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if any profiler instances are actively running
			string sql = "SELECT login_name, host_name, session_id FROM sys.dm_exec_sessions WHERE program_name LIKE 'SQL Server Profiler - %' AND status = 'running'";
			DataTable table = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			bool noProfilerSessionsFound = true;
			// The session id is passed through Convert.ToInt32, so the KILL script holds a plain
			// number whatever numeric type the column arrives as.
			foreach (DataRow row in table.Rows)
			{
				string loginName = (string)row["login_name"];
				string hostName = (string)row["host_name"];
				int sessionId = Convert.ToInt32(row["session_id"]);
				string finding = $"SQL Profiler is running from [{hostName}] under the login [{loginName}].";
				string script = $"KILL {sessionId};";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());
				string suggestion = "Consider stopping the SQL Profiler session to avoid potential performance issues.";

				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsMediumSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()))
					.WithAction(action);

				report.AddFinding(builder);

				// Record a profiler session found
				noProfilerSessionsFound = false;
			}

			if (noProfilerSessionsFound)
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsPass()
					.WithFinding("No SQL Profiler sessions found")
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Looks for distinct lock owner GUIDs held under session id -2 and adds at most one
		/// high-severity finding. Its KILL script names the GUID from the first row, however many
		/// rows come back.
		/// </summary>
		private void CheckForOrphanedDistributedTransaction(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if any orphaned distributed transaction instances are present
			string sql = "SELECT DISTINCT(lcks.request_owner_guid) FROM sys.dm_tran_locks lcks WHERE lcks.request_session_id = -2; ";
			DataTable table = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			if (table.Rows.Count > 0)
			{
				Guid orphanedDtcGuid = (Guid)table.Rows[0]["request_owner_guid"];
				string finding = "Orphaned distributed transaction found.";
				string suggestion = "Consider terminating the orphaned distributed transaction to free up resources.";
				string script = $"KILL '{orphanedDtcGuid}';";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());

				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsHighSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()))
					.WithAction(action);

				report.AddFinding(builder);
			}
			else
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsPass()
					.WithFinding("No orphaned distributed transactions found")
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Looks up the login with sid 0x01 and compares its name with "sa" ordinally, so the case
		/// must match exactly. An unchanged name is only Info severity, with no script.
		/// </summary>
		private void CheckSaRenamed(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if the 'sa' account has been renamed
			// Find syslogins for sid = 0x01
			string sql = "SELECT name FROM sys.syslogins WHERE sid = 0x01";
			DataTable table = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			string saName = (string)table.Rows[0]["name"];
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			if (saName.Equals("sa", StringComparison.Ordinal))
			{
				string finding = "The default system administrator account is still 'sa'.";
				string suggestion = "Consider renaming the 'sa' account to reduce the risk of brute-force attacks.";
				builder.IsInfo()
					.WithFinding(finding)
					.WithSuggestion(suggestion);
			}
			else
			{
				builder.IsPass().WithFinding("The default system administrator 'sa' account has been renamed.");
			}

			report.AddFinding(builder);
		}

		/// <summary>
		/// Adds a medium finding for each Query Store trace flag that is off: 7745 on any version,
		/// 7752 only before 2019. When neither condition holds, nothing is added, so this check
		/// never adds a pass item.
		/// </summary>
		private void CheckQueryStoreTraceFlags(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check Query Store trace flags if trace flag 7745 is not enabled
			ServerType serverType = report.Instance.GetServerType();

			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			// server behavior that is changed by this trace flag cannot be configured in SQL Server Management Studio.
			if (!InstanceUtil.IsTraceFlagEnabled(report.Instance, (short)7745))
			{
				// Uses the builder created above, which already carries the properties action. The
				// 7752 item gets a fresh builder, so the two findings stay separate.
				string finding = "Trace flag 7745 prevents the default behavior where Query Store writes data to disk before SQL Server can be shut down. " +
								 "This means that Query Store data that has been collected but not yet persisted to disk will be lost, up to the time window defined with DATA_FLUSH_INTERVAL_SECONDS.";
				string suggestion = "Enable trace flag 7745 to ensure Query Store data is persisted to disk before shutdown, reducing potential data loss.";
				builder.WithTitleParameter("7745")
					.IsMediumSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion);
				report.AddFinding(builder);
			}

			// changes the Query Store recovery behavior from synchronous to asynchronous and cannot be configured in SQL Server Management Studio.
			if (!InstanceUtil.IsTraceFlagEnabled(report.Instance, (short)7752) && !ServerType.ONWARDS_FROM_2019.Contains(serverType))
			{
				string finding = "Trace flag 7752 enables asynchronous load of Query Store. This allows a database to become online and queries to be executed before Query Store has been fully recovered. " +
								 "The default behavior is to do a synchronous load of Query Store. The default behavior prevents queries from executing before Query Store has been recovered but also prevents any queries from being missed in the data collection.";
				string suggestion = "Enable trace flag 7752 to allow asynchronous loading of Query Store, improving database availability.";
				builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.WithTitleParameter("7752")
					.IsMediumSeverity()
					.WithFinding(finding)
					.WithSuggestion(suggestion)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Always adds exactly one item for flag 3226: Info when the flag is off, pass when it is
		/// on, both titled with the flag number.
		/// </summary>
		private void CheckBackupMessagingTraceFlags(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
				.WithCheck(check)
				.WithSubject(report.Instance)
				.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));

			if (!InstanceUtil.IsTraceFlagEnabled(report.Instance, (short)3226))
			{
				string suggestion = "Enable trace flag 3226 to suppress log entries for successful backups, reducing error log size and making it easier to find important messages.";
				builder.WithTitleParameter("3226")
					.IsInfo()
					.WithFinding("Trace flag 3226 is not enabled.")
					.WithSuggestion(suggestion);
				report.AddFinding(builder);
			}
			else
			{
				builder.IsPass()
					.WithTitleParameter("3226")
					.WithFinding("Trace flag 3226 is enabled, suppressing successful backup messages.");
				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// The LEFT JOIN keeps every job and leaves the login columns null where no login has the
		/// job's owner sid, so the filter picks jobs whose owner sid matches no login. Each such
		/// job gets its own medium finding with an sp_update_job script. The pass item is added
		/// only when no rows come back.
		/// </summary>
		private void CheckSqlAgentJobsNonValidOwners(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string err)
		{
			// Check if the 'SQL Server Agent' jobs have valid owners
			string sql = "SELECT j.name As job_name FROM msdb.dbo.sysjobs j LEFT JOIN master.sys.syslogins l ON l.sid = j.owner_sid WHERE l.name IS NULL; ";
			DataTable table = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
			if (err != null)
			{
				return;
			}

			bool noJobsFoundWithInvalidOwners = true;
			foreach (DataRow row in table.Rows)
			{
				string jobName = (string)row["job_name"];

				string finding = "SQL Server Agent Job [" + jobName + "] does not have a valid owner. This job could be failing and should be assigned a new owner.";

				// Single quotes in the job name are doubled so the name stays inside the N'...'
				// literal of the script.
				string script = "USE msdb;\r\n" +
								"GO\r\n" +
								"EXEC dbo.sp_update_job @job_name = N'" + jobName.Replace("'", "''") + "', @owner_login_name = N'valid_login_name';\r\n" +
								"GO\r\n";
				IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());

				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsMediumSeverity()
					.WithFinding(finding)
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()))
					.WithAction(action);
				report.AddFinding(builder);
				noJobsFoundWithInvalidOwners = false;
			}

			if (noJobsFoundWithInvalidOwners)
			{
				AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
					.WithCheck(check)
					.WithSubject(report.Instance)
					.IsPass()
					.WithFinding("All SQL Server Agent Jobs have valid owners.")
					.WithAction(new AdviseReportActionShowProperties(report.Instance, dialogManagerFactory.Create()));
				report.AddFinding(builder);
			}
		}

		/// <summary>
		/// Returns how many GB SQL Server may take from the host's physical memory: the smaller of
		/// physical memory minus a band-dependent amount and 90% of physical memory. Examples: 32
		/// GB gives min(28, 28.8) = 28; 14 GB gives min(11, 12.6) = 11; 10 GB gives min(8, 9) = 8;
		/// 4 GB gives min(2, 3.6) = 2.
		/// </summary>
		private static decimal CalculateMaxOsFreeMemory(decimal physicalMemGb)
		{
			// Returns memory maximum allowed for SQL Server
			// https://www.sqlshack.com/how-much-memory-does-sql-server-need/
			decimal memReservedForOs = physicalMemGb - 4;

			// Allow 4Gb for all, or 90%
			decimal memReservedForSql = physicalMemGb * (decimal)0.9;

			// Exactly 16 GB matches none of these bands and keeps the default subtraction of 4,
			// giving min(12, 14.4) = 12, as does any amount above 16.
			if (physicalMemGb > 12 && physicalMemGb < 16)
			{
				memReservedForOs = physicalMemGb - 3;
			}
			else if (physicalMemGb > 8 && physicalMemGb <= 12)
			{
				memReservedForOs = physicalMemGb - 2;
			}
			else if (physicalMemGb > 4 && physicalMemGb <= 8)
			{
				memReservedForOs = physicalMemGb - 1;
			}
			else if (physicalMemGb <= 4)
			{
				memReservedForOs = physicalMemGb * (decimal)0.5;
			}

			// Make sure memory reserved for SQL server is not less than 0.1Gb
			if (memReservedForOs < 0)
			{
				// For non-negative input every band already gives a result of zero or more, so
				// these floors apply only to negative input, which is raised to 0.1.
				memReservedForOs = (decimal)0.1;
			}
			// Make sure memory reserved for SQL server is not less than 0.1Gb
			if (memReservedForSql < 0)
			{
				memReservedForSql = (decimal)0.1;
			}

			return Math.Min(memReservedForOs, memReservedForSql);
		}

		/// <summary>
		/// Maps the edition text and version to a memory limit in GB. Substring tests run in this
		/// order: Express, Standard, Enterprise or "Developer Edition", then Web, and the first
		/// match wins. Standard gets 64 before 2014, 128 for 2014 and 192 after; Enterprise and
		/// Developer Edition get 2048 before 2016 and no limit after; Express gets 2 and Web 96.
		/// </summary>
		private static decimal CalculateMaxEditionMemory(string edition, string version)
		{
			// Max edition memory limits
			// https://docs.microsoft.com/en-us/sql/sql-server/maximum-capacity-specifications-for-sql-server?view=sql-server-ver15#Instance-SQL
			ServerType serverType = SqlUtil.WorkOutServerTypeFromVersion(edition, version);

			decimal maxMemLimit;
			if (edition.IndexOf("Express") > -1)
			{
				maxMemLimit = 2;
			}
			else if (edition.IndexOf("Standard") > -1)
			{
				if (ServerType.ONWARDS_FROM_2014.Contains(serverType))
				{
					if (ServerType.SqlServer2014 == serverType)
					{
						maxMemLimit = 128;
					}
					else
					{
						maxMemLimit = 192;
					}
				}
				else
				{
					maxMemLimit = 64;
				}
			}
			else if (edition.IndexOf("Enterprise") > -1 || edition.IndexOf("Developer Edition") > -1)
			{
				if (!ServerType.ONWARDS_FROM_2016.Contains(serverType))
				{
					maxMemLimit = 2048;
				}
				else
				{
					// No upper limit
					maxMemLimit = decimal.MaxValue;
				}
			}
			else if (edition.IndexOf("Web") > -1)
			{
				maxMemLimit = 96;
			}
			else
			{
				// An edition text matching none of the tests lands here, including one containing
				// "Developer" without "Edition". It is logged and treated as unlimited.
				SharedLogger.LogError("Failed to find maximum memory limit for edition '" + edition + "' will assume no limit");
				maxMemLimit = decimal.MaxValue;
			}

			return maxMemLimit;
		}

		/// <summary>
		/// Core limit: Enterprise, Developer Edition and any version before 2012 get
		/// Int32.MaxValue. Standard gets 24 from 2016 and 16 before, Web gets 16 and Express 4.
		/// Because the version test sits in the first condition, pre-2012 servers of every edition
		/// come out unlimited.
		/// </summary>
		private static int CalculateMaxEditionCores(string edition, string version)
		{
			// Max edition core limits
			// https://docs.microsoft.com/en-us/sql/database-engine/editions-and-components-of-sql-server-version-15?view=sql-server-ver15#Engine
			ServerType serverType = SqlUtil.WorkOutServerTypeFromVersion(edition, version);

			int maxCoreLimit;
			if (edition.IndexOf("Enterprise") > -1 || edition.IndexOf("Developer Edition") > -1 || !ServerType.ONWARDS_FROM_2012.Contains(serverType))
			{
				// No upper limit
				maxCoreLimit = Int32.MaxValue;
			}
			else if (edition.IndexOf("Standard") > -1) {
				if (ServerType.ONWARDS_FROM_2016.Contains(serverType))
				{
					maxCoreLimit = 24;
				}
				else
				{
					maxCoreLimit = 16;
				}
			}
			else if (edition.IndexOf("Web") > -1)
			{
				maxCoreLimit = 16;
			}
			else if (edition.IndexOf("Express") > -1)
			{
				maxCoreLimit = 4;
			}
			else
			{
				SharedLogger.LogError("Failed to find maximum core limit for edition '" + edition + "' will assume no limit");
				maxCoreLimit = Int32.MaxValue;
			}

			return maxCoreLimit;
		}

		/// <summary>
		/// Socket limit: Enterprise and Developer Edition get 8 before 2012 and no limit after.
		/// Standard and Web share 4, Express gets 1, and unknown editions are logged and get no
		/// limit. Unlike the core limit, the version matters here only for Enterprise and Developer
		/// Edition.
		/// </summary>
		private static int CalculateMaxEditionSockets(string edition, string version)
		{
			// Max edition socket limits
			// https://docs.microsoft.com/en-us/sql/database-engine/editions-and-components-of-sql-server-version-15?view=sql-server-ver15#Engine
			ServerType serverType = SqlUtil.WorkOutServerTypeFromVersion(edition, version);

			int maxSocketsLimit;
			if (edition.IndexOf("Enterprise") > -1 || edition.IndexOf("Developer Edition") > -1)
			{
				if (!ServerType.ONWARDS_FROM_2012.Contains(serverType))
				{
					maxSocketsLimit = 8;
				}
				else
				{
					// No upper limit
					maxSocketsLimit = Int32.MaxValue;
				}
			}
			else if (edition.IndexOf("Standard") > -1 || edition.IndexOf("Web") > -1)
			{
				maxSocketsLimit = 4;
			}
			else if (edition.IndexOf("Express") > -1)
			{
				maxSocketsLimit = 1;
			}
			else
			{
				SharedLogger.LogError("Failed to find maximum socket/CPU limit for edition '" + edition + "' will assume no limit");
				maxSocketsLimit = Int32.MaxValue;
			}

			return maxSocketsLimit;
		}
	}
}
