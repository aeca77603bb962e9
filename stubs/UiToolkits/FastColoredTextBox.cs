// Stand-in for FastColoredTextBox (namespace FastColoredTextBoxNS), a code editor control, which no
// package registry serves. A plain RichTextBox that colours SQL and C# keywords, strings, comments
// and numbers, applies styles to ranges of lines and characters, asks for hover tool tips and shows
// an autocomplete menu; only the members that CommonUI calls.
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace FastColoredTextBoxNS
{
    public enum Language { Custom, CSharp, SQL }

    [Flags]
    public enum StyleIndex : ushort { None = 0, All = 0xffff }

    /// <summary>A character position: the character within its line, and the line, both from 0.</summary>
    public struct Place
    {
        public int iChar;
        public int iLine;

        public Place(int iChar, int iLine)
        {
            this.iChar = iChar;
            this.iLine = iLine;
        }
    }

    public abstract class Style { }

    public class TextStyle : Style
    {
        public TextStyle(Brush? foreBrush, Brush? backgroundBrush, FontStyle fontStyle)
        {
            ForeBrush = foreBrush;
            BackgroundBrush = backgroundBrush;
            FontStyle = fontStyle;
        }

        public Brush? ForeBrush { get; }
        public Brush? BackgroundBrush { get; }
        public FontStyle FontStyle { get; }
    }

    /// <summary>Finds the keywords, strings, comments and numbers of a language in a text.</summary>
    public class SyntaxHighlighter
    {
        private static readonly Style KeywordStyle = new TextStyle(Brushes.Blue, null, FontStyle.Regular);
        private static readonly Style StringStyle = new TextStyle(Brushes.Brown, null, FontStyle.Regular);
        private static readonly Style CommentStyle = new TextStyle(Brushes.Green, null, FontStyle.Italic);

        private static readonly Regex SqlKeywords = new(@"\b(ADD|ALL|ALTER|AND|AS|ASC|BEGIN|BETWEEN|BY|CASE|CREATE|DECLARE|DELETE|DESC|DISTINCT|DROP|ELSE|END|EXEC|EXECUTE|EXISTS|FROM|FULL|GO|GROUP|HAVING|IF|IN|INDEX|INNER|INSERT|INTO|IS|JOIN|LEFT|LIKE|NOT|NULL|ON|OR|ORDER|OUTER|PROCEDURE|RETURN|RIGHT|SELECT|SET|TABLE|THEN|TOP|UNION|UPDATE|USE|VALUES|VIEW|WHEN|WHERE|WITH)\b", RegexOptions.IgnoreCase);
        private static readonly Regex SqlStrings = new(@"N?'(?:[^']|'')*'?");
        private static readonly Regex SqlComments = new(@"--[^\n]*|/\*[\s\S]*?(\*/|$)");
        private static readonly Regex CSharpKeywords = new(@"\b(abstract|as|base|bool|break|case|catch|class|const|continue|default|do|double|else|enum|false|finally|for|foreach|if|in|int|interface|internal|is|long|namespace|new|null|object|out|override|private|protected|public|readonly|ref|return|static|string|struct|switch|this|throw|true|try|using|var|virtual|void|while)\b");
        private static readonly Regex CSharpStrings = new(@"@?""(?:[^""\\\n]|\\.)*""?");
        private static readonly Regex CSharpComments = new(@"//[^\n]*|/\*[\s\S]*?(\*/|$)");
        private static readonly Regex Numbers = new(@"\b\d+(\.\d+)?\b");

        public Style? NumberStyle { get; set; }

        /// <summary>The coloured spans, in the order they are painted: later ones win.</summary>
        internal IEnumerable<(int Start, int Length, Style Style)> Highlight(string text, Language language)
        {
            if (language == Language.Custom) yield break;
            bool sql = language == Language.SQL;
            var passes = new List<(Regex, Style?)>
            {
                (Numbers, NumberStyle),
                (sql ? SqlKeywords : CSharpKeywords, KeywordStyle),
                (sql ? SqlStrings : CSharpStrings, StringStyle),
                (sql ? SqlComments : CSharpComments, CommentStyle),
            };
            foreach ((Regex pattern, Style? style) in passes)
            {
                if (style == null) continue;
                foreach (Match match in pattern.Matches(text)) yield return (match.Index, match.Length, style);
            }
        }
    }

    [Serializable]
    public class ServiceColors { }

    public class Line
    {
        internal Line(string text) => Text = text;

        public string Text { get; }
    }

    /// <summary>
    /// Carries no changed range here, unlike FastColoredTextBox, whose arguments give the range of
    /// text that changed.
    /// </summary>
    public class TextChangedEventArgs : EventArgs { }

    public class ToolTipNeededEventArgs : EventArgs
    {
        public ToolTipNeededEventArgs(Place place, string hoveredWord)
        {
            Place = place;
            HoveredWord = hoveredWord;
        }

        public Place Place { get; }
        public string HoveredWord { get; }
        public string ToolTipTitle { get; set; } = "";
        public string ToolTipText { get; set; } = "";
    }

    /// <summary>The characters between two places of a text box.</summary>
    public class Range
    {
        private readonly FastColoredTextBox _textBox;
        private readonly int _start;
        private readonly int _end;

        internal Range(FastColoredTextBox textBox, int start, int end)
        {
            _textBox = textBox;
            _start = Math.Min(start, end);
            _end = Math.Max(start, end);
        }

        public void SetStyle(Style style) => _textBox.AddSpan(_start, _end - _start, style);

        /// <summary>
        /// Any StyleIndex but None clears every style in the range here, where FastColoredTextBox
        /// clears only the styles whose bits are set in the index.
        /// </summary>
        public void ClearStyle(StyleIndex styles) => _textBox.RemoveSpans(_start, _end, _ => styles != StyleIndex.None);

        public void ClearStyle(params Style[] styles) => _textBox.RemoveSpans(_start, _end, styles.Contains);
    }

    public class AutocompleteItem
    {
        public AutocompleteItem(string text) => Text = text;

        public string Text { get; set; }
    }

    public class AutocompleteListView
    {
        private List<AutocompleteItem> _items = new();

        public void SetAutocompleteItems(ICollection<AutocompleteItem> items) => _items = items.ToList();

        internal IEnumerable<AutocompleteItem> Matching(string fragment)
            => _items.Where(item => item.Text.StartsWith(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A drop-down of the items that start with the word before the caret. It opens by itself once
    /// that word is MinFragmentLength long, or at once on Show(true); a click (or Tab, where
    /// allowed) puts the item in place of the word.
    /// </summary>
    public class AutocompleteMenu : ToolStripDropDown
    {
        private readonly FastColoredTextBox _textBox;

        public AutocompleteMenu(FastColoredTextBox textBox)
        {
            _textBox = textBox;
            textBox.KeyPress += (_, e) =>
            {
                if (char.IsLetterOrDigit(e.KeyChar) || e.KeyChar == '_')
                    textBox.BeginInvoke(new Action(() => Show(false)));
            };
        }

        public int MinFragmentLength { get; set; } = 2;
        public bool AllowTabKey { get; set; }
        public new AutocompleteListView Items { get; } = new();

        public void Show(bool forced)
        {
            string fragment = _textBox.WordBeforeCaret();
            base.Items.Clear();
            if (forced || fragment.Length >= MinFragmentLength)
            {
                foreach (AutocompleteItem item in Items.Matching(fragment))
                {
                    var menuItem = new ToolStripMenuItem(item.Text);
                    menuItem.Click += (_, _) => _textBox.ReplaceWordBeforeCaret(item.Text);
                    base.Items.Add(menuItem);
                }
            }
            if (base.Items.Count == 0)
            {
                Close();
                return;
            }
            Point caret = _textBox.GetPositionFromCharIndex(_textBox.SelectionStart);
            Show(_textBox, new Point(caret.X, caret.Y + _textBox.Font.Height));
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Tab && AllowTabKey && base.Items.Count > 0)
            {
                (base.Items.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.Selected) ?? (ToolStripMenuItem)base.Items[0]).PerformClick();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }

    public class FastColoredTextBox : RichTextBox, ISupportInitialize
    {
        private readonly List<(int Start, int Length, Style Style)> _spans = new();
        private readonly List<Style> _styles = new();
        private readonly Dictionary<FontStyle, Font> _styledFonts = new();
        private readonly ToolTip _toolTip = new();
        private Font _font = new(FontFamily.GenericMonospace, 9.75f);
        private Language _language;
        private int _zoom = 100;
        private bool _restyling;

        public new event EventHandler<TextChangedEventArgs>? TextChanged;
        public event EventHandler<ToolTipNeededEventArgs>? ToolTipNeeded;

        public FastColoredTextBox()
        {
            WordWrap = false;
            base.Font = _font;
            base.TextChanged += (_, _) =>
            {
                if (_restyling) return;
                Restyle();
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            };
        }

        /// <summary>The editor keeps its own font, so a parent that reads it back never loops.</summary>
        [AllowNull]
        public override Font Font
        {
            get => _font;
            set
            {
                // A null font keeps the current one here, where a Windows Forms control given null
                // falls back to its parent's font.
                _font = value ?? _font;
                foreach (Font font in _styledFonts.Values) font.Dispose();
                _styledFonts.Clear();
                base.Font = _font;
                Restyle();
            }
        }

        public Language Language
        {
            get => _language;
            set
            {
                _language = value;
                Restyle();
            }
        }

        public SyntaxHighlighter SyntaxHighlighter { get; } = new();

        public int LinesCount => RawLines.Length;

        public Line this[int iLine] => new(RawLines[iLine].TrimEnd('\r'));

        public Range Range => new(this, 0, TextLength);

        public Range GetRange(Place fromPlace, Place toPlace) => new(this, PlaceToPosition(fromPlace), PlaceToPosition(toPlace));

        public void InsertText(string text) => SelectedText = text;

        public void Navigate(int iLine)
        {
            Select(PlaceToPosition(new Place(0, iLine)), 0);
            ScrollToCaret();
        }

        public void ClearStylesBuffer()
        {
            _styles.Clear();
            _spans.Clear();
            Restyle();
        }

        public int AddStyle(Style style)
        {
            // A style added twice gets a second index here, and there is no limit on the count,
            // where FastColoredTextBox returns the index it already holds for that style and
            // throws once its style buffer is full. Painting never reads this list and goes by the
            // spans alone.
            _styles.Add(style);
            return _styles.Count - 1;
        }

        // Settings a designer writes; a RichTextBox paints these parts itself.
        public char[] AutoCompleteBracketsList { get; set; } = [];
        public Size AutoScrollMinSize { get; set; }
        public Brush? BackBrush { get; set; }
        public int CharHeight { get; set; }
        public int CharWidth { get; set; }
        public Color DisabledColor { get; set; }
        public bool IsReplaceMode { get; set; }
        public Padding Paddings { get; set; }
        public new Color SelectionColor { get; set; }
        public ServiceColors? ServiceColors { get; set; }

        public int Zoom
        {
            get => _zoom;
            set
            {
                _zoom = value;
                ZoomFactor = value / 100f;
            }
        }

        public void BeginInit() { }
        public void EndInit() { }

        private string[] RawLines => Text.Split('\n');

        private int PlaceToPosition(Place place)
        {
            string[] lines = RawLines;
            int line = Math.Max(0, Math.Min(place.iLine, lines.Length - 1));
            int position = 0;
            for (int i = 0; i < line; i++) position += lines[i].Length + 1;
            return position + Math.Max(0, Math.Min(place.iChar, lines[line].Length));
        }

        private Place PositionToPlace(int position)
        {
            string[] lines = RawLines;
            int line = 0;
            while (line < lines.Length - 1 && position > lines[line].Length)
            {
                position -= lines[line].Length + 1;
                line++;
            }
            return new Place(position, line);
        }

        internal void AddSpan(int start, int length, Style style)
        {
            // Spans keep their character positions when the text is edited, so a style stays where
            // it was painted. In FastColoredTextBox, which stores styles on each character, a
            // style moves with its characters.
            _spans.Add((start, length, style));
            Restyle();
        }

        internal void RemoveSpans(int start, int end, Func<Style, bool> matches)
        {
            _spans.RemoveAll(span => matches(span.Style) && span.Start < end && span.Start + span.Length > start);
            Restyle();
        }

        /// <summary>Paints the text plain, then the syntax colours, then the styled spans.</summary>
        private void Restyle()
        {
            if (_restyling) return;
            _restyling = true;
            int selectionStart = SelectionStart;
            int selectionLength = SelectionLength;
            try
            {
                Select(0, TextLength);
                base.SelectionColor = ForeColor;
                SelectionBackColor = BackColor;
                SelectionFont = _font;
                foreach ((int start, int length, Style style) in SyntaxHighlighter.Highlight(Text, _language).Concat(_spans))
                    Paint(start, length, style);
            }
            finally
            {
                Select(selectionStart, selectionLength);
                _restyling = false;
            }
        }

        private void Paint(int start, int length, Style style)
        {
            if (style is not TextStyle textStyle || start >= TextLength) return;
            Select(start, Math.Min(length, TextLength - start));
            if (textStyle.ForeBrush is SolidBrush fore) base.SelectionColor = fore.Color;
            if (textStyle.BackgroundBrush is SolidBrush back) SelectionBackColor = back.Color;
            if (textStyle.FontStyle != FontStyle.Regular)
            {
                if (!_styledFonts.TryGetValue(textStyle.FontStyle, out Font? font))
                    _styledFonts[textStyle.FontStyle] = font = new Font(_font, textStyle.FontStyle);
                SelectionFont = font;
            }
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        // The fragment includes '.', so a qualified name ("dbo.Ord") is matched and replaced whole.
        internal string WordBeforeCaret()
        {
            int start = SelectionStart;
            while (start > 0 && (IsWordChar(Text[start - 1]) || Text[start - 1] == '.')) start--;
            return Text.Substring(start, SelectionStart - start);
        }

        internal void ReplaceWordBeforeCaret(string word)
        {
            int length = WordBeforeCaret().Length;
            Select(SelectionStart - length, length);
            SelectedText = word;
        }

        // Creating the window resets the text's formatting, so the colours are painted again.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Restyle();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Arms the hover event again, so each pause over a word asks for its tool tip.
            ResetMouseEventArgs();
        }

        /// <summary>Asks for a tool tip for the word under the mouse and shows what comes back.</summary>
        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
            Point point = PointToClient(MousePosition);
            int position = GetCharIndexFromPosition(point);
            string text = Text;
            if (ToolTipNeeded == null || position < 0 || position >= text.Length || !IsWordChar(text[position])) return;

            int start = position;
            int end = position;
            while (start > 0 && IsWordChar(text[start - 1])) start--;
            while (end < text.Length && IsWordChar(text[end])) end++;
            var args = new ToolTipNeededEventArgs(PositionToPlace(position), text.Substring(start, end - start));
            ToolTipNeeded(this, args);
            if (!string.IsNullOrEmpty(args.ToolTipText))
            {
                _toolTip.ToolTipTitle = args.ToolTipTitle;
                _toolTip.Show(args.ToolTipText, this, point.X, point.Y + _font.Height, 5000);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
                foreach (Font font in _styledFonts.Values) font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
