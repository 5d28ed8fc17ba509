using System.Collections.Generic;
using PHP.Core.AST.Analysis;

/// <summary>
/// Empty is a shared singleton that is never modified: adding to it returns a new set, while other
/// sets change in place, so callers must keep the returned set.
/// </summary>
internal sealed class SymbolSet : IEnumerable<BaseSymbol>
{
	public static readonly SymbolSet Empty = new SymbolSet();

	private SymbolSet() { }

	private List<SymbolGroup> consistentCandidates;

	public bool IsEmpty() { return object.ReferenceEquals(this, Empty); }

	public int FirstRank()
	{
		if (consistentCandidates == null) return 0;
		return consistentCandidates[0].Rank;
	}

	/// <summary>
	/// Keeps only groups comparing equal to the first: an equal one is appended, a higher one
	/// replaces all, and lower or invalid ones are dropped.
	/// </summary>
	public SymbolSet KeepBest(SymbolGroup candidate)
	{
		if (candidate.Kind == SymbolGroup.GroupKind.Invalid) return this;
		if (consistentCandidates == null)
		{
			return new SymbolSet() { consistentCandidates = new List<SymbolGroup> { candidate } };
		}

		int comparison = candidate.CompareTo(consistentCandidates[0]);
		if (comparison == 0)
		{
			consistentCandidates.Add(candidate);
		}
		else if (comparison > 0)
		{
			consistentCandidates.Clear();
			consistentCandidates.Add(candidate);
		}
		return this;
	}

	public SymbolSet Append(SymbolGroup candidate)
	{
		if (candidate.Kind == SymbolGroup.GroupKind.Invalid) return this;
		if (consistentCandidates == null)
		{
			return new SymbolSet() { consistentCandidates = new List<SymbolGroup> { candidate } };
		}

		// Ignores rank, so the first group need not stay the best.
		consistentCandidates.Add(candidate);
		return this;
	}

	public SymbolSet Include(SymbolGroup candidate, bool forceAdd)
	{
		if (forceAdd) return Append(candidate);
		return KeepBest(candidate);
	}

	#region IEnumerable Members

	public IEnumerator<BaseSymbol> GetEnumerator()
	{
		if (consistentCandidates != null && consistentCandidates.Count > 0)
		{
			var alreadyDone = new HashSet<IEnumerable<BaseSymbol>>();

			foreach (SymbolGroup candidate in consistentCandidates)
			{
				// A Symbols collection shared by several groups is yielded once.
				if (!alreadyDone.Add(candidate.Symbols)) continue;
				foreach (BaseSymbol item in candidate.Symbols)
					yield return item;
			}
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return ((IEnumerable<BaseSymbol>)this).GetEnumerator();
	}

	#endregion IEnumerable Members
}

internal sealed class SymbolResolver : SymbolVisitor
{
	private int line;
	private int column;
	private BaseSymbol candidate;

	public SymbolResolver(int line, int column)
	{
		this.line = line;
		this.column = column;
		this.SetCandidate(null);
	}

	public BaseSymbol GetBest() { return candidate; }

	private void SetCandidate(BaseSymbol candidate)
	{
		this.candidate = candidate;
	}

	public static BaseSymbol FindBest(BaseSymbol root, int line, int column)
	{
		SymbolResolver finder = new SymbolResolver(line, column);
		finder.Visit(root);
		return finder.GetBest();
	}

	public override void Visit(BaseSymbol item)
	{
		if (!(item is IClassReference)) return;
		// The first class reference is taken unconditionally; later ones must contain the line and column
		// and either replace global code or fall within the current best span. Visiting children
		// afterwards lets nested spans win.
		if (GetBest() == null || EditorHelpers.IsOffsetInPosition(line, column, item.GetSpan().ToPosition()) && (GetBest() is GlobalCodeSymbol || EditorHelpers.IsWithinRange(item.GetSpan().ToPosition(), GetBest().GetSpan().ToPosition())))
		{
			SetCandidate(item);
			base.Visit(item);
		}
	}
}

/// <summary>
/// What a lookup at an element looks for: the kinds of symbols (Type), the text typed (Keyword), and
/// whether names must match exactly (StartsWithMatch) rather than contain the typed text.
/// </summary>
internal sealed class SymbolInfo
{
	public string Keyword;
	public bool StartsWithMatch = true;
	public BaseSymbol.SymbolTypes Type = BaseSymbol.SymbolTypes.Any;
}
