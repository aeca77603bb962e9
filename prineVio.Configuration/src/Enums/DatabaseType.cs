/*
 * Database engines a configured server can be, including LocalDb.
 */
namespace prineVio.Configuration.Enums;

public enum DatabaseType
{
	SqlServer,
	Oracle,
	MySql,
	PostgreSql,
	LocalDb
}
