/*
 * One finding of a check against a database object: its severity, finding and suggestion texts,
 * title parameters, user-facing actions and a done status that callers can change later. The issue
 * title comes from the check's name, with its placeholders filled from the title parameters, and
 * is computed only once. Documentation links derive from the check's docs page. Actions, the
 * object references and the non-embedded link are left out of JSON serialization.
 */
using Alvavan.Shared.Models;
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Advisor.Core.Reporting
{
    public class AdviseReportItem
    {
        public enum DoneStatus
        {
            NotDone,
            Done,
            Ignored
        }

        /// <summary>
        /// AdviseReport.RemoveFindingsForCheck compares this with == to remove all findings of one
        /// check.
        /// </summary>
        public AdvisorCheck Check { get; }

        public List<string> Findings { get; } = new List<string>();

        public List<string> Suggestions { get; } = new List<string>();

        public AdviseSeverity Severity { get; }

        public string SuggestionSummary { get; }

        [JsonIgnore]
        public List<IAdviseReportAction> Actions { get; }

        [JsonIgnore]
        public IDatabaseObject DatabaseObject { get; }

        public List<string> TitleParameters { get; }

        private string? cachedIssueName;

        /// <summary>
        /// Set to NotDone by the constructor; only callers change it afterwards.
        /// </summary>
        public DoneStatus Status { get; set; }
        public DateTime? DtIgnoredSince { get; set; }

        /// <summary>
        /// This may be different to the DB object being advised. For example if advising for unused indexes on a table,
        /// this property is still the index. The showIndexSelected however may be the table
        /// 'Null' if nothing is explicitly selected
        /// </summary>
        [JsonIgnore]
        public IDatabaseObject? ObjectSelectedInView { get; set; }

        /// <summary>
        /// Actions are copied into a new list with null entries dropped. titleParameters is kept as
        /// given, and null findings or suggestions become empty lists. SuggestionSummary is always
        /// empty.
        /// </summary>
        public AdviseReportItem(IDatabaseObject databaseObject, AdvisorCheck Check, AdviseSeverity severity, List<IAdviseReportAction> actions, List<string> titleParameters, List<string> findings, List<string> suggestions)
        {
            DatabaseObject = databaseObject;
            this.Check = Check;
            Severity = severity;
            SuggestionSummary = "";
            Actions = new List<IAdviseReportAction>(actions);
            TitleParameters = titleParameters;
            Findings = findings ?? new List<string>();

            Suggestions = suggestions ?? new List<string>();

            // Deal with some issues when null are passed in
            Status = DoneStatus.NotDone;
            // The backwards walk keeps RemoveAt from skipping the element that follows a removed
            // null.
            for (int i = Actions.Count - 1; i >= 0; i--)
            {
                if (Actions[i] == null)
                {
                    Actions.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Replaces each {} in the check name, left to right, with the next title parameter, using
        /// an empty string once the parameters run out. Each double space is then turned into one
        /// and the result trimmed. Example: name 'Index {} on {} unused' with parameters ['IX_A']
        /// gives 'Index IX_A on  unused', then 'Index IX_A on unused'. The value is cached, so
        /// parameters changed after the first read are not reflected.
        /// </summary>
        public string IssueName
        {
            get
            {
                if (cachedIssueName == null)
                {
                    string name = Check.Name;

                    int strPos;
                    int paramPos = 0;
                    while ((strPos = name.IndexOf("{}")) > -1)
                    {
                        string part1 = name.Substring(0, strPos);
                        string part2 = name.Substring(strPos + 2);
                        string param;
                        if (paramPos < TitleParameters.Count)
                        {
                            param = TitleParameters[paramPos];
                        }
                        else
                        {
                            param = "";
                        }
                        name = part1 + param + part2;
                        paramPos++;
                    }
                    name = name.Replace("  ", " ");
                    this.cachedIssueName = name.Trim();
                }

                return cachedIssueName;
            }
        }

        /// <summary>
        /// Docs link with a -source suffix, or null when the check has no docs page; unlike
        /// NonEmbeddedUrl, it is serialized.
        /// </summary>
        public string? EmbeddedUrl
        {
            get
            {
                if (string.IsNullOrEmpty(Check.AdvisorDocsPage))
                {
                    return null;
                }
                return "https://docs.example/docs/" + Check.AdvisorDocsPage + "-source";
            }
        }

        [JsonIgnore]
        public string? NonEmbeddedUrl
        {
            get
            {
                if (string.IsNullOrEmpty(Check.AdvisorDocsPage))
                {
                    return null;
                }
                return "https://docs.example/docs/" + Check.AdvisorDocsPage;
            }
        }

        /// <summary>
        /// Passes ObjectSelectedInView, which may be null, to the object's GetDesc.
        /// </summary>
        public string ObjectDesc => DatabaseObject.GetDesc(ObjectSelectedInView);

        public string ObjectTypeDesc => DatabaseObject.GetTypeDesc();

        public string GetSeverityDesc()
        {
            return AdviseSeverityUtils.SeverityTypeDesc(Severity);
        }
    }

}
