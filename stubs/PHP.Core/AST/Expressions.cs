// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): AST of expressions.
using System;
using System.Collections.Generic;
using System.Globalization;
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    #region Variables, fields, items and calls

    public abstract class VariableUse : Expression
    {
        protected VariableUse(Position position) : base(position) { }
    }

    /// <summary>A use that can be a member of an object: IsMemberOf is the object ($a in $a->b), null when none.</summary>
    public abstract class VarLikeConstructUse : VariableUse
    {
        protected VarLikeConstructUse(Position position) : base(position) { }

        public VarLikeConstructUse IsMemberOf { get; set; }
    }

    public abstract class SimpleVarUse : VarLikeConstructUse
    {
        protected SimpleVarUse(Position position) : base(position) { }
    }

    /// <summary>$name, or the field name of $obj->name.</summary>
    public sealed class DirectVarUse : SimpleVarUse
    {
        public DirectVarUse(Position position, VariableName varName)
            : base(position)
        {
            VarName = varName;
        }

        public DirectVarUse(Position position, string name)
            : this(position, new VariableName(name))
        {
        }

        public VariableName VarName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectVarUse(this); }
    }

    /// <summary>$$expr or ${expr}, or $obj->{expr}.</summary>
    public sealed class IndirectVarUse : SimpleVarUse
    {
        public IndirectVarUse(Position position, Expression varNameEx)
            : base(position)
        {
            VarNameEx = varNameEx;
        }

        public Expression VarNameEx { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectVarUse(this); }
    }

    /// <summary>array[index]; Index is null for "$a[]".</summary>
    public sealed class ItemUse : VarLikeConstructUse
    {
        /// <param name="functionArrayDereferencing">Whether the array is a call result: f()[0].</param>
        public ItemUse(Position position, VarLikeConstructUse array, Expression index, bool functionArrayDereferencing)
            : base(position)
        {
            Array = array;
            Index = index;
            IsFunctionArrayDereferencing = functionArrayDereferencing;
        }

        public VarLikeConstructUse Array { get; }
        public Expression Index { get; }
        public bool IsFunctionArrayDereferencing { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitItemUse(this); }
    }

    /// <summary>TypeName::$field</summary>
    public abstract class StaticFieldUse : VarLikeConstructUse
    {
        protected StaticFieldUse(Position position, GenericQualifiedName typeName, Position typeNamePosition)
            : base(position)
        {
            TypeName = typeName;
            TypeNamePosition = typeNamePosition;
        }

        public GenericQualifiedName TypeName { get; }
        public Position TypeNamePosition { get; }
    }

    public sealed class DirectStFldUse : StaticFieldUse
    {
        public DirectStFldUse(Position position, GenericQualifiedName typeName, Position typeNamePosition, VariableName propertyName, Position propertyNamePosition)
            : base(position, typeName, typeNamePosition)
        {
            PropertyName = propertyName;
            PropertyNamePosition = propertyNamePosition;
        }

        public VariableName PropertyName { get; }
        public Position PropertyNamePosition { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectStFldUse(this); }
    }

    /// <summary>TypeName::$$expr</summary>
    public sealed class IndirectStFldUse : StaticFieldUse
    {
        public IndirectStFldUse(Position position, GenericQualifiedName typeName, Position typeNamePosition, Expression fieldNameExpr)
            : base(position, typeName, typeNamePosition)
        {
            FieldNameExpr = fieldNameExpr;
        }

        public Expression FieldNameExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectStFldUse(this); }
    }

    /// <summary>The arguments of a call: actual parameters and generic (type) arguments.</summary>
    public sealed class CallSignature
    {
        public CallSignature(List<ActualParam> parameters, List<TypeRef> genericParams)
        {
            Parameters = parameters;
            GenericParams = genericParams;
        }

        public List<ActualParam> Parameters { get; }
        public List<TypeRef> GenericParams { get; }
    }

    public sealed class ActualParam : LangElement
    {
        public ActualParam(Position position, Expression expression)
            : base(position)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitActualParam(this); }
    }

    public abstract class FunctionCall : VarLikeConstructUse
    {
        protected FunctionCall(Position position, List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position)
        {
            CallSignature = new CallSignature(parameters, genericParams);
        }

        public CallSignature CallSignature { get; }
    }

    /// <summary>name(args), or $obj->name(args) (IsMemberOf). FallbackQualifiedName is the global name an unqualified call in a namespace falls back to.</summary>
    public sealed class DirectFcnCall : FunctionCall
    {
        public DirectFcnCall(Position position, QualifiedName qualifiedName, QualifiedName? fallbackQualifiedName, Position qualifiedNamePosition,
            List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position, parameters, genericParams)
        {
            QualifiedName = qualifiedName;
            FallbackQualifiedName = fallbackQualifiedName;
            NamePosition = qualifiedNamePosition;
        }

        public QualifiedName QualifiedName { get; }
        public QualifiedName? FallbackQualifiedName { get; }
        public Position NamePosition { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectFcnCall(this); }
    }

    /// <summary>$f(args), or $obj->$f(args).</summary>
    public sealed class IndirectFcnCall : FunctionCall
    {
        public IndirectFcnCall(Position position, Expression nameExpr, List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position, parameters, genericParams)
        {
            NameExpr = nameExpr;
        }

        public Expression NameExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectFcnCall(this); }
    }

    /// <summary>ClassName::method(args)</summary>
    public abstract class StaticMtdCall : FunctionCall
    {
        protected StaticMtdCall(Position position, GenericQualifiedName className, Position classNamePosition, List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position, parameters, genericParams)
        {
            ClassName = className;
            ClassNamePosition = classNamePosition;
        }

        public GenericQualifiedName ClassName { get; }
        public Position ClassNamePosition { get; }
    }

    public sealed class DirectStMtdCall : StaticMtdCall
    {
        public DirectStMtdCall(Position position, GenericQualifiedName className, Position classNamePosition, Name methodName, Position methodNamePosition,
            List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position, className, classNamePosition, parameters, genericParams)
        {
            MethodName = methodName;
            MethodNamePosition = methodNamePosition;
        }

        public Name MethodName { get; }
        public Position MethodNamePosition { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectStMtdCall(this); }
    }

    /// <summary>ClassName::$method(args)</summary>
    public sealed class IndirectStMtdCall : StaticMtdCall
    {
        public IndirectStMtdCall(Position position, GenericQualifiedName className, Position classNamePosition, Expression methodNameVar,
            List<ActualParam> parameters, List<TypeRef> genericParams)
            : base(position, className, classNamePosition, parameters, genericParams)
        {
            MethodNameVar = methodNameVar;
        }

        public Expression MethodNameVar { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectStMtdCall(this); }
    }

    #endregion

    #region Types and objects

    /// <summary>A class name in an expression (new, instanceof, type hints).</summary>
    public abstract class TypeRef : LangElement
    {
        /// <summary>Separates a class name and a member name, as in __METHOD__ values.</summary>
        public const string Separator = "::";

        protected TypeRef(Position position, List<TypeRef> genericParams)
            : base(position)
        {
            GenericParams = genericParams;
        }

        public List<TypeRef> GenericParams { get; }

        /// <summary>The class name when it is written directly; null otherwise.</summary>
        public virtual QualifiedName? QualifiedName { get { return null; } }
    }

    public sealed class DirectTypeRef : TypeRef
    {
        public DirectTypeRef(Position position, QualifiedName className, List<TypeRef> genericParams)
            : base(position, genericParams)
        {
            ClassName = className;
        }

        public QualifiedName ClassName { get; }

        public override QualifiedName? QualifiedName { get { return ClassName; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectTypeRef(this); }
    }

    /// <summary>A class named by a variable: new $className.</summary>
    public sealed class IndirectTypeRef : TypeRef
    {
        public IndirectTypeRef(Position position, VariableUse classNameVar, List<TypeRef> genericParams)
            : base(position, genericParams)
        {
            ClassNameVar = classNameVar;
        }

        public VariableUse ClassNameVar { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectTypeRef(this); }
    }

    /// <summary>new ClassNameRef(args)</summary>
    public sealed class NewEx : Expression
    {
        public NewEx(Position position, TypeRef classNameRef, List<ActualParam> parameters)
            : base(position)
        {
            ClassNameRef = classNameRef;
            CallSignature = new CallSignature(parameters, new List<TypeRef>());
        }

        public TypeRef ClassNameRef { get; }
        public CallSignature CallSignature { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitNewEx(this); }
    }

    /// <summary>typeof ClassNameRef</summary>
    public sealed class TypeOfEx : Expression
    {
        public TypeOfEx(Position position, TypeRef classNameRef)
            : base(position)
        {
            ClassNameRef = classNameRef;
        }

        public TypeRef ClassNameRef { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTypeOfEx(this); }
    }

    /// <summary>function (params) use (useParams) { body }</summary>
    public sealed class LambdaFunctionExpr : Expression
    {
        public LambdaFunctionExpr(Position position, Position entireDeclarationPosition, Signature signature, List<FormalParam> useParams, List<Statement> body)
            : base(position)
        {
            EntireDeclarationPosition = entireDeclarationPosition;
            Signature = signature;
            UseParams = useParams;
            Body = body;
        }

        public Position EntireDeclarationPosition { get; }
        public Signature Signature { get; }
        public List<FormalParam> UseParams { get; }
        public List<Statement> Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLambdaFunctionExpr(this); }
    }

    #endregion

    #region Operators

    /// <summary>array(items) or [items]</summary>
    public sealed class ArrayEx : Expression
    {
        public ArrayEx(Position position, List<Item> items)
            : base(position)
        {
            Items = items;
        }

        public List<Item> Items { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitArrayEx(this); }
    }

    /// <summary>An array item: [Index =>] value; Index is null when no key is written.</summary>
    public abstract class Item : LangElement
    {
        protected Item(Position position, Expression index)
            : base(position)
        {
            Index = index;
        }

        public Expression Index { get; }
    }

    public sealed class ValueItem : Item
    {
        public ValueItem(Position position, Expression index, Expression valueExpr)
            : base(position, index)
        {
            ValueExpr = valueExpr;
        }

        public Expression ValueExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitValueItem(this); }
    }

    /// <summary>[Index =>] &amp;variable</summary>
    public sealed class RefItem : Item
    {
        public RefItem(Position position, Expression index, VariableUse refToGet)
            : base(position, index)
        {
            RefToGet = refToGet;
        }

        public VariableUse RefToGet { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitRefItem(this); }
    }

    public abstract class AssignEx : Expression
    {
        protected AssignEx(Position position, VariableUse lValue)
            : base(position)
        {
            LValue = lValue;
        }

        public VariableUse LValue { get; }
    }

    /// <summary>lvalue = rvalue, or a compound assignment (+=, .=, ...) given by Operation.</summary>
    public sealed class ValueAssignEx : AssignEx
    {
        public ValueAssignEx(Position position, Operations operation, VariableUse lValue, Expression rValue)
            : base(position, lValue)
        {
            Operation = operation;
            RValue = rValue;
        }

        public Operations Operation { get; }
        public Expression RValue { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitValueAssignEx(this); }
    }

    /// <summary>lvalue =&amp; rvalue</summary>
    public sealed class RefAssignEx : AssignEx
    {
        public RefAssignEx(Position position, VariableUse lValue, Expression rValue)
            : base(position, lValue)
        {
            RValue = rValue;
        }

        public Expression RValue { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitRefAssignEx(this); }
    }

    /// <summary>list(lvalues) = rvalue; an lvalue is null where a place is skipped, or a nested ListEx.</summary>
    public sealed class ListEx : Expression
    {
        public ListEx(Position position, List<Expression> lValues, Expression rValue)
            : base(position)
        {
            LValues = lValues;
            RValue = rValue;
        }

        public List<Expression> LValues { get; }
        public Expression RValue { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitListEx(this); }
    }

    public sealed class BinaryEx : Expression
    {
        public BinaryEx(Position position, Operations operation, Expression leftExpr, Expression rightExpr)
            : base(position)
        {
            Operation = operation;
            LeftExpr = leftExpr;
            RightExpr = rightExpr;
        }

        public Operations Operation { get; }
        public Expression LeftExpr { get; }
        public Expression RightExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBinaryEx(this); }
    }

    public sealed class UnaryEx : Expression
    {
        public UnaryEx(Position position, Operations operation, Expression expr)
            : base(position)
        {
            Operation = operation;
            Expr = expr;
        }

        public Operations Operation { get; }
        public Expression Expr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitUnaryEx(this); }
    }

    /// <summary>a . b . c, and strings with embedded variables ("a $b c").</summary>
    public sealed class ConcatEx : Expression
    {
        public ConcatEx(Position position, List<Expression> expressions)
            : base(position)
        {
            Expressions = expressions;
        }

        public List<Expression> Expressions { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConcatEx(this); }
    }

    /// <summary>cond ? trueExpr : falseExpr; TrueExpr is null for "cond ?: falseExpr".</summary>
    public sealed class ConditionalEx : Expression
    {
        public ConditionalEx(Position position, Expression condExpr, Expression trueExpr, Expression falseExpr)
            : base(position)
        {
            CondExpr = condExpr;
            TrueExpr = trueExpr;
            FalseExpr = falseExpr;
        }

        public Expression CondExpr { get; }
        public Expression TrueExpr { get; }
        public Expression FalseExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConditionalEx(this); }
    }

    /// <summary>++$a, $a++, --$a, $a--</summary>
    public sealed class IncDecEx : Expression
    {
        public IncDecEx(Position position, bool inc, bool post, VariableUse variable)
            : base(position)
        {
            Inc = inc;
            Post = post;
            Variable = variable;
        }

        public bool Inc { get; }
        public bool Post { get; }
        public VariableUse Variable { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIncDecEx(this); }
    }

    /// <summary>isset(varList)</summary>
    public sealed class IssetEx : Expression
    {
        public IssetEx(Position position, List<VariableUse> varList)
            : base(position)
        {
            VarList = varList;
        }

        public List<VariableUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIssetEx(this); }
    }

    /// <summary>eval(code)</summary>
    public sealed class EvalEx : Expression
    {
        public EvalEx(Position position, Expression code)
            : base(position)
        {
            Code = code;
        }

        public Expression Code { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEvalEx(this); }
    }

    public enum InclusionTypes { Include, IncludeOnce, Require, RequireOnce }

    /// <summary>include/include_once/require/require_once target</summary>
    public sealed class IncludingEx : Expression
    {
        public IncludingEx(Position position, InclusionTypes inclusionType, Expression target)
            : base(position)
        {
            InclusionType = inclusionType;
            Target = target;
        }

        public InclusionTypes InclusionType { get; }
        public Expression Target { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIncludingEx(this); }
    }

    /// <summary>yield [key =>] value; both are null for a bare "yield".</summary>
    public sealed class YieldEx : Expression
    {
        public YieldEx(Position position, Expression keyExpr, Expression valueExpr)
            : base(position)
        {
            KeyExpr = keyExpr;
            ValueExpr = valueExpr;
        }

        public Expression KeyExpr { get; }
        public Expression ValueExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitYieldEx(this); }
    }

    #endregion

    #region Constants and literals

    /// <summary>A use of a global constant (true, false and null included); FallbackName is the global name an unqualified use in a namespace falls back to.</summary>
    public sealed class GlobalConstUse : Expression
    {
        public GlobalConstUse(Position position, QualifiedName name, QualifiedName? fallbackName)
            : base(position)
        {
            Name = name;
            FallbackName = fallbackName;
        }

        public QualifiedName Name { get; }
        public QualifiedName? FallbackName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstUse(this); }
    }

    public abstract class Literal : Expression
    {
        protected Literal(Position position, object value)
            : base(position)
        {
            Value = value;
        }

        public object Value { get; }

        /// <summary>Makes the literal of a CLR value (int, long, double, string, byte[], bool); null gives the NULL constant.</summary>
        public static Expression Create(Position position, object value, AccessType access)
        {
            if (value == null) return new GlobalConstUse(position, new QualifiedName(new Name(GlobalConstant.Null.FullName)), null);
            if (value is int) return new IntLiteral(position, (int)value);
            if (value is long) return new LongIntLiteral(position, (long)value);
            if (value is double) return new DoubleLiteral(position, (double)value);
            if (value is bool) return new BoolLiteral(position, (bool)value);
            if (value is byte[]) return new BinaryStringLiteral(position, (byte[])value);
            return new StringLiteral(position, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    public sealed class IntLiteral : Literal
    {
        public IntLiteral(Position position, int value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIntLiteral(this); }
    }

    public sealed class LongIntLiteral : Literal
    {
        public LongIntLiteral(Position position, long value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLongIntLiteral(this); }
    }

    public sealed class DoubleLiteral : Literal
    {
        public DoubleLiteral(Position position, double value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDoubleLiteral(this); }
    }

    public sealed class BoolLiteral : Literal
    {
        public BoolLiteral(Position position, bool value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBoolLiteral(this); }
    }

    /// <summary>A string literal, its escapes already resolved.</summary>
    public sealed class StringLiteral : Literal
    {
        public StringLiteral(Position position, string value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStringLiteral(this); }
    }

    /// <summary>A string literal holding bytes that are no text (b"..." or invalid escapes).</summary>
    public sealed class BinaryStringLiteral : Literal
    {
        public BinaryStringLiteral(Position position, byte[] value) : base(position, value) { }
        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBinaryStringLiteral(this); }
    }

    #endregion
}
