/*
 * Lists completion names under a naming context. GetAliasKeywords yields the alias keys as keyword
 * symbols. GetAccessibleNames yields the ways a symbol may be written: a prefixed full name, a
 * name relative to the current namespace, and alias-based forms. NamespaceAliasScanner wraps
 * GetAccessibleNames as a resettable enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

internal sealed partial class SymbolCompletionVisitor : TreeVisitor
{
	public static IEnumerable<BaseSymbol> GetAliasKeywords(NamingContext naming, ISymbolOwner owner)
	{
		if (naming != null && naming.Aliases != null)
		{
			foreach (KeyValuePair<string, QualifiedName> alias in naming.Aliases)
			{
				// The owner becomes each keyword's parent, so it must be a BaseSymbol or null, or
				// the cast throws.
				yield return new BaseSymbol(alias.Key, true, default(TextSpan), 90, BaseSymbol.SymbolTypes.Keyword, (BaseSymbol)owner);
			}
		}
	}

	private sealed partial class NamespaceAliasScanner : IEnumerator<string>, IEnumerator, IDisposable
	{
		private readonly BaseSymbol symbol;
		private readonly NamingContext naming;
		private IEnumerator<string> names;

		/// <summary>
		/// Enumerates the names the symbol can be written with in the naming context.
		/// </summary>
		public NamespaceAliasScanner(BaseSymbol symbol, NamingContext naming)
		{
			this.symbol = symbol;
			this.naming = naming;
			Reset();
		}

		public string Current { get { return names.Current; } }

		object IEnumerator.Current { get { return Current; } }

		public bool MoveNext() { return names.MoveNext(); }

		/// <summary>
		/// Reset recomputes the names from the symbol and naming context.
		/// </summary>
		public void Reset() { names = GetAccessibleNames(symbol, naming).GetEnumerator(); }

		public void Dispose() { names.Dispose(); }

		public static IEnumerable<string> GetAccessibleNames(BaseSymbol symbol, NamingContext naming)
		{
			bool applicable;
			// Only functions, types, constants and namespaces qualify. Each needs a parent that is
			// not exactly a ClassSymbol and a lower-case name that is not reserved; all other
			// symbols yield nothing.
			if ((symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace)) != 0 && symbol.GetParent() != null && symbol.GetParent().GetType() != typeof(ClassSymbol))
			{
				applicable = !EditorHelpers.ReservedClassNames.Contains(symbol.GetLowerName());
			}
			else
			{
				applicable = false;
			}

			if (applicable)
			{
				yield return string.Concat(ResourceStrings.Get(-2146568588), symbol.GetLowerName());
			}

			if (!applicable || naming == null)
			{
				yield break;
			}

			if (naming.CurrentNamespace.HasValue && naming.CurrentNamespace.Value.Namespaces.Length > 0)
			{
				int index;
				// The remainder is yielded only when something follows the matched prefix.
				if (EditorHelpers.MatchNamespacePrefix(symbol.GetLowerName(), naming.CurrentNamespace.Value.Namespaces, out index) && index < symbol.GetLowerName().Length)
				{
					yield return symbol.GetLowerName().Substring(index);
				}
			}

			if (naming.Aliases == null || naming.Aliases.Count <= 0)
			{
				yield break;
			}

			foreach (KeyValuePair<string, QualifiedName> alias in naming.Aliases)
			{
				string target = alias.Value.ToString();
				if (!symbol.GetLowerName().StartsWith(target, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				// For name "a\b\c", alias X for "a\b" yields "X\c", and alias X for "a\b\c" yields
				// "X" only for a pure type. Against "a\bc", alias X for "a\b" yields nothing,
				// because the next character is not a backslash.
				if (symbol.GetLowerName().Length == target.Length)
				{
					if (symbol.GetSymbolTypes() == BaseSymbol.SymbolTypes.Type)
					{
						yield return alias.Key;
					}
				}
				else if (symbol.GetLowerName()[target.Length] == '\\')
				{
					yield return string.Concat(alias.Key, symbol.GetLowerName().Substring(target.Length));
				}
			}
		}
	}
}
