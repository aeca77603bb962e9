namespace prineVio.Core.Models;

/// <summary>
/// One GPS sample reduced to just when and where it happened - all the track overlay reads, so it never needs to know which integration the session came from.
/// </summary>
public sealed record TrackSample(DateTime TimestampUtc, double Lat, double Lon);

/// <summary>One lap the overlay can re-scope the map and the chart to.</summary>
public sealed record Lap(int Index, DateTime StartUtc, DateTime EndUtc, double LapTimeSeconds);

/// <summary>
/// The sample a click on the map or the chart settled on, and where the click landed, so a second surface can move the cursor there too.
/// </summary>
public sealed record TrackPick(double Lat, double Lon, int NearestSampleIndex);

/// <summary>
/// One lap's named value, carrying its label so a chart point and a map segment can share a tooltip without either looking the label up for itself.
/// </summary>
public sealed record LapValue(int LapIndex, [property: System.ComponentModel.DataAnnotations.MaxLength(50)] string LapLabel, decimal? Value);
