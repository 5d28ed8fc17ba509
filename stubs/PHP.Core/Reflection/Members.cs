// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): library members as PHP sees them.
using System;
using System.Reflection;
using PHP.Core.Reflection;

namespace PHP.Core.Reflection
{
    /// <summary>A PHP-visible entity (type, routine, field, constant).</summary>
    public abstract class DMember
    {
        public abstract string FullName { get; }
    }

    /// <summary>The visibility and modifiers of a member.</summary>
    public abstract class DMemberDesc
    {
        protected DMemberDesc(PhpMemberAttributes memberAttributes)
        {
            MemberAttributes = memberAttributes;
        }

        public PhpMemberAttributes MemberAttributes { get; }
        public bool IsPublic => (MemberAttributes & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Public;
        public bool IsProtected => (MemberAttributes & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Protected;
        public bool IsStatic => (MemberAttributes & PhpMemberAttributes.Static) != 0;
        public bool IsFinal => (MemberAttributes & PhpMemberAttributes.Final) != 0;

        internal static PhpMemberAttributes Visibility(bool isPublic, bool isFamily)
        {
            return isPublic ? PhpMemberAttributes.Public : isFamily ? PhpMemberAttributes.Protected : PhpMemberAttributes.Private;
        }
    }

    /// <summary>A field or property; Member is a <see cref="ClrField"/>, <see cref="ClrProperty"/> or <see cref="PhpField"/>.</summary>
    public sealed class DPropertyDesc : DMemberDesc
    {
        public DPropertyDesc(DMember member, PhpMemberAttributes memberAttributes)
            : base(memberAttributes)
        {
            Member = member;
        }

        public DMember Member { get; }
        public ClrField ClrField => Member as ClrField;
        public ClrProperty ClrProperty => Member as ClrProperty;
    }

    /// <summary>A class constant; the value is converted to the PHP type of the literal (int, long, double, string, bool).</summary>
    public sealed class DConstantDesc : DMemberDesc
    {
        public DConstantDesc(object value, PhpMemberAttributes memberAttributes)
            : base(memberAttributes)
        {
            switch (Type.GetTypeCode(value?.GetType()))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
                    LiteralValue = Convert.ToInt32(value); break;
                case TypeCode.UInt32: case TypeCode.Int64:
                    LiteralValue = Convert.ToInt64(value); break;
                case TypeCode.UInt64:
                    LiteralValue = unchecked((long)(ulong)value); break;
                case TypeCode.Single: case TypeCode.Decimal:
                    LiteralValue = Convert.ToDouble(value); break;
                case TypeCode.Char:
                    LiteralValue = value.ToString(); break;
                default:
                    LiteralValue = value; break;
            }
        }

        public object LiteralValue { get; }
    }

    public sealed class ClrField : DMember
    {
        public ClrField(FieldInfo fieldInfo)
        {
            FieldInfo = fieldInfo;
        }

        public FieldInfo FieldInfo { get; }
        public override string FullName => ClrTypeDesc.PhpName(FieldInfo.DeclaringType) + "::" + FieldInfo.Name;
    }

    public sealed class ClrProperty : DMember
    {
        public ClrProperty(PropertyInfo realProperty)
        {
            RealProperty = realProperty;
        }

        public PropertyInfo RealProperty { get; }
        public override string FullName => ClrTypeDesc.PhpName(RealProperty.DeclaringType) + "::" + RealProperty.Name;
    }

    /// <summary>A field declared in PHP code.</summary>
    public sealed class PhpField : DMember
    {
        public PhpField(string fullName)
        {
            FullName = fullName;
        }

        public override string FullName { get; }
    }

    /// <summary>The base of PHP objects.</summary>
    public abstract class DObject
    {
        public static class SpecialMethodNames
        {
            public static readonly Name Construct = new Name(PHP.AST.Statements.CONSTRUCTOR_FUNCTION);
        }
    }
}

namespace PHP.Core
{
    /// <summary>A function or method; Member is a <see cref="ClrMethod"/>, <see cref="PhpLibraryFunction"/>, <see cref="PhpRoutine"/> or <see cref="PhpMethod"/>.</summary>
    public sealed class DRoutineDesc : DMemberDesc
    {
        public DRoutineDesc(DMember member, PhpMemberAttributes memberAttributes)
            : base(memberAttributes)
        {
            Member = member;
        }

        public DMember Member { get; }
        public ClrMethod ClrMethod => Member as ClrMethod;
        public PhpLibraryFunction PhpLibraryFunction => Member as PhpLibraryFunction;
        public PhpRoutine PhpRoutine => Member as PhpRoutine;
        public PhpMethod PhpMethod => Member as PhpMethod;
    }
}
