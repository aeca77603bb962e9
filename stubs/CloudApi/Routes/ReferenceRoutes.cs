// Part of the cloud API stand-in: reference lists, answered from the seed file's "reference"
// object (connector-scripts, resource-defaults, attribute-types, metric-types, ...).
namespace CloudApi;

public static class ReferenceRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/reference/{name}", (string name, CloudStore store) =>
            store.Reference(name) is { } list
                ? CollectorRoutes.Data(list.DeepClone())
                : Results.NotFound());
    }
}
