/*
 * One connection pattern seen on a server: login, application, host, client address, database and
 * auth scheme, with first and last seen times and a long Count.
 */
namespace prineVio.Contracts;

public class ApiGuardConnectionDto
{
    public Guid ResourceGuid { get; set; }
    public string? ServerName { get; set; }
    public string? LoginName { get; set; }
    public string? ApplicationName { get; set; }
    public string? HostName { get; set; }
    public string? ClientAddress { get; set; }
    public string? DatabaseName { get; set; }
    public string? AuthScheme { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public long Count { get; set; }
}
