// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): AST base classes, interfaces and enums.
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    public abstract class AstNode
    {
    }

    /// <summary>A node with a source position that a <see cref="TreeVisitor"/> can visit.</summary>
    public abstract class LangElement : AstNode
    {
        protected LangElement(Position position)
        {
            Position = position;
        }

        public Position Position { get; protected set; }

        /// <summary>Calls the visitor's Visit method for this kind of node.</summary>
        public virtual void VisitMe(TreeVisitor visitor)
        {
        }
    }

    public abstract class Statement : LangElement
    {
        protected Statement(Position position) : base(position) { }
    }

    public abstract class Expression : LangElement
    {
        protected Expression(Position position) : base(position) { }
    }

    /// <summary>A node that may carry the doc comment written before it.</summary>
    public interface IHasPhpDoc
    {
        PHPDocBlock PHPDoc { get; }
    }

    /// <summary>A global declaration (function, class, constant) a compilation unit registers by name.</summary>
    public interface IDeclaree
    {
        QualifiedName QualifiedName { get; }
        Declaration Declaration { get; }
        VersionInfo Version { get; set; }
    }

    /// <summary>The declaration of a global entity; conditional when it is declared inside a block or function.</summary>
    public partial class Declaration
    {
        public Declaration(bool isConditional)
        {
            IsConditional = isConditional;
        }

        public bool IsConditional { get; }
    }

    /// <summary>The index of one version of a conditionally declared entity and the next version.</summary>
    public sealed class VersionInfo
    {
        public VersionInfo(int index, Declaration next)
        {
            Index = index;
            Next = next;
        }

        public int Index { get; }
        public Declaration Next { get; }
    }

    public enum AccessType { None, Read, Write, ReadAndWrite, ReadRef, WriteRef }

    /// <summary>Editor image indexes of members: a kind starts a group of six, the offset in the group is the access.</summary>
    public enum ClassMemberInfo
    {
        Public = 0, Protected = 3, Private = 4,
        Class = 0, Constant = 6, Field = 42, Function = 72, Variable = 138
    }

    /// <summary>Operators of <see cref="BinaryEx"/>, <see cref="UnaryEx"/> and <see cref="ValueAssignEx"/>.</summary>
    public enum Operations
    {
        // binary
        And, Or, Xor, BitAnd, BitOr, BitXor, Equal, NotEqual, Identical, NotIdentical,
        LessThan, GreaterThan, LessThanOrEqual, GreaterThanOrEqual, ShiftLeft, ShiftRight,
        Add, Sub, Mul, Div, Mod, Pow, Concat, InstanceOf,
        // unary
        Plus, Minus, LogicNegation, BitNegation, AtSign, Print, Clone,
        IntCast, DoubleCast, StringCast, BoolCast, ArrayCast, ObjectCast, UnsetCast,
        // assignment
        AssignValue, AssignAdd, AssignSub, AssignMul, AssignDiv, AssignMod, AssignPow, AssignAppend,
        AssignAnd, AssignOr, AssignXor, AssignShiftLeft, AssignShiftRight
    }
}
