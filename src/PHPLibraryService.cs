/*
 * Registers itself with the Visual Studio object manager as a simple library and answers class
 * view and object browser list requests for PHP projects. GetList2 picks the list by its search
 * criteria: with none, it returns one lazily created ProjectList that is kept and reused; with a
 * NavInfo node, it delegates to that node; with a substring search, it snapshots the project
 * watchers, gathers their per-file global code symbols and filters them by name. The Add and
 * Remove methods forward change notifications to that ProjectList, but only once a criteria-free
 * GetList2 call has created it. RegisterLibrary must run once before the object manager can call
 * the IVsSimpleLibrary2 methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

using PHP.Core.Parsers;
using PHP.Core;
using Microsoft.VisualStudio.OLE.Interop;
using PHP.Core.AST.Analysis;

using PHP.VisualStudio.PhalangerLanguageService;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;

/// <summary>
/// Simple library service dealing with navigation between application outlines
/// that are shown in class view.
/// </summary>
sealed internal class PhpLibraryService : SLibraryService, IVsSimpleLibrary2, IPhpLibraryService
{
    /// <summary>
    /// Supplies the site used to reach Visual Studio services, and the parse controller whose
    /// solution listener holds the project watchers.
    /// </summary>
    readonly PhpLanguage _phpLanguage;

    /// <summary>
    /// Registration cookie from the object manager; zero means not registered, and RegisterLibrary
    /// uses it as a guard.
    /// </summary>
    uint _cookie;
    /// <summary>
    /// Stays null until the first GetList2 call without search criteria, then holds the same list
    /// for every later request and notification.
    /// </summary>
    ProjectList _partial;

    public PhpLibraryService(PhpLanguage phpLanguage)
    {
        _phpLanguage = phpLanguage;
    }

    /// <summary>
    /// Called during the package initialization to register Phalanger library.
    /// </summary>
    public void RegisterLibrary()
    {
        // A second registration throws once the first one has stored a nonzero cookie.
        if (_cookie != 0)
            throw new InvalidOperationException();

        // If the object manager service is missing, registration is skipped and the cookie stays
        // zero, so a later call is not rejected.
        IVsObjectManager2 objectmanager2 = (_phpLanguage.Site.GetService(typeof(SVsObjectManager)) as IVsObjectManager2);
        if (objectmanager2 != null)
        {
            // ThrowOnFailure turns a failing HRESULT into an exception instead of a silently
            // ignored return code.
            ErrorHandler.ThrowOnFailure(objectmanager2.RegisterSimpleLibrary(this, out _cookie));
        }
    }

    /// <summary>
    /// This method is called when the source files can change.
    /// </summary>
    public void AddSymbols(PhpLanguage.ProjectWatcher context)
    {
        // Notifications that arrive before the project list exists are dropped here rather than
        // queued.
        if (this._partial != null)
            this._partial.OnItemChanged(context);
    }

    public void RemoveSymbols(PhpLanguage.ProjectWatcher context)
    {
        if (this._partial != null)
            this._partial.OnItemRemoved(context);
    }

    public void RemoveFileSymbols(PhpLanguage.ProjectWatcher context, string filename)
    {
        if (this._partial != null)
            this._partial.OnFileRemoved(context, filename);
    }

    public void AddSymbols(PhpLanguage.ProjectWatcher context, GlobalCodeSymbol symbol, string filename)
    {
        if (this._partial != null)
            this._partial.OnItemSymbolChanged(context, symbol, filename);
    }

    /// <summary>
    /// Explicit interface members map onto the public methods; the two-argument Register overload
    /// goes to RemoveFileSymbols, so it removes that file's symbols.
    /// </summary>
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher) { AddSymbols(watcher); }
    void IPhpLibraryService.Unregister(PhpLanguage.ProjectWatcher watcher) { RemoveSymbols(watcher); }
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher, string fileName) { RemoveFileSymbols(watcher, fileName); }
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher, GlobalCodeSymbol globalCode, string fileName) { AddSymbols(watcher, globalCode, fileName); }

    // Methods implementing IVsSimpleLibrary2 interface

    /// <summary>
    /// Methods implementing IVsSimpleLibrary2 interface. Unimplemented.
    /// </summary>
    public int AddBrowseContainer(VSCOMPONENTSELECTORDATA[] pcdComponent, ref uint pgrfOptions, out string pbstrComponentAdded)
    {
        // Out parameters must be assigned even when the call reports E_NOTIMPL.
        pbstrComponentAdded = null;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Creation of navigation info from description nodes. Unimplemented.
    /// </summary>
    /// <param name="rgSymbolNodes">Array describing the symbol.</param>
    /// <param name="nodeCount">The size of the array.</param>
    /// <param name="ppNavInfo">Resulting navigation info object.</param>
    /// <returns></returns>
    public int CreateNavInfo(SYMBOL_DESCRIPTION_NODE[] rgSymbolNodes, uint nodeCount, out IVsNavInfo ppNavInfo)
    {
        ppNavInfo = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetBrowseContainersForHierarchy(IVsHierarchy pHierarchy, uint listCount, VSBROWSECONTAINER[] browseContainers, uint[] actualCount = null)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Provides unique identifier of the simple object manager.
    /// </summary>
    public int GetGuid(out Guid pguidLibId)
    {
        // The library id is parsed from a string table entry, so that entry must hold a valid GUID
        // string or the constructor throws.
        pguidLibId = new Guid(StringTable.GetString(1632538248));
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the flags of this library.
    /// </summary>
    public int GetLibFlags2(out uint pdwFlags)
    {
        // Marks this as a project-scoped library.
        pdwFlags = (uint)_LIB_FLAGS.LF_PROJECT;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Core method retrieving the class view. It provides a list of symbols to be shown in specific scope.
    /// </summary>
    /// <param name="listType">Type of the requested list.</param>
    /// <param name="flags">Object list filter flags, expected zero.</param>
    /// <param name="pobSrch">Object containing ether search critria</param>
    /// <param name="ppIVsSimpleObjectList2">Simple object list.</param>
    public int GetList2(uint listType,
        uint flags,
        VSOBSEARCHCRITERIA2[] pobSrch,
        out IVsSimpleObjectList2 ppIVsSimpleObjectList2)
    {
        // When the class view feature is switched off, every list request fails with a null list.
        if (!PhpLanguage.CheckFeature(Features.ClassView, true))
        {
            ppIVsSimpleObjectList2 = null;
            return VSConstants.E_FAIL;
        }

        if (pobSrch != null && pobSrch.Length > 0)
        {
            #region determine browse type

            // browse for a particular node
            var navInfo = pobSrch[0].pIVsNavInfo as NavInfo;
            if (navInfo != null)
            {
                // A NavInfo node is only expanded for member lists; any other list type falls
                // through to the E_FAIL at the end.
                if (listType == (uint)_LIB_LISTTYPE.LLT_MEMBERS)
                {
                    ppIVsSimpleObjectList2 = navInfo.CreateObjectList();

                    return VSConstants.S_OK;
                }
            }
            else if (pobSrch[0].eSrchType == VSOBSEARCHTYPE.SO_PRESTRING && listType == (uint)_LIB_LISTTYPE.LLT_MEMBERS)
            {
                string filter = pobSrch[0].szName;
                if (filter.LastIndexOf(':') != -1)
                    filter = filter.Substring(0, filter.LastIndexOf(':'));
            }
            else if (pobSrch[0].eSrchType == VSOBSEARCHTYPE.SO_SUBSTRING)
            {
                // text typed to "search" input field

                var tables = _phpLanguage.parseController.GetSolutionListener().projectWatchers;

                PhpLanguage.ProjectWatcher[] array;

                // The watcher table is copied under its own lock, so the search runs on a snapshot
                // and does not hold the lock while filtering.
                lock (tables) { array = tables.Values.ToArray(); }

                // SelectMany is lazy, so GetFileSymbols is called per watcher only while
                // GetSymbols enumerates, after the lock is released.
                var indexed = array.SelectMany(GetGlobalCodeSymbols);

                string filter = pobSrch[0].szName;
                // An empty or null search text produces no list and ends in E_FAIL.
                if (!string.IsNullOrEmpty(filter))
                {
                    switch ((_LIB_LISTTYPE)listType)
                    {
                        case _LIB_LISTTYPE.LLT_MEMBERS:

                            // ToArray runs the whole deferred search here, before the list is
                            // handed to the caller.
                            ppIVsSimpleObjectList2 = new BaseSymbolList(_phpLanguage, true, GetSymbols(indexed, filter).ToArray());
                            return VSConstants.S_OK;

                    }
                }
            }

            #endregion
        }
        else
        {
            // Reusing one instance keeps the list that the object manager holds the same one that
            // receives change notifications.
            if (_partial == null)
                _partial = new ProjectList(_phpLanguage.parseController.GetSolutionListener());

            ppIVsSimpleObjectList2 = _partial;
            return VSConstants.S_OK;
        }

        // Reached by any criteria and list type combination that no branch above turned into a
        // list.
        ppIVsSimpleObjectList2 = null;
        return VSConstants.E_FAIL;
    }

    /// <summary>
    /// Retrives symbols matching the filter from given global code symbols.
    /// </summary>
    static IEnumerable<BaseSymbol> GetSymbols(IEnumerable<GlobalCodeSymbol> globals, string filter)
    {
        // A null source or empty filter returns the shared empty sequence rather than matching
        // every name.
        if (globals == null || string.IsNullOrEmpty(filter))
            return BaseSymbol.EmptySymbols;

        // Result stays null until some global contributes a category; the final null-coalescing
        // falls back to the empty sequence.
        IEnumerable<BaseSymbol> result = null;
        foreach (var global in globals)
        {
            // Each collection is copied with ToList before filtering, while the name test itself
            // stays deferred until enumeration.
            if (global.HasConstants())
                result = EnumerableExtensions.Concat(result, FilterSymbols(global.GetConstants().ToList(), filter));

            if (global.HasFunctions())
                result = EnumerableExtensions.Concat(result, FilterSymbols(global.GetFunctions().ToList(), filter));

            if (global.HasNamespaces())
                result = EnumerableExtensions.Concat(result, FilterSymbols(global.GetNamespaceSymbols().ToList(), filter));

            if (global.HasClasses())
            {
                result = EnumerableExtensions.Concat(result, FilterSymbols(global.GetClasses().ToList(), filter));

                // Classes contribute their own matches plus their methods and fields; results keep
                // the order constants, functions, namespaces, classes, then each class's members.
                foreach (ClassSymbol typeSymbol in global.GetClasses())
                {
                    result = EnumerableExtensions.Concat(result, FilterSymbols(typeSymbol.GetMethods().ToList(), filter));
                    result = EnumerableExtensions.Concat(result, FilterSymbols(typeSymbol.GetFields().ToList(), filter));
                }
            }
        }

        return result ?? BaseSymbol.EmptySymbols;
    }

    /// <summary>
    /// Filters symbols whose name contains given text.
    /// </summary>
    static IEnumerable<BaseSymbol> FilterSymbols<T>(IEnumerable<T> list, String input) where T : BaseSymbol
    {
        // Case-insensitive ordinal substring test: filter "get" matches both "GetName" and
        // "widget".
        return list.Where(m => (m.GetName().IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0));
    }

    /// <summary>
    /// Retrives global code symbols from given <see cref="PhpLanguage.ProjectWatcher"/>.
    /// </summary>
    static IEnumerable<GlobalCodeSymbol> GetGlobalCodeSymbols(PhpLanguage.ProjectWatcher context)
    {
        // Maps one project watcher to the global code symbols of its files.
        return context.GetFileSymbols();
    }

    /// <summary>
    /// Returns the list of separator commonly used in this library.
    /// </summary>
    public int GetSeparatorStringWithOwnership(out string pSep)
    {
        // Backslash is the PHP namespace separator, used here as the name separator.
        pSep = '\\'.ToString();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Method supporting class view categories.
    /// </summary>
    public int GetSupportedCategoryFields2(int nCategory, out uint pdwCatField)
    {
        pdwCatField = 0;
        switch ((LIB_CATEGORY)nCategory)
        {
            case LIB_CATEGORY.LC_MEMBERTYPE:
                // Only the method member type is advertised for this category.
                pdwCatField = (uint)_LIBCAT_MEMBERTYPE.LCMT_METHOD;
                break;
            case LIB_CATEGORY.LC_MEMBERACCESS:
                // Every access kind is advertised, so no member is hidden by access filtering.
                pdwCatField = (uint)_LIBCAT_MEMBERACCESS.LCMA_PUBLIC | (uint)_LIBCAT_MEMBERACCESS.LCMA_PRIVATE | (uint)_LIBCAT_MEMBERACCESS.LCMA_PROTECTED | (uint)_LIBCAT_MEMBERACCESS.LCMA_PACKAGE | (uint)_LIBCAT_MEMBERACCESS.LCMA_FRIEND | (uint)_LIBCAT_MEMBERACCESS.LCMA_SEALED;
                break;
            case LIB_CATEGORY.LC_LISTTYPE:
                pdwCatField = (uint)_LIB_LISTTYPE.LLT_MEMBERS;
                break;
            case LIB_CATEGORY.LC_VISIBILITY:
                pdwCatField = (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE | (uint)_LIBCAT_VISIBILITY.LCV_HIDDEN;
                break;
            // Unsupported categories report zero fields and fail.
            default:
                pdwCatField = 0;
                return VSConstants.E_FAIL;
        }

        return VSConstants.S_OK;
    }

    public int LoadState(IStream pIStream, LIB_PERSISTTYPE lptType)
    {
        // State persistence is a no-op that still reports success, so the object manager treats
        // load and save as completed.
        return VSConstants.S_OK;
    }

    public int RemoveBrowseContainer(uint dwReserved, string pszLibName)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SaveState(IStream pIStream, LIB_PERSISTTYPE lptType)
    {
        return VSConstants.S_OK;
    }

    public int UpdateCounter(out uint pCurUpdate)
    {
        // The counter stays at zero, so the object manager sees no change count from this library.
        pCurUpdate = 0;
        return VSConstants.S_OK;
    }
}
