/*
 * Finds the syntax element at an editor position for the lookup code. The completion rules are
 * asked first. When they give nothing and the token there is PHP code, the line's text is read by
 * hand: ReadUseAt widens the position to the name under it and looks at the characters around it
 * ('$', '::' or '->' before it, '(' after it, a keyword before it). From these it builds an AST
 * use carrying the SymbolInfo, ScopeHolder or SymbolResult data and the note that symbol lookup
 * reads. ReadUse walks backward from a '::' or '->' to build the owner chain, recursing through
 * members, calls and array items. All reading stays within the one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Package;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;

static partial class HtmlCompletionHelper
{
	/// <summary>
	/// Finds the element at the position: the one the completion rules give, else, in PHP code, the
	/// use that the line's text around the position forms, with the data the lookup of its symbols
	/// reads (kinds, typed text, scope) set as the completion rules set it.
	/// </summary>
	public static LangElement FindElementAt(PhpSource source, int line, int column)
	{
		// The completion rules' element wins; the hand reading below runs only when they give
		// null.
		LangElement element = GetCompletionElement(source, line, column);
		if (element != null)
			return element;

		TokenInfo token = source.GetTokenInfo(line, column);
		TokenType type = token.Type;
		// Inside HTML, plain text, comments and strings a name is not PHP code, so nothing is read
		// there.
		if (IsInlineHtml(token) || type == TokenType.Text || type == TokenType.Comment || type == TokenType.LineComment || type == TokenType.String)
			return null;
		return ReadUseAt(source.GetLine(line), column);
	}

	private static LangElement ReadUseAt(string text, int column)
	{
		if (text == null)
			return null;
		// The column is clamped to the line length, then start and end grow over name characters
		// on both sides, so a caret just after "foo" still finds "foo".
		int start = Math.Min(column, text.Length), end = start;
		while (start > 0 && IsNameChar(text[start - 1])) start--;
		while (end < text.Length && IsNameChar(text[end])) end++;

		string name = text.Substring(start, end - start);
		// '$' is not a name character, so a variable's name is read without it and the '$' is
		// checked just before the start.
		bool isVariable = start > 0 && text[start - 1] == '$';
		int before = SkipSpacesBack(text, isVariable ? start - 1 : start);
		int next = end;
		while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
		// A call is a name followed, after any spaces, by '('.
		bool call = next < text.Length && text[next] == '(';

		// Keyword keeps the text as typed, with the '$' for a variable, and also becomes the
		// element's note.
		var info = new SymbolInfo() { StartsWithMatch = false, Keyword = isVariable ? "$" + name : name };
		VarLikeConstructUse use;
		if (EndsWith(text, before, "::"))
		{
			// ClassName::member, ClassName::$field
			string className = ReadName(text, before - 2);
			if (className == null)
				return null;
			use = new DirectStFldUse(Position.Invalid, new GenericQualifiedName(EditorHelpers.ParseQualifiedName(className, false)), Position.Invalid, new VariableName(name), Position.Invalid);
			// A '$' asks for a static field, a '(' asks for a static method, and a bare name asks
			// for a method, field or class constant; AccessStatic is added in each case.
			info.Type = (isVariable ? BaseSymbol.SymbolTypes.Field : call ? BaseSymbol.SymbolTypes.FunctionOrMethod :
				BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.Constant) | BaseSymbol.SymbolTypes.AccessStatic;
		}
		else if (EndsWith(text, before, "->"))
		{
			// $object->member
			var owner = isVariable ? null : ReadUse(text, before - 2);
			// A variable member such as "$obj->$name" gets no owner and so gives null, as does an
			// owner that ReadUse cannot read.
			if (owner == null)
				return null;
			// For "$x->foo(1)" with the column on the 'o', name is "foo" and the text before ends
			// with "->". ReadUse gives DirectVarUse x as the owner, and the '(' makes the use a
			// call to foo that is a member of $x.
			use = call ? (VarLikeConstructUse)CreateCall(name) : new DirectVarUse(Position.Invalid, name);
			use.IsMemberOf = owner;
			info.Type = call ? BaseSymbol.SymbolTypes.FunctionOrMethod : BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Field;
		}
		else if (isVariable)
		{
			use = new DirectVarUse(Position.Invalid, name);
			info.Type = BaseSymbol.SymbolTypes.Variable;
		}
		else if (name.Length == 0)
		{
			// No name is under the position, and no '$', '::' or '->' gives context, so there is
			// nothing to look up.
			return null;
		}
		else
		{
			use = new DirectVarUse(Position.Invalid, name);
			// The word before the name, such as new or extends, decides whether the name is a
			// type.
			string keyword = ReadName(text, before);
			ScopeHolder.ScopeData scope = GetTypeScope(keyword);
			if (keyword == "function")
			{
				// A name right after 'function' is a declaration, so it gets only a note and no
				// SymbolInfo.
				var element = new NamedElement(name);
				ElementNote.Attach(element, name);
				return element;
			}
			// A name is taken as a type after new, extends, implements, instanceof or use, when
			// '::' follows it, or when '$' follows it as in a typed parameter.
			if (scope != ScopeHolder.ScopeData.None || EndsWith(text, next + 2, "::") || next < text.Length && text[next] == '$')
			{
				// a type name: after new, extends, implements, instanceof or use, before :: or a parameter
				info.Type = BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Namespace;
				ElementDataStore.GetData(use).Set(new ScopeHolder() { Scope = scope });
			}
			else
			{
				info.Type = call ? BaseSymbol.SymbolTypes.FunctionOrMethod : BaseSymbol.SymbolTypes.Any;
				// Other bare names may be keywords: the localized keywords starting with the name,
				// ignoring case, are stored as a ready result.
				ElementDataStore.GetData(use).Set(new SymbolResult() { Symbols = Keywords.GetLocalizedKeywords().Where(k => k.GetName().StartsWith(name, StringComparison.OrdinalIgnoreCase)) });
			}
		}

		ElementDataStore.GetData(use).Set(info);
		ElementNote.Attach(use, info.Keyword);
		return use;
	}

	/// <summary>
	/// Reads backward the use (variable, call, member, static member or array item) that ends at the
	/// index; null when the text there is none of them.
	/// </summary>
	private static VarLikeConstructUse ReadUse(string text, int end)
	{
		int i = SkipSpacesBack(text, end);
		// For an array item, the matching '[' is found on the line and the array before it is
		// read. The index text is not read, so the item gets an empty string literal as its index.
		if (i > 0 && text[i - 1] == ']')
		{
			int open = FindOpening(text, i - 1, '[', ']');
			VarLikeConstructUse array = open < 0 ? null : ReadUse(text, open);
			if (array == null)
				return null;
			var item = new ItemUse(Position.Invalid, array, new StringLiteral(Position.Invalid, string.Empty), false);
			// The owner moves from the array to the item, so in "$o->a[1]" the item, not a, is the
			// member of $o.
			item.IsMemberOf = array.IsMemberOf;
			array.IsMemberOf = null;
			return item;
		}

		// A trailing ')' makes this a call: the arguments are skipped back to their '(' and the
		// name before it is read.
		bool call = i > 0 && text[i - 1] == ')';
		if (call)
		{
			int open = FindOpening(text, i - 1, '(', ')');
			if (open < 0)
				return null;
			i = SkipSpacesBack(text, open);
		}

		int start = i;
		while (start > 0 && IsNameChar(text[start - 1])) start--;
		if (start == i)
			return null;
		string name = text.Substring(start, i - start);
		bool isVariable = start > 0 && text[start - 1] == '$';
		int before = SkipSpacesBack(text, isVariable ? start - 1 : start);

		if (EndsWith(text, before, "::"))
		{
			string className = ReadName(text, before - 2);
			// After '::' only a static field ('$') or a static call ('(') is a use; a bare "A::B"
			// gives null.
			if (className == null || !isVariable && !call)
				return null;
			var typeName = new GenericQualifiedName(EditorHelpers.ParseQualifiedName(className, false));
			if (isVariable)
				return new DirectStFldUse(Position.Invalid, typeName, Position.Invalid, new VariableName(name), Position.Invalid);
			return new DirectStMtdCall(Position.Invalid, typeName, Position.Invalid, new Name(name), Position.Invalid, new List<ActualParam>(), new List<TypeRef>());
		}
		if (isVariable)
			return call || EndsWith(text, before, "->") ? null : new DirectVarUse(Position.Invalid, name);
		if (EndsWith(text, before, "->"))
		{
			var owner = ReadUse(text, before - 2);
			if (owner == null)
				return null;
			VarLikeConstructUse member = call ? (VarLikeConstructUse)CreateCall(name) : new DirectVarUse(Position.Invalid, name);
			member.IsMemberOf = owner;
			return member;
		}
		// A bare name counts as a use only as a function call.
		return call ? CreateCall(name) : null;
	}

	private static DirectFcnCall CreateCall(string name)
	{
		// Arguments and type arguments are left empty, since their text is not read.
		return new DirectFcnCall(Position.Invalid, EditorHelpers.ParseQualifiedName(name, false), null, Position.Invalid, new List<ActualParam>(), new List<TypeRef>());
	}

	private static ScopeHolder.ScopeData GetTypeScope(string keyword)
	{
		switch (keyword)
		{
			case "new": return ScopeHolder.ScopeData.New;
			case "extends": return ScopeHolder.ScopeData.ClassExtends;
			case "implements": return ScopeHolder.ScopeData.Implements;
			case "instanceof": return ScopeHolder.ScopeData.InstanceOf;
			case "use": return ScopeHolder.ScopeData.TraitUse;
			default: return ScopeHolder.ScopeData.None;
		}
	}

	/// <summary>
	/// The name that ends at the index (spaces before the index skipped); null when there is none.
	/// </summary>
	private static string ReadName(string text, int end)
	{
		int i = SkipSpacesBack(text, end), start = i;
		while (start > 0 && IsNameChar(text[start - 1])) start--;
		return start < i ? text.Substring(start, i - start) : null;
	}

	private static bool IsNameChar(char c)
	{
		// Backslash joins namespace parts, so "A\B" reads as one qualified name; any character
		// above 127 also counts.
		return char.IsLetterOrDigit(c) || c == '_' || c == '\\' || c > 127;
	}

	private static int SkipSpacesBack(string text, int end)
	{
		while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
		return end;
	}

	private static bool EndsWith(string text, int end, string value)
	{
		// The bounds checks make a value that would start before the line or end past it give
		// false. EndsWith(text, next + 2, "::") uses this to test the two characters at next.
		return end >= value.Length && end <= text.Length && string.CompareOrdinal(text, end - value.Length, value, 0, value.Length) == 0;
	}

	/// <summary>
	/// The index of the bracket opening the one closed at the index; -1 when it is not on the line.
	/// </summary>
	private static int FindOpening(string text, int close, char opening, char closing)
	{
		// Depth counts closers seen minus openers; the opener that brings it back to 0 matches.
		// For "f(a(b))" scanned from the last ')', the inner pair cancels and 1 is returned.
		int depth = 0;
		for (int i = close; i >= 0; i--)
		{
			if (text[i] == closing) depth++;
			else if (text[i] == opening && --depth == 0) return i;
		}
		return -1;
	}
}
