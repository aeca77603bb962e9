using prineVio.Data.Models;

namespace prineVio.Data.Databases
{
    /// <summary>
    /// Database connection operations.
    /// </summary>
    public interface IDatabase
    {
        /// <summary>
        /// Test the database connection.
        /// </summary>
        Task<bool> TestConnectionAsync();

        /// <summary>
        /// Get database configuration information.
        /// </summary>
        Task<IEnumerable<ConfigurationResult>> GetConfigurationAsync();
    }
}
