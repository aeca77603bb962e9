/*
 * Asks for one line of text under a caller-given label and title and returns it, or null on
 * cancel. ShowTextDialog fills the controls, sizes the form to fit the label, then reads back text
 * that FormClosing has already trimmed and checked.
 */
using System;
using System.Windows.Forms;
using CommonUI.Components;

namespace Common
{
    public partial class TextDialog : AfDialog
    {
        public TextDialog()
        {
            InitializeComponent();

            AcceptButton = aaButtonOk1;
            CancelButton = aaButtonCancel1;
        }

        public static string ShowTextDialog(string label, string title)
        {
            return ShowTextDialog(label, title, "");
        }

        public static string ShowTextDialog(string label, string title, string defaultText)
        {
            using ( var t = new TextDialog() )
            {
                t.aaLabel1.Text = label;
                t.Text = title;
                t.aaTextBox1.Text = defaultText;

                // Runs after the label text is set, because the layout is based on the label's
                // preferred width.
                t.WorkOutSize();

                if (t.ShowDialog() == DialogResult.OK)
                {
                    return t.aaTextBox1.Text;
                }
            }

            return null;
        }

        private void WorkOutSize()
        {
            var size = aaLabel1.PreferredSize;
            aaLabel1.Size = size;
            // For a label 33 wide: x = 43, the box starts at 53 and is at least 260 wide, so the
            // form becomes 43 + 260 + 40 = 343.
            var x = size.Width + 10;

            aaTextBox1.Left = x + 10;

            var w1 = aaTextBox1.PreferredSize.Width;
            var w2 = 260;
            aaTextBox1.Width = Math.Max(w1, w2);

            var w = x + aaTextBox1.Width + 40;
            Width = w;
        }

        private void TextDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                errorProvider1.Clear();

                var t = aaTextBox1.Text;

                // Writing the trimmed text back means the caller receives it trimmed and
                // whitespace-only input counts as empty.
                aaTextBox1.Text = t.Trim();

                if (aaTextBox1.Text.Length == 0)
                {
                    errorProvider1.SetError(aaTextBox1, "You must enter some text");
                    e.Cancel = true;
                }
            }
        }
    }
}
