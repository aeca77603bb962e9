namespace prineVio.Contracts;

/// <summary>Where the product's cloud API is reached.</summary>
public class ApiConfiguration
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
}
