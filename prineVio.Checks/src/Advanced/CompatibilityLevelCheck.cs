using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Detects databases with a compatibility level below the server's maximum.
    ///     Skips Azure SQL (EngineEdition 5 = Azure SQL Database, 8 = Managed Instance).
    /// </summary>
    public sealed class CompatibilityLevelCheck : IAdvancedCheck
    {
        // Map product major version to the highest supported compatibility level.
        // Used as the "recommendation" — the server's actual max supported level.
        // Anything newer than 17 falls back to a major-version * 10 estimate.
        private const int NewestKnownMajorVersion = 17;

        public string CheckTypeName => "db.mssql.db_compatibility_level";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            // Without a product version no highest level can be derived, so the whole server is
            // skipped.
            var productVersion = serverResource.GetAttribute("db.mssql.product_version");
            if (string.IsNullOrEmpty(productVersion))
                return results;

            // No-op on Azure SQL.
            if (IsAzureSqlPlatform(serverResource))
                return results;

            // A result of 0 means the major version was unparseable or older than 9; no database
            // is flagged then.
            var highestLevel = GetHighestCompatibilityLevel(productVersion);
            if (highestLevel <= 0)
                return results;

            foreach (var childNode in targetResource.ChildrenOfType("db.mssql.database"))
            {
                var dbCompatLevel = childNode.GetInt("db.mssql.database.compatibility_level");
                // Databases at or above the server's highest level, or with no reported level,
                // produce no result.
                if (dbCompatLevel == null || dbCompatLevel >= highestLevel)
                    continue;

                // Skip tempdb
                var dbName = childNode.Name;
                // tempdb is skipped; the name match ignores case.
                if (string.Equals(dbName, "tempdb", StringComparison.OrdinalIgnoreCase))
                    continue;

                var compatLevel = dbCompatLevel.Value;

                var result = new CheckResult(checkType)
                {
                    ResourceId = childNode.ResourceId,
                    ResourceName = dbName,
                    ObjectIdentifier = childNode.FullPath,
                    Severity = SeverityLevels.Warning,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = Color.FromArgb(240, 84, 30),
                };

                result.AddOutputText($"Compatibility level on [{dbName}] is {compatLevel}.");
                result.AddFinding($"Current: compatibility_level = {compatLevel}");
                result.AddFinding($"Recommended: compatibility_level = {highestLevel} (server's highest supported)");
                result.AddFinding($"A lower compatibility level prevents the database from using newer query optimizer improvements.");
                result.OutputTooltip = $"Database: [{dbName}]\r\n" +
                                       $"Current: {compatLevel}\r\n" +
                                       $"Server supports: {highestLevel}\r\n\r\n" +
                                       $"A lower compatibility level restricts the query optimizer to older behaviors, " +
                                       $"potentially missing significant performance improvements. Test thoroughly before " +
                                       $"upgrading, as query plan changes may affect some workloads.";
                // Dynamic ALTER DATABASE [name] SET COMPATIBILITY_LEVEL = N.
                result.Script = AdvancedSqlContext.AlterDatabaseCompatibilityLevel(dbName, highestLevel);
                results.Add(result);
            }

            return results;
        }

        private static bool IsAzureSqlPlatform(IResourceNode serverResource)
        {
            var engineEdition = serverResource.GetInt("db.mssql.engine_edition");
            // EngineEdition: 5 = Azure SQL Database, 8 = Managed Instance
            return engineEdition is 5 or 8;
        }

        /// <summary>
        /// Extracts the major version from a product_version string (e.g. "17.0.2045.7" → 17)
        /// and maps it to the highest compatibility level the server supports.
        /// </summary>
        private static int GetHighestCompatibilityLevel(string productVersion)
        {
            var parts = productVersion.Split('.');
            // Split always returns at least one element, so only the parse can fail, for example
            // on an empty leading segment.
            if (parts.Length < 1 || !int.TryParse(parts[0], out int majorVersion))
                return 0;

            // Highest compatibility level per release:
            // 2019 (15) → 150, 2022 (16) → 160, 2025/vNext (17) → 170
            return majorVersion switch
            {
                9 => 90,     // 2005
                10 => 100,   // 2008/2008R2
                11 => 110,   // 2012
                12 => 120,   // 2014
                13 => 130,   // 2016
                14 => 140,   // 2017
                15 => 150,   // 2019
                16 => 160,   // 2022
                17 => 170,   // 2025
                _ when majorVersion > NewestKnownMajorVersion => majorVersion * 10, // Future versions
                _ => 0
            };
        }
    }
}
