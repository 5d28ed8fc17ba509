/*
 * Walks one method's body on behalf of the method symbol. A function declared inside the body is
 * registered on the global code symbol. The expression of every return statement is stored on the
 * method's return variable, together with the naming context at that statement, so the returned
 * values can later be analysed from those expressions.
 */
using System;
using PHP.Core;
using PHP.Core.Reflection;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

/// <summary>
/// Collects functions declared in a method body and the expressions the method returns.
/// </summary>
internal sealed class MethodBodyCollector : VariableBindingVisitor
{
    public MethodBodyCollector(MethodSymbol method) : base(method)
    {
    }

    private MethodSymbol MethodSymbol { get { return (MethodSymbol)this.CurrentSymbol; } }

    private ClassSymbol Type { get { return (ClassSymbol)this.CurrentSymbol.GetParent(); } }

    /// <summary>
    /// Found through GetGlobalCodeSymbol, since this symbol's direct parent is the class.
    /// </summary>
    private GlobalCodeSymbol ModuleSymbol { get { return this.CurrentSymbol.GetGlobalCodeSymbol(); } }

    public static void Collect(MethodSymbol method, LangElement node)
    {
        node.VisitMe(new MethodBodyCollector(method));
    }

    public override void VisitMethodDecl(MethodDecl node)
    {
        base.VisitMethodDecl(node);
    }

    public override void VisitFunctionDecl(FunctionDecl node)
    {
        // Without the base visit, the nested function's own body is not walked by this collector.
        this.ModuleSymbol.AddFunction(new FunctionSymbol(node, this.ModuleSymbol));
    }

    // finds concrete types returned by a function
    public override void VisitJumpStmt(JumpStmt node)
    {
        if (node.Type == JumpStmt.Types.Return)
        {
            // The naming context is taken at the statement's start, so names in the expression
            // resolve as they would at that point in the file; the base visit then keeps walking
            // inside the statement.
            MethodSymbol.EnsureReturnVariable().RememberExpression(node.Expression, CurrentSymbol, ModuleSymbol.GetNamingContextAt(node.Position.FirstLine, node.Position.FirstColumn));
        }
        base.VisitJumpStmt(node);
    }
}
