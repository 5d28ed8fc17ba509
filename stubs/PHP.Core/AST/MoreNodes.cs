// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): AST of the constructs the other files have no node for.
using System.Collections.Generic;
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    /// <summary>TypeName::NAME, a class constant (also TypeName::class).</summary>
    public sealed class ClassConstUse : Expression
    {
        public ClassConstUse(Position position, GenericQualifiedName typeName, Position typeNamePosition, Name name, Position namePosition)
            : base(position)
        {
            TypeName = typeName;
            TypeNamePosition = typeNamePosition;
            Name = name;
            NamePosition = namePosition;
        }

        public GenericQualifiedName TypeName { get; }
        public Position TypeNamePosition { get; }
        public Name Name { get; }
        public Position NamePosition { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitClassConstUse(this); }
    }

    /// <summary>__CLASS__, __TRAIT__, __FUNCTION__, __METHOD__, __LINE__, __FILE__, __DIR__ or __NAMESPACE__.</summary>
    public sealed class PseudoConstUse : Expression
    {
        public enum Types { Class, Trait, Function, Method, Line, File, Dir, Namespace }

        public PseudoConstUse(Position position, Types type)
            : base(position)
        {
            Type = type;
        }

        public Types Type { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitPseudoConstUse(this); }
    }

    /// <summary>expression instanceof ClassNameRef</summary>
    public sealed class InstanceOfEx : Expression
    {
        public InstanceOfEx(Position position, Expression expression, TypeRef classNameRef)
            : base(position)
        {
            Expression = expression;
            ClassNameRef = classNameRef;
        }

        public Expression Expression { get; }
        public TypeRef ClassNameRef { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitInstanceOfEx(this); }
    }

    /// <summary>empty(expression)</summary>
    public sealed class EmptyEx : Expression
    {
        public EmptyEx(Position position, Expression expression)
            : base(position)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEmptyEx(this); }
    }

    /// <summary>exit [(result)] or die [(result)]; ResultExpr is null when none is written.</summary>
    public sealed class ExitEx : Expression
    {
        public ExitEx(Position position, Expression resultExpr)
            : base(position)
        {
            ResultExpr = resultExpr;
        }

        public Expression ResultExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitExitEx(this); }
    }

    /// <summary>`command`, the command a string literal or a <see cref="ConcatEx"/>.</summary>
    public sealed class ShellEx : Expression
    {
        public ShellEx(Position position, Expression command)
            : base(position)
        {
            Command = command;
        }

        public Expression Command { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitShellEx(this); }
    }

    /// <summary>An expression that is no variable used as an object or array: (new A)->b, [1, 2][0], list() in foreach.</summary>
    public sealed class ExpressionUse : VarLikeConstructUse
    {
        public ExpressionUse(Position position, Expression expression)
            : base(position)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitExpressionUse(this); }
    }

    /// <summary>static $a = init, $b;</summary>
    public sealed class StaticStmt : Statement
    {
        public StaticStmt(Position position, List<StaticVarDecl> stVarList)
            : base(position)
        {
            StVarList = stVarList;
        }

        public List<StaticVarDecl> StVarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStaticStmt(this); }
    }

    /// <summary>A variable of a static statement; Initializer is null when none is written.</summary>
    public sealed class StaticVarDecl : LangElement
    {
        public StaticVarDecl(Position position, VariableName variable, Expression initializer)
            : base(position)
        {
            Variable = variable;
            Initializer = initializer;
        }

        public VariableName Variable { get; }
        public Expression Initializer { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStaticVarDecl(this); }
    }

    /// <summary>unset($a, $b[1]);</summary>
    public sealed class UnsetStmt : Statement
    {
        public UnsetStmt(Position position, List<VariableUse> varList)
            : base(position)
        {
            VarList = varList;
        }

        public List<VariableUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitUnsetStmt(this); }
    }

    /// <summary>throw expression;</summary>
    public sealed class ThrowStmt : Statement
    {
        public ThrowStmt(Position position, Expression expression)
            : base(position)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitThrowStmt(this); }
    }

    /// <summary>declare(directives) statement; Statement is null for "declare(...);".</summary>
    public sealed class DeclareStmt : Statement
    {
        public DeclareStmt(Position position, Statement statement)
            : base(position)
        {
            Statement = statement;
        }

        public Statement Statement { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDeclareStmt(this); }
    }

    /// <summary>goto label;</summary>
    public sealed class GotoStmt : Statement
    {
        public GotoStmt(Position position, string labelName)
            : base(position)
        {
            LabelName = labelName;
        }

        public string LabelName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGotoStmt(this); }
    }

    /// <summary>label:</summary>
    public sealed class LabelStmt : Statement
    {
        public LabelStmt(Position position, string name)
            : base(position)
        {
            Name = name;
        }

        public string Name { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLabelStmt(this); }
    }

    public partial class TreeVisitor
    {
        public virtual void VisitClassConstUse(ClassConstUse x) { }
        public virtual void VisitPseudoConstUse(PseudoConstUse x) { }
        public virtual void VisitGotoStmt(GotoStmt x) { }
        public virtual void VisitLabelStmt(LabelStmt x) { }

        public virtual void VisitInstanceOfEx(InstanceOfEx x)
        {
            VisitElement(x.Expression);
            VisitElement(x.ClassNameRef);
        }

        public virtual void VisitEmptyEx(EmptyEx x) { VisitElement(x.Expression); }
        public virtual void VisitExitEx(ExitEx x) { VisitElement(x.ResultExpr); }
        public virtual void VisitShellEx(ShellEx x) { VisitElement(x.Command); }
        public virtual void VisitExpressionUse(ExpressionUse x) { VisitElement(x.Expression); }
        public virtual void VisitStaticStmt(StaticStmt x) { VisitAll(x.StVarList); }
        public virtual void VisitStaticVarDecl(StaticVarDecl x) { VisitElement(x.Initializer); }
        public virtual void VisitUnsetStmt(UnsetStmt x) { VisitAll(x.VarList); }
        public virtual void VisitThrowStmt(ThrowStmt x) { VisitElement(x.Expression); }
        public virtual void VisitDeclareStmt(DeclareStmt x) { VisitElement(x.Statement); }
    }
}
