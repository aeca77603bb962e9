namespace prineVio.Data.Models
{
    /// <summary>
    /// One configuration setting read from a source database.
    /// </summary>
    public class ConfigurationResult
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string? Description { get; set; }
        public string? DataType { get; set; }
    }
}
