// Example host for prineVio.Configuration: reads the application settings and the source
// (servers) configuration from JSON (settings.json and servers.json beside the program, or the
// files named as the first and second argument), holds them in their configuration services,
// validates what the services hold and prints "valid" or each error, file by file.
using System.Text.Json;
using System.Text.Json.Serialization;
using prineVio.Configuration.Models;
using prineVio.Configuration.Services;
using prineVio.Configuration.Validation;

var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
string settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
string serversPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "servers.json");
var settings = new ConfigurationService(JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(settingsPath), options)!);
var sources = new SourceConfigurationService(JsonSerializer.Deserialize<SourceConfiguration>(File.ReadAllText(serversPath), options)!);

bool allValid = true;
foreach (var (path, (isValid, errors)) in new[]
{
    (settingsPath, ConfigurationValidator.Validate(settings.Current)),
    (serversPath, SourceConfigurationValidator.Validate(sources.Current)),
})
{
    Console.WriteLine($"{path}: {(isValid ? "valid" : "invalid")}");
    foreach (string error in errors) Console.WriteLine("    - " + error);
    allValid &= isValid;
}
return allValid ? 0 : 1;
