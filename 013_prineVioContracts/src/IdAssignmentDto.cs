namespace prineVio.Contracts;

/// <summary>A permanent id the cloud assigned to an uploaded resource (no member is read yet).</summary>
public class IdAssignmentDto
{
}
