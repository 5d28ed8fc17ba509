/*
 * Builds completion candidates from a file's naming context. Each alias becomes a keyword symbol.
 * For a global function, type, constant or namespace symbol, the enumerator produces the spellings
 * it can be written with: a prefixed form, a form relative to the current namespace, and forms
 * through matching aliases.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

internal sealed partial class CompletionVisitor : TreeVisitor
{
    private static IEnumerable<BaseSymbol> EnumerateAliasKeywords(NamingContext naming, BaseSymbol declaringSymbol)
    {
        if (naming == null || naming.Aliases == null) yield break;

        foreach (KeyValuePair<string, QualifiedName> alias in naming.Aliases)
        {
            // Each alias key is offered with an empty span and the value 90, tied to
            // declaringSymbol; the alias target is not used here.
            yield return new BaseSymbol(alias.Key, true, default(TextSpan), 90, BaseSymbol.SymbolTypes.Keyword, declaringSymbol);
        }
    }

    private sealed partial class NameCandidateEnumerator
    {
        private static IEnumerable<string> EnumerateQualifiedNames(BaseSymbol symbol, NamingContext naming)
        {
            // A name counts as global only for these symbol kinds, and only when it has a parent
            // that is not a ClassSymbol and it is not a reserved class name; all other symbols get
            // no candidates.
            bool isGlobalName =
                (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace)) != 0 &&
                symbol.GetParent() != null &&
                symbol.GetParent().GetType() != typeof(ClassSymbol) &&
                !EditorHelpers.ReservedClassNames.Contains(symbol.GetLowerName());

            if (isGlobalName)
                yield return string.Concat(StringTable.Get(1632538984), symbol.GetLowerName());

            if (!isGlobalName || naming == null) yield break;

            if (naming.CurrentNamespace.HasValue && naming.CurrentNamespace.Value.Namespaces.Length > 0)
            {
                Name[] namespaces = naming.CurrentNamespace.Value.Namespaces;
                int offset;
                // When MatchNamespacePrefix succeeds and its offset leaves a non-empty remainder,
                // the part of the name past offset is offered as a name relative to the current
                // namespace.
                if (EditorHelpers.MatchNamespacePrefix(symbol.GetLowerName(), namespaces, out offset) && offset < symbol.GetLowerName().Length)
                    yield return symbol.GetLowerName().Substring(offset);
            }

            if (naming.Aliases == null || naming.Aliases.Count <= 0) yield break;

            foreach (KeyValuePair<string, QualifiedName> alias in naming.Aliases)
            {
                string aliasedName = alias.Value.ToString();
                if (!symbol.GetLowerName().StartsWith(aliasedName, StringComparison.InvariantCultureIgnoreCase)) continue;

                // An exact match with the alias target yields the alias itself, but only for
                // symbols whose kind is exactly Type.
                if (symbol.GetLowerName().Length == aliasedName.Length)
                {
                    if (symbol.GetSymbolTypes() == BaseSymbol.SymbolTypes.Type)
                        yield return alias.Key;
                    continue;
                }

                // Otherwise the alias must cover whole segments: with alias Foo for a\b, the name
                // a\b\c becomes Foo\c, while a\bc is skipped because index 3 is not a backslash.
                if (symbol.GetLowerName()[aliasedName.Length] == '\\')
                    yield return string.Concat(alias.Key, symbol.GetLowerName().Substring(aliasedName.Length));
            }
        }
    }
}
