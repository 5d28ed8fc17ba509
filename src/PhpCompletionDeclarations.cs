using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

using PHP.Core;
using PHP.Core.AST.Analysis;
using static PHP.Core.AST.Analysis.Keywords;
using PHP.VisualStudio.PhalangerLanguageService;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Collection of declarations.
/// Corresponds to <see cref="IVsCompletionSet"/> from Visual Studio.
/// </summary>
internal sealed partial class PhpCompletionDeclarations : Microsoft.VisualStudio.Package.Declarations
{
    /// <summary>
    /// Represents a symbol offered in the completion list.
    /// </summary>
    private struct Candidate
    {
        /// <summary>
        /// This string is displayed in completion/member list.
        /// </summary>
        public string DisplayText;

        /// <summary>
        /// Symbol described by the declaration.
        /// </summary>
        public BaseSymbol/*!*/ Symbol;
    }

    /// <summary>
    /// Candidates ordered by the lowercased display text, so FindBestMatch and RepairDescription
    /// can binary search them. Filtered copies keep this order because Where preserves it.
    /// </summary>
    private readonly Candidate[] /*!*/ sortedSymbols;

    /// <summary>
    /// Cached result of <see cref="GetBestMatch"/>.
    /// </summary>
    private BestMatchState best;

    /// <summary>
    /// Language service.
    /// </summary>
    readonly PhpLanguage languageService;

    /// <summary>
    /// Text of the expression containing the current Source.CompletionTrigger position.
    /// </summary>
    readonly string expression;

    /// <summary>
    /// Expression span. Corresponds with <see cref="expression"/>.
    /// </summary>
    readonly TextSpan expressionSpan;
    /// <summary>
    /// Namespace and aliases in scope at the cursor; EmitMemberNames uses them to spell each name
    /// as it may be written there. May be null.
    /// </summary>
    readonly NamingContext namingContext;

    /// <summary>
    /// Indicates whether code snippets may be inserted on auto completion.
    /// </summary>
    internal bool snippetsEnabled;

    /// <summary>
    /// Create a new instance of declarations.
    /// </summary>
    public PhpCompletionDeclarations(
		PhpLanguage/*!*/ languageService,
		IEnumerable<BaseSymbol/*!*/>/*!*/ symbols,
		string/*!*/ expression,
		TextSpan expressionSpan,
		NamingContext namingContext)
        :this(languageService, SortSymbols(symbols, expression, namingContext), expression, expressionSpan, namingContext)
    {
    }

    private PhpCompletionDeclarations(PhpLanguage/*!*/ languageService, Candidate[]/*!*/ symbols, string expression,
        TextSpan expressionSpan, NamingContext namingContext)
    {
        this.sortedSymbols = symbols;
        this.languageService = languageService;
        this.expression = expression;
        this.expressionSpan = expressionSpan;
        this.namingContext = namingContext;
    }

    /// <summary>
    /// Gets the text of the expression the declarations were created for.
    /// </summary>
    public string GetTypedText()
    {
        return expression;
    }

    #region Static (Sorted Symbols)

    /// <summary>
    /// Convert symbols coming from BindSymbols method into the sorted list of declarations.
    /// </summary>
    private static Candidate[] SortSymbols(
        IEnumerable<BaseSymbol/*!*/> symbols,
        string/*!*/ expression, 
        NamingContext namingContext)
    {
        // A null symbol source yields an empty list rather than failing; GetCount then returns
        // zero.
        if (symbols == null)
            return new Candidate[0];

        SuggestionList sortingBuffer = new SuggestionList();
		var allSymbols = new HashSet<BaseSymbol>(SymbolEqualityComparer.Instance);
		var matchingVariables = new HashSet<BaseSymbol>(SymbolEqualityComparer.Instance);

		List<Candidate> result = new List<Candidate>();
		List<string> sortKeys = new List<string>();

		// A leading backslash means the user is typing a fully qualified name, which only
		// functions, types, constants and namespaces can have.
		bool isFullyQualifiedName = !string.IsNullOrEmpty(expression) && expression[0] == '\\';

		// Strip leading '\' and take a part after the last namespace separator
		string symbolNameNoQualifier = isFullyQualifiedName ? expression.Substring(1) : expression;
		if (symbolNameNoQualifier != null)
		{
			// Only the last segment is matched, so "\Foo\Ba" filters by "Ba".
			int i = symbolNameNoQualifier.LastIndexOf('\\');
			if (i != -1)
			{
				symbolNameNoQualifier = symbolNameNoQualifier.Substring(i + 1);
			}
		}

		CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;

        foreach (BaseSymbol symbol in symbols)
        {
            // Symbols without a name are never listed.
            if (string.IsNullOrEmpty(symbol.GetName()))
                continue;

            // Only the first of several equal symbols is listed. A later duplicate that is a
            // variable or constant with a signature is kept aside, so its display text can replace
            // the first one's after sorting.
            bool isSymbolUnique = allSymbols.Add(symbol);
            if (isSymbolUnique)
			{
				bool isTypeNamePart = (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod |
					BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace)) != 0;

				if (isFullyQualifiedName && !isTypeNamePart)
					continue;
				
				// One symbol may produce several spellings, for example through an alias and
				// through its full name; each matching spelling becomes its own candidate.
				EmitMemberNames(symbol, namingContext, isFullyQualifiedName, sortingBuffer);

				for (int i = 0; i < sortingBuffer.Count; i++)
				{
					// The filter is a case-insensitive substring test, not a prefix test. An empty
					// name keeps every spelling.
					if (string.IsNullOrEmpty(symbolNameNoQualifier) ||
						compareInfo.IndexOf(sortingBuffer[i], symbolNameNoQualifier, CompareOptions.IgnoreCase) != -1)
					{
						result.Add(new Candidate { DisplayText = sortingBuffer[i], Symbol = symbol });
						// The sort key is kept in step with the candidate at the same position,
						// because Array.Sort orders both arrays by the keys.
						sortKeys.Add(sortingBuffer[i].ToLowerInvariant());
					}
				}
            }
            else if (symbol.HasSignature() && (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.Variable | BaseSymbol.SymbolTypes.Constant)) != 0)
            {
                matchingVariables.Add(symbol);
            }
        }

		// sorting has to be case insensitive
		Candidate[] resultArray = new Candidate[result.Count];
		string[] resultSortKeys = new string[sortKeys.Count];
		sortKeys.CopyTo(resultSortKeys);
		result.CopyTo(resultArray);

		// Sorting the keys moves resultArray with them. Keys are lowercased, so "Foo" and "foo"
		// end up next to each other.
		Array.Sort(resultSortKeys, resultArray);

		foreach (BaseSymbol symbol in matchingVariables)
		{
			// The duplicates run only after sorting, because RepairDescription binary searches the
			// sorted keys.
			EmitMemberNames(symbol, namingContext, isFullyQualifiedName, sortingBuffer);
			for (int i = 0; i < sortingBuffer.Count; i++)
			{
				RepairDescription(resultSortKeys, resultArray, sortingBuffer[i], symbol);
			}
		}

        return resultArray;
    }

    /// <summary>
    /// Replaces the candidate that has the same lowercased name and an equal symbol with one built
    /// from the given name and symbol. Keys must be sorted. Does nothing if the name is absent.
    /// </summary>
    private static void RepairDescription(string[] sortingKey, Candidate[] items, string name, BaseSymbol symbol)
    {
        string sortingLowerKey = name.ToLowerInvariant();

        // Array.BinarySearch can land on any of several equal keys, so the loop below walks back
        // to the first one.
        int idx = Array.BinarySearch(sortingKey, sortingLowerKey);
        if (idx < 0 || idx >= sortingKey.Length)
            return;

		while (idx > 0 && StringComparer.InvariantCulture.Compare(sortingKey[idx - 1], sortingLowerKey) == 0) {
			idx--;
		}

		while (idx < sortingKey.Length && StringComparer.InvariantCulture.Compare(sortingKey[idx], sortingLowerKey) == 0)
		{
			if (SymbolEqualityComparer.Instance.Equals(items[idx].Symbol, symbol))
				items[idx] = new Candidate { DisplayText = name, Symbol = symbol };
			idx++;
		}

	}

    #endregion

    #region Filtering

    /// <summary>
    /// Narrows the declarations to the text typed up to the end of the given token.
    /// Returns <c>null</c> if the token is not an extension of the current expression.
    /// </summary>
    internal PhpCompletionDeclarations FilterForToken(PhpSource source, TokenInfo token, int line)
    {
        // The token must start on the expression's line, at or after the expression's start;
        // otherwise the list does not belong to the token.
        if (expressionSpan.iStartLine != line || expressionSpan.iStartIndex > token.StartIndex)
            return null;

        // How far the token reaches past the expression. Example: the expression spans 4 to 6 and
        // the token ends at 8, so delta is 2 and columns 7..8 are appended.
        int delta = token.EndIndex - expressionSpan.iEndIndex;
        if (delta < 0)
            return null;

        if (delta == 0)
            return this;

        SearchKey key = new SearchKey();
        // GetText's end is exclusive, hence the +1 on both ends, so exactly the columns after the
        // expression up to the token end are appended.
        string text = expression + source.GetText(line, expressionSpan.iEndIndex + 1, line, token.EndIndex + 1);
        TextSpan span = new TextSpan { iStartLine = line, iEndLine = line, iStartIndex = expressionSpan.iStartIndex, iEndIndex = token.EndIndex };

        key.LookupName = text.Trim(' ', '\t', '\n').TrimStart('\\', '$');
        int separator = key.LookupName.LastIndexOf('\\');
        if (separator != -1)
            key.LookupName = key.LookupName.Substring(separator + 1);

        // When nothing matches, the full list is kept so the popup never turns empty while typing.
        Candidate[] filtered = sortedSymbols.Where(key.Matches).ToArray();
        if (filtered == null || filtered.Length == 0)
            filtered = sortedSymbols;

        return new PhpCompletionDeclarations(languageService, filtered, text, span, namingContext);
    }

    /// <summary>
    /// Gets the declarations for the expression shortened by its last character.
    /// </summary>
    internal PhpCompletionDeclarations GetOuterDeclarations()
    {
        // Shortening returns null once the text or the span is empty, so callers stop stepping
        // back.
        if (string.IsNullOrEmpty(expression) || expressionSpan.iStartIndex >= expressionSpan.iEndIndex)
            return null;

        return new PhpCompletionDeclarations(languageService, sortedSymbols, expression.Remove(expression.Length - 1),
            new TextSpan
            {
                iStartLine = expressionSpan.iStartLine,
                iEndLine = expressionSpan.iEndLine,
                iStartIndex = expressionSpan.iStartIndex,
                iEndIndex = expressionSpan.iEndIndex - 1
            },
            namingContext);
    }

    /// <summary>
    /// Indication whether the declaration at the given index may be preselected.
    /// </summary>
    internal bool CanPreselect(int index)
    {
        if (index < 0 || index >= sortedSymbols.Length)
            return false;

        // Typed text starting with '$' is a variable name; preselecting it follows the
        // PreselectVariables option.
        if (!string.IsNullOrEmpty(this.GetTypedText()) && this.GetTypedText()[0] == '$' &&
            !languageService.GetIntelliSenseOptions().GetGeneralPage().PreselectVariables)
            return false;

        BaseSymbol symbol = sortedSymbols[index].Symbol;
        return symbol.IsVisible();
    }

    #endregion

    #region Declarations implementation

    public override int GetCount()
    {
        return this.sortedSymbols.Length;
    }

    /// <summary>
    /// Fill function and class name variations according to the current source position.
    /// </summary>
    private static void EmitMemberNames(BaseSymbol/*!*/ symbol, NamingContext namingContext,
        bool isFullyQualifiedName, IList<string> dataCollector)
    {
        // The buffer is reused for every symbol, so it is cleared first; callers read only this
        // symbol's names.
        dataCollector.Clear();

        string symbolName = symbol.GetName();

        // variables and fields only
        if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Variable) != 0 ||
            ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Field) != 0 && symbol.IsStatic()))
        {
            // Variables and static fields are written with the variable prefix in front. No
            // namespace or alias form applies to them.
            dataCollector.Add(Strings.VariableNamePrefix + symbolName.TrimStart('$'));
            return;
        }

        BaseSymbol.SymbolTypes type = symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Any;

        if (type == BaseSymbol.SymbolTypes.Namespace)
        {
            // If a symbol is a namespace, add slash at the beginning
            if (namingContext != null && namingContext.CurrentNamespace != null)
                symbolName = '\\' + symbolName;
        }
        // If a symbol is a function, class or constant
        else if (type == BaseSymbol.SymbolTypes.FunctionOrMethod || type == BaseSymbol.SymbolTypes.Type || type == BaseSymbol.SymbolTypes.Constant)
        {
            // Class members are reached through their class, so alias and namespace forms below
            // are skipped for them.
            bool isClassMember = symbol.GetParent() is ClassSymbol;

            // specialcase keyword symbols
            if (type == BaseSymbol.SymbolTypes.Constant && !isClassMember)
            {
                // These special constants are also offered in lower case, in addition to the forms
                // added below.
                if (symbolName == Strings.LineSpecialKeyword || symbolName == Strings.FileSpecialKeyword || symbolName == Strings.ClassSpecialKeyword)
                {
                    dataCollector.Add((symbolName).ToLowerInvariant());
                }
            }

            // class members are qualified by their class, not by aliases or namespaces
            if (namingContext != null && !isClassMember &&
                (namingContext.Aliases != null || namingContext.CurrentNamespace != null))
            {
                if (namingContext.Aliases != null && namingContext.Aliases.Count > 0)
                {
                    // Aliases are resolved before other names or namespaces
                    foreach (KeyValuePair<string, QualifiedName> pair in namingContext.Aliases)
                    {
                        QualifiedName aliasedName = pair.Value;
                        string alias = aliasedName.ToString();
                        string tmp = null;

                        // exactly alias
                        if (symbol.GetSymbolTypes() == BaseSymbol.SymbolTypes.Type && StringUtilities.EqualsIgnoreCase(symbolName, alias))
                        {
                            tmp = pair.Key;
                        }
                        // longer name in an alias's namespace
                        else if (symbolName.StartsWith(alias, StringComparison.InvariantCultureIgnoreCase) &&
                            symbolName.Length > alias.Length && symbolName[alias.Length] == '\\')
                        {
                            // Example: alias X for "A\B" turns "A\B\C" into "X\C".
                            tmp = pair.Key + symbolName.Substring(alias.Length);
                        }

                        if (tmp != null)
                            dataCollector.Add(tmp);
                    }
                }

                // Current namespace
                if (namingContext.CurrentNamespace != null)
                {
                    string namespaceName = namingContext.CurrentNamespace.Value.NamespacePhpName;

                    if (!string.IsNullOrEmpty(namespaceName))
                    {
                        // Subnamespace or typename in the current namespace:
                        if (symbolName.StartsWith(namespaceName, StringComparison.InvariantCultureIgnoreCase) &&
                            symbolName.Length > namespaceName.Length && symbolName[namespaceName.Length] == '\\')
                        {
                            // Example: in namespace "A", "A\B\f" is offered as "B\f".
                            dataCollector.Add(symbolName.Substring(namespaceName.Length + 1));
                        }
                        // When fully qualified name, aliases or namespace always match
                        else if (symbolName.IndexOf('\\') != -1 || isFullyQualifiedName ||
                            (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Constant)) == 0)
                        {
                            dataCollector.Add('\\' + symbolName);
                        }
                        else
                        {
                            dataCollector.Add(symbolName);
                        }
                        // Returning here keeps the bare name from being added a second time below.
                        return;
                    }
                }

                // When there aren't current namespace and alases fully qualified generally matches
                dataCollector.Add(symbolName);
                return;
            }
        }

        dataCollector.Add(symbolName);
    }

    public override string GetDisplayText(int index)
    {
        return (index >= 0 && index < GetCount()) ? this.sortedSymbols[index].DisplayText : null;
    }

    public override string GetName(int index)
    {
        BaseSymbol symbol = GetSymbol(index);
        return (symbol != null) ? symbol.GetName() : null;
    }

    public override string GetDescription(int index)
    {
        BaseSymbol symbol = GetSymbol(index);
        return (symbol != null) ? symbol.GetListingDescription (namingContext) : null;
    }

    public override int GetGlyph(int index)
    {
        BaseSymbol symbol = GetSymbol(index);
        return (symbol != null) ? symbol.GetTokenKind() : 0;
    }

	public override void GetBestMatch(string text, out int index, out bool bestMatch)
	{
        // The result is cached on first use and the later text argument is ignored. A filter
        // always builds a new instance, so each typed text gets its own cache.
        if (best == null) { 
            GetBestMatchHelper(text, out index, out bestMatch);
            best = new BestMatchState() {
                Index = index,
                IsExactMatch = bestMatch
            };
        }

        index = best.Index;
        bestMatch = best.IsExactMatch;
	}

    void GetBestMatchHelper(string text, out int index, out bool bestMatch)
	{
		FindBestMatch(expression, out index, out bestMatch);

		// Text without '$' or '\\' may still mean a variable or a fully qualified name, so those
		// spellings are also tried.
		if (!string.IsNullOrEmpty(expression) && expression[0] != '$' && expression[0] != '\\')
		{
			int newIndex;
			bool newBestMatch;
			// try looking for variable with extended name $expression rather the same name Expression
			if (expression[0] != '$' && FindBestMatch(Strings.VariableNamePrefix + expression, out newIndex, out newBestMatch))
			{
				// The variable wins when nothing else matched, or when its display text is exactly
				// '$' plus the text while the other match is longer. Example: typing "foo" prefers
				// "$foo" to "foobar". It is never reported as an exact match.
				if (index < 0 ||
					(newBestMatch && this.sortedSymbols[index].DisplayText.Length > expression.Length &&
						this.sortedSymbols[newIndex].DisplayText.Length == expression.Length + 1))
				{
					index = newIndex;
					bestMatch = false;
					return;
				}
			}

            int index3;
            bool bestMatch3;
			// the same for fully qualified name (will be when starts with \)
			if (expression[0] != '\\' && index < 0 && FindBestMatch('\\' + expression, out index3, out bestMatch3))
			{
				index = index3;
				bestMatch = bestMatch3;
			}
		}
	}


    private bool FindBestMatch(string text, out int index, out bool bestMatch)
    {
        index = -1;
        bestMatch = false;

		if (string.IsNullOrEmpty(text))
        {
            // With no typed text, only a single HTML candidate is selected outright.
            if (sortedSymbols.Length == 1 && sortedSymbols[0].Symbol is HtmlCompletionHelper.HtmlSymbol)
            {
                index = 0;
                bestMatch = true;
                return true;
            }

            return false;
        }

        // Binary search
    	int a = 0;
		int b = sortedSymbols.Length - 1;
    	while (a <= b)
		{
			int half = (a + b) >> 1;
			// This finds a position near the text; the two loops below then widen [a, b] over
			// every entry that starts with the text, ignoring case.
			int result = StringComparer.InvariantCultureIgnoreCase.Compare(sortedSymbols[half].DisplayText, text);

			if (result == 0)
			{
				a = b = half;
				break;
			}

			if (result < 0)
			{
				a = half + 1;
			}
			else
			{
				b = half - 1;
			}
		}
		
        List<int> caseInsensitiveIndices = new List<int>();
		List<int> exactlyFoundIndices = new List<int>();

		// Widening relies on the case-insensitive sort order placing all names that start with the
		// text in one contiguous run.
		while (a > 0 && MatchPhpName(text, sortedSymbols[a - 1].DisplayText) > 0) {
			a--;
		}

		while (b < sortedSymbols.Length - 1 && MatchPhpName(text, sortedSymbols[b+1].DisplayText) > 0) {
			b++;
		}


		for (int i = a; i <= b; i++)
		{
			// When nothing is found, the binary search can leave a at the array length and b at
			// -1, so the range below is empty.
			if (i < 0)
				continue;

			switch (MatchPhpName(text, sortedSymbols[i].DisplayText))
			{
				case 1:
					exactlyFoundIndices.Add(i);
					break;
				case 2:
					caseInsensitiveIndices.Add(i);
					break;
			}
		}
        
		if (exactlyFoundIndices.Count > 0)
		{
			// It is a best match only when exactly one case-sensitive prefix exists; among
			// several, the first in sort order is chosen.
			bestMatch = (exactlyFoundIndices.Count == 1);
			index = exactlyFoundIndices.Min();
		}
		else if (caseInsensitiveIndices.Count > 0)
		{
			bestMatch = false;
			index = caseInsensitiveIndices.Min();
		}

		return index >= 0;
	}

    /// <summary>
    /// Indicates matching of the text and a declaration.
    /// Returns 1 if the text is a case sensitive prefix of the name,
    /// 2 if it is a prefix only when the case is ignored, and 0 otherwise.
    /// </summary>
    private static int MatchPhpName(string text, string name)
	{
		if (name.StartsWith(text, StringComparison.InvariantCultureIgnoreCase))
		{
			if (name.StartsWith(text, StringComparison.InvariantCulture))
				return 1;
			else
				return 2;
		}
		else
		{
			return 0;
		}
	}

    #endregion

    #region IVsCompletionSet

    public override bool IsCommitChar(string text, int index, char commitChar)
		{
		return base.IsCommitChar(text, index, commitChar);
	}

    bool FilterCommit(char ch)
    {
        // existing semantics
        if (ch == '\r' || ch == '\n' || ch == 0)
            return true;

        if (languageService != null)
        {
            IntelliSenseOptions.GeneralPage generalPage = languageService.GetIntelliSenseOptions().GetGeneralPage();
            if (generalPage.CommitCharacters.IndexOf(ch) != -1)
                return true;
            
            if (ch == ' ' && generalPage.SpacebarCommits)
                return true;
        }

        return false;
    }

	/// <summary>
    /// Return the result to be the best match.
	/// </summary>
	public override bool GetInitialExtent(IVsTextView textView, out int line, out int startIdx, out int endIdx)
	{
        line = expressionSpan.iStartLine;
        startIdx = expressionSpan.iStartIndex;
        endIdx = expressionSpan.iEndIndex;

		// Returning false leaves the extent to the host; the out values report the expression
		// span.
		return false;
	}

    /// <summary>
    /// Get a snippet from a <see cref="BaseSymbol"/>.
    /// If a passed symbol doesn't provide an expansion, <c>null</c> is returned.
    /// </summary>
    VsExpansion? GetVsExpansion(BaseSymbol symbol)
    {
        if (symbol != null && symbol is IExpansionSource)
        {
            IExpansionSource expansionSource = (IExpansionSource)symbol;
            VsExpansion? exp = expansionSource.GetExpansion();
            // GetExpansion is called a second time for the result, so it must give the same value
            // on every call.
            if (exp.HasValue)
                return expansionSource.GetExpansion();
        }

        return null;
    }

    private static string GetDeclarationName(Candidate candidate)
    {
        string name = null;

        IStringProvider provider = candidate.Symbol as IStringProvider;
        if (provider != null)
            name = provider.GetText();

        return name ?? candidate.DisplayText;
    }

    public override string OnCommit(IVsTextView textView, string text, char commitCharacter, int index, ref TextSpan selectionToReplace)
    {
        if (!FilterCommit(commitCharacter))
            return text;

        // extends the expression to the variable for VARIABLE symbol
        bool extendText = false;
        // A leading '$', '@' or '/' stays in the editor, so the same character at the start of the
        // chosen name is dropped below to avoid doubling it.
        if (!string.IsNullOrEmpty(expression))
        {
            // discard if we are at the very begining
            if (expression[0] == '$' || expression[0] == '@' || expression[0] == '/')
            {
                // $expr or $$expr or @$expr or $/* @*/ expr or @/* @*/expr or $/* @*/ /* @*/expr or @/* @*/ /* @*/ expr
                if (String.IsNullOrEmpty(text) || (text[0] != '$' && text[0] != '@' && text[0] != '/'))
                    extendText = true;
            }
        }

        // check we are inside the range 
        if (index < 0 || index >= sortedSymbols.Length)
            return commitCharacter.ToString();

        Candidate selected = this.sortedSymbols[index];
        BaseSymbol symbol = selected.Symbol;

        // symbols providing a snippet are inserted by the expansion provider
        VsExpansion? vsSnippet = GetVsExpansion(symbol);
        // A snippet is inserted by the base class and OnAutoComplete, not by replacing the text
        // here.
        if (vsSnippet != null)
            return base.OnCommit(textView, text, commitCharacter, index, ref selectionToReplace);

        string rText = GetDeclarationName(selected);

        // nothing to do
        if (string.IsNullOrEmpty(text) && string.Equals(rText, this.expression, StringComparison.Ordinal))
            return null;

        if (this.expression != null)
        {
            // from "$name" => "name", or from "@$name" => "@name"
            if (extendText && !String.IsNullOrEmpty(rText) && (rText[0] == '$' || rText[0] == '@' || rText[0] == '/'))
                rText = rText.Substring(1);

            // We have to delete the unnecessary characters in the expression 
            // because we have inserted namespace in some cases (_FUNCTION_)
            if (expression.IndexOf('\\') != -1)
            {
                // A name with '\\' may be shorter than the expression that was replaced. The
                // leftover characters past what the user typed are deleted from the line here.
                int position = text.Length; // position of deletion
                int length = this.expression.Length - position; // number of deleted characters

                if (length > 0)
                {
                    TextSpan tmpSpan = this.expressionSpan;
                    // position before natural delete
                    tmpSpan.iStartIndex -= this.expression.Length - text.Length; // deletions done by the user
                    textView.ReplaceTextOnLine(tmpSpan.iStartLine, tmpSpan.iStartIndex, length, string.Empty, 0);
                }
            }
        }

        return rText;
    }

    /// <summary>
    /// Inserts the code snippet provided by the selected symbol.
    /// </summary>
    public override char OnAutoComplete(IVsTextView textView, string text, char commitCharacter, int index)
    {
        // The '\0' result means no character is passed on.
        if (!snippetsEnabled || !PhpLanguage.CheckFeature(Features.CodeSnippets, true))
            return '\0';

        BaseSymbol symbol = GetSymbol(index);
        if (symbol == null)
            return '\0';

        VsExpansion? exp = GetVsExpansion(symbol);
        if (!exp.HasValue)
            return '\0';
        
        // resolves source associated with the text view
        Source source = languageService.GetSource(textView);

        // if the code snippets are not allowed for the source,
        // this.source should be null
        if (source == null)
            return '\0';

        // resolve an expansion provider
        ExpansionProvider provider = source.GetExpansionProvider();
        if (provider == null)
            return '\0';

        TextSpan span = this.expressionSpan;
        int expressionLength = span.iEndIndex - span.iStartIndex;
        
        // Example: the span covers 3 columns but the text has 5, so the end moves 2 further to
        // cover all of it.
        if (expressionLength < text.Length) // expression can contain fully qualified name, though text cannot
        {
            span.iEndIndex += text.Length - expressionLength;
        }

        switch (commitCharacter)
        {
            case '\n':
            case '\r':
            case '\0':
                break;
            default:
                // A typed commit character is already in the buffer, so it is included in the
                // replaced span.
                span.iEndIndex++;
                break;
        }

        provider.InsertNamedExpansion(textView, exp.Value.title, exp.Value.path, span, false);

        return '\0';
    }
    #endregion

    #region Helpers

    BaseSymbol GetSymbol(int index)
    {
        if (index < 0 || index >= GetCount())
            return null;

        return sortedSymbols[index].Symbol;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Name used to filter the declarations.
    /// </summary>
    private sealed partial class SearchKey
    {
        public string LookupName;

        /// <summary>
        /// A candidate matches when its text contains the name, ignoring case, as the list is
        /// filtered when it is built.
        /// </summary>
        public bool Matches(Candidate candidate)
        {
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(candidate.DisplayText, LookupName, CompareOptions.IgnoreCase) != -1;
        }
    }

    /// <summary>
    /// Result of the best match lookup.
    /// </summary>
    private sealed class BestMatchState
    {
        public int Index;
        public bool IsExactMatch;
    }

    #endregion
}
