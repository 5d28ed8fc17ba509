/*
 * Answers editor IntelliSense queries for a PHP source: data tips, completion lists, method tips,
 * go-to-definition and symbol text for help lookup. It uses the analysed global code symbol for
 * this. Every query goes through GetSymbols. GetSymbols clears the shared ElementDataStore, finds
 * the language element at the position, and then filters and combines reflection and
 * completion-visitor symbols according to marker data stored on that element. Callers that read
 * that element data afterwards, such as GetDeclarations, depend on it having been set by the
 * GetSymbols call just made. Most symbol lookups log failures to the activity log and return null
 * or partial results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

internal sealed partial class PhpAuthoringScope : AuthoringScope
{
    #region Fields and Properties

    public readonly PhpLanguage language;
    public readonly PhpSource source;
    /// <summary>
    /// The root of the analysed code. It is used to find the innermost scope at a position and to
    /// supply naming contexts.
    /// </summary>
    public readonly GlobalCodeSymbol globalScope;

    #endregion

    #region Construction

    /// <summary>
    /// Registers itself with the source only after all fields are set, so the source receives a
    /// fully initialised scope.
    /// </summary>
    public PhpAuthoringScope(PhpLanguage/*!*/ language, PhpSource/*!*/ source, GlobalCodeSymbol analysisResult)
    {
        this.language = language;
        this.source = source;
        this.globalScope = analysisResult;
        source.SetDocumentState(this);
    }

    #endregion

    #region Getting Symbols at Position

    /// <summary>
    /// Returns symbols of the given position.
    /// </summary>
    /// <param name="line">Zero-based line index.</param>
    /// <param name="column">Zero-based column index.</param>
    /// <param name="matchReference">Filter to match only symbols conforming to specific reference.</param>
    /// <param name="isMemberReference">Whether we are inside an member of containing structure.</param>
    /// <param name="element">Element at given position.</param>
    /// <returns>Symbols matching the criteria.</returns>
    private IEnumerable<BaseSymbol>/*!*/GetSymbols(int line, int column, SymbolInfo matchReference, bool isMemberReference,
        out LangElement element)
    {
        // Discards element data from earlier queries. The markers read below, and by callers after
        // this returns, then reflect only the current lookup.
        ElementDataStore.Reset();
        element = HtmlCompletionHelper.FindElementAt(source, line, column);
        return GetSymbols(element, line, column, matchReference, isMemberReference);
    }

    /// <summary>
    /// Convenience overload for callers that do not need the element found at the position.
    /// </summary>
    private IEnumerable<BaseSymbol> GetSymbols(int line, int column, SymbolInfo matchReference, bool isMemberReference)
    {
        LangElement element;
        return GetSymbols(line, column, matchReference, isMemberReference, out element);
    }

    /// <summary>
    /// Returns the empty set when no element is found, or when the element carries an EmptyNodeList
    /// marker.
    /// </summary>
    private IEnumerable<BaseSymbol> GetSymbols(LangElement element, int line, int column, SymbolInfo matchReference, bool isMemberReference)
    {
        if (element != null && ElementDataStore.GetData(element).Get<EmptyNodeList>() == null)
        {
            BaseSymbol scope = SymbolResolver.FindBest(globalScope, line, column);

            SymbolResult incompleteExpression = ElementDataStore.GetData(element).Get<SymbolResult>();
            // Reflection symbols for an incomplete expression. They are the whole answer when no
            // scope encloses the position or when the expression is already complete.
            IEnumerable<BaseSymbol> symbols = GetReflectionReferenceSymbols(incompleteExpression, element, isMemberReference);

            if (scope == null || (incompleteExpression != null && incompleteExpression.IsComplete))
            {
                return symbols;
            }

            // Merges the caller's filter with the one stored on the element. Prefix matching is
            // enabled if either side wants it. The types are intersected, but AccessStatic from
            // the stored filter is added back, so it survives even if the caller did not request
            // it.
            if (matchReference != null)
            {
                SymbolInfo matchScopeInfo = ElementDataStore.GetData(element).Get<SymbolInfo>();
                if (matchScopeInfo != null)
                {
                    matchReference.StartsWithMatch |= matchScopeInfo.StartsWithMatch;
                    matchReference.Type &= matchScopeInfo.Type;
                    matchReference.Type |= (matchScopeInfo.Type & BaseSymbol.SymbolTypes.AccessStatic);

                    // A caller asking for prefix matches against a stored filter of type Any
                    // without prefix matching drops variables from the result.
                    if (matchReference.StartsWithMatch && !matchScopeInfo.StartsWithMatch &&
                        matchScopeInfo.Type == BaseSymbol.SymbolTypes.Any)
                        matchReference.Type &= ~(BaseSymbol.SymbolTypes.Variable);
                }

                // Storing the merged filter lets later readers of this element's SymbolInfo, such
                // as GetDeclarations reading its keyword, see it.
                ElementDataStore.GetData(element).Set<SymbolInfo>(matchReference);
            }

            // A FlagHolder switches the lookup to the global code scope. When active, it also
            // keeps only symbols that have a parent (see the filter below).
            bool parentedOnly = false;
            if (ElementDataStore.GetData(element).Get<FlagHolder>() != null)
            {
                scope = scope.GetGlobalCodeSymbol();
                parentedOnly = ElementDataStore.GetData(element).Get<FlagHolder>().IsActive;
            }

            ScopeHolder scopeHolder = ElementDataStore.GetData(element).Get<ScopeHolder>();
            Func<ClassSymbol, bool> classFilter = null;
            bool globalContext = ElementDataStore.GetData(element).Get<PlaceholderState>() != null;

            // Restricts candidates by syntactic position. Extends-class and new keep classes;
            // implements and interface-extends keep interfaces. A trait use inside a class keeps
            // traits. A trait use elsewhere switches to the global naming context and records a
            // PlaceholderState, so GetDeclarations also picks the global context.
            if (scopeHolder != null)
            {
                switch (scopeHolder.Scope)
                {
                    case ScopeHolder.ScopeData.ClassExtends:
                    case ScopeHolder.ScopeData.New:
                        classFilter = c => c.IsClass();
                        break;

                    case ScopeHolder.ScopeData.Implements:
                    case ScopeHolder.ScopeData.InterfaceExtends:
                        classFilter = c => c.IsInterface();
                        break;

                    case ScopeHolder.ScopeData.TraitUse:
                        if (scope is ClassSymbol)
                        {
                            classFilter = c => c.IsTrait();
                        }
                        else
                        {
                            globalContext = true;
                            ElementDataStore.GetData(element).Set<PlaceholderState>(new PlaceholderState());
                            classFilter = null;
                        }
                        break;

                    default:
                        break;
                }
            }

            // In template editing mode, a named element is marked resolved before the visitor
            // searches from it.
            if (element is NamedElement && source.GetExpansionProvider().InTemplateEditingMode)
            {
                ((NamedElement)element).IsResolved = true;
            }

            // The Where and Select steps below are deferred LINQ operators, so they run only when
            // the caller enumerates the result.
            IEnumerable<BaseSymbol> result = EnumerableExtensions.Concat(symbols,
                CompletionVisitor.FindSymbols(new DebugTreeTracer(), element, scope, isMemberReference,
                    globalContext ? globalScope.GetGlobalNamingContext() : globalScope.GetNamingContextAt(line, column)));

            if (parentedOnly)
            {
                result = result.Where(symbol => symbol.GetParent() != null);
            }

            if (classFilter != null)
            {
                result = result.Where(symbol => symbol is ClassSymbol && classFilter((ClassSymbol)symbol));
            }

            KeywordMarker keywordMarker = ElementDataStore.GetData(element).Get<KeywordMarker>();
            if (keywordMarker != null)
            {
                // Replaces the symbols with the distinct array keys of the class lookups. For
                // example, lookups with keys {"a","b"} and {"b","c"} yield keyword symbols a, b
                // and c. A lookup whose keys come back null contributes nothing.
                result = result.OfType<ClassLookup>()
                    .Where(lookup => lookup.HasArrayKeys())
                    .Distinct()
                    .SelectMany(lookup => (IEnumerable<string>)lookup.EnsureArrayKeys() ?? ArrayUtils.EmptyStrings)
                    .Distinct()
                    .Select(name => new KeywordSymbol2(name));
            }

            return result;
        }

        return BaseSymbol.EmptySymbols;
    }

    /// <summary>
    /// When the token found ends right before the column and is a comment, delimiter, operator or
    /// whitespace, the column moves one right so the lookup starts past it. For example, "-&gt;" at
    /// indices 3–4 with column 5 gives EndIndex 4 == 5 − 1, so the column becomes 6.
    /// </summary>
    private void AdjustOffset(int line, ref int column)
    {
        TokenInfo tokenInfo = source.GetTokenInfo(line, column);

        if (tokenInfo != null && tokenInfo.EndIndex == column - 1)
        {
            if (tokenInfo.Type == TokenType.Comment || tokenInfo.Type == TokenType.Delimiter ||
                tokenInfo.Type == TokenType.LineComment || tokenInfo.Type == TokenType.Operator || tokenInfo.Type == TokenType.WhiteSpace)
            {
                column++;
            }
        }
    }
    #endregion

    #region Tool tips

    /// <summary>
    /// The span covers the token under the cursor, with an exclusive end (EndIndex + 1). No tip is
    /// shown for whitespace, delimiters, line comments or operators, or when no token is found. If
    /// reading the tokens throws, the error is logged and the lookup continues with the span as far
    /// as it was set.
    /// </summary>
    public override string GetDataTipText(int line, int column, out TextSpan span)
    {
        span = new TextSpan();
        if (!PhpLanguage.CheckFeature(Features.CodeSense, true)) return null;

        TokenInfo tokenInfo;
        try
        {
            TokenInfo[] tokens = source.GetLineTokens(line);
            if (tokens == null || tokens.Length == 0) return null;

            tokenInfo = new TokenInfo();
            int tokenInfoIndex = source.GetTokenInfoAt(tokens, column, ref tokenInfo);
            span.iStartLine = span.iEndLine = line;
            span.iStartIndex = tokenInfo.StartIndex;
            span.iEndIndex = tokenInfo.EndIndex + 1;

            if (tokenInfoIndex == -1 || tokenInfo.Type == TokenType.WhiteSpace || tokenInfo.Type == TokenType.Delimiter ||
                tokenInfo.Type == TokenType.LineComment || tokenInfo.Type == TokenType.Operator) return null;
        }
        catch (Exception e)
        {
            // unexpected problem with source
            ActivityLog.LogException(e);
        }

        string tooltip = null;
        try
        {
            // Looks up just past the token. A keyword symbol suppresses the tip entirely.
            // Otherwise the longest description wins; for example, descriptions of 12 and 30
            // characters give the 30-character one, and on a tie the first is kept.
            foreach (BaseSymbol symbol in GetSymbols(line, span.iEndIndex, null, false))
            {
                if (symbol is Keywords.KeywordSymbol) return null; // do not display tooltip for keywords 
                string description = symbol.GetDescription();
                if (description != null)
                {
                    if (tooltip == null || description.Length > tooltip.Length)
                        tooltip = description;
                }
            }
        }
        catch (Exception e)
        {
            // unexpected problem with source
            ActivityLog.LogException(e);
        }

        return tooltip;
    }
    #endregion

    #region Declarations

    /// <summary>
    /// Looks up member candidates at the position. The element data that this GetSymbols call
    /// leaves behind then supplies the keyword for the list and decides between the global and the
    /// position-specific naming context.
    /// </summary>
    public override Declarations GetDeclarations(IVsTextView view, int line, int column, TokenInfo info, ParseReason reason)
    {
        if (!PhpLanguage.CheckFeature(Features.CodeCompletion, true)) return null;

        try
        {
            LangElement element;
            IEnumerable<BaseSymbol> symbols = GetSymbols(line, column, null, true, out element);

            SymbolInfo scopingContext = element != null ? ElementDataStore.GetData(element).Get<SymbolInfo>() : null;
            bool globalContext = element != null && ElementDataStore.GetData(element).Get<PlaceholderState>() != null;

            NamingContext namingContext = globalContext ? globalScope.GetGlobalNamingContext() : globalScope.GetNamingContextAt(line, column);

            return new PhpCompletionDeclarations(language, symbols, scopingContext != null ? scopingContext.Keyword : null,
                new TextSpan() { iStartLine = line, iEndLine = line, iStartIndex = info.StartIndex, iEndIndex = info.EndIndex }, namingContext);
        }
        catch (Exception e)
        {
            // unexpected problem with source
            ActivityLog.LogException(e);
            return null;
        }
    }
    #endregion

    #region Method Tips

    /// <summary>
    /// Looks one column right of the given position. Only prefix matches among functions, methods
    /// and types are requested, with static access allowed.
    /// </summary>
    public override Methods GetMethods(int line, int column, string name)
    {
        if (!PhpLanguage.CheckFeature(Features.MethodAssist, true)) return null;

        try
        {
            return new SymbolMethodList(GetSymbols(line, column + 1,
                new SymbolInfo() { StartsWithMatch = true, Type = BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.AccessStatic },
                false));
        }
        catch (Exception e)
        {
            // unexpected problem with source
            ActivityLog.LogException(e);
            return null;
        }
    }
    #endregion

    #region Goto Definition / Declaration

    /// <summary>
    /// Handles only go-to-declaration and go-to-definition; any other command shows a message box.
    /// It always returns null.
    /// </summary>
    public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
    {
        span = new TextSpan();

        if (!PhpLanguage.CheckFeature(Features.CodeSense, false)) return null;

        if (cmd == VSConstants.VSStd97CmdID.GotoDecl || cmd == VSConstants.VSStd97CmdID.GotoDefn)
        {
            List<BaseSymbol> publicSymbols = new List<BaseSymbol>();
            List<BaseSymbol> privateSymbols = new List<BaseSymbol>();

            LangElement element = null;
            AdjustOffset(line, ref col);

            try
            {
                // Public symbols are preferred. Private ones are used only when no public symbol
                // is found.
                foreach (BaseSymbol symbol in GetSymbols(line, col, new SymbolInfo()
                {
                    StartsWithMatch = true,
                    Type = BaseSymbol.SymbolTypes.Variable | BaseSymbol.SymbolTypes.FunctionOrMethod |
                        BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.Constant |
                        BaseSymbol.SymbolTypes.AccessStatic
                }, false, out element))
                {
                    // The type check omits AccessStatic, so a symbol matched only through static
                    // access is not a navigation target.
                    if ((symbol.GetSymbolTypes() &
                        (BaseSymbol.SymbolTypes.Variable | BaseSymbol.SymbolTypes.FunctionOrMethod |
                        BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.Constant)) != 0)
                    {
                        if (symbol.IsPublic())
                        {
                            publicSymbols.Add(symbol);
                        }
                        else
                        {
                            privateSymbols.Add(symbol);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // unexpected problem with source
                ActivityLog.LogException(e);
            }

            if (publicSymbols.Count == 0) publicSymbols = privateSymbols;

            // With exactly one target, the declaring file is opened at the span filled in by
            // GetCacheFilePath, provided a path is returned. With zero or several targets, an
            // object search over the list is started instead.
            if (publicSymbols.Count == 1)
            {
                string declarationFile = publicSymbols[0].GetCacheFilePath(out span);
                if (declarationFile != null)
                {
                    DocumentNavigator.OpenDocumentAtLine(language.Site, declarationFile, span.iStartLine, span.iStartIndex);
                }

                return null;
            }
            else
            {
                BaseSymbolList navigator = new BaseSymbolList(this.language, publicSymbols.ToArray());

                IVsFindSymbol search = (IVsFindSymbol)(Package.GetGlobalService(typeof(SVsObjectSearch)));
                VSOBSEARCHCRITERIA2 nativeCriteria = new VSOBSEARCHCRITERIA2();
                nativeCriteria.eSrchType = VSOBSEARCHTYPE.SO_PRESTRING;
                nativeCriteria.pIVsNavInfo = navigator;
                nativeCriteria.grfOptions = 4096u;
                // The search name is the note text attached to the element found at the position.
                nativeCriteria.szName = ElementNote.GetNoteText(element);

                var provider1id = PhpConstants.ObjectListProvider1;
                ErrorHandler.ThrowOnFailure(search.DoSearch(ref provider1id, new VSOBSEARCHCRITERIA2[] { nativeCriteria }));
                return null;
            }
        }

        MessageBox.Show(String.Format(@"You are using development edition of Phalanger Visual Studio extension.
This command (id = {0}) is not implemented yet.", cmd));
        return null;
    }

    /// <summary>
    /// Returns the first non-empty VariableString among the matching symbols, including keywords.
    /// Otherwise, for a keyword token, it returns the VariableString of the default keyword whose
    /// name equals the token text, ignoring case. If neither applies, it returns null.
    /// </summary>
    internal string GetSymbolText(int line, int column)
    {
        const BaseSymbol.SymbolTypes TYPES =
            BaseSymbol.SymbolTypes.Variable |
            BaseSymbol.SymbolTypes.FunctionOrMethod |
            BaseSymbol.SymbolTypes.Type |
            BaseSymbol.SymbolTypes.Field |
            BaseSymbol.SymbolTypes.Keyword |
            BaseSymbol.SymbolTypes.Constant;

        AdjustOffset(line, ref column);

        try
        {
            foreach (BaseSymbol symbol in GetSymbols(line, column, new SymbolInfo()
            {
                StartsWithMatch = true,
                Type = TYPES | BaseSymbol.SymbolTypes.AccessStatic
            },
                false))
            {
                if ((symbol.GetSymbolTypes() & TYPES) != 0)
                {
                    string element_name = symbol.VariableString;
                    if (!string.IsNullOrEmpty(element_name))
                    {
                        return element_name;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // unexpected problem with source
            ActivityLog.LogException(e);
        }

        // Also reached after a logged lookup failure, so keyword tokens can still yield a name.
        TokenInfo tokenInfo = source.GetTokenInfo(line, column);
        if (tokenInfo.Type == TokenType.Keyword)
        {
            string identifier = EditorHelpers.GetTokenText(tokenInfo, source.GetLine(line));
            foreach (BaseSymbol symbol in Keywords.GetDefaultKeywords())
            {
                if (identifier.Equals(symbol.GetName(), StringComparison.OrdinalIgnoreCase))
                {
                    string element_name = symbol.VariableString;
                    if (!string.IsNullOrEmpty(element_name))
                    {
                        return element_name;
                    }
                }
            }
        }

        return null;
    }

    #endregion
}
