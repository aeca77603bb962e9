/*
 * A user control that shows an animated circle and, on every resize, swaps in the largest of six
 * pre-sized images that fits the smaller content dimension. The image set by the designer is the
 * 128 version, and it stays in place until the first size change.
 */
using System;
using System.Windows.Forms;

namespace CommonUI.Components
{
    public partial class AfProgressSpinner : UserControl
    {
        public AfProgressSpinner()
        {
            InitializeComponent();
            SizeChanged += ProgressSpinner_SizeChanged;
        }

        private void ProgressSpinner_SizeChanged(object sender, EventArgs e)
        {
            // Padding is taken off each axis first. For example, a 150x100 control with padding 10
            // on every side leaves 130x80, the minimum is 80, and the 64 image is chosen.
            var containerSize = Size;
            var padding = Padding;
            var contentWidth = containerSize.Width - (padding.Left + padding.Right);
            var contentHeight = containerSize.Height - (padding.Top + padding.Bottom);
            var minDimension = Math.Min(contentWidth, contentHeight);

            if (minDimension >= 128)
            {
                pictureBox1.Image = Properties.Resources.animated_circle_128;
            }
            else if (minDimension >= 96)
            {
                pictureBox1.Image = Properties.Resources.animated_circle_96;
            }
            else if (minDimension >= 64)
            {
                pictureBox1.Image = Properties.Resources.animated_circle_64;
            }
            else if (minDimension >= 32)
            {
                pictureBox1.Image = Properties.Resources.animated_circle_32;
            }
            else if (minDimension >= 24)
            {
                pictureBox1.Image = Properties.Resources.animated_circle_24;
            }
            else
            {
                // Anything under 24 uses the 16 image. This includes a negative size, which occurs
                // when the padding is larger than the control.
                pictureBox1.Image = Properties.Resources.animated_circle_16;
            }
        }
    }
}
