// Stands in for the IDE's document window frame: the document's hierarchy and item, its moniker, doc data and doc view.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

public class FakeWindowFrame : WindowFrameStub
{
    public IVsHierarchy Hierarchy; public uint ItemId; public string Moniker; public object DocData, DocView;
    /// What showing the frame does: its document window gets the focus.
    public Action Shown;
    public override int Show() { Shown(); return 0; }
    public override int GetProperty(int propid, out object pvar)
    {
        switch ((__VSFPROPID)propid)
        {
            case __VSFPROPID.VSFPROPID_Hierarchy: pvar = Hierarchy; return 0;
            case __VSFPROPID.VSFPROPID_ItemID: pvar = unchecked((int)ItemId); return 0;
            case __VSFPROPID.VSFPROPID_pszMkDocument: pvar = Moniker; return 0;
            case __VSFPROPID.VSFPROPID_DocData: pvar = DocData; return 0;
            case __VSFPROPID.VSFPROPID_DocView: pvar = DocView; return 0;
            case __VSFPROPID.VSFPROPID_ViewHelper: pvar = ViewHelper; return 0;
        }
        pvar = null; return VSConstants.E_INVALIDARG;
    }
    /// The command target the frame sends its commands to first (a view helper chains the previous one).
    public object ViewHelper;
    public override int SetProperty(int propid, object var)
    {
        if (propid != (int)__VSFPROPID.VSFPROPID_ViewHelper) return VSConstants.E_INVALIDARG;
        ViewHelper = var; return 0;
    }
    public override int QueryViewInterface(ref Guid riid, out IntPtr ppv)
    {
        // The IUnknown of the doc view whatever riid asks for (see FakeServiceProvider.QueryService).
        ppv = Marshal.GetIUnknownForObject(DocView); return 0;
    }
}
