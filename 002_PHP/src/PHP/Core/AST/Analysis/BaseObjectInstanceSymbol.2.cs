using System;
using System.Collections.Generic;

namespace PHP.Core.AST.Analysis
{
	internal partial class BaseObjectInstanceSymbol : BaseSymbol, ISymbolOwner
	{
		public IEnumerable<BaseSymbol> GetRememberedSymbols(SymbolResolver resolver, bool includeVariables)
		{
			// Nothing is yielded, and bca is not called, unless both checks pass first.
			if (!bfw() || !resolver.bbz())
			{
				yield break;
			}

			var expressions = _rememberedExpressions;
			// The count is read once, so expressions added during enumeration are not visited.
			int count = expressions.Count;
			for (int i = 0; i < count; i++)
			{
				var remembered = expressions[i];
				// With includeVariables false, variable-like expressions are left out.
				if (!includeVariables && VariableUseHelper.kj((object)remembered.expression as VarLikeConstructUse))
				{
					continue;
				}
				foreach (BaseSymbol symbol in SymbolCompletionVisitor.nh(resolver, (LangElement)remembered.expression, remembered.expressionScope, false, remembered.naming))
				{
					yield return symbol;
				}
			}

			// This runs only when the caller enumerates to the end; stopping early skips it.
			resolver.bca();
		}
	}
}
