namespace prineVio.Contracts;

/// <summary>The object ids of the work-item priorities.</summary>
public static class WorkItemPriorityIds
{
    private const int Low = 7200;
    private const int Medium = 7201;
    private const int High = 7202;
    private const int Critical = 7203;

    /// <summary>The priority's name; the id itself for an id that is not a priority.</summary>
    public static string GetName(int priorityId) => priorityId switch
    {
        Low => nameof(Low),
        Medium => nameof(Medium),
        High => nameof(High),
        Critical => nameof(Critical),
        _ => priorityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
