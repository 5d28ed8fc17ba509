/*
 * Top-level object-browser list of solution projects, with one row for each project watcher that
 * either has files or is open. GetProjects builds the filtered snapshot and a parallel array of
 * cached child lists on demand, and Reset discards both together so the next access rebuilds them
 * from the solution listener. Expanding a project yields a SymbolBrowserList that is cached by
 * index. Library-service callbacks either reset the snapshot or forward file removals and symbol
 * changes to the cached child list of the matching project.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;
using LIB_CATEGORY2 = Microsoft.VisualStudio.Shell.Interop._LIB_CATEGORY2;

internal sealed class ProjectList : PhpSimpleObjectList, IPhpLibraryService
{
    #region fields and initialization

    /// <summary>
    /// Source of the project watcher dictionary and of the language service passed to the base
    /// list.
    /// </summary>
    private readonly PhpLanguage.SolutionListener solutionListener;
    /// <summary>
    /// Null means the snapshot must be rebuilt; when set, lists has the same length and index i of
    /// each array refers to the same project.
    /// </summary>
    private PhpLanguage.ProjectWatcher[] projects;
    private SymbolBrowserList[] lists;

    public ProjectList(PhpLanguage.SolutionListener solutionListener)
        : base(solutionListener.languageService, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS)
    {
        this.solutionListener = solutionListener;
    }

    /// <summary>
    /// Copies the watchers while holding the dictionary's lock, then filters outside it. For
    /// example, three watchers where one is closed and has no files give projects and lists of
    /// length 2.
    /// </summary>
    private PhpLanguage.ProjectWatcher[] GetProjects()
    {
        if (this.projects == null)
        {
            var watchers = solutionListener.projectWatchers;
            PhpLanguage.ProjectWatcher[] all;
            lock (watchers)
            {
                all = watchers.Values.ToArray();
            }
            this.projects = all.Where(p => p.GetFileCount() > 0 || p.IsOpen()).ToArray();
            this.lists = new SymbolBrowserList[this.projects.Length];
        }
        return this.projects;
    }

    #endregion

    #region overrides

    /// <summary>
    /// A project listed only because it is open, with no files, is shown but cannot be expanded.
    /// </summary>
    protected override bool IsExpandable(int index)
    {
        return GetProjects()[index].GetFileCount() > 0;
    }

    protected override int CountItems()
    {
        return GetProjects().Length;
    }

    protected override string GetText(int index)
    {
        var p = GetProjects()[index];

        string name = p.GetProjectName();

        if (p.IsOpen())
        {
            return name;
        }

        // Closed projects get the suffix appended, and Trim removes any surrounding whitespace
        // from the combined text.
        return (name + StringTable.GetString(1632538316)).Trim();
    }

    protected override int GetImageIndex(int index)
    {
        return 0;
    }

    /// <summary>
    /// Inheritance, node type and hierarchy categories return fixed values, and member access is
    /// derived from GetImageIndex, which is always 0 here.
    /// </summary>
    protected override uint GetCategoryValue(int index, LIB_CATEGORY category)
    {
        switch (category)
        {
            case (LIB_CATEGORY)LIB_CATEGORY2.LC_MEMBERINHERITANCE:
                return 4u;
            case LIB_CATEGORY.LC_NODETYPE:
                return 2u;
            case (LIB_CATEGORY)LIB_CATEGORY2.LC_HIERARCHYTYPE:
                return 1u;
            case LIB_CATEGORY.LC_MEMBERACCESS:
                return (uint)PhpSimpleObjectList.GetMemberAccess(this.GetImageIndex(index));
            case LIB_CATEGORY.LC_VISIBILITY:
                return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;
            case LIB_CATEGORY.LC_LISTTYPE:
                return (uint)_LIB_LISTTYPE.LLT_NAMESPACES;
            default:
                return 0;
        }
    }

    protected override IVsSimpleObjectList2 GetChildList(int index, _LIB_LISTTYPE type)
    {
        if (type == _LIB_LISTTYPE.LLT_NAMESPACES)
        {
            var p = GetProjects()[index];
            var references = this.lists;
            // The child list is created on first expansion and stored, so later callbacks for that
            // project can reach it through the same index.
            return references[index] ?? (references[index] = new SymbolBrowserList(p, type, null));
        }

        return null;
    }

    /// <summary>
    /// Starts from icon 0 and no image list. The hierarchy's root icon list is used only when the
    /// property call succeeds and yields an int. Its icon index is read only after the image list
    /// has been obtained. Only data[0] is filled.
    /// </summary>
    public override int GetDisplayData(uint index, VSTREEDISPLAYDATA[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(StringTable.GetString(1632538349));
        }

        int defaultIcon = this.GetImageIndex((int)index);
        IntPtr defaultImageList = IntPtr.Zero;

        var p = this.GetProjects()[index];

        object imageList;
        if (ErrorHandler.Succeeded(p.GetHierarchy().GetProperty(
                              VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_IconImgList, out imageList)) &&
            imageList is int)
        {
            defaultImageList = new IntPtr((int)imageList);

            if (ErrorHandler.Succeeded(p.GetHierarchy().GetProperty(
                      VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_IconIndex, out imageList)) &&
                imageList is int)
            {
                defaultIcon = (int)imageList;
            }
        }

        data[0].hImageList = defaultImageList;
        data[0].Image = (ushort)defaultIcon;
        data[0].SelectedImage = (ushort)defaultIcon;
        return VSConstants.S_OK;
    }

    public override int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string text)
    {
        if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
        {
            text = this.GetText((int)index);
            return VSConstants.S_OK;
        }

        text = null;
        return VSConstants.S_FALSE;
    }

    public override int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE ttt, out string text)
    {
        text = this.GetProjects()[index].GetFullName();

        return VSConstants.S_OK;
    }

    public override int FillDescription2(uint index, uint dwFlags, IVsObjectBrowserDescription3 pobDesc)
    {
        var p = this.GetProjects()[index];

        pobDesc.AddDescriptionText3(ErrorMessages.ResourceText46() + StringTable.GetString(1632535116), VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
        pobDesc.AddDescriptionText3(p.GetProjectName(), VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
        pobDesc.AddDescriptionText3(string.Format(StringTable.GetString(1632538361), p.IsOpen() ? ErrorMessages.ResourceText37() : ErrorMessages.ResourceText27()), VSOBDESCRIPTIONSECTION.OBDS_MISC, null);

        return VSConstants.S_OK;
    }

    #endregion

    #region IPhpLibraryService

    /// <summary>
    /// Compares against the current snapshot; returns -1 when no snapshot exists or the project is
    /// not in it, so callbacks arriving before the first listing have no effect.
    /// </summary>
    private int GetIndex(PhpLanguage.ProjectWatcher project)
    {
        PhpLanguage.ProjectWatcher[] projects = this.projects;
        if (project != null && projects != null)
        {
            return Array.IndexOf(projects, project);
        }
        return -1;
    }

    /// <summary>
    /// Both arrays are cleared together under the instance lock so their indices stay aligned, and
    /// CurrentCounter is raised to mark the change.
    /// </summary>
    private void Reset()
    {
        lock (this)
        {
            this.projects = null;
            this.lists = null;
            this.CurrentCounter++;
        }
    }

    #region IPhpLibraryService Members

    /// <summary>
    /// Resets on any change, whether or not the project is already listed.
    /// </summary>
    public void OnItemChanged(PhpLanguage.ProjectWatcher project)
    {
        Reset();
    }

    /// <summary>
    /// Resets only when the removed project is in the current snapshot.
    /// </summary>
    public void OnItemRemoved(PhpLanguage.ProjectWatcher project)
    {
        int projectIndex = this.GetIndex(project);

        if (projectIndex >= 0)
        {
            Reset();
        }
    }

    /// <summary>
    /// Forwards only when a child list has been built for that project; the bounds check guards
    /// against a lists array that was replaced after the index was found.
    /// </summary>
    public void OnFileRemoved(PhpLanguage.ProjectWatcher project, string fileName)
    {
        int projectIndex = this.GetIndex(project);
        SymbolBrowserList[] lists = this.lists;
        if (projectIndex >= 0 && lists != null && projectIndex < lists.Length && lists[projectIndex] != null)
        {
            lists[projectIndex].RemoveByName(project, fileName);
        }
    }

    public void OnItemSymbolChanged(PhpLanguage.ProjectWatcher project, GlobalCodeSymbol symbol, string name)
    {
        int projectIndex = this.GetIndex(project);
        SymbolBrowserList[] lists = this.lists;
        if (projectIndex >= 0 && lists != null && projectIndex < lists.Length && lists[projectIndex] != null)
        {
            lists[projectIndex].UpdateFromCodeSymbol(project, symbol, name);
        }
    }

    /// <summary>
    /// The explicit interface members route to the handlers above: registration resets,
    /// unregistration resets when the project is listed, and the two overloads that take a file
    /// name forward to the file-removal and symbol-change handlers.
    /// </summary>
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher) { OnItemChanged(watcher); }
    void IPhpLibraryService.Unregister(PhpLanguage.ProjectWatcher watcher) { OnItemRemoved(watcher); }
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher, string fileName) { OnFileRemoved(watcher, fileName); }
    void IPhpLibraryService.Register(PhpLanguage.ProjectWatcher watcher, GlobalCodeSymbol globalCode, string fileName) { OnItemSymbolChanged(watcher, globalCode, fileName); }

    #endregion

    #endregion
}
