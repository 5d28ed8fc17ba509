/*
 * Pairs a sequence of analysis symbols with a completeness flag.
 */
using System.Collections.Generic;

sealed class SymbolResult
{
    public bool IsComplete;
    public IEnumerable<PHP.Core.AST.Analysis.BaseSymbol> Symbols;
}
