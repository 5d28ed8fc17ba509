using PHP.Core.AST.Analysis;

/// <summary>
/// Helpers for testing symbol type flags.
/// </summary>
internal static class SymbolFlags
{
    /// <summary>
    /// True when types shares at least one bit with flags. For a combined mask, one matching bit is
    /// enough; not all of them need to be set.
    /// </summary>
    public static bool HasAnyOf(this BaseSymbol.SymbolTypes types, BaseSymbol.SymbolTypes flags)
    {
        return (types & flags) != 0;
    }

    public static bool HasVariable(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Variable);
    }

    public static bool HasConstant(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Constant);
    }

    public static bool HasFunctionOrMethod(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.FunctionOrMethod);
    }

    public static bool HasKeyword(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Keyword);
    }

    public static bool HasField(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Field);
    }

    public static bool HasNamespace(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Namespace);
    }

    public static bool HasType(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Type);
    }

    /// <summary>
    /// Types and functions (methods): the kinds declared with a body.
    /// </summary>
    public static bool IsDefinition(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.FunctionOrMethod);
    }

    /// <summary>
    /// Fields, constants, keywords and namespaces: named symbols of a known kind that are not
    /// definitions.
    /// </summary>
    public static bool IsDeterminidedSymbol(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.Field | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Keyword | BaseSymbol.SymbolTypes.Namespace);
    }

    /// <summary>
    /// This is exact equality, not a bit test, so a value with any other bit set alongside is not
    /// reported as unknown.
    /// </summary>
    public static bool IsUnknown(this BaseSymbol.SymbolTypes types)
    {
        return types == BaseSymbol.SymbolTypes.Unknown;
    }

    public static bool HasTheSameFileOnly(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.TheSameFileOnly);
    }

    public static bool HasMetaSymbol(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.IsMetaSymbol);
    }

    /// <summary>
    /// True for the kinds that are declared globally and can be namespaced or aliased: functions,
    /// types, constants and namespaces.
    /// </summary>
    public static bool HasGlobalKind(this BaseSymbol.SymbolTypes types)
    {
        return HasAnyOf(types, BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace);
    }

    /// <summary>
    /// True when no kind is asked for, e.g. the global kinds masked out of a local variable lookup;
    /// only the built-in symbols (auto-globals and the inclusion keywords) apply then.
    /// </summary>
    public static bool IsBuiltInOnly(this BaseSymbol.SymbolTypes types)
    {
        return !HasAnyOf(types, BaseSymbol.SymbolTypes.Any);
    }
}
