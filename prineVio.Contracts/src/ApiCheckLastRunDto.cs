/*
 * Last run time of a check type, with an optional last evaluation time.
 */
namespace prineVio.Contracts;

public class ApiCheckLastRunDto
{
    public int CheckTypeId { get; set; }
    public DateTime LastRunUtc { get; set; }
    public DateTime? LastEvaluatedUtc { get; set; }
}
