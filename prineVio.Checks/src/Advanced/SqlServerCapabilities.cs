namespace prineVio.Checks.Advanced;

/// <summary>
/// What this SQL Server instance can and can't do, worked out once from what it reports about itself.
/// </summary>
/// <remarks>
/// <para>Nothing in here opens a connection — by the time we get the server's properties they are already sitting on the resource tree, so this is just reading.</para>
/// <para><strong>When there is not enough information to say yes, every capability here says no.</strong> An option whose absence is a harmless omission is the wrong trade for one that turns the repair into an error: the person reading the statement gets to decide whether to add the option, and a T-SQL error in front of them gives them nothing.</para>
/// </remarks>
public sealed record SqlServerCapabilities : System.IEquatable<SqlServerCapabilities>
{
    // ServerProperty('ProductMajorVersion') values. These are fixed product identifiers, not dates anyone should reason from.
    private const int SqlServer2012 = 11;

    /// <summary>
    /// These are major version numbers, so each gate compares with &gt;=. For example, 15 passes
    /// the SQL Server 2016 gate of 13.
    /// </summary>
    private const int SqlServer2014 = 12;

    private const int SqlServer2016 = 13;

    private const int SqlServer2017 = 14;

    private const int SqlServer2019 = 15;

    // ServerProperty('EngineEdition') values.
    private const int EngineEditionEnterprise = 3;

    /// <summary>
    /// These are compared with EngineEdition using "is", so a null engine edition never matches any
    /// of them.
    /// </summary>
    private const int EngineEditionAzureSqlDatabase = 5;

    private const int EngineEditionAzureSqlManagedInstance = 8;

    private const int EngineEditionStandard = 2;

    private const int EngineEditionExpress = 4;

    /// <summary>gets the major version</summary>
    private readonly int majorVersion;
    /// <summary>gets the edition</summary>
    private readonly string? edition;
    /// <summary>gets the engine edition</summary>
    private readonly int? engineEdition;
    /// <summary>gets the online index rebuild</summary>
    private readonly SqlCapability onlineIndexRebuild;
    /// <summary>gets the resumable index rebuild</summary>
    private readonly SqlCapability resumableIndexRebuild;
    /// <summary>gets the wait at low priority</summary>
    private readonly SqlCapability waitAtLowPriority;
    /// <summary>gets the online partition rebuild</summary>
    private readonly SqlCapability onlinePartitionRebuild;
    /// <summary>gets the data compression</summary>
    private readonly SqlCapability dataCompression;
    /// <summary>gets the backup compression</summary>
    private readonly SqlCapability backupCompression;
    /// <summary>gets the backup mirror</summary>
    private readonly SqlCapability backupMirror;
    /// <summary>gets the backup to url</summary>
    private readonly SqlCapability backupToUrl;
    /// <summary>gets the persist sample percent</summary>
    private readonly SqlCapability persistSamplePercent;
    /// <summary>gets the statistics max dop</summary>
    private readonly SqlCapability statisticsMaxDop;
    /// <summary>gets the check db max dop</summary>
    private readonly SqlCapability checkDbMaxDop;
    /// <summary>gets the temp db uniform extent allocation by default</summary>
    private readonly SqlCapability tempDbUniformExtentAllocationByDefault;
    /// <summary>gets the max dop sixteen per numa node</summary>
    private readonly SqlCapability maxDopSixteenPerNumaNode;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerCapabilities"/> class.
    /// </summary>
    public SqlServerCapabilities()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerCapabilities"/> class.
    /// </summary>
    /// <param name="original">The original.</param>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private SqlServerCapabilities(SqlServerCapabilities original)
    {
        // This is the copy constructor that a "with" expression uses. A new capability field must
        // be copied here and also added to Equals, GetHashCode and PrintMembers, or copies and
        // comparisons will silently drop it.
        this.majorVersion = original.majorVersion;
        this.edition = original.edition;
        this.engineEdition = original.engineEdition;
        this.onlineIndexRebuild = original.onlineIndexRebuild;
        this.resumableIndexRebuild = original.resumableIndexRebuild;
        this.waitAtLowPriority = original.waitAtLowPriority;
        this.onlinePartitionRebuild = original.onlinePartitionRebuild;
        this.dataCompression = original.dataCompression;
        this.backupCompression = original.backupCompression;
        this.backupMirror = original.backupMirror;
        this.backupToUrl = original.backupToUrl;
        this.persistSamplePercent = original.persistSamplePercent;
        this.statisticsMaxDop = original.statisticsMaxDop;
        this.checkDbMaxDop = original.checkDbMaxDop;
        this.tempDbUniformExtentAllocationByDefault = original.tempDbUniformExtentAllocationByDefault;
        this.maxDopSixteenPerNumaNode = original.maxDopSixteenPerNumaNode;
    }

    /// <summary>
    /// The type is sealed, so this always returns the same type. It is kept only so Equals and
    /// GetHashCode follow the usual record shape.
    /// </summary>
    private System.Type EqualityContract => typeof(SqlServerCapabilities);

    /// <summary>Gets the major version.</summary>
    public required int MajorVersion { get => majorVersion; init => majorVersion = value; }

    /// <summary>Gets the edition.</summary>
    public required string? Edition { get => edition; init => edition = value; }

    /// <summary>Gets the engine edition.</summary>
    public required int? EngineEdition { get => engineEdition; init => engineEdition = value; }

    /// <summary>Gets a value indicating whether is azure sql database.</summary>
    public bool IsAzureSqlDatabase => EngineEdition is EngineEditionAzureSqlDatabase;

    /// <summary>Gets a value indicating whether is azure managed instance.</summary>
    public bool IsAzureManagedInstance => EngineEdition is EngineEditionAzureSqlManagedInstance;

    /// <summary>
    /// Gets a value indicating whether is azure.
    /// </summary>
    public bool IsAzure => IsAzureSqlDatabase || IsAzureManagedInstance;

    /// <summary>
    /// Gets the online index rebuild.
    /// </summary>
    public required SqlCapability OnlineIndexRebuild { get => onlineIndexRebuild; init => onlineIndexRebuild = value; }

    /// <summary>
    /// Gets the resumable index rebuild.
    /// </summary>
    public required SqlCapability ResumableIndexRebuild { get => resumableIndexRebuild; init => resumableIndexRebuild = value; }

    /// <summary>
    /// Gets the wait at low priority.
    /// </summary>
    public required SqlCapability WaitAtLowPriority { get => waitAtLowPriority; init => waitAtLowPriority = value; }

    /// <summary>
    /// Gets the online partition rebuild.
    /// </summary>
    public required SqlCapability OnlinePartitionRebuild { get => onlinePartitionRebuild; init => onlinePartitionRebuild = value; }

    /// <summary>
    /// Gets the data compression.
    /// </summary>
    public required SqlCapability DataCompression { get => dataCompression; init => dataCompression = value; }

    /// <summary>
    /// Gets the backup compression.
    /// </summary>
    public required SqlCapability BackupCompression { get => backupCompression; init => backupCompression = value; }

    /// <summary>
    /// Gets the backup mirror.
    /// </summary>
    public required SqlCapability BackupMirror { get => backupMirror; init => backupMirror = value; }

    /// <summary>
    /// Gets the backup to url.
    /// </summary>
    public required SqlCapability BackupToUrl { get => backupToUrl; init => backupToUrl = value; }

    /// <summary>
    /// Gets the persist sample percent.
    /// </summary>
    public required SqlCapability PersistSamplePercent { get => persistSamplePercent; init => persistSamplePercent = value; }

    /// <summary>
    /// Gets the statistics max dop.
    /// </summary>
    public required SqlCapability StatisticsMaxDop { get => statisticsMaxDop; init => statisticsMaxDop = value; }

    /// <summary>
    /// Gets the check db max dop.
    /// </summary>
    public required SqlCapability CheckDbMaxDop { get => checkDbMaxDop; init => checkDbMaxDop = value; }

    /// <summary>
    /// Gets the temp db uniform extent allocation by default.
    /// </summary>
    public required SqlCapability TempDbUniformExtentAllocationByDefault { get => tempDbUniformExtentAllocationByDefault; init => tempDbUniformExtentAllocationByDefault = value; }

    /// <summary>
    /// Gets the max dop sixteen per numa node.
    /// </summary>
    public required SqlCapability MaxDopSixteenPerNumaNode { get => maxDopSixteenPerNumaNode; init => maxDopSixteenPerNumaNode = value; }

    /// <summary>
    /// Works out what this instance can do.
    /// </summary>
    /// <param name="serverResource">The SQL server resource.</param>
    /// <returns>The decision, once, from the server's reported properties.</returns>
    /// <remarks>Every capability is decided here, from the server's engine edition, edition name and version, all read off the tree that is already loaded.</remarks>
    public static SqlServerCapabilities For(IResourceNode serverResource)
    {
        // A null resource throws here rather than being read as "nothing collected". Only a
        // present resource with missing properties gets the safe-option answers.
        System.ArgumentNullException.ThrowIfNull(serverResource);
        // The Enterprise-or-Developer decision comes from AdvancedSqlContext, not from the edition
        // string passed alongside it. The string is used only for the reason text and the backup
        // compression rules.
        return ForServer(AdvancedSqlContext.GetMajorVersion(serverResource), serverResource.GetAttribute("db.mssql.edition"), serverResource.GetInt("db.mssql.engine_edition"), AdvancedSqlContext.IsEnterpriseOrDeveloper(serverResource));
    }

    /// <summary>
    /// Decides every capability from the server's reported version and edition.
    /// </summary>
    private static SqlServerCapabilities ForServer(int major, string? edition, int? engineEdition, bool enterprise)
    {
        // Azure is recognised only from the engine edition number, never from the edition name, so
        // an Azure instance that reported only its name is treated as on-premises.
        var azureSqlDatabase = engineEdition is EngineEditionAzureSqlDatabase;
        var managedInstance = engineEdition is EngineEditionAzureSqlManagedInstance;
        var azure = azureSqlDatabase || managedInstance;
        // The edition counts as collected when either the name or the engine edition is present.
        // Only when both are missing do the edition-dependent capabilities fall back to the "not
        // collected" reason rather than naming an edition.
        var collected = !string.IsNullOrEmpty(edition) || engineEdition.HasValue;

        // The order of this chain matters. The two Azure cases come before the Enterprise flag, so
        // their reasons win. The Enterprise flag comes before the collected test, so an Enterprise
        // or Developer instance with no edition name still says yes, and the reason falls back to
        // the word "Enterprise".
        var onlineIndexRebuild = azureSqlDatabase ? SqlCapability.Yes("this is Azure SQL Database, where online rebuilds are always available")
            : managedInstance ? SqlCapability.Yes("this is Azure SQL Managed Instance, where online rebuilds are always available")
            : enterprise ? SqlCapability.Yes("the edition is " + (edition ?? "Enterprise"))
            : collected ? SqlCapability.No("online index rebuilds need Enterprise, Developer, or Azure SQL — this is " + (edition ?? EngineEditionName(engineEdition)))
            : SqlCapability.No("the edition has not been collected yet, so we are choosing the safe option");

        // Each edition-gated capability tests Azure first, then Enterprise, then whether anything
        // was collected, then the finer rules. Reordering these changes which reason a person
        // sees, and for data compression it also changes the answer itself.
        return new SqlServerCapabilities
        {
            MajorVersion = major,
            Edition = edition,
            EngineEdition = engineEdition,
            OnlineIndexRebuild = onlineIndexRebuild,
            ResumableIndexRebuild = GatedOnOnline(onlineIndexRebuild, major, SqlServer2017, "SQL Server 2017", "resumable rebuilds", "the version has not been collected yet, so we are choosing the safe option"),
            WaitAtLowPriority = GatedOnOnline(onlineIndexRebuild, major, SqlServer2014, "SQL Server 2014", "waiting at low priority for locks", "the version has not been collected yet, so we are choosing the safe option"),
            OnlinePartitionRebuild = GatedOnOnline(onlineIndexRebuild, major, SqlServer2014, "SQL Server 2014", "rebuilding a single partition online", "the version has not been collected yet, so we are choosing the safe option"),
            DataCompression = azure ? SqlCapability.Yes("this is Azure SQL, where data compression is always available")
                : enterprise ? SqlCapability.Yes("the edition is " + (edition ?? "Enterprise"))
                : major == 0 ? SqlCapability.No("the version has not been collected yet, so we are choosing the safe option")
                : major >= SqlServer2016 ? SqlCapability.Yes("SQL Server 2016 SP1 made data compression available to every edition")
                : SqlCapability.No("data compression needs Enterprise, Developer, or SQL Server 2016 SP1 and later — this is " + (edition ?? EngineEditionName(engineEdition))),
            BackupCompression = managedInstance ? SqlCapability.Yes("this is Azure SQL Managed Instance, where backup compression is available")
                : azureSqlDatabase ? SqlCapability.No("Azure SQL Database is backed up by Azure, so we take no backups here at all")
                : !collected ? SqlCapability.No("the edition has not been collected yet, so we are choosing the safe option")
                : BackupCompressionFor(edition, engineEdition),
            BackupMirror = azure ? SqlCapability.No("mirrored backups are not part of the BACKUP syntax on Azure SQL")
                : enterprise ? SqlCapability.Yes("the edition is " + (edition ?? "Enterprise"))
                : !collected ? SqlCapability.No("the edition has not been collected yet, so we are choosing the safe option")
                : SqlCapability.No("mirrored backups need Enterprise or Developer — this is " + (edition ?? EngineEditionName(engineEdition))),
            BackupToUrl = managedInstance ? SqlCapability.Yes("this is Azure SQL Managed Instance, where backing up to a URL is the only backup transport")
                : azureSqlDatabase ? SqlCapability.No("Azure SQL Database is backed up by Azure, so we take no backups here at all")
                : VersionGated(major, SqlServer2016, "SQL Server 2016", "backing up to a URL with a shared access signature", "the version has not been collected yet, so we are choosing the safe option"),
            PersistSamplePercent = VersionGated(major, SqlServer2016, "SQL Server 2016", "persisting a statistics sample rate", "the version has not been collected yet, so we are choosing the safe option"),
            StatisticsMaxDop = VersionGated(major, SqlServer2019, "SQL Server 2019", "MAXDOP on UPDATE STATISTICS", "the version has not been collected yet, so we are choosing the safe option"),
            CheckDbMaxDop = VersionGated(major, SqlServer2014, "SQL Server 2014", "MAXDOP on DBCC CHECKDB", "the version has not been collected yet, so we are choosing the safe option"),
            TempDbUniformExtentAllocationByDefault = VersionGated(major, SqlServer2016, "SQL Server 2016", "allocating tempdb extents uniformly without trace flags 1117 and 1118", "the version has not been collected yet, so we are choosing the safe option"),
            MaxDopSixteenPerNumaNode = VersionGated(major, SqlServer2017, "SQL Server 2017", "a MAXDOP of up to 16 per NUMA node", "the version has not been collected yet, so we are choosing the safe option"),
        };
    }

    /// <summary>
    /// Is the real edition known to be a Web or Express edition.
    /// </summary>
    private static bool IsWebOrExpress(string? edition) => edition is not null && (edition.Contains("Web", System.StringComparison.OrdinalIgnoreCase) || edition.Contains("Express", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decides backup compression for an on-premises instance from its edition name, or its engine edition when the name is missing.
    /// </summary>
    private static SqlCapability BackupCompressionFor(string? edition, int? engineEdition)
        => IsWebOrExpress(edition) ? SqlCapability.No("backup compression is not available on " + edition)
        : !string.IsNullOrEmpty(edition) ? SqlCapability.Yes("backup compression is available on " + edition)
        : engineEdition is EngineEditionExpress ? SqlCapability.No("backup compression is not available on " + EngineEditionName(engineEdition))
        : engineEdition is EngineEditionStandard ? SqlCapability.No("we can't tell Standard from Web edition without the edition name, and Web can't compress a backup, so we are choosing the safe option")
        : SqlCapability.Yes("backup compression is available on " + EngineEditionName(engineEdition));

    /// <summary>
    /// Returns a value depicting gated on online.
    /// </summary>
    /// <param name="online">The online rebuild capability.</param>
    /// <param name="major">The major.</param>
    /// <param name="minimumMajor">The minimum major.</param>
    /// <param name="productName">Name of the product.</param>
    /// <param name="what">The what.</param>
    /// <param name="versionUnknown">The version unknown text.</param>
    /// <returns>The capability.</returns>
    private static SqlCapability GatedOnOnline(SqlCapability online, int major, int minimumMajor, string productName, string what, string versionUnknown)
    {
        // The online-rebuild test comes before the version test, so a Standard instance on a new
        // version is refused for the edition reason, and that reason is carried into this one's
        // text.
        if (!online.Supported)
        {
            return SqlCapability.No(what + " needs an online rebuild, which is not available — " + online.Reason);
        }

        // A major version of 0 stands for "not collected", which is how ProductNameFor names it.
        // Because of this, an unknown version always says no, even when online rebuilds are
        // available.
        if (major is 0)
        {
            return SqlCapability.No(versionUnknown);
        }

        // For example, a major version of 14 against a minimum of 12 gives yes, with the text
        // "this is SQL Server 2017, and waiting at low priority for locks needs SQL Server 2014 or
        // later". A major version of 11 gives no.
        return major >= minimumMajor ? SqlCapability.Yes($"this is {ProductNameFor(major)}, and {what} needs {productName} or later")
            : SqlCapability.No($"{what} needs {productName} or later — this is {ProductNameFor(major)}");
    }

    /// <summary>
    /// Decides a capability that only depends on the version.
    /// </summary>
    /// <param name="major">The major.</param>
    /// <param name="minimumMajor">The minimum major.</param>
    /// <param name="productName">Name of the product.</param>
    /// <param name="what">The what.</param>
    /// <param name="versionUnknown">The version unknown text.</param>
    /// <returns>The capability.</returns>
    private static SqlCapability VersionGated(int major, int minimumMajor, string productName, string what, string versionUnknown)
    {
        // Unlike GatedOnOnline, this gate ignores the edition and Azure entirely. An Azure
        // instance passes or fails only on the major version it reports, and 0 means no.
        if (major is 0)
        {
            return SqlCapability.No(versionUnknown);
        }

        // The comparison uses only the major version, so every build of a qualifying major version
        // passes.
        return major >= minimumMajor ? SqlCapability.Yes($"this is {ProductNameFor(major)}, and {what} needs {productName} or later")
            : SqlCapability.No($"{what} needs {productName} or later — this is {ProductNameFor(major)}");
    }

    /// <summary>
    /// Returns the associated value.
    /// </summary>
    private static string ProductNameFor(int major) => major switch
    {
        0 => "an unknown version",
        SqlServer2012 => "SQL Server 2012",
        SqlServer2014 => "SQL Server 2014",
        SqlServer2016 => "SQL Server 2016",
        SqlServer2017 => "SQL Server 2017",
        SqlServer2019 => "SQL Server 2019",
        16 => "SQL Server 2022",
        17 => "SQL Server 2025",
        <= 10 => $"SQL Server 2008 or earlier (major version {major})",
        _ => $"a newer SQL Server (major version {major})",
    };

    /// <summary>
    /// Returns a readable name for an <c>EngineEdition</c> value, for the error message only.
    /// </summary>
    private static string EngineEditionName(int? engineEdition)
        => engineEdition switch
        {
            1 => "Personal edition",
            EngineEditionStandard => "Standard edition",
            EngineEditionEnterprise => "Enterprise edition",
            EngineEditionExpress => "Express edition",
            EngineEditionAzureSqlDatabase => "Azure SQL Database",
            6 => "Azure Synapse Analytics",
            EngineEditionAzureSqlManagedInstance => "Azure SQL Managed Instance",
            9 => "Azure SQL Edge",
            11 => "Azure Synapse serverless SQL pool",
            null => "an edition we have not collected",
            _ => $"engine edition {engineEdition}",
        };

    /// <summary>
    /// Appends to this object.
    /// </summary>
    public override string ToString()
    {
        // This produces the same "Name { A = 1, B = 2 }" layout a record prints. PrintMembers
        // returns true, so the space before the closing brace is always added.
        var stringBuilder = new System.Text.StringBuilder();
        _ = stringBuilder.Append(nameof(SqlServerCapabilities));
        _ = stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            _ = stringBuilder.Append(' ');
        }

        _ = stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Prints members.
    /// </summary>
    /// <param name="builder">The <see cref="System.Text.StringBuilder"/> instance.</param>
    /// <returns>A value indicating whether is true.</returns>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // This throws InsufficientExecutionStackException instead of overflowing the stack if
        // ToString ever ends up recursing through nested members.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append(nameof(this.MajorVersion));
        _ = builder.Append(" = ");
        _ = builder.Append(MajorVersion.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.Edition));
        _ = builder.Append(" = ");
        _ = builder.Append((object?)this.Edition);
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.EngineEdition));
        _ = builder.Append(" = ");
        _ = builder.Append(EngineEdition.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.IsAzureSqlDatabase));
        _ = builder.Append(" = ");
        _ = builder.Append(IsAzureSqlDatabase.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.IsAzureManagedInstance));
        _ = builder.Append(" = ");
        _ = builder.Append(IsAzureManagedInstance.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.IsAzure));
        _ = builder.Append(" = ");
        _ = builder.Append(IsAzure.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.OnlineIndexRebuild));
        _ = builder.Append(" = ");
        _ = builder.Append(OnlineIndexRebuild.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.ResumableIndexRebuild));
        _ = builder.Append(" = ");
        _ = builder.Append(ResumableIndexRebuild.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.WaitAtLowPriority));
        _ = builder.Append(" = ");
        _ = builder.Append(WaitAtLowPriority.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.OnlinePartitionRebuild));
        _ = builder.Append(" = ");
        _ = builder.Append(OnlinePartitionRebuild.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.DataCompression));
        _ = builder.Append(" = ");
        _ = builder.Append(DataCompression.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.BackupCompression));
        _ = builder.Append(" = ");
        _ = builder.Append(BackupCompression.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.BackupMirror));
        _ = builder.Append(" = ");
        _ = builder.Append(BackupMirror.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.BackupToUrl));
        _ = builder.Append(" = ");
        _ = builder.Append(BackupToUrl.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.PersistSamplePercent));
        _ = builder.Append(" = ");
        _ = builder.Append(PersistSamplePercent.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.StatisticsMaxDop));
        _ = builder.Append(" = ");
        _ = builder.Append(StatisticsMaxDop.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.CheckDbMaxDop));
        _ = builder.Append(" = ");
        _ = builder.Append(CheckDbMaxDop.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.TempDbUniformExtentAllocationByDefault));
        _ = builder.Append(" = ");
        _ = builder.Append(TempDbUniformExtentAllocationByDefault.ToString());
        _ = builder.Append(", ");
        _ = builder.Append(nameof(this.MaxDopSixteenPerNumaNode));
        _ = builder.Append(" = ");
        _ = builder.Append(MaxDopSixteenPerNumaNode.ToString());
        return true;
    }

    /// <summary>
    /// Returns a value depicting hash code.
    /// </summary>
    public override int GetHashCode()
    {
        // This hashes exactly the fields that Equals compares, in the same order, so equal
        // instances hash alike. Keep the two lists in step when adding a capability.
        var hash = System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.majorVersion);
        // The null-forgiving operator only quiets the nullable warning. The default comparer
        // hashes a null edition without throwing.
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(this.edition!);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(this.engineEdition);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.onlineIndexRebuild);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.resumableIndexRebuild);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.waitAtLowPriority);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.onlinePartitionRebuild);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.dataCompression);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.backupCompression);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.backupMirror);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.backupToUrl);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.persistSamplePercent);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.statisticsMaxDop);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.checkDbMaxDop);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.tempDbUniformExtentAllocationByDefault);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<SqlCapability>.Default.GetHashCode(this.maxDopSixteenPerNumaNode);
        return hash;
    }

    /// <summary>
    /// Returns a value indicating whether this instance equals.
    /// </summary>
    /// <param name="other">The other.</param>
    /// <returns>A value indicating whether is true.</returns>
    public bool Equals(SqlServerCapabilities? other)
    {
        // Reference equality short-circuits first. After that, every stored field must match,
        // including the reason text inside each SqlCapability, so two instances with the same yes
        // and no answers but different reasons are not equal.
        return ((object)this == other) || ((other is not null)
            && (this.EqualityContract == other.EqualityContract)
            && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.majorVersion, other.majorVersion)
            && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(this.edition, other.edition)
            && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(this.engineEdition, other.engineEdition)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.onlineIndexRebuild, other.onlineIndexRebuild)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.resumableIndexRebuild, other.resumableIndexRebuild)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.waitAtLowPriority, other.waitAtLowPriority)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.onlinePartitionRebuild, other.onlinePartitionRebuild)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.dataCompression, other.dataCompression)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.backupCompression, other.backupCompression)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.backupMirror, other.backupMirror)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.backupToUrl, other.backupToUrl)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.persistSamplePercent, other.persistSamplePercent)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.statisticsMaxDop, other.statisticsMaxDop)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.checkDbMaxDop, other.checkDbMaxDop)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.tempDbUniformExtentAllocationByDefault, other.tempDbUniformExtentAllocationByDefault)
            && System.Collections.Generic.EqualityComparer<SqlCapability>.Default.Equals(this.maxDopSixteenPerNumaNode, other.maxDopSixteenPerNumaNode));
    }
}
