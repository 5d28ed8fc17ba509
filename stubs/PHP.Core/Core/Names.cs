// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): names of PHP entities.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.Core
{
    /// <summary>A simple (unqualified) name; compared ignoring case, as PHP does for classes and functions.</summary>
    public struct Name : IEquatable<Name>
    {
        public static readonly Name[] EmptyNames = new Name[0];
        public static readonly Name SelfClassName = new Name("self");
        public static readonly Name ParentClassName = new Name("parent");
        public static readonly Name StaticClassName = new Name("static");

        private readonly string value;

        public Name(string value)
        {
            this.value = value;
        }

        public string Value { get { return value ?? string.Empty; } }

        public string LowercaseValue { get { return Value.ToLowerInvariant(); } }

        public bool Equals(Name other) { return string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase); }
        public override bool Equals(object obj) { return obj is Name && Equals((Name)obj); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(Value); }
        public static bool operator ==(Name a, Name b) { return a.Equals(b); }
        public static bool operator !=(Name a, Name b) { return !a.Equals(b); }
        public override string ToString() { return Value; }
    }

    /// <summary>
    /// A name with its namespace segments, e.g. A\B\c has namespaces A, B and name c. A namespace itself
    /// is a qualified name with an empty name. Equality ignores case and the leading backslash.
    /// </summary>
    public struct QualifiedName : IEquatable<QualifiedName>
    {
        public const char Separator = '\\';

        private readonly Name name;
        private readonly Name[] namespaces;
        private readonly bool isFullyQualifiedName;

        public QualifiedName(Name name)
            : this(name, Name.EmptyNames, false)
        {
        }

        public QualifiedName(Name name, Name[] namespaces, bool fullyQualified)
        {
            this.name = name;
            this.namespaces = namespaces ?? Name.EmptyNames;
            this.isFullyQualifiedName = fullyQualified;
        }

        /// <summary>Parses "A\B\c" or "\A\B\c"; a leading backslash makes the name fully qualified.</summary>
        internal static QualifiedName Parse(string text)
        {
            text = text ?? string.Empty;
            bool full = text.Length > 0 && text[0] == Separator;
            string[] parts = (full ? text.Substring(1) : text).Split(Separator);
            Name[] ns = parts.Take(parts.Length - 1).Select(p => new Name(p)).ToArray();
            return new QualifiedName(new Name(parts[parts.Length - 1]), ns, full);
        }

        public Name Name { get { return name; } }

        public Name[] Namespaces { get { return namespaces ?? Name.EmptyNames; } }

        public bool IsFullyQualifiedName { get { return isFullyQualifiedName; } }

        public bool IsSimpleName { get { return Namespaces.Length == 0; } }

        public bool IsSelfClassName { get { return IsSimpleName && name == Name.SelfClassName; } }

        public bool IsParentClassName { get { return IsSimpleName && name == Name.ParentClassName; } }

        public bool IsStaticClassName { get { return IsSimpleName && name == Name.StaticClassName; } }

        public bool IsReservedClassName { get { return IsSelfClassName || IsParentClassName || IsStaticClassName; } }

        /// <summary>The namespace part in PHP syntax, e.g. "A\B"; empty for a name in the global namespace.</summary>
        public string NamespacePhpName { get { return string.Join(Separator.ToString(), Namespaces.Select(n => n.Value)); } }

        public bool Equals(QualifiedName other)
        {
            return name == other.name && Namespaces.SequenceEqual(other.Namespaces);
        }

        public override bool Equals(object obj) { return obj is QualifiedName && Equals((QualifiedName)obj); }

        public override int GetHashCode()
        {
            int hash = name.GetHashCode();
            foreach (Name n in Namespaces)
                hash = hash * 31 + n.GetHashCode();
            return hash;
        }

        public static bool operator ==(QualifiedName a, QualifiedName b) { return a.Equals(b); }
        public static bool operator !=(QualifiedName a, QualifiedName b) { return !a.Equals(b); }

        /// <summary>"A\B\c" without a leading backslash; a namespace name ends with the separator.</summary>
        public override string ToString()
        {
            return IsSimpleName ? name.Value : NamespacePhpName + Separator + name.Value;
        }
    }

    /// <summary>A qualified name in a type position: as written (class name of a static access, catch ...), fully qualified in a declaration's heading.</summary>
    public struct GenericQualifiedName
    {
        private readonly QualifiedName qualifiedName;

        public GenericQualifiedName(QualifiedName qualifiedName)
        {
            this.qualifiedName = qualifiedName;
        }

        public QualifiedName QualifiedName { get { return qualifiedName; } }

        public override string ToString() { return qualifiedName.ToString(); }
    }

    /// <summary>A variable name without the leading '$'; compared case-sensitively.</summary>
    public struct VariableName : IEquatable<VariableName>
    {
        public static readonly VariableName ThisVariableName = new VariableName("this");

        private static readonly HashSet<string> autoGlobals = new HashSet<string>
        {
            "GLOBALS", "_SERVER", "_GET", "_POST", "_FILES", "_COOKIE", "_SESSION", "_REQUEST", "_ENV"
        };

        private readonly string value;

        public VariableName(string value)
        {
            this.value = value;
        }

        public string Value { get { return value ?? string.Empty; } }

        public bool IsThisVariableName { get { return Value == ThisVariableName.Value; } }

        public bool IsAutoGlobal { get { return autoGlobals.Contains(Value); } }

        public bool Equals(VariableName other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is VariableName && Equals((VariableName)obj); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value; }
    }

    /// <summary>The current namespace and the aliases (use statements) in force at a point of the code.</summary>
    public sealed class NamingContext
    {
        /// <summary>Null in the global namespace.</summary>
        public readonly QualifiedName? CurrentNamespace;

        /// <summary>Alias name to aliased name; null while there is no alias.</summary>
        public Dictionary<string, QualifiedName> Aliases { get; private set; }

        public NamingContext(string currentNamespace, int aliasCount)
        {
            if (!string.IsNullOrEmpty(currentNamespace))
            {
                QualifiedName ns = QualifiedName.Parse(currentNamespace + QualifiedName.Separator);
                CurrentNamespace = new QualifiedName(ns.Name, ns.Namespaces, true);
            }
            if (aliasCount > 0)
                Aliases = new Dictionary<string, QualifiedName>(aliasCount, StringComparer.OrdinalIgnoreCase);
        }

        public void AddAlias(string alias, string qualifiedName)
        {
            if (Aliases == null)
                Aliases = new Dictionary<string, QualifiedName>(StringComparer.OrdinalIgnoreCase);
            QualifiedName name = QualifiedName.Parse(qualifiedName);
            Aliases[alias] = new QualifiedName(name.Name, name.Namespaces, true);
        }
    }
}
