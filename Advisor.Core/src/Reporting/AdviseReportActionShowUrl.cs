/*
 * Report action that opens a link through the operating system shell under the given display name;
 * it has no SQL for file output.
 */
using Alvavan.Shared.Utility;

namespace Advisor.Core.Reporting
{
    public class AdviseReportActionShowUrl : IAdviseReportAction
    {
        private string url;
        private string name;

        public AdviseReportActionShowUrl(string url, string name)
        {
            this.url = url;
            this.name = name;
        }

        public string GetName()
        {
            return name;
        }

        public string? GetSqlForFile()
        {
            return null;
        }

        public void PerformAction()
        {
            ProcessUtil.StartUsingShell(url);
        }
    }

}
