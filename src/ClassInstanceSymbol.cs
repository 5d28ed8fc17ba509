/*
 * Stands for the $this variable inside a class: a variable-kind symbol whose member lookups go
 * through the class symbol it wraps. A member lookup returns a temporary instance group built from
 * the class's member symbols. Fields assigned dynamically are either matched to existing
 * declarations or added to that class symbol. The array-related and expression-recording parts of
 * the lookup interface do nothing, while cache path, display name and description are taken from
 * the wrapped class or fixed resources.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;

/// <summary>
/// Represents an instance of a class, resolving its members through the class symbol.
/// </summary>
internal sealed class ClassInstanceSymbol : BaseSymbol, ClassLookup
{
    private readonly ClassSymbol symbol;

    /// <summary>
    /// The instance of the class its methods see as $this.
    /// </summary>
    public ClassInstanceSymbol(ClassSymbol symbol)
        : base(VariableName.ThisVariableName.Value, true, default(TextSpan), (int)ClassMemberInfo.Variable, SymbolTypes.Variable, symbol)
    {
        this.symbol = symbol;
    }

    public SymbolGroup LookupMembers(DebugTreeTracer analysis, HashSet<object> visited)
    {
        // The visited set stops cycles: a symbol already seen in this lookup returns an empty
        // group, as does a class that yields no member symbols.
        if (visited.Add(this))
        {
            var result = ClassInstance.GetMemberSymbols(analysis, this.symbol);
            if (result != null)
            {
                return new SymbolGroup(result, SymbolGroup.GroupKind.TemporaryInstance, 32);
            }
        }

        return SymbolGroup.CreateEmpty();
    }

    public BaseSymbol AddDynamicField(string name, Position position)
    {
        // A field the class declares is found rather than added again.
        foreach (BaseSymbol field in symbol.GetFields())
            if (field is FieldSymbol && field.IsDeclarationSymbol && field.GetName() == name)
                return field;
        // The new field is stored on the class symbol itself, so later member lookups on this
        // class include it.
        var property = new FieldSymbol(name, position, false, symbol);
        symbol.AddField(property);
        return property;
    }

    /// <summary>
    /// Nothing is recorded; this symbol's members come only from the class.
    /// </summary>
    public void RememberExpression(Expression expr, BaseSymbol result, NamingContext namingContext)
    {
    }

    public ClassLookup GetOwner()
    {
        return null;
    }

    public ISet<string> EnsureArrayKeys()
    {
        return null;
    }

    public bool HasArrayKeys()
    {
        return false;
    }

    public SymbolGroup LookupArrayMembers(DebugTreeTracer analysis, ISet<BaseSymbol> visited)
    {
        return SymbolGroup.CreateEmpty();
    }

    /// <summary>
    /// The cache file and span are those of the wrapped class.
    /// </summary>
    internal override string GetCacheFilePath(out TextSpan span)
    {
        return symbol.GetCacheFilePath(out span);
    }

    public override bool IsMetaSymbol()
    {
        return false;
    }

    public override void SetMetaSymbol(bool value)
    {
    }

    /// <summary>
    /// Both format arguments are empty strings.
    /// </summary>
    public override string GetDescription()
    {
        return string.Format(ErrorMessages.ResourceText20(), "", "");
    }

    public override string GetDisplayName()
    {
        // The class name is the format argument.
        return string.Format(ParserMessages.ResourceText25(), symbol.GetName());
    }
}
