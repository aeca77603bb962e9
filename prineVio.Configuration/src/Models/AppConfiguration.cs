/*
 * Top-level application settings for the API, the admin endpoint and branding. Only Branding is
 * created by default. Api and Admin stay null unless supplied.
 */
using prineVio.Contracts;

namespace prineVio.Configuration.Models;

public class AppConfiguration
{
	public ApiConfiguration Api { get; set; }
	public AdminConfiguration Admin { get; set; }
	public BrandingConfiguration Branding { get; set; } = new();
}

public class AdminConfiguration
{
	public string BaseUrl { get; set; }
	public int TimeoutSeconds { get; set; } = 30;
}

public class BrandingConfiguration
{
	public string AppName { get; set; } = "";
	public string LogoPath { get; set; } = "";
	public string DashboardDescription { get; set; } = "";
}
