/*
 * Holds one row of a cross-server comparison grid: text describing the object, sub-object and
 * property being compared, plus one cell per server. CompareAndSortCells is the entry point. It
 * puts the cells in the order of the given server columns, using null where a server has no cell,
 * and clears the flags from any earlier pass. It then picks a check from the column rule and marks
 * cells Bad, Warning or NotApplicable, with tooltips. The result is a new row that holds the same
 * cell objects, so the flags also show through the original row, and HasDifference reads them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Compare.Core;
using Compare.Core.Models;

namespace Compare.Core.Models
{
    public class ComparisonResultRow
    {
        /// <summary>
        /// Read only by ComparisonName and copied as is onto the row that CompareAndSortCells
        /// returns.
        /// </summary>
        public Comparison Comparison { get; set; }

        public ComparisonColumnRule ColumnRule { get; set; }

        public string ObjectDesc { get; set; }

        public string SubObjectDesc { get; set; }

        public string PropertyDesc { get; set; }

        /// <summary>
        /// No comparison step reads this flag. CompareAndSortCells copies it onto the row it
        /// returns, so a hidden row stays hidden after re-comparison.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// The property is get-only, but the list itself can be changed. On a row built by
        /// CompareAndSortCells it follows server-column order and may hold null entries.
        /// </summary>
        public List<ComparisonResultCell> Cells { get; }

        /// <summary>
        /// The parameter name subOjectDesc is kept as written. All values are stored exactly as
        /// passed, with no checks for null.
        /// </summary>
        public ComparisonResultRow(Comparison comparison, ComparisonColumnRule columnRule, string objectDesc, string subOjectDesc, string propertyDesc, List<ComparisonResultCell> cells)
        {
            Comparison = comparison;
            ColumnRule = columnRule;
            ObjectDesc = objectDesc;
            SubObjectDesc = subOjectDesc;
            PropertyDesc = propertyDesc;
            // The caller's list is kept by reference, not copied, so Add and any outside change to
            // that list affect this row.
            Cells = cells;
        }

        /// <summary>
        /// Dereferences Comparison directly, so a row built with a null comparison throws
        /// NullReferenceException here.
        /// </summary>
        public string ComparisonName()
        {
            return Comparison.Name;
        }

        /// <summary>
        /// Appends to the shared list and runs no comparison. A cell added after
        /// CompareAndSortCells keeps its old flags until the next pass.
        /// </summary>
        public void Add(ComparisonResultCell cell)
        {
            Cells.Add(cell);
        }

        /// <summary>
        /// Sorts first, then runs exactly one check family chosen from ColumnRule.Rule, then fills
        /// empty tooltips with the rule's rationale. The row can be compared again, because sorting
        /// clears Warning, Bad and Tooltip on every matched cell before the checks run. An unknown
        /// rule type throws before any tooltip is set and before any row is returned.
        /// </summary>
        public ComparisonResultRow CompareAndSortCells(List<ComparisonSnapshotServerWrapper> serverColumns)
        {
            // The result has exactly serverColumns.Count entries, in column order, so an index
            // into it matches a server column index.
            List<ComparisonResultCell> sortedCells = SortCells(serverColumns);

            // No rule, NormalCompare and PercentageCompare all take the baseline path.
            // CompareCellValues then looks at the rule again to decide between text comparison and
            // numeric comparison.
            if (ColumnRule == null || ColumnRule.Rule == ColumnRuleType.NormalCompare || ColumnRule.Rule == ColumnRuleType.PercentageCompare)
            {
                CompareAgainstOtherServer(sortedCells);
            }
            else if (ColumnRule.Rule != ColumnRuleType.NoCompare)
            {
                // Reached for every rule except the baseline rules and NoCompare. NoCompare sets
                // no flags, but its cells still get the rationale tooltip below.
                if (ColumnRule.Rule == ColumnRuleType.Unique)
                {
                    CompareForUnique(sortedCells);
                }
                else if (ColumnRule.Rule == ColumnRuleType.EqualsValue || ColumnRule.Rule == ColumnRuleType.GreaterThanValue ||
                         ColumnRule.Rule == ColumnRuleType.LessThanValue || ColumnRule.Rule == ColumnRuleType.NotEqualsValue ||
                         ColumnRule.Rule == ColumnRuleType.BetweenValue || ColumnRule.Rule == ColumnRuleType.NotBetweenValue)
                {
                    // Each of the six rule types here tests every cell on its own against numbers
                    // taken from the rule's parameters, not against other servers.
                    CompareAgainstValue(sortedCells);
                }
                else if (ColumnRule.Rule == ColumnRuleType.EqualsOtherColumn || ColumnRule.Rule == ColumnRuleType.ToleranceOtherColumn)
                {
                    // These two rules compare a cell with another column of the source row behind
                    // that same cell, so each server is checked only against itself.
                    CompareAgainstOtherColumn(sortedCells);
                }
                else
                {
                    // Any rule type not listed above ends up here, so a new ColumnRuleType member
                    // needs its own branch in this chain.
                    throw new Exception("Unhandled column rule " + ColumnRule.Rule);
                }
            }

            // If there is a column comparison rule, assign its rationale as the tooltip.
            // Avoid this if the cell has a tooltip already (due to an error).
            if (ColumnRule != null)
            {
                // Runs after the checks, so a tooltip already set by a check (an error message or
                // a NotApplicable reason) is kept. Null placeholder cells are skipped.
                foreach (ComparisonResultCell cell in sortedCells)
                {
                    if (cell != null && cell.Tooltip == null)
                    {
                        cell.Tooltip = ColumnRule.Rationale;
                    }
                }
            }

            // A fresh row is returned, but its cells are the same objects as in this row's list.
            // This row keeps its original order, including any cells that matched no server
            // column.
            return new ComparisonResultRow(Comparison, ColumnRule, ObjectDesc, SubObjectDesc, PropertyDesc, sortedCells)
            {
                Hidden = this.Hidden,
            };
        }

        /// <summary>
        /// For each cell, parses its value and the value of the column named in Parameters[0] from
        /// the cell's own Row. It then checks equality or a percentage tolerance, set by
        /// Parameters[1]. Failures to read or parse mark the cell Bad with a reason. A value that
        /// is present but does not meet the rule gets Warning.
        /// </summary>
        private void CompareAgainstOtherColumn(List<ComparisonResultCell> sortedCells)
        {
            // Read once, before the loop. ToleranceOtherColumn also needs Parameters[1], which is
            // read inside the loop.
            string relativeColumnKey = ColumnRule.Parameters[0];
            foreach (ComparisonResultCell cell in sortedCells)
            {
                if (IsNotApplicableToCompare(cell))
                {
                    continue;
                }

                // Checked before conversion. The null test comes first so that a missing value
                // gets its own tooltip instead of the "expects a number" message.
                if (cell.Value == null)
                {
                    cell.Tooltip = "Comparison rule expects a non-null value";
                    cell.Bad = true;
                    continue;
                }

                double mainValue;
                try
                {
                    mainValue = Convert.ToDouble(cell.Value);
                }
                catch (FormatException)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a number";
                    continue;
                }

                // Find the cell with the relative column.
                string stringValue = null;
                // getValue fills stringValue through the ref argument. If it leaves stringValue
                // null, the cell is marked Bad and names the column.
                cell.Row.getValue(relativeColumnKey, ref stringValue);
                if (stringValue == null)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a non-null value in column " + relativeColumnKey;
                    continue;
                }

                double relativeValue;
                try
                {
                    relativeValue = Convert.ToDouble(stringValue);
                }
                catch (FormatException)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a number in column " + relativeColumnKey;
                    continue;
                }

                // This is an exact double comparison of the parsed values, so "1.0" and "1" both
                // parse to 1 and are treated as equal.
                if (ColumnRule.Rule == ColumnRuleType.EqualsOtherColumn)
                {
                    if (mainValue != relativeValue)
                    {
                        cell.Warning = true;
                        cell.Tooltip = "Not equal to " + relativeColumnKey + " (" + relativeValue + ")";
                    }
                }
                else if (ColumnRule.Rule == ColumnRuleType.ToleranceOtherColumn)
                {
                    double tolerance = Convert.ToDouble(ColumnRule.Parameters[1]);
                    // The bounds are a percentage of the other column's value. For example, a
                    // relative value of 50 with tolerance 10 gives 45 to 55, so 56 gets a Warning
                    // and 55 does not.
                    double lowBound = relativeValue * (100 - tolerance) / 100;
                    double upperBound = relativeValue * (100 + tolerance) / 100;
                    if (mainValue < lowBound || mainValue > upperBound)
                    {
                        cell.Warning = true;
                        cell.Tooltip = "Not within " + tolerance + "% of " + relativeColumnKey + " (" + relativeValue + ")";
                    }
                }
                else
                {
                    // Not reachable through CompareAndSortCells, which only routes the two column
                    // rules here.
                    throw new Exception("Unhandlded column rule " + ColumnRule.Rule);
                }
            }
        }

        /// <summary>
        /// Decides whether a cell should be left out of a check, and may change the cell. A null
        /// placeholder returns true with no change. Missing result sets, missing columns and
        /// missing read-only availability groups set NotApplicable.
        /// </summary>
        private static bool IsNotApplicableToCompare(ComparisonResultCell cell)
        {
            if (cell == null)
            {
                return true;
            }
            if (cell.NullType == NullType.MISSING_RESULT_SET || cell.NullType == NullType.MISSING_COLUMN)
            {
                cell.NotApplicable = true;
                return true;
            }
            else if (cell.NullType == NullType.MISSING_READ_ONLY_AVAILABILITY_GROUP)
            {
                cell.NotApplicable = true;
                // Copies the cell's Error into the tooltip. When Error is not null, that text is
                // kept and the rule's rationale is not applied to this cell.
                cell.Tooltip = cell.Error;
                return true;
            }
            // All other NullType values go on to the check, so each caller handles a null Value
            // itself.
            return false;
        }

        /// <summary>
        /// Parses each cell and tests it against one or two fixed numbers from the rule's
        /// parameters. A cell that fails the test gets Warning and no tooltip, so the rationale
        /// fills it in later. A cell whose value is null or not a number gets Bad with a reason.
        /// </summary>
        private void CompareAgainstValue(List<ComparisonResultCell> sortedCells)
        {
            foreach (ComparisonResultCell cell in sortedCells)
            {
                if (IsNotApplicableToCompare(cell))
                {
                    continue;
                }

                if (cell.Value == null)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a non-null value";
                    continue;
                }

                double doubleValue;
                try
                {
                    doubleValue = Convert.ToDouble(cell.Value);
                }
                catch (FormatException)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a number";
                    continue;
                }

                bool passes = false;

                // This is parsed once per cell inside the loop. A parameter that is not a number
                // throws FormatException out of the method, because only the cell conversion above
                // is caught.
                double convertedValue = Convert.ToDouble(ColumnRule.Parameters[0]);
                if (ColumnRule.Rule == ColumnRuleType.EqualsValue)
                {
                    passes = doubleValue == convertedValue;
                }
                else if (ColumnRule.Rule == ColumnRuleType.GreaterThanValue)
                {
                    passes = doubleValue > convertedValue;
                }
                else if (ColumnRule.Rule == ColumnRuleType.LessThanValue)
                {
                    passes = doubleValue < convertedValue;
                }
                else if (ColumnRule.Rule == ColumnRuleType.NotEqualsValue)
                {
                    passes = doubleValue != convertedValue;
                }
                else if (ColumnRule.Rule == ColumnRuleType.BetweenValue)
                {
                    double convertedValue2 = Convert.ToDouble(ColumnRule.Parameters[1]);
                    // Both bounds are inclusive. With parameters "10" and "20", the values 10, 15
                    // and 20 pass and 25 gets a Warning.
                    passes = doubleValue >= convertedValue && doubleValue <= convertedValue2;
                }
                else if (ColumnRule.Rule == ColumnRuleType.NotBetweenValue)
                {
                    double convertedValue2 = Convert.ToDouble(ColumnRule.Parameters[1]);
                    // Both bounds are excluded. With parameters "10" and "20", the values 10 and
                    // 20 get a Warning, while 9 and 21 pass.
                    passes = doubleValue < convertedValue || doubleValue > convertedValue2;
                }
                else
                {
                    throw new Exception("Unexpected column rule type " + ColumnRule.Rule);
                }

                // A failed value test gives Warning rather than Bad. Bad is used for values this
                // check cannot test at all.
                if (!passes)
                {
                    cell.Warning = true;
                }
            }
        }

        /// <summary>
        /// Builds a new list in the order of serverColumns. For each wrapper it scans Cells for the
        /// first cell whose DataServerWrapper equals that wrapper. The cost is columns times cells.
        /// </summary>
        private List<ComparisonResultCell> SortCells(List<ComparisonSnapshotServerWrapper> serverColumns)
        {
            List<ComparisonResultCell> sortedCells = new List<ComparisonResultCell>();

            // Sort the cells into the same order as the server columns.
            foreach (ComparisonSnapshotServerWrapper wrapper in serverColumns)
            {
                ComparisonResultCell cell = null;
                foreach (ComparisonResultCell c in Cells)
                {
                    // This relies on DataServerWrapper.Equals. The first match wins, and a cell
                    // that matches no wrapper is left out of the sorted result.
                    if (c.DataServerWrapper.Equals(wrapper))
                    {
                        cell = c;
                        // While we're here, reset flags in case we're running again on the same comparison.
                        cell.Warning = false;
                        // Only Warning, Bad and Tooltip are cleared here. Cells that matched no
                        // column keep their flags.
                        cell.Bad = false;
                        cell.Tooltip = null;
                        break;
                    }
                }
                // The null placeholder keeps positions aligned with the columns. Every check skips
                // it through IsNotApplicableToCompare or an explicit null test.
                sortedCells.Add(cell); // Add a null cell for missing values.
            }
            return sortedCells;
        }

        /// <summary>
        /// Flags a cell Bad when a cell to its left has the same snapshot and the same value,
        /// compared case-insensitively. The first occurrence of a value is never flagged. Null
        /// values never count as duplicates.
        /// </summary>
        private void CompareForUnique(List<ComparisonResultCell> sortedCells)
        {
            for (int i = 0; i < sortedCells.Count; i++)
            {
                ComparisonResultCell cell = sortedCells[i];
                if (IsNotApplicableToCompare(cell))
                {
                    continue;
                }

                string value = cell.Value;
                // Only cells whose DataServerWrapper.Data is equal to this one under == are
                // compared with each other. Cells from different snapshots can hold the same value
                // without being flagged.
                ComparisonSnapshot snapshot = cell.DataServerWrapper.Data;

                // For each cell to the left.
                for (int j = 0; j < i; j++)
                {
                    ComparisonResultCell cell2 = sortedCells[j];

                    // For example, values "A", "b", "a" in the same snapshot: only the third cell
                    // is marked Bad, because it matches the first one with case ignored. Scanning
                    // stops at the first match.
                    if (cell2 != null && snapshot == cell2.DataServerWrapper.Data && value != null && cell2.Value != null && (value.Equals(cell2.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        cell.Bad = true;
                        cell.Tooltip = "Value should be unique amongst servers";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first non-null cell in column order as the baseline and compares every later
        /// cell with it. The baseline cell itself is never checked or flagged by this method.
        /// </summary>
        private void CompareAgainstOtherServer(List<ComparisonResultCell> sortedCells)
        {
            // Compare all cells against each other, not just with cells from a previous column which are on a different server.
            ComparisonResultCell compareAgainst = null;
            foreach (ComparisonResultCell cell in sortedCells)
            {
                // Leading null placeholders are assigned here and then replaced. For example, with
                // [null, A, B, C], A becomes the baseline and both B and C are compared with A.
                if (compareAgainst == null)
                {
                    compareAgainst = cell;
                }
                else
                {
                    CompareCellValues(compareAgainst, cell);
                }
            }
        }

        /// <summary>
        /// Only the cell is marked, never the baseline. A difference in whether a value is present,
        /// or in the null type, gives Bad. A text or numeric difference gives Warning. Numbers that
        /// cannot be parsed give Bad with a tooltip.
        /// </summary>
        private void CompareCellValues(ComparisonResultCell compareAgainst, ComparisonResultCell cell)
        {
            if (IsNotApplicableToCompare(cell))
            {
                return;
            }

            string value = cell.Value;
            string compareAgainstValue = compareAgainst.Value;

            // One value present and the other absent counts as Bad with no tooltip of its own, so
            // the rationale tooltip can fill it when a rule exists.
            if (value == null && compareAgainstValue != null || value != null && compareAgainstValue == null)
            {
                cell.Bad = true;
                return;
            }

            NullType nullType = cell.NullType;
            NullType compareAgainstNullType = compareAgainst.NullType;


            // When both values are null, the cell is Bad only if the two null types differ, for
            // example one missing column against one missing result set.
            if (value == null && compareAgainstValue == null)
            {
                if (nullType != compareAgainstNullType)
                {
                    cell.Bad = true;
                }
                return;
            }
            else if (ColumnRule == null || ColumnRule.Rule == ColumnRuleType.NormalCompare)
            {
                // The first test ignores case. Only text that differs here goes on to the
                // server-name replacement step.
                if (value.Equals(compareAgainstValue, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                //
                // We want to ignore the server name when comparing text as it's constant variable data.
                // Note we don't want to do this in all cases, e.g. if we're comparing database
                // permissions with another server then we want them to be the same even if the source
                // and target servers are confusingly named (source had "PROD_SRV1" and target had "PROD_SRV2").
                //
                string server1Name = cell.DataServerWrapper.Server.Alias;
                // Aliases are taken from each cell's own server. If either alias is null, the
                // replacement step is skipped and any difference gives a Warning.
                string server2Name = compareAgainst.DataServerWrapper.Server.Alias;
                if (server1Name != null && server2Name != null)
                {
                    const string TOKEN = "<SERVER_NAME>";
                    // For example, with aliases PROD_SRV1 and PROD_SRV2, "owner PROD_SRV1" and
                    // "owner PROD_SRV2" both become "owner <SERVER_NAME>" and match. Replace
                    // matches the alias with case respected, and the check below is also
                    // case-sensitive.
                    value = value.Replace(server1Name, TOKEN);
                    compareAgainstValue = compareAgainstValue.Replace(server2Name, TOKEN);
                    if (value.Equals(compareAgainstValue, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                cell.Warning = true;
            }
            else if (ColumnRule.Rule == ColumnRuleType.PercentageCompare)
            {
                double doubleValue;
                double doubleCompareAgainstValue;

                try
                {
                    // Reads both cells' Value again instead of the local copies. Neither can be
                    // null here, because the null cases returned above.
                    doubleValue = Convert.ToDouble(cell.Value);
                    doubleCompareAgainstValue = Convert.ToDouble(compareAgainst.Value);
                }
                catch (FormatException)
                {
                    cell.Bad = true;
                    cell.Tooltip = "Comparison rule expects a number";
                    return;
                }

                // The bounds come from the baseline value. For example, a baseline of 200 with a
                // percentage of 10 gives 180 to 220, so 230 gets a Warning and 180 does not.
                double percentage = Convert.ToDouble(ColumnRule.Parameters[0]);
                double lowBound = doubleCompareAgainstValue * (100 - percentage) / 100;
                double upperBound = doubleCompareAgainstValue * (100 + percentage) / 100;
                if (doubleValue < lowBound || doubleValue > upperBound)
                {
                    cell.Warning = true;
                }
            }
            else
            {
                // Reached only when a rule of another type is passed in. The dispatch in
                // CompareAndSortCells sends only the two baseline rule types here.
                throw new Exception("Unexpected column rule type " + ColumnRule.Rule);
            }
        }

        /// <summary>
        /// Scans this row's own Cells, so it should be called on the row returned by
        /// CompareAndSortCells to reflect the latest flags. Returns at the first cell found.
        /// </summary>
        public bool HasDifference()
        {
            foreach (ComparisonResultCell cell in Cells)
            {
                if (cell.Bad || cell.Warning)
                {
                    // A Bad or Warning cell that is also Suppressed does not count as a
                    // difference. NotApplicable on its own never counts.
                    if (!cell.Suppressed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each ValueAt property returns the cell at its fixed index in Cells. The List indexer
        /// throws ArgumentOutOfRangeException when the row has fewer cells than that index needs.
        /// </summary>
        public ComparisonResultCell ValueAt0 { get { return Cells[0]; } }
        public ComparisonResultCell ValueAt1 { get { return Cells[1]; } }
        public ComparisonResultCell ValueAt2 { get { return Cells[2]; } }
        public ComparisonResultCell ValueAt3 { get { return Cells[3]; } }
        public ComparisonResultCell ValueAt4 { get { return Cells[4]; } }
        public ComparisonResultCell ValueAt5 { get { return Cells[5]; } }
        public ComparisonResultCell ValueAt6 { get { return Cells[6]; } }
        public ComparisonResultCell ValueAt7 { get { return Cells[7]; } }
        public ComparisonResultCell ValueAt8 { get { return Cells[8]; } }
        public ComparisonResultCell ValueAt9 { get { return Cells[9]; } }
        public ComparisonResultCell ValueAt10 { get { return Cells[10]; } }
        public ComparisonResultCell ValueAt11 { get { return Cells[11]; } }
        public ComparisonResultCell ValueAt12 { get { return Cells[12]; } }
        public ComparisonResultCell ValueAt13 { get { return Cells[13]; } }
        public ComparisonResultCell ValueAt14 { get { return Cells[14]; } }
        public ComparisonResultCell ValueAt15 { get { return Cells[15]; } }
        public ComparisonResultCell ValueAt16 { get { return Cells[16]; } }
        public ComparisonResultCell ValueAt17 { get { return Cells[17]; } }
        public ComparisonResultCell ValueAt18 { get { return Cells[18]; } }
        public ComparisonResultCell ValueAt19 { get { return Cells[19]; } }
        public ComparisonResultCell ValueAt20 { get { return Cells[20]; } }
        public ComparisonResultCell ValueAt21 { get { return Cells[21]; } }
        public ComparisonResultCell ValueAt22 { get { return Cells[22]; } }
        public ComparisonResultCell ValueAt23 { get { return Cells[23]; } }
        public ComparisonResultCell ValueAt24 { get { return Cells[24]; } }
        public ComparisonResultCell ValueAt25 { get { return Cells[25]; } }
        public ComparisonResultCell ValueAt26 { get { return Cells[26]; } }
        public ComparisonResultCell ValueAt27 { get { return Cells[27]; } }
        public ComparisonResultCell ValueAt28 { get { return Cells[28]; } }
        public ComparisonResultCell ValueAt29 { get { return Cells[29]; } }
        public ComparisonResultCell ValueAt30 { get { return Cells[30]; } }
        public ComparisonResultCell ValueAt31 { get { return Cells[31]; } }
        public ComparisonResultCell ValueAt32 { get { return Cells[32]; } }
        public ComparisonResultCell ValueAt33 { get { return Cells[33]; } }
        public ComparisonResultCell ValueAt34 { get { return Cells[34]; } }
        public ComparisonResultCell ValueAt35 { get { return Cells[35]; } }
        public ComparisonResultCell ValueAt36 { get { return Cells[36]; } }
        public ComparisonResultCell ValueAt37 { get { return Cells[37]; } }
        public ComparisonResultCell ValueAt38 { get { return Cells[38]; } }
        public ComparisonResultCell ValueAt39 { get { return Cells[39]; } }
        public ComparisonResultCell ValueAt40 { get { return Cells[40]; } }
        public ComparisonResultCell ValueAt41 { get { return Cells[41]; } }
        public ComparisonResultCell ValueAt42 { get { return Cells[42]; } }
        public ComparisonResultCell ValueAt43 { get { return Cells[43]; } }
        public ComparisonResultCell ValueAt44 { get { return Cells[44]; } }
        public ComparisonResultCell ValueAt45 { get { return Cells[45]; } }
        public ComparisonResultCell ValueAt46 { get { return Cells[46]; } }
        public ComparisonResultCell ValueAt47 { get { return Cells[47]; } }
        public ComparisonResultCell ValueAt48 { get { return Cells[48]; } }
        public ComparisonResultCell ValueAt49 { get { return Cells[49]; } }
        public ComparisonResultCell ValueAt50 { get { return Cells[50]; } }
        public ComparisonResultCell ValueAt51 { get { return Cells[51]; } }
        public ComparisonResultCell ValueAt52 { get { return Cells[52]; } }
        public ComparisonResultCell ValueAt53 { get { return Cells[53]; } }
        public ComparisonResultCell ValueAt54 { get { return Cells[54]; } }
        public ComparisonResultCell ValueAt55 { get { return Cells[55]; } }
        public ComparisonResultCell ValueAt56 { get { return Cells[56]; } }
        public ComparisonResultCell ValueAt57 { get { return Cells[57]; } }
        public ComparisonResultCell ValueAt58 { get { return Cells[58]; } }
        public ComparisonResultCell ValueAt59 { get { return Cells[59]; } }
        public ComparisonResultCell ValueAt60 { get { return Cells[60]; } }
        public ComparisonResultCell ValueAt61 { get { return Cells[61]; } }
        public ComparisonResultCell ValueAt62 { get { return Cells[62]; } }
        public ComparisonResultCell ValueAt63 { get { return Cells[63]; } }
        public ComparisonResultCell ValueAt64 { get { return Cells[64]; } }
        public ComparisonResultCell ValueAt65 { get { return Cells[65]; } }
        public ComparisonResultCell ValueAt66 { get { return Cells[66]; } }
        public ComparisonResultCell ValueAt67 { get { return Cells[67]; } }
        public ComparisonResultCell ValueAt68 { get { return Cells[68]; } }
        public ComparisonResultCell ValueAt69 { get { return Cells[69]; } }
        public ComparisonResultCell ValueAt70 { get { return Cells[70]; } }
        public ComparisonResultCell ValueAt71 { get { return Cells[71]; } }
        public ComparisonResultCell ValueAt72 { get { return Cells[72]; } }
        public ComparisonResultCell ValueAt73 { get { return Cells[73]; } }
        public ComparisonResultCell ValueAt74 { get { return Cells[74]; } }
        public ComparisonResultCell ValueAt75 { get { return Cells[75]; } }
        public ComparisonResultCell ValueAt76 { get { return Cells[76]; } }
        public ComparisonResultCell ValueAt77 { get { return Cells[77]; } }
        public ComparisonResultCell ValueAt78 { get { return Cells[78]; } }
        public ComparisonResultCell ValueAt79 { get { return Cells[79]; } }
        public ComparisonResultCell ValueAt80 { get { return Cells[80]; } }
        public ComparisonResultCell ValueAt81 { get { return Cells[81]; } }
        public ComparisonResultCell ValueAt82 { get { return Cells[82]; } }
        public ComparisonResultCell ValueAt83 { get { return Cells[83]; } }
        public ComparisonResultCell ValueAt84 { get { return Cells[84]; } }
        public ComparisonResultCell ValueAt85 { get { return Cells[85]; } }
        public ComparisonResultCell ValueAt86 { get { return Cells[86]; } }
        public ComparisonResultCell ValueAt87 { get { return Cells[87]; } }
        public ComparisonResultCell ValueAt88 { get { return Cells[88]; } }
        public ComparisonResultCell ValueAt89 { get { return Cells[89]; } }
        public ComparisonResultCell ValueAt90 { get { return Cells[90]; } }
        public ComparisonResultCell ValueAt91 { get { return Cells[91]; } }
        public ComparisonResultCell ValueAt92 { get { return Cells[92]; } }
        public ComparisonResultCell ValueAt93 { get { return Cells[93]; } }
        public ComparisonResultCell ValueAt94 { get { return Cells[94]; } }
        public ComparisonResultCell ValueAt95 { get { return Cells[95]; } }
        public ComparisonResultCell ValueAt96 { get { return Cells[96]; } }
        public ComparisonResultCell ValueAt97 { get { return Cells[97]; } }
        public ComparisonResultCell ValueAt98 { get { return Cells[98]; } }
        public ComparisonResultCell ValueAt99 { get { return Cells[99]; } }
        public ComparisonResultCell ValueAt100 { get { return Cells[100]; } }
        public ComparisonResultCell ValueAt101 { get { return Cells[101]; } }
        public ComparisonResultCell ValueAt102 { get { return Cells[102]; } }
        public ComparisonResultCell ValueAt103 { get { return Cells[103]; } }
        public ComparisonResultCell ValueAt104 { get { return Cells[104]; } }
        public ComparisonResultCell ValueAt105 { get { return Cells[105]; } }
        public ComparisonResultCell ValueAt106 { get { return Cells[106]; } }
        public ComparisonResultCell ValueAt107 { get { return Cells[107]; } }
        public ComparisonResultCell ValueAt108 { get { return Cells[108]; } }
        public ComparisonResultCell ValueAt109 { get { return Cells[109]; } }
        public ComparisonResultCell ValueAt110 { get { return Cells[110]; } }
        public ComparisonResultCell ValueAt111 { get { return Cells[111]; } }
        public ComparisonResultCell ValueAt112 { get { return Cells[112]; } }
        public ComparisonResultCell ValueAt113 { get { return Cells[113]; } }
        public ComparisonResultCell ValueAt114 { get { return Cells[114]; } }
        public ComparisonResultCell ValueAt115 { get { return Cells[115]; } }
        public ComparisonResultCell ValueAt116 { get { return Cells[116]; } }
        public ComparisonResultCell ValueAt117 { get { return Cells[117]; } }
        public ComparisonResultCell ValueAt118 { get { return Cells[118]; } }
        public ComparisonResultCell ValueAt119 { get { return Cells[119]; } }
        public ComparisonResultCell ValueAt120 { get { return Cells[120]; } }
        public ComparisonResultCell ValueAt121 { get { return Cells[121]; } }
        public ComparisonResultCell ValueAt122 { get { return Cells[122]; } }
        public ComparisonResultCell ValueAt123 { get { return Cells[123]; } }
        public ComparisonResultCell ValueAt124 { get { return Cells[124]; } }
        public ComparisonResultCell ValueAt125 { get { return Cells[125]; } }
        public ComparisonResultCell ValueAt126 { get { return Cells[126]; } }
        public ComparisonResultCell ValueAt127 { get { return Cells[127]; } }
        public ComparisonResultCell ValueAt128 { get { return Cells[128]; } }
        public ComparisonResultCell ValueAt129 { get { return Cells[129]; } }
        public ComparisonResultCell ValueAt130 { get { return Cells[130]; } }
        public ComparisonResultCell ValueAt131 { get { return Cells[131]; } }
        public ComparisonResultCell ValueAt132 { get { return Cells[132]; } }
        public ComparisonResultCell ValueAt133 { get { return Cells[133]; } }
        public ComparisonResultCell ValueAt134 { get { return Cells[134]; } }
        public ComparisonResultCell ValueAt135 { get { return Cells[135]; } }
        public ComparisonResultCell ValueAt136 { get { return Cells[136]; } }
        public ComparisonResultCell ValueAt137 { get { return Cells[137]; } }
        public ComparisonResultCell ValueAt138 { get { return Cells[138]; } }
        public ComparisonResultCell ValueAt139 { get { return Cells[139]; } }
        public ComparisonResultCell ValueAt140 { get { return Cells[140]; } }
        public ComparisonResultCell ValueAt141 { get { return Cells[141]; } }
        public ComparisonResultCell ValueAt142 { get { return Cells[142]; } }
        public ComparisonResultCell ValueAt143 { get { return Cells[143]; } }
        public ComparisonResultCell ValueAt144 { get { return Cells[144]; } }
        public ComparisonResultCell ValueAt145 { get { return Cells[145]; } }
        public ComparisonResultCell ValueAt146 { get { return Cells[146]; } }
        public ComparisonResultCell ValueAt147 { get { return Cells[147]; } }
        public ComparisonResultCell ValueAt148 { get { return Cells[148]; } }
        public ComparisonResultCell ValueAt149 { get { return Cells[149]; } }
        public ComparisonResultCell ValueAt150 { get { return Cells[150]; } }
        public ComparisonResultCell ValueAt151 { get { return Cells[151]; } }
        public ComparisonResultCell ValueAt152 { get { return Cells[152]; } }
        public ComparisonResultCell ValueAt153 { get { return Cells[153]; } }
        public ComparisonResultCell ValueAt154 { get { return Cells[154]; } }
        public ComparisonResultCell ValueAt155 { get { return Cells[155]; } }
        public ComparisonResultCell ValueAt156 { get { return Cells[156]; } }
        public ComparisonResultCell ValueAt157 { get { return Cells[157]; } }
        public ComparisonResultCell ValueAt158 { get { return Cells[158]; } }
        public ComparisonResultCell ValueAt159 { get { return Cells[159]; } }
        public ComparisonResultCell ValueAt160 { get { return Cells[160]; } }
        public ComparisonResultCell ValueAt161 { get { return Cells[161]; } }
        public ComparisonResultCell ValueAt162 { get { return Cells[162]; } }
        public ComparisonResultCell ValueAt163 { get { return Cells[163]; } }
        public ComparisonResultCell ValueAt164 { get { return Cells[164]; } }
        public ComparisonResultCell ValueAt165 { get { return Cells[165]; } }
        public ComparisonResultCell ValueAt166 { get { return Cells[166]; } }
        public ComparisonResultCell ValueAt167 { get { return Cells[167]; } }
        public ComparisonResultCell ValueAt168 { get { return Cells[168]; } }
        public ComparisonResultCell ValueAt169 { get { return Cells[169]; } }
        public ComparisonResultCell ValueAt170 { get { return Cells[170]; } }
        public ComparisonResultCell ValueAt171 { get { return Cells[171]; } }
        public ComparisonResultCell ValueAt172 { get { return Cells[172]; } }
        public ComparisonResultCell ValueAt173 { get { return Cells[173]; } }
        public ComparisonResultCell ValueAt174 { get { return Cells[174]; } }
        public ComparisonResultCell ValueAt175 { get { return Cells[175]; } }
        public ComparisonResultCell ValueAt176 { get { return Cells[176]; } }
        public ComparisonResultCell ValueAt177 { get { return Cells[177]; } }
        public ComparisonResultCell ValueAt178 { get { return Cells[178]; } }
        public ComparisonResultCell ValueAt179 { get { return Cells[179]; } }
        public ComparisonResultCell ValueAt180 { get { return Cells[180]; } }
        public ComparisonResultCell ValueAt181 { get { return Cells[181]; } }
        public ComparisonResultCell ValueAt182 { get { return Cells[182]; } }
        public ComparisonResultCell ValueAt183 { get { return Cells[183]; } }
        public ComparisonResultCell ValueAt184 { get { return Cells[184]; } }
        public ComparisonResultCell ValueAt185 { get { return Cells[185]; } }
        public ComparisonResultCell ValueAt186 { get { return Cells[186]; } }
        public ComparisonResultCell ValueAt187 { get { return Cells[187]; } }
        public ComparisonResultCell ValueAt188 { get { return Cells[188]; } }
        public ComparisonResultCell ValueAt189 { get { return Cells[189]; } }
        public ComparisonResultCell ValueAt190 { get { return Cells[190]; } }
        public ComparisonResultCell ValueAt191 { get { return Cells[191]; } }
        public ComparisonResultCell ValueAt192 { get { return Cells[192]; } }
        public ComparisonResultCell ValueAt193 { get { return Cells[193]; } }
        public ComparisonResultCell ValueAt194 { get { return Cells[194]; } }
        public ComparisonResultCell ValueAt195 { get { return Cells[195]; } }
        public ComparisonResultCell ValueAt196 { get { return Cells[196]; } }
        public ComparisonResultCell ValueAt197 { get { return Cells[197]; } }
        public ComparisonResultCell ValueAt198 { get { return Cells[198]; } }
        /// <summary>
        /// This is the last fixed accessor. Indices 0 to 199 are covered, and cells past index 199
        /// have no named property.
        /// </summary>
        public ComparisonResultCell ValueAt199 { get { return Cells[199]; } }
    }
}
