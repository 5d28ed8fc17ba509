using System;
using System.Collections.Generic;
using PHP.Core.AST.Analysis;
using PHP.Core;

internal partial struct SymbolGroup : IComparable<SymbolGroup>, IEquatable<SymbolGroup>
{
    public readonly IEnumerable<BaseSymbol> Symbols;

    public Type Kind;
    
    public readonly byte Rank;

    public SymbolGroup(IEnumerable<BaseSymbol> symbols, Type type, byte priority)
    {
        // The sequence is kept by reference, so later changes to it show through this group.
        this.Symbols          = symbols; // there is no reason to copy symbols
        this.Kind             = type;
        this.Rank             = priority;
    }

    public static SymbolGroup CreateEmpty()
    {
        return new SymbolGroup(BaseSymbol.EmptySymbols, Type.Unidentified, 0);
    }

    /// <summary>
    /// Orders by rank ascending; the byte subtraction cannot overflow.
    /// </summary>
    public int CompareTo(SymbolGroup other)
    {
        return this.Rank - other.Rank;
    }

    /// <summary>
    /// Two groups are equal only when they share the same symbol collection instance, not equal
    /// contents.
    /// </summary>
    public bool Equals(SymbolGroup other)
    {
        return object.ReferenceEquals(this.Symbols, other.Symbols);
    }
}
