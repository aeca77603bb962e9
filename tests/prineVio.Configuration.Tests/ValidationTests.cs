/*
 * Checks the configuration validators on values held by their services. App configuration needs a
 * base URL for an enabled Api section and for an Admin section. Source configuration reports
 * per-server errors in server order, followed by the duplicate-name summary. Validation returns an
 * IsValid flag together with the list of error texts.
 */
using prineVio.Configuration.Enums;
using prineVio.Configuration.Models;
using prineVio.Configuration.Services;
using prineVio.Configuration.Validation;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Configuration.Tests;

public class ValidationTests
{
    [Fact]
    public void App_configuration_needs_a_base_url_where_api_or_admin_is_set()
    {
        var service = new ConfigurationService(new AppConfiguration { Api = new ApiConfiguration { Enabled = true, BaseUrl = "http://127.0.0.1:5080" } });
        // Current reflects the value the service was constructed with.
        Assert.True(ConfigurationValidator.Validate(service.Current).IsValid);

        // Update replaces the whole configuration, so the base URL set earlier is gone.
        service.Update(new AppConfiguration { Api = new ApiConfiguration { Enabled = true }, Admin = new AdminConfiguration() });
        var (isValid, errors) = ConfigurationValidator.Validate(service.Current);

        Assert.False(isValid);
        // Errors come out in section order, Api before Admin, each prefixed with its section name.
        Assert.Equal(2, errors.Count);
        Assert.StartsWith("Api:", errors[0]);
        Assert.StartsWith("Admin:", errors[1]);
    }

    [Fact]
    public void Source_configuration_reports_missing_host_and_duplicate_names()
    {
        var service = new SourceConfigurationService(new SourceConfiguration
        {
            Servers =
            [
                new DatabaseServer { Name = "sales", Host = "db1", CollectorId = 1 },
                new DatabaseServer { Name = "stock", Host = "db2", CollectorId = 2, Type = DatabaseType.PostgreSql },
            ],
        });
        Assert.True(SourceConfigurationValidator.Validate(service.Current).IsValid);

        // Saving replaces the server list. The second entry repeats the name "sales", has a
        // whitespace-only host and a CollectorId of 0, and the latter two are both reported as
        // missing.
        service.Save(new SourceConfiguration
        {
            Servers =
            [
                new DatabaseServer { Name = "sales", Host = "db1", CollectorId = 1 },
                new DatabaseServer { Name = "sales", Host = " ", CollectorId = 0 },
            ],
        });
        var (isValid, errors) = SourceConfigurationValidator.Validate(service.Current);

        Assert.False(isValid);
        // Servers are numbered from zero and named in each message, and the duplicate-name summary
        // comes after all per-server errors.
        Assert.Equal(
            ["Server[1] (sales): Host is required.", "Server[1] (sales): CollectorId is required — every server must be bound to a collector for credential delivery.", "Duplicate server names found: sales"],
            errors);
    }
}
