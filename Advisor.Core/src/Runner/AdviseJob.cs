/*
 * Holds the set of checks chosen for one advise run, plus optional database and table filters and
 * per-parameter values that checks can read. The constructor loads every check, keeps those that
 * fit the server's type, then drops housekeeping checks. The category constructor narrows that
 * result further. The runner calls the Is* methods to decide which kinds of task to build. Server
 * must be assigned before GetAllPossibleChecks runs, because that method reads its ServerType.
 */
using Advisor.Core.Check;
using Advisor.Core.Options;
using Alvavan.Shared.Estate.Resources;

namespace Advisor.Core.Runner;
public class AdviseJob
{
    public HashSet<AdvisorCheck> Checks { get; set; }

    private Dictionary<IAdviseOptionParameter, object> CheckParameterValues { get; }

    /// <summary>
    /// A null set means every database on the instance qualifies when the runner builds database
    /// and table tasks.
    /// </summary>
    public HashSet<string> SpecificDatabases { get; set; }

    /// <summary>
    /// Maps a database name to a set of schema-qualified table names. When the map is null, every
    /// table qualifies. When it is non-null, a database with no key gets no table tasks.
    /// </summary>
    public Dictionary<string, HashSet<string>> SpecificTables { get; set; }

    private Server Server { get;}

    public bool AbortOnError { get;}

    public AdviseJob(Server server, bool abortOnError)
    {
        Server = server;

        AbortOnError = abortOnError;

        CheckParameterValues = [];

        Checks = GetAllPossibleChecks();
        Checks = AdvisorCheck.FilterOutChecksForCategory(Checks, AdvisorProperties.AdviseCategory.HOUSEKEEPING);
    }

    public AdviseJob(Server server, bool abortOnError, AdvisorProperties.AdviseCategory category) : this(server, abortOnError)
    {
        Checks = AdvisorCheck.FilterChecksForCategory(Checks, category);
    }

    public HashSet<AdvisorCheck> GetAllPossibleChecks()
    {
        HashSet<AdvisorCheck> allChecks = [.. AdvisorCheck.GetAllChecks()];

        ServerType serverType = Server.ServerType;

        return AdvisorCheck.FilterChecksForServerType(allChecks, serverType);
    }

    /// <summary>
    /// The result follows the enumeration order of the HashSet, which defines no order.
    /// </summary>
    public List<AdvisorCheck> GetSteps(AdvisorProperties.AdviseSubject subject)
    {
        List<AdvisorCheck> checks = [];

        foreach (AdvisorCheck check in Checks)
        {
            if (check.Subject == subject)
            {
                checks.Add(check);
            }
        }

        return checks;
    }

    public bool HasStep(AdvisorCheck step)
    {
        return Checks.Contains(step);
    }

    public bool IsAdviseInstance()
    {
        foreach (AdvisorCheck check in Checks)
        {
            if (check.Subject == AdvisorProperties.AdviseSubject.INSTANCE)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsAdviseTempdb()
    {
        foreach (AdvisorCheck check in Checks)
        {
            if (check.Subject == AdvisorProperties.AdviseSubject.TEMPDB)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsAdviseDatabases()
    {
        foreach (AdvisorCheck check in Checks)
        {
            if (check.Subject == AdvisorProperties.AdviseSubject.DATABASE)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsAdviseTables()
    {
        foreach (AdvisorCheck check in Checks)
        {
            if (check.Subject == AdvisorProperties.AdviseSubject.TABLE)
            {
                return true;
            }
        }

        return false;
    }

    public object GetParameterValue(IAdviseOptionParameter parameter)
    {
        // An absent parameter and one stored with a null value both come back as null.
        if (!CheckParameterValues.TryGetValue(parameter, out object value))
        {
            return null;
        }

        return value;
    }

    public void SetParameterValue(IAdviseOptionParameter parameter, object value)
    {
        // Removing first lets a repeated call overwrite the value, where Dictionary.Add alone
        // would throw on a duplicate key.
        _ = CheckParameterValues.Remove(parameter);
        CheckParameterValues.Add(parameter, value);
    }

    public bool IsEmpty()
    {
        return Checks.Count == 0;
    }

    /// <summary>
    /// A check can list several categories; a match on any one of them counts.
    /// </summary>
    internal bool HasCategory(AdvisorProperties.AdviseCategory category)
    {
        foreach (AdvisorCheck check in Checks)
        {
            if (check.Categories.Contains(category))
            {
                return true;
            }
        }

        return false;
    }
}
