/*
 * Treats two symbols as equal when their kind bits and lowercase names match, so names that differ
 * only in case collapse into one entry in hashed sets.
 */
using System.Collections.Generic;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.VisualStudio;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

sealed class SymbolEqualityComparer : IEqualityComparer<BaseSymbol>
{
    public static readonly SymbolEqualityComparer Instance = new SymbolEqualityComparer();

    #region IEqualityComparer<BaseSymbol> Members

    public bool Equals(BaseSymbol x, BaseSymbol y)
    {
        // Fast path for reference equality.
        if (object.ReferenceEquals(x, y))
        {
            return true;
        }
        // Check for equality for nulls.
        if (x == null || y == null)
        {
            return false;
        }
        // If the symbol types are the same, then compare the names
        if (GetSymbolKind(x) == GetSymbolKind(y) && x.GetLowerName() == y.GetLowerName())
        {
            return true;
        }

        return false;
    }

    public int GetHashCode(BaseSymbol obj)
    {
        // Hashes the same two parts that Equals compares, so equal symbols hash alike.
        return obj.GetLowerName().GetHashCode() ^ GetSymbolKind(obj);
    }

    private int GetSymbolKind(BaseSymbol obj)
    {
        // Only the low seven bits of the symbol type count and any higher flag bits are ignored;
        // for example, 0x81 and 0x01 count as one kind.
        return (int)obj.GetSymbolTypes() & 0x7F;
    }
    #endregion
}
