/*
 * Checks the CEL pipeline end to end: guard and threshold expressions written against type names
 * are rewritten into id-based lookups, compiled, and evaluated over a context built from
 * attributes, metrics, alert states, reference data and resource identity. Generated threshold
 * checks are also parsed back into their specs, and guards are sorted into applies, does-not-apply
 * or undecided. The two lookup functions stand in for the name-to-id catalogue that every rewrite
 * goes through.
 */
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Checks.Tests;

public class CelTests
{
    /// <summary>
    /// Only these two attribute names resolve; any other name yields null, which is how the guard
    /// tests produce an unresolved reference such as attr.mem.nope.
    /// </summary>
    private static readonly Func<string, int?> AttributeIds = name => name switch { "mem.percentage" => 40020, "db.mssql.edition" => 40001, _ => null };
    private static readonly Func<string, int?> MetricIds = name => name == "cpu.busy" ? 7 : null;

    /// <summary>
    /// Each expression is rewritten with the same lookups, then compiled through the evaluator's
    /// cache, then evaluated. An expression must be rewritten before compiling, because the context
    /// is keyed by id rather than by name.
    /// </summary>
    private static T Evaluate<T>(string expression, IDictionary<string, object> context) =>
        CelExpressionEvaluator.Instance.Evaluate<T>(
            CelExpressionEvaluator.Instance.CompileCached(CelInputRewriter.Rewrite(expression, AttributeIds, MetricIds)), context);

    /// <summary>
    /// Only the memory percentage varies between calls. The reference data is taken as of
    /// 2027-01-01 against a support end of 2027-01-31, so ref.support.days_remaining comes out as
    /// 30.
    /// </summary>
    private static Dictionary<string, object> Context(string memoryPercent) => ServerCheckContextBuilder.Build(
        [new ServerAttributeInput(40020, "mem.percentage", memoryPercent), new ServerAttributeInput(40001, "db.mssql.edition", "Standard")],
        metricInputs: [new ServerMetricInput(7, "cpu.busy", 60, 55, 40, 70, null, 10)],
        alertStates: new Dictionary<string, bool> { ["HighCpu"] = true },
        refValues: ResourceLifecycleContext.Build(
            [new ResourceDefaultDto { ResourceDefaultName = "mssql16", LatestVersion = "16.0.4135.4", SupportEndDate = new DateOnly(2027, 1, 31),
                MatchClauses = [new ResourceDefaultMatch { AttributePath = "db.mssql.major_version", Value = "16" }] }],
            new Dictionary<string, string> { ["db.mssql.major_version"] = "16" }, new DateOnly(2027, 1, 1)),
        resourceName: "SQL01", resourceTypeName: "db.mssql");

    [Fact]
    public void AGeneratedThresholdCheckEvaluatesAndParsesBackToItsSpec()
    {
        // The spec has warning 80 and critical 90 with higher worse. Its declared severity is
        // given in lower case and comes back from the parser as "Medium".
        var spec = new BasicCheckSpec(40020, "mem.percentage", true, 80, 90, "OK", "High {value}%", "Critical {value}%", "medium");
        Dictionary<string, string> expressions = ThresholdCelGenerator.Generate(spec, new ThresholdTileColours("White", "Green", "Orange", "Red"));

        // The literals are listed worst first. At 85 the value is past warning but not critical,
        // so it gets the second grade: severity 12 and status Low.
        Assert.Equal(["Medium", "Low", "Pass"], CelResultLiterals.Strings(expressions["status"]));
        Assert.Equal([16d, 12d, 0d], CelResultLiterals.Numbers(expressions["severity"]));
        Assert.Equal(12d, Evaluate<double>(expressions["severity"], Context("85")));
        Assert.Equal("Low", Evaluate<string>(expressions["status"], Context("85")));
        Assert.Equal("Critical 95%", Evaluate<string>(expressions["text"], Context("95")));
        Assert.Equal("#009944", Evaluate<string>(expressions["bg"], Context("50")));

        BasicCheckSpec back = ThresholdCelParser.TryParse(expressions, "mem.percentage")!;
        Assert.Equal((true, 80d, 90d, "Medium"), (back.HigherIsWorse, back.WarningThreshold, back.CriticalThreshold, back.DeclaredSeverity));
        BasicCheckSpec lowerIsWorse = ThresholdCelParser.TryParse(ThresholdCelGenerator.Generate(
            new SimpleCheckConfig { AttributePath = "mem.percentage", HigherIsWorse = false, WarningThreshold = 20 }), null)!;
        // With no critical threshold configured, the parser reads back null rather than a default.
        Assert.Equal((false, 20d, (double?)null), (lowerIsWorse.HigherIsWorse, lowerIsWorse.WarningThreshold, lowerIsWorse.CriticalThreshold));
        // An Info check's critical grade 10 is read back as its critical threshold.
        BasicCheckSpec infoCritical = ThresholdCelParser.TryParse(ThresholdCelGenerator.Generate(
            new SimpleCheckConfig { AttributePath = "mem.percentage", HigherIsWorse = true, CriticalThreshold = 90, DeclaredSeverity = "Info" }), null)!;
        Assert.Equal(((double?)null, 90d, "Info"), (infoCritical.WarningThreshold, infoCritical.CriticalThreshold, infoCritical.DeclaredSeverity));
        // An expression set with no generated threshold shape is not recognised, and the parser
        // returns null.
        Assert.Null(ThresholdCelParser.TryParse(new Dictionary<string, string> { ["active"] = "size(attr.x) > 1" }, null));
    }

    [Fact]
    public void GuardsAreRewrittenEvaluatedOverTheContextAndDecided()
    {
        // Names become id lookups: attr.mem.percentage becomes attrById[40020], and the metric
        // path keeps its .latest member after metricById[7].
        Assert.Equal("attrById[40020] > 80.0 && metricById[7].latest > 50.0",
            CelInputRewriter.Rewrite("attr.mem.percentage > 80.0 && metric.cpu.busy.latest > 50.0", AttributeIds, MetricIds));
        // has() becomes an id membership test, while the identical text inside the quoted string
        // is left alone.
        Assert.Equal("(40020 in attrById) && 'attr.mem.percentage' != ''",
            CelInputRewriter.Rewrite("has(attr.mem.percentage) && 'attr.mem.percentage' != ''", AttributeIds, MetricIds));
        Assert.False(CelInputRewriter.TryRewrite("attr.mem.nope > 1.0", AttributeIds, MetricIds, out _, out var unresolved));
        Assert.Equal(["attr.mem.nope"], unresolved);

        Dictionary<string, object> context = Context("85");
        Assert.Equal("SQL01", ((IDictionary<string, object>)context["resource"])["name"]);
        Assert.Equal(30d, Evaluate<double>("ref.support.days_remaining", context));
        Assert.Equal("16.0.4135.4", Evaluate<string>("ref.version.latest", context));
        Assert.Equal(["SQL01", "db.mssql"], ResourceIdentityContext.Build("SQL01", "db.mssql").Values);

        IReadOnlySet<int> attributes = new HashSet<int> { 40020, 40001 }, metrics = new HashSet<int> { 7 }, none = new HashSet<int>();
        // The context is supplied lazily, and reasons are collected only when a list is passed in.
        GuardApplicability Decide(string guard, IReadOnlySet<int> readableMetrics, List<string>? reasons = null) =>
            CheckGuardEvaluator.Decide(guard, AttributeIds, MetricIds, attributes, readableMetrics, () => context, (reason, _) => reasons?.Add(reason));

        Assert.Equal(GuardApplicability.Applies, Decide("", none));
        // No metric is readable here, but this guard reads only attributes and an alert state, so
        // it can still be decided.
        Assert.Equal(GuardApplicability.Applies, Decide("attr.mem.percentage > 80.0 && alert.HighCpu && attr.db.mssql.edition == 'Standard'", none));
        // Both sides are false, and metric 7 is readable, so the false result counts.
        Assert.Equal(GuardApplicability.DoesNotApply, Decide("attr.mem.percentage > 90.0 || metric.cpu.busy.latest > 99.0", metrics));
        var reasons = new List<string>();
        // The same false result is not trusted once metric 7 cannot be read, and the missing
        // metric is reported as the reason.
        Assert.Equal(GuardApplicability.Undecided, Decide("attr.mem.percentage > 90.0 || metric.cpu.busy.latest > 99.0", none, reasons));
        Assert.Equal(GuardApplicability.Undecided, Decide("attr.mem.nope > 1.0", metrics, reasons));
        Assert.Equal(GuardApplicability.Undecided, Decide("attr.mem.percentage + 'x'", metrics, reasons));
        Assert.Equal(["it evaluated false, but only because these values are not present: metric type 7",
            "it references a type name that is not in the catalogue: attr.mem.nope", "it could not be evaluated"], reasons);
        // The guard reads metric 7, which is absent from the readable set, so not all of its
        // inputs are readable.
        Assert.False(CheckGuardEvaluator.AllInputsReadable("metric.cpu.busy.latest > 1.0", AttributeIds, MetricIds, attributes, none));
    }
}
