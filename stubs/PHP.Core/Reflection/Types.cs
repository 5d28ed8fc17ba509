// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): descriptions of CLR and PHP types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PHP.Core.AST;

namespace PHP.Core.Reflection
{
    /// <summary>A type with its declared members (inherited ones are on <see cref="Base"/>).</summary>
    public abstract class DTypeDesc : DMemberDesc
    {
        private static readonly Dictionary<Type, DTypeDesc> clrTypes = new Dictionary<Type, DTypeDesc>();

        protected DTypeDesc(PhpMemberAttributes memberAttributes, DTypeDesc baseDesc, Type realType)
            : base(memberAttributes)
        {
            Base = baseDesc;
            RealType = realType;
        }

        /// <summary>The description of a CLR type, one per type.</summary>
        public static DTypeDesc Create(Type type)
        {
            lock (clrTypes)
            {
                DTypeDesc desc;
                if (!clrTypes.TryGetValue(type, out desc))
                    clrTypes.Add(type, desc = new ClrTypeDesc(type));
                return desc;
            }
        }

        public DTypeDesc Base { get; }
        /// <summary>The CLR type; null for a type declared in PHP code.</summary>
        public Type RealType { get; }
        public bool IsInterface => (MemberAttributes & PhpMemberAttributes.Interface) != 0;
        public bool IsTrait => (MemberAttributes & PhpMemberAttributes.Trait) != 0;
        public Dictionary<VariableName, DPropertyDesc> Properties { get; } = new Dictionary<VariableName, DPropertyDesc>();
        public Dictionary<Name, DRoutineDesc> Methods { get; } = new Dictionary<Name, DRoutineDesc>();
        public Dictionary<VariableName, DConstantDesc> Constants { get; } = new Dictionary<VariableName, DConstantDesc>();

        /// <summary>The PHP name, e.g. A\B\C.</summary>
        public abstract string MakeFullName();
    }

    /// <summary>
    /// A CLR type read through reflection: literal fields are constants, other fields and the properties without
    /// index parameters are properties, methods other than accessors and operators are grouped by name, and the
    /// instance constructors form <see cref="Constructor"/>.
    /// </summary>
    public sealed class ClrTypeDesc : DTypeDesc
    {
        internal ClrTypeDesc(Type type)
            : base(Attributes(type), type.BaseType != null ? Create(type.BaseType) : null, type)
        {
            const BindingFlags declared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (FieldInfo f in type.GetFields(declared))
            {
                if (f.IsSpecialName) continue;
                var a = Visibility(f.IsPublic, f.IsFamily || f.IsFamilyOrAssembly) | (f.IsStatic ? PhpMemberAttributes.Static : 0);
                if (f.IsLiteral)
                    Constants[new VariableName(f.Name)] = new DConstantDesc(f.GetRawConstantValue(), a);
                else
                    Properties[new VariableName(f.Name)] = new DPropertyDesc(new ClrField(f), a);
            }
            foreach (PropertyInfo p in type.GetProperties(declared))
            {
                if (p.GetIndexParameters().Length == 0)
                    Properties[new VariableName(p.Name)] = new DPropertyDesc(new ClrProperty(p),
                        ClrMethod.Combine(p.GetAccessors(true).Select(ClrMethod.Attributes)) & (PhpMemberAttributes.VisibilityMask | PhpMemberAttributes.Static));
            }
            foreach (var g in type.GetMethods(declared).Where(m => !m.IsSpecialName).GroupBy(m => new Name(m.Name)))
                Methods[g.Key] = ClrMethod.CreateDesc(type, g.Key.Value, g);
            Constructor = ClrMethod.CreateDesc(type, DObject.SpecialMethodNames.Construct.Value,
                type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        }

        /// <summary>The instance constructors; without any (an interface, a static class) no overload is public or protected.</summary>
        public DRoutineDesc Constructor { get; }

        public override string MakeFullName() { return PhpName(RealType); }

        /// <summary>A generic type goes by its name without the count of its type parameters ("List`1" is "List").</summary>
        internal static string PhpName(Type type)
        {
            return System.Text.RegularExpressions.Regex.Replace((type.IsGenericType ? type.GetGenericTypeDefinition() : type).FullName, "`[0-9]+", "").Replace('.', QualifiedName.Separator);
        }

        private static PhpMemberAttributes Attributes(Type type)
        {
            var a = Visibility(type.IsPublic || type.IsNestedPublic, type.IsNestedFamily || type.IsNestedFamORAssem);
            if (type.IsInterface) return a | PhpMemberAttributes.Interface;
            if (type.IsAbstract) a |= PhpMemberAttributes.Abstract;
            if (type.IsSealed) a |= PhpMemberAttributes.Final;
            return a;
        }
    }

    /// <summary>A type declared in PHP code.</summary>
    public sealed class PhpType : DMember
    {
        public PhpType(TypeDecl declaration)
        {
            FullName = declaration.QualifiedName.ToString();
            TypeDesc = new PhpTypeDesc(this, declaration.AttributeFlags);
        }

        public override string FullName { get; }
        public PhpTypeDesc TypeDesc { get; }
    }

    /// <summary>The description of a PHP type; its kind and modifiers come from the declaration, its members stay in the AST.</summary>
    public sealed class PhpTypeDesc : DTypeDesc
    {
        internal PhpTypeDesc(PhpType type, PhpMemberAttributes memberAttributes)
            : base(memberAttributes, null, null)
        {
            Type = type;
        }

        public PhpType Type { get; }

        public override string MakeFullName() { return Type.FullName; }
    }
}
