/*
 * Asks for a password in a modal dialog and returns it, or null on cancel. showPasswordDialog sets
 * the title and strength flag before ShowDialog and reads the text afterwards, while the
 * FormClosing handler can refuse an OK close, so only accepted text reaches the caller. The
 * strength label is refreshed on Load and on each text change.
 */
using System;
using System.Windows.Forms;
using CommonUI.Components;

namespace Common
{
    public partial class PasswordDialog : AfDialog
    {
        /// <summary>
        /// When false, FormClosing only rejects an empty password.
        /// </summary>
        private bool validateStrength;

        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void AfPasswordDialog_Load(object sender, EventArgs e)
        {
            EvaluatePassword();
        }

        public static string showPasswordDialog(string title, bool validateStrength)
        {
            using ( var p = new PasswordDialog() )
            {
                p.Text = title;
                p.validateStrength = validateStrength;
                p.aaLabelStrength.Visible = validateStrength;

                if (p.ShowDialog() == DialogResult.OK)
                {
                    return p.aaPassword1.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Setting e.Cancel keeps the dialog open with the error icon beside the field, so
        /// ShowDialog cannot return OK until the checks pass; a Cancel close skips them.
        /// </summary>
        private void PasswordDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            errorProvider1.Clear();

            if (DialogResult == DialogResult.OK)
            {
                if (aaPassword1.Text.Length == 0)
                {
                    errorProvider1.SetError(aaPassword1, "You must enter a stronger password");
                    e.Cancel = true;
                    return;
                }

                if (validateStrength)
                {
                    // A score below Medium is refused.
                    if (aaPassword1.CheckPasswordStrength() < AfPassword.PasswordScore.Medium)
                    {
                        errorProvider1.SetError(aaPassword1, "You must enter a stronger password");
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        private void aaCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            aaPassword1.RevealPassword(aaCheckBox1.Checked);
        }

        private void aaPassword1_TextChanged(object sender, EventArgs e)
        {
            EvaluatePassword();
        }

        private void EvaluatePassword()
        {
            aaPassword1.DisplayPasswordStrength(aaLabelStrength);
        }
    }
}
