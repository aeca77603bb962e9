/*
 * Fluent builder for report items. The check and subject come either from the constructor or from
 * WithCheck and WithSubject, and a severity must be chosen with WithSeverity or one of its
 * shorthands. Texts, title parameters and actions accumulate in the order added. Build checks the
 * required parts and creates the item.
 */
using Alvavan.Shared.Models;
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using System;
using System.Collections.Generic;

namespace Advisor.Core.Reporting
{
    public class AdviseReportItemBuilder
    {
        private AdvisorCheck? check;
        private List<string> findings = new List<string>();
        private List<string> suggestions = new List<string>();
        private IDatabaseObject? subject;
        /// <summary>
        /// Nullable so Build can tell that no severity was chosen; the last severity call wins.
        /// </summary>
        private AdviseSeverity? severity;
        private List<IAdviseReportAction> actions;
        private List<string> titleParameters;

        public AdviseReportItemBuilder(AdvisorCheck check, IDatabaseObject subject)
        {
            this.check = check;
            this.subject = subject;

            this.actions = new List<IAdviseReportAction>();
            this.titleParameters = new List<string>();
        }

        /// <summary>
        /// Leaves check and subject null, so WithCheck and WithSubject must be called before Build.
        /// </summary>
        public AdviseReportItemBuilder()
        {
            this.actions = new List<IAdviseReportAction>();
            this.titleParameters = new List<string>();
        }

        public AdviseReportItemBuilder WithCheck(AdvisorCheck? check)
        {
            this.check = check;
            return this;
        }

        public AdviseReportItemBuilder WithSubject(IDatabaseObject? subject)
        {
            this.subject = subject;
            return this;
        }

        public AdviseReportItemBuilder WithSeverity(AdviseSeverity severity)
        {
            this.severity = severity;
            return this;
        }

        public AdviseReportItemBuilder IsHighSeverity()
        {
            return WithSeverity(AdviseSeverity.High);
        }

        public AdviseReportItemBuilder IsMediumSeverity()
        {
            return WithSeverity(AdviseSeverity.Medium);
        }

        public AdviseReportItemBuilder IsLowSeverity()
        {
            return WithSeverity(AdviseSeverity.Low);
        }

        public AdviseReportItemBuilder IsInfo()
        {
            return WithSeverity(AdviseSeverity.Info);
        }

        public AdviseReportItemBuilder IsPass()
        {
            return WithSeverity(AdviseSeverity.Pass);
        }

        public AdviseReportItemBuilder IsError()
        {
            return WithSeverity(AdviseSeverity.Error);
        }

        public AdviseReportItemBuilder IsNotChecked()
        {
            return WithSeverity(AdviseSeverity.NotChecked);
        }

        public AdviseReportItemBuilder WithAction(IAdviseReportAction action)
        {
            actions.Add(action);
            return this;
        }

        /// <summary>
        /// AdviseReportItem.IssueName uses these to fill the {} placeholders of the check name, in
        /// the order they are added.
        /// </summary>
        public AdviseReportItemBuilder WithTitleParameter(string titleParameter)
        {
            titleParameters.Add(titleParameter);
            return this;
        }

        public AdviseReportItemBuilder WithFinding(string finding)
        {
            findings.Add(finding);
            return this;
        }

        public AdviseReportItemBuilder WithSuggestion(string suggestion)
        {
            suggestions.Add(suggestion);
            return this;
        }

        /// <summary>
        /// Throws when the check, subject or severity is missing, testing them in that order. The
        /// item receives these same findings, suggestions and title parameter lists, so adding to
        /// the builder after Build also changes the built item. Only the actions are copied.
        /// </summary>
        public AdviseReportItem Build()
        {
            if (check == null)
            {
                throw new Exception("Null check");
            }

            if (subject == null)
            {
                throw new Exception("Null subject for " + check);
            }

            if (severity == null)
            {
                throw new Exception("Null severity for " + check);
            }

            if (findings == null)
            {
                throw new Exception("No findings for " + check);
            }

            return new AdviseReportItem(subject, check, severity.Value, actions, titleParameters, findings, suggestions);
        }
    }
}
