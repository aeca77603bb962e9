namespace prineVio.Contracts;

/// <summary>The envelope every cloud API answer comes in: {"data": ...}.</summary>
public class ApiResponse<T>
{
    public T? Data { get; set; }
}
