// Stands in for the IDE's project hierarchies: a project over the files of a folder on disk, and the miscellaneous files project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

public class FakeHierarchy : HierarchyStub
{
    public class Item { public uint Id; public Item Parent; public string Path; public bool IsFolder; public readonly List<Item> Children = new List<Item>(); }
    const int NotFound = unchecked((int)0x80020003); // DISP_E_MEMBERNOTFOUND: the property is not supported
    const uint Root = VSConstants.VSITEMID_ROOT;
    public readonly string Name, Directory, ProjectFile;
    public readonly Guid ProjectGuid = Guid.NewGuid();
    public readonly Item RootItem = new Item { Id = Root, IsFolder = true };
    readonly Dictionary<uint, Item> items = new Dictionary<uint, Item>();
    readonly ConnectionPoint<IVsHierarchyEvents> events = new ConnectionPoint<IVsHierarchyEvents>(null);
    uint nextItem = 1;

    /// A project named after its folder (directory null: the miscellaneous files project, which has none).
    public FakeHierarchy(string name, string directory)
    {
        Name = name; Directory = directory; RootItem.Path = directory;
        ProjectFile = directory == null ? name : System.IO.Path.Combine(directory, name + ".proj");
        items[Root] = RootItem;
    }

    /// The project of every file under the folder, its subfolders as folder items.
    public static FakeHierarchy FromFolder(string folder)
    {
        folder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var h = new FakeHierarchy(System.IO.Path.GetFileName(folder), folder);
        h.AddFolderItems(h.RootItem, folder);
        return h;
    }
    void AddFolderItems(Item parent, string folder)
    {
        foreach (var d in System.IO.Directory.GetDirectories(folder).OrderBy(x => x)) AddFolderItems(NewItem(parent, d, true), d);
        foreach (var f in System.IO.Directory.GetFiles(folder).OrderBy(x => x)) NewItem(parent, f, false);
    }
    Item NewItem(Item parent, string path, bool folder)
    {
        var item = new Item { Id = nextItem++, Parent = parent, Path = path, IsFolder = folder };
        parent.Children.Add(item); items[item.Id] = item; return item;
    }

    public Item Find(string path) => items.Values.FirstOrDefault(i => i.Id != Root && string.Equals(i.Path, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    /// Adds a file item (under the root) and tells the advised sinks, as a project does when a file joins it.
    public Item AddFile(string path)
    {
        var parent = RootItem;
        var prev = parent.Children.LastOrDefault();
        var item = NewItem(parent, System.IO.Path.GetFullPath(path), false);
        foreach (var s in events.Sinks) s.OnItemAdded(parent.Id, prev?.Id ?? VSConstants.VSITEMID_NIL, item.Id);
        return item;
    }
    /// Tells the advised sinks that the item goes, then removes it.
    public void RemoveItem(Item item)
    {
        foreach (var s in events.Sinks) s.OnItemDeleted(item.Id);
        item.Parent.Children.Remove(item); items.Remove(item.Id);
    }

    public override int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie) { events.Advise(pEventSink, out pdwCookie); return 0; }
    public override int UnadviseHierarchyEvents(uint dwCookie) { events.Unadvise(dwCookie); return 0; }

    static int Id(Item i) => i == null ? unchecked((int)VSConstants.VSITEMID_NIL) : unchecked((int)i.Id);
    public override int GetProperty(uint itemid, int propid, out object pvar)
    {
        pvar = null;
        if (!items.TryGetValue(itemid, out var item)) return VSConstants.E_INVALIDARG;
        switch ((__VSHPROPID)propid)
        {
            case __VSHPROPID.VSHPROPID_FirstChild: pvar = Id(item.Children.FirstOrDefault()); return 0;
            case __VSHPROPID.VSHPROPID_NextSibling:
                if (item.Parent == null) { pvar = Id(null); return 0; }
                int at = item.Parent.Children.IndexOf(item);
                pvar = Id(at + 1 < item.Parent.Children.Count ? item.Parent.Children[at + 1] : null); return 0;
            case __VSHPROPID.VSHPROPID_Parent: pvar = Id(item.Parent); return 0;
            case __VSHPROPID.VSHPROPID_Name: case __VSHPROPID.VSHPROPID_Caption: // Name is also ProjectName
                pvar = item.Id == Root ? Name : System.IO.Path.GetFileName(item.Path); return 0;
            case __VSHPROPID.VSHPROPID_ProjectDir: if (item.Id != Root || Directory == null) break; pvar = Directory + System.IO.Path.DirectorySeparatorChar; return 0;
            // The root gives no automation object here, where a real project's root gives its
            // EnvDTE Project; only file items get one, from FakeAutomation.
            case __VSHPROPID.VSHPROPID_ExtObject: if (item.Id == Root || item.IsFolder) break; pvar = FakeAutomation.ProjectItem(item.Path); return 0;
            case __VSHPROPID.VSHPROPID_IsNonSearchable: case __VSHPROPID.VSHPROPID_HasEnumerationSideEffects:
                if (!item.IsFolder) break; pvar = false; return 0;
        }
        return NotFound;
    }

    public override int GetGuidProperty(uint itemid, int propid, out Guid pguid)
    {
        pguid = Guid.Empty;
        if (!items.TryGetValue(itemid, out var item)) return VSConstants.E_INVALIDARG;
        if (propid == (int)__VSHPROPID.VSHPROPID_ProjectIDGuid && itemid == Root) { pguid = ProjectGuid; return 0; }
        if (propid == (int)__VSHPROPID.VSHPROPID_TypeGuid && itemid != Root)
        { pguid = item.IsFolder ? VSConstants.ItemTypeGuid.PhysicalFolder_guid : VSConstants.ItemTypeGuid.PhysicalFile_guid; return 0; }
        return NotFound;
    }

    public override int GetCanonicalName(uint itemid, out string pbstrName)
    {
        pbstrName = null;
        if (!items.TryGetValue(itemid, out var item)) return VSConstants.E_INVALIDARG;
        pbstrName = itemid == Root ? ProjectFile : item.Path; return 0;
    }
}
