// Part of the cloud API stand-in: metric samples (raw, hourly buckets, latest per resource,
// ranked resources, bulk writes) and resource logs.
using prineVio.Contracts;

namespace CloudApi;

public static class MetricRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/resources/{guid:guid}/metric-series", (HttpContext http, Guid guid) =>
            EstateApi.Data(http.Estate().Metrics.Where(m => m.ResourceGuid == guid).Select(m => m.MetricTypeId).Distinct().Order()
                .Select(id => new ApiMetricSeriesDto { MetricTypeId = id }).ToList()));

        api.MapGet("/metrics", (HttpContext http, Guid resourceGuid, int metricTypeId, DateTime from, DateTime to, int? offset, int? limit) =>
            EstateApi.List(Samples(http, resourceGuid, metricTypeId, from, to).OrderBy(m => m.TimestampUtc), offset, limit));

        api.MapGet("/metrics/hourly", (HttpContext http, Guid resourceGuid, int metricTypeId, DateTime from, DateTime to, int? offset, int? limit) =>
            EstateApi.List(Samples(http, resourceGuid, metricTypeId, from, to)
                .GroupBy(m => new DateTime(m.TimestampUtc.Year, m.TimestampUtc.Month, m.TimestampUtc.Day, m.TimestampUtc.Hour, 0, 0, DateTimeKind.Utc))
                .OrderBy(g => g.Key)
                .Select(g => new ApiMetricHourlyDto
                {
                    HourUtc = g.Key,
                    LastValue = g.MaxBy(m => m.TimestampUtc)!.Value,
                    MinValue = g.Min(m => m.Value),
                    MaxValue = g.Max(m => m.Value),
                    SumValue = g.Sum(m => m.Value),
                    SampleCount = g.Count(),
                }), offset, limit));

        api.MapPost("/metrics/latest", (HttpContext http, LatestRequest body) =>
        {
            var since = DateTime.UtcNow.AddHours(-body.MaxAgeHours);
            return EstateApi.Data(http.Estate().Metrics
                .Where(m => body.ResourceGuids.Contains(m.ResourceGuid) && body.MetricTypeIds.Contains(m.MetricTypeId) && m.TimestampUtc >= since)
                .GroupBy(m => (m.ResourceGuid, m.MetricTypeId))
                .Select(g => new ApiLatestMetricDto { ResourceGuid = g.Key.ResourceGuid, MetricTypeId = g.Key.MetricTypeId, Value = (double)g.MaxBy(m => m.TimestampUtc)!.Value })
                .ToList());
        });

        api.MapGet("/metrics/ranked", (HttpContext http, int resourceTypeId, int metricTypeId, int topN, bool ascending, int maxAgeHours) =>
        {
            var estate = http.Estate();
            var since = DateTime.UtcNow.AddHours(-maxAgeHours);
            var latest = estate.Resources.Where(r => r.ResourceTypeId == resourceTypeId && r.IsActive)
                .Select(r => (Resource: r, Sample: estate.Metrics.Where(m => m.ResourceGuid == r.ResourceGuid && m.MetricTypeId == metricTypeId && m.TimestampUtc >= since)
                    .MaxBy(m => m.TimestampUtc)))
                .Where(x => x.Sample is not null)
                .Select(x => new ApiRankedResourceDto { ResourceGuid = x.Resource.ResourceGuid, ResourceName = x.Resource.Name, Value = (double)x.Sample!.Value });
            return EstateApi.Data((ascending ? latest.OrderBy(r => r.Value) : latest.OrderByDescending(r => r.Value)).Take(topN).ToList());
        });

        api.MapPost("/metrics/bulk", (HttpContext http, List<ApiMetricDto> rows) => EstateApi.Data(http.Estate().Upsert(rows)));

        api.MapGet("/logs", (HttpContext http, Guid? resourceGuid, int? minSeverityNumber, DateTime? from, DateTime? to, int? offset, int? limit) =>
        {
            var estate = http.Estate();
            return EstateApi.List(estate.Logs.Where(l =>
                    (resourceGuid is null || l.ResourceGuid == resourceGuid) && (minSeverityNumber is null || l.SeverityNumber >= minSeverityNumber)
                    && (from is null || l.TimestampUtc >= from) && (to is null || l.TimestampUtc <= to))
                .OrderByDescending(l => l.TimestampUtc)
                .Select(l =>
                {
                    var r = estate.Resource(l.ResourceGuid);
                    l.ResourceId = r?.ResourceId;
                    l.ResourceName = r?.Name;
                    return l;
                }), offset, limit);
        });
    }

    private static IEnumerable<ApiMetricDto> Samples(HttpContext http, Guid resourceGuid, int metricTypeId, DateTime from, DateTime to) =>
        http.Estate().Metrics.Where(m => m.ResourceGuid == resourceGuid && m.MetricTypeId == metricTypeId
            && m.TimestampUtc >= from.ToUniversalTime() && m.TimestampUtc <= to.ToUniversalTime());

    public sealed record LatestRequest(List<Guid> ResourceGuids, List<int> MetricTypeIds, int MaxAgeHours);
}
