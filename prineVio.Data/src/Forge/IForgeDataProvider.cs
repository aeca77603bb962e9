using prineVio.Core.Models;

namespace prineVio.Data.Forge
{
    /// <summary>
    /// Read model that projects data into the <see cref="Resource"/> shape.
    /// </summary>
    public interface IForgeDataProvider
    {
        /// <summary>
        /// Get the Azure estate tree projected into the <see cref="Resource"/> shape.
        /// </summary>
        List<Resource> GetAzureEstate();
    }
}
