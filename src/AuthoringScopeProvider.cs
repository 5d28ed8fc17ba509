/*
 * Picks which symbols of an owner apply to an AST element: either every owned symbol, or only
 * those named like a plain variable use, compared without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

internal abstract partial class AuthoringScopeProvider : AuthoringScope
{
	private static IEnumerable<BaseSymbol> FilterSymbols(ISymbolOwner owner, LangElement element, bool listAll)
	{
		if (owner == null)
		{
			yield break;
		}

		string name = null;
		// Name filtering applies only when listAll is false and the element is a DirectVarUse that
		// is not a member access. A null or empty variable name then yields nothing.
		if (!listAll && element is DirectVarUse && ((DirectVarUse)element).IsMemberOf == null)
		{
			name = ((DirectVarUse)element).VarName.Value;
			if (string.IsNullOrEmpty(name))
			{
				yield break;
			}
		}

		foreach (BaseSymbol symbol in owner.OwnedSymbols)
		{
			if (name != null)
			{
				if (symbol.GetName().Equals(name, StringComparison.OrdinalIgnoreCase))
				{
					yield return symbol;
				}
			}
			else
			{
				yield return symbol;
			}
		}
	}
}
