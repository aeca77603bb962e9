/*
 * A unit of advisor work that names itself and its database, then runs against a connection, using
 * a background worker and the report.
 */
using System.ComponentModel;
using Advisor.Core.Reporting;
using Advisor.Core.SettingManager;
using Alvavan.Shared.Sql;

namespace Advisor.Core.Runner;

public interface IAdviseRunnerTask
{
    string GetNameDesc();
    string GetDatabaseName();
    string PerformTask(ConnectionState connection, BackgroundWorker worker, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager);
}
