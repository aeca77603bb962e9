/*
 * Four status enums cover service state, heartbeat authorization, update recovery and auth
 * dormancy transitions, with no behaviour attached.
 */
namespace prineVio.Collector.Core;

public enum ServiceStatus
{
    Running,
    Stopped,
    NotInstalled,
    Unsupported
}

public enum HeartbeatAuthOutcome
{
    Authorized,
    Unauthorized,
    Transient
}

public enum UpdateRecoveryOutcome
{
    None,
    Continue,
    RolledBack,
    Repaired,
    Exhausted
}

public enum AuthDormancyTransition
{
    None,
    EnteredDormant,
    ExitedDormant
}
