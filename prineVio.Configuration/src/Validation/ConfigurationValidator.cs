using prineVio.Configuration.Models;

namespace prineVio.Configuration.Validation;

public static class ConfigurationValidator
{
	public static (bool IsValid, List<string> Errors) Validate(AppConfiguration config)
	{
		var errors = new List<string>();

		// API is optional. An empty Api section is fine. We only complain
		// when something is half-configured (Enabled=true with no target URL).
		if (config.Api?.Enabled == true && string.IsNullOrWhiteSpace(config.Api.BaseUrl))
		{
			errors.Add("Api: BaseUrl is required when Api is enabled.");
		}

		// Admin is optional; a present Admin section with a blank BaseUrl is an error, whatever
		// else it holds.
		if (config.Admin is not null && string.IsNullOrWhiteSpace(config.Admin.BaseUrl))
		{
			errors.Add("Admin: BaseUrl is required when an Admin section is supplied.");
		}

		// IsValid is true only when no error was collected, so callers can rely on either value.
		return (errors.Count == 0, errors);
	}
}
