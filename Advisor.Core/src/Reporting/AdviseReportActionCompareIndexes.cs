/*
 * Report action that opens a comparison dialog for a set of indexes and their titles, labelled
 * Compare Indexes unless other text is given. It supplies no SQL for file output.
 */
using Alvavan.Shared.Estate.Resources;
using Index = Alvavan.Shared.Estate.Resources.Index;
using Alvavan.Shared.Logging;
using System.Collections.Generic;

namespace Advisor.Core.Reporting
{
    public class AdviseReportActionCompareIndexes : IAdviseReportAction
    {
        private IDialogManager DialogManager { get; }
        private readonly string text;
        private readonly List<Index> indexes;
        private readonly List<string> titles;

        public AdviseReportActionCompareIndexes(Index[] indexesArr, string[] titlesArr, IDialogManager dialogManager)
            : this("Compare Indexes", indexesArr, titlesArr, dialogManager)
        {
        }

        /// <summary>
        /// The array overloads copy the elements into fresh lists, so later changes to the arrays
        /// do not reach the dialog.
        /// </summary>
        public AdviseReportActionCompareIndexes(string text, Index[] indexesArr, string[] titlesArr, IDialogManager dialogManager)
        {
            this.text = text;
            indexes = new List<Index>();
            titles = new List<string>();
            this.DialogManager = dialogManager;

            indexes.AddRange(indexesArr);
            titles.AddRange(titlesArr);
        }

        public AdviseReportActionCompareIndexes(List<Index> indexes, List<string> titles, IDialogManager dialogManager)
            : this("Compare Indexes", indexes, titles, dialogManager)
        {
        }

        /// <summary>
        /// The list overloads keep the caller's own lists, so changes made to them before
        /// PerformAction show up in the dialog.
        /// </summary>
        public AdviseReportActionCompareIndexes(string text, List<Index> indexes, List<string> titles, IDialogManager dialogManager)
        {
            this.text = text;
            this.indexes = indexes;
            this.titles = titles;
            this.DialogManager = dialogManager;
        }

        public string GetName()
        {
            return text;
        }

        public void PerformAction()
        {
            DialogManager.ShowCompareDialog(text, indexes, titles);
        }

        public string? GetSqlForFile()
        {
            return null;
        }
    }
}
