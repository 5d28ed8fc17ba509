/*
 * Provides variable symbols that do not come from assignments: one declared through a PHPDoc tag
 * whose type hint drives member and owner lookups, one that only wraps a given class lookup, and a
 * shared empty placeholder. In the documented variable, LookupMembers, GetOwner and
 * LookupArrayMembers all go through ResolveTypeHint. ResolveTypeHint resolves the hint lazily,
 * keeps the result and fills arrayAccessObject from its owner. All three classes ignore assigned
 * expressions, so assignments never add to what they resolve to.
 */
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.Core.AST.Analysis;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// PHPDoc defined parameter.
    /// </summary>
    [System.Serializable]
    internal sealed class DocumentedVariableSymbol : VariableSymbol
    {
        /// <summary>
        /// PHPDoc type text as given by the tag. It is null when the doc block had no tag, and then
        /// every lookup below returns an empty group or null.
        /// </summary>
        string/*!*/phpDocTypeHint;
        ClassLookup resolvedTypeInstanceVariable = null;
        string summaryText;

        /// <summary>
        /// Type name specified with PHPDoc (or alias).
        /// </summary>
        public DocumentedVariableSymbol(string/*!*/ name, string typeHint, string/*!*/ summaryText,
            Position position, BaseSymbol parent)
            : base(name, position, parent)
        {
            // Built from a doc block, so the symbol counts as a declaration even though no
            // assignment produced it.
            isDeclarationSymbol = true;
            this.summaryText = summaryText;
            this.phpDocTypeHint = typeHint;

            // Only a variable whose name equals VariableName.ThisVariableName and whose parent is
            // global code is marked with SetSameFileOnly(true); no other name or parent kind is
            // marked.
            if (name == VariableName.ThisVariableName.Value && parent is GlobalCodeSymbol)
                this.SetSameFileOnly(true);
        }

        /// <summary>
        /// Type name specified with PHPDoc (or alias).
        /// </summary>
        /// <exception cref="NullReferenceException">One of parameters is <B>null</B>.</exception>
        public DocumentedVariableSymbol(string name, PHPDocBlock docBlock, PHPDocBlock.TypeVarDescTag tag,
            BaseSymbol parent)
            : this(name,
                tag != null ? tag.TypeNames : null,
                string.IsNullOrEmpty(docBlock.Summary) && tag != null ? tag.Description : docBlock.Summary,
                docBlock.Position,
                parent)
        {
        }

        /// <summary>
        /// Resolves phpDocTypeHint once and keeps the result. A null result is not remembered, so
        /// each later call tries again. On success arrayAccessObject becomes the owner of the
        /// resolved lookup.
        /// </summary>
        ClassLookup ResolveTypeHint()
        {
            if (resolvedTypeInstanceVariable == null)
            {
                resolvedTypeInstanceVariable = ResolveVariable(phpDocTypeHint, false);

                if (resolvedTypeInstanceVariable != null)
                    arrayAccessObject = resolvedTypeInstanceVariable.GetOwner();
            }
            return resolvedTypeInstanceVariable;
        }

        #region ToDocumentationString

        public override string GetDisplayName()
        {
            // Falls back to the base display name only when there is no summary text.
            return string.IsNullOrEmpty(summaryText) ? base.GetDisplayName() : summaryText;
        }

        public override string GetDocumentationString()
        {
            // Joins the base display name and the summary with ': '. For example, a base name 'x'
            // and summary 'Counter' give 'x: Counter'; without a summary only the name is shown.
            return string.IsNullOrEmpty(summaryText) ?
                base.GetDisplayName() :
                base.GetDisplayName() + ": " +
                summaryText;
        }

        #endregion

        #region Voting

        /// <summary>
        /// Assigned values are ignored; the type comes only from the PHPDoc hint.
        /// </summary>
        public override void RememberExpression(Expression initialValue, BaseSymbol context, NamingContext namingContext)
        {
        }

        /// <summary>
        /// Adds this symbol to callStack before resolving, so a hint that leads back here ends the
        /// recursion with an empty group. The returned group keeps the target's symbols and kind
        /// but carries the fixed value 32 instead of the target's own.
        /// </summary>
        public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> callStack)
        {
            // type hint has the highest priority

            if (!string.IsNullOrEmpty(phpDocTypeHint) && callStack.Add(this))
            {
                var x = ResolveTypeHint();
                if (x != null)
                {
                    var target = x.LookupMembers(tracer, callStack);
                    return new SymbolGroup(target.Symbols, target.Kind, 32);
                }
            }

            return SymbolGroup.CreateEmpty();
        }

        public override ClassLookup GetOwner()
        {
            if (!string.IsNullOrEmpty(phpDocTypeHint))
            {
                var typeHint = ResolveTypeHint();
                if (typeHint != null) return typeHint.GetOwner();
            }
            return null;
        }

        /// <summary>
        /// The elements of an array type (Foo[]) are known once the hint is resolved.
        /// </summary>
        public override SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> callStack)
        {
            // Resolution runs only to fill arrayAccessObject before delegating to the base lookup;
            // its return value is not needed here.
            if (!string.IsNullOrEmpty(phpDocTypeHint))
                ResolveTypeHint();
            return base.LookupArrayMembers(tracer, callStack);
        }
        #endregion
    }

    /// <summary>
    /// Nameless variable without position or parent whose only content is the class lookup given to
    /// the constructor, which GetOwner returns; member lookups give an empty group.
    /// </summary>
    [System.Serializable]
    internal sealed class DummyArrayAccessVariable : VariableSymbol
    {
        public DummyArrayAccessVariable(ClassLookup arrayValue)
            : base(string.Empty, Position.Invalid, null)
        {
            this.arrayAccessObject = arrayValue;
        }

        #region Voting

        public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> callStack)
        {
            return SymbolGroup.CreateEmpty();
        }

        public override void RememberExpression(Expression initialValue, BaseSymbol context, NamingContext namingContext)
        {
        }

        public override ClassLookup GetOwner()
        {
            return arrayAccessObject;
        }
        #endregion
    }

    /// <summary>
    /// Shared placeholder reached through Singleton. Every lookup returns an empty group, the owner
    /// is null, and assignments are ignored.
    /// </summary>
    [System.Serializable]
    internal sealed class DummyVariableSymbol: VariableSymbol
    {
        private DummyVariableSymbol()
            : base(string.Empty, Position.Invalid, null)
        {
        }

        internal static readonly DummyVariableSymbol Singleton = new DummyVariableSymbol();

        #region Voting

        public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> callStack)
        {
            return SymbolGroup.CreateEmpty();
        }

        public override void RememberExpression(Expression initialValue, BaseSymbol context, NamingContext namingContext)
        {
        }

        public override ClassLookup GetOwner()
        {
            return null;
        }

        public override SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> callStack)
        {
            return SymbolGroup.CreateEmpty();
        }
        #endregion
    }
}
