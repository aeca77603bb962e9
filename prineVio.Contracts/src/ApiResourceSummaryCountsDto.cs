/*
 * Holds two long totals: active resources and unallocated ones.
 */
namespace prineVio.Contracts;

public class ApiResourceSummaryCountsDto
{
    public long TotalActive { get; set; }
    public long Unallocated { get; set; }
}
