/*
 * A split container that can hold its splitter at a fraction of its size. Once ProportionalSplit
 * is set, each resize reapplies the ratio and each splitter move recomputes it from the new
 * distance. Nothing happens while the ratio is unset or either panel is collapsed, and applying
 * the ratio is also skipped while a panel is fixed.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Krypton.Toolkit;

namespace CommonUI.Components
{
    public class AfSplitPane : KryptonSplitContainer
    {
        private double? _proportionalSplit;

        public AfSplitPane()
        {
            SizeChanged += (_, _) => ApplyProportionalSplit();
            SplitterMoved += (_, _) => RecalculateProportionalSplit();
        }

        [Category("Layout")]
        [Description("Proportional splitter position (0.0 to 1.0). Maintained during resize.")]
        [DefaultValue(null)]
        public double? ProportionalSplit
        {
            get => _proportionalSplit;
            set
            {
                _proportionalSplit = value;
                // A new ratio takes effect at once, not at the next resize.
                ApplyProportionalSplit();
            }
        }

        private void RecalculateProportionalSplit()
        {
            if (!_proportionalSplit.HasValue || Panel1Collapsed || Panel2Collapsed)
            {
                return;
            }

            // Horizontal orientation stacks the panels top and bottom, so height is the dimension
            // being split.
            var availableSize = Orientation == Orientation.Horizontal
                ? Height
                : Width;

            if (availableSize > 0)
            {
                // For example, a splitter distance of 300 in a width of 1000 stores 0.3.
                _proportionalSplit = (double)SplitterDistance / availableSize;
            }
        }

        private void ApplyProportionalSplit()
        {
            if (!_proportionalSplit.HasValue || Panel1Collapsed || Panel2Collapsed || FixedPanel != FixedPanel.None)
            {
                return;
            }

            var ratio = _proportionalSplit.Value;
            var availableSize = Orientation == Orientation.Horizontal
                ? Height
                : Width;

            // The cast truncates the value, which is then clamped to respect both panels' minimum
            // sizes. For example, width 800 and ratio 0.25 give 200; with Panel2MinSize 25 and
            // SplitterWidth 4, the largest allowed value is 771.
            var newDistance = (int)(availableSize * ratio);
            newDistance = Math.Max(newDistance, Panel1MinSize);
            newDistance = Math.Min(newDistance, availableSize - Panel2MinSize - SplitterWidth);

            // A result outside the available size, such as when the size is 0, is not applied.
            if (newDistance > 0 && newDistance < availableSize)
            {
                SplitterDistance = newDistance;
                // Setting SplitterDistance can run the recalculation from the truncated distance.
                // Restoring the exact ratio here keeps it from drifting over repeated resizes.
                _proportionalSplit = ratio;
            }
        }
    }
}
