/*
 * Walks one function's declaration on behalf of its function symbol. The function itself is walked
 * into. Functions and classes declared inside it are registered on the module symbol without
 * walking their bodies. Each return statement's expression is stored on the function's return
 * variable, together with the naming context at that point.
 */
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

/// <summary>
/// Collects functions and classes declared inside a function body and the expressions it returns.
/// </summary>
internal sealed class NestedFunctionCollector : VariableBindingVisitor
{
    /// <summary>
    /// The declaration the walk starts from; VisitFunctionDecl compares against it so the function
    /// being collected is walked rather than registered again as a nested function.
    /// </summary>
    private readonly LangElement rootElement;

    public NestedFunctionCollector(FunctionSymbol function, LangElement node) : base(function)
    {
        rootElement = node;
    }

    private FunctionSymbol FunctionSymbol { get { return (FunctionSymbol)this.CurrentSymbol; } }

    private GlobalCodeSymbol ModuleSymbol { get { return (GlobalCodeSymbol)this.CurrentSymbol.GetParent(); } }

    public static void Collect(FunctionSymbol function, LangElement node)
    {
        node.VisitMe(new NestedFunctionCollector(function, node));
    }

    public override void VisitFunctionDecl(FunctionDecl node)
    {
        if (node == rootElement)
        {
            base.VisitFunctionDecl(node);
            return;
        }

        // Any other function declaration met in the body is only registered, not walked.
        this.ModuleSymbol.AddFunction(new FunctionSymbol(node, this.ModuleSymbol));
    }

    public override void VisitTypeDecl(TypeDecl node)
    {
        // Class members are not walked; the class symbol is built from the declaration alone.
        this.ModuleSymbol.GetClasses().Add(new ClassSymbol(node, this.ModuleSymbol));
    }

    // finds concrete types returned by a function
    public override void VisitJumpStmt(JumpStmt node)
    {
        if (node.Type == JumpStmt.Types.Return)
        {
            // As in method bodies, the expression is remembered with the naming context at the
            // return statement's start, and the walk then continues into the statement.
            FunctionSymbol.EnsureReturnVariable().RememberExpression(node.Expression, CurrentSymbol, ModuleSymbol.GetNamingContextAt(node.Position.FirstLine, node.Position.FirstColumn));
        }
        base.VisitJumpStmt(node);
    }
}
