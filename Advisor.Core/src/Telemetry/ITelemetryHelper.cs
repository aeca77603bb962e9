/*
 * Records telemetry for a single advisor job run.
 */
using Advisor.Core.Runner;

namespace Advisor.Core.Telemetry;

public interface ITelemetryHelper
{
    void AdviseRun(AdviseJob job);
}
