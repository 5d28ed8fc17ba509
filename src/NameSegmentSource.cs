/*
 * Turns a name's segments into namespace symbols, one per non-empty segment, in order. A null
 * array yields nothing.
 */
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST.Analysis;

internal sealed partial class NameSegmentSource
{
	public static IEnumerable<BaseSymbol> GetSegmentSymbols(string[] segments)
	{
		if (segments == null)
		{
			yield break;
		}
		foreach (string segment in segments)
		{
			// Null and empty segments are skipped, so {"A", "", "B"} yields symbols for A and B
			// only.
			if (!string.IsNullOrEmpty(segment))
			{
				yield return GetNamespaceSymbol(segment);
			}
		}
	}

	/// <summary>
	/// The namespace symbol of a name segment.
	/// </summary>
	private static BaseSymbol GetNamespaceSymbol(string segment)
	{
		return new BaseSymbol(segment, true, default(Microsoft.VisualStudio.TextManager.Interop.TextSpan), 90, BaseSymbol.SymbolTypes.Namespace, null);
	}
}
