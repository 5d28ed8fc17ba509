// Stands in for the IDE's project hierarchy (IVsHierarchy), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class HierarchyStub : StubBase, global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy {
  public virtual int SetSite(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider @psp) { return Hit("IVsHierarchy.SetSite"); }
  public virtual int GetSite(out global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider @ppSP) { @ppSP = default; return Hit("IVsHierarchy.GetSite"); }
  public virtual int QueryClose(out int @pfCanClose) { @pfCanClose = default; return Hit("IVsHierarchy.QueryClose"); }
  public virtual int Close() { return Hit("IVsHierarchy.Close"); }
  public virtual int GetGuidProperty(uint @itemid, int @propid, out global::System.Guid @pguid) { @pguid = default; return Hit("IVsHierarchy.GetGuidProperty"); }
  public virtual int SetGuidProperty(uint @itemid, int @propid, ref global::System.Guid @rguid) { return Hit("IVsHierarchy.SetGuidProperty"); }
  public virtual int GetProperty(uint @itemid, int @propid, out object @pvar) { @pvar = default; return Hit("IVsHierarchy.GetProperty"); }
  public virtual int SetProperty(uint @itemid, int @propid, object @var) { return Hit("IVsHierarchy.SetProperty"); }
  public virtual int GetNestedHierarchy(uint @itemid, ref global::System.Guid @iidHierarchyNested, out global::System.IntPtr @ppHierarchyNested, out uint @pitemidNested) { @ppHierarchyNested = default; @pitemidNested = default; return Hit("IVsHierarchy.GetNestedHierarchy"); }
  public virtual int GetCanonicalName(uint @itemid, out string @pbstrName) { @pbstrName = default; return Hit("IVsHierarchy.GetCanonicalName"); }
  public virtual int ParseCanonicalName(string @pszName, out uint @pitemid) { @pitemid = default; return Hit("IVsHierarchy.ParseCanonicalName"); }
  public virtual int Unused0() { return Hit("IVsHierarchy.Unused0"); }
  public virtual int AdviseHierarchyEvents(global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchyEvents @pEventSink, out uint @pdwCookie) { @pdwCookie = default; return Hit("IVsHierarchy.AdviseHierarchyEvents"); }
  public virtual int UnadviseHierarchyEvents(uint @dwCookie) { return Hit("IVsHierarchy.UnadviseHierarchyEvents"); }
  public virtual int Unused1() { return Hit("IVsHierarchy.Unused1"); }
  public virtual int Unused2() { return Hit("IVsHierarchy.Unused2"); }
  public virtual int Unused3() { return Hit("IVsHierarchy.Unused3"); }
  public virtual int Unused4() { return Hit("IVsHierarchy.Unused4"); }
}
