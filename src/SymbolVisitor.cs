/*
 * Walks a tree of symbols from a parsed PHP file, handing each non-null symbol to its own Visit
 * method. File symbols walk their classes, then functions, then variables; functions and methods
 * walk their variables; classes walk their methods, then their fields. The overloads for
 * variables, parameters, fields and constants do nothing, so a subclass overrides only the ones it
 * needs.
 */
using PHP.Core.AST.Analysis;
using PHP.Core;

/// <summary>
/// Visits the symbols built from a PHP source file.
/// </summary>
internal class SymbolVisitor
{
    private void VisitSymbols(System.Collections.IList l)
    {
        // Each list item is cast to BaseSymbol, so the list may hold only symbols; null items are
        // passed over by Visit.
        int count = l.Count;
        for (int i = 0; i < count; i++)
            Visit((BaseSymbol)l[i]);
    }

    public virtual void Visit(BaseSymbol symbol)
    {
        if (symbol != null)
            symbol.Visit(this);
    }

    public virtual void Visit(GlobalCodeSymbol symbol)
    {
        if (symbol.HasClasses())
            this.VisitSymbols(symbol.GetClasses());
        if (symbol.HasFunctions())
            this.VisitSymbols(symbol.GetFunctions());
        if (symbol.HasVariables())
            this.VisitSymbols(symbol.GetVariables());
    }
    
    public virtual void Visit(VariableSymbol symbol)
    {
    }

    public virtual void Visit(ParameterSymbol symbol)
    {
    }        

    public virtual void Visit(FieldSymbol symbol)
    {
    }

    public virtual void Visit(ConstantSymbol symbol)
    {
    }

    public virtual void Visit(FunctionSymbol symbol)
    {
        if (symbol.HasVariables())
            this.VisitSymbols(symbol.GetVariables());
    }

    public virtual void Visit(MethodSymbol symbol)
    {
        if (symbol.HasVariables())
            this.VisitSymbols(symbol.GetVariables());
    }

    public virtual void Visit(ClassSymbol symbol)
    {
        // The cast sends each method through Visit(BaseSymbol) and the symbol's own Visit rather
        // than straight to the MethodSymbol overload.
        foreach (MethodSymbol method in symbol.GetMethods())
            Visit((BaseSymbol)method);
        
        foreach (BaseSymbol member in symbol.GetFields())
            this.Visit(member);
    }
}
