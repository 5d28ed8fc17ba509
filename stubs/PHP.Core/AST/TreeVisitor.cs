// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): the AST walker.
using System.Collections.Generic;

namespace PHP.Core.AST
{
    /// <summary>
    /// Walks an AST. <see cref="VisitElement"/> dispatches through <see cref="LangElement.VisitMe"/> to the
    /// VisitX method of the node; each VisitX visits the children of its node in source order, so an
    /// override that calls the base method keeps the walk going below the node.
    /// </summary>
    public partial class TreeVisitor
    {
        /// <summary>Visits the element; null is skipped.</summary>
        public virtual void VisitElement(LangElement element)
        {
            if (element != null)
                element.VisitMe(this);
        }

        private void VisitAll<T>(IEnumerable<T> elements) where T : LangElement
        {
            if (elements != null)
            {
                foreach (T element in elements)
                    VisitElement(element);
            }
        }

        #region Declarations

        public virtual void VisitGlobalCode(GlobalCode x)
        {
            VisitAll(x.Statements);
        }

        public virtual void VisitNamespaceDecl(NamespaceDecl x)
        {
            VisitAll(x.Statements);
        }

        public virtual void VisitTypeDecl(TypeDecl x)
        {
            VisitAll(x.Members);
        }

        public virtual void VisitMethodDecl(MethodDecl x)
        {
            VisitAll(x.Signature.FormalParams);
            VisitAll(x.Body);
        }

        public virtual void VisitFunctionDecl(FunctionDecl x)
        {
            VisitAll(x.Signature.FormalParams);
            VisitAll(x.Body);
        }

        public virtual void VisitFormalParam(FormalParam x)
        {
            VisitElement(x.TypeHint);
            VisitElement(x.InitValue);
        }

        public virtual void VisitFieldDeclList(FieldDeclList x)
        {
            VisitAll(x.Fields);
        }

        public virtual void VisitFieldDecl(FieldDecl x)
        {
            VisitElement(x.Initializer);
        }

        public virtual void VisitConstDeclList(ConstDeclList x)
        {
            VisitAll(x.Constants);
        }

        public virtual void VisitGlobalConstDeclList(GlobalConstDeclList x)
        {
            VisitAll(x.Constants);
        }

        public virtual void VisitConstantDecl(ConstantDecl x)
        {
            VisitElement(x.Initializer);
        }

        public virtual void VisitClassConstantDecl(ClassConstantDecl x)
        {
            VisitConstantDecl(x);
        }

        public virtual void VisitGlobalConstantDecl(GlobalConstantDecl x)
        {
            VisitConstantDecl(x);
        }

        public virtual void VisitTraitsUse(TraitsUse x)
        {
            VisitAll(x.TraitAdaptationList);
        }

        public virtual void VisitTraitAdaptationPrecedence(TraitsUse.TraitAdaptationPrecedence x)
        {
        }

        public virtual void VisitTraitAdaptationAlias(TraitsUse.TraitAdaptationAlias x)
        {
        }

        #endregion

        #region Statements

        public virtual void VisitBlockStmt(BlockStmt x)
        {
            VisitAll(x.Statements);
        }

        public virtual void VisitEchoStmt(EchoStmt x)
        {
            VisitAll(x.Parameters);
        }

        public virtual void VisitExpressionStmt(ExpressionStmt x)
        {
            VisitElement(x.Expression);
        }

        public virtual void VisitJumpStmt(JumpStmt x)
        {
            VisitElement(x.Expression);
        }

        public virtual void VisitGlobalStmt(GlobalStmt x)
        {
            VisitAll(x.VarList);
        }

        public virtual void VisitIfStmt(IfStmt x)
        {
            foreach (ConditionalStmt condition in x.Conditions)
            {
                VisitElement(condition.Condition);
                VisitElement(condition.Statement);
            }
        }

        public virtual void VisitWhileStmt(WhileStmt x)
        {
            if (x.LoopType == WhileStmt.Type.Do)
            {
                VisitElement(x.Body);
                VisitElement(x.CondExpr);
            }
            else
            {
                VisitElement(x.CondExpr);
                VisitElement(x.Body);
            }
        }

        public virtual void VisitForStmt(ForStmt x)
        {
            VisitAll(x.InitExList);
            VisitAll(x.CondExList);
            VisitAll(x.ActionExList);
            VisitElement(x.Body);
        }

        public virtual void VisitForeachStmt(ForeachStmt x)
        {
            VisitElement(x.Enumeree);
            if (x.KeyVariable != null)
                VisitElement(x.KeyVariable.Variable);
            if (x.ValueVariable != null)
                VisitElement(x.ValueVariable.Variable);
            VisitElement(x.Body);
        }

        public virtual void VisitSwitchStmt(SwitchStmt x)
        {
            VisitElement(x.SwitchValue);
            VisitAll(x.SwitchItems);
        }

        /// <summary>The statements of a case or default item; reached from VisitCaseItem and VisitDefaultItem.</summary>
        public virtual void VisitSwitchItem(SwitchItem x)
        {
            VisitAll(x.Statements);
        }

        public virtual void VisitCaseItem(CaseItem x)
        {
            VisitElement(x.CaseVal);
            VisitSwitchItem(x);
        }

        public virtual void VisitDefaultItem(DefaultItem x)
        {
            VisitSwitchItem(x);
        }

        public virtual void VisitTryStmt(TryStmt x)
        {
            VisitAll(x.Statements);
            VisitAll(x.Catches);
            VisitElement(x.FinallyItem);
        }

        public virtual void VisitCatchItem(CatchItem x)
        {
            VisitElement(x.Variable);
            VisitAll(x.Statements);
        }

        public virtual void VisitFinallyItem(FinallyItem x)
        {
            VisitAll(x.Statements);
        }

        #endregion

        #region Variables, fields, items and calls

        public virtual void VisitDirectVarUse(DirectVarUse x)
        {
            VisitElement(x.IsMemberOf);
        }

        public virtual void VisitIndirectVarUse(IndirectVarUse x)
        {
            VisitElement(x.IsMemberOf);
            VisitElement(x.VarNameEx);
        }

        public virtual void VisitItemUse(ItemUse x)
        {
            VisitElement(x.IsMemberOf);
            VisitElement(x.Array);
            VisitElement(x.Index);
        }

        public virtual void VisitDirectStFldUse(DirectStFldUse x)
        {
            VisitElement(x.IsMemberOf);
        }

        public virtual void VisitIndirectStFldUse(IndirectStFldUse x)
        {
            VisitElement(x.IsMemberOf);
            VisitElement(x.FieldNameExpr);
        }

        /// <summary>Every kind of call comes here: the object, the name expression of an indirect call, the arguments.</summary>
        public virtual void VisitFunctionCall(FunctionCall x)
        {
            VisitElement(x.IsMemberOf);
            if (x is IndirectFcnCall)
                VisitElement(((IndirectFcnCall)x).NameExpr);
            else if (x is IndirectStMtdCall)
                VisitElement(((IndirectStMtdCall)x).MethodNameVar);
            VisitAll(x.CallSignature.Parameters);
            VisitAll(x.CallSignature.GenericParams);
        }

        public virtual void VisitDirectFcnCall(DirectFcnCall x)
        {
            VisitFunctionCall(x);
        }

        public virtual void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            VisitFunctionCall(x);
        }

        public virtual void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            VisitFunctionCall(x);
        }

        public virtual void VisitIndirectStMtdCall(IndirectStMtdCall x)
        {
            VisitFunctionCall(x);
        }

        public virtual void VisitActualParam(ActualParam x)
        {
            VisitElement(x.Expression);
        }

        #endregion

        #region Types and objects

        public virtual void VisitDirectTypeRef(DirectTypeRef x)
        {
            VisitAll(x.GenericParams);
        }

        public virtual void VisitIndirectTypeRef(IndirectTypeRef x)
        {
            VisitElement(x.ClassNameVar);
            VisitAll(x.GenericParams);
        }

        public virtual void VisitNewEx(NewEx x)
        {
            VisitElement(x.ClassNameRef);
            VisitAll(x.CallSignature.Parameters);
        }

        public virtual void VisitTypeOfEx(TypeOfEx x)
        {
            VisitElement(x.ClassNameRef);
        }

        public virtual void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            VisitAll(x.Signature.FormalParams);
            VisitAll(x.UseParams);
            VisitAll(x.Body);
        }

        #endregion

        #region Operators

        public virtual void VisitArrayEx(ArrayEx x)
        {
            VisitAll(x.Items);
        }

        public virtual void VisitValueItem(ValueItem x)
        {
            VisitElement(x.Index);
            VisitElement(x.ValueExpr);
        }

        public virtual void VisitRefItem(RefItem x)
        {
            VisitElement(x.Index);
            VisitElement(x.RefToGet);
        }

        /// <summary>The assigned variable; reached from VisitValueAssignEx and VisitRefAssignEx before the value.</summary>
        public virtual void VisitAssignEx(AssignEx x)
        {
            VisitElement(x.LValue);
        }

        public virtual void VisitValueAssignEx(ValueAssignEx x)
        {
            VisitAssignEx(x);
            VisitElement(x.RValue);
        }

        public virtual void VisitRefAssignEx(RefAssignEx x)
        {
            VisitAssignEx(x);
            VisitElement(x.RValue);
        }

        public virtual void VisitListEx(ListEx x)
        {
            VisitAll(x.LValues);
            VisitElement(x.RValue);
        }

        public virtual void VisitBinaryEx(BinaryEx x)
        {
            VisitElement(x.LeftExpr);
            VisitElement(x.RightExpr);
        }

        public virtual void VisitUnaryEx(UnaryEx x)
        {
            VisitElement(x.Expr);
        }

        public virtual void VisitConcatEx(ConcatEx x)
        {
            VisitAll(x.Expressions);
        }

        public virtual void VisitConditionalEx(ConditionalEx x)
        {
            VisitElement(x.CondExpr);
            VisitElement(x.TrueExpr);
            VisitElement(x.FalseExpr);
        }

        public virtual void VisitIncDecEx(IncDecEx x)
        {
            VisitElement(x.Variable);
        }

        public virtual void VisitIssetEx(IssetEx x)
        {
            VisitAll(x.VarList);
        }

        public virtual void VisitEvalEx(EvalEx x)
        {
            VisitElement(x.Code);
        }

        public virtual void VisitIncludingEx(IncludingEx x)
        {
            VisitElement(x.Target);
        }

        public virtual void VisitYieldEx(YieldEx x)
        {
            VisitElement(x.KeyExpr);
            VisitElement(x.ValueExpr);
        }

        #endregion

        #region Constants and literals

        public virtual void VisitGlobalConstUse(GlobalConstUse x) { }
        public virtual void VisitIntLiteral(IntLiteral x) { }
        public virtual void VisitLongIntLiteral(LongIntLiteral x) { }
        public virtual void VisitDoubleLiteral(DoubleLiteral x) { }
        public virtual void VisitBoolLiteral(BoolLiteral x) { }
        public virtual void VisitStringLiteral(StringLiteral x) { }
        public virtual void VisitBinaryStringLiteral(BinaryStringLiteral x) { }

        #endregion
    }
}
