using System;
using System.Collections.Generic;
using PHP.Core.AST.Analysis;
using PHP.Core;

internal partial struct SymbolGroup : IComparable<SymbolGroup>, IEquatable<SymbolGroup>
{
    public readonly IEnumerable<BaseSymbol> Symbols;

    public GroupKind Kind;
    
    public readonly byte Rank;

    public SymbolGroup(IEnumerable<BaseSymbol> symbols, GroupKind type, byte priority)
    {
        // The sequence is kept by reference, so later changes to it show through this group.
        this.Symbols          = symbols; // there is no reason to copy symbols
        this.Kind             = type;
        this.Rank             = priority;
    }

    public static SymbolGroup CreateEmpty()
    {
        return new SymbolGroup(BaseSymbol.EmptySymbols, GroupKind.Unidentified, 0);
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

    /// <summary>
    /// Where the symbols of a group come from. An empty or invalid group is None; a Deferred group
    /// holds symbols whose members are to be resolved in a further round.
    /// </summary>
    public enum GroupKind : byte
    {
        None = 0, Unidentified = None, Invalid = None,
        Deferred, List, CachedMembers, CachedArrayAccess, Local, Merger, TemporaryInstance, ClassMembers, Object
    }
}
