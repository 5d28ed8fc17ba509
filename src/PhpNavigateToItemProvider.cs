/*
 * Answers the IDE's navigate-to search for PHP symbols. StartSearch runs synchronously.
 * SearchInManager removes a leading '$' to limit results to variables and fields, uses
 * case-sensitive ordinal matching only when the query contains an uppercase letter, and splits the
 * query on spaces into keywords. It then snapshots the project watchers and walks each project's
 * file symbol containers. SearchInContainer picks which symbol kinds to scan, and
 * SearchInContainerMembers reports every symbol whose name contains all keywords. The volatile
 * isSearching flag, which StopSearch clears, is checked between projects and between containers so
 * the walk can end early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

sealed class PhpNavigateToItemProvider : INavigateToItemProvider, IDisposable
{
	readonly NavigateToProviderFactory/*!*/navigateToProvider;
	/// <summary>
	/// Volatile so that a clear made by StopSearch on another thread is seen by the running search
	/// loops.
	/// </summary>
	volatile bool isSearching;

	static bool IsUpper(char ch)
	{
		return char.IsUpper(ch);
	}

	internal PhpNavigateToItemProvider(NavigateToProviderFactory/*!*/navigateToProvider)
	{
		if (navigateToProvider == null) throw new ArgumentNullException("navigateToProvider");

		this.navigateToProvider = navigateToProvider;
	}

	public string GetDisplayName()
	{
		return navigateToProvider.GetProviderName();
	}

	bool IsSearching
	{
		get { return isSearching; }
	}

	void INavigateToItemProvider.StartSearch(INavigateToCallback callback, string searchValue)
	{
		if (callback == null) throw new ArgumentNullException("callback");

		isSearching = true;
		SearchInManager(callback, searchValue);
		// Done is reported even when the query was empty or the search was stopped early. An
		// exception from the search skips Done and leaves isSearching set.
		callback.Done();
		isSearching = false;
	}

	void INavigateToItemProvider.StopSearch()
	{
		isSearching = false;
	}

	void IDisposable.Dispose()
	{
	}

	private void SearchInManager(INavigateToCallback callback, string searchValue)
	{
		var languageService = navigateToProvider.Language();

		if (languageService == null) throw new InvalidOperationException();

		// A null or empty query adds no items. A query of just "$" becomes empty after stripping
		// and splits into zero keywords, so SearchKeywordsInName returns true and every variable
		// and field is listed.
		if (string.IsNullOrEmpty(searchValue)) return;

		var variablesOnly = searchValue[0] == '$';

		if (variablesOnly) searchValue = searchValue.Substring(1);

		// Example: "Foo bar" contains the uppercase F, so both keywords compare ordinally, while
		// "foo bar" compares ignoring case.
		var caseSensitive = searchValue.Any(IsUpper);
		var keywords = searchValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

		var projectWatchers = languageService.parseController.GetSolutionListener().projectWatchers;
		PhpLanguage.ProjectWatcher[] projects;

		// The values are copied while the dictionary is locked, so the long search below runs over
		// the snapshot without holding the lock.
		lock (projectWatchers)
		{
			projects = projectWatchers.Values.ToArray();
		}

		for (int i = 0; i < projects.Length; i++)
		{
			SearchInAnalysis(callback, keywords, caseSensitive, variablesOnly, projects[i]);

			if (!IsSearching) return;
		}
	}

	private void SearchInAnalysis(INavigateToCallback callback, string[] keywords, bool caseSensitive, bool variablesOnly, PhpLanguage.ProjectWatcher project)
	{
		if (project == null) return;

		if (!IsSearching) return;

		var containers = project.GetFileSymbols();

		for (int i = 0; i < containers.Length; i++)
		{
			SearchInContainer(callback, keywords, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase, variablesOnly, containers[i]);

			if (!IsSearching) return;
		}
	}

	private void SearchInContainer(INavigateToCallback callback, string[] keywords, StringComparison stringComparison, bool variablesOnly, GlobalCodeSymbol container)
	{
		if (container == null) return;

		// In '$' mode only global variables and class fields are scanned. Otherwise constants,
		// functions, classes, methods, class constants and fields are scanned, but global
		// variables are not.
		if (variablesOnly && container.HasVariables())
		{
			SearchInContainerMembers(container.GetVariables(), Resources.VariableString, callback, keywords, stringComparison);
		}

		if (!variablesOnly)
		{
			if (container.HasConstants())
			{
				SearchInContainerMembers(container.GetConstants(), Resources.ConstantString, callback, keywords, stringComparison);
			}

			if (container.HasFunctions())
			{
				SearchInContainerMembers(container.GetFunctions(), Resources.FunctionString, callback, keywords, stringComparison);
			}
		}

		if (container.HasClasses())
		{
			if (!variablesOnly)
			{
				SearchInContainerMembers(container.GetClasses(), Resources.ClassString, callback, keywords, stringComparison);

				// Search in members
				SearchInContainerMembers(container.GetClasses().SelectMany(GetClassMethods).ToList(), Resources.FunctionString, callback, keywords, stringComparison);
				SearchInContainerMembers(container.GetClasses().SelectMany(GetClassConstants).ToList(), Resources.ConstantString, callback, keywords, stringComparison);
			}

			// Fields are scanned in both modes.
			SearchInContainerMembers(container.GetClasses().SelectMany(GetClassFields).ToList(), Resources.FieldString, callback, keywords, stringComparison);
		}
	}

	private void SearchInContainerMembers<T>(IList<T> members, string semanticType, INavigateToCallback callback, string[] keywords, StringComparison StringComparison) where T : BaseSymbol
	{
		if (members == null) return;

		for (int i = 0; i < members.Count; i++)
		{
			var member = members[i];

			if (SearchKeywordsInName(member.GetName(), keywords, StringComparison))
			{
				// Every hit is reported with MatchKind.Regular, whatever the position of the
				// keywords in the name.
				callback.AddItem(new NavigateToItem(members[i].GetName(), semanticType, GetDisplayName(), null, members[i], MatchKind.Regular, NavigateToProviderFactory.GetDisplayFactory()));
			}
		}
	}

	private static bool SearchKeywordsInName(string name, string[] keywords, StringComparison StringComparison)
	{
		for (int i = 0; i < keywords.Length; i++)
		{
			// A name matches only if each keyword occurs somewhere in it, in any order. For
			// example, "get" and "user" both match "getCurrentUser" when case is ignored.
			if (name.IndexOf(keywords[i], StringComparison) == -1)
			{
				return false;
			}
		}

		return true;
	}

	private static IEnumerable<MethodSymbol> GetClassMethods(ClassSymbol classSymbol)
	{
		return classSymbol.GetMethods();
	}

	private static IEnumerable<BaseSymbol> GetClassConstants(ClassSymbol classSymbol)
	{
		// Keeps only defined symbols whose flags include Constant. GetClassFields tests the Field
		// flag instead, so a symbol carrying both flags is reported in both lists.
		return classSymbol.GetFields().Where(c => c.IsDefined() && ((c.GetSymbolTypes() & BaseSymbol.SymbolTypes.Constant) != 0));
	}

	private static IEnumerable<BaseSymbol> GetClassFields(ClassSymbol classSymbol)
	{
		return classSymbol.GetFields().Where(c => c.IsDefined() && ((c.GetSymbolTypes() & BaseSymbol.SymbolTypes.Field) != 0));
	}

	/// <summary>
	/// The kinds of the found items, from PhpNavigateToItemProvider.resx.
	/// </summary>
	static class Resources
	{
		static readonly System.Resources.ResourceManager manager = new System.Resources.ResourceManager("PhpNavigateToItemProvider", typeof(Resources).Assembly);

		internal static string ClassString { get { return manager.GetString("ClassString"); } }
		internal static string ConstantString { get { return manager.GetString("ConstantString"); } }
		internal static string FieldString { get { return manager.GetString("FieldString"); } }
		internal static string FunctionString { get { return manager.GetString("FunctionString"); } }
		internal static string VariableString { get { return manager.GetString("VariableString"); } }
	}
}
