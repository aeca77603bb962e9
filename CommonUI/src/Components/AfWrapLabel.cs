using Krypton.Toolkit;
using System.ComponentModel;

namespace CommonUI.Components
{
    /// <summary>
    /// Label with word-wrap support and tab order locked out.
    /// This wrapper hides <c>TabIndex</c> from browsable / editor-browsable contexts
    /// and designer serialization, and forces the value to always return -1.
    /// </summary>
    public class AfWrapLabel : KryptonWrapLabel
    {
        public AfWrapLabel() : base() { }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new int TabIndex
        {
            // The getter always returns -1 and the setter discards every value, so code using this
            // type cannot give the label a tab position.
            get => -1;
            set { }
        }
    }
}
