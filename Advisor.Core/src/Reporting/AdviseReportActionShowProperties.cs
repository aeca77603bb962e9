/*
 * Report action that opens the properties dialog for one database object. Its name is the object's
 * type description followed by Properties, and it supplies no SQL for file output.
 */
using Alvavan.Shared.Models;

namespace Advisor.Core.Reporting
{
    public class AdviseReportActionShowProperties : IAdviseReportAction
    {
        private IDialogManager DialogManager { get; }

        private IDatabaseObject obj;

        public AdviseReportActionShowProperties(IDatabaseObject obj, IDialogManager dialogManager)
        {
            this.obj = obj;
            this.DialogManager = dialogManager;
        }

        public string GetName()
        {
            return obj.GetTypeDesc() + " Properties";
        }

        public string? GetSqlForFile()
        {
            return null;
        }

        public void PerformAction()
        {
            DialogManager.ShowPropertiesDialog(obj);
        }
    }
}
