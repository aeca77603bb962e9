using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Reports a SQL Server instance whose auto-parameterisation is failing in a way that suggests
/// <i>forced parameterisation</i> would help.
/// </summary>
/// <remarks>
/// <para>
/// SQL Server has two ways of sharing a cached plan between queries that differ only in their
/// literal values. <i>Simple</i> parameterisation, which it does by default, extracts the values
/// itself — but only from a narrow range of query shapes. <i>Forced</i> parameterisation extracts
/// them from almost any query, and is switched on per database.
/// </para>
/// <para>
/// Two server-wide counters are used: how often the server tries to extract a parameter
/// (<c>db.mssql.sql_statistics.auto_param_attempts_sec</c>) and how often that fails
/// (<c>db.mssql.sql_statistics.failed_auto_params_sec</c>). A failure rate of 60% or more, over enough
/// activity to mean something, says the application is sending query shapes simple parameterisation
/// cannot handle, and that those statements are compiling fresh every time.
/// </para>
/// <para>
/// Compilations against batch requests is folded in as corroboration, not as a gate. It is known to
/// undercount heavily against dynamic SQL inside procedures, so requiring it would trade a guaranteed
/// false positive for a probable false negative. When it <em>is</em> high it is stated as supporting
/// evidence; when it is low, or was not measured, that is said plainly instead.
/// </para>
/// <para>
/// The check deliberately cannot point at a database. The two counters are server-wide and there is
/// no per-database counter for auto-parameterisation, so it limits itself to the user databases that
/// could usefully be switched and which are not already using it — naming them rather than guessing
/// at one.
/// </para>
/// </remarks>
public sealed class ForcedParameterisationCandidateCheck : IAdvancedCheck
{
	private const string DatabaseResourceType = "db.mssql.database";
	private const string ForcedAttribute = "db.mssql.database.is_parameterization_forced";

	// Counters are read from a bounded sliding window of recent samples, so the check judges what is
	// happening now rather than being diluted by the whole of an agent's lifetime.
	private const string AttemptsMetric = "db.mssql.sql_statistics.auto_param_attempts_sec";
	private const string FailedMetric = "db.mssql.sql_statistics.failed_auto_params_sec";
	private const string CompilationsMetric = "db.mssql.sql_compilations";
	private const string BatchRequestsMetric = "db.mssql.batch_requests";

	// Thresholds come from the check type's critical / warning overrides (percent). These are the fallbacks.
	private const double DefaultStrongFailedSharePercent = 60.0;
	private const double DefaultPossibleFailedSharePercent = 35.0;

	// Shown alongside the failure rate as supporting evidence only; it is not a gate, because the DMV
	// behind it undercounts against dynamic SQL compiled inside procedures.
	private const double MinCompileRatioPercent = 10.0;

	// Enough activity that the failure rate describes a workload rather than a statement or two.
	private const double MinAttemptsInWindow = 50_000.0;

	// The server-wide load counters reset on restart, so a young instance could show a deceptive rate.
	private const double MinUptimeHours = 24.0;

	// A verdict needs a minimum level of confidence, so the counters must span several readings before
	// the check says anything.
	private const long MinWindowSamples = 4;

	// Collection that stops should stop the check rather than leaving an old conclusion standing: two
	// readings missed, allowing for a scrape that is late rather than absent.
	private const double StaleWindowMultiplier = 2.0;

	// The check names databases rather than a count, so the result can actually be acted on. Capped so
	// an instance with hundreds of databases does not produce a result too long to read; the full
	// candidate count is always reported alongside the names.
	private const int MaxNamedDatabases = 20;

	public string CheckTypeName => "db.mssql.forced_parameterisation_candidate";

	public IReadOnlyList<CheckResult> Run(
		CheckType checkType,
		IResourceNode serverResource,
		IResourceNode targetResource)
	{
		// Each counter is read independently, so one may be windowed and another a single latest
		// reading; every later gate checks the counter it relies on rather than assuming they
		// match.
		Counter? attempts = ReadCounter(targetResource, AttemptsMetric);
		Counter? failed = ReadCounter(targetResource, FailedMetric);
		Counter? compilations = ReadCounter(targetResource, CompilationsMetric);
		Counter? batchRequests = ReadCounter(targetResource, BatchRequestsMetric);

		// Only attempts and failed are required; compilations and batch requests may be null and
		// are handled as unmeasured further down.
		if (attempts is null || failed is null)
			return Only(Pass(checkType, targetResource,
				"Waiting for parameterisation counter readings — nothing collected yet."));
		// Unknown uptime does not block the check; only a known uptime below the minimum does.
		TimeSpan? uptime = UsageStats.GetServerUptime(targetResource, null);
		double? uptimeHours = uptime.HasValue ? uptime.Value.TotalHours : null;
		if (uptimeHours is { } hours && hours < MinUptimeHours)
			return Only(Pass(checkType, targetResource,
				$"SQL Server restarted {hours:N0} hours ago, so the parameterisation counters have "
				+ $"reset. This is assessed once it has been running for {MinUptimeHours:N0} hours."));

		// The rate is a mix, so it should not be judged from a single reading of it.
		if (attempts.Windowed && attempts.SampleCount < MinWindowSamples)
			return Only(Pass(checkType, targetResource,
				$"Only {attempts.SampleCount:N0} counter readings so far; at least {MinWindowSamples} "
				+ "are needed before drawing a conclusion."));

		// A counter that stopped being reported says nothing about the present.
		if (attempts.IsStale || failed.IsStale)
			return Only(Pass(checkType, targetResource,
				"The last auto-parameterisation counter reading was "
				+ $"{DescribeAge(attempts.IsStale ? attempts : failed)} ago, so collection appears to "
				+ "have stopped. Check the instance is still being collected."));

		// Delta is never negative and is zero for a single reading, so this gate also guards the
		// division that computes failedShare.
		double attemptsInWindow = attempts.Delta;
		if (attemptsInWindow < MinAttemptsInWindow)
			return Only(Pass(checkType, targetResource,
				$"Only {attemptsInWindow:N0} auto-parameterisation attempts {DescribePeriod(attempts)}, "
				+ $"below the {MinAttemptsInWindow:N0} needed to judge the workload."));

		// A user database that is already using it has nothing to switch on, and the system databases
		// are not candidates.
		List<IResourceNode> allDatabases = targetResource.ChildrenOfType(DatabaseResourceType)
			.Where(d => !IsSystemDatabase(d.Name))
			.ToList();
		// "is false" leaves out databases whose setting was not collected (null), so candidates
		// holds only those known not to be forced.
		List<IResourceNode> candidates = allDatabases
			.Where(d => d.GetBool(ForcedAttribute) is false)
			.ToList();
		int knownForcedCount = allDatabases.Count(d => d.GetBool(ForcedAttribute) is true);
		// With no user databases at all this falls through, so the workload verdict is still
		// reported with a note that none could be named.
		if (allDatabases.Count > 0 && knownForcedCount == allDatabases.Count)
			return Only(Pass(checkType, targetResource,
				"Every user database on this instance already uses forced parameterisation — no change "
				+ "to consider."));

		// Safe to divide: attemptsInWindow is at least MinAttemptsInWindow here. Example: 36,000
		// failed of 60,000 attempts gives 60.0%.
		double failedShare = failed.Delta / attemptsInWindow * 100.0;

		// Optional corroboration: plans only compile new at roughly the rate they are submitted when
		// nothing is being reused. Not a gate — the DMV undercounts against dynamic SQL in procedures.
		double? compileRatio = null;
		// Each extra counter gets the same staleness and sample gates as the main ones; if any
		// gate fails the ratio stays null and is reported as not measured, never as zero.
		if (compilations is not null && batchRequests is not null
			&& compilations.IsStale is false && batchRequests.IsStale is false
			&& (!batchRequests.Windowed || batchRequests.SampleCount >= MinWindowSamples)
			&& (!compilations.Windowed || compilations.SampleCount >= MinWindowSamples)
			&& batchRequests.Delta > 0)
			compileRatio = compilations.Delta / batchRequests.Delta * 100.0;

		// A partial override falls back per value, so a Critical set below Warning is used as
		// given.
		double strongShare = checkType.Thresholds?.Critical ?? DefaultStrongFailedSharePercent;
		double possibleShare = checkType.Thresholds?.Warning ?? DefaultPossibleFailedSharePercent;
		bool hasCompilationEvidence = compileRatio is not null && compileRatio.Value >= MinCompileRatioPercent;

		// Strong needs both a high failure share and compile evidence; a high share alone only
		// reaches the review level through reviewCandidate.
		bool isStrong = failedShare >= strongShare && hasCompilationEvidence;
		bool reviewCandidate = failedShare >= possibleShare;

		// Any failure share at or above the strong mark is also at or above the default review
		// mark, so a strong share without compile evidence still reports at severity 4.
		if (!isStrong && !reviewCandidate)
			return Only(Pass(checkType, targetResource,
				$"{failedShare:N1}% of auto-parameterisation attempts failed {DescribePeriod(attempts)} — "
				+ "simple parameterisation is coping, nothing to act on."));

		var result = new CheckResult(checkType)
		{
			ResourceId = targetResource.ResourceId,
			ResourceName = targetResource.Name,
			ObjectIdentifier = targetResource.FullPath,
			Severity = isStrong ? 8 : 4,
			Inactive = false,
			Foreground = Color.White,
			Background = Color.FromArgb(99, 192, 223)
		};

		string period = DescribePeriod(attempts);

		// Findings are added in display order: rate, compilations, verdict, sample, databases,
		// advice.
		result.AddOutputText(
			$"{failedShare:N1}% of auto-parameterisation attempts failed {period} "
			+ $"({failed.Delta:N0} of {attemptsInWindow:N0}), so simple parameterisation is not coping "
			+ "with this workload.");
		result.AddFinding(
			$"Failed auto-parameterisation: {failed.Delta:N0} of {attemptsInWindow:N0} attempts "
			+ $"({failedShare:N1}%) {period}.");
		// The null-forgiving operators hold because compileRatio is set only when both counters
		// were non-null.
		result.AddFinding(compileRatio is { } r
			? $"Compilations: {r:N1}% of batch requests "
				+ $"({compilations!.Delta:N0} compilations, {batchRequests!.Delta:N0} batch requests)."
			: "Compilations: not measured over this period, so whether plans are being reused could not "
				+ "be corroborated.");
		result.AddFinding(
			DescribeVerdict(
				isStrong,
				failedShare,
				compileRatio,
				strongShare,
				possibleShare));
		result.AddFinding(DescribeSample(attempts, uptimeHours));
		result.AddFinding(DescribeCandidates(allDatabases.Count, candidates, knownForcedCount));
		result.AddFinding(
			"Forced parameterisation is set per database, and these counters are server-wide, so they "
			+ "show the workload is a candidate rather than which database to change. It changes how "
			+ "plans are chosen for every query in a database, so test it on one database at a time — a "
			+ "workload that depends on literal-specific plans can get slower. Parameterising in the "
			+ "application avoids the compilations altogether and carries none of that risk.");

		// The tooltip repeats the key figures on separate lines for a compact summary view.
		result.OutputTooltip =
			$"Failed auto-parameterisations: {failedShare:N1}% ({failed.Delta:N0} of {attemptsInWindow:N0})\r\n"
			+ $"Compilations: {(compileRatio is { } cr ? $"{cr:N1}% of batch requests" : "not measured")}\r\n"
			+ $"Databases to investigate: {candidates.Count:N0} of {allDatabases.Count:N0}\r\n"
			+ $"Review at: {possibleShare:N0}%   Strong at: {strongShare:N0}% + {MinCompileRatioPercent:N0}% compiles\r\n"
			+ $"Measured {period}";

		return Only(result);
	}

	/// <summary>
	/// The server-wide measurements this check uses, with the age of the most recent reading.
	/// </summary>
	/// <param name="Delta">
	/// Growth across the collection window. Zero when only a single latest reading is available, in
	/// which case there is no growth to measure.
	/// </param>
	/// <param name="SampleCount">
	/// Readings the window spans, so one sample is not mistaken for a workload profile.
	/// </param>
	/// <param name="Windowed">
	/// <c>true</c> when the window spans more than one reading; <c>false</c> for a single reading.
	/// </param>
	/// <param name="WindowSeconds">
	/// How far back the window reaches, so the findings can say what period the measurement covers.
	/// </param>
	/// <param name="ObservedUtc">
	/// When the most recent reading was collected, so stale collection can be treated as absent rather
	/// than as the present state of the instance.
	/// </param>
	private sealed record Counter(
		double Delta,
		long SampleCount,
		bool Windowed,
		int WindowSeconds,
		DateTime? ObservedUtc)
	{
		/// <summary>True when collection has stalled and the value no longer describes the instance.</summary>
		public bool IsStale =>
			ObservedUtc is { } observed
			&& WindowSeconds > 0
			&& DateTime.UtcNow - observed > TimeSpan.FromSeconds(WindowSeconds * StaleWindowMultiplier);
	}

	/// <summary>
	/// Returns null only when neither a window nor a latest reading exists, which the caller treats
	/// as nothing collected yet.
	/// </summary>
	private static Counter? ReadCounter(IResourceNode node, string metricTypeName)
	{
		MetricWindowStats? window = node.GetMetricWindow(metricTypeName);
		if (window is not null)
			return new(
				WindowDelta(window),
				window.SampleCount,
				window.SampleCount > 1,
				window.WindowSeconds,
				window.LatestUtc);

		// No window for this instance, so fall back to whether a latest reading exists at all.
		if (node.GetLatestMetric(metricTypeName) is null)
			return null;

		// A single reading has no growth to measure; the caller waits rather than guessing.
		return new(Delta: 0, SampleCount: 1, Windowed: false, WindowSeconds: 0, ObservedUtc: null);
	}

	/// <summary>
	/// How much a monotonic counter grew across the window: the latest reading less the lowest one in
	/// the window, never below zero.
	/// </summary>
	private static double WindowDelta(MetricWindowStats w)
	{
		// A null Min counts as no growth. Subtracting the window minimum rather than the first
		// reading means a counter reset inside the window, such as a restart, cannot produce a
		// negative figure; the clamp below covers anything left.
		double gained = w.Latest - (w.Min ?? w.Latest);
		return gained > 0 ? gained : 0.0;
	}

	private static IReadOnlyList<CheckResult> Only(CheckResult result) => [result];

	private static CheckResult Pass(CheckType checkType, IResourceNode target, string reason)
	{
		// Passing results are inactive at severity 0, so they show the reason in green without
		// raising an alert.
		var result = new CheckResult(checkType)
		{
			ResourceId = target.ResourceId,
			ResourceName = target.Name,
			ObjectIdentifier = target.FullPath,
			Severity = 0,
			Inactive = true,
			Foreground = Color.White,
			Background = Color.FromArgb(76, 175, 80)
		};

		result.AddOutputText(reason);
		return result;
	}

	private static string DescribeAge(Counter counter)
	{
		DateTime? observed = counter.ObservedUtc;
		// A missing observation time gives zero age, shown as 1 minute by the floor below.
		TimeSpan age = DateTime.UtcNow - (observed ?? DateTime.UtcNow);
		if (age.TotalDays >= 2)
			return $"{age.TotalDays:N0} days";
		if (age.TotalHours >= 2)
			return $"{age.TotalHours:N0} hours";
		return $"{Math.Max(1, age.TotalMinutes):N0} minutes";
	}

	private static bool IsSystemDatabase(string name)
		=> string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Says how convincing the evidence is, separately from the severity of the result.
	/// </summary>
	private static string DescribeVerdict(
		bool isStrong,
		double failedSharePercent,
		double? compileRatioPercent,
		double strongShare,
		double possibleShare)
	{
		if (isStrong)
			return $"A {failedSharePercent:N1}% failure rate is at or above the {strongShare:N0}% mark, "
				+ $"and compilations are {compileRatioPercent!.Value:N1}% of batch requests (at or above "
				+ $"{MinCompileRatioPercent:N0}%), so plans are not being reused either. Both signs point "
				+ "the same way.";

		// Reached only when the share is strong but compile evidence is missing or below its
		// minimum.
		if (failedSharePercent >= strongShare)
		{
			string compilesState = compileRatioPercent is { } c
				? $"compilations are only {c:N1}% of batch requests, below the {MinCompileRatioPercent:N0}% "
					+ "that would confirm plans are not being reused"
				: "compilations against batch requests were not measured over this period, so there is "
					+ "nothing to confirm it with";

			return $"A {failedSharePercent:N1}% failure rate is at or above the {strongShare:N0}% mark, but "
				+ $"{compilesState}. Worth investigating, but the case is not clear-cut.";
		}

		// Reached for shares between the review and strong marks; compile evidence here only adds
		// to the wording and never changes severity.
		string compileClause = compileRatioPercent is { } ratio
			? ratio >= MinCompileRatioPercent
				? $" Compilations are {ratio:N1}% of batch requests, which supports it."
				: $" Compilations are {ratio:N1}% of batch requests."
			: " Compilations against batch requests were not measured over this period.";

		return $"A {failedSharePercent:N1}% failure rate is at or above the {possibleShare:N0}% review mark, "
			+ $"though below the {strongShare:N0}% mark.{compileClause}";
	}

	/// <summary>
	/// Names the period the figures cover, so the reader knows whether they are looking at the last few
	/// minutes or the last day.
	/// </summary>
	private static string DescribePeriod(Counter counter)
	{
		if (!counter.Windowed || counter.WindowSeconds <= 0)
			return "at the last reading";

		double hours = counter.WindowSeconds / 3600.0;
		// Dividing by MinUptimeHours (24) converts hours to days. Example: 72 hours shows as 3
		// days.
		if (hours >= 48)
			return $"across the last {hours / MinUptimeHours:N0} days";
		if (hours >= 2)
			return $"across the last {hours:N0} hours";
		double minutes = counter.WindowSeconds / 60.0;
		return minutes >= 2
			? $"across the last {minutes:N0} minutes"
			: $"across the last {counter.WindowSeconds:N0} seconds";
	}

	/// <summary>
	/// Says what the counters are measured over — the collection window, and the instance's
	/// uptime — so the reader knows whether the verdict was drawn from a single reading. The findings
	/// already name the period the figures cover; this names how many readings went into them.
	/// </summary>
	/// <param name="uptimeHours">
	/// How long SQL Server has been running, or <c>null</c> when no uptime has been collected yet.
	/// </param>
	private static string DescribeSample(Counter counter, double? uptimeHours)
	{
		string window = counter.Windowed
			? $"Measured across {counter.SampleCount:N0} readings."
			: "Measured from a single reading, so treat the rate as indicative.";

		if (uptimeHours is not { } hours)
			return window;

		// Uses the same 48-hour cut-off and hours-to-days division as DescribePeriod.
		string uptime = hours >= 48 ? $"{hours / MinUptimeHours:N0} days" : $"{hours:N0} hours";
		return $"{window} SQL Server has been running for {uptime}, so the counters reflect real traffic.";
	}

	/// <summary>
	/// Names the databases worth investigating, capped at <see cref="MaxNamedDatabases"/>.
	/// </summary>
	/// <remarks>
	/// Naming them rules out system databases and ones already using forced parameterisation, so the
	/// finding is something actionable rather than a bare count. The counters are server-wide, so every
	/// user database named here is a candidate rather than a proven cause.
	/// </remarks>
	private static string DescribeCandidates(
		int databaseCount,
		List<IResourceNode> candidates,
		int knownForcedCount)
	{
		if (databaseCount == 0)
			return "No user databases were collected for this instance, so there is nothing to name yet. "
				+ "The workload counters above still stand.";

		if (candidates.Count == 0)
		{
			// Candidates being empty means no database is known to be unforced; the rest have a
			// forced or uncollected setting.
			int withUnknownSetting = databaseCount - knownForcedCount;
			return knownForcedCount > 0
				? $"Of the {databaseCount:N0} user databases, {knownForcedCount:N0} already use forced "
					+ $"parameterisation and the setting has not been collected for the other {withUnknownSetting:N0}, "
					+ "so none can be named yet. The workload counters above still stand."
				: $"The parameterisation setting has not been collected for any of the {databaseCount:N0} "
					+ "user databases on this instance, so none can be named yet. The workload counters "
					+ "above still stand.";
		}

		List<string> names = candidates
			.Select(d => d.Name)
			.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Take caps the list at MaxNamedDatabases, while names.Count still reports the full total.
		string listed = string.Join(", ", names.Take(MaxNamedDatabases));
		return names.Count <= MaxNamedDatabases
			? $"Databases to investigate ({names.Count:N0} of {databaseCount:N0} user databases not "
				+ $"using forced parameterisation): {listed}."
			: $"Databases to investigate ({names.Count:N0} of {databaseCount:N0} user databases not "
				+ $"using forced parameterisation, first {MaxNamedDatabases} shown): {listed}.";
	}
}
