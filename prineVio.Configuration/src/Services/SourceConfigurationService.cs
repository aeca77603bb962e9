/*
 * Holds the current SourceConfiguration in memory. Save only calls Update, so it throws on null
 * and writes nothing anywhere else.
 */
using prineVio.Configuration.Models;

namespace prineVio.Configuration.Services;

public class SourceConfigurationService
{
	private SourceConfiguration _config;

	public SourceConfigurationService(SourceConfiguration initial)
	{
		_config = initial ?? new SourceConfiguration();
	}

	public SourceConfiguration Current => _config;

	public void Update(SourceConfiguration next)
	{
		_config = next ?? throw new ArgumentNullException(nameof(next));
	}

	public void Save(SourceConfiguration config) => Update(config);
}
