// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): AST of statements.
using System.Collections.Generic;
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    /// <summary>{ statements }</summary>
    public sealed class BlockStmt : Statement
    {
        public BlockStmt(Position position, List<Statement> statements)
            : base(position)
        {
            Statements = statements;
        }

        public List<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBlockStmt(this); }
    }

    /// <summary>echo a, b; — also inline HTML outside the PHP tags (IsHtmlCode, one string literal).</summary>
    public sealed class EchoStmt : Statement
    {
        public EchoStmt(Position position, List<Expression> parameters, bool isHtmlCode)
            : base(position)
        {
            Parameters = parameters;
            IsHtmlCode = isHtmlCode;
        }

        public List<Expression> Parameters { get; }
        public bool IsHtmlCode { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEchoStmt(this); }
    }

    public sealed class ExpressionStmt : Statement
    {
        public ExpressionStmt(Position position, Expression expression)
            : base(position)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitExpressionStmt(this); }
    }

    /// <summary>return/break/continue [expression];</summary>
    public sealed class JumpStmt : Statement
    {
        public enum Types { Return, Break, Continue }

        public JumpStmt(Position position, Types type, Expression expression)
            : base(position)
        {
            Type = type;
            Expression = expression;
        }

        public Types Type { get; }
        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitJumpStmt(this); }
    }

    /// <summary>global $a, $$b;</summary>
    public sealed class GlobalStmt : Statement
    {
        public GlobalStmt(Position position, List<SimpleVarUse> varList)
            : base(position)
        {
            VarList = varList;
        }

        public List<SimpleVarUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalStmt(this); }
    }

    /// <summary>if/elseif/else: one conditional statement per branch, in source order.</summary>
    public sealed class IfStmt : Statement
    {
        public IfStmt(Position position, List<ConditionalStmt> conditions)
            : base(position)
        {
            Conditions = conditions;
        }

        public List<ConditionalStmt> Conditions { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIfStmt(this); }
    }

    /// <summary>A branch of an if: Position is where its keyword (if, elseif, else) starts; Condition is null for else.</summary>
    public sealed class ConditionalStmt : AstNode
    {
        public ConditionalStmt(ShortPosition position, Expression condition, Statement statement)
        {
            Position = position;
            Condition = condition;
            Statement = statement;
        }

        public ShortPosition Position { get; }
        public Expression Condition { get; }
        public Statement Statement { get; }
    }

    /// <summary>while (cond) body; or do body while (cond);</summary>
    public sealed class WhileStmt : Statement
    {
        public enum Type { While, Do }

        public WhileStmt(Position position, Type loopType, Expression condExpr, Statement body)
            : base(position)
        {
            LoopType = loopType;
            CondExpr = condExpr;
            Body = body;
        }

        public Type LoopType { get; }
        public Expression CondExpr { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitWhileStmt(this); }
    }

    /// <summary>for (init; cond; action) body</summary>
    public sealed class ForStmt : Statement
    {
        public ForStmt(Position position, List<Expression> initExList, List<Expression> condExList, List<Expression> actionExList, Statement body)
            : base(position)
        {
            InitExList = initExList;
            CondExList = condExList;
            ActionExList = actionExList;
            Body = body;
        }

        public List<Expression> InitExList { get; }
        public List<Expression> CondExList { get; }
        public List<Expression> ActionExList { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitForStmt(this); }
    }

    /// <summary>foreach (enumeree as [key =>] value) body</summary>
    public sealed class ForeachStmt : Statement
    {
        /// <param name="keyVariable">Null when no key is written.</param>
        public ForeachStmt(Position position, Expression enumeree, ForeachVar keyVariable, ForeachVar valueVariable, Statement body)
            : base(position)
        {
            Enumeree = enumeree;
            KeyVariable = keyVariable;
            ValueVariable = valueVariable;
            Body = body;
        }

        public Expression Enumeree { get; }
        public ForeachVar KeyVariable { get; }
        public ForeachVar ValueVariable { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitForeachStmt(this); }
    }

    /// <summary>The key or value variable of a foreach; Alias for "&amp;$v".</summary>
    public sealed class ForeachVar : AstNode
    {
        public ForeachVar(VariableUse variable, bool alias)
        {
            Variable = variable;
            Alias = alias;
        }

        public VariableUse Variable { get; }
        public bool Alias { get; }
    }

    /// <summary>switch (value) { items }</summary>
    public sealed class SwitchStmt : Statement
    {
        public SwitchStmt(Position position, Expression switchValue, List<SwitchItem> switchItems)
            : base(position)
        {
            SwitchValue = switchValue;
            SwitchItems = switchItems;
        }

        public Expression SwitchValue { get; }
        public List<SwitchItem> SwitchItems { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitSwitchStmt(this); }
    }

    public abstract class SwitchItem : LangElement
    {
        protected SwitchItem(Position position, List<Statement> statements)
            : base(position)
        {
            Statements = statements;
        }

        public List<Statement> Statements { get; }
    }

    /// <summary>case value: statements</summary>
    public sealed class CaseItem : SwitchItem
    {
        public CaseItem(Position position, Expression caseVal, List<Statement> statements)
            : base(position, statements)
        {
            CaseVal = caseVal;
        }

        public Expression CaseVal { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitCaseItem(this); }
    }

    /// <summary>default: statements</summary>
    public sealed class DefaultItem : SwitchItem
    {
        public DefaultItem(Position position, List<Statement> statements)
            : base(position, statements)
        {
        }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDefaultItem(this); }
    }

    /// <summary>try { statements } catches [finally { ... }]</summary>
    public sealed class TryStmt : Statement
    {
        /// <param name="finallyItem">Null when there is no finally block.</param>
        public TryStmt(Position position, List<Statement> statements, List<CatchItem> catches, FinallyItem finallyItem)
            : base(position)
        {
            Statements = statements;
            Catches = catches;
            FinallyItem = finallyItem;
        }

        public List<Statement> Statements { get; }
        public List<CatchItem> Catches { get; }
        public FinallyItem FinallyItem { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTryStmt(this); }
    }

    /// <summary>catch (ClassName $variable) { statements }</summary>
    public sealed class CatchItem : LangElement
    {
        public CatchItem(Position position, GenericQualifiedName className, DirectVarUse variable, List<Statement> statements)
            : base(position)
        {
            ClassName = className;
            Variable = variable;
            Statements = statements;
        }

        public GenericQualifiedName ClassName { get; }
        public DirectVarUse Variable { get; }
        public List<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitCatchItem(this); }
    }

    /// <summary>finally { statements }</summary>
    public sealed class FinallyItem : LangElement
    {
        public FinallyItem(Position position, List<Statement> statements)
            : base(position)
        {
            Statements = statements;
        }

        public List<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFinallyItem(this); }
    }
}
