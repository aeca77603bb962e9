namespace prineVio.Contracts;

/// <summary>A collector assigned to a database server.</summary>
public class ServerCollectorAssignmentDto
{
}
