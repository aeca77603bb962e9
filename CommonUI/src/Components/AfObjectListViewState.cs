/*
 * Holds a saved list-view layout: a version number, the view mode, the sort column and order,
 * whether groups are shown, and per-aspect column settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CommonUI.Components
{
    public class AfObjectListViewState
    {
        public int VersionNumber { get; set; } = 1;

        /// <summary>
        /// Maps an aspect name to a bool and two ints; each instance starts with an empty map.
        /// </summary>
        public Dictionary<string, Tuple<bool, int, int>> HmVisibleIndexWidthByAspect { get; set; } =
            new Dictionary<string, Tuple<bool, int, int>>();

        public View CurrentView { get; set; }
        public string SortColumnAspectName { get; set; }
        public bool IsShowingGroups { get; set; }
        public SortOrder LastSortOrder { get; set; }
    }
}
