/*
 * Attribute keys for a window's days, start, end and time zone, plus per-group variants that
 * insert the group name after the shared prefix. For example, group "index" gives
 * db.mssql.maintenance.index.window_start.
 */
namespace prineVio.Maintenance;

public static class MaintenanceWindowAttributes
{
    public const string WindowDays = "db.mssql.maintenance.window_days";
    public const string WindowStart = "db.mssql.maintenance.window_start";
    public const string WindowEnd = "db.mssql.maintenance.window_end";
    public const string WindowTimeZone = "db.mssql.maintenance.window_timezone";

    public static string GroupWindowDays(string group) => "db.mssql.maintenance." + group + ".window_days";
    public static string GroupWindowStart(string group) => "db.mssql.maintenance." + group + ".window_start";
    public static string GroupWindowEnd(string group) => "db.mssql.maintenance." + group + ".window_end";
    public static string GroupWindowTimeZone(string group) => "db.mssql.maintenance." + group + ".window_timezone";
}
