/*
 * Holds the current AppConfiguration in memory. A null initial value becomes an empty
 * configuration, while Update throws on null.
 */
using prineVio.Configuration.Models;

namespace prineVio.Configuration.Services;

public class ConfigurationService
{
	private AppConfiguration _config;

	public ConfigurationService(AppConfiguration initial)
	{
		_config = initial ?? new AppConfiguration();
	}

	public AppConfiguration Current => _config;

	public void Update(AppConfiguration next)
	{
		_config = next ?? throw new ArgumentNullException(nameof(next));
	}
}
