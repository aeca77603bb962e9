/*
 * Defines a catalogue of advisor health checks as static readonly instances of one class, each
 * built by a fluent chain of setters that return the same object. Each instance made with the
 * parameterless or three-argument constructor adds itself to a private static list as it is
 * created. Because every catalogue field here uses the parameterless constructor, that list holds
 * every field's instance in declaration order once type initialization finishes. The static
 * lookups sort the shared list by Name and filter it by category, while the HashSet filters narrow
 * a set the caller supplies by server type or by category. Two display helpers turn the subject
 * and category enums into labels and throw on any value they do not list.
 */
using System;
using System.Collections.Generic;
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Options;
using Alvavan.Shared.Check;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;

namespace Advisor.Core.Check
{
    /// <summary>
    /// Catalogue entry for one health check, which doubles as the registry of all checks. Each
    /// static field below builds one entry through a fluent chain. Every setter returns the same
    /// instance, so the fully built object is what ends up in the static readonly field.
    /// </summary>
    public class AdvisorCheck : ICheck
    {
        /// <summary>
        /// Registry that the registering constructors add to. It must stay declared above the
        /// static check fields. Static initializers run in text order, so if it moved below them it
        /// would still be null when the first check is constructed, and the type initializer would
        /// throw.
        /// </summary>
        private static readonly List<AdvisorCheck> allChecks = new();

        /// <summary>
        /// Starts as an empty string, not null, so ToString and the name sort work before SetName
        /// runs. Name must not become null on a registered check: GetAllChecks calls
        /// x.Name.CompareTo, so a null Name on any entry makes the shared sort throw and breaks
        /// every lookup that goes through it.
        /// </summary>
        public string Name { get; private set; } = string.Empty;
        /// <summary>
        /// Guid.Empty until SetGuid or the two-argument constructor assigns it. Nothing in this
        /// class checks that two entries carry different values. The set filters compare instances
        /// by reference, never by this value, so a repeated Guid would not merge entries.
        /// </summary>
        public System.Guid Guid { get; private set; }
        /// <summary>
        /// Holds the enum's default value until SetSubject or the three-argument constructor
        /// assigns it. SubjectDesc is the only member here that reads it, and it throws for any
        /// value outside the four it lists.
        /// </summary>
        public AdviseSubject Subject { get; private set; }
        /// <summary>
        /// Stays -1 until a caller assigns it. Nothing in this class sets or reads it.
        /// </summary>
        public int Interval { get; set; } = -1;
        /// <summary>
        /// Stays -1 until a caller assigns it. Nothing in this class sets or reads it.
        /// </summary>
        public double IntervalActiveMultiplier { get; set; } = -1;
        /// <summary>
        /// Stored exactly as given. Some catalogue descriptions separate paragraphs with \r\n\r\n
        /// and others with \n\n, so anything that renders or splits this text sees both styles.
        /// </summary>
        public string Description { get; private set; } = string.Empty;
        /// <summary>
        /// Holds only a short page key, such as "low-memory". Nothing in this class joins it to a
        /// base address. Several entries share one key, for example "log-file-count" for
        /// DB_LOG_FILE_COUNT and TEMP_DB_DATABASE_LOG_FILE_COUNT, so the key does not identify a
        /// single check.
        /// </summary>
        public string AdvisorDocsPage { get; private set; } = string.Empty;
        /// <summary>
        /// Each tuple is (name, url, source), in the order AddURL received them. A list keeps
        /// duplicates, so adding the same link twice shows it twice.
        /// </summary>
        public List<(string, string, string)> URLs { get; private set; } = new();
        /// <summary>
        /// A set, so adding the same category twice leaves one entry. FilterOutChecksForCategory
        /// relies on Count being the number of distinct categories.
        /// </summary>
        public HashSet<AdviseCategory> Categories { get; private set; } = new();
        /// <summary>
        /// Init-only, so it can be set only in an object initializer. Every catalogue field here is
        /// built with chained setters and no initializer, so each of them keeps false. Nothing in
        /// this class reads it.
        /// </summary>
        public bool PerDatabase { get; init; } = false;
        /// <summary>
        /// Null unless set in an object initializer. Nothing in this class reads it, so callers
        /// must handle null.
        /// </summary>
        public string NamedDatabase { get; init; } = null;

        /// <summary>
        /// Keeps the enum's default value until SetCheckType runs. Many unrelated checks share one
        /// value, for example SQLCONFIGURATION at instance, database, tempdb and table level, so
        /// this value cannot tell checks apart. Use Guid or the instance itself for that.
        /// </summary>
        public CheckType CheckType { get; private set; }
        /// <summary>
        /// Membership is tested by exact enum value. ONWARDS_FROM_2008 and ONWARDS_FROM_2014 are
        /// separate members, and nothing here treats one as covering the other.
        /// </summary>
        public HashSet<ServerType> ServerVersions { get; private set; } = new();
        /// <summary>
        /// Starts as an empty list rather than null, and most catalogue entries add nothing to it.
        /// Elements are typed by the interface, so the integer and double parameter kinds sit
        /// together in one list, and a caller must inspect each element's runtime type to handle
        /// them differently.
        /// </summary>
        public List<IAdviseOptionParameter> Parameters { get; private set; } = new();

        /// <summary>
        /// Registers the instance before any setter has run. During static initialization the
        /// registry therefore briefly holds an entry whose Name is still empty. Every catalogue
        /// field below uses this constructor.
        /// </summary>
        public AdvisorCheck()
        {
            // The registry stores this reference, not a snapshot. The setter chain that follows
            // mutates this same object, and each setter returns this, so the registry entry and
            // the static field point to one instance that ends up fully configured.
            allChecks.Add(this);
        }

        /// <summary>
        /// This constructor does not register the instance. A check built this way never appears in
        /// GetAllChecks or the category lookups, and its Subject keeps the enum's default value.
        /// </summary>
        public AdvisorCheck(Guid guid, string name)
        {
            // Only Guid and Name are assigned here. Categories and ServerVersions stay empty sets,
            // so IsCategory returns false for every category, and FilterChecksForServerType and
            // FilterChecksForCategory never select an instance built this way.
            Guid = guid;
            // Name is stored as given, with no trimming or null check, and ToString returns it
            // unchanged.
            Name = name;
        }

        /// <summary>
        /// Registers like the parameterless constructor, but sets name, page and subject up front.
        /// </summary>
        public AdvisorCheck(string name, string advisorDocsPage, AdviseSubject subject)
        {
            // These three values are assigned before the Add below. Unlike the parameterless path,
            // an entry built this way already has its Name when it joins the registry.
            Name = name;
            AdvisorDocsPage = advisorDocsPage;
            Subject = subject;
            // Categories, server versions and check type are still unset at this point.
            // AddCategory and AddVersion are private, so only code inside this class can fill them
            // in for an instance built this way.
            allChecks.Add(this);
        }

        /// <summary>
        /// Replaces any earlier value, so if it is called twice only the last name is kept.
        /// GetAllChecks sorts by Name, so renaming a registered check moves it to a new position on
        /// the next call.
        /// </summary>
        public AdvisorCheck SetName(string name)
        {
            Name = name;
            // Returning this is what lets each catalogue chain continue on the registered
            // instance. The object the static field receives is the same one the constructor put
            // in the registry.
            return this;
        }

        /// <summary>
        /// The last assignment wins. The catalogue chains call this in different positions, before
        /// or after AddCategory, with the same result, because no other member depends on it.
        /// </summary>
        public AdvisorCheck SetCheckType(CheckType checkType)
        {
            CheckType = checkType;
            return this;
        }

        /// <summary>
        /// The catalogue passes Guid.Parse results here, so parsing happens before this setter
        /// runs. A badly formed string throws from Guid.Parse, not from this method.
        /// </summary>
        public AdvisorCheck SetGuid(Guid guid)
        {
            Guid = guid;
            return this;
        }

        /// <summary>
        /// Stored verbatim, including embedded line breaks. There is no null check, so null is
        /// accepted and replaces the empty default. Only code that later reads Description would
        /// then meet the null.
        /// </summary>
        public AdvisorCheck SetDescription(string description)
        {
            Description = description;
            return this;
        }

        /// <summary>
        /// Overwrites whatever the three-argument constructor stored. The value is only a key and
        /// is never validated here, so an empty or mistyped key is accepted silently.
        /// </summary>
        public AdvisorCheck SetAdvisorDocsPage(string advisorDocsPage)
        {
            AdvisorDocsPage = advisorDocsPage;
            return this;
        }

        /// <summary>
        /// Decides what SubjectDesc returns. For example, SetSubject(AdviseSubject.TEMPDB) makes
        /// SubjectDesc give "tempdb". An unlisted value is accepted here and only throws later,
        /// when SubjectDesc runs.
        /// </summary>
        public AdvisorCheck SetSubject(AdviseSubject subject)
        {
            Subject = subject;
            return this;
        }

        /// <summary>
        /// Appends without checking for duplicates. The name is stored exactly as given, including
        /// any invisible characters such as the zero-width spaces used in some names below, so text
        /// comparisons and sorting see those characters.
        /// </summary>
        public AdvisorCheck AddURL(string name, string url, string source)
        {
            // The target-typed new builds a three-string tuple in parameter order. A caller
            // reading Item1, Item2 and Item3 therefore gets the name, the url and the source.
            URLs.Add(new(name, url, source));
            return this;
        }

        /// <summary>
        /// Private, so categories can only be set by the chains inside this class. Duplicates
        /// collapse because Categories is a set.
        /// </summary>
        private AdvisorCheck AddCategory(params AdviseCategory[] categories)
        {
            // A call with no arguments passes an empty array and adds nothing. Passing null
            // explicitly as the array makes the foreach throw NullReferenceException.
            foreach (AdviseCategory g in categories)
            {
                // HashSet.Add returns false for a value that is already present, and that result
                // is ignored here, so repeats are dropped silently rather than reported.
                Categories.Add(g);
            }
            return this;
        }
        /// <summary>
        /// Private, like AddCategory. A check gets one entry per distinct ServerType passed, across
        /// all calls.
        /// </summary>
        private AdvisorCheck AddVersion(params ServerType[] types)
        {
            // Same pattern as AddCategory. For example, calling it first with ONWARDS_FROM_2008
            // and then with AzureDb, as several database entries do, leaves ServerVersions.Count
            // at 2.
            foreach (ServerType g in types)
            {
                // A repeated server type is dropped silently, so the number of AddVersion calls
                // can be higher than the final count.
                ServerVersions.Add(g);
            }
            return this;
        }

        /// <summary>
        /// Private and order-preserving. Parameters appear in the order they were chained, and
        /// duplicates are kept.
        /// </summary>
        private AdvisorCheck AddParameter(params IAdviseOptionParameter[] parameters)
        {
            // No null or duplicate checks. An explicit null array throws in the foreach, and a
            // null element is stored as it is.
            foreach (IAdviseOptionParameter g in parameters)
            {
                // List.Add appends, so the index of each parameter equals the order in which it
                // was chained. A caller that relies on positions must keep the chain order.
                Parameters.Add(g);
            }
            return this;
        }

        /// <summary>
        /// Returns Name, so a check shows as its display name wherever it is converted to text.
        /// </summary>
        public override string ToString()
        {
            // Name defaults to an empty string, so an instance that never had SetName called
            // converts to "".
            return Name;
        }

        /// <summary>
        /// Sorts the shared registry in place and returns that same list, not a copy. A caller that
        /// adds to or removes from the result changes the registry for everyone. List.Sort is not
        /// stable, so checks with equal names may swap places between calls. The comparison is
        /// string.CompareTo, which is culture-sensitive. Calls from several threads sort the same
        /// unsynchronized list, and a sort running while another thread enumerates the list makes
        /// that enumeration throw.
        /// </summary>
        public static List<AdvisorCheck> GetAllChecks()
        {
            // Compares the two names through string.CompareTo. For example, "Backup Checksum"
            // sorts before "Backup Compression" because 'h' comes before 'o'. A null Name on any
            // registered check makes this sort throw.
            allChecks.Sort((AdvisorCheck x, AdvisorCheck y) => x.Name.CompareTo(y.Name));
            // The caller receives the registry itself. Any other code holding an earlier reference
            // to it sees the order this call produced.
            return allChecks;
        }

        /// <summary>
        /// Goes through GetAllChecks, so it re-sorts the registry as a side effect. The result is a
        /// new list ordered by name. It is empty when no check has the category.
        /// </summary>
        public static List<AdvisorCheck> GetChecksForCategory(AdviseCategory category)
        {
            // A new list is created on every call, so callers may add to it or remove from it
            // without touching the registry. The checks inside are still the shared instances, so
            // changing one of them changes it everywhere.
            List<AdvisorCheck> results = new();
            // Walking the freshly sorted registry is what gives the result its name order. For
            // DATAINTEGRITY, "Backup Checksum" therefore comes before "Backup Compression" in the
            // returned list.
            foreach (var g in GetAllChecks())
            {
                // A check that carries several categories appears in the result for each of them,
                // since only membership is tested.
                if (g.Categories.Contains(category))
                {
                    results.Add(g);
                }
            }
            // Never null. When no registered check has the category, the caller gets an empty
            // list.
            return results;
        }

        /// <summary>
        /// True when this check carries the category, even alongside other categories.
        /// </summary>
        public bool IsCategory(AdviseCategory category)
        {
            // A hash-set lookup, so the cost does not grow with the number of categories a check
            // carries.
            return Categories.Contains(category);
        }

        public bool IsCategoryPerformance()
        {
            // Passes a fixed enum value to IsCategory and adds no logic of its own.
            // GetCategoryDesc labels this category "Performance". INSTANCE_MAXDOP, for example,
            // returns true here.
            return IsCategory(AdviseCategory.PERFORMANCE);
        }

        public bool IsCategorySecurity()
        {
            // True for entries such as INSTANCE_XP_CMDSHELL and DB_ORPHANED_USER, whose only
            // category is SECURITY. False for INSTANCE_MAXDOP.
            return IsCategory(AdviseCategory.SECURITY);
        }

        public bool IsCategoryStability()
        {
            // Tests STABILITY, which GetCategoryDesc displays as "Reliability". A check that is
            // true here is therefore listed under that label, for example INSTANCE_AFFINITY_TYPE.
            return IsCategory(AdviseCategory.STABILITY);
        }

        public bool IsCategoryDataIntegrity()
        {
            // True for DB_PAGE_VERIFY_OPTION and INSTANCE_BACKUP_CHECKSUM_DEFAULT, both tagged
            // DATAINTEGRITY. GetCategoryDesc shows the label "Data Integrity".
            return IsCategory(AdviseCategory.DATAINTEGRITY);
        }

        public bool IsCategoryHousekeeping()
        {
            // Tests HOUSEKEEPING, which is displayed as "Operational Excellence". TABLE_NOT_USED
            // and DB_EMPTY_FILE_GROUP are true here.
            return IsCategory(AdviseCategory.HOUSEKEEPING);
        }
        /// <summary>
        /// True for DB_BAD_PAGES and INSTANCE_VERSION. The enum name and its display label match
        /// ("Incident").
        /// </summary>
        public bool IsCategoryIncident()
        {
            return IsCategory(AdviseCategory.INCIDENT);
        }

        /// <summary>
        /// Gives the display label for the subject. Any AdviseSubject value not listed here throws,
        /// so a new subject needs a branch added here before it is used.
        /// </summary>
        public string SubjectDesc()
        {
            // Chooses the label from the stored Subject. TEMP_DB_CONTENTION gives "tempdb" and
            // DB_AUTO_CLOSE gives "Database". The discard arm catches any other value, including
            // one cast from a plain integer, and its message embeds that value's ToString, which
            // for an undefined value is the number.
            return Subject switch
            {
                AdviseSubject.INSTANCE => "Instance",
                AdviseSubject.DATABASE => "Database",
                AdviseSubject.TABLE => "Table",
                AdviseSubject.TEMPDB => "tempdb",
                _ => throw new Exception("Unexpected subject " + Subject.ToString())
            };
        }
        /// <summary>
        /// Returns a new set of the checks that list the given server type exactly. Equality is by
        /// reference, because AdvisorCheck does not override Equals, so two distinct instances with
        /// the same Guid would both be kept. An empty input gives an empty set.
        /// </summary>
        public static HashSet<AdvisorCheck> FilterChecksForServerType(HashSet<AdvisorCheck> checks, ServerType type)
        {
            // A new set is built on every call, using default reference equality. The result
            // therefore holds the same instances as the input, never copies, and the input set is
            // left unchanged.
            HashSet<AdvisorCheck> checksRelevantOnly = new HashSet<AdvisorCheck>();
            // A null input makes the foreach throw, so pass an empty set instead. An empty input
            // gives an empty result.
            foreach (AdvisorCheck singleCheck in checks)
            {
                // An exact membership test. With ServerType.AzureDb, DB_AUTO_CLOSE passes because
                // it lists AzureDb, while DB_DATA_PURITY, which lists only ONWARDS_FROM_2008, is
                // skipped.
                if (singleCheck.ServerVersions.Contains(type))
                {
                    checksRelevantOnly.Add(singleCheck);
                }
            }
            // Never null. Its Count can be anywhere from 0 up to the input's Count.
            return checksRelevantOnly;
        }
        /// <summary>
        /// Returns a new set of the checks that carry the category. The input set is not modified.
        /// </summary>
        public static HashSet<AdvisorCheck> FilterChecksForCategory(HashSet<AdvisorCheck> checks, AdviseCategory category)
        {
            // A new set with reference equality, like FilterChecksForServerType. Call the two
            // filters one after the other to narrow by both server type and category. The order
            // does not change the outcome.
            HashSet<AdvisorCheck> checksRelevantOnly = new HashSet<AdvisorCheck>();
            foreach (AdvisorCheck singleCheck in checks)
            {
                // For SECURITY, INSTANCE_XP_CMDSHELL passes and INSTANCE_MAXDOP, tagged
                // PERFORMANCE, is skipped. A check with an empty Categories set never passes.
                if (singleCheck.Categories.Contains(category))
                {
                    checksRelevantOnly.Add(singleCheck);
                }
            }
            return checksRelevantOnly;
        }
        /// <summary>
        /// Drops a check only when the given category is its sole category. For example, with
        /// category SECURITY: a check tagged {SECURITY} is removed, a check tagged {SECURITY,
        /// PERFORMANCE} is kept because Count is 2, and a check tagged {PERFORMANCE} is kept. A
        /// check with no categories is always kept.
        /// </summary>
        public static HashSet<AdvisorCheck> FilterOutChecksForCategory(HashSet<AdvisorCheck> checks, AdviseCategory category)
        {
            // A new output set. The input set is only enumerated, never changed.
            HashSet<AdvisorCheck> checksRelevantOnly = new HashSet<AdvisorCheck>();
            // A null input throws here. An empty input returns an empty set.
            foreach (AdvisorCheck singleCheck in checks)
            {
                // The Count > 1 test is what keeps multi-category checks. Removing it would drop
                // any check that merely includes the category.
                if (!singleCheck.Categories.Contains(category) || singleCheck.Categories.Count > 1)
                {
                    // Another trace, with category INCIDENT: DB_BAD_PAGES, whose only category is
                    // INCIDENT, fails both tests and is dropped. DB_AUTO_SHRINK, tagged
                    // PERFORMANCE, passes the first test and is kept.
                    checksRelevantOnly.Add(singleCheck);
                }
            }
            return checksRelevantOnly;
        }

        /// <summary>
        /// Display labels do not always match the enum names: HOUSEKEEPING shows as "Operational
        /// Excellence" and STABILITY as "Reliability". An unlisted category throws.
        /// </summary>
        public static string GetCategoryDesc(AdviseCategory category)
        {
            // Static, so it labels a category without needing a check instance.
            // GetCategoryDesc(AdviseCategory.INCIDENT) returns "Incident". Its six arms cover the
            // same six values as the IsCategory wrappers above, so a new category needs an arm
            // here too.
            return category switch
            {
                AdviseCategory.DATAINTEGRITY => "Data Integrity",
                AdviseCategory.HOUSEKEEPING => "Operational Excellence",
                AdviseCategory.PERFORMANCE => "Performance",
                AdviseCategory.SECURITY => "Security",
                AdviseCategory.STABILITY => "Reliability",
                AdviseCategory.INCIDENT => "Incident",
                _ => throw new Exception("Unknown category " + category.ToString())
            };
        }

        // Instance checks
        public static readonly AdvisorCheck INSTANCE_LOW_MEMORY_WARNING = new AdvisorCheck()
            .SetName("Memory Warnings")
            .SetGuid(Guid.Parse("19A419CC-B5F7-4411-AD1A-DFD83B23ACAA"))
            .SetDescription("This warning has been raised because SQL Server has recently flagged a low memory alert. This is simply an indicator that SQL Server has been constrained by memory availability.")
            .SetAdvisorDocsPage("low-memory")
            .SetSubject(AdviseSubject.INSTANCE)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Server memory configuration options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/server-memory-server-configuration-options", "Microsoft Learn")
            .SetCheckType(CheckType.MULTI_LINE_TEXTBOX);

        /// <summary>
        /// The description mentions a 60-day default. The parameter passes 1 and 365 with a
        /// settings key. Keep the two consistent if either changes.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_OLD_BACKUPS = new AdvisorCheck()
            .SetName("Old Backup History")
            .SetGuid(Guid.Parse("B72B21E6-0D2C-4624-BFA5-424A36BA0533"))
            .SetDescription("This warning is triggered when backups older than 60 days are detected (default, adjustable in settings).")
            .SetAdvisorDocsPage("old-backup-history")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.MSSQLDATABASE)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("sp_delete_backuphistory", "https://learn.microsoft.com/en-us/sql/relational-databases/system-stored-procedures/sp-delete-backuphistory-transact-sql", "Microsoft Learn")
            .AddURL("Backup History and Header Information (SQL Server)", "https://learn.microsoft.com/en-us/sql/relational-databases/backup-restore/backup-history-and-header-information-sql-server", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Check for backup history older than {} days", 1, 365, "AdviseDaysBackToHighlightBackupHistory"));

        /// <summary>
        /// Instance-level STABILITY check with check type SQLCONFIGURATION and one link. STABILITY
        /// is its only category, so FilterOutChecksForCategory with STABILITY drops it, and
        /// GetCategoryDesc shows it under "Reliability".
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_CONFIGURATION_RUNNING_VALUES = new AdvisorCheck()
            .SetName("Configuration Running/Set Mismatch")
            .SetGuid(Guid.Parse("9511963E-D3A8-4DCF-8F5B-2C6BB873E2BE"))
            .SetDescription("A configuration option is set to a different value to what SQL Server is currently using. Often this is caused by a value being configured, but SQL Server requires a restart before it can be used.")
            .SetAdvisorDocsPage("configuration-running-values")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("sys.configurations(Transact-SQL)", "https://learn.microsoft.com/en-us/sql/relational-databases/system-catalog-views/sys-configurations-transact-sql", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE check listed only for ONWARDS_FROM_2008, with two links kept in chaining
        /// order. Trace of FilterChecksForServerType with ONWARDS_FROM_2014: ServerVersions holds
        /// only ONWARDS_FROM_2008, Contains returns false, and the check is left out.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_PARALLELISM_COST_THRESHOLD = new AdvisorCheck()
            .SetName("Cost Threshold for Parallelism Setting")
            .SetGuid(Guid.Parse("32AB8DAB-E8B6-43FA-B570-8491FCDD2907"))
            .SetDescription("The parallelism cost threshold is a setting that SQL Server uses to determine when to run a query using multiple threads. Setting it too low can cause the query optimizer to spend more time planning how to run queries using multiple threads, rather than running the query itself. Setting it too high threshold could cause SQL Server to only ever run queries in single threads, potentially causing slower performing queries.")
            .SetAdvisorDocsPage("parallelism-cost-threshold")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("VMWare recommend a setting of 50", "https://www.vmware.com/content/dam/digitalmarketing/vmware/en/pdf/solutions/sql-server-on-vmware-best-practices-guide.pdf", "Architecting Microsoft SQL Server on VMware vSphere®")
            .AddURL("Tuning ‘cost threshold for parallelism’ from the Plan Cache", "https://www.sqlskills.com/blogs/jonathan/tuning-cost-threshold-for-parallelism-from-the-plan-cache/", "SQLskills");

        /// <summary>
        /// Listed only for ONWARDS_FROM_2014, whereas most instance entries list ONWARDS_FROM_2008,
        /// so a filter for ONWARDS_FROM_2008 skips it. Its check type, SQLBOOLEAN, is also used by
        /// DB_BAD_PAGES and DB_PAGE_VERIFY_OPTION.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_BACKUP_CHECKSUM_DEFAULT = new AdvisorCheck()
            .SetName("Backup Checksum")
            .SetGuid(Guid.Parse("567A90B2-1F7B-45E2-8CB8-635F526400E1"))
            .SetDescription("This instance does not have backup checksum default set to true. Setting backup checksum default to true enables SQL Server to use checksums to ensure data integrity during backup and restore operations.\r\n\r\nBackup checksums are an extra measure to ensure backups are valid and restored are healthy.")
            .SetAdvisorDocsPage("backup-checksum-setting")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.SQLBOOLEAN)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2014)
            .AddURL("Configure the backup checksum default (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/backup-checksum-default", "Microsoft Learn")
            .AddURL("Enable or Disable Backup Checksums During Backup or Restore (SQL Server)", "https://learn.microsoft.com/en-us/sql/relational-databases/backup-restore/enable-or-disable-backup-checksums-during-backup-or-restore-sql-server", "Microsoft Learn");


        /// <summary>
        /// The description's worked example is a host with 2 sockets × 8 cores = 16 cores and an
        /// 8-vCPU VM. Setting 8 cores per socket then gives one vNUMA node holding all 8 vCPUs.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_CORES_PER_SOCKET = new AdvisorCheck()
            .SetName("Cores Per Socket")
            .SetGuid(Guid.Parse("5B350179-23E3-46A8-B499-856B3D4D53B4"))
            .SetDescription("An incorrect cores per socket setting has been found on the host. This could be restricting SQL Server from accessing the full amount of cores. Alternatively, the host may have more cores than SQL Server can access and may be oversized.\r\n\r\nOur recommendation is to set cores-per-socket to the expected number of vCPUs in a vNUMA node. This means that if you have a physical server with 2 sockets and 8 cores per socket (16 cores total), and you want to create a VM with 8 vCPUs, you would set cores-per-socket to 8. This would present a single vNUMA node to the guest operating system with all 8 vCPUs in that node.\r\n\r\nBy setting cores-per-socket to the expected number of vCPUs in a vNUMA node, you can ensure that the guest operating system has an accurate view of the underlying physical NUMA topology and can make optimal decisions on memory allocation and processor scheduling.")
            .SetAdvisorDocsPage("cores-per-socket")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200BHyper-V Processor Performance", "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/role/hyper-v-server/processor-performance#virtual-numa", "Microsoft Learn")
            .AddURL("\u200BVirtual Machine vCPU and vNUMA Rightsizing – Guidelines", "https://blogs.vmware.com/performance/2017/03/virtual-machine-vcpu-and-vnuma-rightsizing-rules-of-thumb.html", "VMware Blogs");
        /// <summary>
        /// The chained calls may appear in any order. Each one sets a different member, so the
        /// order of SetGuid, SetDescription and the others does not change the result.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_BACKUP_COMPRESS_DEFAULT = new AdvisorCheck()
            .SetName("Backup Compression")
            .SetAdvisorDocsPage("backup-compression-setting")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("A4EF881D-EF8D-45C4-98D9-4FA4C91932A5")
            )
            .SetDescription("By default, the option to compress backups is disabled. Enabling this can dramatically increase the speed of backups and reduce the size of the backup files. CPU usage will increase when creating a compressed backup.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Backup compression (SQL Server)", "https://learn.microsoft.com/en-us/sql/relational-databases/backup-restore/backup-compression-sql-server", "Microsoft Learn")
            .AddURL("\u200BView or Configure the backup compression default (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/view-or-configure-the-backup-compression-default-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// PERFORMANCE check whose check type is INDEX_OPTIMISATION, the value most table entries
        /// further down also use. CheckType alone therefore does not separate instance checks from
        /// table checks; Subject does, and here it is INSTANCE.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_OPTIMIZE_FOR_ADHOC_WORK = new AdvisorCheck()
            .SetName("Optimize for Ad Hoc Workloads")
            .SetAdvisorDocsPage("optimize-for-ad-hoc-workloads")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("12ECED3F-0B5D-4233-9B11-31F863E97D8F"))
            .SetDescription("The optimize for ad hoc workloads setting can be used to improve the efficiency of the execution plan cache, particularly for systems when there are a large number of ad hoc or single-use queries.")
            .AddCategory(AdviseCategory.PERFORMANCE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("optimize for ad hoc workloads (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/optimize-for-ad-hoc-workloads-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// The ports 1434 and 1433 appear only in the description text. Nothing in this class uses
        /// them.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_DEDICATED_ADMIN_CONNECTIONS = new AdvisorCheck()
            .SetName("Dedicated Administrator Connection")
            .SetAdvisorDocsPage("remote-admin-connections")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("D8DF4A19-A670-4EA2-BD83-AF61D0F0BB22")
            )
            .SetDescription("SQL Server supports a dedicated administrator connection (DAC) to allow an administrator to connect to the database engine on a different port (default 1434) even when normal connections on the regular port (default 1433) would be impossible (such as if the server is locked or running in an abnormal state). By default, SQL Server will only accept administrator connections on the DAC port on the localhost, but turning on this setting will allow remote connections too.")
            .AddCategory(AdviseCategory.SECURITY)
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("remote admin connections (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/remote-admin-connections-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// The blank line inside this chain has no effect, because the whole chain is one
        /// expression that ends at the semicolon. The entry is PERFORMANCE, SQLCONFIGURATION and
        /// ONWARDS_FROM_2008, with one link.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_INDEX_CREATE_MEMORY = new AdvisorCheck()
            .SetName("Index Create in Memory")
            .SetAdvisorDocsPage("index-create-memory")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("C6418975-E80C-4042-9BD2-1A0F63655447")
            )
            .SetDescription("The index create memory (KB) setting is used to limit the amount of memory SQL Server will use when creating an index. Setting this limit too low can result in failure to create indexes.")
            .AddCategory(AdviseCategory.PERFORMANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)

            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure the index create memory (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-index-create-memory-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// Shares the page key "index-fill-factor-set" with TABLE_FILL_FACTOR but carries
        /// PERFORMANCE where that entry carries HOUSEKEEPING. GetChecksForCategory therefore
        /// returns them under different categories, and SubjectDesc gives "Instance" here and
        /// "Table" there.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_INDEX_FILL_FACTOR = new AdvisorCheck()
            .SetName("Default Index Fill Factor")
            .SetAdvisorDocsPage("index-fill-factor-set")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("5B696002-83E4-4DF0-A416-A7AF34F716A8")
            )
            .SetDescription("This warning has been raised because the index fill factor has been explicitly set. The server-wide default fill factor is configured via sys.configurations, but in some cases, indexes can benefit from a non-default fill factor.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure the fill factor (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-fill-factor-server-configuration-option", "Microsoft Learn")
            .AddURL("Specify Fill Factor for an Index", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/specify-fill-factor-for-an-index", "Microsoft Learn");
        /// <summary>
        /// Instance PERFORMANCE check with one link. In GetAllChecks order its name, "Max Degree of
        /// Parallelism", comes after "Lock Pages in Memory" ('L' before 'M') and before "Memory
        /// Setting Greater Than Physical" ('a' before 'e').
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_MAXDOP = new AdvisorCheck()
            .SetName("Max Degree of Parallelism")
            .SetAdvisorDocsPage("max-degree-of-parallelism")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("F28C41BC-EA4F-4922-A12B-E3C05030DAEB")
            )
            .SetDescription("The max degree of parallelism (MAXDOP) configuration option limits how many processors can be used during the execution of a query. Having the setting too low can limit SQL Server's ability to benefit from running queries over multiple processors, but having it set too high can cause problems with CPU contention. Other factors include MAXDOP set at a database level, resource governors, and the MAXDOP query hint.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure the max degree of parallelism (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-max-degree-of-parallelism-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// INCIDENT entry with page key "maximum-memory-too-high". Its one link has the same title
        /// as those on INSTANCE_LOW_MEMORY_WARNING and INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED,
        /// and each entry holds its own tuple in its own list.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_MAX_MEMORY_GREATER_THAN_PHYSICAL = new AdvisorCheck()
            .SetName("Memory Setting Greater Than Physical")
            .SetAdvisorDocsPage("maximum-memory-too-high")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("61B181A1-AE4B-411E-AA4C-DE65126D7CF6")
            )
            .SetDescription("This warning has been raised because SQL Server's maximum memory setting is set higher than the physical memory on the server (or greater than the maximum recommended memory).")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Server memory configuration options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/server-memory-server-configuration-options", "Microsoft Learn");
        /// <summary>
        /// Its page key ("maximum-memory-too-low") pairs with the previous entry's "-too-high", but
        /// this entry is categorised STABILITY rather than INCIDENT. The two therefore land in
        /// different GetChecksForCategory results, and FilterOutChecksForCategory(INCIDENT) keeps
        /// this one.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_MAX_MEMORY_LESS_THAN_RECOMMENDED = new AdvisorCheck()
            .SetName("Maximum Memory Setting")
            .SetAdvisorDocsPage("maximum-memory-too-low")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("0CBAB8AE-4D80-4751-A32A-2974B5CD2785")
            )
            .SetDescription("This warning has been raised because SQL Server is configured with a maximum memory setting that could potentially be raised. The SQL Server edition being run supports a higher memory setting, and the amount of physical memory on the server is high enough to raise the limit for SQL Server without impacting the OS.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Server memory configuration options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/server-memory-server-configuration-options", "Microsoft Learn");
        /// <summary>
        /// SQLVERSION check type with INCIDENT category. INSTANCE_SUPPORT carries two links with
        /// the same names, urls and sources, held as separate tuples in its own list.
        /// DB_COMPATIBILITY_LEVEL and TABLE_DEPRECATED_DATA_TYPES also use SQLVERSION.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_VERSION = new AdvisorCheck()
            .SetName("SQL Server Version")
            .SetAdvisorDocsPage("update-sql-server")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("B046A74B-2286-427C-84BC-1DA1BF564DC1")
            )
            .SetDescription("This warning has been shown because SQL Server is behind the latest update for this edition.")
            .SetCheckType(CheckType.SQLVERSION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Microsoft SQL Server Versions List", "https://sqlserverbuilds.blogspot.com/", "SqlServerBuilds")
            .AddURL("@@VERSION - Transact SQL Configuration Functions", "https://learn.microsoft.com/en-us/sql/t-sql/functions/version-transact-sql-configuration-functions", "Microsoft Learn");
        /// <summary>
        /// SECURITY with check type SQLSUPPORT. The same check type appears on security entries
        /// such as INSTANCE_XP_CMDSHELL and on DB_OWNER_INVALID, which is an INCIDENT check, so
        /// category and check type vary independently.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_SUPPORT = new AdvisorCheck()
            .SetName("SQL Server Support")
            .SetAdvisorDocsPage("sql-server-supported")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("9239ACD8-9627-4595-B30B-0D3DFD8FC88C")
            )
            .SetDescription("This warning has been raised because SQL Server is no longer supported or support is close to expiring.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Microsoft SQL Server Versions List", "https://sqlserverbuilds.blogspot.com/", "SqlServerBuilds")
            .AddURL("@@VERSION - Transact SQL Configuration Functions", "https://learn.microsoft.com/en-us/sql/t-sql/functions/version-transact-sql-configuration-functions", "Microsoft Learn");

        /// <summary>
        /// Listed only for ONWARDS_FROM_2016, so a filter for ONWARDS_FROM_2008 or
        /// ONWARDS_FROM_2014 leaves it out. The description's "LARGE_PAGES" heading and its 8GB
        /// figure are plain text and drive no logic in this class. Three links are attached.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_MEMORY_MODEL = new AdvisorCheck()
            .SetName("Lock Pages in Memory")
            .SetAdvisorDocsPage("memory-model")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("3FE69D04-E615-4239-BF26-7F9B53F9E97E")
            )
            .SetDescription("Altering the SQL Server memory model to LOCK_PAGES means that the OS cannot trim or page any memory being used by SQL Server until it's explicitly released.\r\n\r\nLARGE_PAGES\r\nIf you're using SQL Server Enterprise Edition and have more than 8GB of physical RAM, then you could consider LARGE_PAGES as described in SQL Server and Large Pages Explained by Bob Ward (Microsoft).")
            .AddCategory(AdviseCategory.PERFORMANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddVersion(ServerType.ONWARDS_FROM_2016)
            .AddURL("Enable the Lock Pages in Memory Option (Windows)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/enable-the-lock-pages-in-memory-option-windows", "Microsoft Learn")
            .AddURL("sys.dm_os_sys_info (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/relational-databases/system-dynamic-management-views/sys-dm-os-sys-info-transact-sql", "Microsoft Learn")
            .AddURL("SQL Server and Large Pages Explained….", "https://learn.microsoft.com/en-gb/archive/blogs/psssql/sql-server-and-large-pages-explained", "Microsoft Learn");
        /// <summary>
        /// The only INSTANCE-subject entry listed for ONWARDS_FROM_2012. Filtering with
        /// ONWARDS_FROM_2008 or ONWARDS_FROM_2016 leaves it out, because ServerVersions holds only
        /// that single member.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_AFFINITY_TYPE = new AdvisorCheck()
            .SetName("Affinity Type")
            .SetAdvisorDocsPage("affinity-type")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("01C7CE12-5952-4A21-B53D-1082AE5FF64E")
            )
            .SetDescription("This check assesses the processor and I/O affinity settings for SQL Server. Processor affinity dictates which CPU cores are used for SQL Server threads, aiming to optimize multitasking by reducing processor reloads and thread migrations. I/O affinity sets specific CPU cores to handle disk I/O operations, potentially reducing resource contention. Correct configuration is critical to avoid performance issues due to improper distribution of processing power.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2012)
            .AddURL("affinity mask (server configuration option)", "https://learn.microsoft.com/en-gb/sql/database-engine/configure-windows/affinity-mask-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// The figures 13 and 7 and the setting value 1 appear only in the description text and are
        /// not used anywhere in this class. The entry is STABILITY with SQLCONFIGURATION, so
        /// IsCategoryStability returns true for it.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_BOOST_SQL_PRIORITY = new AdvisorCheck()
            .SetName("Boost SQL Server Priority")
            .SetAdvisorDocsPage("boost-sql-priority")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("AC8C91AD-F969-44D4-9A3E-410BCF78A859")
            )
            .SetDescription("This check reviews the 'Boost SQL Priority' setting for SQL Server, which determines if SQL Server operates at a higher scheduling priority compared to other processes on the machine. When enabled (set to 1), SQL Server runs at a priority base of 13 in the Windows scheduler, above the default priority base of 7. This configuration is crucial for ensuring SQL Server performance is optimized without adversely affecting other system operations.")
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure the priority boost (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-priority-boost-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// SECURITY, SQLSUPPORT, one link. IsCategorySecurity returns true and
        /// IsCategoryPerformance returns false, because Categories holds only the SECURITY value.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_CLR_INTEGRATION = new AdvisorCheck()
            .SetName("CLR Integration")
            .SetAdvisorDocsPage("clr-integration")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("AF54E9F8-680F-45C3-95F0-713A35A31480")
            )
            .SetDescription("This check evaluates the 'CLR Integration' setting in SQL Server, which permits the creation of stored procedures, triggers, user-defined functions, types, and aggregates using .NET Framework languages. By default, CLR integration is disabled. If 'clr enabled' is set to 0, SQL Server will not execute user-defined CLR routines and will unload all application domains. Ensuring that CLR integration is appropriately enabled or disabled is essential for maintaining optimal functionality and security within your SQL Server environment.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("CLR Integration Security", "https://learn.microsoft.com/en-us/sql/relational-databases/clr-integration/security/clr-integration-security", "Microsoft Learn");
        /// <summary>
        /// Name and page key are the same lower-case string, but they are stored separately.
        /// Changing one leaves the other as it was, and only Name affects sorting and ToString.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_XP_CMDSHELL = new AdvisorCheck()
            .SetName("xp_cmdshell")
            .SetAdvisorDocsPage("xp_cmdshell")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("39293845-54C7-4C12-91D4-EA8784D6F8A2")
            )
            .SetDescription("This check scrutinizes the status of 'xp_cmdshell' in SQL Server, a feature that allows command-line shell interactions from within SQL Server. While powerful, enabling xp_cmdshell can introduce significant security risks, as the Windows process it spawns inherits the same security rights as the SQL Server service account. By default, xp_cmdshell is disabled to mitigate potential vulnerabilities. This check confirms whether xp_cmdshell is enabled and evaluates the associated security implications, ensuring that its use is justified and secure within your SQL Server environment.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("xp_cmdshell (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/relational-databases/system-stored-procedures/xp-cmdshell-transact-sql", "Microsoft Learn");
        /// <summary>
        /// The values 0 and 1 in the description are setting values described in text only. The
        /// entry is SECURITY with SQLSUPPORT for ONWARDS_FROM_2008, so
        /// FilterChecksForCategory(SECURITY) includes it.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_SCAN_FOR_STARTUP_PROCS = new AdvisorCheck()
            .SetName("Scan For Startup Procs")
            .SetAdvisorDocsPage("scan-for-startup-procs")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("1676998A-203E-4BAA-8E22-86D776BE3554")
            )
            .SetDescription("This check assesses the 'Scan for Startup Procs' setting in SQL Server, which controls whether stored procedures set to execute at startup are automatically run. The default setting is 0 (do not scan), preventing automatic execution. If this option is set to 1, SQL Server will execute all configured startup stored procedures upon service launch. Enabling this feature could pose a security risk if malicious procedures are configured to run, potentially allowing unauthorized access to the server. This check ensures that the setting is appropriately configured to safeguard the server against unintended executions at startup.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure the scan for startup procs (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-scan-for-startup-procs-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// SECURITY is its only category, so FilterOutChecksForCategory with SECURITY fails both
        /// tests (Contains is true, Count is 1) and removes it. With any other category it is kept.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_REMOTE_ACCESS = new AdvisorCheck()
            .SetName("Remote Access")
            .SetAdvisorDocsPage("remote-access")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("12A20F09-0C5D-49CE-B6CE-9C54EA10C7EC")
            )
            .SetDescription("This check evaluates the 'Remote Access' setting in SQL Server, which enables the execution of stored procedures from both local and remote servers. When enabled (set to 1), it permits SQL Server instances to interact, but this could potentially be exploited to initiate attacks on remote systems by sending high volumes of processing requests. It is critical to ensure that this setting is configured correctly to facilitate necessary remote operations while mitigating the risk of misuse or unauthorized access. This check verifies the configuration on both local and remote servers to ensure secure and controlled remote procedure execution.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Configure remote access (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-remote-access-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// Uses MULTI_LINE_TEXTBOX as its check type, the same value as
        /// INSTANCE_LOW_MEMORY_WARNING; both are INCIDENT. Its three links stay in chaining order,
        /// so URLs[0] is the thread-and-task guide.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_WORKER_THREADS = new AdvisorCheck()
            .SetName("Worker Threads")
            .SetAdvisorDocsPage("worker-threads")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("385C89D4-ED75-41E7-83B8-42ECC257C88F")
            )
            .SetDescription("This check reviews the 'Max Worker Threads' setting in SQL Server, which dictates the maximum number of worker threads available for SQL Server processes. These threads are critical for executing tasks efficiently within the SQL Server Database Engine. An optimal setting avoids thread starvation by ensuring enough threads are available for concurrent tasks without causing excessive context switching, which can degrade performance. This check ensures the setting is properly calibrated to balance performance and resource utilisation effectively, avoiding potential bottlenecks or inefficiencies in server operations.")
            .SetCheckType(CheckType.MULTI_LINE_TEXTBOX)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Thread and task architecture guide", "https://learn.microsoft.com/en-us/sql/relational-databases/thread-and-task-architecture-guide", "Microsoft Learn")
            .AddURL("Configure the max worker threads (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/configure-the-max-worker-threads-server-configuration-option", "Microsoft Learn")
            .AddURL("Verify max worker threads setting", "https://learn.microsoft.com/en-us/sql/relational-databases/policy-based-management/verify-max-worker-threads-setting", "Microsoft Learn");
        /// <summary>
        /// The only entry here with check type SQLCONFIGURATIONPROFILER. The entry is STABILITY
        /// with two links. The "seconds" unit in the description is text only, since no parameter
        /// is attached.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_BLOCKED_PROCESS_THRESHOLD = new AdvisorCheck()
            .SetName("Blocked Process Threshold")
            .SetAdvisorDocsPage("blocked-process-threshold")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("2C7CBCFC-0960-4768-AEF7-739D4BEE049A")
            )
            .SetDescription("This check evaluates the 'Blocked Process Threshold' setting in SQL Server, which determines the duration, in seconds, that a process must be blocked before a blocked process report is generated. This report is crucial for identifying and diagnosing tasks that are being obstructed by other tasks, which can lead to delays and performance issues. Proper configuration of this threshold is essential for effective monitoring and management of SQL Server performance, ensuring that potential blockages are detected and addressed promptly.")
            .SetCheckType(CheckType.SQLCONFIGURATIONPROFILER)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Increase or disable blocked process threshold", "https://learn.microsoft.com/en-us/sql/relational-databases/policy-based-management/increase-or-disable-blocked-process-threshold", "Microsoft Learn")
            .AddURL("blocked process threshold (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/blocked-process-threshold-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// SECURITY with SQLSUPPORT and two links. GetChecksForCategory(SECURITY) returns it
        /// between "Failed Login Attempts" and "Orphaned User(s)", because 'F' comes before 'O' and
        /// "Ol" before "Or".
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_OLE_AUTOMATION_PROCEDURES = new AdvisorCheck()
            .SetName("Ole Automation Procedures")
            .SetAdvisorDocsPage("ole-automation-procedures")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("9F574C91-3BD8-4765-BE10-FEDC2040494B")
            )
            .SetDescription("This check assesses the 'OLE Automation Procedures' setting in SQL Server, which allows SQL Server to interact with other COM (Component Object Model) objects via OLE (Object Linking and Embedding). While enabling this feature can enhance functionality by allowing more complex interactions with external applications, it also increases the attack surface of SQL Server. This setting, when enabled, permits execution of functions within the security context of SQL Server, potentially exposing the server to security risks if the external COM objects do not perform as expected. This check ensures that the use of OLE Automation Procedures is necessary and secure, minimizing potential security vulnerabilities.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("OLE Automation stored procedures (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/relational-databases/system-stored-procedures/ole-automation-stored-procedures-transact-sql", "Microsoft Learn")
            .AddURL("Ole Automation Procedures (server configuration option)", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/ole-automation-procedures-server-configuration-option", "Microsoft Learn");
        /// <summary>
        /// The integer parameter passes 1 and Int32.MaxValue as its numeric arguments, along with
        /// the settings key named in the call.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_IO_BOTTLENECK_DETECTED = new AdvisorCheck()
            .SetName("Slow I/O requests")
            .SetAdvisorDocsPage("io-bottleneck-detected")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("7355888B-B7FF-4A8E-A6E4-5A47E7220124")
            )
            .SetDescription("This check identifies potential I/O bottlenecks in SQL Server, specifically focusing on \"I/O stalls\" events where requests take longer than 15 seconds to complete, as recorded in the SQL Server error log. I/O stalls can significantly degrade performance, indicating that the SQL Server is unable to process I/O operations efficiently, possibly due to hardware limitations, system configuration issues, or heavy load conditions. This check is critical for pinpointing areas where I/O performance improvements are necessary to ensure optimal database operation and throughput.")
            .SetCheckType(CheckType.ERRORLOGS)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("How to examine IO subsystem latencies from within SQL Server", "https://www.sqlskills.com/blogs/paul/how-to-examine-io-subsystem-latencies-from-within-sql-server/", "SQLSkills")
            .AddURL("Investigating I/O bottlenecks", "https://www.mssqltips.com/sqlservertutorial/254/investigating-io-bottlenecks/", "MSSQLTips.com")
            .AddURL("Troubleshooting Performance Problems in SQL Server 2005", "https://learn.microsoft.com/en-us/previous-versions/sql/sql-server-2005/administrator/cc966540(v=technet.10)?redirectedfrom=MSDN#_I/O_Bottlenecks", "Microsoft Technet")
            .AddURL("Troublehooting SQL Server I/O requests taking longer than 15 seconds", "https://learn.microsoft.com/en-gb/archive/blogs/sqlsakthi/troubleshooting-sql-server-io-requests-taking-longer-than-15-seconds-io-stalls-disk-latency", "Microsoft Developer")
            .AddURL("How to choose antivirus software to run on computers that are running SQL Server", "https://learn.microsoft.com/en-US/troubleshoot/sql/database-engine/security/antivirus-and-sql-server", "Microsoft Support")
            .AddURL("Recommended antivirus exclusions for Hyper-V hosts", "https://learn.microsoft.com/en-GB/troubleshoot/windows-server/virtualization/antivirus-exclusions-for-hyper-v-hosts", "Microsoft Support")
            .AddParameter(new AdviseOptionParameterInt("Check last {} days of error logs for slow I/O requests", 1, Int32.MaxValue, "AdviseErrorLogIOBottleneckPeriod"));
        /// <summary>
        /// Check type ERRORLOGS_FAILED_LOGIN with one integer parameter, whose label has a "{}"
        /// placeholder and which is passed 1 and Int32.MaxValue. Its settings key differs from the
        /// one INSTANCE_IO_BOTTLENECK_DETECTED uses, so the two values are kept apart.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_FAILED_LOGIN = new AdvisorCheck()
            .SetName("Failed Login Attempts")
            .SetAdvisorDocsPage("failed-logins")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("7B369B6E-F209-4C06-AF35-EE50AA80B3D1")
            )
            .SetDescription("This check monitors for failed login attempts to SQL Server, as recorded in the server error log. Failed logins can occur for benign reasons, such as typographical errors in the password entry by authorized users. However, they can also indicate attempts at unauthorized access to the database. This check is essential for distinguishing between ordinary user errors and potential security threats, ensuring that any unusual patterns or high frequencies of failed logins are investigated promptly to maintain database security and integrity.")
            .SetCheckType(CheckType.ERRORLOGS_FAILED_LOGIN)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("MSSQLSERVER_18456", "https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-18456-database-engine-error", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Check last {} days of error logs for failed login attempts", 1, Int32.MaxValue, "AdviseErrorLogFailedLoginPeriod"));
        /// <summary>
        /// INCIDENT with check type PROFILER_RUNNING. Its second link has the same title as the
        /// second link on ORPHANED_DISTRIBUTED_TRANSACTION, and each is a separate tuple.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_PROFILER_RUNNING = new AdvisorCheck()
            .SetName("SQL Profiler Running")
            .SetAdvisorDocsPage("profiler-running")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("F30FFB78-8A56-4D3C-B524-21BFB26CB23C")
            )
            .SetDescription("This check verifies whether the SQL Profiler is currently active on SQL Server. SQL Profiler is a diagnostic tool used to capture SQL Server events, such as queries and transactions. While it provides valuable insights into database activity, running SQL Profiler can significantly affect server performance due to its resource-intensive nature. This check is crucial for ensuring that the profiler is only used when necessary and is turned off when not actively monitoring to avoid unintended performance degradation.")
            .SetCheckType(CheckType.PROFILER_RUNNING)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("SQL Server Profiler", "https://learn.microsoft.com/en-us/sql/tools/sql-server-profiler/sql-server-profiler", "Microsoft Learn")
            .AddURL("KILL (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/language-elements/kill-transact-sql", "Microsoft Learn");
        /// <summary>
        /// Subject is INSTANCE and the field name lacks the INSTANCE_ prefix. The check type is the
        /// same one INSTANCE_PROFILER_RUNNING uses.
        /// </summary>
        public static readonly AdvisorCheck ORPHANED_DISTRIBUTED_TRANSACTION = new AdvisorCheck()
            .SetName("Orphaned Distributed Transactions")
            .SetAdvisorDocsPage("orphaned-distributed-transaction-found")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("7B3A4675-B5D5-454C-9C2F-A7EC5F86EB8B")
            )
            .SetDescription("This check identifies any orphaned distributed transactions in SQL Server. An orphaned transaction refers to a distributed transaction that does not complete or fail as expected, remaining indefinitely in an unresolved state. Such transactions can cause performance bottlenecks and stability issues. It's important to locate the root cause of these orphaned transactions and address them promptly. The check includes steps to remove the transaction, initially using a generated KILL query and, if unsuccessful, through Component Services. Addressing these transactions ensures smoother operation and maintains the overall health of the database system.")
            .SetCheckType(CheckType.PROFILER_RUNNING)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("How to Kill a Blocking Negative SPID in SQL Server", "https://www.mssqltips.com/sqlservertip/4142/how-to-kill-a-blocking-negative-spid-in-sql-server/", "MSSQLTips")
            .AddURL("KILL (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/language-elements/kill-transact-sql", "Microsoft Learn");
        /// <summary>
        /// SECURITY with SQLSUPPORT. The page key ends in "-is-sa" and shares no wording with Name,
        /// so a lookup by either one must use the exact stored string.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_SA_RENAMED = new AdvisorCheck()
            .SetName("Default System Administrator Account")
            .SetAdvisorDocsPage("default-system-administrator-account-is-sa")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetGuid(Guid.Parse("51372E7C-86E7-4645-ACFF-2648A035B28C")
            )
            .SetDescription("This check examines whether the default system administrator ('sa') account for SQL Server has been renamed. The 'sa' account is a common target for database attacks due to its well-known username and high-level privileges. Renaming this account is a fundamental security measure. Additionally, for enhanced security, it's recommended to create a new user named 'sa' with a secure password but without any privileges, further deterring unauthorized access attempts. This check ensures that these best practices are followed, substantially strengthening the security of your SQL Server environment.")
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("ALTER LOGIN (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/statements/alter-login-transact-sql", "Microsoft Learn");

        /// <summary>
        /// SetGuid can come before SetAdvisorDocsPage or after it. No setter here depends on
        /// another having run first.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_TRACEFLAG_QUERY_STORE = new AdvisorCheck()
            .SetName("Query Store Trace Flags")
            .SetGuid(Guid.Parse("A2D8D0E5-468E-40BE-80DB-4F326993B0CC")
            )
            .SetDescription("This check reviews the configuration of two specific trace flags related to SQL Server's Query Store for optimizing shutdown and startup performance.\n\nTrace Flag 7745 (Faster Shut Downs): This flag prevents the default behaviour of writing Query Store data to disk before SQL Server shuts down. By enabling this flag, any collected but unpersisted Query Store data will be lost up to the defined time window (DATA_FLUSH_INTERVAL_SECONDS), potentially speeding up shutdown times.\n\nTrace Flag 7752 (Faster Start Ups): This flag allows asynchronous loading of Query Store data, enabling the database to come online and execute queries before the Query Store is fully recovered. While the Query Store is in a read-only state during this time, it allows immediate query execution, improving startup performance.")
            .SetAdvisorDocsPage("query-store-trace-flags")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2016)
            .AddURL("\u200B\u200BSCM Services - Configure Server Startup Options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/scm-services-configure-server-startup-options", "Microsoft Learn")
            .AddURL("\u200BDBCC TRACEON - Trace Flags (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-traceon-trace-flags-transact-sql", "Microsoft Learn");
        /// <summary>
        /// The only INSTANCE-subject entry tagged HOUSEKEEPING, so GetCategoryDesc shows it under
        /// "Operational Excellence". Its link names begin with two invisible characters and one,
        /// the same as the query-store trace-flag entry's, so plain title comparisons will not
        /// match them.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_TRACEFLAG_BACKUP_MESSAGES = new AdvisorCheck()
            .SetName("Unnecessary Successful Backup Messages")
            .SetGuid(Guid.Parse("DB8CCE1E-E0F2-4FEA-8CB3-F275BDAF5D8D")
            )
            .SetDescription("This check reviews the configuration of Trace Flag 3226, which suppresses successful backup messages in the SQL Server error log and the system event log.\n\nBy default, every successful backup operation adds an entry in the SQL Server error log and in the system event log. If you create very frequent log backups, these success messages accumulate quickly, resulting in huge error logs in which finding other messages is problematic.\n\nWith this trace flag, you can suppress these log entries. This is useful if you are running frequent log backups and if none of your scripts depend on those entries.\n\nScope: global only")
            .SetAdvisorDocsPage("backup-messages")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200B\u200BSCM Services - Configure Server Startup Options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/scm-services-configure-server-startup-options", "Microsoft Learn")
            .AddURL("\u200BDBCC TRACEON - Trace Flags (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-traceon-trace-flags-transact-sql", "Microsoft Learn");

        /// <summary>
        /// Every Guid.Parse call runs during type initialization. A malformed string would make the
        /// first use of AdvisorCheck throw TypeInitializationException, taking down all checks, not
        /// just this one.
        /// </summary>
        public static readonly AdvisorCheck INSTANCE_AGENT_JOBS_NON_VALID_OWNERS = new AdvisorCheck()
            .SetName("Agent Jobs Non Valid Owners")
            .SetGuid(Guid.Parse("74BEE6D0-3D80-46A7-8BB6-505E5FA8FACB"))
            .SetDescription("This check identifies SQL Server Agent jobs with NULL owners, which can cause issues due to orphaned job ownership. Having individuals set as job owners can lead to security and operational problems if their accounts are deleted from SQL Server or disabled in Active Directory, resulting in the SQL Server Agent job ceasing to function.")
            .SetAdvisorDocsPage("agent-jobs-non-valid-owners")
            .SetSubject(AdviseSubject.INSTANCE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("SQL Server Agent", "https://learn.microsoft.com/en-us/sql/ssms/agent/sql-server-agent", "Microsoft Learn");

        /// <summary>
        /// The first of the DATABASE-subject checks. SubjectDesc labels these "Database".
        /// </summary>
        public static readonly AdvisorCheck DB_ORPHANED_USER = new AdvisorCheck()
            .SetName("Orphaned User(s)")
            .SetGuid(Guid.Parse("0B4CC6D6-F1A7-4A10-B189-2DB6068F26B4"))
            .SetDescription("This check identifies orphaned users in the database. Orphaned users are database users that are not mapped to any login at the SQL Server level. These users can cause security issues and operational problems as they lack the proper authentication mappings.")
            .SetAdvisorDocsPage("orphaned-user")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.SECURITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Troubleshoot orphaned users (SQL Server)", "https://learn.microsoft.com/en-us/sql/sql-server/failover-clusters/troubleshoot-orphaned-users-sql-server?view=sql-server-ver16", "Microsoft Learn");

        /// <summary>
        /// Database-subject PERFORMANCE check sharing the page key "log-file-count" with
        /// TEMP_DB_DATABASE_LOG_FILE_COUNT. They differ in Subject, so SubjectDesc gives "Database"
        /// here and "tempdb" there.
        /// </summary>
        public static readonly AdvisorCheck DB_LOG_FILE_COUNT = new AdvisorCheck()
            .SetName("Log File Configuration")
            .SetGuid(Guid.Parse("D98455AD-078A-4174-A54C-98D212430043"))
            .SetDescription("This check evaluates the configuration of log files in the database. Proper log file configuration is crucial for database performance and stability. Having multiple log files can lead to inefficient log management and potential performance issues.")
            .SetAdvisorDocsPage("log-file-count")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Transaction Log Management", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-transaction-log-architecture-and-management-guide", "Microsoft Learn");

        /// <summary>
        /// Shares its page key with TEMP_DB_DATABASE_FILE_AUTO_GROWTH. It is separate from
        /// DB_AUTO_GROWTH_HAPPENING, which has its own page key, an EXTENDED_EVENT check type and a
        /// parameter, so the two never collapse into one entry.
        /// </summary>
        public static readonly AdvisorCheck DB_FILE_AUTO_GROWTH = new AdvisorCheck()
            .SetName("Autogrowth")
            .SetGuid(Guid.Parse("F60F7A74-4A5A-4A0B-B8A4-4DB701A89986"))
            .SetDescription("This check evaluates the autogrowth settings for database files. Properly configured autogrowth settings are crucial for maintaining database performance and avoiding unexpected storage issues. Inappropriate autogrowth settings can lead to fragmentation and performance degradation.")
            .SetAdvisorDocsPage("database-file-autogrowth")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage File Growth", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/manage-file-growth", "Microsoft Learn");

        /// <summary>
        /// Check type SQLDATABASEFILEFREESPACE, which TEMP_DB_DATABASE_FILE_FREE_SPACE also uses.
        /// This one is INCIDENT and the tempdb one is STABILITY, so of the two IsCategoryIncident
        /// is true only here.
        /// </summary>
        public static readonly AdvisorCheck DB_FILE_FREE_SPACE = new AdvisorCheck()
            .SetName("Data File Free Space")
            .SetGuid(Guid.Parse("952CF24E-3F5E-4497-96AD-6242E43F1B2C"))
            .SetDescription("This check monitors the free space available in the database data files. Ensuring sufficient free space is critical to prevent database performance issues and potential outages. Running out of free space can cause database operations to fail and impact overall system stability.")
            .SetAdvisorDocsPage("database-file-free-space")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLDATABASEFILEFREESPACE)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Monitor Disk Usage", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/disk-usage", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE with SQLCONFIGURATION, listed only for ONWARDS_FROM_2008. Its tempdb
        /// counterpart shares the page key "database-files-of-differing-sizes" but uses the
        /// INDEX_OPTIMISATION check type.
        /// </summary>
        public static readonly AdvisorCheck DB_FILE_DIFFERENT_SIZES = new AdvisorCheck()
            .SetName("Data File Size(s)")
            .SetGuid(Guid.Parse("ED62ABAD-A980-41E7-B64E-57F04AF4E775"))
            .SetDescription("This check evaluates the sizes of the database data files. Consistent data file sizes are important for optimal performance and efficient disk space usage. Significant differences in data file sizes can lead to uneven workload distribution and potential performance issues.")
            .SetAdvisorDocsPage("database-files-of-differing-sizes")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage Data Files", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/manage-data-files", "Microsoft Learn");

        /// <summary>
        /// In name order, "Data File Count" comes before "Data File Free Space" and "Data File
        /// Size(s)", since 'C' comes before 'F' and 'F' before 'S'.
        /// </summary>
        public static readonly AdvisorCheck DB_FILE_COUNT = new AdvisorCheck()
            .SetName("Data File Count")
            .SetGuid(Guid.Parse("6BC05F7A-CB02-480B-AE39-9562C8E39C57"))
            .SetDescription("This check reviews the number of data files configured for the database. An optimal number of data files can enhance performance and ensure efficient use of disk resources. Inadequate or excessive data file counts can lead to performance bottlenecks or inefficient resource utilisation.")
            .SetAdvisorDocsPage("database-file-count")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage Data Files", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/manage-data-files", "Microsoft Learn");

        /// <summary>
        /// INCIDENT with SQLCONFIGURATION. Its one link points to the same target as
        /// DB_LOG_FILE_COUNT's link under a different title, so the two tuples are not equal.
        /// </summary>
        public static readonly AdvisorCheck DB_VLF_COUNT_HIGH = new AdvisorCheck()
            .SetName("Virtual Log File Count")
            .SetGuid(Guid.Parse("7864EE32-B30C-4B56-A169-06715E1BCB8E"))
            .SetDescription("This check monitors the count of Virtual Log Files (VLFs) in the transaction log. A high number of VLFs can lead to performance degradation and increased recovery times. Managing VLF count is crucial for maintaining optimal log performance and database stability.")
            .SetAdvisorDocsPage("high-vlf-count")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage Transaction Logs", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-transaction-log-architecture-and-management-guide", "Microsoft Learn");

        /// <summary>
        /// Its check type, SQLBOOLEAN, is shared with INSTANCE_BACKUP_CHECKSUM_DEFAULT and
        /// DB_PAGE_VERIFY_OPTION. The page key "possible-data-corruption" shares no wording with
        /// its Name, so neither can be derived from the other.
        /// </summary>
        public static readonly AdvisorCheck DB_BAD_PAGES = new AdvisorCheck()
            .SetName("Bad Pages")
            .SetGuid(Guid.Parse("178C30EE-201B-463C-939A-C1F989B81112"))
            .SetDescription("This check detects bad pages in the database, which can indicate possible data corruption. Identifying and addressing bad pages is crucial to maintain data integrity and ensure the reliability of the database.")
            .SetAdvisorDocsPage("possible-data-corruption")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLBOOLEAN)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Detect and Repair Corruption", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-detect-and-repair-corruption", "Microsoft Learn");

        /// <summary>
        /// Two AddVersion calls put both ONWARDS_FROM_2008 and AzureDb into ServerVersions.
        /// FilterChecksForServerType then returns this check for either type.
        /// </summary>
        public static readonly AdvisorCheck DB_OWNER_INVALID = new AdvisorCheck()
            .SetName("Invalid Database Owner")
            .SetGuid(Guid.Parse("ED939A02-9EED-49D7-BFF5-CD5ED90B89A9"))
            .SetDescription("This check identifies databases with invalid or inappropriate owners. Ensuring the correct database owner is essential for security and proper database management. An invalid database owner can lead to security risks and management issues.")
            .SetAdvisorDocsPage("invalid-database-owner")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Change the Owner of a Database", "https://learn.microsoft.com/en-us/sql/relational-databases/security/authentication-access/change-the-owner-of-a-database", "Microsoft Learn");

        /// <summary>
        /// Two AddVersion calls, as on DB_OWNER_INVALID, so FilterChecksForServerType returns it
        /// for ONWARDS_FROM_2008 or AzureDb. Its description separates paragraphs with \n\n rather
        /// than \r\n.
        /// </summary>
        public static readonly AdvisorCheck DB_AUTO_CLOSE = new AdvisorCheck()
            .SetName("Auto Close")
            .SetGuid(Guid.Parse("C4F92D8B-D6E4-44F7-894E-87C9D21F540D"))
            .SetDescription("Setting the AUTO_CLOSE option to ON will cause SQL Server to close the database to free up resources, such as the buffer and procedure caches.\n\nNew connections to the database will require SQL Server to open the database, which not only takes time and slows down your query, but the query will not benefit from pages being in memory or the plan cache.")
            .SetAdvisorDocsPage("database-auto-close")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Auto Close Option", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/set-auto-close-option-on-or-off", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE entry listing ONWARDS_FROM_2008 and AzureDb, so ServerVersions.Count is 2. A
        /// filter for ONWARDS_FROM_2016 still excludes it, because matching is exact.
        /// </summary>
        public static readonly AdvisorCheck DB_AUTO_SHRINK = new AdvisorCheck()
            .SetName("Auto Shrink")
            .SetGuid(Guid.Parse("50D73309-26B3-41B8-B664-1AB2EF66919D"))
            .SetDescription("This check verifies whether the AUTO_SHRINK option is enabled on the database. Enabling AUTO_SHRINK can lead to frequent shrinking and growing of database files, which can cause fragmentation and negatively impact performance. It's generally recommended to manage database file size manually.")
            .SetAdvisorDocsPage("auto-shrink-enabled")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Auto Shrink Option", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/auto-shrink-option-for-databases", "Microsoft Learn");

        /// <summary>
        /// Shares its docs page with DB_AUTO_UPDATE_STATS and the two tempdb statistics checks.
        /// Several checks can point at one page.
        /// </summary>
        public static readonly AdvisorCheck DB_AUTO_CREATE_STATS = new AdvisorCheck()
            .SetName("Auto Create Statistics")
            .SetGuid(Guid.Parse("0E8A349B-1BCB-4593-AFAF-10FC1BEB11C7"))
            .SetDescription("This check verifies whether 'Auto Create Statistics' is enabled on the database. The SQL Server Query Optimizer relies on accurate statistics about the distribution of values in columns to generate efficient query plans. Enabling this option allows the optimizer to automatically create these statistics, leading to better performance.")
            .SetAdvisorDocsPage("auto-update-or-auto-create-statistics-disabled")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Database Properties (Options Page)", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-properties-options-page", "Microsoft Learn");

        /// <summary>
        /// Has the same page key, category, versions and link as DB_AUTO_CREATE_STATS. Only Name,
        /// Guid and Description differ, so code that tells these two apart must use one of those.
        /// </summary>
        public static readonly AdvisorCheck DB_AUTO_UPDATE_STATS = new AdvisorCheck()
            .SetName("Auto Update Statistics")
            .SetGuid(Guid.Parse("C03E0BE6-BBFD-426B-9034-091A8DCB13AF"))
            .SetDescription("This check verifies whether 'Auto Update Statistics' is enabled on the database. The SQL Server Query Optimizer relies on up-to-date statistics about the distribution of values in columns to generate efficient query plans. Enabling this option allows the optimizer to automatically update these statistics, leading to better performance.")
            .SetAdvisorDocsPage("auto-update-or-auto-create-statistics-disabled")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Database Properties (Options Page)", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-properties-options-page", "Microsoft Learn");

        /// <summary>
        /// DATAINTEGRITY with SQLBOOLEAN. It shares its page key with TEMP_DB_PAGE_VERIFY_OPTION,
        /// which uses SQLCONFIGURATION and lists no AzureDb version.
        /// </summary>
        public static readonly AdvisorCheck DB_PAGE_VERIFY_OPTION = new AdvisorCheck()
            .SetName("Page Verification Option")
            .SetGuid(Guid.Parse("8AF5504E-5726-42CA-8ED5-304136D6001D"))
            .SetDescription("This check evaluates the page verification option configured for the database. The page verification option helps detect corruption by validating the integrity of data pages. Setting this option to CHECKSUM is recommended for the highest level of data integrity protection.")
            .SetAdvisorDocsPage("page-verification-option")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLBOOLEAN)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Page Verify Option", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-database-engine/database-consistency-checker-page-verify-option", "Microsoft Learn");

        /// <summary>
        /// SQLVERSION check type with STABILITY. Its tempdb counterpart shares the page key and
        /// category but uses SQLCONFIGURATION, so a grouping by check type separates them.
        /// </summary>
        public static readonly AdvisorCheck DB_COMPATIBILITY_LEVEL = new AdvisorCheck()
            .SetName("Compatibility Level")
            .SetGuid(Guid.Parse("32954B3E-28AA-436F-91B2-02B37460818B"))
            .SetDescription("This check reviews the compatibility level of the database. The compatibility level determines how certain database behaviors are implemented and can affect the performance and functionality of the database. Using a legacy compatibility level can prevent the database from taking advantage of newer SQL Server features and optimizations.")
            .SetAdvisorDocsPage("database-compatibility-level")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLVERSION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Compatibility Levels", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/view-or-change-the-compatibility-level-of-a-database", "Microsoft Learn");

        /// <summary>
        /// DATAINTEGRITY with INDEX_OPTIMISATION. The tempdb counterpart lists only
        /// ONWARDS_FROM_2008, so a filter for AzureDb returns this entry and not that one.
        /// </summary>
        public static readonly AdvisorCheck DB_DELAYED_DURABILITY = new AdvisorCheck()
            .SetName("Delayed Durability")
            .SetGuid(Guid.Parse("288A60B0-9C94-400C-A78F-23EE06425D94"))
            .SetDescription("This check evaluates the use of delayed durability in the database. Delayed durability can improve performance by reducing the frequency of transaction log flushes, but it increases the risk of data loss in the event of a crash. Ensuring the appropriate use of delayed durability is crucial for balancing performance and data integrity.")
            .SetAdvisorDocsPage("delayed-durability-level")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Delayed Durability", "https://learn.microsoft.com/en-us/sql/relational-databases/logs/control-durability-for-sql-server", "Microsoft Learn");

        /// <summary>
        /// Listed only for ONWARDS_FROM_2012. Because versions are matched exactly, it is not
        /// returned when filtering for ONWARDS_FROM_2008.
        /// </summary>
        public static readonly AdvisorCheck DB_DBCC_CHECKDB = new AdvisorCheck()
            .SetName("DBCC CHECKDB Last Run")
            .SetGuid(Guid.Parse("708A0AAF-5A1D-42FB-8302-418D8C27A61D"))
            .SetDescription("This check verifies when DBCC CHECKDB was last run on the database. Regular execution of DBCC CHECKDB is crucial for detecting and correcting database corruption issues. Ensuring that this command is run periodically helps maintain the integrity and reliability of the database.")
            .SetAdvisorDocsPage("dbcc-checkdb")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2012)
            .AddURL("DBCC CHECKDB", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-checkdb-transact-sql", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Look for DBCC CHECKDB being run in the last {} days", 1, 365, "AdviseDaysBackToLookForDBCCCHECKDB"));

        /// <summary>
        /// DATAINTEGRITY. Its link title matches DB_DBCC_CHECKDB's, but this entry has no parameter
        /// and lists ONWARDS_FROM_2008 rather than ONWARDS_FROM_2012, so the two are returned for
        /// different server types.
        /// </summary>
        public static readonly AdvisorCheck DB_DATA_PURITY = new AdvisorCheck()
            .SetName("Data Purity Checks")
            .SetGuid(Guid.Parse("07387F1D-8132-4A62-8F93-44D35892A6FA"))
            .SetDescription("This check verifies whether data purity checks are enabled in the database. Data purity checks help detect and correct invalid data values that can arise from hardware failures or software bugs. Enabling these checks ensures the integrity and consistency of the data.")
            .SetAdvisorDocsPage("data-purity")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("DBCC CHECKDB", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-checkdb-transact-sql", "Microsoft Learn");

        /// <summary>
        /// Check type MSSQLDATABASE, the same as INSTANCE_OLD_BACKUPS and
        /// DB_FULL_MODE_NO_RECENT_LOG_BACKUP. It lists only ONWARDS_FROM_2008, so an AzureDb filter
        /// does not return it.
        /// </summary>
        public static readonly AdvisorCheck DB_RECOVERY_MODEL = new AdvisorCheck()
            .SetName("Recovery Model")
            .SetGuid(Guid.Parse("000FBAD1-D213-4ADD-8DA5-E7E7CA52F91F"))
            .SetDescription("This check evaluates the recovery model configured for the database. The recovery model determines how transactions are logged, whether the transaction log requires (and allows) backing up, and what kinds of restore operations are available. Using the SIMPLE recovery model can limit the ability to recover data to a point in time.")
            .SetAdvisorDocsPage("database-recovery-model")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.MSSQLDATABASE)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("View or Change the Recovery Model of a Database", "https://learn.microsoft.com/en-us/sql/relational-databases/backup-restore/view-or-change-the-recovery-model-of-a-database", "Microsoft Learn");

        /// <summary>
        /// EXTENDED_EVENT check type with one integer parameter, passed 1 and 365 and a settings
        /// key. Unlike the other parameter labels here, this label contains no "{}" placeholder.
        /// </summary>
        public static readonly AdvisorCheck DB_AUTO_GROWTH_HAPPENING = new AdvisorCheck()
            .SetName("Autogrowth Occurrence")
            .SetGuid(Guid.Parse("25933C20-E392-4E2E-BD68-A743A8A331C4"))
            .SetDescription("This check monitors the occurrence of autogrowth events in the database. Frequent autogrowth events can indicate improper initial sizing and can lead to performance issues due to file fragmentation and the overhead associated with growing files during peak usage times.")
            .SetAdvisorDocsPage("autogrowth-occurring")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.EXTENDED_EVENT)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Monitor Autogrowth Events", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/view-and-configure-autogrowth-settings-for-a-database", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Days to scan for auto growth occurrences", 1, 365, "AdviseDaysBackToLookForAutoGrowth"));

        /// <summary>
        /// The only DATABASE-subject entry tagged HOUSEKEEPING, so
        /// FilterChecksForCategory(HOUSEKEEPING) restricted to database checks yields this one
        /// entry.
        /// </summary>
        public static readonly AdvisorCheck DB_EMPTY_FILE_GROUP = new AdvisorCheck()
            .SetName("Empty File Group(s)")
            .SetGuid(Guid.Parse("02368540-EA44-4CC7-A1A2-EE38BF50045F"))
            .SetDescription("This check identifies empty file groups in the database. Empty file groups can indicate unused or misconfigured storage structures, leading to inefficient use of disk space. Identifying and addressing these file groups helps maintain an organized and efficient database storage system.")
            .SetAdvisorDocsPage("unused-file-group")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage File Groups", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-filegroups-and-files", "Microsoft Learn");

        /// <summary>
        /// Lists ONWARDS_FROM_2016 and AzureDb. A filter for ONWARDS_FROM_2008 leaves it out, as it
        /// does INSTANCE_TRACEFLAG_QUERY_STORE.
        /// </summary>
        public static readonly AdvisorCheck DB_QUERY_STORE_CONFIG = new AdvisorCheck()
            .SetName("Query Store Settings")
            .SetGuid(Guid.Parse("F8BE0F55-3FA4-464D-AAB2-F980FAD8D24B"))
            .SetDescription("This check evaluates the configuration and status of Query Store in the database. Proper configuration of Query Store is essential for capturing and analyzing query performance data. Issues with Query Store settings can lead to incomplete data collection or performance overhead.")
            .SetAdvisorDocsPage("query-store-disabled-misconfigured-failed-or-close-to-failing")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2016)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Configure the Query Store", "https://learn.microsoft.com/en-us/sql/relational-databases/performance/monitoring-performance-by-using-the-query-store", "Microsoft Learn");

        /// <summary>
        /// This parameter counts minutes, not days. The values passed are 1 and 1440, and 1440
        /// minutes is one day.
        /// </summary>
        public static readonly AdvisorCheck DB_FULL_MODE_NO_RECENT_LOG_BACKUP = new AdvisorCheck()
            .SetName("Recent Transaction Log Backup")
            .SetGuid(Guid.Parse("DFEADEDD-910D-4702-971F-A4150D38A0CD"))
            .SetDescription("This check verifies if a transaction log backup has been performed recently on databases in FULL or BULK_LOGGED recovery model. Regular transaction log backups are crucial to manage the size of the transaction log and ensure point-in-time recovery. Lack of recent log backups can lead to excessive log growth and potential data loss.")
            .SetAdvisorDocsPage("no-recent-transaction-log-backup")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.MSSQLDATABASE)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Transaction Log Backups", "https://learn.microsoft.com/en-us/sql/relational-databases/backup-restore/transaction-log-backups-sql-server", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Look for transaction log backup in the last {} minutes", 1, 1440, "AdviseMinutesBackForTransactionLogBackup"));

        /// <summary>
        /// The last DATABASE-subject entry: PERFORMANCE with SQLCONFIGURATION, listed only for
        /// ONWARDS_FROM_2008, so an AzureDb filter does not return it.
        /// </summary>
        public static readonly AdvisorCheck DB_DATA_AND_LOG_FILE_ON_SAME_VOLUME = new AdvisorCheck()
            .SetName("Data and Log File Volumes")
            .SetGuid(Guid.Parse("BB66E1FF-E9D4-477B-A071-1457570A8372"))
            .SetDescription("This check verifies whether the database data files and log files are located on the same volume. Storing data and log files on separate volumes can improve performance by reducing I/O contention between transaction log writes and data file reads/writes.")
            .SetAdvisorDocsPage("data-and-log-files-on-same-volume")
            .SetSubject(AdviseSubject.DATABASE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Best Practices for Database Files", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-files-and-filegroups", "Microsoft Learn");

        /// <summary>
        /// The first of the TEMPDB-subject checks. SubjectDesc labels these "tempdb", in lower
        /// case.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_TRACEFLAG_1117 = new AdvisorCheck()
            .SetName("tempdb - Trace Flag 1117")
            .SetGuid(Guid.Parse("59EA96CA-E4C3-4E44-B34F-02B8B3705142"))
            .SetDescription("This check reviews the configuration of Trace Flag 1117, which affects the autogrowth behavior of filegroups in SQL Server.\n\nTrace Flag 1117: When a file in a filegroup meets the autogrow threshold, all files in the filegroup grow simultaneously. This behavior is enabled for all databases, not just tempdb, ensuring consistent growth across all files in a filegroup.")
            .SetAdvisorDocsPage("enable-tf1117-and-tf1118")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200BRecommendations to reduce allocation contention in SQL Server tempdb database", "https://learn.microsoft.com/en-US/troubleshoot/sql/database-engine/performance/recommendations-reduce-allocation-contention", "Microsoft Learn")
            .AddURL("\u200B\u200BSCM Services - Configure Server Startup Options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/scm-services-configure-server-startup-options", "Microsoft Learn")
            .AddURL("\u200BDBCC TRACEON - Trace Flags (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-traceon-trace-flags-transact-sql", "Microsoft Learn");

        /// <summary>
        /// Shares the docs page "enable-tf1117-and-tf1118" with TEMP_DB_TRACEFLAG_1117.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_TRACEFLAG_1118 = new AdvisorCheck()
            .SetName("tempdb - Trace Flag 1118")
            .SetGuid(Guid.Parse("FFD964F0-4034-4FDF-A1FD-40FFB05ECFC5"))
            .SetDescription("This check reviews the configuration of Trace Flag 1118, which aims to reduce contention on the SGAM (Shared Global Allocation Map) page in SQL Server.\n\nTrace Flag 1118: This flag reduces contention by allocating all eight pages from the same extent when creating new objects, minimizing the need to scan the SGAM page. This can significantly improve performance by reducing allocation contention, particularly in tempdb.")
            .SetAdvisorDocsPage("enable-tf1117-and-tf1118")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200BRecommendations to reduce allocation contention in SQL Server tempdb database", "https://learn.microsoft.com/en-US/troubleshoot/sql/database-engine/performance/recommendations-reduce-allocation-contention", "Microsoft Learn")
            .AddURL("\u200B\u200BSCM Services - Configure Server Startup Options", "https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/scm-services-configure-server-startup-options", "Microsoft Learn")
            .AddURL("\u200BDBCC TRACEON - Trace Flags (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/database-console-commands/dbcc-traceon-trace-flags-transact-sql", "Microsoft Learn");

        /// <summary>
        /// The only entry with the ACTIVE_WAIT check type. Its two link names begin with one and
        /// two invisible characters, so they will not equal their visible titles in a plain string
        /// comparison.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_CONTENTION = new AdvisorCheck()
            .SetName("tempdb - Contention")
            .SetGuid(Guid.Parse("04ABDA49-E9C3-4BB8-A04E-60899E214DD3"))
            .SetDescription("This check identifies tempdb contention, indicated by active queries in a wait state for tempdb resources. Contention in tempdb can lead to significant performance degradation as multiple queries compete for limited resources.")
            .SetAdvisorDocsPage("tempdb-contention")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.ACTIVE_WAIT)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200BRecommendations to reduce allocation contention in SQL Server tempdb database", "https://learn.microsoft.com/en-US/troubleshoot/sql/database-engine/performance/recommendations-reduce-allocation-contention", "Microsoft Learn")
            .AddURL("\u200B\u200Btempdb database", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/tempdb-database", "Microsoft Learn");

        /// <summary>
        /// The "Optimizing tempdb Performance" link is added twice, and since URLs is a list it
        /// will be listed twice.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_FILE_COUNT = new AdvisorCheck()
            .SetName("Insufficient Data Files for tempdb")
            .SetGuid(Guid.Parse("73147072-D62E-4F31-BCFA-68076C8347D5"))
            .SetDescription("This check evaluates the number of data files configured for tempdb. Having the optimum number of tempdb data files maximizes disk bandwidth and reduces tempdb contention. However, having too many data files can reduce overall performance.")
            .SetAdvisorDocsPage("tempdb-data-file-count")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Optimizing tempdb Performance", "https://learn.microsoft.com/en-us/previous-versions/sql/sql-server-2008-r2/ms175527(v=sql.105)", "Microsoft Learn")
            .AddURL("Capacity Planning for tempdb", "https://learn.microsoft.com/en-us/previous-versions/sql/sql-server-2008-r2/ms345368(v=sql.105)", "Microsoft Learn")
            .AddURL("Optimizing tempdb Performance", "https://learn.microsoft.com/en-us/previous-versions/sql/sql-server-2008-r2/ms175527(v=sql.105)", "Microsoft Learn")
            .AddURL("Correctly adding data files to tempdb", "https://www.sqlskills.com/blogs/paul/correctly-adding-data-files-tempdb/", "sqlskills.com");

        /// <summary>
        /// PERFORMANCE with SQLCONFIGURATION. Both link names begin with two invisible characters.
        /// The description's closing "Note" paragraph follows a \n\n break.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_ON_SHARED_DISK = new AdvisorCheck()
            .SetName("tempdb on Shared Disk")
            .SetGuid(Guid.Parse("67DB9F63-5D58-41B1-B1B7-30B002FE7532"))
            .SetDescription("This check evaluates whether one or more tempdb files are located on the same disk as other data files. If tempdb shares a disk with other data files, access to those files can impact tempdb performance.\n\nNote: Virtual disks may reside on the same physical disks, and opting for multiple small volumes in the cloud could result in fewer IOPS compared to a single large volume.")
            .SetAdvisorDocsPage("tempdb-on-shared-disk")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200B\u200BMove system databases", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/move-system-databases", "Microsoft Learn")
            .AddURL("\u200B\u200Btempdb database", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/tempdb-database", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE with SQLCONFIGURATION. Its second link has the same title as the tempdb link
        /// on TEMP_DB_CONTENTION and TEMP_DB_ON_SHARED_DISK, including the two leading invisible
        /// characters.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_COLLATION = new AdvisorCheck()
            .SetName("tempdb Collation")
            .SetGuid(Guid.Parse("E05328BC-B9E9-44C2-89FD-5339958593DF"))
            .SetDescription("This check verifies that the collation setting for tempdb matches the default collation for the SQL Server instance. Mismatched collation settings can lead to sorting and comparison issues in queries.")
            .SetAdvisorDocsPage("tempdb-collation")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("\u200B\u200Bmodel Database", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/model-database", "Microsoft Learn")
            .AddURL("\u200B\u200Btempdb database", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/tempdb-database", "Microsoft Learn");

        /// <summary>
        /// SQLSUPPORT with PERFORMANCE, while DB_OWNER_INVALID is INCIDENT.
        /// GetChecksForCategory(INCIDENT) therefore returns the database owner check but not this
        /// one.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_OWNER = new AdvisorCheck()
            .SetName("tempdb - Invalid Database Owner")
            .SetGuid(Guid.Parse("2EC0685F-B70C-4276-A062-095E9E27281C"))
            .SetDescription("This check verifies that tempdb is owned by 'sa' or a renamed 'sa' account. To avoid potential errors when running queries or performing maintenance tasks (e.g., rebuilding indexes), tempdb should have the appropriate ownership.")
            .SetAdvisorDocsPage("tempdb-owner")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLSUPPORT)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("ALTER AUTHORIZATION (Transact-SQL)", "https://learn.microsoft.com/en-us/sql/t-sql/statements/alter-authorization-transact-sql?view=sql-server-ver16", "Microsoft Learn");

        /// <summary>
        /// Its Name lacks the "tempdb - " prefix that most tempdb entries carry. In GetAllChecks it
        /// sorts right after DB_AUTO_CREATE_STATS ("Auto Create Statistics"), since that name is a
        /// prefix of this one, rather than among the tempdb names.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_AUTO_CREATE_STATS = new AdvisorCheck()
            .SetName("Auto Create Statistics Disabled")
            .SetGuid(Guid.Parse("3B1FE810-44DE-4C4B-A860-89B7FFD34B79"))
            .SetDescription("This check verifies whether 'Auto Create Statistics' is enabled on tempdb. The SQL Server Query Optimizer relies on accurate statistics about the distribution of values in columns to generate efficient query plans. Enabling this option allows the optimizer to automatically create these statistics, leading to better performance.")
            .SetAdvisorDocsPage("auto-update-or-auto-create-statistics-disabled")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Database Properties (Options Page)", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-properties-options-page", "Microsoft Learn");

        /// <summary>
        /// Likewise, "Auto Update Statistics Disabled" sorts directly after DB_AUTO_UPDATE_STATS.
        /// Only Subject and the version list (no AzureDb here) separate the two by their settings.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_AUTO_UPDATE_STATS = new AdvisorCheck()
            .SetName("Auto Update Statistics Disabled")
            .SetGuid(Guid.Parse("5F88CAED-8ADF-4113-AE4F-8DCB0A8190CF"))
            .SetDescription("This check verifies whether 'Auto Update Statistics' is enabled on tempdb. The SQL Server Query Optimizer relies on up-to-date statistics about the distribution of values in columns to generate efficient query plans. Enabling this option allows the optimizer to automatically update these statistics, leading to better performance.")
            .SetAdvisorDocsPage("auto-update-or-auto-create-statistics-disabled")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Database Properties (Options Page)", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/database-properties-options-page", "Microsoft Learn");

        /// <summary>
        /// DATAINTEGRITY, listed only for ONWARDS_FROM_2008, whereas the database variant also
        /// lists AzureDb. An AzureDb filter returns the database variant only.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_PAGE_VERIFY_OPTION = new AdvisorCheck()
            .SetName("tempdb - Page Verification Option")
            .SetGuid(Guid.Parse("180D7295-60D5-4CAE-8035-F95869A73E00"))
            .SetDescription("This check evaluates the page verification option configured for tempdb. The page verification option helps detect corruption by validating the integrity of data pages. Setting this option to CHECKSUM is recommended for the highest level of data integrity protection.")
            .SetAdvisorDocsPage("page-verification-option")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Page Verify Option", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-database-engine/database-consistency-checker-page-verify-option", "Microsoft Learn");

        /// <summary>
        /// STABILITY with SQLCONFIGURATION. GetChecksForCategory(STABILITY) returns it together
        /// with DB_COMPATIBILITY_LEVEL, ordered by name.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_COMPATIBILITY_LEVEL = new AdvisorCheck()
            .SetName("tempdb - Compatibility Level")
            .SetGuid(Guid.Parse("64E4E2B5-F31F-4A0D-9E5F-0376A302663E"))
            .SetDescription("This check reviews the compatibility level of tempdb. The compatibility level determines how certain database behaviors are implemented and can affect the performance and functionality of the database. Using a legacy compatibility level can prevent the database from taking advantage of newer SQL Server features and optimizations.")
            .SetAdvisorDocsPage("database-compatibility-level")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Compatibility Levels", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/view-or-change-the-compatibility-level-of-a-database", "Microsoft Learn");

        /// <summary>
        /// DATAINTEGRITY with SQLCONFIGURATION, where the database variant uses INDEX_OPTIMISATION.
        /// IsCategoryDataIntegrity is true for both.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_DELAYED_DURABILITY = new AdvisorCheck()
            .SetName("tempdb - Delayed Durability")
            .SetGuid(Guid.Parse("C410027F-F112-4DA6-8920-F5467121442A"))
            .SetDescription("This check evaluates the use of delayed durability in tempdb. Delayed durability can improve performance by reducing the frequency of transaction log flushes, but it increases the risk of data loss in the event of a crash. Ensuring the appropriate use of delayed durability is crucial for balancing performance and data integrity.")
            .SetAdvisorDocsPage("delayed-durability-level")
            .SetSubject(AdviseSubject.TEMPDB)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Delayed Durability", "https://learn.microsoft.com/en-us/sql/relational-databases/logs/control-durability-for-sql-server", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE with SQLCONFIGURATION, for ONWARDS_FROM_2008. Its single link title matches
        /// DB_LOG_FILE_COUNT's and is stored as a separate tuple.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_DATABASE_LOG_FILE_COUNT = new AdvisorCheck()
            .SetName("tempdb - Log File Configuration")
            .SetGuid(Guid.Parse("2B8F13A6-36E4-4A9C-AC1A-D0CCA6152292"))
            .SetDescription("This check evaluates the configuration of log files in tempdb. Proper log file configuration is crucial for database performance and stability. Having multiple log files can lead to inefficient log management and potential performance issues.")
            .SetAdvisorDocsPage("log-file-count")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Transaction Log Management", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-transaction-log-architecture-and-management-guide", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE. Its link title, "Manage File Growth for tempdb", differs from the database
        /// variant's "Manage File Growth", so comparing titles across the two does not find a
        /// match.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_DATABASE_FILE_AUTO_GROWTH = new AdvisorCheck()
            .SetName("tempdb - Autogrowth")
            .SetGuid(Guid.Parse("23CF3BED-6BA0-4BFF-8A8F-530CA9E1D696"))
            .SetDescription("This check evaluates the autogrowth settings for tempdb files. Properly configured autogrowth settings are crucial for maintaining tempdb performance and avoiding unexpected storage issues. Inappropriate autogrowth settings can lead to fragmentation and performance degradation.")
            .SetAdvisorDocsPage("database-file-autogrowth")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage File Growth for tempdb", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/manage-file-growth", "Microsoft Learn");

        /// <summary>
        /// STABILITY, so GetCategoryDesc shows it under "Reliability", while the database variant
        /// with the same check type is INCIDENT.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_DATABASE_FILE_FREE_SPACE = new AdvisorCheck()
            .SetName("tempdb - Data File Free Space")
            .SetGuid(Guid.Parse("EC7026C1-160D-4E03-89FF-6261BC719190"))
            .SetDescription("This check monitors the free space available in tempdb data files. Ensuring sufficient free space in tempdb is critical to prevent performance issues and potential disruptions. Running out of free space in tempdb can cause query failures and impact overall system stability.")
            .SetAdvisorDocsPage("database-file-free-space")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.SQLDATABASEFILEFREESPACE)
            .AddCategory(AdviseCategory.STABILITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Monitor Disk Usage for tempdb", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/disk-usage", "Microsoft Learn");

        /// <summary>
        /// The last TEMPDB-subject entry. It uses INDEX_OPTIMISATION, where its database
        /// counterpart uses SQLCONFIGURATION.
        /// </summary>
        public static readonly AdvisorCheck TEMP_DB_DATABASE_FILE_DIFFERENT_SIZES = new AdvisorCheck()
            .SetName("tempdb - Data File Size(s)")
            .SetGuid(Guid.Parse("7CD4C71F-1C10-4502-98C0-E4E7CE3A8EEF"))
            .SetDescription("This check evaluates the sizes of tempdb data files. Consistent data file sizes in tempdb are important for optimal performance and efficient disk space usage. Significant differences in data file sizes can lead to uneven workload distribution and potential performance issues.")
            .SetAdvisorDocsPage("database-files-of-differing-sizes")
            .SetSubject(AdviseSubject.TEMPDB)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddURL("Manage Data Files for tempdb", "https://learn.microsoft.com/en-us/sql/relational-databases/databases/manage-data-files", "Microsoft Learn");

        /// <summary>
        /// The first of the TABLE-subject checks. SubjectDesc labels these "Table".
        /// </summary>
        public static readonly AdvisorCheck TABLE_DUPLICATE_INDEXES = new AdvisorCheck()
            .SetName("Duplicate Indexes")
            .SetGuid(Guid.Parse("FAA282AC-5F89-4318-B40A-4B479F520631"))
            .SetDescription("This check identifies duplicate indexes on tables. Duplicate indexes can lead to unnecessary storage usage and maintenance overhead, and can negatively impact performance. Removing or consolidating duplicate indexes helps optimize query performance and reduce resource consumption.")
            .SetAdvisorDocsPage("duplicate-or-overlapping-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-index-design-guide", "Microsoft Learn");

        /// <summary>
        /// PERFORMANCE with INDEX_OPTIMISATION, listed for ONWARDS_FROM_2008 and AzureDb. Its page
        /// key "superseded-index" shares no wording with its Name.
        /// </summary>
        public static readonly AdvisorCheck TABLE_OVERLAPPING_INDEXES = new AdvisorCheck()
            .SetName("Overlapping Indexes")
            .SetGuid(Guid.Parse("7AD571C2-FE28-4583-A212-5BB5B291DE24"))
            .SetDescription("This check identifies overlapping indexes on tables. Overlapping indexes are indexes that have similar definitions but differ in key columns or included columns. These indexes can lead to unnecessary storage usage and maintenance overhead, and can negatively impact performance. Consolidating overlapping indexes helps optimize query performance and reduce resource consumption.")
            .SetAdvisorDocsPage("superseded-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-index-design-guide", "Microsoft Learn");

        /// <summary>
        /// HOUSEKEEPING is its only category, so FilterOutChecksForCategory(HOUSEKEEPING) drops it
        /// and keeps INSTANCE_INDEX_FILL_FACTOR, which is tagged PERFORMANCE.
        /// </summary>
        public static readonly AdvisorCheck TABLE_FILL_FACTOR = new AdvisorCheck()
            .SetName("Index Fill Factor")
            .SetGuid(Guid.Parse("D87E47B8-FF99-4960-B162-16B241CEF58E"))
            .SetDescription("This check evaluates the fill factor setting for indexes on tables. The fill factor determines the percentage of space on each leaf-level page to be filled with data, leaving the remainder as free space for future growth. Proper fill factor settings can improve query performance and reduce page splits, which helps maintain efficient index operations.")
            .SetAdvisorDocsPage("index-fill-factor-set")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Index Fill Factor", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/specify-fill-factor-for-an-index", "Microsoft Learn");

        /// <summary>
        /// Unlike most parameters here, this one passes 0 as its lower value.
        /// </summary>
        public static readonly AdvisorCheck TABLE_SUGGESTED_INDEX = new AdvisorCheck()
            .SetName("Missing Index")
            .SetGuid(Guid.Parse("D203126B-4FC2-4862-9BA9-A6A13AAAB83B"))
            .SetDescription("This check identifies missing indexes on tables. Missing indexes can lead to suboptimal query performance and increased resource usage. Addressing missing indexes can significantly improve query execution times and overall database performance.")
            .SetAdvisorDocsPage("suggested-index")
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .SetSubject(AdviseSubject.TABLE)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Missing Index Recommendations", "https://learn.microsoft.com/en-us/sql/relational-databases/performance/monitoring-performance-by-using-the-query-store", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Ignore suggested missing index with an impact of < {}", 0, Int32.MaxValue, "AdviseIndexMissingImpactCutoff"));

        /// <summary>
        /// PERFORMANCE with INDEX_OPTIMISATION, listing both ONWARDS_FROM_2008 and AzureDb, so
        /// FilterChecksForServerType returns it for either.
        /// </summary>
        public static readonly AdvisorCheck TABLE_NO_CLUSTERED_INDEX = new AdvisorCheck()
            .SetName("Clustered Index")
            .SetGuid(Guid.Parse("3A0EC1EC-6220-47B2-B790-9EE9A1FABCED"))
            .SetDescription("This check identifies tables without a clustered index. Clustered indexes are crucial for optimizing query performance, as they determine the physical order of data in the table. Without a clustered index, tables can experience slower data retrieval and higher maintenance costs.")
            .SetAdvisorDocsPage("no-clustered-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Clustered Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/clustered-indexes-guide", "Microsoft Learn");

        /// <summary>
        /// HOUSEKEEPING with page key "unused-empty-table". In GetChecksForCategory(HOUSEKEEPING)
        /// it comes last, after "Unnecessary Successful Backup Messages", because 'n' comes before
        /// 'u'.
        /// </summary>
        public static readonly AdvisorCheck TABLE_NOT_USED = new AdvisorCheck()
            .SetName("Unused Tables")
            .SetGuid(Guid.Parse("9AB0AA22-9159-4A30-95D5-DA0BF318E9F2"))
            .SetDescription("This check identifies unused tables in the database. Unused tables can consume storage space and contribute to maintenance overhead without providing any benefit. Identifying and removing or repurposing these tables can help optimize database storage and performance.")
            .SetAdvisorDocsPage("unused-empty-table")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Managing Database Tables", "https://learn.microsoft.com/en-us/sql/relational-databases/tables/tables-database-engine", "Microsoft Learn");

        /// <summary>
        /// Uses the double-valued parameter type, with 0 and 100 passed for a percentage.
        /// </summary>
        public static readonly AdvisorCheck TABLE_INDEX_NOT_USED = new AdvisorCheck()
            .SetName("Unused Indexes")
            .SetGuid(Guid.Parse("C9B29F22-642F-4423-BECE-2202F49CAFFA"))
            .SetDescription("This check identifies unused indexes on tables. Unused indexes can consume storage space and contribute to maintenance overhead without providing any benefit. Identifying and removing these indexes can help optimize database performance and reduce unnecessary resource consumption.")
            .SetAdvisorDocsPage("unused-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Managing Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/sql-server-index-design-guide", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterDouble("Flag indexes used in < {}% of total reads", 0, 100, "AdviseIndexUsagePercentCutoff"));

        /// <summary>
        /// Carries two parameters, a double percentage and an integer page count. They stay in this
        /// order in Parameters.
        /// </summary>
        public static readonly AdvisorCheck TABLE_FRAGMENTED_INDEX = new AdvisorCheck()
            .SetName("Fragmented Indexes")
            .SetGuid(Guid.Parse("E08140F9-90A1-4D62-8BF3-17EB87784AB8"))
            .SetDescription("This check identifies fragmented indexes on tables. Index fragmentation can lead to inefficient data retrieval and reduced query performance. Addressing fragmented indexes by reorganising or rebuilding them can help maintain optimal database performance.")
            .SetAdvisorDocsPage("fragmented-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Fragmented Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/reorganize-and-rebuild-indexes", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterDouble("Ignore fragmented indexes with < {}% fragmentation", 0, 100, "AdviseIndexFragmentationPercentCutoff"))
            .AddParameter(new AdviseOptionParameterInt("Ignore fragmented indexes on tables with < {} pages", 0, Int32.MaxValue, "AdviseIndexFragmentationPageCountCutoff"));

        /// <summary>
        /// PERFORMANCE with INDEX_OPTIMISATION and both versions. It has no parameter, so
        /// Parameters stays empty.
        /// </summary>
        public static readonly AdvisorCheck TABLE_POTENTIAL_UNIQUE_INDEX = new AdvisorCheck()
            .SetName("Potentially Unique Indexes")
            .SetGuid(Guid.Parse("62C97F3D-47C1-4040-9F3C-FA9511B44411"))
            .SetDescription("This check identifies indexes that could potentially be made unique. Unique indexes enforce uniqueness for the indexed columns, which can improve query performance and data integrity. Reviewing these indexes and making them unique where appropriate can optimize database performance.")
            .SetAdvisorDocsPage("potentially-unique-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Create Unique Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/create-unique-indexes", "Microsoft Learn");

        /// <summary>
        /// HOUSEKEEPING. GetChecksForCategory(HOUSEKEEPING) returns, in order, "Deprecated Column
        /// Types", "Empty File Group(s)", this entry, "Index Fill Factor", "Unnecessary Successful
        /// Backup Messages" and "Unused Tables". "Incorrectly" precedes "Index" because 'c' comes
        /// before 'd'.
        /// </summary>
        public static readonly AdvisorCheck TABLE_WRONGLY_NAMED_INDEX = new AdvisorCheck()
            .SetName("Incorrectly Named Indexes")
            .SetGuid(Guid.Parse("C7C53D56-BF0E-4AC1-B984-279CC7EC0D23"))
            .SetDescription("This check identifies indexes that are incorrectly named. Properly naming indexes according to a consistent naming convention helps with database maintenance and readability. Reviewing and renaming these indexes can improve database management and organization.")
            .SetAdvisorDocsPage("index-names")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Rename Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/rename-an-index", "Microsoft Learn");

        /// <summary>
        /// Uses SQLCONFIGURATION, unlike most TABLE-subject entries, which use INDEX_OPTIMISATION.
        /// The entry is PERFORMANCE with both versions.
        /// </summary>
        public static readonly AdvisorCheck TABLE_DISABLED_INDEX = new AdvisorCheck()
            .SetName("Disabled Indexes")
            .SetGuid(Guid.Parse("153E0BA9-25AC-4B42-BA3C-FAC841DF2883"))
            .SetDescription("This check identifies disabled indexes on tables. Disabled indexes do not contribute to query performance and can lead to maintenance overhead. Identifying and re-enabling or removing these indexes can help optimize database performance and reduce unnecessary resource consumption.")
            .SetAdvisorDocsPage("disabled-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Disabled Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/disable-indexes-and-constraints", "Microsoft Learn");

        /// <summary>
        /// Also SQLCONFIGURATION among the table entries. The entry is PERFORMANCE and lists
        /// AzureDb, so an AzureDb filter returns it.
        /// </summary>
        public static readonly AdvisorCheck TABLE_HYPOTHETICAL_INDEX = new AdvisorCheck()
            .SetName("Hypothetical Indexes")
            .SetGuid(Guid.Parse("162233F9-4084-4594-8345-15EE46844598"))
            .SetDescription("This check identifies hypothetical indexes on tables. Hypothetical indexes are used for analysis purposes and do not physically exist in the database. They can be created by certain performance tuning tools and should be reviewed to ensure they are not left in the database unintentionally, as they can cause confusion.")
            .SetAdvisorDocsPage("hypothetical-index")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.SQLCONFIGURATION)
            .AddCategory(AdviseCategory.PERFORMANCE)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Hypothetical Indexes", "https://learn.microsoft.com/en-us/sql/relational-databases/indexes/hypothetical-indexes", "Microsoft Learn");

        /// <summary>
        /// SQLVERSION check type with HOUSEKEEPING. "Deprecated Column Types" comes first in the
        /// HOUSEKEEPING name order.
        /// </summary>
        public static readonly AdvisorCheck TABLE_DEPRECATED_DATA_TYPES = new AdvisorCheck()
            .SetName("Deprecated Column Types")
            .SetGuid(Guid.Parse("BF170AFB-7E0D-4859-B9BE-ED5F9771AE2C"))
            .SetDescription("This check identifies columns that use deprecated data types. Deprecated data types are those that are no longer recommended for use and may be removed in future versions of SQL Server. Identifying and updating these data types helps ensure compatibility with future SQL Server versions and improves database maintainability.")
            .SetAdvisorDocsPage("deprecated-column-types")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.SQLVERSION)
            .AddCategory(AdviseCategory.HOUSEKEEPING)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Deprecated Data Types", "https://learn.microsoft.com/en-us/sql/t-sql/data-types/deprecated-data-types-in-sql-server", "Microsoft Learn");

        /// <summary>
        /// Passes 1 and 99 for a percentage, so unlike the other percentage parameters it does not
        /// include 0 or 100.
        /// </summary>
        public static readonly AdvisorCheck TABLE_IDENTITY_NEAR_MAX = new AdvisorCheck()
            .SetName("Identity Columns Near or Maximum")
            .SetGuid(Guid.Parse("42F51237-1A49-4933-956E-42C65941424F"))
            .SetDescription("This check identifies identity columns that are near or have reached their maximum value. Running out of values for an identity column can lead to application errors and data insertion failures. Monitoring and addressing identity column limits helps ensure continuous database operation.")
            .SetAdvisorDocsPage("identity-column-near-max")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.EXTENDED_EVENT)
            .AddCategory(AdviseCategory.INCIDENT)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Monitor Identity Columns", "https://learn.microsoft.com/en-us/sql/relational-databases/tables/identity-columns", "Microsoft Learn")
            .AddParameter(new AdviseOptionParameterInt("Warn for identity columns when they reach {}% full", 1, 99, "AdviseIdentityPercentWarning"));

        /// <summary>
        /// EXTENDED_EVENT with DATAINTEGRITY, for both ONWARDS_FROM_2008 and AzureDb.
        /// </summary>
        public static readonly AdvisorCheck TABLE_DISABLED_CHECK_CONSTRAINT = new AdvisorCheck()
            .SetName("Disabled Check Constraint")
            .SetGuid(Guid.Parse("9AF87672-6F59-4089-80ED-C5AC455EA575"))
            .SetDescription("This check identifies disabled check constraints on tables. Check constraints enforce domain integrity by limiting the values that can be entered into a column. Disabled check constraints can lead to invalid data being stored in the database. Ensuring that check constraints are enabled helps maintain data integrity.")
            .SetAdvisorDocsPage("disabled-check-constraint")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.EXTENDED_EVENT)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Check Constraints", "https://learn.microsoft.com/en-us/sql/relational-databases/tables/check-constraints", "Microsoft Learn");

        /// <summary>
        /// The last static initializer in the class, so it is the last instance added to the
        /// registry. Type initialization, and with it the full registry, completes only after this
        /// chain runs.
        /// </summary>
        public static readonly AdvisorCheck TABLE_DISABLED_FOREIGN_KEY = new AdvisorCheck()
            .SetName("Disabled Foreign Key")
            .SetGuid(Guid.Parse("940989AD-C226-454A-BFF2-EF58613CFCDD"))
            .SetDescription("This check identifies disabled foreign key constraints on tables. Foreign key constraints enforce referential integrity by ensuring that values in one table correspond to values in another table. Disabled foreign key constraints can lead to data inconsistency and integrity issues. Ensuring that foreign key constraints are enabled helps maintain data integrity.")
            .SetAdvisorDocsPage("disabled-foreign-key")
            .SetSubject(AdviseSubject.TABLE)
            .SetCheckType(CheckType.INDEX_OPTIMISATION)
            .AddCategory(AdviseCategory.DATAINTEGRITY)
            .AddVersion(ServerType.ONWARDS_FROM_2008)
            .AddVersion(ServerType.AzureDb)
            .AddURL("Manage Foreign Keys", "https://learn.microsoft.com/en-us/sql/relational-databases/tables/foreign-keys", "Microsoft Learn");
    }
}
