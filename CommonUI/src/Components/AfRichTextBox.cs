/*
 * A rich text box that builds styled content by appending at the end. It remembers the last font
 * and colour it applied, so it only changes the selection formatting when that formatting differs.
 * Helpers built on AppendFormatted write titled messages, bulleted lists and numbered lists.
 * Numbered lists take their numbers from a static counter that is shared by every instance and
 * reset after each ordered list. Other methods apply a style or colour to whatever is currently
 * selected.
 */
using Alvavan.Shared.Logging;
using Krypton.Toolkit;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CommonUI.Components
{
    public class AfRichTextBox : KryptonRichTextBox
    {
        /// <summary>
        /// Created and owned by this control, and released in Dispose.
        /// </summary>
        private readonly Font _defaultFont;
        /// <summary>
        /// Caches the font and colour last applied by AppendFormatted. They are compared before
        /// each append so that unchanged formatting is not set again.
        /// </summary>
        private Font _lastFont;
        private Color _lastColor = Color.Empty;

        public AfRichTextBox()
        {
            _defaultFont = new Font("Segoe UI", 11);
            Font = _defaultFont;
            ForeColor = Color.Black;
            BackColor = Color.WhiteSmoke;

            // Because the counter is static, constructing any instance also restarts the numbering
            // for every other instance.
            ResetOrderedListCount();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                _defaultFont.Dispose();
            }
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection, so the selection font and colour
        /// apply to the text appended next. A font is applied only when one is given, and a null
        /// font keeps whatever formatting is at the end.
        /// </summary>
        public void AppendFormatted(string text, Color color, Font? font = null)
        {
            var rtb = RichTextBox;
            rtb.SelectionStart = rtb.TextLength;
            rtb.SelectionLength = 0;

            // When the box is empty the cache is ignored, so the first append after a clear always
            // sets its formatting explicitly.
            var atStart = rtb.TextLength == 0;

            if (font != null)
            {
                if (atStart || !font.Equals(_lastFont))
                {
                    rtb.SelectionFont = font;
                    _lastFont = font;
                }
            }

            if (atStart || color != _lastColor)
            {
                rtb.SelectionColor = color;
                _lastColor = color;
            }

            rtb.AppendText(text);
        }

        public void AppendFormattedLine(string text, Color color, Font? font = null)
        {
            var isAtStart = RichTextBox.TextLength == 0;
            // A line break is added only before a line that follows existing text, so the first
            // line never starts blank.
            var prefix = isAtStart ? string.Empty : "\r\n";

            AppendFormatted(prefix + text, color, font);
        }

        private void AppendBulletedItem(string text, Color color, Font? font)
        {
            var richTextBox = RichTextBox;
            // The bullet is turned on just for this append and then off again, so only this item's
            // paragraph is bulleted.
            richTextBox.SelectionBullet = true;
            AppendFormatted(text, color, font);
            richTextBox.SelectionBullet = false;
        }

        public void AppendTitleWithMessage(string title, string? message, Font font, Color color, bool inline = true)
        {
            // The heading and body share one font, and the body is written in the control's
            // ForeColor.
            AppendTitleWithMessage(title, message, font, color, font, ForeColor, inline);
        }

        public void AppendTitleWithMessage(
            string title,
            string? message,
            Font headingFont,
            Color headingColor,
            Font bodyFont,
            Color bodyColor,
            bool inline = true)
        {
            // The derived fonts are not disposed: the RichTextBox keeps using them for its text.
            var boldFont = new Font(headingFont, FontStyle.Bold);

            // If the message is null, empty or whitespace, only the title is written, followed by
            // a blank line. Inline mode gives "Title: message" on one line; otherwise the title
            // goes on its own line above the message.
            if (!string.IsNullOrWhiteSpace(message))
            {
                AppendFormatted(inline ? title + ": " : title + "\n", headingColor, boldFont);
                var normalFont = new Font(bodyFont, FontStyle.Regular);

                AppendFormatted(message + "\n\n", bodyColor, normalFont);
                return;
            }

            AppendFormatted(title + "\n\n", headingColor, boldFont);
        }

        /// <summary>
        /// Only the title uses the given colour; the items use ForeColor. For example, the ordered
        /// items ["a","b"] produce "Title:\n1. a\n2. b\n\n", and the counter is then back at 1.
        /// </summary>
        public void AppendTitleWithList(string title, List<string> items, Font font, Color color, bool ordered = false)
        {
            var boldFont = new Font(font, FontStyle.Bold);
            AppendFormatted(title + ":\n", color, boldFont);
            var normalFont = new Font(font, FontStyle.Regular);

            foreach (var item in items)
            {
                if (ordered)
                {
                    // The post-increment writes the current number and then advances it for the
                    // next item.
                    var itemPrefix = $"{orderedListCount++}. ";
                    AppendFormatted(itemPrefix + item + "\n", ForeColor, normalFont);
                }
                else
                {
                    AppendBulletedItem(item + "\n", ForeColor, normalFont);
                }
            }

            if (ordered)
            {
                ResetOrderedListCount();
            }

            AppendFormatted("\n", ForeColor, normalFont);
        }

        public void ApplyBold(Font font)
        {
            // Builds a font with only the bold style set, so applying italic afterwards replaces
            // bold rather than combining with it. The same holds for the italic and underline
            // methods below.
            RichTextBox.SelectionFont = new Font(font, FontStyle.Bold);
        }

        public void ApplyItalic(Font font)
        {
            RichTextBox.SelectionFont = new Font(font, FontStyle.Italic);
        }

        public void ApplyUnderline(Font font)
        {
            RichTextBox.SelectionFont = new Font(font, FontStyle.Underline);
        }

        public void ChangeTextColor(Color color)
        {
            RichTextBox.SelectionColor = color;
        }

        public void ChangeBackgroundColor(Color backColor)
        {
            RichTextBox.SelectionBackColor = backColor;
        }

        public void AppendSeparator()
        {
            // Uses AppendText directly rather than AppendFormatted, so this separator sets no font
            // or colour of its own.
            AppendText(new string('-', 80) + "\n");
        }

        private static int orderedListCount = 1;

        public static void ResetOrderedListCount()
        {
            orderedListCount = 1;
        }
    }
}
