namespace Alvavan.Shared.Enums;

/// <summary>The kind of a check result: how its output is read and shown.</summary>
public enum CheckType
{
    NotSet,
    Error,
    ComparisonMissingResultSet,
    ComparisonNoResults,
    ACTIVE_WAIT,
    ERRORLOGS,
    ERRORLOGS_FAILED_LOGIN,
    EXTENDED_EVENT,
    INDEX_OPTIMISATION,
    MSSQLDATABASE,
    MULTI_LINE_TEXTBOX,
    PROFILER_RUNNING,
    SQLBOOLEAN,
    SQLCONFIGURATION,
    SQLCONFIGURATIONPROFILER,
    SQLDATABASEFILEFREESPACE,
    SQLSUPPORT,
    SQLVERSION
}
