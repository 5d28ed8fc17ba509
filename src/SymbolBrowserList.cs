using System;
using System.Collections.Generic;
using System.Linq;

using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

using static PHP.VisualStudio.PhalangerLanguageService.PhpLanguage;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// One column in a breadcrumbs object browser (namespaces, classes or members).
/// </summary>
internal sealed class SymbolBrowserList : PhpSimpleObjectList, IPhpLibraryService
{
	#region Properties and Fields
	/// <summary>
	/// Project watcher providing the compilation units.
	/// </summary>
	protected readonly ProjectWatcher Watcher;

	/// <summary>
	/// ListType of this column.
	/// </summary>
	protected readonly _LIB_LISTTYPE ListType;

	/// <summary>
	/// Namespace prefix. May be null (root list) or may be an empty string.
	/// </summary>
	protected readonly string Prefix;

	/// <summary>
	/// Symbols in this column, sorted. Loaded lazily.
	/// </summary>
	protected BaseSymbol[] Symbols;

	/// <summary>
	/// Namespace lists on the next level (<see cref="_LIB_LISTTYPE.LLT_NAMESPACES"/>).
	/// May be null while not requested.
	/// </summary>
	private SymbolBrowserList[] members;

	/// <summary>
	/// Class lists on the next level (<see cref="_LIB_LISTTYPE.LLT_CLASSES"/>).
	/// </summary>
	private SymbolBrowserList[] indirectMembers;

	/// <summary>
	/// Member lists cache (<see cref="_LIB_LISTTYPE.LLT_MEMBERS"/>).
	/// </summary>
	private BaseSymbolList[] allMembers;
	#endregion

	#region Construction

	public SymbolBrowserList(ProjectWatcher watcher, _LIB_LISTTYPE listType, string libraryNamespace)
		: base(watcher.GetLanguageService(), _LIB_LISTTYPE.LLT_NAMESPACES | _LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS)
	{
		this.Watcher = watcher;
		this.ListType = listType;
		this.Prefix = libraryNamespace;

		this.Symbols = null; // lazy
	}
	#endregion

	#region Helper functions

	protected bool IsRoot() { return Prefix == null; }
	protected bool IsPrefixEmpty() { return String.IsNullOrEmpty(this.Prefix); }

	private static bool IsMemberOf(string fullName, string ns)
	{
		if (ns == null)
		{
			return fullName.IndexOf('\\') == -1;
		}
		else
		{
			// Requires fullName to start with ns and to have no further separator after it. With
			// ns "A\", the name "A\Foo" is a member but "A\B\Foo" is not. A null ns accepts only
			// unqualified names.
			return fullName.StartsWith(ns) && fullName.IndexOf('\\', ns.Length) == -1;
		}
	}

	private bool IsMemberOf(string fullName)
	{
		return SymbolBrowserList.IsMemberOf(fullName, Prefix);
	}

	private static int CompareSymbols(BaseSymbol x, BaseSymbol y)
	{
		// Note different types groups
		var xt = x.GetSymbolTypes() & BaseSymbol.SymbolTypes.Any;
		var yt = y.GetSymbolTypes() & BaseSymbol.SymbolTypes.Any;
		if (xt != yt)
		{
			// Groups symbols by type before comparing names, with the higher type value first.
			// BinarySearch in IsDuplicateMember relies on this exact order, so any change here
			// must keep Symbols and that comparer consistent.
			return (int)yt - (int)xt;
		}

		return String.CompareOrdinal(x.GetName(), y.GetName());
	}

	/// <summary>
	/// Sets all members to empty state. Thread safe.
	/// </summary>
	private void CleanEmpty()
	{
		lock (this)
		{
			Symbols = null;
			members = null;
			indirectMembers = null;

			allMembers = null;
			// Bumps CurrentCounter so the object browser sees that this list changed and queries
			// it again.
			CurrentCounter++;
		}
	}

	/// <summary>
	/// Sets all members to valid empty state. Thread safe.
	/// </summary>
	private void EmptyInternalArrays()
	{
		lock (this)
		{
			// These are non-null empty arrays, unlike the nulls in CleanEmpty. Because Symbols is
			// non-null, the list counts as loaded with zero items and will not reload on its own.
			Symbols = BaseSymbol.EmptySymbols;
			members = new SymbolBrowserList[0];
			indirectMembers = new SymbolBrowserList[0];
			allMembers = new BaseSymbolList[0];
		}
	}

	private void EnsureMembersLoaded()
	{
		// Uses double-checked locking. Symbols is assigned last inside the lock, after the child
		// arrays are allocated in the same block, so a non-null Symbols is the signal that loading
		// has finished.
		if (Symbols == null)
		{
			lock (this)
			{
				if (Symbols == null)
				{
					BaseSymbol.SymbolTypes type = BaseSymbol.SymbolTypes.Unknown; // symbol types to be searched

					// determine type
					switch (ListType)
					{
						case _LIB_LISTTYPE.LLT_CLASSES:
							// Do not load classes for the root list
							if (this.IsRoot())
							{
								this.EmptyInternalArrays();
								return;
							}
							type = BaseSymbol.SymbolTypes.Type;
							break;

						case _LIB_LISTTYPE.LLT_NAMESPACES:
							// Only the root list has a null Prefix. An empty Prefix is the child
							// created for ".GLOBAL", and that child gets no namespace entries of
							// its own.
							if (IsPrefixEmpty() && !IsRoot())
							{
								// root except for GLOBAL: do not load global namespace
								this.EmptyInternalArrays();
								return;
							}
							type = BaseSymbol.SymbolTypes.Namespace;
							break;

						case _LIB_LISTTYPE.LLT_MEMBERS:
							// Do not return any members
							this.EmptyInternalArrays();
							return;

						// For this combined flag, type stays Unknown and the filter is called with
						// that value. No namespace entries are added, because the ListType check
						// below compares for equality.
						case _LIB_LISTTYPE.LLT_HIERARCHY | _LIB_LISTTYPE.LLT_NAMESPACES:
							break;
					}

					var symbols = this.Watcher.GetFileSymbols()
						.SelectMany(x => x.FilterSymbols(type, null, false))
						.Where(IsMemberOf)
						.ToList();

					symbols.Sort(CompareSymbols);

					// For LLT_NAMESPACES add namespaces
					if (ListType == _LIB_LISTTYPE.LLT_NAMESPACES)
					{
						var nss = new List<BaseSymbol>();

						if (IsRoot())
						{
							// Global namespace
							nss.Add(new BaseSymbol(".GLOBAL", true, EditorHelpers.InvalidSpan, 90, BaseSymbol.SymbolTypes.Namespace, null));
						}

						string currentNamespace = null;
						for (int i = 0; i < symbols.Count; i++)
						{
							var x = symbols[i];
							// The symbols are sorted by type group and then by name, so equal
							// names are adjacent. Comparing only against the last emitted name
							// removes duplicates, for example a namespace declared in several
							// files.
							if (String.CompareOrdinal(currentNamespace, x.GetName()) != 0)
							{
								currentNamespace = x.GetName();
								nss.Add(new BaseSymbol(currentNamespace, true, EditorHelpers.InvalidSpan, 90, BaseSymbol.SymbolTypes.Namespace, null));
							}
						}

						symbols = nss;
					}

					// Each child cache array is parallel to Symbols, so a child for entry i is
					// stored at index i. Any reordering of Symbols must also reset these arrays.
					members = new SymbolBrowserList[symbols.Count];

					indirectMembers = new SymbolBrowserList[symbols.Count];

					allMembers = new BaseSymbolList[symbols.Count];
					this.Symbols = symbols.ToArray();
				}
			}
		}
	}
	#endregion

	#region PhpSimpleObjectList

	private BaseSymbol GetSymbol(int index)
	{
		EnsureMembersLoaded();
		return Symbols[index];
	}

	protected override bool IsExpandable(int index)
	{
		BaseSymbol symbol = this.GetSymbol(index);
		if (symbol is ClassSymbol)
		{
			return false;
		}
		// Before the children are built, the entry reports itself as expandable. Once the children
		// exist, it is expandable only if they hold namespaces, classes or members.
		if (members == null || indirectMembers == null)
		{
			return true;
		}
		if (members[index] == null || members[index].members == null)
		{
			return true;
		}
		if (indirectMembers[index] == null || indirectMembers[index].members == null)
		{
			return true;
		}
		return members[index].members.Length + indirectMembers[index].members.Length > 0;
	}

	protected override int CountItems() { EnsureMembersLoaded(); return Symbols.Length; }
	protected override string GetText(int index)
	{
		string result = this.GetSymbol(index).GetName();
		if (!String.IsNullOrEmpty(this.Prefix))
		{
			// Strips the parent namespace so only the last segment is shown. This assumes every
			// symbol name in this list starts with Prefix, which the IsMemberOf filter ensures.
			result = result.Substring(this.Prefix.Length);
		}
		return result;
	}
	protected override string GetTipText(int index)
	{
		return this.GetSymbol(index).GetDisplayName();
	}
	protected override int GetFlags(int index)
	{
		return this.GetSymbol(index).GetTokenKind();
	}

	/// <summary>
	/// Retrieves from symbol details. Non-<c>null</c> file path is returned iff the symbol is not <c>null</c> and is not the root symbol.
	/// </summary>
	/// <param name="index">Symbol index.</param>
	/// <param name="line">Line number or -1.</param>
	/// <param name="column">Column number or -1.</param>
	/// <returns>File name where symbol is defined, or <c>null</c>.</returns>
	protected override string GetSourceLocation(int index, out int line, out int column)
	{
		var symbol = this.GetSymbol(index);
		// The exact BaseSymbol type marks synthetic namespace entries, which have no source file.
		if (symbol == null || symbol.GetType() == typeof(BaseSymbol))   // root
		{
			line = column = -1;
			return null;
		}

		Microsoft.VisualStudio.TextManager.Interop.TextSpan span;
		var file = symbol.GetCacheFilePath(out span);

		line = span.iStartLine;
		column = span.iStartIndex;
		return file;
	}

	protected override uint GetCategoryValue(int index, LIB_CATEGORY category)
	{
		switch (category)
		{
			case (LIB_CATEGORY)_LIB_CATEGORY2.LC_MEMBERINHERITANCE: return (uint)_LIBCAT_MEMBERINHERITANCE.LCMI_OVERRIDEREQUIRED;
			case LIB_CATEGORY.LC_MEMBERACCESS: return (uint)_LIBCAT_MEMBERACCESS.LCMA_PACKAGE;
			case LIB_CATEGORY.LC_VISIBILITY: return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;
			case LIB_CATEGORY.LC_LISTTYPE: return (uint)(_LIB_LISTTYPE.LLT_NAMESPACES | _LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS);
			default: return 0;
		}
	}

	private BaseSymbol[] GetIndirectMembers(int index)
	{
		var cl = GetSymbol(index);
		BaseSymbol[] result = null;
		var classSymbol = cl as ClassSymbol;

		if (classSymbol != null)
		{
			// has members directly
			result = PhpSimpleObjectList.GetClassMembers(classSymbol);
		}
		else
		{
			// For ".GLOBAL", the prefix is empty, so IsMemberOf keeps only unqualified names, i.e.
			// members of the global namespace.
			bool isRootNamespace = cl.GetName() == ".GLOBAL";
			string nsPrefix = isRootNamespace
				? string.Empty
				: cl.GetName() + QualifiedName.Separator;

			// get functions and constants of the namespace
			result = this.Watcher.GetFileSymbols()
				.SelectMany(symbols => GetFunctionsAndConstants(symbols))
				.Where(x => IsMemberOf(x.GetName(), nsPrefix))
				.ToArray();
		}

		if (result != null)
		{
			Array.Sort(result, CompareSymbols);
		}

		return result;
	}

	protected override IVsSimpleObjectList2 GetChildList(int index, _LIB_LISTTYPE listType)
	{
		BaseSymbol cl = GetSymbol(index);
		// Takes local copies so that a concurrent CleanEmpty, which sets the fields to null,
		// cannot switch arrays partway through this call.
		SymbolBrowserList[] members = this.members;
		SymbolBrowserList[] indirect = this.indirectMembers;
		BaseSymbolList[] allMembers = this.allMembers;

		IVsSimpleObjectList2 list = null;

		if (listType == _LIB_LISTTYPE.LLT_MEMBERS)
		{
			// all members
			BaseSymbolList all = allMembers[index];
			// Child lists are created on first request and cached per index until the next
			// invalidation.
			list = all ?? (allMembers[index] = new BaseSymbolList(Language, this.GetIndirectMembers(index)));
			return list;
		}

		if (!(cl is ClassSymbol))
		{
			bool isRootNamespace = cl.GetName() == ".GLOBAL";
			string nsPrefix = isRootNamespace ? string.Empty : cl.GetName() + QualifiedName.Separator;

			switch (listType)
			{
				case _LIB_LISTTYPE.LLT_NAMESPACES:

					// Containers
					SymbolBrowserList subnamespace = members[index];
					list = subnamespace ?? (members[index] = new SymbolBrowserList(Watcher, listType, nsPrefix));
					break;

				case _LIB_LISTTYPE.LLT_CLASSES:

					// Members - classes
					SymbolBrowserList classObject = indirect[index];
					list = classObject ?? (indirect[index] = new SymbolBrowserList(Watcher, listType, nsPrefix));
					break;
			}
		}

		return list;
	}

	public override int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string pbstrText)
	{
		if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
		{
			// the text to display
			pbstrText = GetText((int)index);
			return 0;
		}
		pbstrText = null;
		return 1;
	}

	public override int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
	{
		pbstrText = GetSymbol((int)index).GetDisplayName();
		return 0;
	}

	public override int FillDescription2(uint index, uint options, IVsObjectBrowserDescription3 pobDesc)
	{
		return BaseSymbolList.FillDescriptionSections(this.GetSymbol((int)index), options, pobDesc);
	}
	#endregion

	#region IPhpLibraryService

	/// <summary>
	/// Invalidates cached items defined in the given file.
	/// </summary>
	/// <param name="source"></param>
	/// <param name="contextName">File path.</param>
	public void RemoveByName(ProjectWatcher source, string contextName)
	{
		var symbols = this.Symbols;
		if (symbols != null)
		{
			for (int i = 0; i < symbols.Length; i++)
			{
				var symbol = symbols[i];
				// Synthetic namespace entries have no file. Any real symbol from the changed file
				// invalidates this whole list, and the children are then dropped along with it.
				if (symbol != null && symbol.GetType() != typeof(BaseSymbol)
					&& string.Equals(symbol.GetFilePath(), contextName, StringComparison.OrdinalIgnoreCase))
				{
					CleanEmpty();
					return;
				}
			}
		}

		// Since file was changed, all description and navigation queries must be refreshed.

		var allMembers = this.allMembers;

		if (allMembers != null)
		{
			for (int i = 0; i < allMembers.Length; i++)
			{
				var h = allMembers[i];
				int memberIndex = i;
				if (h != null && h.HasSymbols())
				{
					var loaded = h.LoadSymbols();
					for (int j = 0; j < loaded.Length; j++)
					{
						var member = loaded[j];
						if (member != null && string.Equals(member.GetFilePath(), contextName, StringComparison.OrdinalIgnoreCase))
						{
							// Copies the loop index into a local so each factory captures its own
							// value rather than the final loop value. The member list is then
							// rebuilt on its next load.
							h.SetSymbolFactory(() => GetIndirectMembers(memberIndex));
							break;
						}
					}
				}
			}
		}

		UpdateArrayEntries(this.members, source, contextName);
		UpdateArrayEntries(this.indirectMembers, source, contextName);
	}

	void IPhpLibraryService.Register(ProjectWatcher watcher) { CleanEmpty(); }
	void IPhpLibraryService.Unregister(ProjectWatcher watcher) { CleanEmpty(); }
	void IPhpLibraryService.Register(ProjectWatcher watcher, string fileName) { RemoveByName(watcher, fileName); }
	void IPhpLibraryService.Register(ProjectWatcher watcher, GlobalCodeSymbol globalCode, string fileName) { UpdateFromCodeSymbol(watcher, globalCode, fileName); }

	/// <summary>
	/// Calls update on possibly <c>null</c> collection.
	/// </summary>
	private static void UpdateArrayEntries<T>(T[] updateableCollection, ProjectWatcher source, string contextName) where T : IPhpLibraryService
	{
		if (updateableCollection != null)
		{
			for (int i = 0; i < updateableCollection.Length; i++)
			{
				T child = updateableCollection[i];
				if (child != null)
				{
					child.Register(source, contextName);
				}
			}
		}
	}

	/// <summary>
	/// Called when item is parsed.
	/// </summary>
	public void UpdateFromCodeSymbol(ProjectWatcher source, GlobalCodeSymbol globalCode, string contextName)
	{
		if (this.Symbols == null)
			return;

		var qnameToFind = globalCode.FilterSymbols(BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant, null, false)
			.GroupBy((x) => NamespaceExtensions.GetNamespace(x)); // dictionary<namespace, collection<symbols>>

		// Find parent and go down on namespace path.
		// Update member lists so that they point to new symbols, or clean them if a symbol is new.

		foreach (var namespaceInSource in qnameToFind)
		{
			// Get parent chain
			int sourceMemberIndex;
			SymbolBrowserList sourceParent;
			this.GetLibraryParent(namespaceInSource.Key, out sourceParent, out sourceMemberIndex);

			if (sourceParent != null)
			{
				// If the index is negative, the namespace is not in the parent's cached entries,
				// so this is a new namespace.
				if (sourceMemberIndex >= 0)
				{
					var localSymbols = namespaceInSource.ToArray();
					var parentIndirectMembers = sourceParent.indirectMembers;
					var parentAllMembers = sourceParent.allMembers;

					if (parentIndirectMembers != null)
					{
						var directSourceMember = parentIndirectMembers[sourceMemberIndex];

						if (directSourceMember != null && directSourceMember.Symbols != null)
						{
							var oldsymbols = directSourceMember.Symbols;

							foreach (var x in localSymbols.Where(IsTypeSymbol))
							{
								int memberIndex;
								// A type already listed keeps its slot, with the new symbol
								// written into it. Only its member list is refreshed. A type not
								// listed yet invalidates the class list as a whole.
								if (IsDuplicateMember(oldsymbols, x, globalCode, out memberIndex))
								{
									if (directSourceMember.allMembers != null && directSourceMember.allMembers[memberIndex] != null)
									{
										directSourceMember.allMembers[memberIndex].SetSymbolFactory(() => directSourceMember.GetIndirectMembers(memberIndex));
									}
								}
								else
								{
									directSourceMember.CleanEmpty();
									break;
								}
							}
						}
					}

					if (parentAllMembers != null)
					{
						var memberList = parentAllMembers[sourceMemberIndex];

						if (memberList != null && memberList.HasSymbols())
						{
							foreach (var x in localSymbols.Where(IsFunctionOrConstant))
							{
								int found;
								// A function or constant that is not present yet means the cached
								// member list no longer matches, so it is rebuilt from all
								// compilation units.
								if (!IsDuplicateMember(memberList.LoadSymbols(), x, globalCode, out found))
								{
									memberList.SetSymbolFactory(() => sourceParent.GetIndirectMembers(sourceMemberIndex));
									break;
								}
							}
						}
					}
				}
				else
				{
					// Invalid, clean up entire source, which will update cached entries as well
					sourceParent.CleanEmpty();

					// Cleaning this list already discards every child cache, so the remaining
					// namespaces and the global sweep have nothing left to update.
					if (sourceParent == this)
					{
						// Cleaned the whole source, let's return
						return;
					}
				}
			}
		}

		this.CleanGlobalTrees(globalCode);
	}

	/// <summary>
	/// If given symbol is a duplicit of a member in this sequence, replaces the member with it.
	/// </summary>
	/// <param name="symbols">Symbols.</param>
	/// <param name="symbol"></param>
	/// <param name="sourceFile"></param>
	/// <returns></returns>
	private static bool IsDuplicateMember(BaseSymbol[] symbols, BaseSymbol symbol, GlobalCodeSymbol sourceFile, out int sourceIndex)
	{

		sourceIndex = -1;

		if (symbols == null || symbol == null) return true;

		// Only valid if symbols is sorted with CompareSymbols, which is the order used by
		// EnsureMembersLoaded and GetIndirectMembers.
		sourceIndex = Array.BinarySearch(symbols, symbol, SymbolBrowserList.SymbolComparer.Instance);
		if (sourceIndex >= 0 && sourceIndex < symbols.Length)
		{
			// Do not remove, they come from other source files, but
			// update source so that it points to new symbol!

			symbols[sourceIndex] = symbol;
			return true;
		}

		return false;
	}


	/// <summary>
	/// Finds information object corresponding to given namespace.
	/// </summary>
	/// <param name="namespace">Namespace to be searched for.</param>
	/// <param name="prototypeParent">Found prototype.</param>
	/// <param name="index">Index in ...members</param>
	private void GetLibraryParent(string @namespace, out SymbolBrowserList prototypeParent, out int index)
	{
		index = -1;
		prototypeParent = this;

		if (String.IsNullOrEmpty(@namespace))
		{
			index = 0;
			return;
		}

		int nsInd = -1;
		int searchFrom = 1;

		do
		{
			// next

			if (index >= 0)
			{
				// Descends one level through the namespace child list of the entry found in the
				// previous pass. A child that was never requested ends the walk with that parent
				// and index, so nothing deeper needs updating.
				prototypeParent = prototypeParent.members[index];
				if (prototypeParent == null)
					return;
			}

			BaseSymbol[] arr = prototypeParent.Symbols;

			if (arr == null)
			{
				prototypeParent = null;
				return;
			}

			// Widens the prefix one segment per pass. For "A\B\C" the successive lookups are "A",
			// "A\B" and "A\B\C", matching how namespace names are stored in full at every level.
			nsInd = @namespace.IndexOf('\\', nsInd + 1);
			var ns = nsInd == -1 ? @namespace : @namespace.Remove(nsInd);

			// Searches for the namespace name with an ordinal comparison over the sorted Symbols.
			// On the first level it skips index 0, which in the root list is the synthetic
			// ".GLOBAL" entry that would break the ordering. A negative result means the namespace
			// is not cached yet, and the caller treats that as "clean the parent".
			index = Array.BinarySearch(arr, searchFrom, arr.Length - searchFrom, ns, SymbolBrowserList.NameComparer.Instance);
			if (index < 0 || index >= arr.Length)
			{
				return;
			}

			// Only the root list starts with ".GLOBAL". Deeper lists are searched from index 0.
			searchFrom = 0; // correct only for first iteration

		} while (nsInd != -1);
	}


	/// <summary>
	/// Invalidates collections that contain symbols of an older version of <paramref name="sourceFile"/>.
	/// </summary>
	private void CleanGlobalTrees(GlobalCodeSymbol sourceFile)
	{
		var symbols = this.Symbols;
		if (symbols == null) return;

		// Namespace lists hold synthetic entries that are not tied to a file, so only class and
		// member lists are dropped outright here.
		if (ListType != _LIB_LISTTYPE.LLT_NAMESPACES && BelongsToGlobalSource(symbols, sourceFile))
		{
			CleanEmpty();
			return;
		}

		var members = this.members;
		var indirectMembers = this.indirectMembers;
		var allMembers = this.allMembers;

		if (members != null)
		{
			for (int i = 0; i < members.Length; i++)
			{
				var h = members[i];
				if (h != null)
				{
					h.CleanGlobalTrees(sourceFile);
				}
			}
		}

		if (indirectMembers != null)
		{
			for (int i = 0; i < indirectMembers.Length; i++)
			{
				var m = indirectMembers[i];
				if (m != null)
				{
					m.CleanGlobalTrees(sourceFile);
				}
			}
		}

		if (allMembers != null)
		{
			for (int i = 0; i < allMembers.Length; i++)
			{
				var m = allMembers[i];
				int memberIndex = i;

				if (m != null && m.HasSymbols() && BelongsToGlobalSource(m.LoadSymbols(), sourceFile))
				{
					m.SetSymbolFactory(() => GetIndirectMembers(memberIndex));
				}
			}
		}
	}

	/// <summary>
	/// Is any symbol defined in an older version of the file?
	/// </summary>
	/// <param name="symbols"></param>
	/// <param name="file"></param>
	/// <returns>True if given collection pertains to the file (i.e. it ought to be changed).</returns>
	private static bool BelongsToGlobalSource(IList<BaseSymbol> symbols, GlobalCodeSymbol file)
	{
		if (symbols != null)
		{
			string fileName = file.GetFilePath();

			foreach (var x in symbols)
			{
				if (x != null)
				{
					GlobalCodeSymbol sx = x.GetGlobalCodeSymbol();
					// Matches symbols that come from the same file path as a different
					// GlobalCodeSymbol instance, meaning they were parsed from an older version of
					// that file. The path comparison is ordinal and case-sensitive.
					if (!object.ReferenceEquals(sx, file) && sx != null && string.Equals(sx.GetFilePath(), fileName))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Returns true if given library part is inside the current namespace.
	/// </summary>
	/// <param name="member"></param>
	/// <returns></returns>
	private bool IsMemberOf(BaseSymbol member)
	{
		// Nested members are excluded, so that only top-level declarations of the current
		// namespace appear.
		return !member.IsNestedMember() && IsMemberOf(member.GetName());
	}
	#endregion

	#region Filters

	private static IEnumerable<BaseSymbol> GetFunctionsAndConstants(GlobalCodeSymbol globalCode)
	{
		return globalCode.FilterSymbols(BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Constant, null, false);
	}
	private static bool IsTypeSymbol(BaseSymbol x)
	{
		return SymbolFlags.HasType(x.GetSymbolTypes());
	}
	private static bool IsFunctionOrConstant(BaseSymbol x)
	{
		return SymbolFlags.HasAnyOf(x.GetSymbolTypes(), BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Constant);
	}
	#endregion

	#region Comparers

	private sealed class SymbolComparer : IComparer<BaseSymbol>
	{
		public static readonly SymbolBrowserList.SymbolComparer Instance = new SymbolBrowserList.SymbolComparer();

		public int Compare(BaseSymbol x, BaseSymbol y)
		{
			return SymbolBrowserList.CompareSymbols(x, y);
		}
	}

	private sealed class NameComparer : System.Collections.IComparer
	{
		public static readonly SymbolBrowserList.NameComparer Instance = new SymbolBrowserList.NameComparer();

		public int Compare(object x, object y)
		{
			// Compares a symbol (the array element) against a plain namespace name (the search
			// key) using ordinal order, matching the name part of CompareSymbols for entries of
			// the same type group.
			return string.CompareOrdinal(((BaseSymbol)x).GetName(), (string)y);
		}
	}
	#endregion
}
