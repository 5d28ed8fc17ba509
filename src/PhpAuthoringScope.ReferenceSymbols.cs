using System;
using System.Collections.Generic;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.Core.AST.Analysis;

internal sealed partial class PhpAuthoringScope : AuthoringScope
{
    /// <summary>
    /// The symbols the element's incomplete expression holds already: all of them when listing,
    /// else those named as the element.
    /// </summary>
    private IEnumerable<BaseSymbol> GetReflectionReferenceSymbols(SymbolResult incompleteExpression, LangElement element, bool listAll)
    {
        if (incompleteExpression == null || incompleteExpression.Symbols == null)
            return BaseSymbol.EmptySymbols;
        return listAll ? incompleteExpression.Symbols : FilterByName(incompleteExpression.Symbols, element as VariableUse);
    }

    /// <summary>
    /// Lazy: nothing is checked until the result is enumerated. Null symbols yield an empty
    /// sequence.
    /// </summary>
    private IEnumerable<BaseSymbol> FilterByName(IEnumerable<BaseSymbol> symbols, VariableUse variableUse)
    {
        if (symbols == null) yield break;

        // this condition cannot be dene generally, therefore
        // we want to exclude expressions like $this->...
        if (variableUse is DirectVarUse && ((DirectVarUse)variableUse).IsMemberOf == null)
        {
            string variableName = ((DirectVarUse)variableUse).VarName.Value;

            // A plain variable with an empty name matches nothing.
            if (string.IsNullOrEmpty(variableName)) yield break;

            foreach (var item in symbols)
            {
                // Variable names are case-sensitive, so names are compared by ordinal rules.
                if (item.GetName().Equals(variableName, StringComparison.Ordinal)) yield return item;
            }
        }
        else
        {
            // This is also reached when variableUse is null or is a member access, and then every symbol
            // passes unfiltered.
            foreach (var item in symbols)
            {
                yield return item;
            }
        }
    }
}
