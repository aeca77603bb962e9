using FastColoredTextBoxNS;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace CommonUI.Components;

/// <summary>
/// A SQL editor user control that wraps a FastColoredTextBox and adds syntax highlighting, autocomplete,
/// hover tooltips, star expansion and identifier fixing.
/// </summary>
public class AfSqlTextBox : UserControl
{
    /// <summary>
    /// Allows external code to subscribe to the editor text change event.
    /// </summary>
    /// <remarks>Subscribers can update SQL-related UI such as the Estimated Plan badge or EXEC shading when the
    /// editor text is modified.</remarks>
    public event EventHandler<EventArgs>? EditorTextChanged;

    private FastColoredTextBoxNS.AutocompleteMenu? _autocompleteMenu;

    private IContainer? components;
    private FastColoredTextBoxNS.FastColoredTextBox fastColoredTextBox1 = null!;

    /// <summary>Fired when the user presses Ctrl+Space. MainForm handles this to show context-aware suggestions.</summary>
    public event EventHandler<AutocompleteEventArgs>? AutocompleteRequested;

    /// <summary>Fired when the user hovers over a word in the SQL editor. MainForm handles this to show metadata tooltips.</summary>
    public event EventHandler<WordHoverEventArgs>? WordHovered;

    /// <summary>Fired when the user presses Tab after a "*" to expand it into column names (SSMS-like IntelliSense).</summary>
    public event EventHandler<StarExpansionEventArgs>? StarExpansionRequested;

    /// <summary>Fired when Tab is pressed on a non-star identifier for case-sensitivity / alias fixing.</summary>
    public event EventHandler<IdentifierFixEventArgs>? IdentifierFixRequested;

    public AfSqlTextBox()
    {
        InitializeComponent();
        // SetForSql runs before any handler is attached, so switching the language during
        // construction raises no EditorTextChanged event.
        SetForSql();
        fastColoredTextBox1.TextChanged += FastColoredTextBox1_TextChanged;
        fastColoredTextBox1.KeyDown += FastColoredTextBox1_KeyDown;
        fastColoredTextBox1.ToolTipNeeded += FastColoredTextBox1_ToolTipNeeded;
        // Drag and drop stays off until EnableTextDrop is called, so a host that never calls it
        // gets no drop handling at all.
        fastColoredTextBox1.AllowDrop = false;
    }

    /// <summary>
    /// Each call subscribes another pair of handlers, so calling it twice makes one drop insert the
    /// text twice.
    /// </summary>
    public void EnableTextDrop()
    {
        fastColoredTextBox1.AllowDrop = true;
        fastColoredTextBox1.DragEnter += (s, e) =>
        {
            // Only payloads offering plain text are accepted; files or other formats show the
            // no-drop cursor.
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.Text) ? DragDropEffects.Copy : DragDropEffects.None;
        };
        fastColoredTextBox1.DragDrop += (s, e) =>
        {
            string? text = e.Data?.GetData(DataFormats.Text)?.ToString();
            // An empty or null payload is ignored rather than inserting nothing through the
            // editor's undo stack.
            if (!string.IsNullOrEmpty(text)) fastColoredTextBox1.InsertText(text);
        };
    }

    private void FastColoredTextBox1_ToolTipNeeded(object? sender, ToolTipNeededEventArgs e)
    {
        // With no subscriber the editor's default tooltip is left untouched.
        if (WordHovered == null) return;
        if (string.IsNullOrEmpty(e.HoveredWord)) return;

        // Build a longer identifier by scanning bidirectionally from the word position,
        // so alias.column is treated as one unit (IntelliSense-style).
        var fullWord = GetFullIdentifierAtPlace(e.Place);
        // The scan returns an empty string when the hover place is past the end of the line, so
        // the editor's own hovered word is used instead.
        if (string.IsNullOrEmpty(fullWord))
            fullWord = e.HoveredWord;

        var args = new WordHoverEventArgs(fullWord, e.Place.iLine, e.Place.iChar);
        WordHovered(this, args);

        // The editor's tooltip fields are only overwritten when the subscriber set at least one of
        // them; a null one becomes an empty string.
        if (args.ToolTipTitle != null || args.ToolTipText != null)
        {
            e.ToolTipTitle = args.ToolTipTitle ?? "";
            e.ToolTipText = args.ToolTipText ?? "";
        }
    }

    private string GetFullIdentifierAtPlace(Place place)
    {
        // A hover place outside the text yields an empty string, never an exception.
        if (place.iLine < 0 || place.iLine >= fastColoredTextBox1.LinesCount)
            return "";

        var lineText = fastColoredTextBox1[place.iLine].Text;
        if (string.IsNullOrEmpty(lineText) || place.iChar < 0 || place.iChar >= lineText.Length)
            return "";

        // Scan left
        int left = place.iChar;
        // The left scan stops at index 0 and the right scan at the last character, so the
        // substring below always stays in range.
        while (left > 0 && IsIdentifierOrDot(lineText[left - 1]))
            left--;

        // Scan right
        int right = place.iChar;
        while (right < lineText.Length - 1 && IsIdentifierOrDot(lineText[right + 1]))
            right++;

        // Leading and trailing dots are trimmed, so hovering over "c.Name" while the next word is
        // "." still gives "c.Name", and "t." gives "t".
        return lineText.Substring(left, right - left + 1).Trim('.');
    }

    private static bool IsIdentifierOrDot(char c)
    {
        // Square brackets count as identifier characters so a bracketed name such as
        // [dbo].[Orders] is taken as one unit; '#' keeps temp table names whole.
        return c == '.' || c == '_' || c == '#' || c == '[' || c == ']' || char.IsLetterOrDigit(c);
    }

    private void FastColoredTextBox1_TextChanged(object? sender, FastColoredTextBoxNS.TextChangedEventArgs e)
    {
        if (this.EditorTextChanged != null)
            this.EditorTextChanged(this, e);
    }

    [Browsable(true)]
    [DefaultValue(false)]
    [Description("WordWrap.")]
    public bool WordWrap
    {
        get { return fastColoredTextBox1.WordWrap; }
        set { fastColoredTextBox1.WordWrap = value; }
    }

    /// <summary>
    /// Gets the text that is currently displayed in the text box.
    /// </summary>
    [AllowNull]
    public override string Text
    {
        get { return fastColoredTextBox1.Text; }
        set { fastColoredTextBox1.Text = value; }

    }

    /// <summary>
    /// Gets the count of lines in the current text.
    /// </summary>
    [Browsable(false)]
    public int LineCount => fastColoredTextBox1.LinesCount;

    /// <summary>
    /// Move the caret to the line at the given 1-based line number.
    /// </summary>
    public void GoToLine(int lineNumber)
    {
        // Out-of-range numbers are clamped to the first or last line, so GoToLine(0) goes to line
        // 1 and GoToLine(999) goes to the last line.
        if (lineNumber < 1) lineNumber = 1;
        if (lineNumber > fastColoredTextBox1.LinesCount) lineNumber = fastColoredTextBox1.LinesCount;

        // The editor's Navigate takes a zero-based index, hence the minus one.
        fastColoredTextBox1.Navigate(lineNumber - 1);
        fastColoredTextBox1.Focus();
    }

    /// <summary>
    /// Allows to get or set selected text.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string SelectedText
    {
        get { return fastColoredTextBox1.SelectedText; }
        set { fastColoredTextBox1.SelectedText = value; }
    }

    /// <summary>
    /// Gets or sets the font of the SQL TextBox.
    /// </summary>
    [AllowNull]
    public override Font Font
    {
        get { return fastColoredTextBox1.Font; }
        set { fastColoredTextBox1.Font = value; }
    }

    /// <summary>
    /// Replaces the selected text in the text box with the specified new text.
    /// </summary>
    /// <remarks>If no text is selected, the new text is inserted at the current cursor position.</remarks>
    /// <param name="newText">The string to replace the currently selected text. Cannot be null.</param>
    public void ReplaceSelectedText(string newText)
    {
        var selectionStart = fastColoredTextBox1.SelectionStart;
        var selectionLength = fastColoredTextBox1.SelectionLength;

        var currentText = fastColoredTextBox1.Text;

        // Selection start and length are character offsets into the whole Text, so the splice
        // gives, for "ab[cd]ef" with "X", the text "abXef".
        var newTextBegin = currentText.Substring(0, selectionStart);
        var newTextEnd = currentText.Substring(selectionStart + selectionLength);

        currentText = newTextBegin + newText + newTextEnd;

        // Assigning Text replaces the whole document rather than editing the selected range.
        fastColoredTextBox1.Text = currentText;

        fastColoredTextBox1.SelectionStart = selectionStart;
        // Set selection to the length of the replacement text so subsequent changes can reselect the replacement
        fastColoredTextBox1.SelectionLength = newText.Length;
    }



    /// <summary>
    /// Sets the TextBox to use SQL syntax highlighting.
    /// </summary>
    public void SetForSql()
    {
        fastColoredTextBox1.Language = FastColoredTextBoxNS.Language.SQL;
        // The number style is set after the language, because it is assigned to the highlighter
        // that the language switch configures.
        ConfigureNumberStyle();
    }

    private void ConfigureNumberStyle()
    {
        var numberStyle = new FastColoredTextBoxNS.TextStyle(
            new SolidBrush(Color.FromArgb(128, 0, 0)),   // maroon
            null,
            FontStyle.Regular);
        fastColoredTextBox1.SyntaxHighlighter.NumberStyle = numberStyle;
    }

    /// <summary>
    /// Sets the TextBox to use C# syntax highlighting.
    /// </summary>
    public void SetForCSharp()
    {
        fastColoredTextBox1.Language = FastColoredTextBoxNS.Language.CSharp;
    }

    /// <summary>
    /// Sets the TextBox to plain text without syntax highlighting.
    /// </summary>
    public void SetForPlainText()
    {
        // The language is changed before the styles are cleared; the comment notes that this may
        // reset the highlighter, and clearing first could leave colouring behind.
        fastColoredTextBox1.Language = Language.Custom;   // FIRST — this may reset highlighter
        fastColoredTextBox1.ClearStylesBuffer();
        fastColoredTextBox1.Range.ClearStyle(StyleIndex.All);
    }

    private void FastColoredTextBox1_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.Space)
        {
            // Ctrl+Space is always swallowed, even when no subscriber is attached, so no space is
            // typed.
            e.Handled = true;
            e.SuppressKeyPress = true;
            TriggerAutocomplete();
            return;
        }

        // Tab = IntelliSense-like: star expansion + identifier suggestions.
        // Shift+Tab is reserved for outdent, so only expand when Shift is not held.
        if (e.KeyCode == Keys.Tab && !e.Control && !e.Shift && !e.Alt)
        {
            // Star expansion is tried first; identifier fixing runs only when no star was
            // expanded. If neither applies, Tab falls through to the editor, for example to indent
            // or to accept autocomplete.
            if (TryExpandStar() || TryFixIdentifier())
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
    }

    private bool TryExpandStar()
    {
        if (StarExpansionRequested == null)
            return false;

        var text = fastColoredTextBox1.Text;
        var selEnd = fastColoredTextBox1.SelectionStart;
        // A caret at position 0 has nothing before it to expand.
        if (selEnd <= 0 || selEnd > text.Length)
            return false;

        // Walk backwards from cursor, skipping spaces, until we hit "*" or something else.
        int lastNonSpace = selEnd - 1;
        // Only spaces are skipped, so "*" followed by a newline or a tab is not expanded.
        while (lastNonSpace >= 0 && text[lastNonSpace] == ' ')
            lastNonSpace--;

        if (lastNonSpace < 0 || text[lastNonSpace] != '*')
            return false;

        // Detect qualifier: alias.*  or table.*
        string? qualifier = null;
        int identStart = lastNonSpace;
        if (lastNonSpace > 0 && text[lastNonSpace - 1] == '.')
        {
            int qEnd = lastNonSpace - 1;
            int qStart = qEnd - 1;
            // Only letters, digits, '_' and '#' form the qualifier, so a bracketed "[t].*" gets no
            // qualifier and is expanded as a bare star.
            while (qStart >= 0 && (char.IsLetterOrDigit(text[qStart]) || text[qStart] == '_' || text[qStart] == '#'))
                qStart--;
            qStart++;
            // A "." directly before "*" with no name in front of it leaves the qualifier null and
            // replaces from the star onward.
            if (qStart < qEnd)
            {
                qualifier = text.Substring(qStart, qEnd - qStart);
                identStart = qStart;
            }
        }

        // StarPosition is the index of the "*" itself, not of the qualifier.
        var args = new StarExpansionEventArgs(text, lastNonSpace, qualifier);
        StarExpansionRequested(this, args);

        if (args.Replacement != null)
        {
            // The replaced span runs from the qualifier start to the caret. For "c.*  |" that is 5
            // characters, covering the trailing spaces as well.
            var replaceLen = selEnd - identStart;   // from before qualifier through cursor (possibly mid-space)
            fastColoredTextBox1.SelectionStart = identStart;
            fastColoredTextBox1.SelectionLength = replaceLen;
            fastColoredTextBox1.SelectedText = args.Replacement;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles Tab key press to check for identifier fixes (e.g., case sensitivity).
    /// </summary>
    private bool TryFixIdentifier()
    {
        if (IdentifierFixRequested == null)
            return false;

        var text = fastColoredTextBox1.Text;
        var selStart = fastColoredTextBox1.SelectionStart;
        // Unlike star expansion, a caret at 0 is allowed; the scans below then find nothing to the
        // left.
        if (selStart < 0 || selStart > text.Length)
            return false;

        // Find the identifier at the cursor position
        int identStart = selStart;
        // The span reaches both left and right of the caret, so Tab in the middle of a word covers
        // the whole word.
        while (identStart > 0 && IsIdentifierOrDot(text[identStart - 1]))
            identStart--;

        int identEnd = selStart;
        while (identEnd < text.Length && IsIdentifierOrDot(text[identEnd]))
            identEnd++;

        while (identStart < identEnd && text[identStart] == '.')
            identStart++;
        while (identEnd > identStart && text[identEnd - 1] == '.')
            identEnd--;

        if (identStart >= identEnd)
            return false;

        var identifier = text.Substring(identStart, identEnd - identStart).Trim('.');
        // An identifier made only of dots trims to an empty string and is skipped.
        if (string.IsNullOrEmpty(identifier))
            return false;

        var args = new IdentifierFixEventArgs(identifier, identStart, identEnd - identStart);
        IdentifierFixRequested(this, args);

        // When Handled is set, any Replacement is ignored and Tab is still consumed.
        if (args.Handled)
            return true;

        // A replacement that matches the identifier exactly (ordinal, so case counts) is treated
        // as no fix, and the Tab goes through.
        if (args.Replacement != null && !args.Replacement.Equals(identifier, StringComparison.Ordinal))
        {
            fastColoredTextBox1.SelectionStart = identStart;
            fastColoredTextBox1.SelectionLength = identEnd - identStart;
            fastColoredTextBox1.SelectedText = args.Replacement;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets up autocomplete with the specified suggestion items.
    /// </summary>
    /// <param name="items">The items to show in the autocomplete popup.</param>
    public void SetupAutocomplete(IEnumerable<string> items)
    {
        // The menu is created once and only its items are replaced on later calls.
        if (_autocompleteMenu == null)
        {
            _autocompleteMenu = new FastColoredTextBoxNS.AutocompleteMenu(fastColoredTextBox1);
            _autocompleteMenu.MinFragmentLength = 1;
            // The one-character minimum lets a single typed letter open the menu, and Tab can
            // accept an item.
            _autocompleteMenu.AllowTabKey = true;
        }
        _autocompleteMenu.Items.SetAutocompleteItems(items.Select(s => new AutocompleteItem(s)).ToList());
    }

    /// <summary>
    /// Manually triggers the autocomplete popup.
    /// </summary>
    public void ShowAutocomplete()
    {
        // Does nothing until SetupAutocomplete has created the menu.
        _autocompleteMenu?.Show(true);
    }

    private void TriggerAutocomplete()
    {
        if (AutocompleteRequested == null) return;

        var selStart = fastColoredTextBox1.SelectionStart;
        var text = fastColoredTextBox1.Text;

        // Find start of current word
        int wordStart = selStart;
        // The token is everything back to the last whitespace, so "dbo.Ord" or "(x" is passed
        // through whole, punctuation included.
        while (wordStart > 0 && !char.IsWhiteSpace(text[wordStart - 1]) && text[wordStart - 1] != '\n')
            wordStart--;

        var currentToken = selStart > wordStart ? text.Substring(wordStart, selStart - wordStart) : "";
        var args = new AutocompleteEventArgs(currentToken, selStart);
        AutocompleteRequested(this, args);

        // An empty or null suggestion list leaves the current menu items unchanged and opens
        // nothing.
        if (args.Suggestions != null && args.Suggestions.Any())
        {
            SetupAutocomplete(args.Suggestions);
            ShowAutocomplete();
        }
    }

    /// <summary>
    /// Gets or sets the current selection start position in the text box.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectionStart
    {
        get => fastColoredTextBox1.SelectionStart;
        set => fastColoredTextBox1.SelectionStart = value;
    }

    /// <summary>
    /// Applies a style to part of a single line. Each style instance is registered with the editor only once.
    /// </summary>
    public void ApplyStyle(int lineIndex, int startChar, int length, FastColoredTextBoxNS.Style style)
    {
        if (lineIndex < 0 || lineIndex >= fastColoredTextBox1.LinesCount) return;
        if (length <= 0) return;
        // Adding a style to the editor uses up one of its limited style slots, so each instance is
        // added only once. This set tracks which ones were added.
        if (_registeredStyles.Add(style))
            fastColoredTextBox1.AddStyle(style);

        var fromPlace = new FastColoredTextBoxNS.Place(startChar, lineIndex);
        // The range is not clipped to the line length; the editor's own range handling decides
        // what happens past the end of the line.
        var toPlace = new FastColoredTextBoxNS.Place(startChar + length, lineIndex);
        var range = fastColoredTextBox1.GetRange(fromPlace, toPlace);
        range.SetStyle(style);
    }

    /// <summary>
    /// Clears styles registered for the given style instance.
    /// </summary>
    public void ClearStyle(FastColoredTextBoxNS.Style style)
    {
        // Only the highlighting is removed; the style stays registered, so reusing it does not use
        // another slot.
        fastColoredTextBox1.Range.ClearStyle(style);
    }

    /// <summary>
    /// Gets the total number of lines in the text box.
    /// </summary>
    public int LinesCount => fastColoredTextBox1.LinesCount;

    /// <summary>
    /// Gets the text of the specified line.
    /// </summary>
    public string GetLineText(int lineIndex)
    {
        if (lineIndex < 0 || lineIndex >= fastColoredTextBox1.LinesCount) return "";
        return fastColoredTextBox1[lineIndex].Text;
    }

    /// <summary>
    /// Gets the text from the beginning of the content up to the current caret position.
    /// </summary>
    /// <returns>The text before the cursor, or an empty string if the cursor is at the start.</returns>
    public string GetTextBeforeCursor()
    {
        var selectionStart = fastColoredTextBox1.SelectionStart;
        // A caret at position 0 gives an empty string.
        if (selectionStart <= 0) return "";

        return fastColoredTextBox1.Text.Substring(0, selectionStart);
    }

    private readonly HashSet<FastColoredTextBoxNS.Style> _registeredStyles = new();

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(AfSqlTextBox));
        fastColoredTextBox1 = new FastColoredTextBoxNS.FastColoredTextBox();
        ((ISupportInitialize)fastColoredTextBox1).BeginInit();
        SuspendLayout();
        // 
        // fastColoredTextBox1
        // 
        fastColoredTextBox1.AutoCompleteBracketsList = new char[] { '(', ')', '{', '}', '[', ']', '"', '"', '\'', '\'' };
        fastColoredTextBox1.AutoScrollMinSize = new Size(27, 14);
        fastColoredTextBox1.BackBrush = null;
        fastColoredTextBox1.CharHeight = 14;
        fastColoredTextBox1.CharWidth = 8;
        fastColoredTextBox1.Cursor = Cursors.IBeam;
        fastColoredTextBox1.DisabledColor = Color.FromArgb(100, 180, 180, 180);
        fastColoredTextBox1.Dock = DockStyle.Fill;
        fastColoredTextBox1.IsReplaceMode = false;
        fastColoredTextBox1.Location = new Point(0, 0);
        fastColoredTextBox1.Name = "fastColoredTextBox1";
        fastColoredTextBox1.Paddings = new Padding(0);
        fastColoredTextBox1.SelectionColor = Color.FromArgb(60, 0, 0, 255);
        fastColoredTextBox1.ServiceColors = (ServiceColors)resources.GetObject("fastColoredTextBox1.ServiceColors");
        fastColoredTextBox1.Size = new Size(349, 249);
        fastColoredTextBox1.TabIndex = 0;
        fastColoredTextBox1.Zoom = 100;
        // 
        // AfSqlTextBox
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(fastColoredTextBox1);
        Name = "AfSqlTextBox";
        Size = new Size(349, 249);
        ((ISupportInitialize)fastColoredTextBox1).EndInit();
        ResumeLayout(false);
    }
}

/// <summary>
/// Event arguments for the autocomplete request event.
/// </summary>
/// <param name="currentToken">The word/token being typed at the cursor.</param>
/// <param name="cursorPosition">The cursor position in the text.</param>
public class AutocompleteEventArgs(string currentToken, int cursorPosition) : EventArgs
{
    /// <summary>The partial word being typed.</summary>
    public string CurrentToken { get; } = currentToken;

    /// <summary>The cursor position in the text.</summary>
    public int CursorPosition { get; } = cursorPosition;

    /// <summary>Gets or sets the autocomplete suggestions. Set by subscribers to be displayed.</summary>
    public IEnumerable<string>? Suggestions { get; set; }
}

/// <summary>
/// Event arguments for the word hover event in the SQL editor.
/// </summary>
public class WordHoverEventArgs(string hoveredWord, int line, int charPosition) : EventArgs
{
    public string HoveredWord { get; } = hoveredWord;
    public int Line { get; } = line;
    public int CharPosition { get; } = charPosition;
    /// <summary>Set by subscriber with the tooltip title.</summary>
    public string? ToolTipTitle { get; set; }
    /// <summary>Set by subscriber with the tooltip text.</summary>
    public string? ToolTipText { get; set; }
}

/// <summary>
/// Event arguments for the star expansion event (Tab on * in SQL editor).
/// </summary>
public class StarExpansionEventArgs(string sqlText, int starPosition, string? qualifierPrefix) : EventArgs
{
    /// <summary>Full SQL text from the editor.</summary>
    public string SqlText { get; } = sqlText;
    /// <summary>Zero-based character index of the * token in the text.</summary>
    public int StarPosition { get; } = starPosition;
    /// <summary>Alias or table name owning the *, e.g. "c" from "c.*" — null for bare *.</summary>
    public string? QualifierPrefix { get; } = qualifierPrefix;
    /// <summary>Set by subscriber: comma-separated column list to replace the * with. Null to cancel.</summary>
    public string? Replacement { get; set; }
}

/// <summary>
/// Event arguments for identifier fix event (Tab on non-star identifier in SQL editor).
/// </summary>
public class IdentifierFixEventArgs(string identifier, int startPosition, int length) : EventArgs
{
    /// <summary>The identifier at cursor position.</summary>
    public string Identifier { get; } = identifier;
    /// <summary>Zero-based start position of the identifier in the text.</summary>
    public int StartPosition { get; } = startPosition;
    /// <summary>Length of the identifier in the text.</summary>
    public int Length { get; } = length;
    /// <summary>Set by subscriber: corrected identifier text. Null to cancel.</summary>
    public string? Replacement { get; set; }
    /// <summary>Set by subscriber: true if fix was applied, false to let default behavior continue.</summary>
    public bool Handled { get; set; }
}
