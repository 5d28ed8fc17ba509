/*
 * Yields symbols reached from an expression symbol or from remembered expressions.
 * EnumerateParents returns a ClassSymbol as itself, routes CandidateNames through its own
 * EnumerateParents, and walks any other sequence of BaseSymbol directly.
 * EnumerateExpressionSymbols walks the linked list of remembered expressions and resolves each
 * through CompletionVisitor.FindSymbols while the context's entry guard is held.
 */
using System;
using System.Collections.Generic;

namespace PHP.Core.AST.Analysis
{
    internal sealed partial class ClassInstance : BaseSymbol, ClassLookup
    {
        #region Parent Enumeration

        internal static IEnumerable<BaseSymbol> EnumerateParents(DebugTreeTracer context, object expressionSymbol)
        {
            // Null input, and objects that are neither a ClassSymbol nor a sequence of BaseSymbol,
            // yield nothing.
            if (expressionSymbol == null) yield break;

            ClassSymbol currentSymbol = expressionSymbol as ClassSymbol;
            if (currentSymbol != null)
            {
                yield return currentSymbol;
                yield break;
            }

            IEnumerable<BaseSymbol> baseInstanceParents = expressionSymbol as IEnumerable<BaseSymbol>;
            if (baseInstanceParents == null) yield break;

            // CandidateNames is matched by exact type, so a subclass takes the plain enumerator; a
            // null enumerator ends the sequence.
            IEnumerator<BaseSymbol> enumerator = expressionSymbol.GetType() == typeof(CandidateNames) ?
                ((CandidateNames)expressionSymbol).EnumerateParents(context) : baseInstanceParents.GetEnumerator();

            if (enumerator == null) yield break;

            while (enumerator.MoveNext()) yield return enumerator.Current;
        }

        #endregion
    }

    internal partial class BaseObjectInstanceSymbol : BaseSymbol, ClassLookup
    {
        #region Expression Enumeration

        public IEnumerable<ExpressionPrint> EnumerateAllExpressions()
        {
            // Walks the list through next, starting from _rememberedExpressions.
            for (ExpressionPrint i = _rememberedExpressions; i != null; i = i.next)
                yield return i;
        }

        public IEnumerable<BaseSymbol> EnumerateExpressionSymbols(DebugTreeTracer context, bool includeAutoGlobals)
        {
            // TryEnter guards against re-entering resolution; Leave runs when the list is walked or
            // the enumeration is stopped early.
            if (!HasRememberedExpressions() || !context.TryEnter()) yield break;

            try
            {
                for (ExpressionPrint i = _rememberedExpressions; i != null; i = i.next)
                {
                    // When includeAutoGlobals is false, expressions that VariableBindingVisitor
                    // reports as auto-global variables are skipped before resolution.
                    if (!includeAutoGlobals && VariableBindingVisitor.IsAutoGlobalVariable(i.expression as VarLikeConstructUse)) continue;

                    foreach (BaseSymbol symbol in CompletionVisitor.FindSymbols(
                        context, (LangElement)i.expression, i.expressionScope, false, i.naming))
                    {
                        yield return symbol;
                    }
                }
            }
            finally
            {
                context.Leave();
            }
        }

        #endregion
    }
}
