/*
 * Adapts the PHP editor view to its commands and extends the base filter. It reports the state of
 * paste, brace, snippet and navigation commands, and intercepts paste, Tab, Return, snippet,
 * brace-jump and F1 commands before the default handler. Quick info is computed off the UI thread:
 * GetDataTipText stores the requested position in shared fields and queues LookupQuickInfoText,
 * which fills those fields under a lock; a later requery at the same position returns the cached
 * text. Smart indentation walks tokens backward from the line above the caret through a
 * TokenCursor. FindLastLineIndent reacts to the last significant token and uses ComputeBlockIndent
 * and ComputeStatementIndent to measure the indent of the enclosing statement. A nested tree
 * visitor finds the AST element at a position so the debugger can get an expression span.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

#endregion

internal partial class PhpViewFilter : ViewFilter
{
    #region Fields

    /// <summary>
    /// Set by the worker in LookupQuickInfoText once quickInfoCachedText and quickInfoCachedSpan
    /// hold the result for the cached position. GetDataTipText clears it whenever a new position is
    /// requested.
    /// </summary>
    private bool quickInfoCachedFinished;
    private string quickInfoCachedText;
    /// <summary>
    /// Span of the expression the quick info describes. It is written through an out argument by
    /// the worker and copied back into the caller's span array when the cached result is returned.
    /// </summary>
    private TextSpan quickInfoCachedSpan;
    /// <summary>
    /// Start of the selection captured just before a paste, collapsed to a point. PasteDone merges
    /// it with the post-paste selection to get the range to reformat.
    /// </summary>
    private TextSpan pasteOffset = default(TextSpan);
    /// <summary>
    /// End line and column of the last requested data tip span; -1 means no request is pending.
    /// They are the cache key that GetDataTipText compares against, and the position the worker
    /// looks up.
    /// </summary>
    private int quickInfoCachedLine = -1;
    private int quickInfoCachedCol = -1;

    /// <summary>
    /// Result returned when the data tip text has been computed.
    /// </summary>
    private const int QuickInfoResult = 0x44001;

    #endregion

    #region Properties

    protected PhpLanguage/*!*/GetLanguageService()
    {
        // The casts throw InvalidCastException if the view is attached to a source or language
        // service of another type.
        return (PhpLanguage)this.Source.LanguageService;
    }

    protected PhpSource/*!*/GetSourceBuffer()
    {
        return (PhpSource)this.Source;
    }

    #endregion

    #region Construction

    public PhpViewFilter(CodeWindowManager/*!*/ mgr, IVsTextView/*!*/ view)
        : base(mgr, view)
    { }

    #endregion

    #region Comand Status

    protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint commandId)
    {
        // Paste and brace-jump are always reported as enabled. The declaration and reference
        // commands return E_FAIL, and everything else goes to the base filter.
        if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            switch ((VSConstants.VSStd97CmdID)commandId)
            {
                case VSConstants.VSStd97CmdID.Paste:
                    return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);

                case VSConstants.VSStd97CmdID.GotoDecl:
                case VSConstants.VSStd97CmdID.GotoRef:
                case VSConstants.VSStd97CmdID.FindReferences:
                    return VSConstants.E_FAIL;
            }
        }
        else if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
        {
            switch ((VSConstants.VSStd2KCmdID)commandId)
            {
                case VSConstants.VSStd2KCmdID.GOTOBRACE:
                    return (int)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);

                // The snippet commands are always supported. They are shown enabled only where
                // QueryStatusGotoDefinition accepts the token before the caret, and reported as
                // latched elsewhere.
                case VSConstants.VSStd2KCmdID.INSERTSNIPPET:
                case VSConstants.VSStd2KCmdID.SURROUNDWITH:
                    return (int)(OLECMDF.OLECMDF_SUPPORTED
                        | (QueryStatusGotoDefinition() ? OLECMDF.OLECMDF_ENABLED : OLECMDF.OLECMDF_LATCHED));
            }
        }

        return base.QueryCommandStatus(ref guidCmdGroup, commandId);
    }

    /// <summary>
    /// Determines whether the command is enabled for the token under the caret.
    /// </summary>
    /// <returns>Whether the command is enabled for now.</returns>
    private bool QueryStatusGotoDefinition()
    {
        // Decides whether snippets may be offered at the caret by looking at the token that ends
        // just before it.
        int iLine, iCol;
        if (this.TextView.GetCaretPos(out iLine, out iCol) != VSConstants.S_OK || iLine < 0 || iCol < 0) return false;
        // The column is moved one back so the probe sits on the character before the caret. A
        // caret at column 0 moves the probe to the previous line with column -1, and a caret at
        // the start of the first line yields false.
        iCol--; if (iCol == -1) { iLine--; if (iLine < 0) return false; }

        //
        // Analyze the token(s) under the caret.
        //

        var sourceLine = new TokenCursor(this.GetSourceBuffer(), iLine, iCol, true);
        // Index 0 is the token at the probe and index -1 is the token that follows it in the text.
        TokenInfo tokenUnderCaret = sourceLine.GetToken(0);
        TokenInfo tokenAfterCaret = sourceLine.GetToken(-1);

        if (tokenUnderCaret == null)
            return false;

        switch ((Tokens)tokenUnderCaret.Token)
        {
            case Tokens.T_INLINE_HTML:
            case Tokens.T_DOC_COMMENT:
                // Inside inline HTML or a doc comment the command is enabled only when the probe
                // is on the token's last character and a token of another kind follows, that is,
                // when the caret sits right after the block ends.
                return tokenUnderCaret.EndIndex == iCol
                    && (tokenAfterCaret != null &&         // not end of editor
                        tokenAfterCaret.Token != tokenUnderCaret.Token);
            case Tokens.T_OPEN_TAG:
            case Tokens.T_OPEN_TAG_WITH_ECHO:
                // On an open tag the command is enabled only when the probe falls outside the
                // tag's columns on the probe line, so a caret within the tag itself disables it.
                return iLine != sourceLine.GetLine(0)
                    || iCol < tokenUnderCaret.StartIndex
                    || iCol >= tokenUnderCaret.EndIndex;
            case Tokens.T_CLOSE_TAG:
                return false;
            default:
                return true;
        }
    }

    #endregion

    #region Exec

    public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pIn, IntPtr pvaOut)
    {
        // When code completion is turned off, Complete Word is reported as handled so that neither
        // the base filter nor the editor runs it.
        if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID && nCmdID == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD &&
            !PhpLanguage.CheckFeature(Features.CodeCompletion, false))
        {
            return true;
        }

        if (base.HandlePreExec(ref guidCmdGroup, nCmdID, nCmdexecopt, pIn, pvaOut))
        {
            return true;
        }

        if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            switch ((VSConstants.VSStd97CmdID)nCmdID)
            {
                // Paste only records the selection start and falls through to return false, so the
                // editor still performs the paste. HandlePostExec then calls PasteDone.
                case VSConstants.VSStd97CmdID.Paste:
                    PastePrepare();
                    break;

                case VSConstants.VSStd97CmdID.F1Help:
                    return Command_F1Help();
            }
        }
        else if (guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID)
        {
            switch ((VSConstants.VSStd2KCmdID)nCmdID)
            {
                case VSConstants.VSStd2KCmdID.RETURN:
                    // Return while the completion list is open turns on snippets in the PHP
                    // declaration list, then falls through so the default Return handling still
                    // runs.
                    if (Source.IsCompletorActive)
                    {
                        CompletionSet tempCompletionSet = Source.CompletionSet;
                        PhpCompletionDeclarations phpDeclarations = tempCompletionSet != null ? tempCompletionSet.Declarations as PhpCompletionDeclarations : null;
                        if (phpDeclarations != null)
                        {
                            phpDeclarations.snippetsEnabled = true;
                        }
                    }
                    break;

                case VSConstants.VSStd2KCmdID.TAB:
                    // When the view exposes IVsTextViewEx and its completion window is not active,
                    // false is returned so Tab behaves normally. Otherwise the Tab is consumed by
                    // AcceptTabCompletion. Views without that interface fall through to the
                    // default handling.
                    if (this.TextView is IVsTextViewEx)
                    {
                        if (((IVsTextViewEx)TextView).IsCompletorWindowActive() != VSConstants.S_OK)
                        {
                            return false;
                        }
                        AcceptTabCompletion();
                        return true;
                    }
                    break;

                case VSConstants.VSStd2KCmdID.INSERTSNIPPET:
                    this.AddSnippet(false);
                    return true;

                case VSConstants.VSStd2KCmdID.SURROUNDWITH:
                    this.AddSnippet(true);
                    return true;

                case VSConstants.VSStd2KCmdID.GOTOBRACE:
                    this.Command_ToggleBrace();
                    return true;
            }
        }

        return false;
    }

    public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pIn, IntPtr pvaOut, bool fDefaultHandlerExecuted)
    {
        // PasteDone runs only when the default paste actually executed, so a cancelled paste
        // leaves the text untouched.
        if (fDefaultHandlerExecuted && guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            switch ((VSConstants.VSStd97CmdID)nCmdID)
            {
                case VSConstants.VSStd97CmdID.Paste:
                    PasteDone();
                    break;
            }
        }

        base.HandlePostExec(ref guidCmdGroup, nCmdID, nCmdexecopt, pIn, pvaOut, fDefaultHandlerExecuted);
    }

    private void AddSnippet(bool surroundsWith)
    {
        var exProvider = GetExpansionProvider();
        // Nothing happens without an expansion provider, a text view and the CodeSnippets feature.
        if (exProvider != null && TextView != null && PhpLanguage.CheckFeature(Features.CodeSnippets, false))
        {
            // Surround-With limits the browser to snippets of the "surroundsWith" type; null shows
            // every snippet type.
            string[] types = surroundsWith ? new[] { "surroundsWith" } : null;
            var title = surroundsWith ? "Surround With" : ErrorMessages.ResourceText34() + " Code Snippet";
            exProvider.DisplayExpansionBrowser(TextView, title, types, false, null, false);
        }
    }

    /// <summary>
    /// If the caret is on a matched brace character, this command puts it on the other matched brace.
    /// </summary>
    private void Command_ToggleBrace()
    {
        // Moves the caret between a brace and its partner. The token at the caret is tried first,
        // then the token before the caret, so a caret just right of a brace also works.
        int iLine, iCol;
        if (TextView.GetCaretPos(out iLine, out iCol) != VSConstants.S_OK || iLine < 0 || iCol < 0) return;

        TokenInfo tokenUnderCaret = new TokenInfo();
        PhpLanguage.BraceMatcher.BraceToken braceToken = null;
        // tokenUnderCaret is reused by the second lookup, so after this block it holds whichever
        // token produced braceToken.
        TokenInfo[] linedata = GetSourceBuffer().GetLineTokens(iLine);

        // check the token under the caret
        if (Source.GetTokenInfoAt(linedata, iCol, ref tokenUnderCaret) != -1)
            braceToken = PhpLanguage.BraceMatcher.CreateToken(tokenUnderCaret, iLine);

        // check the token before the caret
        if (braceToken == null && Source.GetTokenInfoAt(linedata, iCol - 1, ref tokenUnderCaret) != -1)
            braceToken = PhpLanguage.BraceMatcher.CreateToken(tokenUnderCaret, iLine);

        if (braceToken == null)
            return;

        var matchingHandler = new PhpLanguage.BraceMatcher.BraceHandler();
        // The match search starts one past the brace token's end.
        if (PhpLanguage.BraceMatcher.FindMatch(GetSourceBuffer(), matchingHandler, iLine, braceToken.TokenInfo.EndIndex + 1))
        {
            // we have a matched brace
            if (matchingHandler.GetRight().Line != iLine || matchingHandler.GetRight().TokenInfo.StartIndex != tokenUnderCaret.StartIndex)
            {
                // caret is on an opening brace, move to closing brace
                TextView.SetCaretPos(matchingHandler.GetRight().Line, matchingHandler.GetRight().TokenInfo.StartIndex);
            }
            else
            {
                // caret is on a closing brace, move to the char right after the opening brace
                TextView.SetCaretPos(matchingHandler.GetLeft().Line, matchingHandler.GetLeft().TokenInfo.EndIndex + 1);
            }
        }
    }

    private void DeleteSelection()
    {
        TextSpan[] span = new TextSpan[1];

        // A non-negative HRESULT means a selection span was returned; the selection is then
        // replaced with nothing.
        if (TextView.GetSelectionSpan(span) >= 0)
        {
            Source.SetText(span[0], null);
        }
    }

    private void AcceptTabCompletion()
    {
        // Replaces the gap between the caret and the next non-whitespace character with a newline,
        // then re-indents. All edits are grouped in one compound action so they undo as a single
        // step.
        int iLine, iCol;
        CompoundAction compoundAction = new CompoundAction(Source, StringTable.GetString(1632543924));
        try
        {
            DeleteSelection();
            // A failed caret query returns early, and the finally block still closes the compound
            // action.
            if (TextView.GetCaretPos(out iLine, out iCol) != VSConstants.S_OK || iLine < 0) return;

            // adjust column
            int iColMax = Source.GetLineLength(iLine);

            // newline
            var newline = Source.GetNewLine(Math.Max(0, iLine - 1));
            char selchar = '\0'; // '\0' == no closing char inserted
            int iColEnd = iCol;

            // Example: on the line "if ($x)   {" with the caret at column 7, iColEnd skips three
            // spaces to 10 and selchar becomes '{'. Columns 7 to 10 are replaced by the newline,
            // and the brace moves to the new line and is indented there.
            if (iCol < iColMax) // position somewhere amidst the line
            {
                var lineText = Source.GetLine(iLine);
                while (iColEnd < lineText.Length && Char.IsWhiteSpace(lineText[iColEnd])) iColEnd++;
                selchar = (lineText != null && iColEnd < lineText.Length) ? lineText[iColEnd] : '\0';
            }
            else if (iCol != iColMax) // position is out of the text - adjust position
            {
                TextView.SetCaretPos(iLine, iCol = iColEnd = iColMax);
            }

            this.Source.SetText(iLine, iCol, iLine, iColEnd, newline);

            // update indentation in the new line
            this.HandleSmartIndent();

            // The character that was pushed onto the new line decides the follow-up: an opening
            // brace is indented as a line, and a closing brace re-indents its block.
            if (selchar == '{')
                GetSourceBuffer().IndentCurrentLine(TextView, 0);
            if (selchar == '}')
                GetSourceBuffer().ReindentBlockOnBrace(TextView, 0, false);

        }
        finally
        {
            compoundAction.Dispose();
        }
    }

    #endregion

    #region Cosmetics

    /// <summary>
    /// Determines whether it is possible to reformat whole document.
    /// </summary>
    private bool IsFormattingSupported()
    {
        // Formatting requires the CodeFormatting feature, the base filter's CanReformat, and an
        // attached source.
        return PhpLanguage.CheckFeature(Features.CodeFormatting, false) &&
            this.CanReformat() &&
            this.Source != null;
    }

    /// <summary>
    /// Called from editor to reformat document.
    /// </summary>
    public override void ReformatDocument()
    {
        if (this.IsFormattingSupported())
        {
            // The outer EditArray groups the whole reformat into one undo unit.
            using (EditArray mgr = new EditArray(Source, TextView, true, ErrorMessages.ResourceText22()))
            {
                // Without a buffer coordinator, the PHP formatter rewrites the whole document span
                // itself before the base reformat runs.
                if (!this.GetSourceBuffer().HasBufferCoordinator())
                {
                    TextSpan span = Source.GetDocumentSpan(); // complete document
                    using (var editsAll = new EditArray(Source, TextView, true, StringTable.GetString(1632543946)))
                    {
                        this.GetSourceBuffer().ReformatSpanText(editsAll, span);

                        // apply all our changes
                        editsAll.ApplyEdits();
                    }
                }

                base.ReformatDocument();
            }
        }
    }

    /// <summary>
    /// Called from editor to reformat selection.
    /// </summary>
    public override void ReformatSelection()
    {
        if (this.IsFormattingSupported())
        {
            using (EditArray mgr = new EditArray(Source, TextView, true, ErrorMessages.ResourceText22()))
            {
                GetSourceBuffer().HasBufferCoordinator();

                base.ReformatSelection();
            }
        }
    }

    public override void CommentSelection()
    {
        TextSpan selectedSpan = GetSelection();
        // CommentSpan returns the span of the text after commenting, and that span is reselected
        // so the selection follows the changed text.
        selectedSpan = Source.CommentSpan(selectedSpan);

        // restore selection
        TextView.SetSelection(selectedSpan.iStartLine, selectedSpan.iStartIndex, selectedSpan.iEndLine, selectedSpan.iEndIndex);
    }

    public override void HandleGoto(VSConstants.VSStd97CmdID cmd)
    {
        base.HandleGoto(cmd);
    }

    /// <summary>
    /// Remember the position for the text which will be pasted.
    /// </summary>
    private void PastePrepare()
    {
        // The selection is collapsed to its start, so the later merge covers the range from where
        // the paste began. If there is no selection span, an empty span is stored.
        TextSpan[] span = new TextSpan[1];

        if (TextView.GetSelectionSpan(span) >= 0)
        {
            pasteOffset = span[0];
            pasteOffset.iEndLine = pasteOffset.iStartLine;
            pasteOffset.iEndIndex = pasteOffset.iStartIndex;
        }
        else
        {
            pasteOffset = new TextSpan();
        }
    }

    /// <summary>
    /// Indent text after the pasting.
    /// </summary>
    private void PasteDone()
    {
        TextSpan[] span = new TextSpan[1];

        // if configuration is enabled and pasting can be done
        if (GetLanguageService().GetReformatterOptions().GetGeneralPage().AutomaticFormatOnPaste
            && TextView.GetSelectionSpan(span) >= 0)
        {
            EditorHelpers.ReformatSpanInView(Source, TextView, EditorHelpers.MergeSpans(pasteOffset, span[0]));
        }
    }

    #endregion

    #region Completion and quick info support

    public override int GetWordExtent(int line, int col, uint flags, TextSpan[] span)
    {
        // For flag value 8 during debugging, the extent comes from the parsed expression under the
        // position rather than from word boundaries.
        if (flags == 8u && this.GetLanguageService().IsDebugging)
        {
            if (span == null || span.Length < 1) return VSConstants.E_FAIL;

            var ts = GetExpressionInformation(line, col);
            if (ts != null)
            {
                // GetNodeSpan returns an empty span when nothing usable was found, so that case
                // reports S_FALSE just like a null result.
                if (!ts.Value.Equals(default(TextSpan)))
                {
                    span[0] = ts.Value;
                    return VSConstants.S_OK;
                }
            }

            return VSConstants.S_FALSE;
        }
        else
        {
            return base.GetWordExtent(line, col, flags, span);
        }
    }

    public override int GetDataTipText(TextSpan[] aspan, out string descr)
    {
        // Implements a two-step protocol. The first request for a position starts a background
        // lookup and returns E_PENDING. Repeated requests at the same end position return
        // E_PENDING until the lookup finishes, and then return the cached text.
        descr = null;
        if (!this.GetLanguageService().Preferences.EnableQuickInfo)
            return VSConstants.E_FAIL;

        TextSpan span = aspan[0];

        // Only the end line and end column are compared, so spans that share an end point share a
        // cached result.
        if (span.iEndLine != quickInfoCachedLine || span.iEndIndex != quickInfoCachedCol)
        {
            // new quickinfo requested
            quickInfoCachedText = null;
            quickInfoCachedFinished = false;
            quickInfoCachedLine = span.iEndLine;
            quickInfoCachedCol = span.iEndIndex;

            // Queue the request in a threadpool thread and return E_PENDING,
            // which causes quickinfo to display only after a later requery.
            ThreadPool.QueueUserWorkItem(LookupQuickInfoText, this);
            return VSConstants.E_PENDING;
        }
        else
        {
            // quickinfo was requested for the same location repeatedly
            if (!quickInfoCachedFinished)
            {
                // still running
                return VSConstants.E_PENDING;
            }
            else
            {
                // query finished, return the cached results
                quickInfoCachedLine = -1;

                int result = GetFullDataTipText(quickInfoCachedText, quickInfoCachedSpan, out descr);
                // The caller's span is replaced by the span of the expression the text describes.
                aspan[0] = quickInfoCachedSpan;
                if (result != VSConstants.S_OK) return result;
                // A successful lookup reports QuickInfoResult instead of S_OK.
                return QuickInfoResult;
            }
        }
    }

    private static void LookupQuickInfoText(object state)
    {
        PhpViewFilter filter = (PhpViewFilter)state;
        try
        {
            // Runs on a thread-pool thread. The lock serialises workers, and the finished check
            // stops a second queued worker from redoing a lookup that is already done.
            lock (filter)
            {
                if (!filter.quickInfoCachedFinished)
                {
                    var scope = filter.GetSourceBuffer().GetDocumentState();
                    // With no document state the cached text stays null, but the request is still
                    // marked finished so GetDataTipText stops returning E_PENDING.
                    if (scope == null)
                    {
                        filter.quickInfoCachedText = null;
                    }
                    else
                    {
                        filter.quickInfoCachedText = scope.GetDataTipText(filter.quickInfoCachedLine, filter.quickInfoCachedCol, out filter.quickInfoCachedSpan);
                    }
                    filter.quickInfoCachedFinished = true;
                }
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogException(ex);
        }
    }

    /// <summary>
    /// Returns span of an expression under the cursor.
    /// </summary>
    /// <param name="line">Line index.</param>
    /// <param name="col">Index within the line.</param>
    /// <remarks>
    /// Searches for an element containing the cursor.
    /// </remarks>
    private TextSpan? GetExpressionInformation(int line, int col)
    {
        // get the overall AST
        GlobalCode ast = this.GetLanguageService().Parse(this.GetSourceBuffer());
        // Parses the current buffer and finds the debugger-relevant element containing the
        // position. Returns null when parsing yields no tree or no element matches.
        if (ast == null) return null;

        ElementAtPositionFinder visitor = new ElementAtPositionFinder(line, col);
        visitor.VisitGlobalCode(ast);
        if (visitor.FoundElement != null)
        {
            return GetNodeSpan(visitor.FoundElement, line, col);
        }

        return null;
    }

    /// <summary>
    /// Creates TextSpan for an LangElement node located at line.
    /// </summary>
    /// <param name="langElement">langElement to find span for.</param>
    /// <param name="line">Line index.</param>
    /// <param name="col">Index within the line.</param>
    /// <remarks>Merges the span with spans of the VarLikeConstructUses the node is member of.
    /// Covers so called "member of" scenarios.</remarks>
    private TextSpan GetNodeSpan(LangElement/*!*/ langElement, int line, int col)
    {
        // For an expression, the span is its own position. A variable-like use is merged
        // recursively with the span of the object it is a member of, so for "$a->b->c" the span
        // covers the whole chain.
        if (langElement is Expression)
        {
            TextSpan ts = EditorHelpers.ToTextSpan(langElement.Position);
            VarLikeConstructUse use = langElement as VarLikeConstructUse;
            if (use != null)
            {
                if (use.IsMemberOf != null)
                    ts = EditorHelpers.MergeSpans(GetNodeSpan(use.IsMemberOf, line, col), ts);
            }
            return ts;
        }
        else
        {
            // For other elements, only a variable token at the column gives a span. EndIndex is
            // the token's last character, so one is added to make the end exclusive.
            TokenInfo[] tokenInfoAll = GetSourceBuffer().GetLineTokens(line);
            TokenInfo tokenInfo = new TokenInfo();
            Source.GetTokenInfoAt(tokenInfoAll, col, ref tokenInfo);
            if (tokenInfo.Token == (int)Tokens.T_VARIABLE)
            {
                TextSpan ts = new TextSpan();
                ts.iStartLine = line;
                ts.iEndLine = line;
                ts.iStartIndex = tokenInfo.StartIndex;
                ts.iEndIndex = tokenInfo.EndIndex + 1;
                return ts;
            }
        }
        // The empty span signals that no span was found.
        return new TextSpan();
    }

    #endregion

    #region F1 Help

    /// <summary>
    /// Displays a help related to the current construct.
    /// </summary>
    /// <returns>True if the request has been processed, false if help is not available on the 
    /// current location.</returns>
    private bool Command_F1Help()
    {
        // When F1 help is disabled the command is still reported as handled, so no other help is
        // shown.
        if (!PhpLanguage.CheckFeature(Features.F1Help, false))
            return true;    // F1 Help disabled

        int line, col;
        if (TextView.GetCaretPos(out line, out col) != VSConstants.S_OK || line < 0) return false;

        // Returns true whenever the source is a PhpSource, even if no document state exists and no
        // help opens.
        if (Source is PhpSource)    // should always pass
        {
            PhpAuthoringScope scope = ((PhpSource)Source).GetDocumentState();
            if (scope != null)
            {
                OpenF1Help(scope.GetSymbolText(line, col));
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries to open a specified help URL.
    /// </summary>
    /// <param name="url">URL of the documentation.</param>
    static void OpenF1Help(string url)
    {
        // A non-empty value is handed to Process.Start, which opens it with the system's default
        // handler. A failure is logged and shown to the user with the value and the exception
        // message. An empty value shows an informational message instead.
        if (!string.IsNullOrEmpty(url))
        {
            try
            {
                // this will launch default browser:
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                ActivityLog.LogException(ex);
                System.Windows.MessageBox.Show(
                    string.Format(ErrorMessages.ResourceText48(), url, ex.Message),
                    StringTable.GetString(1632543964),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        } else
        {
            System.Windows.MessageBox.Show(
                ErrorMessages.ResourceText36(),
                StringTable.GetString(1632543964),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    #endregion

    #region Smart Indent

    public override bool HandleSmartIndent()
    {
        // Uses the unwrapped view and the buffer's text lines, falling back to GetTextLines when
        // GetTextLinesOrNull returns null, then delegates to the static overload.
        var view = TextViewWrapper.Unwrap(this.TextView);
        var lines = this.GetSourceBuffer().GetTextLinesOrNull() ?? this.GetSourceBuffer().GetTextLines();
        return HandleSmartIndent(view, lines, this.GetLanguageService());
    }

    /// <summary>
    /// Indents the line with the caret according to the indentation style.
    /// </summary>
    /// <param name="textView">IVsTextView of source editor.</param>
    /// <param name="textLines">IVsTextLines of source editor.</param>
    /// <param name="phpLanguage">PhpLanguage of source editor.</param>
    /// <returns>Whether the indentation was handled.</returns>
    internal static bool HandleSmartIndent(IVsTextView/*!*/ textView, IVsTextLines/*!*/ textLines, LanguageService/*!*/ phpLanguage)
    {
        var style = phpLanguage.Preferences.IndentStyle;
        // With the None indent style the request is declined and the editor applies no indent.
        if (style == IndentingStyle.None)
            return false;

        int iCurLine, iCurCol;

        // Check we have a valid position
        if (textView.GetCaretPos(out iCurLine, out iCurCol) != VSConstants.S_OK || iCurLine < 0)
            return false;

        // Only apply indent when the caret is at the line start
        if (iCurCol != 0)
            return false;

        string linePrefix = null;
        int curIndent;
        // Block style, or Smart style with the SmartIndent feature off, copies the indent of the
        // nearest previous non-empty line; the first line gets no indent. Smart style also
        // computes a text prefix, such as a comment continuation.
        if (style == IndentingStyle.Block || !PhpLanguage.CheckFeature(Features.SmartIndent, true))
        {
            curIndent = iCurLine > 0 ? GetPreviousLineIndent(textLines, phpLanguage.Preferences.TabSize, iCurLine - 1) : 0;
        }
        else if (style == IndentingStyle.Smart)
        {
            curIndent = FindLastLineIndent(textLines, phpLanguage, iCurLine, out linePrefix);
        }
        else
        {
            return false; // not supported for other modes now
        }

        // Set new indent
        string newIndentText = EditorHelpers.GetIndentString(phpLanguage, curIndent) + linePrefix;

        if (!String.IsNullOrEmpty(newIndentText))
        {
            // Send indent operation to active View
            CompoundViewAction compoundAction = new CompoundViewAction(textView, ErrorMessages.ResourceText40());
            try
            {
                // Pending edits are flushed first so the inserted indent becomes its own step
                // inside the compound view action.
                compoundAction.FlushEditActions();

                // Apply indent as raw text to not produce indent recursion
                EditorHelpers.ReplaceText(textLines, iCurLine, 0, iCurLine, 0, newIndentText);
                // The caret moves to the end of the inserted text, after the indent and any
                // prefix.
                textView.SetCaretPos(iCurLine, newIndentText.Length);
            }
            finally
            {
                compoundAction.Dispose();
            }
        }

        // The caret position is scrolled into view even when nothing was inserted, and the method
        // reports the request as handled.
        textView.EnsureSpanVisible(new TextSpan()
        {
            iStartLine = iCurLine,
            iEndLine = iCurLine,
            iStartIndex = newIndentText.Length,
            iEndIndex = newIndentText.Length + 1
        });

        return true;
    }

    /// <summary>
    /// Create indent string, containing TAB or space characters, depending on the current indentation settings.
    /// </summary>
    /// <param name="indentSize">Size of the indent.</param>
    /// <returns>Indent string.</returns>
    internal static string BuildIndentString(bool tabsEnabled, int tabSize, int indentSize)
    {
        // With tabs, the width is split into whole tabs and leftover spaces. Example: tabSize 4
        // and indentSize 10 give two tabs and two spaces. Without tabs it is simply indentSize
        // spaces.
        if (indentSize == 0)
            return String.Empty;

        if (!tabsEnabled)
        {
            return new string(' ', indentSize);
        }

        int indentLevel = indentSize / tabSize;
        int remainingSpaces = indentSize - (indentLevel * tabSize);

        return
            new string('\t', indentLevel) +
            new string(' ', remainingSpaces);
    }

    /// <summary>
    /// Searches for the first previous line with a text. Indentation is extracted from the returned line.
    /// </summary>
    /// <param name="textLines">Lines (document).</param>
    /// <param name="iCurLine">Start line.</param>
    /// <returns>Indentation of the first non empty line.</returns>
    private static int GetPreviousLineIndent(IVsTextLines/*!*/ textLines, int tabSize, int iCurLine)
    {
        // Scans upward from iCurLine and returns the indent of the first line that has text. If
        // only whitespace-only lines are found, it returns the width of the nearest one. If
        // neither exists, it returns 0.
        string prevLine;
        int maxLowIndent = 0;
        while (iCurLine >= 0)
        {
            prevLine = EditorHelpers.GetLineText(textLines, iCurLine);
            if (!String.IsNullOrEmpty(prevLine))
            {
                int startPosition = GetIndentFromLine(prevLine, tabSize);
                if (startPosition >= 0) return startPosition;
                // GetIndentFromLine returns a negative width for a whitespace-only line. The first
                // such width is kept, and it is negated back at the end. Example: a line of four
                // spaces above the start with no text lines above it yields 4.
                if (maxLowIndent == 0) maxLowIndent = startPosition;
            }
            iCurLine--;
        }
        return -maxLowIndent;
    }

    /// <summary>
    /// Gets indent from first string of text.
    /// </summary>
    /// <param name="lineText">The line.</param>
    /// <returns>Indent of the text.</returns>
    /// <remarks>
    /// Returns a negated indentation if the line contains no text.
    /// </remarks>
    private static int GetIndentFromLine(String/*!*/ lineText, int nTabSize)
    {
        int lineIndent = 0;

        // A tab counts as nTabSize columns and any other whitespace as one. Example: "\t  x" with
        // tab size 4 gives 6, while "\t  " with no text gives -6.
        foreach (char nChar in lineText)
        {
            if (nChar == '\t')
            {
                lineIndent += nTabSize;
            }
            else if (Char.IsWhiteSpace(nChar))
            {
                lineIndent++;
            }
            else
            {
                // It is not an empty line
                return lineIndent;
            }
        }

        return -lineIndent;
    }

    /// <summary>
    /// Searches for the line where the completed expression ends.
    /// </summary>
    /// <param name="tokens">The collection of tokens.</param>
    /// <param name="defaultLine">The line returned when no such line is found.</param>
    /// <returns>Line index of the completed expression.</returns>
    private static int FindCompletedExpressionLine(TokenCursor tokens, int defaultLine)
    {
        // Walks tokens backward from the end of the line and returns the line where the expression
        // containing them begins. A semicolon or closing brace returns its own line.
        int i = 0;

        while (true)
        {
            TokenInfo token = tokens.GetToken(i);
            if (token == null) break;   // End of tokens

            if (token.Type != TokenType.WhiteSpace)
            {
                Tokens kind = (Tokens)token.Token;
                // A closing bracket jumps to its opening bracket. Math.Max keeps the index from
                // moving back if the match lookup returns a smaller value.
                if (kind == Tokens.T_RPAREN || kind == Tokens.T_RBRACKET)
                {
                    // Find start bracket
                    i = Math.Max(PhpLanguage.BraceMatcher.GetTokenMatchingBracket(tokens, i), i);
                }

                int startLine = tokens.GetLine(i);

                if (kind == Tokens.T_SEMI || kind == Tokens.T_RBRACE)
                {
                    // Expression is over
                    return startLine;
                }

                // Find last token on the line
                int nextIndex = i + 1;
                while (true)
                {
                    if (tokens.GetToken(nextIndex) == null || tokens.GetLine(nextIndex) != startLine)
                        return startLine;

                    if (tokens.GetToken(nextIndex).Token != (int)Tokens.T_WHITESPACE)
                        break;

                    nextIndex++;
                }
            }

            i++;
        }

        return defaultLine;
    }

    /// <summary>
    /// Computes the indentation of a new line from the preceding code.
    /// </summary>
    /// <param name="textLines">Lines (document).</param>
    /// <param name="phpLanguage">PhpLanguage of source editor.</param>
    /// <param name="iCurLine">The number of the current line.</param>
    /// <param name="linePrefix">Text to follow the indentation of the new line.</param>
    private static int FindLastLineIndent(IVsTextLines/*!*/ textLines, LanguageService/*!*/ phpLanguage, int iCurLine, out string linePrefix)
    {
        if (textLines == null)
            throw new ArgumentNullException("textLines");
        if (phpLanguage == null)
            throw new ArgumentNullException("phpLanguage");

        int lineIndex = iCurLine - 1;
        string lineText;

        while (lineIndex > 0)
        {
            lineText = EditorHelpers.GetLineText(textLines, lineIndex);
            if (lineText != null)
            {
                // ignore empty lines and lines starting with a php tag
                var trimmedLine = lineText.TrimStart(' ', '\t', '\n', '\r');

                if (trimmedLine.Length != 0 &&
                    !trimmedLine.StartsWith("?>", StringComparison.Ordinal) &&
                    !trimmedLine.StartsWith("<?", StringComparison.Ordinal))
                {
                    break;
                }
            }
            lineIndex--;
        }

        linePrefix = null;
        if (lineIndex < 0)
            return 0;

        // The cursor starts at the end of the chosen line, with column -1, and increasing indexes
        // move toward earlier text. The base indent is that of the line where the last completed
        // expression begins.
        TokenCursor tokens = new TokenCursor(textLines, lineIndex, -1, true);
        int tabSize = phpLanguage.Preferences.TabSize;
        int indentSize = phpLanguage.Preferences.IndentSize;
        lineIndex = FindCompletedExpressionLine(tokens, lineIndex);
        int nCurIndent = GetPreviousLineIndent(textLines, tabSize, lineIndex);
        int blockLine, ignoredLine;

        // The first significant token before the caret decides the new line's indent. Brackets,
        // commas and operators mean an open or continued expression and are handled after the
        // switch.
        for (int i = 0; ; i++)
        {
            TokenInfo token = tokens.GetToken(i);
            if (token == null)
                return nCurIndent;

            if (token.Token == (int)Tokens.T_WHITESPACE)
                continue;

            switch ((Tokens)token.Token)
            {
                case Tokens.T_LPAREN:
                case Tokens.T_RPAREN:
                case Tokens.T_COMMA:
                case Tokens.T_LBRACKET:
                case Tokens.T_RBRACKET:
                    break;

                // After a colon or a variable, the indent is one level deeper only if the
                // statement that follows begins at or after lineIndex. Otherwise the base indent
                // stays.
                case Tokens.T_COLON:
                case Tokens.T_VARIABLE:
                    ComputeBlockIndent(tokens, i + 1, out blockLine, tabSize);
                    if (blockLine >= lineIndex)
                        return nCurIndent + indentSize;
                    return nCurIndent;

                case Tokens.T_SEMI:
                    // After a semicolon, the new line aligns with the preceding block of
                    // statements.
                    return ComputeBlockIndent(tokens, i + 1, out ignoredLine, tabSize);

                case Tokens.T_INLINE_HTML:
                    return nCurIndent;

                // After an opening brace, the new line is one level deeper than the statement that
                // owns the brace.
                case Tokens.T_LBRACE:
                    return ComputeBlockIndent(tokens, i + 1, out ignoredLine, tabSize) + indentSize;

                case Tokens.T_RBRACE:
                    // The closing brace itself is passed in; ComputeStatementIndent jumps to its
                    // partner, so the line aligns with the statement that opened the block.
                    return ComputeBlockIndent(tokens, i, out ignoredLine, tabSize);

                case Tokens.T_DOC_COMMENT:
                    string docLine = EditorHelpers.GetLineText(textLines, lineIndex);
                    // A blank doc-comment line, or one ending with the table string, gives no
                    // prefix and an indent one column less than the base indent, never below 0.
                    if (string.IsNullOrWhiteSpace(docLine) || docLine.EndsWith(StringTable.GetString(1632540100)))
                    {
                        linePrefix = null;
                        nCurIndent = Math.Max(0, nCurIndent - 1);
                    }
                    else
                    {
                        // Otherwise the indent is taken from the doc-comment line itself, and a
                        // prefix is chosen by how the trimmed text starts. The matched three or
                        // one leading characters are removed before the rest is measured.
                        nCurIndent = GetIndentFromLine(docLine, tabSize);
                        if (nCurIndent < 0)
                            nCurIndent = 0;

                        docLine = docLine.TrimStart(' ', '\t');
                        if (docLine.StartsWith(StringTable.GetString(1632539238), StringComparison.Ordinal))
                        {
                            docLine = docLine.Substring(3);
                            linePrefix = StringTable.GetString(1632539248);
                        }
                        else if (docLine.StartsWith(StringTable.GetString(1632549663), StringComparison.Ordinal))
                        {
                            docLine = docLine.Substring(1);
                            // With the one-character form, a positive indent gives one column to
                            // the prefix, so the total width stays the same.
                            if (nCurIndent > 0)
                            {
                                linePrefix = StringTable.GetString(1632539248);
                                nCurIndent--;
                            }
                            else
                            {
                                linePrefix = StringTable.GetString(1632549663);
                            }
                        }

                        // The prefix is extended with the whitespace that followed the matched
                        // start on the previous line, or with one space when nothing followed.
                        if (linePrefix != null)
                        {
                            int textStart = EditorHelpers.FindFirstNonWhitespace(docLine);
                            if (textStart < 0)
                                linePrefix = linePrefix + ' ';
                            else if (textStart > 0)
                                linePrefix = linePrefix + docLine.Remove(textStart);
                        }
                    }
                    return nCurIndent;

                case Tokens.T_COMMENT:
                    bool hasCode = false;
                    // Checks the other tokens on the comment's line, moving earlier. If code
                    // precedes the comment on the same line, the comment is skipped and the scan
                    // goes on to earlier tokens.
                    for (int j = i; tokens.GetLine(j) == tokens.GetLine(i); j++)
                    {
                        TokenInfo lineToken = tokens.GetToken(j);
                        if (lineToken.Type != TokenType.WhiteSpace && lineToken.Type != TokenType.Comment && lineToken.Type != TokenType.LineComment)
                        {
                            hasCode = true;
                            break;
                        }
                    }
                    if (hasCode)
                        continue;

                    if (!tokens.GetText(i).EndsWith(StringTable.GetString(1632540100), StringComparison.Ordinal))
                        linePrefix = StringTable.GetString(1632540378);

                    int commentStart = i;
                    // Walks back over the earlier comment tokens until one ends with the table
                    // string or a non-comment is reached. The last one starting with the other
                    // table string becomes the alignment anchor, and the result is the visual
                    // width up to the anchor's column.
                    for (int k = i + 1; ; k++)
                    {
                        TokenInfo commentToken = tokens.GetToken(k);
                        if (commentToken == null || commentToken.Type != TokenType.Comment || tokens.GetText(k).EndsWith(StringTable.GetString(1632540100)))
                            break;

                        string commentText = tokens.GetText(k);
                        if (commentText != null && commentText.StartsWith(StringTable.GetString(1632543828)))
                            commentStart = k;
                    }
                    return GetLineIndent(tokens, tokens.GetLine(commentStart), tokens.GetToken(commentStart).StartIndex, tabSize);

                default:
                    // An operator continues an expression. Delimiters and keywords add one level
                    // to their statement's indent, and any other token keeps the base indent.
                    if (token.Type == TokenType.Operator)
                        break;
                    if (token.Type == TokenType.Delimiter || token.Type == TokenType.Keyword)
                        return ComputeBlockIndent(tokens, i, out ignoredLine, tabSize) + indentSize;
                    return nCurIndent;
            }

            // opened or continued expression
            int blockIndent = ComputeBlockIndent(tokens, i + 1, out blockLine, tabSize);
            if (blockLine >= lineIndex)
                return blockIndent + indentSize;
            return nCurIndent;
        }
    }

    /// <summary>
    /// Gets the visual width of the first <paramref name="column"/> characters of the line.
    /// </summary>
    private static int GetLineIndent(TokenCursor/*!*/ tokens, int line, int column, int nTabSize)
    {
        // Counts the characters before the given column, treating a tab as nTabSize columns.
        // Example: "\tfoo" with column 1 and tab size 4 gives 4.
        string str = tokens.GetLineText(line);
        int l = 0;

        for (int j = 0; j < column; j++)
        {
            if (str[j] == '\t')
                l += nTabSize;
            else
                l++;
        }

        return l;
    }

    /// <summary>
    /// Determines whether the token is a comment, whitespace or string.
    /// </summary>
    private static bool IsInsignificant(TokenInfo token)
    {
        // Strings count as insignificant, so their positions never set a statement's column.
        return token.Type == TokenType.Comment ||
            token.Type == TokenType.LineComment ||
            token.Type == TokenType.WhiteSpace ||
            token.Type == TokenType.String;
    }

    /// <summary>
    /// Computes the indentation of the block of statements starting at the given token.
    /// </summary>
    internal static int ComputeBlockIndent(TokenCursor tokens, int index, out int line, int tabSize)
    {
        // Walks statements backward from index. It keeps going while each one starts on the same
        // line as the previous one, and stops at the first that starts on an earlier line or when
        // tokens run out. It returns the indent of the last same-line statement, and its line
        // through the out parameter.
        int result = -1;
        int lastLine = -1;

        while (true)
        {
            int statementLine;
            int indent = ComputeStatementIndent(tokens, ref index, out statementLine, tabSize);
            // ComputeStatementIndent leaves index on the token that ended the statement, so this
            // step moves past it to the next earlier token.
            index++;

            if (statementLine < lastLine || tokens.GetToken(index) == null)
            {
                // When the very first statement is also the last, or starts on the same line, its
                // indent becomes the result.
                if (lastLine < 0 || lastLine == statementLine)
                {
                    lastLine = statementLine;
                    result = indent;
                }
                line = lastLine;
                return result;
            }

            lastLine = statementLine;
            result = indent;
        }
    }

    /// <summary>
    /// Computes the indentation of the statement starting at the given token.
    /// </summary>
    private static int ComputeStatementIndent(TokenCursor tokens, ref int index, out int line, int tabSize)
    {
        // skip comments, whitespace and strings
        while (true)
        {
            // Leading comments, whitespace and strings are skipped first.
            TokenInfo skipped = tokens.GetToken(index);
            if (skipped == null || !IsInsignificant(skipped))
                break;
            index++;
        }

        TokenInfo first = tokens.GetToken(index);
        // A statement that ends with a closing brace is measured from its opening brace, so the
        // whole block is treated as one unit.
        if (first != null && first.Token == (int)Tokens.T_RBRACE)
            index = PhpLanguage.BraceMatcher.GetTokenMatchingBracket(tokens, index);

        line = tokens.GetLine(index);
        // minColumn is the smallest start column seen across the statement's tokens, and minLine
        // is the line it was on. int.MaxValue means no token has been seen yet.
        int minColumn = int.MaxValue;
        int minLine = line;

        for (; ; index++)
        {
            TokenInfo token = tokens.GetToken(index);
            if (token == null)
                break;

            int tokenLine = tokens.GetLine(index);
            if (IsInsignificant(token))
                continue;

            switch ((Tokens)token.Token)
            {
                case Tokens.T_RPAREN:
                case Tokens.T_RBRACKET:
                    // Bracketed groups are skipped to their opening bracket, so nested
                    // lines do not lower the minimum column.
                    index = Math.Max(PhpLanguage.BraceMatcher.GetTokenMatchingBracket(tokens, index), index);
                    token = tokens.GetToken(index);
                    tokenLine = tokens.GetLine(index);
                    break;

                case Tokens.T_SEMI:
                case Tokens.T_LBRACE:
                case Tokens.T_RBRACE:
                    // A semicolon or brace marks the start of the preceding statement. If tokens
                    // were already seen, their leftmost column is the answer; if not, the
                    // delimiter counts as part of this statement.
                    if (minColumn != int.MaxValue)
                        return GetLineIndent(tokens, minLine, minColumn, tabSize);
                    break;

                case Tokens.T_INLINE_HTML:
                case Tokens.T_OPEN_TAG:
                case Tokens.T_OPEN_TAG_WITH_ECHO:
                case Tokens.T_CLOSE_TAG:
                    // PHP tags and inline HTML are skipped, as they do not set a column.
                    continue;

                case Tokens.T_IF:
                    // An "if" ends the statement at its own column unless the token before it is
                    // an "else" on the same line. In that case, as in "else if", scanning
                    // continues so the else is handled too.
                    for (int next = index + 1; ; next++)
                    {
                        TokenInfo nextToken = tokens.GetToken(next);
                        if (nextToken == null)
                            break;
                        if (IsInsignificant(nextToken))
                            continue;

                        if (nextToken.Token == (int)Tokens.T_ELSE && tokens.GetLine(next) == tokens.GetLine(index))
                            break;

                        line = tokenLine;
                        return GetLineIndent(tokens, tokenLine, token.StartIndex, tabSize);
                    }
                    break;

                case Tokens.T_ELSEIF:
                case Tokens.T_ELSE:
                case Tokens.T_TRY:
                    // For else, elseif and try, the statement before the keyword is measured
                    // instead. Going back from "else" through "}" and the "{" of the if-block
                    // reaches the "if", so the else aligns with its if. The reported line is the
                    // keyword's own line.
                    index++;
                    int statementIndent = ComputeStatementIndent(tokens, ref index, out line, tabSize);
                    line = tokenLine;
                    return statementIndent;

                case Tokens.T_COLON:
                    bool stop = false;
                    // Looks back from a colon. A colon, semicolon, question mark or brace first
                    // means the colon is ordinary and scanning continues. A control keyword such
                    // as case, default or an alternative-syntax header first ends the statement at
                    // the leftmost column seen, or at the colon's column if nothing was seen yet.
                    for (int next = index + 1; !stop; next++)
                    {
                        TokenInfo nextToken = tokens.GetToken(next);
                        if (nextToken == null)
                            break;
                        if (IsInsignificant(nextToken))
                            continue;

                        switch ((Tokens)nextToken.Token)
                        {
                            case Tokens.T_COLON:
                            case Tokens.T_SEMI:
                            case Tokens.T_QUESTION:
                            case Tokens.T_LBRACE:
                            case Tokens.T_RBRACE:
                                stop = true;
                                break;

                            case Tokens.T_IF:
                            case Tokens.T_ELSEIF:
                            case Tokens.T_ELSE:
                            case Tokens.T_FOR:
                            case Tokens.T_FOREACH:
                            case Tokens.T_DECLARE:
                            case Tokens.T_SWITCH:
                            case Tokens.T_CASE:
                            case Tokens.T_DEFAULT:
                                if (minColumn == int.MaxValue)
                                {
                                    line = tokenLine;
                                    minColumn = token.StartIndex;
                                    minLine = tokenLine;
                                }
                                return GetLineIndent(tokens, minLine, minColumn, tabSize);
                        }
                    }
                    break;
            }

            // Keeps the leftmost start column of any significant token in the statement, and
            // updates the reported line to the earliest line reached.
            if (minColumn > token.StartIndex)
            {
                minColumn = token.StartIndex;
                minLine = tokenLine;
            }
            line = tokenLine;
        }

        // A statement with no significant tokens reports indent 0.
        if (minColumn == int.MaxValue)
            return 0;

        return GetLineIndent(tokens, minLine, minColumn, tabSize);
    }

    /// <summary>
    /// Gets the indentation of the case label enclosing the given line, or -1.
    /// </summary>
    internal static int GetIndentLevel(LanguageService language, IVsTextLines textLines, int lineIndex)
    {
        // Walks back from the end of lineIndex, looking for a case or default label of the
        // innermost enclosing switch. depth counts nested switches that have been passed over and
        // must be ignored.
        TokenCursor tokens = new TokenCursor(textLines, lineIndex, -1, true);
        TokenInfo caseToken = null;
        int caseLine = lineIndex;
        int depth = 0;

        for (int i = 0; ; i++)
        {
            TokenInfo token = tokens.GetToken(i);
            if (token == null)
                break;

            if (IsInsignificant(token))
                continue;

            // Once the scan reaches a line earlier than the recorded label, that label is the
            // nearest one, and its visual indent is returned.
            if (caseToken != null && tokens.GetLine(i) < caseLine)
                return GetLineIndent(tokens, caseLine, caseToken.StartIndex, language.Preferences.TabSize);

            switch ((Tokens)token.Token)
            {
                case Tokens.T_RPAREN:
                case Tokens.T_RBRACKET:
                case Tokens.T_RBRACE:
                    // A closed bracket group is skipped to its opener. Looking further back, a
                    // "switch" that comes before any semicolon, brace or label marks a nested
                    // switch block. Example: for "switch ($x) { ... }" the "}" raises depth to 1,
                    // and the later "switch" keyword lowers it back to 0.
                    i = Math.Max(PhpLanguage.BraceMatcher.GetTokenMatchingBracket(tokens, i), i);
                    bool done = false;
                    for (int j = i + 1; !done; j++)
                    {
                        TokenInfo next = tokens.GetToken(j);
                        if (next == null)
                            break;
                        if (IsInsignificant(next))
                            continue;

                        switch ((Tokens)next.Token)
                        {
                            case Tokens.T_SWITCH:
                                // A closed brace group directly preceded by switch belongs to a
                                // nested switch, so its case labels are skipped.
                                if (token.Token == (int)Tokens.T_RBRACE)
                                    depth++;
                                done = true;
                                break;

                            case Tokens.T_SEMI:
                            case Tokens.T_RBRACE:
                            case Tokens.T_CASE:
                            case Tokens.T_DEFAULT:
                                done = true;
                                break;
                        }
                    }
                    break;

                case Tokens.T_ENDSWITCH:
                    // An "endswitch" means an alternative-syntax switch has closed, so its labels
                    // and its opening switch are skipped.
                    depth++;
                    break;

                case Tokens.T_CASE:
                case Tokens.T_DEFAULT:
                    if (depth <= 0)
                    {
                        caseToken = token;
                        caseLine = tokens.GetLine(i);
                    }
                    break;

                case Tokens.T_SWITCH:
                    // A switch reached at depth 0 or below encloses the line, but no label was
                    // found on an earlier line, so -1 is returned.
                    if (depth-- <= 0)
                        return -1;
                    break;
            }
        }

        return -1;
    }

    #endregion

    #region ElementAtPositionFinder

    /// <summary>
    /// Finds the element at the given position.
    /// </summary>
    private sealed partial class ElementAtPositionFinder : TreeVisitor
    {
        /// <summary>
        /// Line and column of the position being searched for; FoundElement holds the latest
        /// matching element visited.
        /// </summary>
        private readonly int line;
        private readonly int column;
        private LangElement foundElement;

        public ElementAtPositionFinder(int line, int column)
        {
            this.line = line;
            this.column = column;
        }

        public LangElement FoundElement
        {
            get { return foundElement; }
            private set { foundElement = value; }
        }

        /// <summary>
        /// Elements whose value the debugger can show without running code: variables, items,
        /// fields and constants, and the declarations of variables.
        /// </summary>
        private static bool IsSearchedElement(LangElement element)
        {
            // Function calls are excluded even though they are variable-like uses.
            return element is VarLikeConstructUse && !(element is FunctionCall) || element is GlobalConstUse ||
                element is FormalParam || element is FieldDecl || element is CatchItem;
        }

        public override void VisitElement(LangElement element)
        {
            // Every matching element containing the position overwrites the previous one, so the
            // last one visited in traversal order wins.
            if (IsSearchedElement(element) && EditorHelpers.IsOffsetInPosition(line, column, element.Position))
            {
                FoundElement = element;
            }

            if (element is VarLikeConstructUse)
            {
                // The object part of a member access is visited explicitly before the base
                // traversal, so its parts are also candidates.
                VisitElement(((VarLikeConstructUse)element).IsMemberOf);
            }

            base.VisitElement(element);
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            // Type and function declarations are entered only when the position is inside the
            // whole declaration, so bodies that cannot contain it are skipped.
            if (EditorHelpers.IsOffsetInPosition(line, column, x.EntireDeclarationPosition))
            {
                base.VisitTypeDecl(x);
            }
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (EditorHelpers.IsOffsetInPosition(line, column, x.EntireDeclarationPosition))
            {
                base.VisitFunctionDecl(x);
            }
        }
    }

    #endregion
} // internal class PhpViewFilter
