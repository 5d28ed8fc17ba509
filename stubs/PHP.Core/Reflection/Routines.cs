// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): routines of CLR types, PHP libraries and compiled PHP code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PHP.Core.Reflection;

namespace PHP.Core
{
    /// <summary>The run-time context of a script; compiled PHP routines take it as their first, hidden parameter.</summary>
    public sealed class ScriptContext
    {
    }

    /// <summary>A PHP reference (&amp;); a routine returning one returns by reference.</summary>
    public sealed class PhpReference
    {
    }

    /// <summary>The methods (or constructors) of one name of a CLR type.</summary>
    public sealed class ClrMethod : DMember
    {
        public ClrMethod(string fullName, IEnumerable<MethodBase> overloads)
        {
            FullName = fullName;
            Overloads = overloads.Select(m => new Overload(m)).ToList();
        }

        public override string FullName { get; }
        public List<Overload> Overloads { get; }

        public sealed class Overload
        {
            public Overload(MethodBase method)
            {
                Method = method;
                Parameters = method.GetParameters();
                MandatoryParamCount = MandatoryCount(Parameters, 0);
            }

            public MethodBase Method { get; }
            public ParameterInfo[] Parameters { get; }
            public int ParamCount => Parameters.Length;
            public int MandatoryParamCount { get; }
        }

        /// <summary>The parameters from <paramref name="first"/> up to the last one that is neither optional nor a params array.</summary>
        internal static int MandatoryCount(ParameterInfo[] ps, int first)
        {
            int count = 0;
            for (int i = first; i < ps.Length; i++)
                if (!ps[i].IsOptional && !ps[i].IsDefined(typeof(ParamArrayAttribute), false))
                    count = i - first + 1;
            return count;
        }

        /// <summary>The routine of the overloads: visible as its most visible overload, static/final/abstract when all are.</summary>
        internal static DRoutineDesc CreateDesc(Type declaringType, string name, IEnumerable<MethodBase> overloads)
        {
            var method = new ClrMethod(ClrTypeDesc.PhpName(declaringType) + "::" + name, overloads);
            return new DRoutineDesc(method, Combine(method.Overloads.Select(o => Attributes(o.Method))));
        }

        internal static PhpMemberAttributes Attributes(MethodBase m)
        {
            var a = DMemberDesc.Visibility(m.IsPublic, m.IsFamily || m.IsFamilyOrAssembly);
            if (m.IsStatic) a |= PhpMemberAttributes.Static;
            if (m.IsAbstract) a |= PhpMemberAttributes.Abstract;
            else if (!m.IsVirtual || m.IsFinal) a |= PhpMemberAttributes.Final;
            return a;
        }

        internal static PhpMemberAttributes Combine(IEnumerable<PhpMemberAttributes> all)
        {
            PhpMemberAttributes flags = ~PhpMemberAttributes.VisibilityMask, visibility = PhpMemberAttributes.Private;
            bool any = false;
            foreach (var a in all)
            {
                any = true;
                flags &= a;
                var v = a & PhpMemberAttributes.VisibilityMask;
                if (v == PhpMemberAttributes.Public || v == PhpMemberAttributes.Protected && visibility == PhpMemberAttributes.Private)
                    visibility = v;
            }
            return any ? flags & ~PhpMemberAttributes.VisibilityMask | visibility : PhpMemberAttributes.Private;
        }
    }

    /// <summary>A function of a PHP class library: the static CLR methods implementing its overloads.</summary>
    public sealed class PhpLibraryFunction : DMember
    {
        public PhpLibraryFunction(string fullName, IEnumerable<MethodInfo> overloads)
        {
            FullName = fullName;
            Overloads = overloads.Select(m => new Overload(m)).ToList();
        }

        public override string FullName { get; }
        public List<Overload> Overloads { get; }

        public sealed class Overload
        {
            /// <summary>Leading <see cref="ScriptContext"/> parameters are hidden from PHP code; ParamCount counts the others.</summary>
            public Overload(MethodInfo method)
            {
                Method = method;
                RealParameters = method.GetParameters();
                int hidden = 0;
                while (hidden < RealParameters.Length && RealParameters[hidden].ParameterType == typeof(ScriptContext))
                    hidden++;
                ParamCount = RealParameters.Length - hidden;
                AliasReturn = method.ReturnType == typeof(PhpReference);
            }

            public MethodInfo Method { get; }
            public ParameterInfo[] RealParameters { get; }
            public int ParamCount { get; }
            public bool AliasReturn { get; }
        }
    }

    public sealed class PhpRoutineSignature
    {
        public PhpRoutineSignature(bool aliasReturn, int mandatoryParamCount)
        {
            AliasReturn = aliasReturn;
            MandatoryParamCount = mandatoryParamCount;
        }

        public bool AliasReturn { get; }
        public int MandatoryParamCount { get; }
    }

    /// <summary>A compiled PHP function; ArgFullInfo is its CLR method, whose first parameter is the <see cref="ScriptContext"/>.</summary>
    public sealed class PhpRoutine : DMember
    {
        public PhpRoutine(string fullName, MethodInfo argFullInfo)
        {
            FullName = fullName;
            ArgFullInfo = argFullInfo;
            Signature = new PhpRoutineSignature(argFullInfo.ReturnType == typeof(PhpReference), ClrMethod.MandatoryCount(argFullInfo.GetParameters(), 1));
        }

        public override string FullName { get; }
        public MethodInfo ArgFullInfo { get; }
        public PhpRoutineSignature Signature { get; }
    }

    /// <summary>A method of a compiled PHP class; ArgFullInfo is its CLR method.</summary>
    public sealed class PhpMethod : DMember
    {
        public PhpMethod(string fullName, MethodInfo argFullInfo)
        {
            FullName = fullName;
            ArgFullInfo = argFullInfo;
        }

        public override string FullName { get; }
        public MethodInfo ArgFullInfo { get; }
    }
}

namespace PHP.Core.Emit
{
    /// <summary>Types of the run-time that compiled code refers to.</summary>
    public static class Types
    {
        public static readonly Type[] ScriptContext = { typeof(global::PHP.Core.ScriptContext) };
    }
}
