namespace prineVio.Contracts;

/// <summary>One project of the project list, with its status and progress.</summary>
public class ProjectListItemDto
{
    public string? RagStatus { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
}
