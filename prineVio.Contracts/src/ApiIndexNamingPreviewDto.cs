namespace prineVio.Contracts;

/// <summary>The names an index naming policy gives the sample indexes, or why it cannot be read.</summary>
public class ApiIndexNamingPreviewDto
{
    public bool Valid { get; set; }
    public string? Error { get; set; }
    public List<ApiIndexNamingSampleDto> Samples { get; set; } = [];
}
