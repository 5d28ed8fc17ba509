/*
 * Produces code-completion data for an editor where PHP and inline HTML are mixed.
 * GetCompletionElement looks at the token at the caret and hands a backward-reading TokenCursor to
 * one of two rule tables, one for markup and one for PHP, each built on first use. When the markup
 * table yields nothing, MatchMarkup reads the tag directly. Callback rules read or skip tokens and
 * move a shared index, and action rules get the matched parts as an object array by position. The
 * actions build a LangElement whose data store carries SymbolInfo, SymbolResult and ElementNote
 * values. Markup completions come from an xhtml schema loaded once into static state, and
 * TokenSource works out which elements are open at the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Package;
using Devsense.VisualStudio.Html;
using Devsense.VisualStudio.Html.Schemas;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.Core.AST.Analysis;

/// <summary>
/// HTML and PHP code completion helpers.
/// </summary>
static partial class HtmlCompletionHelper
{
	/// <summary>
	/// Schema handed out by GetHtmlSchema; it stays null until a load succeeds and after a load
	/// that threw.
	/// </summary>
	private static IHtmlSchema s_schema = null;
	/// <summary>
	/// Set to true before the single load attempt, so it means the load has been tried, whatever
	/// the outcome; once it is set, GetHtmlSchema returns s_schema without taking the lock.
	/// </summary>
	private static bool s_schema_failed = false;

	/// <summary>
	/// Rule tables built on first use by GetHtmlRules and GetPhpRules, then reused by every later
	/// call.
	/// </summary>
	private static RuleTable s_htmlRules = null;
	private static RuleTable s_phpRules = null;

	/// <summary>
	/// Characters trimmed from the parts of a qualified name.
	/// </summary>
	private static readonly char[] s_nameTrimChars = new char[] { ' ', '\n', '\r', '@', '!', '$' };

	#region Token ids

	/// <summary>
	/// Raw token ids compared with TokenInfo.Token; single-character tokens such as '(' or ',' are
	/// compared by their char code in the callbacks instead.
	/// </summary>
	private const int TokenInvalid = -21;
	/// <summary>
	/// Not compared with tokens: SkipNameList uses it as the state meaning a name is expected next,
	/// so it only has to differ from ','.
	/// </summary>
	private const int NameListState = 172;
	private const int TokenVariable = 174;
	private const int TokenInlineHtml = 176;
	private const int TokenObjectOperator = 214;
	private const int TokenOpenTag = 226;
	private const int TokenOpenTagWithEcho = 227;
	private const int TokenComment = 232;
	private const int TokenConstantString = 234;
	private const int TokenWhitespace = 235;
	private const int TokenEncapsedString = 240;
	private const int TokenNamespaceSeparator = 256;

	/// <summary>
	/// Colors compared with TokenInfo.Color on markup tokens. In this class an element's name after
	/// "&lt;" is tested with IsAttributeName, and an attribute's name is read with
	/// IsAttributeValue.
	/// </summary>
	private const TokenColor AttributeValueColor = (TokenColor)8;
	private const TokenColor WhiteSpaceColor = (TokenColor)9;
	private const TokenColor AttributeNameColor = (TokenColor)10;

	/// <summary>
	/// Property read from an IHtmlAttribute by the HtmlSymbol attribute constructor to choose its
	/// token kind.
	/// </summary>
	private const AttributeProperty AttributeTypeProperty = (AttributeProperty)20;

	#endregion

	#region Schema

	/// <summary>
	/// Gets the xHtml schema, loaded on first use.
	/// </summary>
	internal static IHtmlSchema GetHtmlSchema()
	{
		// Double-checked: the unlocked test skips the lock once an attempt has been made, and the
		// test inside the lock stops a thread that was waiting from loading a second time.
		if (!s_schema_failed)
		{
			lock (typeof(IHtmlSchema))
			{
				if (!s_schema_failed)
				{
					try
					{
						// Set first, so a throw below still leaves it set; a failed load is logged
						// once, and every later call returns null without retrying.
						s_schema_failed = true;

						// GetXmlFolderPath runs inside the try, so a null install path, which
						// makes Path.Combine throw, is logged here like a schema error.
						Devsense.VisualStudio.Html.Schemas.Manager schemaManager = new Devsense.VisualStudio.Html.Schemas.Manager(GetXmlFolderPath());
						s_schema = schemaManager.GetSchema("xhtml"); // can throw exception
					}
					catch (Exception e)
					{
						ActivityLog.WriteActivityLog(true, string.Format("Loading xml schema failed with exception. Reason: {0}", e.Message));
					}
				}
			}
		}

		// Read outside the lock; callers must handle null.
		return s_schema;
	}

	static string GetXmlFolderPath()
	{
		// The schema folder is the Data\Schemas subfolder of the install folder read from the
		// global property. A missing folder is only logged, and the path is returned anyway.
		string phalangerPath = (string)DocumentNavigator.GetGlobalProperty(@"Software\Wow6432Node\Devsense\Phalanger", @"InstallDir");
		string xmlPath = System.IO.Path.Combine(phalangerPath, "Data", "Schemas");
		if (!System.IO.Directory.Exists(xmlPath))
		{
			ActivityLog.WriteActivityLog(false, string.Format("Phalanger could not open schema folder: {0}", xmlPath));
		}
		return xmlPath;
	}

	#endregion 

	#region Helper methods

	/// <summary>
	/// Check if the token is inline HTML.
	/// </summary>
	internal static bool IsInlineHtml(TokenInfo token)
	{
		// Markup is recognized by token id alone; the other markup predicates build on this and
		// then check TokenType or TokenColor, so they all return false for null.
		return token != null && token.Token == TokenInlineHtml;
	}

        /// <summary>
        /// Check if the token is any simple tag (tag name).
        /// </summary>
	internal static bool IsSimpleTag(TokenInfo token)
	{
		// A markup token that is not whitespace, comment or text; SkipToSimpleTag and
		// SkipToAttributeName stop on these.
		return IsInlineHtml(token)
			&& token.Type != TokenType.WhiteSpace
			&& token.Type != TokenType.Comment
			&& token.Type != TokenType.Text;
	}

        /// <summary>
        /// Checks if token is an attribute name.
        /// </summary>
	internal static bool IsAttributeName(TokenInfo token)
	{
		return IsInlineHtml(token) && token.Color == AttributeNameColor;
	}

	/// <summary>
	/// Check if the token is attribute value.
	/// </summary>
	internal static bool IsAttributeValue(TokenInfo token)
	{
		return IsInlineHtml(token) && token.Color == AttributeValueColor;
	}

        /// <summary>
        /// Check if the token is tag name.
        /// </summary>
	internal static bool IsTagName(TokenInfo token)
	{
		// Delimiter-typed markup tokens are the ones whose text TokenSource and MatchMarkup
		// compare with "<", "</" and "/>".
		return IsInlineHtml(token) && token.Type == TokenType.Delimiter;
	}

        /// <summary>
        /// Check if the token is tag name value.
        /// </summary>
        internal static bool IsTagNameValue(TokenInfo token)
        {
            return IsInlineHtml(token) && token.Type == TokenType.Comment;
        }

        /// <summary>
        /// Chek if token is whitespace.
        /// </summary>
        internal static bool IsWhiteSpace(TokenInfo token)
        {
            return IsInlineHtml(token) && token.Color == WhiteSpaceColor;
        }

        /// <summary>
        /// Check if the token is a PHP block or doc comment (not a line comment, not HTML).
        /// </summary>
        internal static bool IsBlockComment(TokenInfo token)
        {
            // Any comment-typed token outside markup; comment-typed tokens inside markup are what
            // IsTagNameValue reports.
            return token != null && token.Type == TokenType.Comment && token.Token != TokenInlineHtml;
        }

        /// <summary>
        /// Tests against the scanner's doc-comment id from the Tokens enum rather than a local
        /// constant.
        /// </summary>
        internal static bool IsDocComment(TokenInfo token)
        {
            return token != null && token.Token == (int)Tokens.T_DOC_COMMENT;
        }

        /// <summary>
        /// Check if the token is whitespace inside a tag.
        /// </summary>
        private static bool IsTagWhiteSpace(TokenInfo token)
        {
            // Text tokens inside a tag are told apart from plain text by the MemberSelect trigger
            // bit.
            return IsInlineHtml(token) && token.Type == TokenType.Text && (token.Trigger & TokenTriggers.MemberSelect) != 0;
        }

        /// <summary>
        /// Check if the symbol's name starts with the typed text, ignoring case.
        /// </summary>
        private static bool NameStartsWith(BaseSymbol symbol, string text)
        {
            // Only the typed text is trimmed, so spaces left in it by the rules do not block a
            // match; an empty or all-space text matches every symbol.
            return symbol.GetName().StartsWith(text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a completion for the given set of symbols.
        /// </summary>
        static object CreateSymbolsCompletion(string match, IEnumerable<BaseSymbol> symbols)
        {
            // The completion carries three things in its data store: the typed text as keyword,
            // the symbol list marked complete, and a note with the same text. StartsWithMatch is
            // set off, and the callers filter the lists themselves.
            var completion = new CompletionElement();
            ElementDataStore.GetData(completion).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Keyword, Keyword = match });
            ElementDataStore.GetData(completion).Set<SymbolResult>(new SymbolResult() { IsComplete = true, Symbols = symbols });
            ElementDataStore.GetData(completion).Set<ElementNote>(new ElementNote(match));
            return completion;
        }

	/// <summary>
	/// Finds object or null reference using given path and schema.
	/// </summary>
	static IHtmlElement FindObject(IHtmlSchema schema, string[] path)
	{
		// A null schema, as after a failed load, gives no element and so no schema-based
		// completions.
		if (schema == null)
		{
			return null;
		}

		// Each path entry picks a child of the previous node, starting at the schema root. An
		// empty path yields the schema itself, and any missing step yields null. Example:
		// {"html","body"} gives the body element under html.
		IHtmlElement node = schema;

		// iterate through path to find proper subnode
		for (int i = 0; i < path.Length; i++)
		{
			// get node value by selecting through current path
			node = node.GetChild(path[i]);

			if (node == null)
			{
				return null;
			}
		}

		return node;
	}

	/// <summary>
	/// Finds object or null reference using given path and schema.
	/// </summary>
	static IHtmlElement FindObject(IHtmlSchema schema, string[] path, string target)
	{
		// The parent is found by path and then the named child under it; null if either lookup
		// fails.
		IHtmlElement o = FindObject(schema, path);

		// not found
		if (o == null)
		{
			return null;
		}

		// found parent object, find its child element
		return o.GetChild(target);
	}
	#endregion

	#region Completions

	/// <summary>
	/// Creates an element completion for cursor.
	/// </summary>
	/// <param name="match">The completion current text.</param>
	/// <param name="parent">Parent element.</param>
	/// <param name="additional">Additional symbols to be added.</param>
	/// <returns>The completion.</returns>
	static object CreateTagCompletion(string match, ICollection<IHtmlElement> parent, BaseSymbol[] additional)
	{
		// create symbols
		if (parent == null)
		{
			// A missing or unknown parent element leaves only the additional symbols.
			parent = new List<IHtmlElement>();
		}

		// This is only the starting capacity. With an empty match every child passes the prefix
		// test, and the list grows past Count / 8 as needed.
		var symbols = new List<BaseSymbol>((string.IsNullOrEmpty(match) ? (parent.Count / 8) : parent.Count));
		foreach (var child in parent)
		{
			// Case-insensitive prefix filter; match must not be null, since string.StartsWith
			// throws on null.
			if (child.Name.StartsWith(match, StringComparison.OrdinalIgnoreCase))
			{
				symbols.Add(new HtmlSymbol(child));
			}
		}

            if (additional != null)
            {
                // Extra symbols, such as the closing tags from CompleteTag, are appended after the
                // schema's children without filtering.
                symbols.AddRange(additional);
            }

		return CreateSymbolsCompletion(match, symbols);
	}

	/// <summary>
	/// Creates an attribute name completion for cursor.
	/// </summary>
	/// <param name="match">The completion current text (case insensitive prefix).</param>
	/// <param name="parent">Attributes.</param>
	/// <returns>The completion.</returns>
	static object CreateAttributeCompletion(string match, ICollection<IHtmlAttribute> parent)
	{
		// create symbols
		var symbols = new List<BaseSymbol>(parent.Count);
		// Attributes whose Duplicate property is set are left out, and the rest are
		// prefix-filtered like tags; parent must not be null.
		foreach (var child in parent)
		{
                // skip duplicate attributes
			if (child.Name.StartsWith(match, StringComparison.OrdinalIgnoreCase) && child.GetPropertyValue(AttributeProperty.Duplicate) == null)
			{
				symbols.Add(new HtmlSymbol(child));
			}
		}

		return CreateSymbolsCompletion(match, symbols);
	}

	/// <summary>
	/// Create attribute values completion for given parent
	/// </summary>
	/// <param name="match">used for filtering</param>
	/// <param name="parent">values</param>
	static object CreateAttributeValueCompletion(string match, ICollection<IHtmlAttributeValue> parent)
	{
            string suffix = null;
            string format = null;

		// quote and remove just for filtering
		if (!string.IsNullOrEmpty(match))
		{
                // A leading quote marks a quoted value being typed, and the format then ends with
                // that same quote. Example: match "\"ri" gives suffix "\"" and a format made of
                // the string table text plus "\"".
                char quote = match[0];
                if (quote == '\"' || quote == '\'')
                {
                    suffix = quote.ToString();
                    format = StringTable.GetString(1632535701) + suffix;
                }
		}

		// Quotes and spaces are stripped from both ends before filtering, so "\"ri" filters by
		// "ri".
		match = match.Trim(new char[] { ' ', '\"', '\'' });

		List<BaseSymbol> symbols = new List<BaseSymbol>(parent.Count);
		foreach (IHtmlAttributeValue element in parent)
		{
			// Built without a quote, so the symbol's name is the bare value, and the format
			// decides what text is inserted.
			HtmlSymbol value = new HtmlSymbol(element, null, format);

			// This is a substring test, not a prefix test: "ri" keeps "right" and also any value
			// that contains "ri" further in.
			if (string.IsNullOrEmpty(match) || value.GetName().IndexOf(match, StringComparison.OrdinalIgnoreCase) != -1) // case insensitive filter by current match text
			{
				symbols.Add(value);
			}
		}

		// The match passed on is the stripped text, not what was typed.
		return CreateSymbolsCompletion(match ?? string.Empty, symbols);
	}
	#endregion

	#region Rules

	/// <summary>
	/// Gets the completion element for the given caret position.
	/// </summary>
	/// <param name="source">The source.</param>
	/// <param name="line">Caret line.</param>
	/// <param name="column">Caret column.</param>
	/// <returns>The element describing expected completion or <c>null</c>.</returns>
	public static LangElement GetCompletionElement(PhpSource source, int line, int column)
	{
		// The cursor starts at the character left of the caret, so token 0 is the one being typed.
		// Higher indices step back through earlier tokens.
		TokenCursor cursor = new TokenCursor(source, line, column - 1, true);
		TokenInfo token = cursor.GetToken(0);
		if (token == null)
		{
			return null;
		}

		// Line comments and invalid tokens block completion only when they lie on the caret's
		// line.
		if (cursor.GetLine(0) == line)
		{
			if (token.Type == TokenType.LineComment || token.Token == TokenInvalid)
			{
				return null;
			}
		}

		string text = cursor.GetText(0);
		if (text != null)
		{
			// For markup the rule table is tried first and MatchMarkup only when it yields null;
			// with the HTML auto-list option off, nothing is offered. The as cast turns any result
			// that is not a LangElement into null.
			if (token.Token == TokenInlineHtml)
			{
				if (VSUtils.HtmlAutoListMembers)
				{
					return (GetHtmlRules().TryMatch(StringTable.GetString(1632535844), cursor) ?? MatchMarkup(cursor)) as LangElement;
				}
				return null;
			}

			if (token.Token == TokenOpenTag)
			{
				// Completion is not offered when the caret is inside an open tag, or just after
				// one whose text lacks the expected ending.
				if (line == cursor.GetLine(0) && column < token.EndIndex)
				{
					return null;
				}
				if (!text.EndsWith(StringTable.GetString(1632540100)))
				{
					return null;
				}
			}
		}

		// All other tokens, and a null text, go to the PHP rules under the same target rule name.
		return GetPhpRules().TryMatch(StringTable.GetString(1632535844), cursor) as LangElement;
	}

	/// <summary>
	/// Gets the rules for html code.
	/// </summary>
	private static RuleTable GetHtmlRules()
	{
		// Built once and reused; later calls get the cached table.
		return s_htmlRules ?? (s_htmlRules = CreateHtmlRules());
	}

	private static RuleTable CreateHtmlRules()
	{
		// Callback rules read or skip tokens and move the index, while AddRule rules combine
		// matched parts through an action. The last four AddRule lines share the target name that
		// GetCompletionElement passes to TryMatch, so they produce the final results: tags,
		// closing names, attribute values and attributes.
		RuleTable rules = new RuleTable();
		rules.AddCallbackRule(StringTable.GetString(1632539881), ReadTokenSource);
		rules.AddCallbackRule(StringTable.GetString(1632535711), SkipToSimpleTag);
		// Each Accept action passes only the text equal to its own rule's name, so each of these
		// four rules matches one fixed word.
		rules.AddRule(StringTable.GetString(1632535499), StringTable.GetString(1632535719), AcceptFirstKeyword);
		rules.AddRule(StringTable.GetString(1632535490), StringTable.GetString(1632535719), AcceptSecondKeyword);
		rules.AddRule(StringTable.GetString(1632538962), StringTable.GetString(1632535719), AcceptThirdKeyword);
		rules.AddRule(StringTable.GetString(1632535739), StringTable.GetString(1632535719), AcceptFourthKeyword);
		rules.AddCallbackRule(StringTable.GetString(1632535747), ReadTagDelimiter);
		rules.AddCallbackRule(StringTable.GetString(1632535761), ReadAttributeName);
		rules.AddCallbackRule(StringTable.GetString(1632535783), ReadAttributeValue);
		rules.AddCallbackRule(StringTable.GetString(1632535807), ReadWhiteSpace);
		rules.AddCallbackRule(StringTable.GetString(1632535832), SkipToAttributeName);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632535856), CompleteTag);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632535897), CompleteNames);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632535939), CompleteAttributeValue);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632536019), CompleteAttribute);
		return rules;
	}

	/// <summary>
	/// Reads the tag at the cursor straight from the markup's tokens when no rule matches: after "&lt;" or
	/// "&lt;/" and in a tag's name, the tags; after the name, the attributes; at "=" or in a value, the values.
	/// </summary>
	private static object MatchMarkup(TokenCursor cursor)
	{
		RuleTable rules = GetHtmlRules();
		// Token 0 is the one at the caret, and index and next count back from it.
		TokenInfo token = cursor.GetToken(0);
		int index = 0, next = 0;
		// The caret is in a tag's name or right after its delimiter. When the name-colored token
		// is at the caret, its text is the match and the delimiter sits one token further back.
		if (IsTagName(token) || IsAttributeName(token))
		{
			string match = IsTagName(token) ? string.Empty : cursor.GetText(index++);
			string open = cursor.GetText(index);
			// Only "<" (open tag) and "</" (end tag) lead to tag completion; any other delimiter
			// gives null.
			if (!IsTagName(cursor.GetToken(index++)) || open != "<" && open != "</")
			{
				return null;
			}
			// values is laid out as the HTML rules would pass it: source, delimiter, match, and
			// any delimiter after the caret. ReadTagDelimiter with next = 0 checks token -1.
			// Example: "<di" gives match "di" and open "<", and goes to CompleteTag.
			object[] tag = { TokenSource.Create(cursor, ref index), open, match, ReadTagDelimiter(rules, cursor, ref next) };
			return open == "<" ? CompleteTag(tag) : CompleteNames(tag);
		}

		// value stays null for attribute-name completion and becomes non-null, possibly empty, for
		// attribute-value completion; that choice picks the action at the end.
		string attribute = string.Empty, value = null;
		// At "=" or in a whitespace-colored value token, the code steps over "=" and tag
		// whitespace and then reads the attribute's name. Example: "<a href=" with the caret after
		// "=" skips "=", reads "href" and leaves value empty.
		if (token.Type == TokenType.Operator || IsWhiteSpace(token))
		{
			value = IsWhiteSpace(token) ? cursor.GetText(index++) : string.Empty;
			if (IsInlineHtml(cursor.GetToken(index)) && cursor.GetToken(index).Type == TokenType.Operator)
			{
				index++;
			}
			if (IsTagWhiteSpace(cursor.GetToken(index)))
			{
				index++;
			}
			attribute = ReadAttributeValue(rules, cursor, ref index) as string;
		}
		else if (IsAttributeValue(token))
		{
			// The caret is in an attribute name being typed, and its text becomes the prefix.
			attribute = cursor.GetText(index++);
		}
		else if (!IsTagWhiteSpace(token))
		{
			return null;
		}

		// Walks back to the element's name, reads it, and requires "<" right before it, so an end
		// tag or a missing name gives null.
		if (attribute == null || SkipToAttributeName(rules, cursor, ref index) == null)
		{
			return null;
		}
		string tagName = ReadAttributeName(rules, cursor, ref index) as string;
		if (tagName == null || cursor.GetText(index++) != "<")
		{
			return null;
		}
		// Slots 5 and 7 carry the attribute and the value, where CompleteAttribute and
		// CompleteAttributeValue read them; neither action reads the null slots.
		object[] values = { TokenSource.Create(cursor, ref index), "<", tagName, null, null, attribute, null, value };
		return value == null ? CompleteAttribute(values) : CompleteAttributeValue(values);
	}

	/// <summary>
	/// Gets the rules for PHP code.
	/// </summary>
	private static RuleTable GetPhpRules()
	{
		// Built once and reused, like the HTML rules.
		return s_phpRules ?? (s_phpRules = CreatePhpRules());
	}

	private static RuleTable CreatePhpRules()
	{
		// Two rule names are disabled before any rules are added, and each AddRules line registers
		// one action for several patterns. Most final rules share the target name that
		// GetCompletionElement matches, while CreateMemberAccess and CompleteVariableReference
		// share a second name.
		RuleTable rules = new RuleTable();
		rules.Disable(StringTable.GetString(1632536078));
		rules.Disable(StringTable.GetString(1632536097));
		rules.AddCallbackRule(StringTable.GetString(1632536113), ReadIdentifier);
		rules.AddCallbackRule(StringTable.GetString(1632536130), ReadQualifiedName);
		rules.AddRules(StringTable.GetString(1632536151), new string[] { StringTable.GetString(1632536078), StringTable.GetString(1632536113) }, TrimName);
		rules.AddCallbackRule(StringTable.GetString(1632536180), SkipParentheses);
		rules.AddCallbackRule(StringTable.GetString(1632536199), ReadBrackets);
		rules.AddCallbackRule(StringTable.GetString(1632536212), ReadCurrentToken);
		rules.AddCallbackRule(StringTable.GetString(1632536235), ReadStringToken);
		rules.AddCallbackRule(StringTable.GetString(1632536255), SkipVariableList);
		rules.AddCallbackRule(StringTable.GetString(1632536279), SkipNameList);
		rules.AddCallbackRule(StringTable.GetString(1632536300), ReadCallOpening);
		rules.AddRule(StringTable.GetString(1632536321), StringTable.GetString(1632536335), CreateVariableItemUse);
		rules.AddRule(StringTable.GetString(1632536321), StringTable.GetString(1632536361), CreateStaticFieldItemUse);
		rules.AddRule(StringTable.GetString(1632536321), StringTable.GetString(1632536389), CreateFunctionCallItemUse);
		rules.AddRule(StringTable.GetString(1632536321), StringTable.GetString(1632536416), CreateNestedItemUse);
		rules.AddRule(StringTable.GetString(1632536437), StringTable.GetString(1632536456), CreateMemberAccess);
		rules.AddRules(StringTable.GetString(1632536484), new string[] { StringTable.GetString(1632536504), StringTable.GetString(1632536564), StringTable.GetString(1632536605) }, CreateFunctionCall);
		rules.AddRule(StringTable.GetString(1632536639), StringTable.GetString(1632536660), CreateStaticField);
		rules.AddRule(StringTable.GetString(1632536707), StringTable.GetString(1632536724), AppendSuffix);
		rules.AddRule(StringTable.GetString(1632536707), StringTable.GetString(1632536756), AppendSuffix2);
		rules.AddRule(StringTable.GetString(1632536707), StringTable.GetString(1632536793), AppendSuffix3);
		rules.AddRule(StringTable.GetString(1632536707), StringTable.GetString(1632536831), AppendSuffix4);
		rules.AddRule(StringTable.GetString(1632536707), StringTable.GetString(1632536870), CreateNewExpression);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632536947), CompleteKeywords);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537017), CompleteNothing);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537113), CreateNamedElement);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537153), CompleteSingleKeyword);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537218), CompleteTypeName);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537343), CompleteVariableKeywords);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537383), CompleteNamespace);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537429), MarkKeyword);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632536707), CompleteMember);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537452), CompleteStaticMember);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632536639), PassStaticField);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537497), CompleteStaticMemberName);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537560), CompleteVariable);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537638), CompleteEmptyVariable);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537684), CompleteVariableName);
		rules.AddRule(StringTable.GetString(1632536437), StringTable.GetString(1632537715), CompleteVariableReference);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537749), CompleteSymbolUse);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537800), CompleteAtKeyword);
		rules.AddRule(StringTable.GetString(1632535844), StringTable.GetString(1632537820), CompleteName);
		return rules;
	}

	#endregion

	#region Html callbacks

	private static object ReadTokenSource(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Reads the open-element path back from index; TokenSource.Create leaves index at the
		// first missing token.
		return TokenSource.Create(cursor, ref index);
	}

	private static object SkipToSimpleTag(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Skips non-tag markup and PHP tokens. It succeeds with an empty string even when the
		// tokens run out, so this rule never fails.
		while (true)
		{
			TokenInfo token = cursor.GetToken(index);
			if (token == null || IsSimpleTag(token))
			{
				return string.Empty;
			}
			index++;
		}
	}

	/// <summary>
	/// Passes the matched text through only when it equals this rule's fixed word; null rejects the
	/// match. The next three actions do the same for their own words.
	/// </summary>
	private static object AcceptFirstKeyword(object[] values)
	{
		string text = (string)values[0];
		if (text != StringTable.GetString(1632535499))
		{
			return null;
		}
		return text;
	}

	private static object AcceptSecondKeyword(object[] values)
	{
		string text = (string)values[0];
		if (text != StringTable.GetString(1632535490))
		{
			return null;
		}
		return text;
	}

	private static object AcceptThirdKeyword(object[] values)
	{
		string text = (string)values[0];
		if (text != StringTable.GetString(1632538962))
		{
			return null;
		}
		return text;
	}

	private static object AcceptFourthKeyword(object[] values)
	{
		string text = (string)values[0];
		if (text != StringTable.GetString(1632535739))
		{
			return null;
		}
		return text;
	}

	private static object ReadTagDelimiter(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Checks the token that follows in the text (index - 1) without moving the index. It
		// returns the fixed delimiter or an empty string, never null, so the rule always matches;
		// callers treat a non-empty result as a delimiter already present.
		int previous = index - 1;
		TokenInfo token = cursor.GetToken(previous);
		if (!IsTagName(token) || cursor.GetText(previous) != StringTable.GetString(1632535443))
		{
			return string.Empty;
		}
		return StringTable.GetString(1632535443);
	}

	private static object ReadAttributeName(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Reads one name-colored markup token and moves past it; null fails the rule. MatchMarkup
		// uses this to read the element's name.
		TokenInfo token = cursor.GetToken(index);
		if (!IsAttributeName(token))
		{
			return null;
		}
		return cursor.GetText(index++);
	}

	private static object ReadAttributeValue(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Same shape for a value-colored token; MatchMarkup uses it to read an attribute's name.
		TokenInfo token = cursor.GetToken(index);
		if (!IsAttributeValue(token))
		{
			return null;
		}
		return cursor.GetText(index++);
	}

	private static object ReadWhiteSpace(RuleTable rules, TokenCursor cursor, ref int index)
	{
		TokenInfo token = cursor.GetToken(index);
		if (!IsWhiteSpace(token))
		{
			return null;
		}
		return cursor.GetText(index++);
	}

	private static object SkipToAttributeName(RuleTable rules, TokenCursor cursor, ref int index)
	{
		while (true)
		{
			// Walks back to a name-colored tag token or a delimiter, leaving index on it so
			// ReadAttributeName can read it; returns null only when the tokens run out.
			TokenInfo token = cursor.GetToken(index);
			if (token == null)
			{
				return null;
			}
			if (IsSimpleTag(token))
			{
				if (IsAttributeName(token) || token.Type == TokenType.Delimiter)
				{
					return string.Empty;
				}
			}
			index++;
		}
	}

	#endregion

	#region Html actions

	private static object CompleteTag(object[] values)
	{
		// values[2] is the typed prefix and values[3] the delimiter found after the caret. A
		// non-empty delimiter sets isQuoted, so the closing-tag symbols do not add a second one.
		ArgumentState state = new ArgumentState();
		TokenSource source = (TokenSource)values[0];
		string[] path = source.GetPath();
		string match = (values[2] as string ?? string.Empty).Trim();
		state.isQuoted = !string.IsNullOrEmpty(values[3] as string);

		// The children of the innermost open element are the tags offered. With no schema or an
		// unknown path, only closing tags remain.
		IHtmlElement element = FindObject(GetHtmlSchema(), path);
		ICollection<IHtmlElement> children = null;
		if (element != null)
		{
			children = element.GetChildren();
		}

		// Closing tags for the open elements are offered only before anything is typed. Example:
		// open html and body give "/body" and "/html", each with the delimiter unless one already
		// follows.
		if (string.IsNullOrEmpty(match))
		{
			string[] names = source.GetNames();
			return CreateTagCompletion(match, children, names.Select(new Func<string, HtmlSymbol>(state.CreateSymbol)).ToArray());
		}

		return CreateTagCompletion(match, children, new BaseSymbol[0]);
	}

	/// <summary>
	/// Used after "&lt;/": the open names come innermost first, each with the delimiter appended
	/// unless one follows. A null prefix keeps every name.
	/// </summary>
	private static object CompleteNames(object[] values)
	{
		TokenSource source = (TokenSource)values[0];
		string[] names = source.GetNames();
		string match = values[2] as string;
		bool quoted = !string.IsNullOrEmpty(values[3] as string);
		string suffix = quoted ? null : StringTable.GetString(1632535443);

		List<BaseSymbol> symbols = new List<BaseSymbol>(names.Length);
		if (names.Length > 0)
		{
			foreach (string name in names)
			{
				if (match == null || name.StartsWith(match, StringComparison.OrdinalIgnoreCase))
				{
					symbols.Add(new HtmlSymbol(name + suffix));
				}
			}
		}

		return CreateSymbolsCompletion(match ?? string.Empty, symbols);
	}

	private static object CompleteAttributeValue(object[] values)
	{
		// Slots 2, 5 and 7 hold the tag name, the attribute name and the typed value.
		TokenSource source = (TokenSource)values[0];
		string[] path = source.GetPath();
		string tagName = (string)values[2];

		// A missing element or attribute returns false instead of a completion. When reached from
		// MatchMarkup, the cast in GetCompletionElement turns that into null.
		IHtmlElement element = FindObject(GetHtmlSchema(), path, tagName);
		if (element == null)
		{
			return false;
		}

		string attributeName = (values[5] as string ?? string.Empty).Trim();
		IHtmlAttribute attribute = element.GetAttribute(attributeName);
		if (attribute == null)
		{
			return false;
		}

		string value = (values[7] as string ?? string.Empty).Trim();
		// A closing quote ends the value: "\"left\"" (length 6, last char a quote) gives no list,
		// while a lone "\"" (length 1) still completes.
		if (value.Length > 1)
		{
			// the value is already closed
			if (value[value.Length - 1] == '\'' || value[value.Length - 1] == '"')
			{
				return false;
			}
		}

		return CreateAttributeValueCompletion(value, attribute.GetValues());
	}

	private static object CompleteAttribute(object[] values)
	{
		TokenSource source = (TokenSource)values[0];
		string[] path = source.GetPath();
		string tagName = (string)values[2];

		IHtmlElement element = FindObject(GetHtmlSchema(), path, tagName);
		if (element == null)
		{
			return false;
		}

		// Slot 5 holds the attribute prefix, which is empty after fresh whitespace.
		string attributeName = (values[5] as string ?? string.Empty).Trim();
		return CreateAttributeCompletion(attributeName, element.GetAttributes());
	}

	#endregion

	#region Php callbacks

	private static object ReadIdentifier(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// At index 0 the caret token is read as is; further back, the rule table first skips the
		// tokens it ignores.
		if (index != 0)
		{
			rules.SkipTokens(cursor, ref index);
		}

		TokenInfo token = cursor.GetToken(index);
		if (token != null)
		{
			// Keyword tokens pass as well as name tokens.
			if (PhpScanner.IsNameToken((Tokens)token.Token) || token.Type == TokenType.Keyword)
			{
				return cursor.GetText(index++);
			}
		}
		return null;
	}

	private static object ReadQualifiedName(RuleTable rules, TokenCursor cursor, ref int index)
	{
		if (index != 0)
		{
			rules.SkipTokens(cursor, ref index);
		}

		string name = null;
		// Collects name tokens and separators back from the caret, putting each part in front
		// after trimming spaces, line breaks, '@', '!' and '$'. Example: reading Bar, a separator
		// and Foo backward builds Bar, then the separator plus Bar, then Foo in front of both.
		while (true)
		{
			TokenInfo token = cursor.GetToken(index);
			if (token == null || !PhpScanner.IsNameToken((Tokens)token.Token) && token.Token != TokenNamespaceSeparator)
			{
				break;
			}

			// A separator as the first part read fails the rule, unless it is the caret token
			// itself; a separator just typed at the caret is kept.
			if (token.Token == TokenNamespaceSeparator && index > 0 && name == null)
			{
				return null;
			}

			string part = cursor.GetText(index).Trim(s_nameTrimChars);
			name = part + name;
			index++;
		}
		// Null when not a single name token or separator was found.
		return name;
	}

	private static object TrimName(object[] values)
	{
		return ((string)values[0]).Trim();
	}

	private static object SkipParentheses(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Only whitespace may stand between the position and a ')'; any other token fails the
		// rule.
		if (index != 0)
		{
			rules.SkipTokens(cursor, ref index);
		}

		int depth = 0;
		int i = index;
		while (depth == 0)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			if (token.Token == ')')
			{
				depth++;
			}
			else if (token.Token != TokenWhitespace)
			{
				return null;
			}
			i++;
		}

		// Counts back to the matching '(', and the loop's increment leaves i one past it. Example:
		// "f(a, (b))" read backward: the first ')' sets depth 1, the next ')' 2, '(' 1, '(' 0, and
		// index ends on "f".
		for (; depth > 0; i++)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			if (token.Token == ')')
			{
				depth++;
			}
			else if (token.Token == '(')
			{
				depth--;
			}
		}

		index = i;
		// Succeeds with empty text; the contents of the parentheses are dropped.
		return string.Empty;
	}

	private static object ReadBrackets(RuleTable rules, TokenCursor cursor, ref int index)
	{
		if (index != 0)
		{
			rules.SkipTokens(cursor, ref index);
		}

		// Works like SkipParentheses but keeps the text inside the brackets in text order, leaving
		// out '[' tokens. Example: "$a[$i]" gives "$i" and leaves index on "$a".
		int depth = 0;
		int i = index;
		while (depth == 0)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			if (token.Token == ']')
			{
				depth++;
			}
			else if (token.Token != TokenWhitespace)
			{
				return null;
			}
			i++;
		}

		string text = string.Empty;
		for (; depth > 0; i++)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			if (token.Token == ']')
			{
				depth++;
			}
			else if (token.Token == '[')
			{
				depth--;
				continue;
			}
			text = cursor.GetText(i) + text;
		}

		index = i;
		return text;
	}

	private static object ReadCurrentToken(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Returns the text of the token at index without moving the index. The end of the tokens
		// gives an empty string, and null fails the rule.
		TokenInfo token = cursor.GetToken(index);
		if (token == null)
		{
			return string.Empty;
		}
		// Strings, and the token kinds listed below (variables, '$', ')', object operators,
		// markup, quoted strings, separators), are left to other rules.
		if (token.Type == TokenType.String)
		{
			return null;
		}

		switch (token.Token)
		{
			case '$':
			case ')':
			case TokenVariable:
			case TokenObjectOperator:
			case TokenInlineHtml:
			case TokenConstantString:
			case TokenEncapsedString:
			case TokenNamespaceSeparator:
				return null;

			case TokenInvalid:
				// An invalid token fails only on the cursor's starting line.
				if (cursor.GetLine(index) == cursor.StartLine)
				{
					return null;
				}
				break;

			case TokenOpenTag:
			case TokenOpenTagWithEcho:
				// For an open tag at the caret, the rule fails when the tag reaches past the caret
				// column, or when it ends exactly there without the expected ending.
				if (index == 0 && cursor.GetLine(0) == cursor.StartLine)
				{
					if (token.EndIndex > cursor.StartColumn || token.EndIndex == cursor.StartColumn && !cursor.GetText(0).EndsWith(StringTable.GetString(1632540100)))
					{
						return null;
					}
				}
				break;

			case TokenComment:
				// For a comment, index - 1 is the token after it in the text. The rule fails at
				// the end of the text, or when that token is not whitespace and starts one past
				// the comment's end index.
				TokenInfo previous = cursor.GetToken(index - 1);
				if (previous == null)
				{
					return null;
				}
				if (previous.Type != TokenType.WhiteSpace && token.EndIndex + 1 == previous.StartIndex)
				{
					return null;
				}
				break;
		}

		return cursor.GetText(index);
	}

	private static object ReadStringToken(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Succeeds with an empty string only on a string token, without moving the index.
		TokenInfo token = cursor.GetToken(index);
		if (token == null)
		{
			return null;
		}
		if (token.Type == TokenType.String)
		{
			return string.Empty;
		}
		return null;
	}

	private static object SkipVariableList(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Walks back over ',' and variables in turn, ignoring whitespace, invalid and open-tag
		// tokens; index moves only past a variable that follows a comma. Any other token ends the
		// walk successfully, and only running out of tokens fails. Example: "$a, $b," read
		// backward: ',', $b, ',', $a, and the token before $a stops it with index past $a.
		int state = ',';
		int i = index;
		while (true)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			switch (token.Token)
			{
				case TokenInvalid:
				case TokenOpenTag:
				case TokenOpenTagWithEcho:
				case TokenWhitespace:
					break;

				case ',':
					if (state != ',')
					{
						return string.Empty;
					}
					state = TokenVariable;
					break;

				case TokenVariable:
					if (state != TokenVariable)
					{
						return string.Empty;
					}
					state = ',';
					index = i + 1;
					break;

				default:
					return string.Empty;
			}
			i++;
		}
	}

	private static object SkipNameList(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Same walk for comma-separated names: after a comma, a run of name tokens and separators
		// counts as one name, and index moves past it. A comma without a name after it, or any
		// other token, ends successfully; running out of tokens fails, even inside a name.
		int state = ',';
		int i = index;
		while (true)
		{
			TokenInfo token = cursor.GetToken(i);
			if (token == null)
			{
				return null;
			}

			int id = token.Token;
			if (id == TokenInvalid || id == TokenOpenTag || id == TokenOpenTagWithEcho || id == TokenWhitespace)
			{
				i++;
				continue;
			}

			if (id == ',' && state == ',')
			{
				state = NameListState;
				i++;
				continue;
			}

			if (state == NameListState)
			{
				int start = i;
				while (PhpScanner.IsNameToken((Tokens)id) || id == TokenNamespaceSeparator)
				{
					token = cursor.GetToken(++i);
					if (token == null)
					{
						return null;
					}
					id = token.Token;
				}

				if (start != i)
				{
					index = i;
					state = ',';
					continue;
				}
			}

			return string.Empty;
		}
	}

	private static object ReadCallOpening(RuleTable rules, TokenCursor cursor, ref int index)
	{
		// Checks the token after the position (index - 1): an opening parenthesis gives the marker
		// that CompleteName looks for, and anything else an empty string, so this rule never
		// fails.
		TokenInfo token = cursor.GetToken(index - 1);
		if (token == null || token.Token != '(')
		{
			return string.Empty;
		}
		return StringTable.GetString(1632539341);
	}

	#endregion

	#region Php actions

	private static object CreateVariableItemUse(object[] values)
	{
		// Wraps the variable as an item use with an empty index. IsMemberOf moves from the
		// variable to the wrapper, so the chain hangs off the outer node and the inner one no
		// longer points to it. The note gets a fixed suffix.
		DirectVarUse variable = (DirectVarUse)values[0];
		ItemUse itemUse = new ItemUse(Position.Invalid, variable, new StringLiteral(Position.Invalid, string.Empty), false);
		itemUse.IsMemberOf = variable.IsMemberOf;
		variable.IsMemberOf = null;
		ElementNote.Attach(itemUse, ElementNote.GetNoteText(variable) + StringTable.GetString(1632541946));
		return itemUse;
	}

	private static object CreateStaticFieldItemUse(object[] values)
	{
		// Same wrapping for a static field, which has no IsMemberOf to move.
		DirectStFldUse field = (DirectStFldUse)values[0];
		ItemUse itemUse = new ItemUse(Position.Invalid, field, new StringLiteral(Position.Invalid, string.Empty), false);
		ElementNote.Attach(itemUse, ElementNote.GetNoteText(field) + StringTable.GetString(1632541946));
		return itemUse;
	}

	private static object CreateFunctionCallItemUse(object[] values)
	{
		// Same as CreateVariableItemUse, for a function call.
		DirectFcnCall call = (DirectFcnCall)values[0];
		ItemUse itemUse = new ItemUse(Position.Invalid, call, new StringLiteral(Position.Invalid, string.Empty), false);
		itemUse.IsMemberOf = call.IsMemberOf;
		call.IsMemberOf = null;
		ElementNote.Attach(itemUse, ElementNote.GetNoteText(call) + StringTable.GetString(1632541946));
		return itemUse;
	}

	private static object CreateNestedItemUse(object[] values)
	{
		// Same for an item use that is already wrapped, which gives one more level of indexing.
		ItemUse item = (ItemUse)values[0];
		ItemUse itemUse = new ItemUse(default(Position), item, new StringLiteral(default(Position), string.Empty), false);
		itemUse.IsMemberOf = item.IsMemberOf;
		item.IsMemberOf = null;
		ElementNote.Attach(itemUse, ElementNote.GetNoteText(item) + StringTable.GetString(1632541946));
		return itemUse;
	}

	private static object CreateMemberAccess(object[] values)
	{
		// values[0] is the object and values[1] the member name; the symbol may be a method or a
		// field.
		string name = (string)values[1];
		DirectVarUse member = new DirectVarUse(default(Position), name);
		member.IsMemberOf = (VarLikeConstructUse)values[0];
		ElementDataStore.GetData(member).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Keyword = name, Type = BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Field });
		ElementNote.Attach(member, ElementNote.GetNoteText((LangElement)values[0]) + name);
		return member;
	}

	private static object CreateFunctionCall(object[] values)
	{
		string name;
		// There are three shapes. When values[1] equals the separator text also used in the static
		// notes, values[0] is the class and values[2] the method. When values[0] is a string, it
		// is a plain function name. Otherwise values[0] is the object and values[1] the name.
		if (values[1] as string == StringTable.GetString(1632541384))
		{
			name = (string)values[2];
		}
		else if (values[0] is string)
		{
			name = (string)values[0];
		}
		else
		{
			name = (string)values[1];
		}

		QualifiedName qualifiedName = EditorHelpers.ParseQualifiedName(name, false);
		LangElement call;
		if (values[1] as string == StringTable.GetString(1632541384))
		{
			// Only the last part of the parsed name becomes the method name; the class name is
			// parsed separately from values[0].
			call = new DirectStMtdCall(default(Position), new GenericQualifiedName(EditorHelpers.ParseQualifiedName((string)values[0], false)), Position.Invalid, qualifiedName.Name, Position.Invalid, new List<ActualParam>(), new List<TypeRef>());
			ElementNote.Attach(call, (string)values[0] + StringTable.GetString(1632541384) + name);
		}
		else
		{
			DirectFcnCall functionCall = new DirectFcnCall(default(Position), qualifiedName, default(QualifiedName?), Position.Invalid, new List<ActualParam>(), new List<TypeRef>());
			// For a plain function values[0] is a string, so the as cast leaves IsMemberOf null.
			functionCall.IsMemberOf = values[0] as VarLikeConstructUse;
			call = functionCall;
			ElementNote.Attach(call, ElementNote.GetNoteText(values[0] as VarLikeConstructUse) + name);
		}

		// StartsWithMatch is not set here and keeps SymbolInfo's default.
		ElementDataStore.GetData(call).Set<SymbolInfo>(new SymbolInfo() { Type = BaseSymbol.SymbolTypes.FunctionOrMethod, Keyword = name });
		return call;
	}

	private static object CreateStaticField(object[] values)
	{
		// Leading spaces and '$' are cut for the field's name, while Keyword keeps the raw text.
		// Example: " $count" names the field "count" and keeps " $count" as keyword.
		DirectStFldUse field = new DirectStFldUse(default(Position), new GenericQualifiedName(EditorHelpers.ParseQualifiedName((string)values[0], false)), Position.Invalid, new VariableName(((string)values[2]).TrimStart(new char[] { ' ', '$' })), Position.Invalid);
		ElementDataStore.GetData(field).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.AccessStatic, Keyword = (string)values[2] });
		ElementNote.Attach(field, (string)values[0] + StringTable.GetString(1632541384) + (string)values[2]);
		return field;
	}

	private static object AppendSuffix(object[] values)
	{
		// Appends a fixed suffix to the element's note and returns the element. The four
		// AppendSuffix actions are identical and differ only in the pattern that uses each.
		VarLikeConstructUse use = (VarLikeConstructUse)values[0];
		ElementNote.Attach(use, ElementNote.GetNoteText(use) + StringTable.GetString(1632541539));
		return use;
	}

	private static object AppendSuffix2(object[] values)
	{
		VarLikeConstructUse use = (VarLikeConstructUse)values[0];
		ElementNote.Attach(use, ElementNote.GetNoteText(use) + StringTable.GetString(1632541539));
		return use;
	}

	private static object AppendSuffix3(object[] values)
	{
		VarLikeConstructUse use = (VarLikeConstructUse)values[0];
		ElementNote.Attach(use, ElementNote.GetNoteText(use) + StringTable.GetString(1632541539));
		return use;
	}

	private static object AppendSuffix4(object[] values)
	{
		VarLikeConstructUse use = (VarLikeConstructUse)values[0];
		ElementNote.Attach(use, ElementNote.GetNoteText(use) + StringTable.GetString(1632541539));
		return use;
	}

	private static object CreateNewExpression(object[] values)
	{
		// values[2] is the type name, and the note places it between two fixed texts.
		string typeName = (string)values[2];
		NewEx newEx = new NewEx(Position.Invalid, new DirectTypeRef(Position.Invalid, EditorHelpers.ParseQualifiedName(typeName, false), new List<TypeRef>()), new List<ActualParam>());
		ElementNote.Attach(newEx, StringTable.GetString(1632537887) + typeName + StringTable.GetString(1632537899));
		return newEx;
	}

	private static object CompleteKeywords(object[] values)
	{
		KeywordState state = new KeywordState();
		// values[3] is the typed prefix. KeywordState holds it for the Where filter, which runs
		// only when Symbols is enumerated.
		state.keyword = (string)values[3] ?? string.Empty;

		CompletionElement completion = new CompletionElement();
		ElementDataStore.GetData(completion).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Keyword, Keyword = state.keyword });

		TypeValueCache data = ElementDataStore.GetData(completion);
		SymbolResult result = new SymbolResult();
		result.IsComplete = true;
		// Only two fixed keywords are offered, filtered by prefix.
		result.Symbols = Keywords.CreateLazyKeywords(new string[] { StringTable.GetString(1632537909), StringTable.GetString(1632540989) }).Where(new Func<BaseSymbol, bool>(state.Matches));
		data.Set<SymbolResult>(result);

		ElementNote.Attach(completion, state.keyword);
		return completion;
	}

	private static object CompleteNothing(object[] values)
	{
		CompletionElement completion = new CompletionElement();
		// An EmptyNodeList in the data store marks a place where nothing is to be completed;
		// values[1] becomes the note.
		ElementDataStore.GetData(completion).Set<EmptyNodeList>(new EmptyNodeList());
		ElementNote.Attach(completion, values[1]);
		return completion;
	}

	private static object CreateNamedElement(object[] values)
	{
		string name = values[1] as string;
		NamedElement element = new NamedElement(name);
		ElementNote.Attach(element, name);
		return element;
	}

	private static object CompleteSingleKeyword(object[] values)
	{
		// Like CompleteKeywords with a single keyword, except that no note is attached.
		KeywordState2 state = new KeywordState2();
		state.keyword = (string)values[3] ?? string.Empty;

		CompletionElement completion = new CompletionElement();
		ElementDataStore.GetData(completion).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Keyword, Keyword = state.keyword });

		TypeValueCache data = ElementDataStore.GetData(completion);
		SymbolResult result = new SymbolResult();
		result.IsComplete = true;
		result.Symbols = Keywords.CreateLazyKeywords(new string[] { StringTable.GetString(1632541081) }).Where(new Func<BaseSymbol, bool>(state.Matches));
		data.Set<SymbolResult>(result);

		return completion;
	}

	private static object CompleteTypeName(object[] values)
	{
		// values[0] is the declaring construct, values[2] the keyword before the name and
		// values[4] the typed name. The SymbolInfo asks for types and namespaces.
		string kind = (string)values[0];
		string keyword = (string)values[2];
		string name = (string)values[4];

		DirectVarUse use = new DirectVarUse(default(Position), name);
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Namespace, Keyword = name.Trim() });
		ElementNote.Attach(use, name);

		ScopeHolder.ScopeData scope;
		// The keyword picks the lookup scope by exact, case-sensitive comparison. One keyword
		// gives interface or class extends depending on the construct in values[0], and an unknown
		// keyword gives None.
		if (keyword == StringTable.GetString(1632540979))
		{
			scope = ScopeHolder.ScopeData.New;
		}
		else if (keyword == StringTable.GetString(1632537909))
		{
			if (kind == StringTable.GetString(1632538904))
			{
				scope = ScopeHolder.ScopeData.InterfaceExtends;
			}
			else
			{
				scope = ScopeHolder.ScopeData.ClassExtends;
			}
		}
		else if (keyword == StringTable.GetString(1632540989))
		{
			scope = ScopeHolder.ScopeData.Implements;
		}
		else if (keyword == StringTable.GetString(1632541071))
		{
			scope = ScopeHolder.ScopeData.InstanceOf;
		}
		else
		{
			scope = ScopeHolder.ScopeData.None;
		}

		ElementDataStore.GetData(use).Set<ScopeHolder>(new ScopeHolder() { Scope = scope });
		return use;
	}

	private static object CompleteVariableKeywords(object[] values)
	{
		VariableState state = new VariableState();
		// values[1] is the typed variable text; the five fixed keywords are filtered by it lazily,
		// and Type stays at its default.
		state.variableName = (string)values[1];

		DirectVarUse use = new DirectVarUse(default(Position), state.variableName);
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Keyword = state.variableName });

		TypeValueCache data = ElementDataStore.GetData(use);
		SymbolResult result = new SymbolResult();
		result.IsComplete = true;
		result.Symbols = Keywords.CreateLazyKeywords(new string[]
			{
				StringTable.GetString(1632538877),
				StringTable.GetString(1632538892),
				StringTable.GetString(1632540911),
				StringTable.GetString(1632540897),
				StringTable.GetString(1632540884)
			}).Where(new Func<BaseSymbol, bool>(state.Matches));
		data.Set<SymbolResult>(result);

		ElementNote.Attach(use, state.variableName);
		return use;
	}

	private static object CompleteNamespace(object[] values)
	{
		// Null becomes empty. Keyword is trimmed, but the note uses the raw values[1], and a
		// PlaceholderState is stored with it.
		string name = (string)values[1] ?? string.Empty;
		DirectVarUse use = new DirectVarUse(Position.Invalid, name);
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Namespace, Keyword = name.Trim() });
		ElementDataStore.GetData(use).Set<PlaceholderState>(new PlaceholderState());
		ElementNote.Attach(use, values[1]);
		return use;
	}

	private static object MarkKeyword(object[] values)
	{
		// The keyword stays empty, so the element's SymbolInfo gets an empty keyword with
		// StartsWithMatch on. An existing SymbolInfo is reused and keeps its Type, and anything
		// other than a LangElement fails the rule.
		string keyword = string.Empty;
		LangElement element = values[0] as LangElement;
		if (element == null)
		{
			return null;
		}

		SymbolInfo info = ElementDataStore.GetData(element).Get<SymbolInfo>();
		if (info == null)
		{
			info = new SymbolInfo();
		}
		info.StartsWithMatch = true;
		info.Keyword = keyword;
		ElementDataStore.GetData(element).Set<SymbolInfo>(info);
		ElementDataStore.GetData(element).Set<KeywordMarker>(new KeywordMarker() { Keyword = keyword });
		ElementNote.Attach(element, values[0]);
		return element;
	}

	private static object CompleteMember(object[] values)
	{
		// An empty member name under the object in values[0] leaves every member as a candidate;
		// Type and Keyword stay at their defaults.
		DirectVarUse use = new DirectVarUse(default(Position), string.Empty);
		use.IsMemberOf = (VarLikeConstructUse)values[0];
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false });
		ElementNote.Attach(use, values[0]);
		return use;
	}

	private static object CompleteStaticMember(object[] values)
	{
		// Static member list for the class in values[0], with an empty field name and a fixed
		// keyword text.
		DirectStFldUse field = new DirectStFldUse(default(Position), new GenericQualifiedName(EditorHelpers.ParseQualifiedName((string)values[0], false)), Position.Invalid, new VariableName(string.Empty), Position.Invalid);
		ElementDataStore.GetData(field).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.AccessStatic, Keyword = StringTable.GetString(1632540422) });
		ElementNote.Attach(field, field.TypeName.QualifiedName.ToString() + StringTable.GetString(1632541548));
		return field;
	}

	private static object PassStaticField(object[] values)
	{
		// Passes a static field through; any other value becomes null and fails the rule.
		return values[0] as DirectStFldUse;
	}

	private static object CompleteStaticMemberName(object[] values)
	{
		// hasSuffix is true for anything but an exact empty string, null included. values[2] is
		// used as is for Keyword and the note.
		bool hasSuffix = values[3] as string != string.Empty;
		DirectStFldUse field = new DirectStFldUse(default(Position), new GenericQualifiedName(EditorHelpers.ParseQualifiedName((string)values[0], false)), Position.Invalid, new VariableName((string)values[2] ?? string.Empty), Position.Invalid);
		// Static members are looked up. A suffix selects functions and methods only; without one,
		// fields and constants are offered as well.
		ElementDataStore.GetData(field).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = (hasSuffix ? BaseSymbol.SymbolTypes.FunctionOrMethod : BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.Constant) | BaseSymbol.SymbolTypes.AccessStatic, Keyword = (string)values[2] });
		ElementNote.Attach(field, field.TypeName.QualifiedName.ToString() + StringTable.GetString(1632541384) + (string)values[2]);
		return field;
	}

	private static object CompleteVariable(object[] values)
	{
		string name = (string)values[2] ?? string.Empty;
		// The variable's name drops '$' and whitespace at both ends, while Keyword drops only
		// whitespace. Example: "$fo " gives name "fo" and keyword "$fo". FlagHolder marks the use
		// as active.
		DirectVarUse use = new DirectVarUse(default(Position), name.Trim(new char[] { '$', ' ', '\n', '\t', '\r' }));
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Keyword = name.Trim(), Type = BaseSymbol.SymbolTypes.Variable });
		ElementDataStore.GetData(use).Set<FlagHolder>(new FlagHolder() { IsActive = true });
		ElementNote.Attach(use, name);
		return use;
	}

	private static object CompleteEmptyVariable(object[] values)
	{
		// Variable completion with nothing typed; the keyword and the note are the same fixed
		// text.
		DirectVarUse use = new DirectVarUse(default(Position), string.Empty);
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Variable, Keyword = StringTable.GetString(1632540422) });
		ElementNote.Attach(use, StringTable.GetString(1632540422));
		return use;
	}

	private static object CompleteVariableName(object[] values)
	{
		// values[1] must have at least one character, because Substring(1) drops the first one for
		// the name: "$fo" gives "fo". Keyword and note keep the full text.
		DirectVarUse use = new DirectVarUse(default(Position), ((string)values[1]).Substring(1));
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Type = BaseSymbol.SymbolTypes.Variable, Keyword = (string)values[1] });
		ElementNote.Attach(use, (string)values[1]);
		return use;
	}

	private static object CompleteVariableReference(object[] values)
	{
		// Same as CompleteVariableName, but StartsWithMatch keeps its default and the rule is
		// registered under the second target name.
		DirectVarUse use = new DirectVarUse(default(Position), ((string)values[1]).Substring(1));
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { Type = BaseSymbol.SymbolTypes.Variable, Keyword = (string)values[1] });
		ElementNote.Attach(use, (string)values[1]);
		return use;
	}

	private static object CompleteSymbolUse(object[] values)
	{
		// values[1] is an element built by an earlier rule. A suffix in values[2] narrows its type
		// to functions and methods unless the type is exactly Variable, and null in values[2]
		// counts as a suffix.
		DirectVarUse use = (DirectVarUse)values[1];
		SymbolInfo info = ElementDataStore.GetData(use).Get<SymbolInfo>();
		if (info == null)
		{
			info = new SymbolInfo();
		}

		if (values[2] as string != string.Empty && info.Type != BaseSymbol.SymbolTypes.Variable)
		{
			info.Type = BaseSymbol.SymbolTypes.FunctionOrMethod;
		}
		info.StartsWithMatch = false;

		ElementDataStore.GetData(use).Set<SymbolInfo>(info);
		ElementNote.Attach(use, values[1]);
		return use;
	}

	private static object CompleteAtKeyword(object[] values)
	{
		AtKeywordState state = new AtKeywordState();
		state.atKeyword = (string)values[0];
		// Only text starting with '@' is handled here; anything else fails the rule. The keywords
		// come from the XML list and are filtered by AtKeywordState, and IsComplete keeps its
		// default.
		if (string.IsNullOrEmpty(state.atKeyword) || state.atKeyword[0] != '@')
		{
			return null;
		}

		DirectVarUse use = new DirectVarUse(Position.Invalid, state.atKeyword);
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = true, Keyword = state.atKeyword, Type = BaseSymbol.SymbolTypes.Keyword });
		ElementDataStore.GetData(use).Set<SymbolResult>(new SymbolResult() { Symbols = Keywords.LoadXmlKeywords().Where(new Func<BaseSymbol, bool>(state.Matches)) });
		ElementNote.Attach(use, state.atKeyword);
		return use;
	}

	private static object CompleteName(object[] values)
	{
		NameState state = new NameState();
		state.name = (string)values[1] ?? string.Empty;
		// Null in values[2] also counts as a suffix, since only an exact empty string means none.
		bool hasSuffix = values[2] as string != string.Empty;

		IEnumerable<BaseSymbol> keywords = Keywords.GetDefaultKeywords();
		// When the call-opening marker from ReadCallOpening is present, seven more keywords join
		// the default ones before the prefix filter.
		if (values[0] as string == StringTable.GetString(1632539341))
		{
			keywords = keywords.Concat(Keywords.CreateLazyKeywords(new string[]
				{
					StringTable.GetString(1632539152),
					StringTable.GetString(1632539593),
					StringTable.GetString(1632539198),
					StringTable.GetString(1632537923),
					StringTable.GetString(1632539174),
					StringTable.GetString(1632539631),
					StringTable.GetString(1632539129)
				}));
		}

		DirectVarUse use = new DirectVarUse(Position.Invalid, state.name);
		// A suffix narrows the symbol types to functions and methods, and without one any symbol
		// type is used.
		ElementDataStore.GetData(use).Set<SymbolInfo>(new SymbolInfo() { StartsWithMatch = false, Keyword = state.name.Trim(), Type = hasSuffix ? BaseSymbol.SymbolTypes.FunctionOrMethod : BaseSymbol.SymbolTypes.Any });
		ElementDataStore.GetData(use).Set<SymbolResult>(new SymbolResult() { Symbols = keywords.Where(new Func<BaseSymbol, bool>(state.Matches)) });
		// The note gets a fixed ending when there is a suffix.
		ElementNote.Attach(use, state.name + (hasSuffix ? StringTable.GetString(1632541558) : string.Empty));
		return use;
	}

	#endregion

	#region Nested types

	private sealed partial class ArgumentState
	{
		/// <summary>
		/// True when a delimiter already follows the caret, as CompleteTag sets it.
		/// </summary>
		public bool isQuoted;

		/// <summary>
		/// A symbol closing the named open tag, its closing delimiter added unless one follows.
		/// </summary>
		public HtmlSymbol CreateSymbol(string name)
		{
			return new HtmlSymbol("/" + name + (isQuoted ? null : StringTable.GetString(1632535443)));
		}
	}

	private sealed partial class KeywordState
	{
		/// <summary>
		/// Holds the typed text read by Matches; the filter runs only when the symbol list is
		/// enumerated.
		/// </summary>
		public string keyword;

		public bool Matches(BaseSymbol symbol)
		{
			return NameStartsWith(symbol, keyword);
		}
	}

	private sealed partial class KeywordState2
	{
		public string keyword;

		public bool Matches(BaseSymbol symbol)
		{
			return NameStartsWith(symbol, keyword);
		}
	}

	private sealed partial class AtKeywordState
	{
		public string atKeyword;

		/// <summary>
		/// The typed text starts with '@'; the keyword's name may be written with it or without.
		/// </summary>
		public bool Matches(BaseSymbol symbol)
		{
			// Both "x" and "@x" become "@x", so a typed "@X" matches either one, ignoring case.
			return ("@" + symbol.GetName().TrimStart('@')).StartsWith(atKeyword, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed partial class VariableState
	{
		/// <summary>
		/// Null is treated as empty, which matches every symbol.
		/// </summary>
		public string variableName;

		public bool Matches(BaseSymbol symbol)
		{
			return NameStartsWith(symbol, variableName ?? string.Empty);
		}
	}

	private sealed partial class NameState
	{
		public string name;

		public bool Matches(BaseSymbol symbol)
		{
			return NameStartsWith(symbol, name);
		}
	}

	/// <summary>
	/// Html tag path and text range the completion works with.
	/// </summary>
	internal sealed partial class TokenSource
	{
		/// <summary>
		/// The open-element path, outermost first, plus the text and start position that
		/// GetOpenTags scans forward from.
		/// </summary>
		private string[] path;
		private IVsTextLines textLines;
		private int startLine;
		private int startColumn;

		/// <summary>
		/// Takes the cursor's text lines and start position, so GetOpenTags scans from where the
		/// cursor began.
		/// </summary>
		public TokenSource(string[] path, TokenCursor cursor)
			: this(path, cursor.GetTextLines(), cursor.StartLine, cursor.StartColumn)
		{
		}

		public TokenSource(string[] path, IVsTextLines textLines, int startLine, int startColumn)
		{
			// Both path and text lines are required. The cursor overload passes the cursor's own
			// text lines, start line and start column.
			if (path == null)
			{
				throw new ArgumentNullException(StringTable.GetString(1632535451));
			}
			if (textLines == null)
			{
				throw new ArgumentNullException(StringTable.GetString(1632535469));
			}

			this.SetPath(path);
			this.SetTextLines(textLines);
			this.SetStartLine(startLine);
			SetStartColumn(startColumn);
		}

		/// <summary>
		/// Reads the tags from the index back to the start of the text; the elements still open there,
		/// outermost first, make the path. The index ends past the start of the text.
		/// </summary>
		public static TokenSource Create(TokenCursor cursor, ref int index)
		{
			// Each tag delimiter is stored with the name after it in the text (index - 1 on this
			// backward cursor), or with null when no name-colored token is there. The loop stops
			// at the first missing token and leaves index there.
			var tags = new List<KeyValuePair<string, string>>();
			for (TokenInfo token; (token = cursor.GetToken(index)) != null; index++)
			{
				if (IsTagName(token))
				{
					tags.Add(new KeyValuePair<string, string>(cursor.GetText(index), IsAttributeName(cursor.GetToken(index - 1)) ? cursor.GetText(index - 1) : null));
				}
			}
			// Reversed into text order for the pass below.
			tags.Reverse();

			// In text order: an end tag closes the nearest open element of its name and those left open
			// inside it, an end tag of no open element is ignored; empty and self-closed elements stay shut.
			var open = new List<string>();
			for (int i = 0; i < tags.Count; i++)
			{
				string text = tags[i].Key, name = tags[i].Value;
				int closed = text == "</" && name != null ? LastIndexOf(open, name) : -1;
				// Example: "<html><body><p>x</p><div/>" opens html, body and p; "</" p closes p,
				// and div stays shut because "/>" comes next, so the path is html, body.
				if (text == "<" && name != null && !Helpers.IsEmptyHtmlElement(name) && (i + 1 == tags.Count || tags[i + 1].Key != "/>"))
				{
					open.Add(name);
				}
				else if (closed >= 0)
				{
					open.RemoveRange(closed, open.Count - closed);
				}
			}
			return new TokenSource(open.ToArray(), cursor);
		}

		public string[] GetPath()
		{
			return path;
		}

		/// <summary>
		/// The path less the elements that end tags in the text after the position close.
		/// </summary>
		public string[] GetOpenTags()
		{
			// Scans forward from the start position, with inner tracking elements opened after it.
			// An end tag closes within inner when it can; otherwise it removes the nearest
			// matching element from the path. Example: path html, body, div followed by "</body>"
			// leaves html, div.
			var open = new List<string>(path);
			var inner = new List<string>();
			var cursor = new TokenCursor(textLines, startLine, startColumn, false);
			string tag = null;
			for (int index = 0; cursor.GetToken(index) != null; index++)
			{
				if (!IsTagName(cursor.GetToken(index)))
				{
					continue;
				}
				string text = cursor.GetText(index), name = IsAttributeName(cursor.GetToken(index + 1)) ? cursor.GetText(index + 1) : null;
				if (text == "<" && name != null && !Helpers.IsEmptyHtmlElement(name))
				{
					// tag keeps the last opened name until another delimiter comes, so "/>" pops
					// it only when it closes that same tag.
					inner.Add(tag = name);
				}
				else if (text == "/>" && tag != null)
				{
					inner.RemoveAt(inner.Count - 1);
				}
				else if (text == "</" && name != null)
				{
					int i = LastIndexOf(inner, name);
					if (i >= 0)
					{
						inner.RemoveRange(i, inner.Count - i);
					}
					else if ((i = LastIndexOf(open, name)) >= 0)
					{
						open.RemoveAt(i);
					}
				}
				if (text != "<")
				{
					tag = null;
				}
			}
			return open.ToArray();
		}

		/// <summary>
		/// The names of the tags open at the position, innermost first: the ones to close.
		/// </summary>
		public string[] GetNames()
		{
			// Distinct keeps the first, innermost, of names repeated in any case. Example: open
			// html, div, DIV gives DIV, html.
			return Enumerable.Reverse(GetOpenTags()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		}

		private static int LastIndexOf(List<string> names, string name)
		{
			// Case-insensitive; -1 when the name is absent.
			return names.FindLastIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
		}

		private void SetPath(string[] value)
		{
			path = value;
		}

		private void SetTextLines(IVsTextLines value)
		{
			textLines = value;
		}

		private void SetStartLine(int value)
		{
			startLine = value;
		}

		private void SetStartColumn(int value)
		{
			startColumn = value;
		}
	}

	/// <summary>
	/// Symbol representing html element, attribute or attribute value.
	/// </summary>
	internal sealed class HtmlSymbol : BaseSymbol, IStringProvider
	{
		/// <summary>
		/// Text inserted in place of the name when set; only the attribute-value constructor sets
		/// it.
		/// </summary>
		private readonly string insertionText;

		public HtmlSymbol(IHtmlElement element)
			: base(element.Name, true, default(TextSpan), 210, SymbolTypes.Keyword, null)
		{
		}

		public HtmlSymbol(string name)
			: base(name, true, default(TextSpan), 210, SymbolTypes.Keyword, null)
		{
		}

		public HtmlSymbol(IHtmlAttribute attribute)
			: base(attribute.Name, true, default(TextSpan), 138, SymbolTypes.Keyword, null)
		{
			// One particular attribute type switches the symbol to a different token kind.
			string type = attribute.GetPropertyValue(AttributeTypeProperty);
			if (type != null && type == StringTable.GetString(1632535507))
			{
				this.SetTokenKind(30);
			}
		}

		public HtmlSymbol(IHtmlAttributeValue value, string quote, string format)
			: base(string.Concat(quote, value.Value, quote), true, default(TextSpan), 18, SymbolTypes.Keyword, null)
		{
			// Without a format, a value containing a space gets a fixed format; if neither
			// applies, insertionText stays null.
			if (format == null && value.Value.IndexOf(' ') != -1)
			{
				format = StringTable.GetString(1632535519);
			}
			if (!string.IsNullOrEmpty(format))
			{
				insertionText = string.Format(format, value.Value);
			}
		}

		/// <summary>
		/// Markup symbols offer no display name or description.
		/// </summary>
		public override string GetDisplayName()
		{
			return null;
		}

		public override string GetDescription()
		{
			return null;
		}

		public override bool GetMetaSymbol()
		{
			// Never a meta symbol; the setter ignores its value.
			return false;
		}

		public override void SetMetaSymbol(bool value)
		{
		}

		/// <summary>
		/// Null when no format was applied.
		/// </summary>
		string IStringProvider.GetText()
		{
			return insertionText;
		}
	}

	/// <summary>
	/// Element carrying the completion data.
	/// </summary>
	private sealed class CompletionElement : LangElement
	{
		public CompletionElement()
			: base(default(Position))
		{
		}

		public override void VisitMe(TreeVisitor visitor)
		{
			// Completion elements only carry data; visiting one throws, so they must not be placed
			// in a tree that visitors walk.
			throw new NotSupportedException();
		}
	}

	#endregion
}
