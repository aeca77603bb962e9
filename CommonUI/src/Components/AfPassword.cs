/*
 * A masked text box that scores the typed password from 0 to 5, shows that score as text and
 * colour on a label, and builds random passwords from a cryptographic generator.
 * CheckPasswordStrength reads the current Text, and DisplayPasswordStrength maps its result onto
 * the label.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Alvavan.Shared.Logging;

namespace CommonUI.Components
{
    public class AfPassword : AfTextBox
    {
        /// <summary>
        /// The numeric values must equal the counts built in CheckPasswordStrength, because its
        /// result is cast straight to this enum.
        /// </summary>
        public enum PasswordScore
        {
            Blank = 0,
            VeryWeak = 1,
            Weak = 2,
            Medium = 3,
            Strong = 4,
            VeryStrong = 5
        }

        public AfPassword()
        {
            // The box starts masked.
            RevealPassword(false);
        }

        public void RevealPassword(bool reveal)
        {
            if (reveal)
            {
                // A PasswordChar of '\0' turns masking off, so the text is shown as typed.
                PasswordChar = '\0';
            }
            else
            {
                PasswordChar = '*';
            }
        }

        /// <summary>
        /// An empty box scores 0. Otherwise the score starts at 1 and gains one point for each rule
        /// passed: length 8 or more, a digit, both lower and upper case letters, and a match of the
        /// special-character pattern. With five possible points the result stays within the enum's
        /// 0 to 5. For example, "Passw0rd" scores 1 + 1 (length) + 1 (digit) + 1 (mixed case) = 4,
        /// which is Strong.
        /// </summary>
        public PasswordScore CheckPasswordStrength()
        {
            var password = Text;

            if (password.Length < 1)
            {
                return PasswordScore.Blank;
            }

            var score = 1;

            // 8 or more characters
            if (password.Length >= 8)
            {
                score++;
            }

            // Contains numbers
            if (Regex.Match(password, "\\d+", RegexOptions.ECMAScript).Success)
            {
                score++;
            }

            // Contains upper and lowercase
            if (Regex.Match(password, "[a-z]", RegexOptions.ECMAScript).Success &&
                Regex.Match(password, "[A-Z]", RegexOptions.ECMAScript).Success)
            {
                score++;
            }

            // Contains special characters
            if (Regex.Match(password, ".[!,@,#,$,%,^,&,*,?,_,~,-,£,(,)]", RegexOptions.ECMAScript).Success)
            {
                score++;
            }

            return (PasswordScore)score;
        }

        public void DisplayPasswordStrength(AfLabel aaLabelStrength)
        {
            // Blank clears the text but keeps the same red as VeryWeak, so an empty box still
            // shows a red bar.
            var score = CheckPasswordStrength();

            switch (score)
            {
                case PasswordScore.Blank:
                    aaLabelStrength.Text = "";
                    aaLabelStrength.BackColor = Color.FromArgb(221, 0, 17);
                    break;
                case PasswordScore.VeryWeak:
                    aaLabelStrength.Text = "Very Weak";
                    aaLabelStrength.BackColor = Color.FromArgb(221, 0, 17);
                    break;
                case PasswordScore.Weak:
                    aaLabelStrength.Text = "Weak";
                    aaLabelStrength.BackColor = Color.FromArgb(240, 129, 21);
                    break;
                case PasswordScore.Medium:
                    aaLabelStrength.Text = "Medium";
                    aaLabelStrength.BackColor = Color.FromArgb(243, 207, 25);
                    break;
                case PasswordScore.Strong:
                    aaLabelStrength.Text = "Strong";
                    aaLabelStrength.BackColor = Color.FromArgb(48, 123, 190);
                    break;
                case PasswordScore.VeryStrong:
                    aaLabelStrength.Text = "Very Strong";
                    aaLabelStrength.BackColor = Color.FromArgb(0, 168, 89);
                    break;
                default:
                    SharedLogger.LogError("Unhandled password score " + score.ToString());
                    break;
            }
        }

        /// <summary>
        /// Returns exactly len characters, or an empty string when len is zero or negative. Each
        /// draw is in the range 48 to 124, and draws that fall in the two punctuation gaps are
        /// rejected, so the allowed codes are digits, upper and lower case letters, 123 and 124.
        /// </summary>
        public static string GenerateRandomPassword(int len)
        {
            var result = new StringBuilder();

            int n;

            for (n = 0; n < len;)
            {
                var ch = RandomNumberGenerator.GetInt32(48, 125);

                // Skip the punctuation between digits, upper case and lower case letters.
                if ((ch >= 58 && ch <= 64) || (ch >= 91 && ch <= 96))
                {
                    // A rejected draw does not advance n, so the loop draws again until the count
                    // is reached.
                    continue;
                }

                var character = (char)ch;

                result.Append(character);
                n++;
            }

            return result.ToString();
        }
    }
}
