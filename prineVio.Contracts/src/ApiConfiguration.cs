namespace prineVio.Contracts;

/// <summary>Where the product's cloud API is reached.</summary>
public class ApiConfiguration
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
    public int ConnectTimeoutSeconds { get; set; }
    public int ResourceTreeTimeoutSeconds { get; set; }
}
