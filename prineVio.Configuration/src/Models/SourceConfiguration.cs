/*
 * Describes the data sources to collect from: an optional LocalDb connection, optional Azure
 * settings, and a list of database servers, each with its engine, auth mode and collector
 * bindings.
 */
using prineVio.Contracts;
using prineVio.Configuration.Enums;

namespace prineVio.Configuration.Models;

public class AzureConfiguration
{
	public string? TenantId { get; set; }
	public string? ClientId { get; set; }
	public string? ClientSecret { get; set; }
	public string? SubscriptionId { get; set; }
	/// <summary>
	/// Defaults to true, so a new AzureConfiguration uses the default credential unless this is
	/// turned off.
	/// </summary>
	public bool UseDefaultCredential { get; set; } = true;
}

public class DatabaseServer
{
	public string Name { get; set; } = string.Empty;
	public string Host { get; set; } = string.Empty;
	public string Database { get; set; } = string.Empty;
	public DatabaseType Type { get; set; }
	/// <summary>
	/// Stays 0 when not set, because no per-engine default port is applied here.
	/// </summary>
	public int Port { get; set; }
	public bool Enabled { get; set; } = true;

	// How the collector authenticates to this server.
	public DatabaseAuthMode AuthMode { get; set; } = DatabaseAuthMode.SqlLogin;

	public string? Description { get; set; }

	/// <summary>
	/// Starts as an empty list rather than null, so callers can add assignments directly.
	/// </summary>
	public List<ServerCollectorAssignmentDto> Assignments { get; set; } = [];

	// Primary assigned collector.
	public int? CollectorId { get; set; }
	public Guid? ResourceGuid { get; set; }
}

public class SourceConfiguration
{
	public LocalDbConfiguration? LocalDb { get; set; }
	public AzureConfiguration? Azure { get; set; }
	public List<DatabaseServer> Servers { get; set; } = [];
}

public class LocalDbConfiguration
{
	public string ConnectionString { get; set; } = string.Empty;
}
