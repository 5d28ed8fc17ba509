// Stands in for the IDE's document opening service (SVsUIShellOpenDocument): the open window of a file, else a new one.
using System;
using Microsoft.VisualStudio.Shell.Interop;
using OleSP = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

public class FakeUIShellOpenDocument : UIShellOpenDocumentStub
{
    /// The document window already open for the file, else a new one in the language service its extension is registered for.
    public override int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out OleSP ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame)
    {
        string path = System.IO.Path.GetFullPath(pszMkDocument);
        var window = Ide.Windows.Find(w => string.Equals(w.Path, path, StringComparison.OrdinalIgnoreCase))
            ?? new DocumentWindow(Ide.Languages[System.IO.Path.GetExtension(path).ToLowerInvariant()], path);
        ppSP = null; ppHier = window.Frame.Hierarchy as IVsUIHierarchy; pitemid = window.Frame.ItemId; ppWindowFrame = window.Frame;
        return 0;
    }
}
