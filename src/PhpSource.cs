/*
 * Connects a PHP document in the Visual Studio package framework to its parser, colorizer and
 * editor features. Typed characters reach OnCommand and OnType. From there they trigger smart
 * indent, reformatting, doc-comment templates, closing HTML tags and completion sessions, which
 * run on the thread pool and call back on the UI thread. MatchBraces tries brace, reference,
 * keyword-pair and tag highlighting in turn. Commenting chooses between block and line comments
 * from the tokens in the span. When a buffer coordinator exists, error tasks, spans and file paths
 * are mapped to the primary buffer. The nested Formatter parses the document, lets
 * FormattingVisitor record a LineFormat for every line, and turns those into indentation edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;
using VSConstants = Microsoft.VisualStudio.VSConstants;
using CompletionSet = Microsoft.VisualStudio.Package.CompletionSet;
using IndentingStyle = Microsoft.VisualStudio.Package.IndentingStyle;
using TokenType = Microsoft.VisualStudio.Package.TokenType;
using _GBM = Microsoft.VisualStudio.TextManager.Interop.UpdateCompletionFlags;

sealed partial class PhpSource : Source
{
    /// <summary>
    /// Set to true by EnableOutlining, together with OutliningEnabled, just before the first parse
    /// is started.
    /// </summary>
    internal bool IsInitialized;

    /// <summary>
    /// Column shift used by the next GetTokenInfoAt call only. PhpCompletionSet.GetInitialExtent
    /// sets it to 1 around the base call, so that lookup reads the token one column to the left.
    /// GetTokenInfoAt and that method's finally block both reset it to 0.
    /// </summary>
    private int tokenOffset;

    /// <summary>
    /// The current completion session, or null. Completion replaces it, CloseCompletion clears it,
    /// and OnType and OnCommand check IsActive on it before refreshing or dismissing.
    /// </summary>
    private CompletionSession activeCompletion;

    internal DropDownHelper languageOptions;

    /// <summary>
    /// Cached result of the lazy lookup in LoadBufferCoordinator. It stays null for a standalone
    /// file, and then every multi-file branch below takes its standalone path.
    /// </summary>
    private IVsTextBufferCoordinator bufferCoordinator;

    /// <summary>
    /// Records that the property lookup has been tried, so a null coordinator is not looked up
    /// again on every call.
    /// </summary>
    private bool coordinatorLookupDone;

    /// <summary>
    /// Makes InitializeOutlining do its work on the first call only.
    /// </summary>
    private bool outliningChecked;

    /// <summary>
    /// Parsed state of the document. Dispose notifies its global scope, and OnChangeLineText shifts
    /// the spans held in that scope.
    /// </summary>
    private PhpAuthoringScope documentState;

    internal int lastRefreshedVersion = Int32.MaxValue;

    public PhpSource(PhpLanguage service, IVsTextLines textLines, Colorizer scanner)
        : base(service, textLines, scanner)
    {
    }

    internal PhpAuthoringScope GetDocumentState()
    {
        return this.documentState;
    }

    internal void SetDocumentState(PhpAuthoringScope value)
    {
        this.documentState = value;
    }

    private PhpLanguage GetPhpLanguage()
    {
        return (PhpLanguage)this.LanguageService;
    }

    /// <summary>
    /// Returns null when there is no language service. Otherwise it returns what PhpLanguage.Parse
    /// produces for this source, which may itself be null.
    /// </summary>
    public GlobalCode GetGlobalCode()
    {
        var service = this.GetPhpLanguage();
        if (service == null)
            return null;
        else
            return service.Parse(this);
    }

    public GlobalCode GetGlobalCode(out PhpLanguage.ICommentSource commentSource)
    {
        // The out parameter is assigned before the early return, so callers always get a value
        // (null) even when there is no service.
        commentSource = null;
        var service = this.GetPhpLanguage();
        if (service == null)
            return null;
        else
            return service.Parse(this, out commentSource);
    }

    public override void Dispose()
    {
        // The global scope is told this source is going away before the state is dropped, and
        // base.Dispose runs last, while the source is still whole during the notification.
        if (this.GetDocumentState() != null)
        {
            if (this.GetDocumentState().globalScope != null)
                this.GetDocumentState().globalScope.OnSourceDisposed(this);
            this.SetDocumentState(null);
        }

        base.Dispose();
    }

    #region Coloring

    /// <summary>
    /// Never returns null: an empty array replaces a null colorizer result. Callers such as
    /// FormatOnColon and AnalyzeCommentState index the result directly.
    /// </summary>
    public TokenInfo[] GetLineTokens(int line)
    {
        Colorizer colorizer = this.GetColorizer();
        return colorizer.GetLineInfo(this.GetTextLines(), line, this.ColorState) ?? new TokenInfo[0];
    }

    public override int GetTokenInfoAt(TokenInfo[] colorTokens, int rawPosition, ref TokenInfo info)
    {
        // The raw position is moved left by tokenOffset and clamped at zero. For example,
        // tokenOffset 1 and rawPosition 5 look up column 4, and rawPosition 0 stays 0. The offset
        // is cleared right away so later lookups are not shifted.
        int result = base.GetTokenInfoAt(colorTokens, Math.Max(0, rawPosition - tokenOffset), ref info);
        tokenOffset = 0;
        return result;
    }

    public override void OnChangeLineText(TextLineChange[] textchange, int last)
    {
        // Only the first change record is used. Every span in the parsed scope is mapped through
        // it by ChangeHolder.ShiftSpan, so positions stay close to the text until the next parse
        // replaces them.
        if (GetDocumentState() != null && GetDocumentState().globalScope != null)
        {
            var holder = new ChangeHolder();
            holder.Change = textchange[0];

            TextSpanShifter.Apply(GetDocumentState().globalScope, new Func<TextSpan, TextSpan>(holder.ShiftSpan));
        }

        base.OnChangeLineText(textchange, last);
    }

    #endregion

    #region Completion

    private void CloseCompletion()
    {
        // The session is dismissed first, so work it still has queued sees the flag and does not
        // reopen the list. The completion set is then closed as well.
        var session = this.activeCompletion;
        if (session != null) { session.Dismiss(); this.activeCompletion = null; }

        var completionSet = this.CompletionSet;
        if (completionSet != null) completionSet.Close();
    }

    public override CompletionSet CreateCompletionSet()
    {
        return new PhpCompletionSet(
          LanguageService.GetImageList(),
          this);
    }

    public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
    {
        // No caret position means no completion at all.
        int line, col;
        if (textView.GetCaretPos(out line, out col) != VSConstants.S_OK)
            return;

        var session = this.activeCompletion;
        // A running or displayed session is reused: its work is queued again with the new token
        // instead of opening a second session.
        if (session != null && session.IsActive())
        {
            session.RunCompletionWork(info, line);
            return;
        }

        // The session constructor closes any shown list and queues its first run on the thread
        // pool.
        this.activeCompletion = new CompletionSession(this, textView, line, col, info, reason);
    }

    /// <summary>
    /// The base completion path. Sessions reach it only from their UI-thread callback, and it is
    /// never called directly from typing.
    /// </summary>
    private void StartCompletion(IVsTextView textView, TokenInfo info, ParseReason reason)
    {
        base.Completion(textView, info, reason);
    }

    /// <summary>
    /// Called after a backspace while a session is active. The token left of the caret (col - 1) is
    /// passed on, and the session is kept only when the caret is still on the line where it
    /// started; in every other case completion is closed.
    /// </summary>
    private void RefreshCompletionAtCaret(IVsTextView textView)
    {
        int line, col;
        if (textView.GetCaretPos(out line, out col) != VSConstants.S_OK)
            return;

        var data = GetLineTokens(line);
        if (data != null)
        {
            var info = new TokenInfo();
            GetTokenInfoAt(data, col - 1, ref info);

            var session = this.activeCompletion;
            if (session != null && session.IsActive() && session.caretLine == line)
            {
                session.RunCompletionWork(info, line);
                return;
            }
        }

        CloseCompletion();
    }

    #endregion

    #region Formatter

    /// <summary>
    /// A new Formatter parses the document in its constructor, so each reformat works on a fresh
    /// syntax tree. FormatSpanEdits applies the edits itself.
    /// </summary>
    public override void ReformatSpan(EditArray textEdits, TextSpan reformatSpan)
    {
        Formatter formatter = new Formatter(this);
        formatter.FormatSpanEdits(textEdits, reformatSpan);
    }

    /// <summary>
    /// Called after '{' with offset 1. It works only with smart indent and the SmartIndent feature
    /// enabled.
    /// </summary>
    internal void IndentCurrentLine(IVsTextView textView, int offset)
    {
        if (LanguageService.Preferences.IndentStyle != IndentingStyle.Smart ||
            !PhpLanguage.CheckFeature(Features.SmartIndent, true))
            return;

        int current_line, current_index;
        // Stops when the caret position is not read, or when the token there is a comment, string
        // or inline HTML (see HasNonWhitespaceChar).
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK ||
            !this.HasNonWhitespaceChar(current_line, current_index))
            return;

        var lineText = this.GetLine(current_line);
        var oldIndent = EditorHelpers.FindFirstNonWhitespace(lineText);

        // Runs only when the typed character is the first non-whitespace on the line. For example,
        // "    {" with the caret at 5 and offset 1 gives 4 == 5 - 1.
        if (oldIndent == current_index - offset)
        {
            int tab_size = this.LanguageService.Preferences.TabSize;
            int old_indent_expanded = EditorHelpers.ComputeVisualColumn(lineText, oldIndent, tab_size);

            int block_line;
            // The expected indent is computed from the block context ending on the line above,
            // measured in visual columns with the current tab size.
            int new_indent_expanded = PhpViewFilter.ComputeBlockIndent(new TokenCursor(this, current_line - 1, -1, true), 0, out block_line, tab_size);

            // Visual columns are compared, so a tab and four spaces count as equal at tab size 4
            // and produce no edit.
            if (old_indent_expanded != new_indent_expanded)
            {
                // The indent replacement is wrapped in a compound view action so it is undone in
                // one step.
                using (CompoundViewAction undoAction = new CompoundViewAction(textView, ErrorMessages.ResourceText40()))
                {
                    this.SetText(current_line, 0, current_line, oldIndent, EditorHelpers.GetIndentString(this.LanguageService, new_indent_expanded));
                }
            }
        }
    }

    /// <summary>
    /// Called after '}' with offset 1. It reindents the brace line and may reformat the whole
    /// block, but only for a block whose braces are on different lines.
    /// </summary>
    internal void ReindentBlockOnBrace(IVsTextView textView, int offset, bool isRightBrace)
    {
        if (LanguageService.Preferences.IndentStyle != IndentingStyle.Smart ||
            !PhpLanguage.CheckFeature(Features.SmartIndent, true))
            return;

        int current_line, current_index;
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK ||
            !this.HasNonWhitespaceChar(current_line, current_index))
            return;

        var lineText = this.GetLine(current_line);
        int oldIndent = EditorHelpers.FindFirstNonWhitespace(lineText);
        // True when the brace is the first non-whitespace on its line, which is the only case in
        // which the line's indent is replaced.
        bool concatByOnlyWhitespace = oldIndent == current_index - offset;

        var handler = new PhpLanguage.BraceMatcher.BraceHandler();
        // The match is searched from the column just after the typed brace. A block on one line
        // (left and right braces on the same line) is left alone.
        if (PhpLanguage.BraceMatcher.FindMatch(this, handler, current_line, current_index - offset + 1) &&
            handler.GetLeft().Line < handler.GetRight().Line)
        {
            using (CompoundViewAction undoAction = new CompoundViewAction(textView, ErrorMessages.ResourceText11()))
            {
                TextSpan leftSpan = handler.GetLeft().GetTextSpan();
                TextSpan rightSpan = handler.GetRight().GetTextSpan();

                // beginning of indented line
                int pos1_line;
                // ref_indent is the indent of the statement that owns the opening brace. pos1_line
                // receives the line where that statement begins, which is later used as the start
                // of the reformat span.
                int ref_indent = PhpViewFilter.ComputeBlockIndent(new TokenCursor(this, leftSpan.iStartLine, leftSpan.iStartIndex, true), 1, out pos1_line, this.LanguageService.Preferences.TabSize);

                // when concating brace with only whitespace on the line, than set new indent
                if (concatByOnlyWhitespace &&
                    LanguageService.Preferences.IndentStyle == IndentingStyle.Smart)
                {
                    using (CompoundViewAction indentAction = new CompoundViewAction(textView, ErrorMessages.ResourceText40()))
                    {
                        string str_indent = EditorHelpers.GetIndentString(this.LanguageService, ref_indent);

                        SetText(current_line, 0, current_line, oldIndent, str_indent);

                        // After the new indent is written, the closing brace sits right after it,
                        // so the right span's columns become the indent string's length.
                        rightSpan.iStartIndex = rightSpan.iEndIndex = str_indent.Length;
                    }
                }

                // Automatic formatting on '}' is skipped while debugging and when the formatter
                // option is off. It covers from the start of the owning statement's line up to the
                // opening brace, merged with the closing brace span.
                if (isRightBrace && !LanguageService.IsDebugging
                    && this.GetPhpLanguage().GetReformatterOptions().GetGeneralPage().AutomaticFormatOnRightBrace)
                {
                    var blockSpan = new TextSpan()
                    {
                        iStartLine = pos1_line,
                        iStartIndex = 0,
                        iEndLine = leftSpan.iStartLine,
                        iEndIndex = leftSpan.iStartIndex
                    };
                    EditorHelpers.ReformatSpanInView(this, textView, EditorHelpers.MergeSpans(blockSpan, rightSpan));
                }
            }
        }
    }

    /// <summary>
    /// After ';' it reformats from the start of the statement that ends at the caret up to the
    /// caret. It does nothing for a null view, while debugging, with the option off, or without the
    /// feature.
    /// </summary>
    internal void FormatOnSemicolon(IVsTextView textView)
    {
        if (textView == null ||
            this.LanguageService.IsDebugging ||
            !GetPhpLanguage().GetReformatterOptions().GetGeneralPage().AutomaticFormatOnSemicolon ||
            !PhpLanguage.CheckFeature(Features.SmartIndent, true))
            return;

        int current_line, current_index;
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK ||
            !this.HasNonWhitespaceChar(current_line, current_index))
            return;

        int pos1_line;
        // ComputeBlockIndent starts at the character before the caret (the semicolon) and returns
        // both the line and the column where the statement begins. These become the start of the
        // reformat span.
        int pos1_col = PhpViewFilter.ComputeBlockIndent(new TokenCursor(this, current_line, current_index - 1, true), 1, out pos1_line, this.LanguageService.Preferences.TabSize);

        EditorHelpers.ReformatSpanInView(this, textView, new TextSpan()
        {
            iStartLine = pos1_line,
            iStartIndex = pos1_col,
            iEndLine = current_line,
            iEndIndex = current_index
        });
    }

    /// <summary>
    /// After ':' it reindents a line whose first token is case or default. Other colons, such as
    /// those in ternaries or alternative syntax, are left alone.
    /// </summary>
    internal void FormatOnColon(IVsTextView textView)
    {
        if (textView == null || this.LanguageService.IsDebugging ||
            GetPhpLanguage().Preferences.IndentStyle != IndentingStyle.Smart ||
            !PhpLanguage.CheckFeature(Features.SmartIndent, true))
            return;

        int current_line, current_index;
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK ||
            !this.HasNonWhitespaceChar(current_line, current_index))
            return;

        var lineTokens = GetLineTokens(current_line);
        int firstTokenIndex = 0;
        // Leading whitespace tokens are skipped to reach the first real token of the line.
        while (firstTokenIndex < lineTokens.Length
                && lineTokens[firstTokenIndex].Token == (int)Tokens.T_WHITESPACE)
            firstTokenIndex++;

        // && binds tighter than ||. The method returns when the line holds only whitespace, or
        // when its first token is neither case nor default.
        if (firstTokenIndex >= lineTokens.Length
                || lineTokens[firstTokenIndex].Token != (int)Tokens.T_CASE
                && lineTokens[firstTokenIndex].Token != (int)Tokens.T_DEFAULT)
            return;

        var firstToken = lineTokens[firstTokenIndex];
        // The indent level comes from the line above. A negative result means none could be found,
        // and the line is left unchanged.
        int indentLevel = PhpViewFilter.GetIndentLevel(this.LanguageService, this.GetTextLines(), current_line - 1);

        if (indentLevel >= 0)
        {
            using (CompoundViewAction undoAction = new CompoundViewAction(textView, ErrorMessages.ResourceText40()))
            {
                this.SetText(
                    current_line, 0,
                    current_line, firstToken.StartIndex,
                    EditorHelpers.GetIndentString(this.LanguageService, indentLevel));
            }
        }
    }

    /// <summary>
    /// Replaces the typed doc-comment opening with a doc-comment template for the declaration below. Called after asterisk has been typed.
    /// </summary>
    private void CompleteDocComment(IVsTextView textView)
    {
        // The parsed scope must exist, even though the template is built from a fresh parse below.
        if (textView == null || this.GetDocumentState() == null || this.GetDocumentState().globalScope == null)
            return;

        int current_line, current_index;
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK)
            return;

        // At least three columns must precede the caret to hold the doc-comment opening.
        if (current_index < DOCUMENT_SEGMENT_REQUIRED_LENGTH)
            return;

        var segment = GetLine(current_line).TrimEnd();
        if (segment.Substring(current_index - DOCUMENT_SEGMENT_REQUIRED_LENGTH) != PHP_DOC_BEGIN ||
            !string.IsNullOrWhiteSpace(segment.Remove(current_index - DOCUMENT_SEGMENT_REQUIRED_LENGTH)))
            return;

        if (!PhpLanguage.CheckFeature(Features.PhpDoc, true))
            return;

        var tokens = GetLineTokens(current_line);

        TokenInfo beginToken = new TokenInfo();
        if (GetTokenInfoAt(tokens, current_index - 1, ref beginToken) == -1 || beginToken.Token != (int)Tokens.T_DOC_COMMENT) return;

        // An empty next line means there is no declaration directly below to document.
        var nextLine = GetLine(current_line + 1);
        if (string.IsNullOrEmpty(nextLine))
            return;

        var lineCount = GetLineCount();
        var lineLength = GetLineLength(lineCount - 1);

        // The program text leaves out the caret's line: text up to the start of that line, then
        // text from the next line to the end. The declaration that followed therefore moves up to
        // current_line, which is the line BuildPhpDoc searches for.
        string programText = this.GetText(0, 0, current_line, 0) + this.GetText(current_line + 1, 0, lineCount - 1, lineLength);

        if (GetPhpLanguage().GetAdvancedOptions().GetGeneralPage().GeneratePHPDoc)
        {
            var replace_string = BuildPhpDoc(programText, current_line, GetNewLine(current_line));
            if (replace_string != null)
                using (CompoundAction action = new CompoundAction(this, StringTable.GetString(1632543672)))
                {
                    textView.ReplaceTextOnLine(current_line, 0, GetLineLength(current_line), replace_string, replace_string.Length);
                }
        }
    }

    /// <summary>
    /// Adds closing html tag when '>' has been typed.
    /// </summary>
    private void CloseHtmlTag(IVsTextView textView)
    {
        if (textView == null)
            return;

        int current_line, current_index;
        if (textView.GetCaretPos(out current_line, out current_index) != VSConstants.S_OK)
            return;

        // The token just left of the caret holds the typed '>'. Nothing is added outside inline
        // HTML or when the HTML auto-close option is off.
        TokenInfo token = GetTokenInfo(current_line, current_index - 1);
        if (token.Token == (int)Tokens.T_INLINE_HTML && Devsense.VisualStudio.Html.VSUtils.HtmlAutoInsertCloseTag)
        {
            // A tag already closed with "/>" is left alone. The check needs at least two
            // characters before the caret.
            if (current_index > 2)
            {
                var current_line_text = GetLine(current_line);
                if (current_line_text.Substring(current_index - 2, 2) == "/>")
                    return;
            }

            string element = null;

            TokenCursor cursor = new TokenCursor(this, current_line, current_index - 1, true);

            // Tokens are read from cursor index 1 onward. The first token the HTML helper counts
            // as an attribute name decides the element name, provided the token after it has the
            // text from the string table. Reaching a tag-name token first, or running out of
            // tokens, ends without any change.
            int i = 1;
            TokenInfo tag;
            while (true)
            {
                tag = cursor.GetToken(i);
                if (tag == null) return;

                if (HtmlCompletionHelper.IsAttributeName(tag))
                {
                    if (cursor.GetText(i + 1) != StringTable.GetString(1632535499)) return;
                    element = cursor.GetText(i);
                    if (!string.IsNullOrEmpty(element)) break;
                    return;
                }

                if (HtmlCompletionHelper.IsTagName(tag))
                    return;

                i++;
            }

            string text;

            // For an element the schema lists as empty, the typed '>' (one column left of the
            // caret) is replaced by "/>" instead of adding a closing tag.
            if (Devsense.VisualStudio.Html.Schemas.Helpers.IsEmptyHtmlElement(element))
            {
                text = "/>";
                textView.ReplaceTextOnLine(current_line, current_index - 1, 1, text, text.Length);
                return;
            }

            int line_index = 1;
            var tag_source = HtmlCompletionHelper.TokenSource.Create(cursor, ref line_index);
            // Open tags are collected from the token source built at the cursor.
            string[] tag_stack = tag_source.GetOpenTags();

            // The closing tag is inserted only when the innermost open tag equals the element by
            // ordinal comparison, so a mismatch or an empty stack inserts nothing.
            if (string.Equals(ArrayExtensions.LastOrDefault(tag_stack), element, StringComparison.Ordinal))
            {
                var insert_string = "</" + element + ">";
                textView.ReplaceTextOnLine(current_line, current_index, 0, insert_string, insert_string.Length);
                // The caret is put back where it was, so it ends up between the opening and the
                // new closing tag.
                textView.SetCaretPos(current_line, current_index);
            }
        }
    }

    /// <summary>
    /// Returns false when there is no token at the position, or when the token is a comment, line
    /// comment, string or inline HTML; otherwise true. The formatting handlers use it to avoid
    /// acting inside such text.
    /// </summary>
    bool HasNonWhitespaceChar(int current_line, int current_index)
    {
        var info = this.GetTokenInfo(current_line, current_index);
        if (info == null ||
            info.Type == TokenType.Comment ||
            info.Type == TokenType.LineComment ||
            info.Type == TokenType.String ||
            info.Token == (int)Tokens.T_INLINE_HTML)
        {
            return false;
        }

        return true;
    }

    #endregion

    #region OnCommand

    /// <summary>
    /// Handles key press, used to provoke completion.
    /// </summary>
    public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID cmd, char ch)
    {
        // Typed characters run the formatting handlers before the code-sense check, so smart
        // indent and doc-comment templates work even when code sense is off.
        if (cmd == VSConstants.VSStd2KCmdID.TYPECHAR)
            OnType(textView, ch);

        if (!LanguageService.Preferences.EnableCodeSense)
            return;

        // A backspace re-reads the token at the caret only while a session is active, which keeps
        // an open list in step with the shorter word.
        if (cmd == VSConstants.VSStd2KCmdID.BACKSPACE)
        {
            var session = this.activeCompletion;
            if (session != null && session.IsActive())
                RefreshCompletionAtCaret(textView);
        }

        // The base handler runs for every command once code sense is on, after the PHP-specific
        // handling.
        base.OnCommand(textView, cmd, ch);
    }

    /// <summary>
    /// Called when characters are typed.
    /// </summary>
    private void OnType(IVsTextView textView, char typedChar)
    {
        // Each trigger character goes to one handler. All of them read the caret from the view, so
        // they act on the text after the character has been inserted.
        switch (typedChar)
        {
            case '{':
                IndentCurrentLine(textView, 1);
                break;
            case '}':
                ReindentBlockOnBrace(textView, 1, true);
                break;
            case ';':
                FormatOnSemicolon(textView);
                break;
            case ':':
                FormatOnColon(textView);
                break;
            case '*':
                CompleteDocComment(textView);
                break;
            case '>':
                CloseHtmlTag(textView);
                break;
        }

        // autocompletion
        var session = this.activeCompletion;
        // Completion work for the session follows the character handling, so it sees any
        // reformatting those handlers made.
        if (session != null && session.IsActive())
        {
            // get current caret pos
            int line, col;
            // The result is not checked. line and col then hold whatever the view returned.
            textView.GetCaretPos(out line, out col);
            TokenInfo info = this.GetTokenInfo(line, col);

            // if some word character is typed, refresh the completion list
            if (info != null && char.IsLetterOrDigit(typedChar) && (info.Trigger & TokenTriggers.MemberSelect) == 0)
            {
                Completion(textView, this.GetTokenInfo(line, col), ParseReason.MemberSelect);
            }

            CompletionSet completionSet = this.CompletionSet;
            // A character that cannot be part of a name (anything but a letter, digit or '_') ends
            // a session whose list is not shown yet.
            if (completionSet != null && !completionSet.IsDisplayed && !char.IsLetterOrDigit(typedChar) && typedChar != '_')
            {
                session.Dismiss();
            }
        }
    }

    #endregion

    #region PHP formatter

    internal void EnableOutlining()
    {
        // Both flags are set before BeginParse, so the parse this starts already sees outlining
        // enabled.
        this.IsInitialized = true;
        this.OutliningEnabled = true;
        this.BeginParse();
    }

    internal void ReformatSpanText(EditArray editArray, TextSpan span)
    {
        // The whole document text is respaced by SourceHolder.Format, whatever the span.
        // EditSpanBuilder turns the difference between old and new text into edits.
        var text = this.GetText();
        var holder = new SourceHolder(this);
        var formattedText = holder.Format(text);

        EditSpanBuilder.BuildEditSpans(text, formattedText, editArray);
    }

    #endregion

    /// <summary>
    /// Highlight sources are tried in a fixed order, and each later one runs only if nothing has
    /// been found yet: braces, then identifier references, then statement keyword pairs (both need
    /// the HighlightRefs option), then PHP tags in standalone files only.
    /// </summary>
    public override void MatchBraces(IVsTextView textView, int line, int col, TokenInfo info)
    {
        if (textView == null) return;

        List<TextSpan> spans = new List<TextSpan>();

        // matching { } ( ) [ ]
        AddBraceHighlights(line, col, spans);

        if (this.GetPhpLanguage().GetAdvancedOptions().GetGeneralPage().HighlightRefs)
        {
            if (spans.Count == 0)
                AddTokenHighlights(line, col, spans);

            if (spans.Count == 0)
                AddTokenPairHighlights(line, col, spans);
        }

        if (!HasBufferCoordinator() && spans.Count == 0)
        {
            PhpTagHighlighter.Highlight(this, line, col, spans);
        }

        // All collected spans go to the view in one call, using the flags from the preferences.
        if (spans.Count > 0)
        {
            var spansarr = spans.ToArray();
            textView.HighlightMatchingBrace(
              (uint)this.LanguageService.Preferences.HighlightMatchingBraceFlags, (uint)spansarr.Length,
              spansarr);
        }
    }

    /// <summary>
    /// Matches (), [], {} braces
    /// </summary>
    private void AddBraceHighlights(int line, int col, List<TextSpan> spans)
    {
        PhpLanguage.BraceMatcher.BraceToken leftMatchInfo, rightMatchInfo;
        // FindActiveTokens reports the brace tokens on either side of the caret. A left brace
        // counts only with a negative PriorityDelta and a right one only with a positive one. Both
        // may match, which gives up to four spans.
        if (PhpLanguage.FindActiveTokens(this, line, col, out leftMatchInfo, out rightMatchInfo))
        {
            PhpLanguage.BraceMatcher.BraceHandler handler;
            bool leftIsPreferred = leftMatchInfo != null && leftMatchInfo.PriorityDelta < 0;
            bool rightIsPreferred = rightMatchInfo != null && rightMatchInfo.PriorityDelta > 0;

            if (leftIsPreferred)
            {
                if (PhpLanguage.BraceMatcher.FindMatch(this, handler = new PhpLanguage.BraceMatcher.BraceHandler(), line, col))
                {
                    spans.Add(handler.GetLeft().GetTextSpan());
                    spans.Add(handler.GetRight().GetTextSpan());
                }
            }

            if (rightIsPreferred)
            {
                // For the right-hand brace the match is searched one column further, past the
                // brace itself.
                if (PhpLanguage.BraceMatcher.FindMatch(this, handler = new PhpLanguage.BraceMatcher.BraceHandler(), line, col + 1))
                {
                    spans.Add(handler.GetLeft().GetTextSpan());
                    spans.Add(handler.GetRight().GetTextSpan());
                }
            }
        }
    }

    /// <summary>
    /// Highlights all occurrences of the identifier or variable at the caret.
    /// </summary>
    private void AddTokenHighlights(int line, int col, List<TextSpan> spans)
    {
        var infos = this.GetLineTokens(line);
        if (infos == null || infos.Length == 0) return;

        var line_text = this.GetLine(line);

        // The token at the caret and the token just before it are both candidates, so a caret
        // right after a name still finds that name.
        TokenInfo info = new TokenInfo();
        Tuple<int, TokenInfo, string> info_forward;
        Tuple<int, TokenInfo, string> info_backward = null;
        info_forward = null;

        int index;
        if ((index = GetTokenInfoAt(infos, col, ref info)) >= 0 && IsReferenceToken(ref info))
        {
            info_forward = Tuple.Create(index, info, EditorHelpers.GetTokenText(info, line_text));
        }

        if ((index = GetTokenInfoAt(infos, col - 1, ref info)) >= 0 && IsReferenceToken(ref info))
        {
            // The token before the caret is kept only when it is a different token from the one at
            // the caret, so one name is not searched twice.
            if (info_forward == null || info_forward.Item1 != index)
                info_backward = Tuple.Create(index, info, EditorHelpers.GetTokenText(info, line_text));
        }

        if (info_forward != null || info_backward != null)
        {
            int offset = 0;

            // The whole document is scanned again with a fresh tokenizer. The running character
            // offset is turned into a line and column through the current snapshot of the text
            // buffer.
            var tokenizer = new Tokenizer(new StringReader(this.GetText()), PhpScanner.LexerFeatures);
            ITextBuffer textBuffer = EditorHelpers.GetTextBuffer(this.GetTextLines());
            ITextSnapshot snapshot = textBuffer.CurrentSnapshot;

            Tokens token;
            // Scanning stops once 100 or more spans are collected. Since each token may add up to
            // two spans, the list can end at 101.
            while ((token = tokenizer.GetNextToken()) != Tokens.EOF && spans.Count < 100)
            {
                AddMatchingToken(token, offset, tokenizer, spans, snapshot, info_forward);
                AddMatchingToken(token, offset, tokenizer, spans, snapshot, info_backward);
                offset += ((Lexer)tokenizer).TokenLength;
            }
        }
    }

    /// <summary>
    /// A token is added when its kind equals the candidate's and its text equals the candidate's
    /// text by ordinal comparison. A span starts at the mapped line and column and is TokenLength
    /// wide; the token under the caret is found as well.
    /// </summary>
    private static void AddMatchingToken(Tokens token, int offset, Tokenizer tokenizer, List<TextSpan> spans, ITextSnapshot snapshot, Tuple<int, TokenInfo, string> match)
    {
        int token_line, token_col;
        if (match != null &&
            match.Item2.Token == (int)token &&
            string.Equals(tokenizer.TokenText, match.Item3, StringComparison.Ordinal) &&
            EditorHelpers.TryGetLineAndColumn(snapshot, offset, out token_line, out token_col))
        {
            spans.Add(new TextSpan
            {
                iStartLine = token_line,
                iStartIndex = token_col,
                iEndLine = token_line,
                iEndIndex = token_col + ((Lexer)tokenizer).TokenLength
            });
        }
    }

    /// <summary>
    /// True for identifiers, variables and a fixed set of further token codes. These are the kinds
    /// whose occurrences AddTokenHighlights looks for.
    /// </summary>
    private static bool IsReferenceToken(ref TokenInfo info)
    {
        switch ((Tokens)info.Token)
        {
            case Tokens.T_STRING:
            case Tokens.T_VARIABLE:
            case (Tokens)219:
            case (Tokens)221:
            case (Tokens)222:
            case (Tokens)223:
            case (Tokens)224:
            case (Tokens)225:
            case (Tokens)255:
            case (Tokens)262:
            case (Tokens)263:
            case (Tokens)264:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches keywords of a statement, like if, else, while and their block ends.
    /// </summary>
    private void AddTokenPairHighlights(int line, int col, List<TextSpan> spans)
    {
        var infos = this.GetLineTokens(line);
        if (infos == null || infos.Length == 0)
            return;

        TokenInfo info = new TokenInfo();
        int index;
        // The token at the caret is tried first. If the statement highlighter finds a pair for it,
        // the token before the caret is not tried.
        if ((index = GetTokenInfoAt(infos, col, ref info)) >= 0 && StatementHighlighter.TryHighlight(this, ref info, line, col, spans))
            return;

        // The token before the caret is tried only when it is a different token. When the lookup
        // at the caret failed, index is -1 and never equals a valid index.
        int index_prev = GetTokenInfoAt(infos, col - 1, ref info);
        if (index_prev >= 0 && index != index_prev)
            StatementHighlighter.TryHighlight(this, ref info, line, col - 1, spans);
    }

    #region IPeekableSource Members

    /// <summary>
    /// Returns the spans of the brace pair around the caret, using the same preference rule as
    /// AddBraceHighlights. When both sides qualify, the right-hand brace wins because col is moved
    /// past it.
    /// </summary>
    public override bool GetPairExtents(IVsTextView view, int line, int col, out TextSpan span, out TextSpan pair)
    {
        bool result = false;
        span = new TextSpan();
        pair = new TextSpan();

        PhpLanguage.BraceMatcher.BraceToken leftMatchInfo, rightMatchInfo;
        if (PhpLanguage.FindActiveTokens(this, line, col, out leftMatchInfo, out rightMatchInfo))
        {
            PhpLanguage.BraceMatcher.BraceHandler selectedInfo;
            bool leftIsPreferred = leftMatchInfo != null && leftMatchInfo.PriorityDelta < 0;
            bool rightIsPreferred = rightMatchInfo != null && rightMatchInfo.PriorityDelta > 0;

            if (leftIsPreferred || rightIsPreferred)
            {
                if (rightIsPreferred)
                {
                    col++;
                }

                if (PhpLanguage.BraceMatcher.FindMatch(this, selectedInfo = new PhpLanguage.BraceMatcher.BraceHandler(), line, col))
                {
                    span = selectedInfo.GetLeft().GetTextSpan();
                    pair = selectedInfo.GetRight().GetTextSpan();
                    result = true;
                }
            }
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Returns the leading whitespace of the declaration's line, up to its first column. The start
    /// FirstOffset - FirstColumn + 1 steps back from the element's offset to the line start, given
    /// 1-based columns. For example, offset 104 and column 5 give start 100 and length 4. If the
    /// four characters are "  x ", only "  " is returned.
    /// </summary>
    private static string GetIndentPrefix(string lineText, Position position)
    {
        string prefix = lineText.Substring(position.FirstOffset - position.FirstColumn + 1, position.FirstColumn - 1);
        // An empty array given to TrimStart trims whitespace, so trimmed holds the prefix from its
        // first non-whitespace character on.
        string trimmed = prefix.TrimStart(new char[0]);
        if (trimmed.Length != 0)
        {
            return prefix.Remove(prefix.Length - trimmed.Length);
        }
        return prefix;
    }

    /// <summary>
    /// The three characters the caret must follow in CompleteDocComment, and the first line of
    /// every generated template.
    /// </summary>
    const int DOCUMENT_SEGMENT_REQUIRED_LENGTH = 3;
    const string PHP_DOC_BEGIN = "/**";

    /// <summary>
    /// The template lines are the opening, a line with the name, and one line per formal parameter.
    /// Each parameter line is formatted from the string table with the type hint plus a space, or
    /// null, and a prefixed parameter name. A return line is added only when the visitor found some
    /// return statement, and the closing line comes last.
    /// </summary>
    private static void AppendSignatureDoc(List<string> result, string name, Signature signature, List<Expression> returnExpressions)
    {
        result.Add(PHP_DOC_BEGIN);
        result.Add(" * " + name);
        foreach (FormalParam parameter in signature.FormalParams)
        {
            result.Add(string.Format(StringTable.GetString(1632543716),
                parameter.TypeHint != null ? EditorHelpers.GetTypeHintName(parameter.TypeHint) + " " : null,
                StringTable.GetString(1632540422) + parameter.Name.Value));
        }
        if (returnExpressions != null)
        {
            result.Add(" * @return type|void");
        }
        result.Add(" */");
    }

    /// <summary>
    /// Builds the doc comment for the declaration on the given line.
    /// Returns null if syntax invalid or there is no declaration.
    /// </summary>
    string BuildPhpDoc(string programText, int lineIndex, string newLine)
    {
        GlobalCode globalCode = GetPhpLanguage().Parse(this, programText);
        if (globalCode == null)
            return null;

        LineDeclarationVisitor finder = new LineDeclarationVisitor(lineIndex);
        finder.VisitGlobalCode(globalCode);

        // Each kind of element gives its own template lines and takes its indent from its own
        // declaration line. An element of a kind not listed leaves result empty, and null is
        // returned.
        if (finder.GetFoundElement() != null)
        {
            string indent = string.Empty;
            List<string> result = new List<string>();
            if (finder.GetFoundElement() is FunctionDecl)
            {
                var payload = (FunctionDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.EntireDeclarationPosition);
                AppendSignatureDoc(result, payload.Name.Value, payload.Signature, finder.GetFoundExpressions());
            }
            else if (finder.GetFoundElement() is MethodDecl)
            {
                var payload = (MethodDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.EntireDeclarationPosition);
                AppendSignatureDoc(result, payload.Name.Value, payload.Signature, finder.GetFoundExpressions());
            }
            else if (finder.GetFoundElement() is TypeDecl)
            {
                var payload = (TypeDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.EntireDeclarationPosition);
                result.Add(PHP_DOC_BEGIN);
                result.Add(" * " + payload.Name.Value);
                result.Add(" */");
            }
            else if (finder.GetFoundElement() is ConstantDecl)
            {
                var payload = (ConstantDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.Position);
                result.Add(PHP_DOC_BEGIN);
                result.Add(" * " + payload.Name.Value);
                result.Add(" */");
            }
            else if (finder.GetFoundElement() is FieldDecl)
            {
                var payload = (FieldDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.Position);
                result.Add(PHP_DOC_BEGIN);
                result.Add(" * @var " + payload.Name.Value);
                result.Add(" * @type TYPE");
                result.Add(" */");
            }
            else if (finder.GetFoundElement() is NamespaceDecl)
            {
                var payload = (NamespaceDecl)finder.GetFoundElement();
                indent = GetIndentPrefix(programText, payload.Position);
                result.Add(PHP_DOC_BEGIN);
                // The namespace line shows the qualified name without trailing backslashes.
                result.Add(StringTable.GetString(1632543798) + (" " + payload.QualifiedName.ToString().TrimEnd('\\')));
                result.Add(" */");
            }
            if (result.Count > 0)
            {
                return indent + string.Join(newLine + indent, result);
            }
        }
        return null;
    }

    #region Comments

    /// <summary>
    /// Line comments are off, so the framework takes its block path. The actual choice between
    /// block and line comments is made in CommentBlock.
    /// </summary>
    public override CommentInfo GetCommentFormat()
    {
        return new CommentInfo()
        {
            UseLineComments = false,
            BlockStart = StringTable.GetString(1632543828),
            BlockEnd = StringTable.GetString(1632540100),
            LineStart = StringTable.GetString(1632543837)
        };
    }

    public override TextSpan CommentSpan(TextSpan span)
    {
        // Starts as the given span so it is defined before the edit scope runs.
        TextSpan result = span;

        CommentInfo info = this.GetCommentFormat();

        // The commenting edits are grouped into one undo unit.
        using (CompoundActionScope edit = new CompoundActionScope(this, ErrorMessages.ResourceText19()))
        {
            result = CommentBlock(span, info.BlockStart, info.BlockEnd);
        }

        return result;
    }

    public override TextSpan UncommentSpan(TextSpan span)
    {
        CommentInfo info = this.GetCommentFormat();

        using (CompoundActionScope edit = new CompoundActionScope(this, ErrorMessages.ResourceText47()))
        {
            // The span is trimmed before its edges are examined, so surrounding whitespace does
            // not decide the comment kind.
            TrimSpan(ref span);

            span = UncommentBlock(span, info.BlockStart, info.BlockEnd);
        }

        return span;
    }

    /// <summary>
    /// Sets three flags for a span. First, whether the token at the start column of the first line
    /// with tokens is a block comment. Second, whether the token before the end column on the last
    /// line is a block comment. Third, whether the span mixes in tokens a line comment cannot
    /// enclose: a block comment or open tag anywhere, a close tag before the last line, or a close
    /// tag followed by more than whitespace on the last line.
    /// </summary>
    private void AnalyzeCommentState(TextSpan span, out bool hasStartBlockCommentOnBeginning, out bool hasEndBlockCommentOnEnd, out bool hasMixedTokensOnEdgesLines)
    {
        hasStartBlockCommentOnBeginning = hasEndBlockCommentOnEnd = hasMixedTokensOnEdgesLines = false;
        bool firstLinesCheck = false;
        TokenInfo lastActiveToken = null;

        for (int i = span.iStartLine; i <= span.iEndLine; i++)
        {
            var tokens = this.GetLineTokens(i);
            if (tokens == null) continue;

            for (int k = 0; k < tokens.Length; k++)
            {
                // lastActiveToken follows every token read, so it holds the last token before the
                // end line when that line has no tokens.
                var token = lastActiveToken = tokens[k];
                if (token == null) continue;

                // The non-short-circuit | keeps the flag true once set. Whole lines are checked,
                // not only the columns inside the span.
                hasMixedTokensOnEdgesLines = hasMixedTokensOnEdgesLines
                    | (HtmlCompletionHelper.IsBlockComment(token)
                    || token.Token == (int)Tokens.T_OPEN_TAG
                    || token.Token == (int)Tokens.T_OPEN_TAG_WITH_ECHO);

                if (token.Token == (int)Tokens.T_CLOSE_TAG)
                {
                    if (i != span.iEndLine)
                    {
                        hasMixedTokensOnEdgesLines = true;
                    }
                    else if (k != tokens.Length - 1)
                    {
                        for (int n = k + 1; n < tokens.Length; n++)
                        {
                            if (tokens[n].Type != TokenType.WhiteSpace)
                            {
                                hasMixedTokensOnEdgesLines = true;
                                break;
                            }
                        }
                    }
                }
            }

            // distinguish the type of comments and range of them
            if (!firstLinesCheck && tokens.Length > 0)
            {
                firstLinesCheck = true;
                var bt = new TokenInfo();
                hasStartBlockCommentOnBeginning = GetTokenInfoAt(tokens, span.iStartIndex, ref bt) >= 0 && HtmlCompletionHelper.IsBlockComment(bt);
            }

            if (i == span.iEndLine)
            {
                if (tokens.Length > 0)
                {
                    var et = new TokenInfo();
                    // The end column is exclusive, so the token at end - 1 is checked, clamped at
                    // 0 for a span ending at column 0.
                    hasEndBlockCommentOnEnd = GetTokenInfoAt(tokens, Math.Max(span.iEndIndex - 1, 0), ref et) >= 0 && HtmlCompletionHelper.IsBlockComment(et);
                }
                else
                {
                    hasEndBlockCommentOnEnd = HtmlCompletionHelper.IsBlockComment(lastActiveToken);
                }
            }
        }
    }

    /// <summary>
    /// Three outcomes. When both edges lie in block comments, the base block comment is applied
    /// with another pair of strings from the table. When there are no block-comment edges and no
    /// mixed tokens, every line gets a line-comment prefix. In every other case the span comes back
    /// unchanged and no edit is made.
    /// </summary>
    public override TextSpan CommentBlock(TextSpan span, string blockStart, string blockEnd)
    {
        bool hasStartBlockCommentOnBeginning, hasEndBlockCommentOnEnd, hasMixedTokensOnEdgesLines;
        AnalyzeCommentState(span, out hasStartBlockCommentOnBeginning, out hasEndBlockCommentOnEnd, out hasMixedTokensOnEdgesLines);

        if (hasStartBlockCommentOnBeginning && hasEndBlockCommentOnEnd)
        {
            return CommentBlockDefault(span);
        }

        if (!hasStartBlockCommentOnBeginning && !hasEndBlockCommentOnEnd && !hasMixedTokensOnEdgesLines)
        {
            return CommentLinesWith(span, StringTable.GetString(1632543837));
        }

        return span;
    }

    public override TextSpan CommentLines(TextSpan span, string lineStart)
    {
        return CommentLinesWith(span, lineStart);
    }

    /// <summary>
    /// Works in two passes. The first finds the smallest visual indent among non-blank lines. The
    /// second puts the prefix at that column on every non-blank line and turns the rest of the
    /// line's indent into spaces. Blank lines are skipped in both passes, and a span of only blank
    /// lines is returned unchanged.
    /// </summary>
    private TextSpan CommentLinesWith(TextSpan span, string lineStart)
    {
        var tabSize = LanguageService.Preferences.TabSize;
        int minIndent = -1;

        for (int i = span.iStartLine; i <= span.iEndLine; i++)
        {
            var line = this.GetLine(i);
            int firstNonwhite = EditorHelpers.FindFirstNonWhitespace(line);

            if (firstNonwhite >= 0)
            {
                int actualIndent = EditorHelpers.ComputeVisualColumn(line, firstNonwhite, tabSize);

                if (minIndent == -1 || actualIndent < minIndent)
                {
                    minIndent = actualIndent;
                }
            }
        }

        if (minIndent >= 0)
        {
            int lastLine = -1;
            int lastCol = -1;

            for (int i = span.iStartLine; i <= span.iEndLine; i++)
            {
                var line = this.GetLine(i);
                int firstNonwhite = EditorHelpers.FindFirstNonWhitespace(line);

                if (firstNonwhite >= 0)
                {
                    int actualIndent = EditorHelpers.ComputeVisualColumn(line, firstNonwhite, tabSize);

                    // For example, at tab size 4, "\tfoo" (visual 4) and "      bar" (visual 6)
                    // give minIndent 4. The second line becomes the indent string for 4, then the
                    // prefix, two spaces and "bar". Tabs beyond the minimum become spaces.
                    string newText = EditorHelpers.GetIndentString(this.LanguageService, minIndent)
                    + lineStart + new string(' ', actualIndent - minIndent);

                    this.SetText(i, 0, i, firstNonwhite, newText);

                    lastLine = i;
                    lastCol = GetLineLength(i);
                }
            }

            // The returned span starts at column 0 of the first line and ends at the end of the
            // last line that was changed.
            if (lastLine >= 0)
            {
                span.iStartIndex = 0;
                span.iEndLine = lastLine;
                span.iEndIndex = lastCol;
            }
        }

        return span;
    }

    private TextSpan CommentBlockDefault(TextSpan span)
    {
        return base.CommentBlock(span, StringTable.GetString(1632543846), StringTable.GetString(1632543858));
    }

    /// <summary>
    /// Collects block-comment tokens within the span. The first line starts at the token at the
    /// start column, and the last line ends at the token before the end column. With no block
    /// comments the lines are uncommented. When every block comment found is a doc comment, the
    /// base uncomment runs with the table's strings. Otherwise the span is returned unchanged.
    /// </summary>
    public override TextSpan UncommentBlock(TextSpan span, string blockStart, string blockEnd)
    {
        var tok = new TokenInfo();
        bool onlyDockBlockComments = true;
        bool hasBlockComment = false;

        for (int i = span.iStartLine; i <= span.iEndLine; i++)
        {
            var tokens = this.GetLineTokens(i);
            if (tokens == null) continue;

            int startrange = 0;
            int endrange = tokens.Length - 1;

            if (i == span.iStartLine)
            {
                startrange = GetTokenInfoAt(tokens, span.iStartIndex, ref tok);
                // A start or end column with no token skips that whole line from the scan.
                if (startrange < 0) continue;
            }

            if (i == span.iEndLine)
            {
                endrange = GetTokenInfoAt(tokens, Math.Max(span.iEndIndex - 1, 0), ref tok);
                if (endrange < 0) continue;
            }

            for (int k = startrange; k <= endrange; k++)
            {
                tok = tokens[k];
                if ((tok != null) && HtmlCompletionHelper.IsBlockComment(tok))
                {
                    hasBlockComment = true;

                    if (!HtmlCompletionHelper.IsDocComment(tok))
                    {
                        onlyDockBlockComments = false;
                    }
                }
            }
        }

        if (hasBlockComment)
        {
            if (onlyDockBlockComments)
            {
                return base.UncommentBlock(span, StringTable.GetString(1632543846), StringTable.GetString(1632543858));
            }
        }
        else
        {
            return UncommentLinesDefault(span);
        }

        return span;
    }

    public override TextSpan UncommentLines(TextSpan span, string lineStart)
    {
        return UncommentLinesDefault(span);
    }

    /// <summary>
    /// Removes a leading '#' or "//" after the indentation of each line; other lines are left
    /// alone. For example, "  // x" (length 6) loses columns 2–3 and records lastCol 4, the new
    /// line length.
    /// </summary>
    private TextSpan UncommentLinesDefault(TextSpan span)
    {
        int lastLine = -1;
        int lastCol = -1;

        for (int i = span.iStartLine; i <= span.iEndLine; i++)
        {
            string line = this.GetLine(i);
            int firstNonwhite = 0;
            while (firstNonwhite < line.Length && Char.IsWhiteSpace(line[firstNonwhite])) ++firstNonwhite;

            if (firstNonwhite < line.Length)
            {
                int commentLength;
                if (line[firstNonwhite] == '#')
                {
                    commentLength = 1;
                }
                else
                {
                    // A single '/', or a line ending right after one, is not a line comment.
                    if (firstNonwhite + 1 >= line.Length || line[firstNonwhite] != '/' || line[firstNonwhite + 1] != '/')
                        continue;

                    commentLength = 2;
                }

                SetText(i, firstNonwhite, i, firstNonwhite + commentLength, string.Empty);

                lastLine = i;
                lastCol = line.Length - commentLength;
            }
        }

        if (lastLine >= 0)
        {
            span.iStartIndex = 0;
            span.iEndLine = lastLine;
            span.iEndIndex = lastCol;
        }

        return span;
    }

    #endregion

    #region Multi-file support

    /// <summary>
    /// Obtains the instance of <see cref="IVsTextBufferCoordinator"/> or <B>null</B> if the file is standalone.
    /// </summary>
    internal IVsTextBufferCoordinator GetBufferCoordinator()
    {
        // The lookup runs until it has been tried once. After that the cached value, possibly
        // null, is returned.
        return bufferCoordinator ?? LoadBufferCoordinator();
    }

    private IVsTextBufferCoordinator LoadBufferCoordinator()
    {
        if (bufferCoordinator == null && !coordinatorLookupDone)
        {
            // The flag is set before the lookup so that a failed lookup is not repeated.
            coordinatorLookupDone = true;
            var buffer = EditorHelpers.GetTextBuffer(GetTextLines());
            // The coordinator is read from the text buffer's property bag, keyed by the
            // coordinator interface type. It is left null when the property is absent.
            buffer.Properties.TryGetProperty<IVsTextBufferCoordinator>(typeof(IVsTextBufferCoordinator), out bufferCoordinator);
        }

        return bufferCoordinator;
    }

    /// <summary>
    /// With a coordinator, the path comes from the primary buffer that the coordinator maps this
    /// buffer into.
    /// </summary>
    public override string GetFilePath()
    {
        if (HasBufferCoordinator())
        {
            return EditorHelpers.GetBufferFilePath(GetTextLinesOrNull());
        }

        return base.GetFilePath();
    }

    public bool HasBufferCoordinator()
    {
        return GetBufferCoordinator() != null;
    }

    /// <summary>
    /// On the first call only, and only for a file with a coordinator, outlining on the unwrapped
    /// code view is switched to match OutliningEnabled. Later calls change nothing.
    /// </summary>
    internal void InitializeOutlining(IVsTextView textView)
    {
        if (!outliningChecked)
        {
            outliningChecked = true;

            if (HasBufferCoordinator())
            {
                IVsTextView codeView = TextViewWrapper.Unwrap(textView);

                if (OutliningEnabled)
                {
                    OutliningCommandHandler.EnableOutlining(codeView);
                    return;
                }

                OutliningCommandHandler.DisableOutlining(codeView);
            }
        }
    }

    /// <summary>
    /// Retrieves <see cref="IVsTextLines"/> corresponding to the file being edited by this <see cref="PhpSource"/> instance, if any.
    /// </summary>
    public IVsTextLines GetTextLinesOrNull()
    {
        // A standalone file has no primary buffer, so null is returned.
        if (GetBufferCoordinator() == null)
            return null;

        return TextBufferCoordinatorExtensions.GetPrimaryTextLines(GetBufferCoordinator());
    }

    /// <summary>
    /// With a coordinator, errors go to an ErrorSink2 that holds the coordinator and is capped at
    /// the preferences' maximum error count. Otherwise the base sink is used.
    /// </summary>
    public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
    {
        if (HasBufferCoordinator())
        {
            var maxErrorMessages = GetPhpLanguage().Preferences.MaxErrorMessages;
            return new ErrorSink2(reason, line, col, maxErrorMessages, GetBufferCoordinator());
        }

        return base.CreateAuthoringSink(reason, line, col);
    }

    public override DocumentTask CreateErrorTaskItem(TextSpan span, MARKERTYPE type, string errorString)
    {
        TextSpan mappedSpan;
        IVsTextLines srcBuffer;

        // With a coordinator, the task's span is mapped into the primary buffer and the task is
        // attached to that buffer, so the error list points at the file being edited.
        if (HasBufferCoordinator())
        {
            mappedSpan = TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpan(GetBufferCoordinator(), span);
            srcBuffer = GetTextLinesOrNull();
        }
        else
        {
            mappedSpan = span;
            srcBuffer = GetTextLines();
        }

        return new DocumentTask(
          this.LanguageService.Site,
          srcBuffer,
          type,
          mappedSpan,
          errorString);
    }

    #endregion

    private sealed partial class ChangeHolder
    {
        /// <summary>
        /// The single change that ShiftSpan applies. The instance exists so that ShiftSpan can be
        /// passed as a Func delegate to TextSpanShifter.
        /// </summary>
        public TextLineChange Change;

        public TextSpan ShiftSpan(TextSpan span)
        {
            TextSpan result;
            EditorHelpers.MapSpanAfterChange(Change, span, out result);
            return result;
        }
    }

    private sealed partial class CompletionSession
    {
        private readonly PhpSource owner;
        public readonly int caretLine;
        public readonly int caretColumn;
        private readonly IVsTextView textView;
        private TokenInfo triggerToken;
        private readonly ParseReason reason;
        /// <summary>
        /// Shared by every session of every source. Each run takes the next number, and a run acts
        /// only if its number is still the latest when its UI callback executes.
        /// </summary>
        private static int sessionCounter;
        /// <summary>
        /// Token of the latest rerun. It wins over triggerToken once set.
        /// </summary>
        private TokenInfo currentToken;
        /// <summary>
        /// Reset when work is queued and set when a run finishes, so IsActive counts a session as
        /// busy while work is pending.
        /// </summary>
        private readonly ManualResetEventSlim completedSignal = new ManualResetEventSlim(false);

        public CompletionSession(PhpSource owner, IVsTextView textView, int line, int column, TokenInfo token, ParseReason reason)
        {
            this.owner = owner;
            this.textView = textView;
            this.caretLine = line;
            this.caretColumn = column;
            this.triggerToken = token;
            this.reason = reason;

            // A list still shown from earlier is closed before the first run is queued.
            CompletionSet completionSet = GetCompletionSet();
            if (completionSet != null)
            {
                completionSet.Close();
            }

            ThreadPool.QueueUserWorkItem(new WaitCallback(RunCompletionWork));
        }

        private bool dismissed;

        /// <summary>
        /// A session is active until dismissed, while its work runs or the list it opened is shown.
        /// </summary>
        public bool IsActive()
        {
            if (dismissed)
                return false;

            CompletionSet completionSet = GetCompletionSet();
            // && binds before ||. The session is active while work is pending, or while it has
            // finished and the completion set is displayed.
            return !completedSignal.IsSet || completionSet != null && completionSet.IsDisplayed;
        }

        public void Dismiss()
        {
            // The flag is set before the list is closed. A run whose UI callback executes later
            // checks it and does not open a new list.
            dismissed = true;
            CompletionSet completionSet = GetCompletionSet();
            if (completionSet != null)
                completionSet.Close();
        }

        /// <summary>
        /// Runs the completion again for the token now at the caret.
        /// </summary>
        public void RunCompletionWork(TokenInfo info, int line)
        {
            // The new token is stored and the signal reset before queueing, so IsActive reports
            // busy until this run completes.
            currentToken = info;
            completedSignal.Reset();
            ThreadPool.QueueUserWorkItem(new WaitCallback(RunCompletionWork));
        }

        private void RunCompletionWork(object state)
        {
            // Of runs that overlap, only the one started last asks for the list.
            int run = Interlocked.Increment(ref sessionCounter);
            try
            {
                // StartCompletion must run on the UI thread. The check inside the callback uses
                // the counter value at that moment, so any later run supersedes this one.
                DocumentNavigator.InvokeOnUIThread(new Action(() =>
                {
                    if (!dismissed && run == sessionCounter)
                        owner.StartCompletion(textView, currentToken ?? triggerToken, reason);
                }));
            }
            catch (Exception ex)
            {
                ActivityLog.LogException(ex);
            }
            finally
            {
                // Set even when the invocation throws, so a failed run does not keep the session
                // active forever.
                completedSignal.Set();
            }
        }

        private CompletionSet GetCompletionSet()
        {
            return owner.CompletionSet;
        }
    }

    /// <summary>
    /// Finds the declaration that starts on the given line and collects its return expressions.
    /// </summary>
    private sealed partial class LineDeclarationVisitor : TreeVisitor
    {
        /// <summary>
        /// 0-based editor line. The parser's positions are 1-based, so the checks below subtract 1
        /// from them.
        /// </summary>
        private readonly int targetLine;
        private LangElement foundElement;
        private List<Expression> foundExpressions;

        public LineDeclarationVisitor(int line)
        {
            targetLine = line;
        }

        public LangElement GetFoundElement()
        {
            return foundElement;
        }

        private void SetFoundElement(LangElement element)
        {
            foundElement = element;
        }

        public List<Expression> GetFoundExpressions()
        {
            return foundExpressions;
        }

        private void SetFoundExpressions(List<Expression> expressions)
        {
            foundExpressions = expressions;
        }

        /// <summary>
        /// Whether the target line lies on the lines of the position.
        /// </summary>
        private bool IsTargetWithin(Position position)
        {
            return targetLine >= position.FirstLine - 1 && targetLine <= position.LastLine - 1;
        }

        /// <summary>
        /// A type outside the target line range is skipped with everything in it. A type whose own
        /// position starts on the target line is the result, and members are not visited. Otherwise
        /// its members are searched.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
            if (!IsTargetWithin(x.EntireDeclarationPosition))
                return;

            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
                return;
            }

            base.VisitTypeDecl(x);
        }

        /// <summary>
        /// A method is visited inside only when it is the result. The reset list then collects the
        /// return statements visited from here on, which AppendSignatureDoc uses to decide on a
        /// return line.
        /// </summary>
        public override void VisitMethodDecl(MethodDecl x)
        {
            if (!IsTargetWithin(x.EntireDeclarationPosition))
                return;

            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
                SetFoundExpressions(null);
                base.VisitMethodDecl(x);
            }
        }

        /// <summary>
        /// Same rule as for methods, for functions declared outside classes.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (!IsTargetWithin(x.EntireDeclarationPosition))
                return;

            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
                SetFoundExpressions(null);
                base.VisitFunctionDecl(x);
            }
        }

        /// <summary>
        /// Every return statement visited adds its expression, which may be null for a bare return.
        /// The list is created on the first one.
        /// </summary>
        public override void VisitJumpStmt(JumpStmt x)
        {
            if (x.Type == JumpStmt.Types.Return)
            {
                List<Expression> expressions = GetFoundExpressions();
                if (expressions == null)
                {
                    expressions = new List<Expression>();
                    SetFoundExpressions(expressions);
                }

                expressions.Add(x.Expression);
            }
        }

        /// <summary>
        /// Fields and constants have no body, so a match only records the element.
        /// </summary>
        public override void VisitFieldDecl(FieldDecl x)
        {
            if (!IsTargetWithin(x.Position))
                return;

            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
            }
        }

        public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
        {
            VisitConstantDecl(x);
        }

        public override void VisitClassConstantDecl(ClassConstantDecl x)
        {
            VisitConstantDecl(x);
        }

        public override void VisitConstantDecl(ConstantDecl x)
        {
            if (!IsTargetWithin(x.Position))
                return;

            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
            }
        }

        /// <summary>
        /// A namespace has no range check. It is the result when it starts on the target line, and
        /// otherwise its contents are searched.
        /// </summary>
        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            if (x.Position.FirstLine - 1 == targetLine)
            {
                SetFoundElement(x);
                return;
            }

            base.VisitNamespaceDecl(x);
        }
    }

    private sealed partial class SourceHolder
    {
        private PhpSource owner;

        public SourceHolder(PhpSource source)
        {
            owner = source;
        }

        /// <summary>
        /// Returns the text with regular spacing between the tokens of a line: one space around binary
        /// operators, after commas, semicolons and control keywords and inside the braces of a block; none
        /// inside brackets, before commas and semicolons, after unary operators and around -> and ::.
        /// Strings, comments, inline HTML, indentation and line breaks are left as they are.
        /// </summary>
        public string Format(string text)
        {
            // Whitespace tokens are collected in space and not copied. The next token decides
            // whether the collected space is kept, reduced to one space or dropped.
            var tokenizer = new Tokenizer(new StringReader(text), PhpScanner.LexerFeatures);
            var result = new StringBuilder(text.Length);
            var braces = new Stack<bool>();
            string space = string.Empty;
            Tokens last = Tokens.EOF, token;
            // lastUnary, lastBinary and lastBlock describe the token before, which GetSpacing
            // needs for the space after it. inString is true while inside a double-quoted,
            // backtick or heredoc string.
            bool lastUnary = false, lastBinary = false, lastBlock = false, inString = false;
            // Open parentheses, and the depth of the parameter list of a function or use clause, in
            // which & before a parameter is a reference whatever comes before it.
            int questions = 0, parentheses = 0, parameters = 0;
            // Set after function or use, until the next '(' starts its parameter list or a ';' or
            // brace ends the statement.
            bool signature = false;

            while ((token = tokenizer.GetNextToken()) != Tokens.EOF)
            {
                string tokenText = tokenizer.TokenText;
                if (token == Tokens.T_WHITESPACE || token == Tokens.T_WHITESPACEANDNEWLINE || token == Tokens.T_NEWLINE)
                {
                    space += tokenText;
                    continue;
                }

                if (inString)
                {
                    // The text of a string, up to the quote or label that ends it, is copied as it is.
                    result.Append(space).Append(tokenText);
                    space = string.Empty;
                    // The closing quote, backtick or heredoc end label leaves the string, and the
                    // spacing context restarts as after an operand.
                    if (token == (Tokens)'"' || token == (Tokens)'`' || token == Tokens.T_END_HEREDOC)
                    {
                        inString = false;
                        last = token;
                        lastUnary = lastBinary = lastBlock = false;
                    }
                    continue;
                }

                // Comments, tags and HTML keep the space before them and reset the spacing context.
                if (token == Tokens.T_COMMENT || token == Tokens.T_DOC_COMMENT || token == Tokens.T_INLINE_HTML ||
                    token == Tokens.T_OPEN_TAG || token == Tokens.T_OPEN_TAG_WITH_ECHO || token == Tokens.T_CLOSE_TAG)
                {
                    result.Append(space).Append(tokenText);
                    space = string.Empty;
                    // last is reset to EOF, so the token after a comment, tag or HTML keeps its
                    // written spacing.
                    last = Tokens.EOF;
                    lastUnary = lastBinary = lastBlock = false;
                    continue;
                }

                inString = token == (Tokens)'"' || token == (Tokens)'`' || token == Tokens.T_START_HEREDOC;
                bool operandBefore = IsOperandEnd(last);
                // '!', '~' and '@' are always unary. '-' and '+' are unary after a token that does
                // not end an operand. '&' is unary in that case too, and inside a parameter list,
                // where it marks a reference: "f(&$x)" stays joined.
                bool unary = token == (Tokens)'!' || token == (Tokens)'~' || token == (Tokens)'@' ||
                    !operandBefore && (token == (Tokens)'-' || token == (Tokens)'+') ||
                    token == (Tokens)'&' && (!operandBefore || parameters > 0);
                // A '?' is binary only after an operand, and a ':' only while a ternary is open.
                // This keeps ": " spacing away from case labels and alternative syntax.
                bool binary = !unary && (IsBinaryOperator(token) || token == (Tokens)'-' || token == (Tokens)'+' || token == (Tokens)'&' ||
                    token == Tokens.T_QUESTION && operandBefore || token == Tokens.T_COLON && questions > 0);
                if (token == Tokens.T_QUESTION && binary)
                    questions++;
                else if (token == Tokens.T_COLON && binary)
                    questions--;

                bool block = false;
                // A '{' directly after a variable, '$', ']', '->' or '::' is an access or dynamic
                // name, not a block, and is pushed as false. The matching '}' pops the same
                // answer, so only block braces get block spacing.
                if (token == Tokens.T_LBRACE)
                    braces.Push(block = last != Tokens.T_VARIABLE && last != Tokens.T_DOLLAR && last != Tokens.T_RBRACKET &&
                        last != Tokens.T_OBJECT_OPERATOR && last != Tokens.T_DOUBLE_COLON);
                else if (token == Tokens.T_RBRACE)
                    block = braces.Count > 0 && braces.Pop();

                // Between two tokens of a line the tokens decide the space; a run of spaces becomes one.
                string separator = space;
                // Whitespace containing a line break is kept as written, and so is the space after
                // a comment or tag. Only spacing within a line is changed.
                if (last != Tokens.EOF && space.IndexOf('\n') < 0 && space.IndexOf('\r') < 0)
                {
                    int spacing = GetSpacing(last, lastUnary, lastBinary, lastBlock, token, binary, block);
                    // A result of -1 keeps one space if any was written and none otherwise. For
                    // example, "$a=1" becomes "$a = 1" because '=' is binary, and "foo (" becomes
                    // "foo(".
                    separator = spacing == 0 || spacing < 0 && space.Length == 0 ? string.Empty : " ";
                }
                result.Append(separator).Append(tokenText);
                space = string.Empty;

                // ';' and braces end a statement, which closes any open ternary count and any
                // pending signature.
                if (token == Tokens.T_SEMI || token == Tokens.T_LBRACE || token == Tokens.T_RBRACE)
                {
                    questions = 0;
                    signature = false;
                }
                else if (token == Tokens.T_FUNCTION || token == Tokens.T_USE)
                    signature = true;
                else if (token == Tokens.T_LPAREN && ++parentheses > 0 && signature)
                {
                    // The '(' right after function or use opens the parameter list. Its depth is
                    // stored so that the matching ')' can end it.
                    parameters = parentheses;
                    signature = false;
                }
                else if (token == Tokens.T_RPAREN && parentheses-- == parameters)
                    parameters = 0;
                last = token;
                lastUnary = unary;
                lastBinary = binary;
                lastBlock = block;
            }

            // Whitespace after the last token, such as a final line break, is kept.
            return result.Append(space).ToString();
        }

        /// <summary>
        /// The space between two tokens on a line: -1 to keep what is written, 0 for none, 1 for one space.
        /// </summary>
        private static int GetSpacing(Tokens left, bool leftUnary, bool leftBinary, bool leftBlock, Tokens right, bool rightBinary, bool rightBlock)
        {
            // No space: before ',' ';' ')' ']', after '(' '[' or a namespace separator, around
            // '->' and '::', inside "?:" "??", between "<=" and a following '>', around increment
            // and decrement next to their operand, and after a unary operator.
            if (right == Tokens.T_COMMA || right == Tokens.T_SEMI || left == Tokens.T_LPAREN || left == Tokens.T_LBRACKET ||
                right == Tokens.T_RPAREN || right == Tokens.T_RBRACKET || left == Tokens.T_NS_SEPARATOR ||
                right == Tokens.T_NS_SEPARATOR && left == Tokens.T_STRING ||
                left == Tokens.T_OBJECT_OPERATOR || right == Tokens.T_OBJECT_OPERATOR || left == Tokens.T_DOUBLE_COLON || right == Tokens.T_DOUBLE_COLON ||
                left == Tokens.T_QUESTION && (right == Tokens.T_COLON || right == Tokens.T_QUESTION) ||
                left == Tokens.T_IS_SMALLER_OR_EQUAL && right == (Tokens)'>' ||
                (left == Tokens.T_INC || left == Tokens.T_DEC) && right == Tokens.T_VARIABLE ||
                (right == Tokens.T_INC || right == Tokens.T_DEC) && IsOperandEnd(left) || leftUnary)
                return 0;

            // One space around binary operators and after ',' and ';'.
            if (rightBinary || leftBinary || left == Tokens.T_COMMA || left == Tokens.T_SEMI)
                return 1;

            switch (right)
            {
                // '(' after a control keyword, function or use gets a space. After a name,
                // variable, ')' or ']' it gets none (call or index). After another token valid as
                // a method name it gets none, and anything else keeps what is written.
                case Tokens.T_LPAREN:
                    switch (left)
                    {
                        case Tokens.T_IF: case Tokens.T_ELSEIF: case Tokens.T_WHILE: case Tokens.T_FOR: case Tokens.T_FOREACH:
                        case Tokens.T_SWITCH: case Tokens.T_CATCH: case Tokens.T_FUNCTION: case Tokens.T_USE:
                            return 1;
                        case Tokens.T_STRING: case Tokens.T_VARIABLE: case Tokens.T_RPAREN: case Tokens.T_RBRACKET:
                            return 0;
                    }
                    return PhpScanner.IsValidTokenForMethodName(left) ? 0 : -1;

                // A block '{' gets one space after ')', a name, else, try, finally or do. A brace
                // that is not a block keeps its written spacing.
                case Tokens.T_LBRACE:
                    return rightBlock && (left == Tokens.T_RPAREN || left == Tokens.T_STRING || left == Tokens.T_ELSE ||
                        left == Tokens.T_TRY || left == Tokens.T_FINALLY || left == Tokens.T_DO) ? 1 : -1;

                case Tokens.T_RBRACE:
                    // A block '}' gets one space before it unless the block is empty, so "{}"
                    // stays joined.
                    return rightBlock && left != Tokens.T_LBRACE ? 1 : -1;

                // else, elseif, catch, finally and the while of a do-while get a space after a
                // block's closing brace.
                case Tokens.T_ELSE: case Tokens.T_ELSEIF: case Tokens.T_CATCH: case Tokens.T_FINALLY: case Tokens.T_WHILE:
                    return left == Tokens.T_RBRACE && leftBlock ? 1 : -1;

                case Tokens.T_USE:
                    return left == Tokens.T_RPAREN ? 1 : -1;
            }

            // The first token inside a block brace gets a space after the '{'.
            return left == Tokens.T_LBRACE && leftBlock ? 1 : -1;
        }

        /// <summary>Tokens that end an operand, after which + - and &amp; are binary.</summary>
        private static bool IsOperandEnd(Tokens token)
        {
            switch (token)
            {
                // The constant tokens count as operands too, so "__LINE__ - 1" keeps '-' binary.
                // "++" and "--" count as well, so in "$i++ - 1" the '-' is binary.
                case Tokens.T_VARIABLE: case Tokens.T_STRING: case Tokens.T_LNUMBER: case Tokens.T_DNUMBER:
                case Tokens.T_CONSTANT_ENCAPSED_STRING: case Tokens.T_RPAREN: case Tokens.T_RBRACKET: case (Tokens)'"':
                case (Tokens)'`': case Tokens.T_END_HEREDOC: case Tokens.T_INC: case Tokens.T_DEC: case Tokens.T_CLASS_C:
                case Tokens.T_TRAIT_C: case Tokens.T_FUNC_C: case Tokens.T_METHOD_C: case Tokens.T_LINE: case Tokens.T_FILE:
                case Tokens.T_DIR: case Tokens.T_NS_C:
                    return true;
            }
            return false;
        }

        /// <summary>Operators that always take an operand on each side.</summary>
        private static bool IsBinaryOperator(Tokens token)
        {
            switch (token)
            {
                case (Tokens)'=': case (Tokens)'<': case (Tokens)'>': case (Tokens)'*': case (Tokens)'/': case (Tokens)'%':
                case (Tokens)'.': case (Tokens)'|': case (Tokens)'^': case Tokens.T_PLUS_EQUAL: case Tokens.T_MINUS_EQUAL:
                case Tokens.T_MUL_EQUAL: case Tokens.T_DIV_EQUAL: case Tokens.T_CONCAT_EQUAL: case Tokens.T_MOD_EQUAL:
                case Tokens.T_AND_EQUAL: case Tokens.T_OR_EQUAL: case Tokens.T_XOR_EQUAL: case Tokens.T_SL_EQUAL:
                case Tokens.T_SR_EQUAL: case Tokens.T_POW_EQUAL: case Tokens.T_SL: case Tokens.T_SR: case Tokens.T_POW:
                case Tokens.T_IS_EQUAL: case Tokens.T_IS_NOT_EQUAL: case Tokens.T_IS_IDENTICAL: case Tokens.T_IS_NOT_IDENTICAL:
                case Tokens.T_IS_SMALLER_OR_EQUAL: case Tokens.T_IS_GREATER_OR_EQUAL: case Tokens.T_BOOLEAN_AND:
                case Tokens.T_BOOLEAN_OR: case Tokens.T_LOGICAL_AND: case Tokens.T_LOGICAL_OR: case Tokens.T_LOGICAL_XOR:
                case Tokens.T_DOUBLE_ARROW: case Tokens.T_INSTANCEOF:
                    return true;
            }
            return false;
        }
    }

    private sealed class PhpCompletionSet : CompletionSet
    {
        private readonly PhpSource owner;
        private IVsTextView textView;
        internal ISpanMapper spanTranslator;
        private bool bestMatchSelected;

        public PhpCompletionSet(ImageList imageList, PhpSource source)
            : base(imageList, source)
        {
            owner = source;
        }

        /// <summary>
        /// bestMatchSelected is cleared before the base Init, which may call GetBestMatch and set
        /// it. When a complete-word request finds a unique preselectable match, the list is
        /// dismissed right after it opens.
        /// </summary>
        public override void Init(IVsTextView textView, Declarations declarations, bool completeWord)
        {
            this.textView = textView;
            spanTranslator = textView as ISpanMapper;
            bestMatchSelected = false;

            base.Init(textView, declarations, completeWord);

            if (bestMatchSelected)
            {
                if (completeWord)
                {
                    Dismiss();
                }
            }
        }

        /// <summary>
        /// Selects the best match only when the declarations allow preselecting it, and flags it
        /// unique when it is the only match. Always returns S_OK, with flags 0 when no valid index
        /// was found.
        /// </summary>
        public override int GetBestMatch(string value, int length, out int index, out uint flags)
        {
            bool uniqueMatch;
            this.Declarations.GetBestMatch(value, out index, out uniqueMatch);
            flags = 0u;

            if (index >= 0 && index < GetCount())
            {
                var declarations = (PhpCompletionDeclarations)this.Declarations;
                if (declarations.CanPreselect(index))
                {
                    flags |= (uint)_GBM.GBM_SELECT;
                    if (uniqueMatch)
                    {
                        flags |= (uint)_GBM.GBM_UNIQUE;
                        bestMatchSelected = true;
                    }
                }
            }

            return VSConstants.S_OK;
        }

        public override int GetInitialExtent(out int line, out int startIdx, out int endIdx)
        {
            // While the base computes the extent, PhpSource.GetTokenInfoAt reads one column left
            // of the position it is given. The finally block resets the offset even if the base
            // throws.
            owner.tokenOffset = 1;
            try
            {
                int hr = base.GetInitialExtent(out line, out startIdx, out endIdx);
                // With a view that maps spans, the extent is translated through it, so the list
                // attaches to the right place in the view.
                if (Microsoft.VisualStudio.ErrorHandler.Succeeded(hr) && spanTranslator != null)
                {
                    TextSpan span = new TextSpan();
                    span.iStartLine = span.iEndLine = line;
                    span.iStartIndex = startIdx;
                    span.iEndIndex = endIdx;

                    TextSpan mapped = spanTranslator.MapSpan(span);

                    line = mapped.iStartLine;
                    startIdx = mapped.iStartIndex;
                    endIdx = mapped.iEndIndex;
                }

                return hr;
            }
            finally
            {
                owner.tokenOffset = 0;
            }
        }

        public override int OnCommitComplete()
        {
            // After a commit, the view filter of this text view is told about the auto-complete,
            // if the code window manager and the filter exist.
            CodeWindowManager manager = owner.GetPhpLanguage().GetCodeWindowManagerForSource(owner);
            if (manager != null)
            {
                ViewFilter filter = manager.GetFilter(textView);
                if (filter != null)
                {
                    filter.OnAutoComplete();
                }
            }

            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Aligns closing tags of embedded code blocks with their opening tags.
    /// </summary>
    private sealed class IndentEditor
    {
        private readonly LANGPREFERENCES preferences;
        private readonly PhpLanguage.ICommentSource commentSource;
        private readonly PhpSource owner;
        private readonly IVsTextLines textLines;

        /// <summary>
        /// Reads the primary text lines of the coordinator. Its edits are added only by
        /// FormatSpanEdits, and only when a coordinator exists.
        /// </summary>
        public IndentEditor(PhpSource source, PhpLanguage.ICommentSource commentSource)
        {
            this.commentSource = commentSource;
            preferences = PhpLanguagePreferences.GetLanguagePreferences(source.GetPhpLanguage());
            owner = source;
            textLines = source.GetTextLinesOrNull();
        }

        private string GetLineTextAt(int line, int column)
        {
            // The position is mapped into the primary buffer, and the text from column 0 up to the
            // mapped column is read there.
            TextBufferCoordinatorExtensions.MapSecondaryToPrimaryPosition(owner.GetBufferCoordinator(), ref line, ref column, true);

            string text;
            textLines.GetLineText(line, 0, line, column, out text);
            return text;
        }

        private static bool IsInRange(int value, int min, int max)
        {
            return value >= min && value <= max;
        }

        public void ApplyTabEdits(EditArray edits, TextSpan span)
        {
            // Each script section is a pair of 1-based positions: the open tag and the close tag.
            // Only sections whose close-tag line lies within the span and starts with the close
            // tag are changed.
            foreach (Tuple<Position, Position> pair in commentSource.GetScriptSections())
            {
                int startLine = pair.Item1.FirstLine - 1;
                int startColumn = pair.Item1.FirstColumn - 1;
                int endLine = pair.Item2.FirstLine - 1;

                TokenInfo closeTag = FindTokenOnLine(endLine, Tokens.T_CLOSE_TAG);
                if (closeTag != null && IsInRange(endLine, span.iStartLine, span.iEndLine))
                {
                    string prefix = GetLineTextAt(startLine, startColumn);
                    // The width covers everything before the open tag on its line, not only
                    // whitespace. Tabs count as tab size and other characters as 1, so "\t<p>" at
                    // tab size 4 gives 7.
                    int width = MeasureIndentWidth((int)preferences.uTabSize, prefix, -1);
                    string indent = PhpViewFilter.BuildIndentString(preferences.fInsertTabs != 0u, (int)preferences.uTabSize, width);

                    // The edit replaces everything before the close tag on its line with the
                    // computed indent.
                    TextSpan editSpan = new TextSpan()
                    {
                        iStartLine = endLine,
                        iEndLine = endLine,
                        iStartIndex = 0,
                        iEndIndex = closeTag.StartIndex
                    };
                    edits.Add(new EditSpan(editSpan, indent));
                }
            }
        }

        /// <summary>
        /// Visual width of the text up to limit characters, with -1 for the whole text. For
        /// example, "\t x" with limit 2 and tab size 4 gives 5.
        /// </summary>
        private static int MeasureIndentWidth(int tabSize, string text, int limit)
        {
            int width = 0;
            int count = limit == -1 ? text.Length : Math.Min(text.Length, limit);
            for (int i = 0; i < count; i++)
            {
                if (text[i] == '\t')
                    width += tabSize;
                else
                    width++;
            }
            return width;
        }

        /// <summary>
        /// The token is found only when it is the first token of the line, or the first one after
        /// leading whitespace. The latter is looked up one column past ScanToNonWhitespaceChar's
        /// result.
        /// </summary>
        private TokenInfo FindTokenOnLine(int line, Tokens token)
        {
            TokenInfo[] tokens = owner.GetLineTokens(line);
            Tokens first = (Tokens)tokens[0].Token;

            if (first == Tokens.T_WHITESPACE)
            {
                int position = owner.ScanToNonWhitespaceChar(line);
                TokenInfo info = owner.GetTokenInfo(line, position + 1);
                if (info.Token == (int)token)
                    return info;
            }
            else if (first == token)
            {
                return tokens[0];
            }

            return null;
        }
    }

    /// <summary>
    /// Computes indentation edits for a span of the document.
    /// </summary>
    private sealed partial class Formatter
    {
        /// <summary>
        /// Primary text lines, set only when a coordinator exists. GetLineTextAt reads from them
        /// after mapping a position.
        /// </summary>
        private IVsTextLines projectedTextLines;
        private IVsTextLines textLines;
        private PhpSource owner;
        private TokenCursor tokenCursor;
        private readonly LanguagePreferences preferences;
        private readonly GlobalCode globalCode;
        /// <summary>
        /// Depth of the current indent scope times the indent size. FormatLine subtracts it, so
        /// line levels count from the scope's own depth.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// expectedIndent and currentIndent hold the computed and the written width of the line
        /// formatted last. Continuation lines take their offset from these.
        /// </summary>
        private int expectedIndent;
        private int currentIndent;
        /// <summary>
        /// The shift applied to a statement line, reused for its continuation lines. It is cleared
        /// on every non-continuation line and computed again on the next continuation line.
        /// </summary>
        private int? cachedOffset;
        /// <summary>
        /// Width of the current scope's base, such as the indent of an open tag line that starts a
        /// PHP section.
        /// </summary>
        private int baseIndentWidth;
        /// <summary>
        /// Set for comment lines starting with '*'. It makes GetIndentString add one column and
        /// makes FormatLine return the expected width even when it has not changed.
        /// </summary>
        private bool keepIndent;
        /// <summary>
        /// Character offset of the last formatted part within its line: 0 for a whole line, the
        /// break position for a text part after an inserted break.
        /// </summary>
        private int pendingOffset;
        private TextSpan span;
        /// <summary>
        /// Difference between the expected width and the replaced length, for the part formatted
        /// last. Skipped lines set it to 0, and EnterIndentScope adds it to a scope's base once.
        /// </summary>
        private int lastDelta;
        private IndentScope currentScope;
        private int currentLine;
        private PhpLanguage.ICommentSource commentSource;
        /// <summary>
        /// Indent strings for widths 1 to 59, built on first use.
        /// </summary>
        private string[] indentCache = new string[60];
        private Stack<int> blockStack = new Stack<int>();

        internal Formatter(PhpSource source)
        {
            owner = source;
            textLines = source.GetTextLines();
            preferences = source.LanguageService.Preferences;

            if (owner.GetBufferCoordinator() != null)
            {
                projectedTextLines = source.GetTextLinesOrNull();
            }

            // Creating a Formatter parses the document. A failed parse leaves globalCode null, and
            // FormatSpanEdits then makes no edits.
            globalCode = source.GetGlobalCode(out commentSource);
        }

        private TokenCursor GetTokenCursor()
        {
            // The cursor is created once, at the start of the buffer, and later calls only take
            // slices of it.
            return tokenCursor ?? (tokenCursor = new TokenCursor(textLines, 0, 0, false));
        }

        public ReformatterOptions GetReformatterOptions()
        {
            return ((PhpLanguage)owner.LanguageService).GetReformatterOptions();
        }

        public TextSpan GetSpan()
        {
            return span;
        }

        public PhpSource GetOwner()
        {
            return owner;
        }

        private bool IsKeepIndent()
        {
            return keepIndent;
        }

        private void SetKeepIndent(bool value)
        {
            keepIndent = value;
        }

        internal TextSpan ShiftSpanOneBased(TextSpan value)
        {
            value.iStartLine = value.iStartLine + 1;
            value.iStartIndex = value.iStartIndex + 1;
            value.iEndLine = value.iEndLine + 1;
            value.iEndIndex = value.iEndIndex + 1;
            return value;
        }

        internal ShortPosition ShiftPositionOneBased(ShortPosition position)
        {
            position.Column = position.Column + 1;
            position.Line = position.Line + 1;
            return position;
        }

        internal ShortPosition ShiftPositionZeroBased(ShortPosition position)
        {
            position.Column = position.Column - 1;
            position.Line = position.Line - 1;
            return position;
        }

        internal TextSpan FindNextTokenSpan(ShortPosition position, Tokens[] tokens)
        {
            return FindTokenSpan(position, true, false, tokens);
        }

        internal TextSpan FindPreviousTokenSpan(ShortPosition position, Tokens[] tokens)
        {
            return FindTokenSpan(position, false, false, tokens);
        }

        /// <summary>
        /// Returns the first token of any of the given kinds, scanning from the position in the
        /// given direction; skipFirst passes over the token at the position itself. The result is a
        /// one-line span. If no such token exists, InvalidOperationException is thrown, so callers
        /// never get an empty span.
        /// </summary>
        internal TextSpan FindTokenSpan(ShortPosition position, bool direction, bool skipFirst, Tokens[] tokens)
        {
            TokenCursor cursor = GetTokenCursor().Slice(position.Line, position.Column, direction);
            TokenInfo info;
            int index = skipFirst ? 1 : 0;

            while ((info = cursor.GetToken(index)) != null)
            {
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (info.Token == (int)tokens[i])
                    {
                        TextSpan result = new TextSpan();
                        result.iStartLine = cursor.GetLine(index);
                        result.iEndLine = result.iStartLine;
                        result.iStartIndex = info.StartIndex;
                        result.iEndIndex = info.EndIndex;
                        return result;
                    }
                }

                index++;
            }

            throw new InvalidOperationException(StringTable.GetString(1632543635));
        }

        /// <summary>
        /// Inline HTML, a close tag, and a position without a token (token 0) are ignored.
        /// </summary>
        internal bool IsIgnoredTokenAt(ShortPosition position)
        {
            TokenInfo info = GetOwner().GetTokenInfo(position.Line, position.Column);
            return info.Token == (int)Tokens.T_INLINE_HTML || info.Token == (int)Tokens.T_CLOSE_TAG || info.Token == 0;
        }

        /// <summary>
        /// True only when the first token from the position that is not whitespace or a comment is
        /// a close tag. That tag's span is returned.
        /// </summary>
        internal bool TryFindCloseBraceAfter(ShortPosition position, out TextSpan result)
        {
            TokenCursor cursor = GetTokenCursor().Slice(position.Line, position.Column, false);
            result = default(TextSpan);

            TokenInfo info;
            int index = 0;
            while ((info = cursor.GetToken(index)) != null)
            {
                if (info.Type != TokenType.Comment && info.Type != TokenType.WhiteSpace && info.Type != TokenType.LineComment)
                {
                    if (info.Token == (int)Tokens.T_CLOSE_TAG)
                    {
                        result = cursor.GetSpan(index);
                        return true;
                    }

                    return false;
                }

                index++;
            }

            return false;
        }

        /// <summary>
        /// True only when the first significant token from index 1 on is an open tag. The token at
        /// index 0 is not examined.
        /// </summary>
        internal bool TryFindOpenBraceAfter(ShortPosition position, out TextSpan result)
        {
            TokenCursor cursor = GetTokenCursor().Slice(position.Line, position.Column, true);
            result = default(TextSpan);

            TokenInfo info;
            int index = 1;
            while ((info = cursor.GetToken(index)) != null)
            {
                if (info.Type != TokenType.Comment && info.Type != TokenType.WhiteSpace && info.Type != TokenType.LineComment)
                {
                    if (info.Token == (int)Tokens.T_OPEN_TAG || info.Token == (int)Tokens.T_OPEN_TAG_WITH_ECHO)
                    {
                        result = cursor.GetSpan(index);
                        return true;
                    }

                    return false;
                }

                index++;
            }

            return false;
        }

        private static ShortPosition StartPosition(TextSpan value)
        {
            return new ShortPosition(value.iStartLine, value.iStartIndex);
        }

        private static ShortPosition EndPosition(TextSpan value)
        {
            return new ShortPosition(value.iEndLine, value.iEndIndex);
        }

        internal ShortPosition FindBlockStartPosition(ShortPosition position)
        {
            // The nearest control keyword is found from the position. For else, case and default,
            // the block starts at the end of the colon, brace or semicolon found from that
            // keyword.
            TextSpan keyword = FindPreviousTokenSpan(position, new Tokens[]
            {
                Tokens.T_IF, Tokens.T_FOR, Tokens.T_FOREACH, Tokens.T_WHILE, Tokens.T_SWITCH,
                Tokens.T_ELSE, Tokens.T_ELSEIF, Tokens.T_CASE, Tokens.T_DEFAULT
            });

            TokenInfo info = GetOwner().GetTokenInfo(keyword.iStartLine, keyword.iEndIndex);
            if (info.Token == (int)Tokens.T_ELSE || info.Token == (int)Tokens.T_CASE || info.Token == (int)Tokens.T_DEFAULT)
            {
                return EndPosition(FindPreviousTokenSpan(EndPosition(keyword), new Tokens[] { Tokens.T_COLON, Tokens.T_LBRACE, Tokens.T_SEMI }));
            }

            // For the other keywords, the condition's '(' is matched to its ')', and the block
            // starts at the end of the first ':' or '{' found from there. Invalid is returned when
            // the parentheses do not match.
            keyword = FindPreviousTokenSpan(EndPosition(keyword), new Tokens[] { Tokens.T_LPAREN });

            var handler = new PhpLanguage.BraceMatcher.BraceHandler();
            if (PhpLanguage.BraceMatcher.FindMatch(GetOwner(), handler, keyword.iStartLine, keyword.iStartIndex + 1))
            {
                ShortPosition closePosition = new ShortPosition()
                {
                    Line = handler.GetRight().GetTextSpan().iEndLine,
                    Column = handler.GetRight().GetTextSpan().iEndIndex
                };
                return EndPosition(FindPreviousTokenSpan(closePosition, new Tokens[] { Tokens.T_COLON, Tokens.T_LBRACE }));
            }

            return ShortPosition.Invalid;
        }

        /// <summary>
        /// The token at the position is skipped, so a block end directly at it is not returned
        /// again.
        /// </summary>
        internal ShortPosition FindBlockEndPosition(ShortPosition position)
        {
            return EndPosition(FindTokenSpan(position, false, true, new Tokens[]
            {
                Tokens.T_ELSE, Tokens.T_ELSEIF, Tokens.T_ENDIF, Tokens.T_ENDFOR,
                Tokens.T_ENDFOREACH, Tokens.T_ENDSWITCH, Tokens.T_ENDWHILE, Tokens.T_RBRACE
            }));
        }

        /// <summary>
        /// True when the first non-whitespace token of the 0-based line closes a block or continues
        /// an if: '}', an end keyword, else or elseif. Such lines take the indent of their
        /// statement instead of a continuation indent.
        /// </summary>
        internal bool IsBlockCloseLine(int line)
        {
            int position = GetOwner().ScanToNonWhitespaceChar(line);
            TokenInfo info = GetOwner().GetTokenInfo(line, position + 1);

            if (info.Token == (int)Tokens.T_RBRACE ||
                info.Token == (int)Tokens.T_ENDFOR ||
                info.Token == (int)Tokens.T_ENDFOREACH ||
                info.Token == (int)Tokens.T_ENDIF ||
                info.Token == (int)Tokens.T_ENDSWITCH ||
                info.Token == (int)Tokens.T_ENDWHILE ||
                info.Token == (int)Tokens.T_ELSE ||
                info.Token == (int)Tokens.T_ELSEIF)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the start column of the last non-whitespace token on the same line, reading from
        /// the cursor slice. It stops at an open tag or when the line changes. With a coordinator
        /// the column is mapped into the primary buffer, and the mapped line is dropped. Without
        /// any such token it returns 0.
        /// </summary>
        private int GetLastTokenStartIndex(int line, int column)
        {
            TokenInfo info;
            TokenInfo last = null;
            TokenCursor cursor = GetTokenCursor().Slice(line, column, true);

            int index = 0;
            while ((info = cursor.GetToken(index)) != null)
            {
                if (line != cursor.GetLine(index) || info.Token == (int)Tokens.T_OPEN_TAG || info.Token == (int)Tokens.T_OPEN_TAG_WITH_ECHO)
                    break;

                if (info.Type != TokenType.WhiteSpace)
                    last = info;

                index++;
            }

            if (last != null)
            {
                int startIndex = last.StartIndex;
                if (GetOwner().GetBufferCoordinator() != null)
                {
                    int mappedLine = line;
                    TextBufferCoordinatorExtensions.MapSecondaryToPrimaryPosition(owner.GetBufferCoordinator(), ref mappedLine, ref startIndex, true);
                }

                return startIndex;
            }

            return 0;
        }

        /// <summary>
        /// Measures the line's visual width up to the last token's start column.
        /// </summary>
        private int GetIndentWidthAt(int line, int column)
        {
            int tokenStart = GetLastTokenStartIndex(line, column);
            string text = GetLineTextAt(ref line, ref column);
            return MeasureIndentWidth(text, tokenStart);
        }

        private int MeasureIndentWidth(string text, int limit)
        {
            int width = 0;
            int count = limit == -1 ? text.Length : Math.Min(text.Length, limit);
            for (int i = 0; i < count; i++)
            {
                if (text[i] == '\t')
                    width += preferences.TabSize;
                else
                    width++;
            }
            return width;
        }

        /// <summary>
        /// With a coordinator, the caller's line and column are mapped into the primary buffer and
        /// the text comes from there. The caller sees the mapped values through ref.
        /// </summary>
        private string GetLineTextAt(ref int line, ref int column)
        {
            string text;
            if (owner.GetBufferCoordinator() != null)
            {
                TextBufferCoordinatorExtensions.MapSecondaryToPrimaryPosition(owner.GetBufferCoordinator(), ref line, ref column, true);
                text = EditorHelpers.GetLineText(projectedTextLines, line);
            }
            else
            {
                text = EditorHelpers.GetLineText(textLines, line);
            }

            return text;
        }

        private int ComputeIndent(int line, int column, bool isFirst, bool useTokens)
        {
            int width = 0;
            if (useTokens)
            {
                // On the buffer's first line, the first element is measured one column further.
                width = GetIndentWidthAt(line, isFirst && line == 0 ? column + 1 : column);
            }
            else
            {
                string text = GetLineTextAt(ref line, ref column);
                width = MeasureIndentWidth(text, column);
                if (isFirst && line == 0)
                    width++;
            }

            return width;
        }

        private int MeasureLineIndent(int line, out int length)
        {
            string text = EditorHelpers.GetLineText(textLines, line);
            return MeasureIndentPrefix(text, out length);
        }

        /// <summary>
        /// Counts only the leading spaces and tabs. length receives how many characters that was.
        /// For example, " \tx" at tab size 4 gives width 5 and length 2.
        /// </summary>
        private int MeasureIndentPrefix(string text, out int length)
        {
            int width = 0;
            int i = 0;
            for (; i < text.Length; i++)
            {
                if (text[i] == ' ')
                {
                    width++;
                }
                else
                {
                    if (text[i] != '\t')
                        break;

                    width += preferences.TabSize;
                }
            }

            length = i;
            return width;
        }

        /// <summary>
        /// The argument is a width in columns, passed on as such to EditorHelpers.GetIndentString.
        /// Zero or less gives "". Widths below 60 are cached, and larger widths are built on every
        /// call.
        /// </summary>
        private string GetIndentString(int level)
        {
            if (IsKeepIndent())
                level++;

            if (level > 0)
            {
                if (level < 60)
                {
                    if (indentCache[level] == null)
                        indentCache[level] = EditorHelpers.GetIndentString(owner.LanguageService, level);

                    return indentCache[level];
                }

                return EditorHelpers.GetIndentString(owner.LanguageService, level);
            }

            return string.Empty;
        }

        /// <summary>
        /// True when the first non-whitespace character is '*', the shape of inner doc-comment
        /// lines. A blank line gives false.
        /// </summary>
        private static bool IsDocCommentLine(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    return text[i] == '*';
                }
            }

            return false;
        }

        private static bool IsBlankLine(string text)
        {
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                    return false;
            }

            return true;
        }

        private int FindPreviousNonBlankLine(int line, out string text)
        {
            while (line > 0)
            {
                line--;
                string lineText = EditorHelpers.GetLineText(textLines, line);
                if (!IsBlankLine(lineText))
                {
                    text = lineText;
                    return line;
                }
            }

            text = EditorHelpers.GetLineText(textLines, line);
            return line;
        }

        /// <summary>
        /// Lines are processed top to bottom so that continuation offsets and lastDelta carry from
        /// one line to the next. No edits are applied until all have been collected, and any
        /// exception is logged and leaves the buffer unchanged.
        /// </summary>
        internal void FormatSpanEdits(EditArray edits, TextSpan formatSpan)
        {
            try
            {
                int indentLength;
                bool skip = false;

                if (globalCode == null)
                    return;

                // The visitor runs over the whole tree, but edits are made only for lines inside
                // the span.
                LineFormat[] formats = BuildLineFormats(ref formatSpan);
                string text = string.Empty;
                int length = 0;

                for (int line = formatSpan.iStartLine; line <= formatSpan.iEndLine; line++)
                {
                    int indent;
                    currentLine = line;
                    textLines.GetLengthOfLine(line, out length);
                    textLines.GetLineText(line, 0, line, length, out text);
                    // The scope is entered before the empty-line check, so an empty line can still
                    // move the formatter into a new scope.
                    EnterIndentScope(ref formats[line]);

                    // Only zero-length lines are skipped here. Whitespace-only lines are still
                    // formatted.
                    if (text.Length != 0)
                    {
                        SetKeepIndent(false);
                        skip = false;

                        TokenInfo[] tokens = GetOwner().GetLineTokens(line);
                        // HTML, open and close tags, and strings, such as the inner lines of a
                        // heredoc, keep their text. Comment lines starting with '*' get the extra
                        // doc-comment column.
                        switch ((Tokens)tokens[0].Token)
                        {
                            case Tokens.T_INLINE_HTML:
                                skip = true;
                                break;
                            case Tokens.T_OPEN_TAG:
                            case Tokens.T_OPEN_TAG_WITH_ECHO:
                                skip = true;
                                break;
                            case Tokens.T_COMMENT:
                            case Tokens.T_DOC_COMMENT:
                            case Tokens.T_COMMENT_END:
                                if (IsDocCommentLine(text))
                                    SetKeepIndent(true);
                                break;
                            case Tokens.T_WHITESPACE:
                                int position = GetOwner().ScanToNonWhitespaceChar(line);
                                // A line that starts with whitespace followed by a close tag is
                                // skipped too. IndentEditor may align it later.
                                TokenInfo next = GetOwner().GetTokenInfo(line, position + 1);
                                if (next.Token == (int)Tokens.T_CLOSE_TAG)
                                    skip = true;
                                break;
                            case Tokens.T_CLOSE_TAG:
                                skip = true;
                                break;
                        }

                        if (tokens[0].Type == TokenType.String)
                            skip = true;

                        if (!skip)
                        {
                            indent = FormatLine(text, formats[line], out indentLength, 0);
                        }
                        else
                        {
                            // A skipped line reports no indent. lastDelta is cleared so a scope
                            // entered after it is not shifted.
                            indentLength = -1;
                            indent = -1;
                            lastDelta = 0;
                        }

                        TextSpan editSpan = new TextSpan() { iStartLine = line, iEndLine = line, iStartIndex = 0 };

                        // A line with inserted breaks is rebuilt in full, and the edit covers the
                        // whole line. Otherwise only the leading whitespace is replaced, and only
                        // when its width has to change.
                        if (formats[line].continuationLines != null)
                        {
                            string newText = ApplyFormattedText(text, ref formats[line], indent, indentLength);
                            editSpan.iEndIndex = length;
                            edits.Add(new EditSpan(editSpan, newText));
                        }
                        else if (indent != -1)
                        {
                            editSpan.iEndIndex = Math.Max(0, indentLength);
                            edits.Add(new EditSpan(editSpan, GetIndentString(indent)));
                        }
                    }
                }

                // Close-tag alignment in projected buffers is added to the same edit array, so all
                // edits are applied in one batch.
                if (owner.GetBufferCoordinator() != null)
                {
                    IndentEditor editor = new IndentEditor(owner, commentSource);
                    editor.ApplyTabEdits(edits, formatSpan);
                }

                edits.ApplyEdits();
            }
            catch (Exception ex)
            {
                ActivityLog.LogException(ex);
            }
        }

        /// <summary>
        /// Acts only when the line's scope differs from the current one. A scope's base is shifted
        /// by the last line's delta only the first time it is entered, as marked by baseApplied.
        /// For example, depth 2 and indent size 4 set indentLevel to 8.
        /// </summary>
        private void EnterIndentScope(ref LineFormat format)
        {
            if (currentScope != format.scope)
            {
                currentScope = format.scope;
                if (currentScope == null)
                    return;

                if (!currentScope.baseApplied)
                {
                    currentScope.baseWidth += lastDelta;
                    currentScope.baseApplied = true;
                }

                baseIndentWidth = currentScope.baseWidth;
                indentLevel = currentScope.depth * preferences.IndentSize;
            }
        }

        /// <summary>
        /// Nearest scope at or above the index, or null when no line above has one.
        /// </summary>
        private static IndentScope FindScopeAt(ref LineFormat[] formats, int index)
        {
            for (; index >= 0; index--)
            {
                if (formats[index].scope != null)
                    return formats[index].scope;
            }

            return null;
        }

        private LineFormat[] BuildLineFormats(ref TextSpan formatSpan)
        {
            span = formatSpan;

            // The visitor needs the line count to size its per-line arrays, and the span stored
            // above is what IsInSpan reads.
            FormattingVisitor visitor = new FormattingVisitor(this, owner.GetLineCount());
            visitor.VisitGlobalCode(globalCode);
            LineFormat[] formats = visitor.GetLineFormats();

            currentIndent = 0;
            cachedOffset = 0;
            return formats;
        }

        /// <summary>
        /// Rebuilds a line that has inserted breaks. shift tracks how far edits so far have moved
        /// the original offsets, and the keys are sorted, so each break lands after the ones before
        /// it. For example, an indent of 4 replacing 0 characters gives shift 4. A break at key 10
        /// then inserts "\r\n" at 14, and shift becomes 6.
        /// </summary>
        protected string ApplyFormattedText(string text, ref LineFormat format, int indent, int indentLength)
        {
            StringBuilder builder = new StringBuilder(text);
            int shift = 0;
            string indentText;

            if (indent != -1)
            {
                indentText = GetIndentString(indent);
                builder.Remove(0, indentLength);
                builder.Insert(0, indentText);
                shift = indentText.Length - indentLength;
            }

            foreach (KeyValuePair<int, LineFormat> pair in format.continuationLines)
            {
                LineFormat lineFormat = pair.Value;
                // Each part after a break may belong to another scope, such as the inside of a
                // block that was on one line.
                EnterIndentScope(ref lineFormat);

                string newLine = owner.GetNewLine(Math.Max(0, currentLine - 1));
                builder.Insert(pair.Key + shift, newLine);
                shift += newLine.Length;

                string rest = builder.ToString(pair.Key + shift, builder.Length - (pair.Key + shift));
                // The text after the break is formatted as a line of its own. The break offset
                // becomes pendingOffset and is subtracted in lastDelta.
                indent = FormatLine(rest, pair.Value, out indentLength, pair.Key);
                if (indent != -1)
                {
                    indentText = GetIndentString(indent);
                    builder.Remove(pair.Key + shift, indentLength);
                    builder.Insert(pair.Key + shift, indentText);
                    shift += indentText.Length - indentLength;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the width the line must get, or -1 to leave it. For an ordinary line the width
        /// is baseIndentWidth + indentUnits × IndentSize − indentLevel. For example, base 8, 3
        /// units, indent size 4 and indentLevel 8 give 12.
        /// </summary>
        protected int FormatLine(string text, LineFormat format, out int indentLength, int offset)
        {
            indentLength = -1;

            if (text.Length > 0)
            {
                if (format.IsContinuation())
                {
                    // The first continuation line after a statement fixes the offset: how far the
                    // statement's line was moved. For example, written 2 and expected 4 give
                    // offset 2, so a continuation written at 6 is moved to 8 and keeps its
                    // alignment.
                    if (!cachedOffset.HasValue)
                        cachedOffset = expectedIndent - (currentIndent + pendingOffset);

                    currentIndent = MeasureIndentPrefix(text, out indentLength);
                    expectedIndent = currentIndent + cachedOffset.Value;
                    pendingOffset = offset;
                }
                else
                {
                    currentIndent = MeasureIndentPrefix(text, out indentLength);
                    expectedIndent = baseIndentWidth + (format.indentUnits * preferences.IndentSize - indentLevel);
                    pendingOffset = offset;
                    cachedOffset = null;
                }

                // The correction made to this part, which EnterIndentScope applies to the next
                // scope entered.
                lastDelta = expectedIndent - indentLength - offset;

                if (currentIndent != expectedIndent)
                    return expectedIndent;
            }

            // A doc-comment line returns its width even when unchanged, so the extra column of
            // GetIndentString is written. After an empty text this is the previous line's expected
            // width.
            if (IsKeepIndent())
                return expectedIndent;

            return -1;
        }

        /// <summary>
        /// The indent context of a PHP section. baseWidth is the width of the open tag's line, and
        /// depth is the block depth at which the section starts.
        /// </summary>
        protected sealed class IndentScope
        {
            public int startLevel;
            public int baseWidth;
            public int depth;
            public bool baseApplied;

            public static readonly IndentScope Empty = new IndentScope();
        }

        private abstract partial class FormatVisitorBase : TreeVisitor
        {
            /// <summary>
            /// Current block depth: PushBlock increments it and PopBlock restores it.
            /// </summary>
            private int depth;
            private readonly Formatter formatter;
            private Position position;
            protected bool isFirstItem;
            protected AstNode lastNode;
            protected AstNode lastBlockNode;
            /// <summary>
            /// One entry per 0-based document line, filled in by the Mark methods while the tree is
            /// visited.
            /// </summary>
            protected LineFormat[] lineFormats;
            /// <summary>
            /// Open blocks, innermost on top.
            /// </summary>
            private Stack<ScopeState> scopeStack = new Stack<ScopeState>();
            private Position lastPosition = Position.Invalid;

            public FormatVisitorBase(Formatter owner, int lineCount)
            {
                lineFormats = new LineFormat[lineCount];
                formatter = owner;
            }

            protected abstract Position GetElementPosition(AstNode node);

            /// <summary>
            /// Lazy per-line caches of text and colorizer tokens, so repeated searches do not read
            /// the buffer again.
            /// </summary>
            private string[] lineTexts;
            private TokenInfo[][] lineTokens;

            protected Formatter GetFormatter()
            {
                return formatter;
            }

            protected int GetDepth()
            {
                return depth;
            }

            /// <summary>The innermost open block, or null outside every block.</summary>
            protected ScopeState GetScopeState()
            {
                return scopeStack.Count > 0 ? scopeStack.Peek() : null;
            }

            /// <summary>Opens a block: what it holds is indented one level more.</summary>
            protected void PushBlock(Position block, IndentScope scope)
            {
                ScopeState state = new ScopeState();
                state.scope = scope;
                // The depth before the increment is stored, and PopBlock restores exactly that
                // value.
                state.level = depth++;
                state.position = block;
                state.parent = GetScopeState();
                scopeStack.Push(state);
            }

            protected ScopeState PopBlock()
            {
                ScopeState state = scopeStack.Pop();
                depth = state.level;
                return state;
            }

            /// <summary>An element without a position takes the one of the element visited before it.</summary>
            protected void AdjustPosition(ref Position position)
            {
                if (!position.IsValid)
                    position = this.position;
                lastPosition = this.position;
                this.position = position;
            }

            /// <summary>The formats of all lines; a line no element has marked is in the indent scope of the line above.</summary>
            public LineFormat[] GetLineFormats()
            {
                // Filling from the top means a line left without a scope inherits the scope that
                // the line above already got.
                for (int i = 0; i < lineFormats.Length; i++)
                {
                    if (lineFormats[i].scope == null)
                        lineFormats[i].scope = FindScopeAt(ref lineFormats, i);
                }
                return lineFormats;
            }

            /// <summary>Whether the lines of the position overlap the span being formatted.</summary>
            protected bool IsInSpan(Position position)
            {
                TextSpan span = formatter.GetSpan();
                // An element without a valid position counts as in the span. The parser's 1-based
                // lines are compared to the span's 0-based lines.
                return !position.IsValid || position.FirstLine - 1 <= span.iEndLine && position.LastLine - 1 >= span.iStartLine;
            }

            protected string GetLineText(int line)
            {
                if (lineTexts == null)
                    lineTexts = new string[lineFormats.Length];
                return lineTexts[line] ?? (lineTexts[line] = EditorHelpers.GetLineText(formatter.textLines, line) ?? string.Empty);
            }

            /// <summary>
            /// The colorizer's tokens from the 0-based position on, forwards, or before it, backwards, each
            /// with its line.
            /// </summary>
            protected IEnumerable<KeyValuePair<int, TokenInfo>> GetTokens(int line, int column, bool forward)
            {
                if (lineTokens == null)
                    lineTokens = new TokenInfo[lineFormats.Length][];
                // The column limits only the first line, because it is reset to -1 for each later
                // line. Forward, tokens starting at or after the column are yielded; backward,
                // tokens starting before it.
                for (; line >= 0 && line < lineFormats.Length; line += forward ? 1 : -1, column = -1)
                {
                    TokenInfo[] tokens = lineTokens[line] ?? (lineTokens[line] = formatter.owner.GetLineTokens(line));
                    for (int i = forward ? 0 : tokens.Length - 1; i >= 0 && i < tokens.Length; i += forward ? 1 : -1)
                    {
                        if (column < 0 || (forward ? tokens[i].StartIndex >= column : tokens[i].StartIndex < column))
                            yield return new KeyValuePair<int, TokenInfo>(line, tokens[i]);
                    }
                }
            }

            /// <summary>The first token of the kind at or after the 1-based position, or Invalid.</summary>
            protected ShortPosition FindToken(ShortPosition from, Tokens kind)
            {
                // The 1-based position is turned into 0-based for the search, and the result is
                // turned back.
                foreach (KeyValuePair<int, TokenInfo> token in GetTokens(from.Line - 1, from.Column - 1, true))
                {
                    if (token.Value.Token == (int)kind)
                        return new ShortPosition(token.Key + 1, token.Value.StartIndex + 1);
                }
                return ShortPosition.Invalid;
            }

            /// <summary>
            /// The block from the brace at the 1-based position to the brace that closes it; the fallback
            /// when there is no brace.
            /// </summary>
            protected Position GetBlockAt(ShortPosition open, Position fallback)
            {
                // Nested braces, including "{" and "${" inside strings, are counted, so the '}'
                // that brings the count back to zero closes the block. An invalid open position
                // gives line -1, so nothing is scanned and the fallback is returned.
                int level = 0;
                foreach (KeyValuePair<int, TokenInfo> token in GetTokens(open.IsValid ? open.Line - 1 : -1, open.Column - 1, true))
                {
                    int kind = token.Value.Token;
                    if (kind == (int)Tokens.T_LBRACE || kind == (int)Tokens.T_CURLY_OPEN || kind == (int)Tokens.T_DOLLAR_OPEN_CURLY_BRACES)
                        level++;
                    else if (kind == (int)Tokens.T_RBRACE && --level == 0)
                        return new Position(open.Line, open.Column, -1, token.Key + 1, token.Value.StartIndex + 1, -1);
                }
                return fallback;
            }
        }

        private abstract partial class FormatElementVisitor : FormatVisitorBase
        {
            /// <summary>
            /// The indent scope in use. BeginPhpSection replaces it, and EndBlock and
            /// VisitHtmlBlock restore it.
            /// </summary>
            private IndentScope scope;
            /// <summary>
            /// Set after inline HTML, so the next PHP statement starts a new section scope.
            /// </summary>
            private bool afterInlineHtml;
            private Stack<ScopeState> containerScopes = new Stack<ScopeState>();

            public FormatElementVisitor(Formatter owner, int lineCount)
                : base(owner, lineCount)
            {
                scope = new IndentScope();
                // The first line always has a scope, so GetLineFormats can give one to every line
                // below.
                if (lineCount > 0)
                    lineFormats[0].scope = scope;
            }

            public override void VisitElement(LangElement element)
            {
                if (element == null)
                    return;

                Position position = GetElementPosition(element);
                // BeforeElement gets the element's own position, which may be invalid and is then
                // ignored. AdjustPosition afterwards fills an invalid position from the element
                // visited before.
                BeforeElement(element, position);
                AdjustPosition(ref position);
                base.VisitElement(element);
            }

            /// <summary>
            /// Cached wrapping option, read on the first single-line block.
            /// </summary>
            private bool? leaveSingleLineBlocks;

            /// <summary>Sets the format of a 0-based line: its indent in levels, how it was found and its scopes.</summary>
            private void SetLineFormat(int line, int units, LineIndentKind kind)
            {
                lineFormats[line].indentUnits = units;
                lineFormats[line].indentKind = kind;
                lineFormats[line].scope = scope;
                lineFormats[line].scopeState = GetScopeState();
            }

            /// <summary>Gives the 1-based line the indent when the element at the column is the first thing on it.</summary>
            protected void MarkLine(int line, int column, int units, LineIndentKind kind)
            {
                // The line is skipped when out of range, or when anything but whitespace comes
                // before the element's column. The indent then belongs to the element that starts
                // the line.
                if (--line < 0 || line >= lineFormats.Length)
                    return;
                string text = GetLineText(line);
                for (int i = 0; i < column - 1 && i < text.Length; i++)
                {
                    if (!char.IsWhiteSpace(text[i]))
                        return;
                }
                SetLineFormat(line, units, kind);
            }

            /// <summary>
            /// Gives the 1-based lines a block or continuation indent; a line keeps the indent an element
            /// starting on it has given.
            /// </summary>
            protected void MarkLines(int first, int last, int units, LineIndentKind kind)
            {
                // The 1-based range first..last is inclusive. Only lines marked weaker than
                // Statement (None, Block, Continuation) are overwritten, so the enum's order sets
                // which mark wins.
                for (int line = Math.Max(first, 1) - 1; line < last && line < lineFormats.Length; line++)
                {
                    if (lineFormats[line].indentKind < LineIndentKind.Statement)
                        SetLineFormat(line, units, kind);
                }
            }

            /// <summary>
            /// Marks the lines of a statement or member before it is visited: the first gets the current
            /// indent when the element starts it, the others continue the element.
            /// </summary>
            private void BeforeElement(LangElement element, Position position)
            {
                EchoStmt echo = element as EchoStmt;
                // Only statements, type members and trait adaptations are marked. Blocks are
                // marked by BeginBlock instead, and inline HTML keeps its layout.
                if (!position.IsValid || element is BlockStmt || echo != null && echo.IsHtmlCode ||
                    !(element is Statement || element is TypeMemberDecl || element is TraitsUse.TraitAdaptation))
                    return;

                MarkLine(position.FirstLine, position.FirstColumn, GetDepth(), LineIndentKind.Statement);
                MarkLines(position.FirstLine + 1, position.LastLine, GetDepth(), LineIndentKind.Continuation);
                // A last line that starts with a closing brace, else or an end keyword lines up with the start.
                if (position.LastLine > position.FirstLine && GetFormatter().IsBlockCloseLine(position.LastLine - 1))
                    SetLineFormat(position.LastLine - 1, GetDepth(), LineIndentKind.Brace);
            }

            /// <summary>Opens a block without braces, such as the one statement of a loop body.</summary>
            protected void OpenBlock(Position block)
            {
                PushBlock(block, scope);
            }

            /// <summary>
            /// Opens the block in braces at the 1-based position: the lines of its braces keep the current
            /// indent, the lines between get one level more. A block on one line is broken into lines
            /// unless the options leave it so.
            /// </summary>
            protected void BeginBlock(Position block)
            {
                // The brace lines keep the outer level and the lines between get one more. A
                // closing brace on a line of its own is set back to the outer level.
                int level = GetDepth();
                if (block.IsValid)
                {
                    MarkLine(block.FirstLine, block.FirstColumn, level, LineIndentKind.Brace);
                    MarkLines(block.FirstLine + 1, block.LastLine - 1, level + 1, LineIndentKind.Block);
                    if (block.LastLine > block.FirstLine && GetFormatter().IsBlockCloseLine(block.LastLine - 1))
                        SetLineFormat(block.LastLine - 1, level, LineIndentKind.Brace);
                    else if (block.LastLine == block.FirstLine)
                        BreakSingleLineBlock(block, level);
                }
                PushBlock(block, scope);
            }

            /// <summary>
            /// Breaks the line after the opening brace and before the closing brace of a block with
            /// statements written on one line, when the wrapping options do not leave such blocks.
            /// </summary>
            private void BreakSingleLineBlock(Position block, int level)
            {
                if (!leaveSingleLineBlocks.HasValue)
                {
                    ReformatterOptions.WrappingPage page = GetFormatter().GetReformatterOptions().GetWrappingPage();
                    // Without a wrapping page, single-line blocks are left as they are.
                    leaveSingleLineBlocks = page == null || page.LeaveSingleLineBlock;
                }

                if (leaveSingleLineBlocks.Value)
                    return;

                // The tokens are read from the opening brace's column on the first line. open and
                // close are the indexes of the outermost brace pair, found by counting nesting.
                int line = block.FirstLine - 1, open = -1, close = -1, nesting = 0;
                var tokens = new List<TokenInfo>();
                foreach (KeyValuePair<int, TokenInfo> token in GetTokens(line, block.FirstColumn - 1, true))
                {
                    int kind = token.Value.Token;
                    if (token.Key != line)
                        break;
                    tokens.Add(token.Value);
                    if (kind == (int)Tokens.T_LBRACE || kind == (int)Tokens.T_CURLY_OPEN || kind == (int)Tokens.T_DOLLAR_OPEN_CURLY_BRACES)
                    {
                        if (nesting++ == 0)
                            open = tokens.Count - 1;
                    }
                    else if (kind == (int)Tokens.T_RBRACE && --nesting == 0)
                    {
                        close = tokens.Count - 1;
                        break;
                    }
                }

                // Only a block with something besides whitespace between its braces, and not HTML.
                int content = open + 1;
                // A block with only whitespace between its braces, with no closing brace on the
                // line, or with a close tag right after the opening brace is not broken.
                while (content < close && tokens[content].Type == TokenType.WhiteSpace)
                    content++;
                if (close < 0 || content == close || tokens[content].Token == (int)Tokens.T_CLOSE_TAG)
                    return;

                // TokenInfo.EndIndex is the last column of the brace, so the break goes right
                // after it, and the contents get one level more. For example, in "if ($a) { b();
                // }" the '{' at 8 gives a break at 9. The whitespace at 14 before '}' gives the
                // second break at 14, where the brace gets the outer level.
                AddLineBreak(line, tokens[open].EndIndex + 1, level + 1, LineIndentKind.Statement);
                AddLineBreak(line, tokens[close - 1].Type == TokenType.WhiteSpace ? tokens[close - 1].StartIndex : tokens[close].StartIndex, level, LineIndentKind.Brace);
            }

            /// <summary>Adds a line break at the offset of the 0-based line, the text after it indented by the units.</summary>
            private void AddLineBreak(int line, int offset, int units, LineIndentKind kind)
            {
                LineFormat format = new LineFormat();
                format.indentUnits = units;
                format.indentKind = kind;
                format.scope = scope;
                format.scopeState = GetScopeState();
                // When two breaks fall at the same offset, the first one added is kept.
                if (lineFormats[line].continuationLines == null)
                    lineFormats[line].continuationLines = new SortedDictionary<int, LineFormat>();
                if (!lineFormats[line].continuationLines.ContainsKey(offset))
                    lineFormats[line].continuationLines.Add(offset, format);
            }

            /// <summary>Closes the innermost block and restores the indent scope of the container it belonged to.</summary>
            protected void EndBlock()
            {
                ScopeState block = PopBlock();
                // A container scope is restored only when it was pushed right after the block now
                // being closed, since PushScope stores that block as its parent.
                if (containerScopes.Count > 0 && containerScopes.Peek().parent == block)
                    scope = containerScopes.Pop().scope;
            }

            /// <summary>
            /// Remembers the indent scope at the container whose block was opened last, so that PHP sections
            /// inside it do not change the indent after it.
            /// </summary>
            protected void PushScope(LangElement container)
            {
                ScopeState state = new ScopeState();
                state.scope = scope;
                state.level = GetDepth();
                state.position = GetElementPosition(container);
                state.parent = GetScopeState();
                containerScopes.Push(state);
            }

            /// <summary>
            /// Visits statements of a block or of the global code; with inSpanOnly the ones outside the span
            /// being formatted are passed over. A statement after inline HTML begins a PHP section.
            /// </summary>
            protected void VisitStatements(List<Statement> statements, bool inSpanOnly)
            {
                if (statements == null)
                    return;

                foreach (Statement statement in statements)
                {
                    if (inSpanOnly && !IsInSpan(GetElementPosition(statement)))
                        continue;

                    EchoStmt echo = statement as EchoStmt;
                    if (echo != null && echo.IsHtmlCode)
                        afterInlineHtml = true;
                    else if (afterInlineHtml)
                    {
                        afterInlineHtml = false;
                        BeginPhpSection(statement);
                    }

                    // A bare block statement gets its own level. Other statements open their
                    // blocks in their visit methods.
                    if (statement is BlockStmt)
                    {
                        BeginBlock(statement.Position);
                        VisitElement(statement);
                        EndBlock();
                    }
                    else
                        VisitElement(statement);
                }
            }

            protected void VisitMembers<T>(List<T> members, bool inSpanOnly) where T : LangElement
            {
                if (members == null)
                    return;

                foreach (T member in members)
                {
                    if (!inSpanOnly || IsInSpan(GetElementPosition(member)))
                        VisitElement(member);
                }
            }

            /// <summary>
            /// Visits a block of inline HTML with PHP sections: each section is indented from its open tag,
            /// and the code after the block goes on in the indent scope it was in.
            /// </summary>
            protected void VisitHtmlBlock(BlockStmt x)
            {
                // The scope before the HTML is restored afterwards, so sections begun inside do
                // not change the indent of the code after the block.
                IndentScope outer = scope;
                afterInlineHtml = true;
                VisitStatements(x.Statements, false);
                afterInlineHtml = false;
                scope = outer;
            }

            /// <summary>
            /// Begins the indent scope of the PHP section the statement starts: its code is indented from the
            /// indent of the line with the open tag before it.
            /// </summary>
            private void BeginPhpSection(Statement statement)
            {
                Position position = GetElementPosition(statement);
                // Tokens are read backward from the statement. The first significant token that is
                // not an open tag ends the search without a new scope.
                foreach (KeyValuePair<int, TokenInfo> token in GetTokens(position.FirstLine - 1, position.FirstColumn - 1, false))
                {
                    if (token.Value.Token == (int)Tokens.T_OPEN_TAG || token.Value.Token == (int)Tokens.T_OPEN_TAG_WITH_ECHO)
                    {
                        int length;
                        scope = new IndentScope();
                        scope.baseWidth = GetFormatter().MeasureIndentPrefix(GetLineText(token.Key), out length);
                        scope.depth = scope.startLevel = GetDepth();
                        // Comments between the open tag and the statement are in the section too.
                        MarkLines(token.Key + 2, position.FirstLine - 1, GetDepth(), LineIndentKind.Block);
                        return;
                    }
                    if (TokenCursor.IsSignificant(token.Value))
                        return;
                }
            }
        }

        protected sealed class ScopeState
        {
            /// <summary>
            /// scope is the indent scope, level the depth before the block, position the block's
            /// position (used by MarkBlock), and parent the enclosing block.
            /// </summary>
            public IndentScope scope;
            public int level;
            public Position position;
            public ScopeState parent;
            private int? cachedOffset;
        }

        private sealed partial class FormattingVisitor : FormatElementVisitor
        {
            /// <summary>
            /// Position of the last statement end marked.
            /// </summary>
            private Position lastPosition;
            private SwitchState switchState;
            /// <summary>
            /// Set by BeginBody when a body's brace is followed by a close tag. The next
            /// VisitBlockStmt treats that block as HTML and clears it.
            /// </summary>
            private bool inHtmlBlock;

            public FormattingVisitor(Formatter owner, int lineCount)
                : base(owner, lineCount)
            {
            }

            public override void VisitGlobalCode(GlobalCode x)
            {
                VisitStatements(x.Statements, false);
            }

            public override void VisitEchoStmt(EchoStmt x)
            {
                // Inline HTML is not visited inside, so its lines get no marks.
                if (!x.IsHtmlCode)
                    base.VisitEchoStmt(x);
            }

            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                // Inner elements are visited first, so their own marks take precedence over the
                // continuation marks added afterwards.
                base.VisitExpressionStmt(x);
                MarkStatementEnd(x.Position);
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                base.VisitJumpStmt(x);
                MarkStatementEnd(x.Position);
            }

            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                // A braced namespace gets a heading and a block one level deeper. The simple
                // syntax has no braces, so the lines after it stay at the same level.
                if (!x.IsSimpleSyntax)
                {
                    BlockStmt body = GetBody(x);
                    MarkHeading(x.Position.FirstLine, x.Position.FirstColumn, body.Position.FirstLine, x.Position.FirstColumn + 1, GetHeadingKind(x));
                    BeginBlock(body.Position);
                    VisitElement(body);
                    EndBlock();
                    return;
                }

                MarkSimpleBlock(x.Position, false);
                lastBlockNode = lastNode = x;
                // Only statements within the formatted span are visited after a simple-syntax
                // namespace.
                VisitStatements(x.Statements, true);
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                // The heading starts at the modifiers and ends where the signature ends, so a
                // signature spread over lines is indented as a continuation.
                MarkHeading(x.EntireDeclarationPosition.FirstLine, x.EntireDeclarationPosition.FirstColumn, x.HeadingEndPosition.Line, x.HeadingEndPosition.Column, GetHeadingKind(x));

                // An abstract or interface method has no body. It gets only its heading, and no
                // block is pushed.
                if (x.Body != null)
                {
                    BlockStmt body = GetBody(x);
                    // MarkBody pushes the block that EndBlock pops. The body is visited only when
                    // the declaration touches the span, but the block is always balanced.
                    MarkBody(x.DeclarationBodyPosition, x.EntireDeclarationPosition.LastLine, x.EntireDeclarationPosition.LastColumn);
                    if (IsInSpan(x.EntireDeclarationPosition))
                        VisitElement(body);
                    EndBlock();
                }
            }

            public override void VisitFunctionCall(FunctionCall x)
            {
                base.VisitFunctionCall(x);
                MarkStatementEnd(x.Position);
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                // The type's block is pushed by MarkBody and its scope by PushScope, with that
                // block as parent. EndBlock then pops both.
                MarkHeading(x.EntireDeclarationPosition.FirstLine, x.EntireDeclarationPosition.FirstColumn, x.HeadingEndPosition.Line, x.HeadingEndPosition.Column, GetHeadingKind(x));
                MarkBody(x.DeclarationBodyPosition, x.EntireDeclarationPosition.LastLine, x.EntireDeclarationPosition.LastColumn);
                PushScope(x);
                if (IsInSpan(x.EntireDeclarationPosition))
                    VisitMembers(x.Members, false);
                EndBlock();
            }

            public override void VisitFieldDecl(FieldDecl x)
            {
                base.VisitFieldDecl(x);
                // A field with an initializer continues over the initializer's lines.
                if (x.Initializer != null)
                    MarkStatementEnd(x.Initializer.Position);
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                MarkHeading(x.EntireDeclarationPosition.FirstLine, x.EntireDeclarationPosition.FirstColumn, x.HeadingEndPosition.Line, x.HeadingEndPosition.Column, GetHeadingKind(x));
                BlockStmt body = GetBody(x);
                MarkBody(x.DeclarationBodyPosition, x.EntireDeclarationPosition.LastLine, x.EntireDeclarationPosition.LastColumn);
                if (IsInSpan(x.EntireDeclarationPosition))
                    VisitElement(body);
                EndBlock();
            }

            public override void VisitTryStmt(TryStmt x)
            {
                // The heading covers the three letters of "try".
                MarkHeading(x.Position.FirstLine, x.Position.FirstColumn, x.Position.FirstLine, x.Position.FirstColumn + 3, GetHeadingKind(x));
                BlockStmt body = GetBody(x);
                BeginBlock(body.Position);
                VisitElement(body);
                EndBlock();
                lastBlockNode = lastNode = body;

                if (x.Catches != null)
                {
                    foreach (CatchItem item in x.Catches)
                        VisitCatchItem(item);
                }

                if (x.FinallyItem != null)
                {
                    BlockStmt finallyBody = GetBody(x.FinallyItem);
                    BeginBlock(finallyBody.Position);
                    VisitElement(finallyBody);
                    EndBlock();
                    // lastBlockNode and lastNode point to the try body, not the finally body.
                    lastBlockNode = lastNode = body;
                }
            }

            public override void VisitCatchItem(CatchItem x)
            {
                BlockStmt body = GetCatchBody(x);
                ShortPosition start = GetHeadingStart(x);
                // The catch heading ends just before its body's brace, so a parameter list over
                // several lines gets continuation marks.
                ShortPosition end = BeforePosition((ShortPosition)body.Position);
                MarkHeading(start.Line, start.Column, end.Line, end.Column, GetHeadingKind(body));
                BeginBlock(body.Position);
                VisitElement(body);
                EndBlock();
                lastBlockNode = lastNode = body;
            }

            public override void VisitTraitsUse(TraitsUse x)
            {
                MarkHeading(x.Position.FirstLine, x.Position.FirstColumn, x.HeadingEndPosition.Line, x.HeadingEndPosition.Column, GetHeadingKind(x));

                if (x.HasTraitAdaptationBlock)
                {
                    // The adaptation block's braces are searched from the start of the use clause.
                    Position block = GetBlockPosition<TraitsUse.TraitAdaptation>(x.Position, x.TraitAdaptationList);
                    BeginBlock(block);
                    PushScope(x);
                    if (IsInSpan(x.Position))
                        VisitMembers(x.TraitAdaptationList, false);
                    EndBlock();
                }
            }

            public override void VisitTraitAdaptationPrecedence(TraitsUse.TraitAdaptationPrecedence x)
            {
                base.VisitTraitAdaptationPrecedence(x);
                MarkStatementEnd(x.Position);
            }

            public override void VisitTraitAdaptationAlias(TraitsUse.TraitAdaptationAlias x)
            {
                base.VisitTraitAdaptationAlias(x);
                MarkStatementEnd(x.Position);
            }

            public override void VisitSwitchStmt(SwitchStmt x)
            {
                // The heading ends just before the block. The switch value is visited before the
                // block opens, so its marks stay at the switch's level.
                Position block = GetSwitchBlockPosition(x.Position, x.SwitchItems);
                ShortPosition headingEnd = BeforePosition((ShortPosition)block);
                MarkHeading(x.Position.FirstLine, x.Position.FirstColumn, headingEnd.Line, headingEnd.Column, GetHeadingKind(x));
                VisitElement(x.SwitchValue);
                BeginBlock(block);
                PushScope(x);

                SwitchItem previousItem = null;
                ShortPosition previousPosition = ShortPosition.Invalid;

                if (x.SwitchItems.Count == 0)
                {
                    // An empty switch still visits an empty block so its lines are marked.
                    VisitElement(new BlockStmt(block, new List<Statement>()));
                }

                for (int i = 0; i < x.SwitchItems.Count; i++)
                {
                    isFirstItem = (i == 0);

                    // Each item starts from a clean state that carries the previous item and its
                    // end. The values read back after the visit are passed on to the next item.
                    switchState = default(SwitchState);
                    switchState.switchStmt = x;
                    switchState.lastPosition = previousPosition;
                    switchState.lastItem = previousItem;

                    VisitElement(x.SwitchItems[i]);

                    previousItem = switchState.lastItem;
                    previousPosition = switchState.lastPosition;
                }

                // isFirstItem is cleared so later statements are not treated as a first case.
                isFirstItem = false;
                EndBlock();
            }

            public override void VisitCaseItem(CaseItem x)
            {
                VisitSwitchItem(x);
            }

            public override void VisitSwitchItem(SwitchItem x)
            {
                VisitSwitchItemCore(switchState.switchStmt, x, ref switchState.lastItem, ref switchState.lastPosition);
            }

            public override void VisitWhileStmt(WhileStmt x)
            {
                // BeginStatementBlock marks the heading and pushes the body's block before the
                // base visit, and EndBlock pops it afterwards.
                BeginStatementBlock(x, false);
                base.VisitWhileStmt(x);
                EndBlock();
            }

            public override void VisitForStmt(ForStmt x)
            {
                BeginStatementBlock(x, false);
                base.VisitForStmt(x);
                EndBlock();
            }

            public override void VisitForeachStmt(ForeachStmt x)
            {
                BeginStatementBlock(x, false);
                base.VisitForeachStmt(x);
                EndBlock();
            }

            public override void VisitIfStmt(IfStmt x)
            {
                bool first = true;
                foreach (ConditionalStmt condition in x.Conditions)
                {
                    // "else if" written as else followed by an if on the same line has no
                    // condition of its own. It is visited as the nested if, which marks the line
                    // and opens its own blocks.
                    if (condition.Condition == null && condition.Statement is IfStmt && condition.Position.Line == condition.Statement.Position.FirstLine)
                    {
                        VisitElement(condition.Statement);
                    }
                    else
                    {
                        // The first branch is marked as a statement. Later branches are marked as
                        // headings, which outrank statement marks on their else or elseif lines.
                        VisitCondition(condition, first);
                    }

                    first = false;
                }
            }

            public override void VisitBlockStmt(BlockStmt x)
            {
                if (inHtmlBlock)
                {
                    // The flag is cleared after use, so only the block right after BeginBody is
                    // taken as HTML.
                    VisitHtmlBlock(x);
                    inHtmlBlock = false;
                    return;
                }

                MarkBlock(x);
                VisitStatements(x.Statements, false);
            }

            public override void VisitElement(LangElement element)
            {
                base.VisitElement(element);

                // Expressions and inline HTML do not replace the last block node.
                if (!IsTransparent(element))
                    lastBlockNode = element;

                lastNode = element;
            }

            internal struct SwitchState
            {
                public SwitchStmt switchStmt;
                public SwitchItem lastItem;
                public ShortPosition lastPosition;
            }

            protected override Position GetElementPosition(AstNode node)
            {
                Position entire = node is TypeDecl ? ((TypeDecl)node).EntireDeclarationPosition :
                    node is MethodDecl ? ((MethodDecl)node).EntireDeclarationPosition :
                    node is FunctionDecl ? ((FunctionDecl)node).EntireDeclarationPosition : Position.Invalid;
                // Declarations start at their modifiers, before the keyword where their position starts.
                if (entire.IsValid)
                    return entire;
                LangElement element = node as LangElement;
                return element != null ? element.Position : Position.Invalid;
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // A closure body is a block of its own, one level deeper than the code around the
                // closure.
                BeginBlock(GetBody(x).Position);
                base.VisitLambdaFunctionExpr(x);
                EndBlock();
            }

            /// <summary>
            /// Marks a heading from its first token to its end: its first line gets the current indent when
            /// the heading starts it, the lines after continue it.
            /// </summary>
            private void MarkHeading(int firstLine, int firstColumn, int lastLine, int lastColumn, LineIndentKind kind)
            {
                // A heading at an invalid line (0 or less) is not marked.
                if (firstLine < 1)
                    return;
                MarkLine(firstLine, firstColumn, GetDepth(), kind);
                MarkLines(firstLine + 1, lastLine, GetDepth(), LineIndentKind.Continuation);
            }

            private static LineIndentKind GetHeadingKind(AstNode node)
            {
                // Declarations and use clauses are headings. Every other statement is marked as a
                // statement.
                return node is TypeDecl || node is MethodDecl || node is FunctionDecl || node is NamespaceDecl || node is TraitsUse ?
                    LineIndentKind.Heading : LineIndentKind.Statement;
            }

            /// <summary>
            /// Ends a statement, call or initializer: its lines after the first that nothing else has marked
            /// continue it.
            /// </summary>
            private void MarkStatementEnd(Position position)
            {
                for (int line = position.FirstLine; line < position.LastLine && line < lineFormats.Length; line++)
                {
                    if (lineFormats[line].indentKind == LineIndentKind.None)
                        MarkLines(line + 1, line + 1, GetDepth(), LineIndentKind.Continuation);
                }
                lastPosition = position;
            }

            /// <summary>Opens the body of a declaration, from its opening brace to the end of the declaration.</summary>
            private void MarkBody(ShortPosition bodyStart, int lastLine, int lastColumn)
            {
                BeginBlock(new Position(bodyStart.Line, bodyStart.Column, -1, lastLine, lastColumn, -1));
            }

            /// <summary>
            /// The lines of a simple-syntax namespace: the declaration gets the current indent, the lines
            /// after it the same or, with indent, one level more.
            /// </summary>
            private void MarkSimpleBlock(Position position, bool indent)
            {
                MarkLine(position.FirstLine, position.FirstColumn, GetDepth(), LineIndentKind.Heading);
                MarkLines(position.FirstLine + 1, position.LastLine, GetDepth() + (indent ? 1 : 0), LineIndentKind.Block);
            }

            /// <summary>
            /// A block its statement has opened needs nothing more; a block reached otherwise only gets its
            /// lines indented as the statements around it.
            /// </summary>
            private void MarkBlock(BlockStmt x)
            {
                ScopeState open = GetScopeState();
                // A block that starts where the open block starts is already marked by BeginBlock.
                // Any other block only gets block marks at the current depth.
                if (open == null || open.position.FirstLine != x.Position.FirstLine || open.position.FirstColumn != x.Position.FirstColumn)
                    MarkLines(x.Position.FirstLine, x.Position.LastLine, GetDepth(), LineIndentKind.Block);
            }

            /// <summary>
            /// The body runs from its opening brace to the end of the whole declaration.
            /// </summary>
            private static Position GetBodyPosition(ShortPosition bodyStart, Position entire)
            {
                return new Position(bodyStart.Line, bodyStart.Column, -1, entire.LastLine, entire.LastColumn, -1);
            }

            /// <summary>The statements in the first braces after the start of the element, as a block.</summary>
            private BlockStmt GetBlockAfter(Position start, List<Statement> statements)
            {
                return new BlockStmt(GetBlockAt(FindToken((ShortPosition)start, Tokens.T_LBRACE), start), statements);
            }

            private BlockStmt GetBody(MethodDecl x)
            {
                return new BlockStmt(GetBodyPosition(x.DeclarationBodyPosition, x.EntireDeclarationPosition), x.Body);
            }

            private BlockStmt GetBody(FunctionDecl x)
            {
                return new BlockStmt(GetBodyPosition(x.DeclarationBodyPosition, x.EntireDeclarationPosition), x.Body);
            }

            private BlockStmt GetBody(NamespaceDecl x)
            {
                return GetBlockAfter(x.Position, x.Statements);
            }

            private BlockStmt GetBody(TryStmt x)
            {
                return GetBlockAfter(x.Position, x.Statements);
            }

            private BlockStmt GetBody(FinallyItem x)
            {
                return GetBlockAfter(x.Position, x.Statements);
            }

            private BlockStmt GetBody(LambdaFunctionExpr x)
            {
                return GetBlockAfter(x.Position, x.Body);
            }

            private BlockStmt GetCatchBody(CatchItem x)
            {
                return GetBlockAfter(x.Position, x.Statements);
            }

            private static ShortPosition GetHeadingStart(CatchItem x)
            {
                return (ShortPosition)x.Position;
            }

            /// <summary>The 1-based position just before the given one, at the end of the line above for a first column.</summary>
            private ShortPosition BeforePosition(ShortPosition position)
            {
                if (position.Column > 1 || position.Line < 2)
                    return new ShortPosition(position.Line, position.Column - 1);
                return new ShortPosition(position.Line - 1, Math.Max(1, GetLineText(position.Line - 2).Length));
            }

            /// <summary>The braces of the block of items after the start of the element.</summary>
            private Position GetBlockPosition<T>(Position position, List<T> items) where T : LangElement
            {
                return GetBlockAt(FindToken((ShortPosition)position, Tokens.T_LBRACE), position);
            }

            /// <summary>The braces of a switch, or the whole switch in the alternative syntax, which has none.</summary>
            private Position GetSwitchBlockPosition(Position position, List<SwitchItem> items)
            {
                // A brace found after the first case starts belongs to the cases, not to the
                // switch, so the alternative syntax is detected and the whole switch is used
                // instead.
                ShortPosition open = FindToken((ShortPosition)position, Tokens.T_LBRACE);
                if (items.Count > 0 && (open.Line > items[0].Position.FirstLine ||
                    open.Line == items[0].Position.FirstLine && open.Column > items[0].Position.FirstColumn))
                    open = ShortPosition.Invalid;
                return GetBlockAt(open, position);
            }

            /// <summary>
            /// Marks the heading of a loop unless the caller has, and opens its body; the while of a
            /// do-while on a line of its own gets the indent of the do.
            /// </summary>
            private void BeginStatementBlock(Statement x, bool headingMarked)
            {
                WhileStmt loop = x as WhileStmt;
                // The body is read from whichever loop type was passed in. A loop without a body
                // uses its own position.
                Statement body = loop != null ? loop.Body : x is ForStmt ? ((ForStmt)x).Body : ((ForeachStmt)x).Body;
                Position bodyPosition = body != null ? body.Position : x.Position;
                if (!headingMarked)
                {
                    ShortPosition end = BeforePosition((ShortPosition)bodyPosition);
                    MarkHeading(x.Position.FirstLine, x.Position.FirstColumn, end.Line, end.Column, GetHeadingKind(x));
                }
                // For a do-while, the while after the body is marked at the loop's depth before
                // BeginBody pushes the body's block.
                if (loop != null && loop.LoopType == WhileStmt.Type.Do)
                {
                    ShortPosition keyword = FindToken(new ShortPosition(bodyPosition.LastLine, bodyPosition.LastColumn + 1), Tokens.T_WHILE);
                    MarkLine(keyword.Line, keyword.Column, GetDepth(), LineIndentKind.Statement);
                }
                BeginBody(body);
            }

            /// <summary>
            /// Opens the body of a statement: a block in braces, or the one statement that is the body. A
            /// block whose brace is followed by a close tag holds HTML.
            /// </summary>
            private void BeginBody(Statement body)
            {
                // A body without braces opens an unmarked block, so its statement is marked one
                // level deeper.
                if (!(body is BlockStmt))
                {
                    OpenBlock(body != null ? body.Position : Position.Invalid);
                    return;
                }

                BeginBlock(body.Position);
                // Tokens are read from the column just past the 1-based brace. If the first
                // significant one is a close tag, the block holds HTML.
                foreach (KeyValuePair<int, TokenInfo> token in GetTokens(body.Position.FirstLine - 1, body.Position.FirstColumn, true))
                {
                    if (TokenCursor.IsSignificant(token.Value))
                    {
                        inHtmlBlock = token.Value.Token == (int)Tokens.T_CLOSE_TAG;
                        break;
                    }
                }
            }

            /// <summary>Visits a branch of an if: the heading from its keyword, then its body one level deeper.</summary>
            private void VisitCondition(ConditionalStmt condition, bool first)
            {
                Statement body = condition.Statement;
                // Without a body, the heading ends at the condition's own position.
                ShortPosition end = body != null ? BeforePosition((ShortPosition)body.Position) : condition.Position;
                MarkHeading(condition.Position.Line, condition.Position.Column, end.Line, end.Column, first ? LineIndentKind.Statement : LineIndentKind.Heading);
                VisitElement(condition.Condition);
                BeginBody(body);
                VisitElement(body);
                EndBlock();
            }

            /// <summary>A case or default label is indented one level into the switch, its statements one more.</summary>
            private void VisitSwitchItemCore(SwitchStmt switchStmt, SwitchItem item, ref SwitchItem lastItem, ref ShortPosition lastPosition)
            {
                // The label is marked at the depth inside the switch block, and its statements go
                // one level deeper through OpenBlock.
                MarkLine(item.Position.FirstLine, item.Position.FirstColumn, GetDepth(), LineIndentKind.Heading);
                OpenBlock(item.Position);
                MarkLines(item.Position.FirstLine + 1, item.Position.LastLine, GetDepth(), LineIndentKind.Block);
                VisitStatements(item.Statements, false);
                EndBlock();
                lastItem = item;
                lastPosition = new ShortPosition(item.Position.LastLine, item.Position.LastColumn);
            }

            /// <summary>Expressions and inline HTML, after which the last block visited is still the last one.</summary>
            private static bool IsTransparent(LangElement element)
            {
                EchoStmt echo = element as EchoStmt;
                return !(element is Statement || element is TypeMemberDecl) || echo != null && echo.IsHtmlCode;
            }
        }

        protected partial struct LineFormat
        {
            /// <summary>
            /// indentUnits is the line's level in indent steps, indentKind how that level was
            /// found, scope the line's indent scope, and scopeState the block open when it was
            /// marked.
            /// </summary>
            public int indentUnits;
            public LineIndentKind indentKind;
            /// <summary>
            /// Breaks to insert in the line, keyed by character offset, each with the format of the
            /// text after it. The sorted keys let ApplyFormattedText insert them in order.
            /// </summary>
            public SortedDictionary<int, LineFormat> continuationLines;
            public IndentScope scope;
            public ScopeState scopeState;

            public static readonly LineFormat Empty = default(LineFormat);

            /// <summary>
            /// Continuation lines keep their own indent, shifted by the same amount as the
            /// statement's first line.
            /// </summary>
            public bool IsContinuation()
            {
                return indentKind == LineIndentKind.Continuation;
            }
        }

        /// <summary>
        /// How the indent of a line was found: from a block or statement around it, weakest first, or,
        /// from Statement on, from an element that starts the line.
        /// </summary>
        protected enum LineIndentKind
        {
            /// <summary>
            /// The order matters: MarkLines overwrites only None, Block and Continuation, so
            /// Statement, Heading and Brace marks from elements that start a line are kept.
            /// </summary>
            None, Block, Continuation, Statement, Heading, Brace
        }
    }
}
