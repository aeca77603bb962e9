/*
 * A transparent panel whose protected DoubleBuffered flag is republished as a public property, so
 * the designer lists it and writes its value.
 */
using System.Windows.Forms;
using System.ComponentModel;

namespace CommonUI.Components
{
    public class AfPanel : Panel
    {
        public AfPanel()
        {
            _ = BackColor = System.Drawing.Color.Transparent;
        }

        [Browsable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool DoubleBuffered
        {
            get => base.DoubleBuffered;
            set => base.DoubleBuffered = value;
        }
    }
}
