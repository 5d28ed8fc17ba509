// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): small helpers, PHP names and flags.
using System;
using System.Collections.Generic;

namespace PHP.Core
{
    public static class ArrayUtils
    {
        public static readonly string[] EmptyStrings = new string[0];

        public static T[] Concat<T>(T[] first, T[] second)
        {
            T[] result = new T[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }
    }

    public static class ListUtils
    {
        public static int IndexOf<T>(IList<T> list, T item, IEqualityComparer<T> comparer)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (comparer.Equals(list[i], item))
                    return i;
            }
            return -1;
        }
    }

    public static class StringUtils
    {
        public static bool EqualsOrdinalIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Fixed PHP spellings.</summary>
    public static class Strings
    {
        public const string VariableNamePrefix = "$";
        public const string ClassSpecialKeyword = "__CLASS__";
        public const string FileSpecialKeyword = "__FILE__";
        public const string LineSpecialKeyword = "__LINE__";
    }

    /// <summary>Names of the methods through which PHP iterates objects.</summary>
    public static class SpecialMethods
    {
        public const string CurrentName = "current";
        public const string GetCurrentName = "getCurrent";
    }

    /// <summary>A predefined global constant.</summary>
    public partial class GlobalConstant
    {
        public static readonly GlobalConstant True = new GlobalConstant("TRUE");
        public static readonly GlobalConstant False = new GlobalConstant("FALSE");
        public static readonly GlobalConstant Null = new GlobalConstant("NULL");

        public GlobalConstant(string fullName)
        {
            FullName = fullName;
        }

        public override string FullName { get; }
    }

    [Flags]
    public enum PhpMemberAttributes
    {
        None = 0,
        Public = 0,
        Private = 1,
        Protected = 2,
        VisibilityMask = Private | Protected,
        Static = 4,
        Abstract = 8,
        Final = 16,
        Interface = 32,
        Trait = 64
    }

    /// <summary>Language options of a compilation; Php5 is the default set.</summary>
    [Flags]
    public enum LanguageFeatures
    {
        None = 0,
        ShortOpenTags = 1,
        AspTags = 2,
        V5Keywords = 4,
        UnicodeSemantics = 8,
        ClrSemantics = 16,
        Linq = 32,
        TypeKeywords = 64,
        V6Keywords = 128,
        Php5 = ShortOpenTags | V5Keywords
    }
}

namespace PHP.Core.Localizations
{
    public static class Strings
    {
        public const string inclusion_in_pure_unit = "Inclusion expressions are not allowed in a pure compilation unit.";
    }
}

namespace PHP.AST
{
    /// <summary>Names of the PHP magic methods.</summary>
    public static class Statements
    {
        public const string CONSTRUCTOR_FUNCTION = "__construct";
        public const string DESTRUCTOR_FUNCTION = "__destruct";
        public const string CALL_FUNCTION = "__call";
        public const string CALLSTATIC_FUNCTION = "__callStatic";
        public const string GET_FUNCTION = "__get";
        public const string SET_FUNCTION = "__set";
        public const string CLONE_FUNCTION = "__clone";
    }
}
