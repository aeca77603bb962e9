/*
 * Alert counts grouped by status, together with a total taken from the same response.
 */
namespace prineVio.Contracts;

public class ApiAlertStatusCountsDto
{
    public int Firing { get; set; }
    public int Cleared { get; set; }
    public int NeverFired { get; set; }
    public int Disabled { get; set; }
    public int Overridden { get; set; }
    public int Total { get; set; }
}
