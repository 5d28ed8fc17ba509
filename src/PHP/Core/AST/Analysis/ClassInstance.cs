/*
 * Resolves the members of a variable's class type for code completion. Each instance holds a type
 * selector: either a known ClassSymbol or a CandidateNames text of '|'-separated class names that
 * are resolved lazily against the scope and naming context where the type was written.
 * LookupMembers walks the resolved classes and gathers their members through a tracer cache.
 * LookupArrayMembers asks each class for a magic method that matches the stored call arguments.
 * Equality and hashing follow a selector print, so equal instances share a cache key and a
 * recursion-guard entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// Type of variable. It's either well known type or a dummy class type.
    /// </summary>
    [Serializable]
    internal sealed partial class ClassInstance : BaseSymbol, ClassLookup
    {
        /// <summary>
        /// Kept only when a non-empty argument list was given, and used only to pick a magic method
        /// in LookupArrayMembers.
        /// </summary>
        private List<ActualParam> callParams;
        private BaseSymbol callParamsScope;

        // either the known class or the candidate class names to be resolved
        private readonly object typeSelector;
        /// <summary>
        /// Case-insensitive identity of the selector; null exactly when the selector is null,
        /// because every constructor sets both together.
        /// </summary>
        private readonly string typeSelectorEqualityPrint;

        /// <summary>
        /// A parsename that is not a valid class name, for example "int", "mixed" or "$this",
        /// leaves the selector null, so this instance yields no members.
        /// </summary>
        public ClassInstance(BaseSymbol parent, string parsename, NamingContext context, List<ActualParam> callParams = null)
            : this(parsename, callParams, parent)
        {
            // parsename may be "$this" etc
            if (IsValidClassName(parsename))
            {
                this.typeSelector = new CandidateNames { candidateText = parsename, scopeSymbol = parent, namingContext = context };
                // The parent's hash is part of the print because the same text can resolve to
                // different classes in different scopes; "Foo" under two different parents gives
                // two unequal instances.
                this.typeSelectorEqualityPrint = parsename + "\0" + parent.GetHashCode().ToString();
            }
        }

        public ClassInstance(ClassSymbol classDefinition, List<ActualParam> callParams = null, BaseSymbol callParamsScope = null)
            : this(classDefinition.GetName(), callParams, callParamsScope)
        {
            this.typeSelector = classDefinition; // exact class is known
            // A known class is identified by name alone, so two instances built from classes named
            // "Foo" and "foo" compare equal.
            this.typeSelectorEqualityPrint = classDefinition.GetName();
        }

        /// <summary>
        /// Passes a case-insensitive name with no span, no parent and token kind -1 to the base
        /// constructor, so GetLowerName holds the lower-cased name.
        /// </summary>
        private ClassInstance(string name, List<ActualParam> callParams, BaseSymbol callParamsScope)
            : base(name, false, default(TextSpan), -1, SymbolTypes.Variable, null)
        {
            if (callParams != null && callParams.Count > 0)
            {
                this.callParams = callParams;
                this.callParamsScope = callParamsScope;
            }
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(obj, null)) return false;
            // BaseSymbol does not override Equals, so this call only catches the same reference.
            if (base.Equals(obj)) return true;
            if (obj.GetType() == typeof(ClassInstance))
            {
                var b = (ClassInstance)obj;
                // All selector-less instances are equal to each other, which matches the shared
                // hash -1 in GetHashCode.
                if (this.typeSelector == null && b.typeSelector == null) return true;
                if ((this.typeSelector == null) ^ (b.typeSelector == null)) return false;
                if (this.typeSelectorEqualityPrint != null && b.typeSelectorEqualityPrint != null)
                    return StringUtils.EqualsOrdinalIgnoreCase(this.typeSelectorEqualityPrint, b.typeSelectorEqualityPrint);
            }
            return false;
        }

        /// <summary>
        /// Overridden get hash code function.
        /// </summary>
        public override int GetHashCode()
        {
            // All instances without a selector share hash -1, which agrees with Equals treating
            // them as equal; the print is hashed ignoring case, as Equals compares it.
            if (this.typeSelectorEqualityPrint == null)
                return -1;
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.typeSelectorEqualityPrint);
        }

        /// <summary>
        /// Discovers members of object type.
        /// </summary>
        public SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> history)
        {
            // The history set compares with Equals, so a type already being expanded, directly or
            // through an equal instance, returns an empty group and stops recursion.
            if (this.typeSelector != null && history.Add(this))
            {
                // The key repeats the case-insensitive print hash, so equal instances share one
                // cached candidate list in the tracer.
                var key = "InstanceOf" + this.GetName() + this.GetHashCode().ToString();
                Func<IEnumerable<BaseSymbol>> eval = () => this.GetCandidates(tracer);
                return new SymbolGroup(tracer.GetOrCompute(key, eval), SymbolGroup.GroupKind.Local, 16);
            }
            return SymbolGroup.CreateEmpty();
        }

        private IEnumerable<BaseSymbol> GetCandidates(DebugTreeTracer tracer)
        {
            // Stays null until some class contributes members, so an unresolved selector returns
            // the shared EmptySymbols array.
            List<BaseSymbol> result = null;
            if (this.typeSelector != null)
            {
                foreach (var node in EnumerateParents(tracer, this.typeSelector))
                {
                    AddCandidates(tracer, node as ClassSymbol, node, ref result);
                }
            }

            return (IEnumerable<BaseSymbol>)result ?? BaseSymbol.EmptySymbols;
        }

        private static void AddCandidates(DebugTreeTracer tracer, ClassSymbol knowClass, object node, ref List<BaseSymbol> result)
        {
            // A proxy node stands in for a class; its proxied class supplies the members.
            if (knowClass == null && node is ClassProxySymbol)
                knowClass = ((ClassProxySymbol)node).proxiedClass;
            if (knowClass != null && knowClass.IsDefined())
            {
                var listBase = GetMemberSymbols(tracer, knowClass);
                if (listBase != null)
                {
                    if (result == null)
                        result = new List<BaseSymbol>();
                    result.AddRange(listBase);
                }
            }
        }

        internal static IEnumerable<BaseSymbol> GetMemberSymbols(DebugTreeTracer tracer, ClassSymbol knowClass)
        {
            if (knowClass == null) return null;

            // The false argument is passed on unchanged to EnumerateTraitSymbols.
            return knowClass.EnumerateTraitSymbols(tracer, false);
        }

        public BaseSymbol AddDynamicField(string name, Position position)
        {
            return null; // current object type is defined - can't provide better information about it
        }

        /// <summary>
        /// The ClassLookup members from here on keep no state for a class instance: expressions are
        /// dropped, there is no owner, and there are no array keys.
        /// </summary>
        public void RememberExpression(Expression expression, BaseSymbol scope, NamingContext context)
        {
        }

        public ClassLookup GetOwner()
        {
            return null;
        }

        public ISet<string> EnsureArrayKeys()
        {
            return null;
        }

        public bool HasArrayKeys()
        {
            return false;
        }

        public SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> passedTypes)
        {
            List<BaseSymbol> result = null;
            foreach (var node in ClassInstance.EnumerateParents(tracer, this.typeSelector))
            {
                var classSymbol = node as ClassSymbol;
                if (classSymbol != null)
                {
                    // Class nodes offer a magic method chosen from the stored call arguments and
                    // their scope; other lookup nodes contribute their own array members.
                    var magicMethod = classSymbol.FindMagicMethod(tracer, this.callParams, this.callParamsScope);
                    if (magicMethod != null)
                        (result = result ?? new List<BaseSymbol>(1)).Add(magicMethod);
                }
                else if (node is ClassLookup)
                {
                    var group = ((ClassLookup)node).LookupArrayMembers(tracer, passedTypes);
                    (result = result ?? new List<BaseSymbol>()).AddRange(group.Symbols);
                }
            }
            // A list that ends up empty also yields an empty group.
            if (result != null && result.Count > 0)
                return new SymbolGroup(result, SymbolGroup.GroupKind.Merger, 32);
            return SymbolGroup.CreateEmpty();
        }

        /// <summary>
        /// Class names separated by '|', to be resolved in the given scope.
        /// </summary>
        private sealed partial class CandidateNames : IEnumerable<BaseSymbol>
        {
            public BaseSymbol scopeSymbol;
            public string candidateText;
            public NamingContext namingContext;

            public IEnumerator<BaseSymbol> GetEnumerator()
            {
                // Plain enumeration is refused; resolution needs a tracer, so callers go through
                // EnumerateParents.
                throw new InvalidOperationException();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            internal IEnumerator<BaseSymbol> EnumerateParents(DebugTreeTracer resolutionContext)
            {
                return EnumerateCandidates(resolutionContext, candidateText, scopeSymbol, namingContext);
            }

            /// <summary>
            /// A class name resolves as written at the scope: through the aliases and the namespace
            /// of the naming context, then among the types the scope's files see.
            /// </summary>
            private static IEnumerable<BaseSymbol> ResolveCandidate(DebugTreeTracer resolutionContext, string name, BaseSymbol scope, NamingContext naming)
            {
                var qn = EditorHelpers.ResolveQualifiedName(EditorHelpers.ParseQualifiedName(name, false), naming, true);
                return CompletionVisitor.ResolveClassMembers(resolutionContext, scope, true, true, qn, null);
            }

            internal static IEnumerator<BaseSymbol> EnumerateCandidates(DebugTreeTracer resolutionContext, string candidateList, BaseSymbol scope, NamingContext naming)
            {
                int segmentStart = 0;
                while (segmentStart < candidateList.Length)
                {
                    // The search starts one past the segment start, so each segment is at least
                    // one character long. For "A|B": separator 1 gives "A", start moves to 2, no
                    // further '|' gives "B", and start 4 ends the loop.
                    int separatorIndex = candidateList.IndexOf('|', segmentStart + 1);
                    if (separatorIndex == -1)
                        separatorIndex = candidateList.Length;

                    // Resolution is lazy: each segment is resolved only when the caller iterates
                    // that far, and an empty list yields nothing.
                    foreach (var currentSymbol in ResolveCandidate(resolutionContext, candidateList.Substring(segmentStart, separatorIndex - segmentStart), scope, naming))
                        yield return currentSymbol;

                    segmentStart = separatorIndex + 1;
                }
            }
        }
    }
}
