/*
 * Report action that holds a SQL script. Performing it shows the script in the SQL dialog, titled
 * with the action description and bound to the server the object returns at that moment. The same
 * script is what it returns for writing to a file.
 */
using Alvavan.Shared.Models;

namespace Advisor.Core.Reporting
{
    public class AdviseReportActionShowSql : IAdviseReportAction
    {
        private IServerObject ServerObject { get; }
        private IDialogManager DialogManager { get; }
        private string ActionDesc { get; }
        public string Script { get; }

        public AdviseReportActionShowSql(IServerObject serverObject, string actionDesc, string script, IDialogManager dialogManager)
        {
            ServerObject = serverObject;
            ActionDesc = actionDesc;
            Script = script;
            DialogManager = dialogManager;
        }

        public string GetName()
        {
            return ActionDesc;
        }

        public void PerformAction()
        {
            DialogManager.ShowSqlDialog(Script, ActionDesc, ServerObject.GetServer());
        }

        public string? GetSqlForFile()
        {
            return Script;
        }
    }
}
