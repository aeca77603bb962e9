/*
 * Checks that each server has a name, a host and a collector id. It then reports any names used
 * more than once and returns all errors together.
 */
using prineVio.Configuration.Models;

namespace prineVio.Configuration.Validation;

public static class SourceConfigurationValidator
{
	public static (bool IsValid, List<string> Errors) Validate(SourceConfiguration config)
	{
		var errors = new List<string>();

		if (config.Servers is not null && config.Servers.Any())
		{
			for (int i = 0; i < config.Servers.Count; i++)
			{
				var server = config.Servers[i];
				// The index comes first because the name itself may be blank.
				var prefix = $"Server[{i}] ({server.Name})";

				if (string.IsNullOrWhiteSpace(server.Name))
					errors.Add($"{prefix}: Name is required.");

				if (string.IsNullOrWhiteSpace(server.Host))
					errors.Add($"{prefix}: Host is required.");

				// Rejects null, 0 and negative ids.
				if (server.CollectorId is null or <= 0)
					errors.Add($"{prefix}: CollectorId is required — every server must be bound to a collector for credential delivery.");
			}

			// Grouping is case-sensitive and includes blank names, so two unnamed servers are also
			// reported as duplicates.
			var duplicates = config.Servers
				.GroupBy(s => s.Name)
				.Where(g => g.Count() > 1)
				.Select(g => g.Key)
				.ToList();

			if (duplicates.Any())
				errors.Add($"Duplicate server names found: {string.Join(", ", duplicates)}");
		}

		return (errors.Count == 0, errors);
	}
}
