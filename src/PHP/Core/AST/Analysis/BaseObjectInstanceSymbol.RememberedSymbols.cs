using System;
using System.Collections.Generic;

namespace PHP.Core.AST.Analysis
{
	internal partial class BaseObjectInstanceSymbol : BaseSymbol, ISymbolOwner
	{
		/// <summary>
		/// The fields added to the object dynamically.
		/// </summary>
		public IEnumerable<BaseSymbol> OwnedSymbols { get { return (IEnumerable<BaseSymbol>)_dynamicMembers ?? EmptySymbols; } }

		public IEnumerable<BaseSymbol> GetRememberedSymbols(DebugTreeTracer resolver, bool includeVariables)
		{
			// Nothing is yielded, and Leave is not called, unless both checks pass first.
			if (!HasRememberedExpressions() || !resolver.TryEnter())
			{
				yield break;
			}

			try
			{
				// The head is read once, so expressions added during enumeration are not visited.
				for (var remembered = _rememberedExpressions; remembered != null; remembered = remembered.next)
				{
					// With includeVariables false, variable-like expressions are left out.
					if (!includeVariables && VariableBindingVisitor.IsAutoGlobalVariable((object)remembered.expression as VarLikeConstructUse))
					{
						continue;
					}
					foreach (BaseSymbol symbol in CompletionVisitor.FindSymbols(resolver, (LangElement)remembered.expression, remembered.expressionScope, false, remembered.naming))
					{
						yield return symbol;
					}
				}
			}
			finally
			{
				// This runs when the caller enumerates to the end or stops early.
				resolver.Leave();
			}
		}
	}
}
