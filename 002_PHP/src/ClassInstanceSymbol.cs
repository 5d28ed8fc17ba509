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

    public SymbolGroup ResolveClassInstance(DebugTreeTracer analysis, HashSet<object> visited)
    {
        // The visited set guards against cycles: when this instance is met again during one
        // resolution, the result is empty.
        if (visited.Add(this))
        {
            var result = ClassInstance.GetMemberSymbols(analysis, this.symbol);
            if (result != null)
            {
                // Members are resolved through the class symbol and flagged as belonging to a
                // temporary instance.
                return new SymbolGroup(result, SymbolGroup.ResolveFlags.TemporaryInstance, 32);
            }
        }

        return SymbolGroup.CreateEmpty();
    }

    public BaseSymbol DeclareField(string name, Position position)
    {
        // A field declared on the instance is added to the class symbol itself, so every lookup of
        // that class sees it.
        var property = new FieldSymbol(name, position, false, symbol);
        symbol.AddField(property);
        return property;
    }

    public void ProcessExpression(Expression expr, BaseSymbol result, NamingContext namingContext)
    {
    }

    public ClassLookup GetOwner()
    {
        return null;
    }

    public ISet<string> GetAttributeNames()
    {
        return null;
    }

    public bool IsResolved()
    {
        return false;
    }

    public SymbolGroup ResolveAllInstances(DebugTreeTracer analysis, ISet<BaseSymbol> visited)
    {
        return SymbolGroup.CreateEmpty();
    }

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

    public override string GetDescription()
    {
        return string.Format(ErrorMessages.ResourceText20(), "", "");
    }

    public override string GetDisplayName()
    {
        return string.Format(ParserMessages.ResourceText25(), symbol.GetName());
    }
}
