// Stands in for the IDE's component manager (IOleComponentManager), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class ComponentManagerStub : StubBase, global::Microsoft.VisualStudio.OLE.Interop.IOleComponentManager {
  public virtual void QueryService(ref global::System.Guid @guidService, ref global::System.Guid @iid, out global::System.IntPtr @ppvObj) { @ppvObj = default; Hit("IOleComponentManager.QueryService"); }
  public virtual int FReserved1(uint @dwReserved, uint @message, global::System.IntPtr @wParam, global::System.IntPtr @lParam) { return Hit("IOleComponentManager.FReserved1"); }
  public virtual int FRegisterComponent(global::Microsoft.VisualStudio.OLE.Interop.IOleComponent @piComponent, global::Microsoft.VisualStudio.OLE.Interop.OLECRINFO[] @pcrinfo, out uint @pdwComponentID) { @pdwComponentID = default; return Hit("IOleComponentManager.FRegisterComponent"); }
  public virtual int FRevokeComponent(uint @dwComponentID) { return Hit("IOleComponentManager.FRevokeComponent"); }
  public virtual int FUpdateComponentRegistration(uint @dwComponentID, global::Microsoft.VisualStudio.OLE.Interop.OLECRINFO[] @pcrinfo) { return Hit("IOleComponentManager.FUpdateComponentRegistration"); }
  public virtual int FOnComponentActivate(uint @dwComponentID) { return Hit("IOleComponentManager.FOnComponentActivate"); }
  public virtual int FSetTrackingComponent(uint @dwComponentID, int @fTrack) { return Hit("IOleComponentManager.FSetTrackingComponent"); }
  public virtual void OnComponentEnterState(uint @dwComponentID, uint @uStateID, uint @uContext, uint @cpicmExclude, global::Microsoft.VisualStudio.OLE.Interop.IOleComponentManager[] @rgpicmExclude, uint @dwReserved) { Hit("IOleComponentManager.OnComponentEnterState"); }
  public virtual int FOnComponentExitState(uint @dwComponentID, uint @uStateID, uint @uContext, uint @cpicmExclude, global::Microsoft.VisualStudio.OLE.Interop.IOleComponentManager[] @rgpicmExclude) { return Hit("IOleComponentManager.FOnComponentExitState"); }
  public virtual int FInState(uint @uStateID, global::System.IntPtr @pvoid) { return Hit("IOleComponentManager.FInState"); }
  public virtual int FContinueIdle() { return Hit("IOleComponentManager.FContinueIdle"); }
  public virtual int FPushMessageLoop(uint @dwComponentID, uint @uReason, global::System.IntPtr @pvLoopData) { return Hit("IOleComponentManager.FPushMessageLoop"); }
  public virtual int FCreateSubComponentManager(object @piunkOuter, object @piunkServProv, ref global::System.Guid @riid, out global::System.IntPtr @ppvObj) { @ppvObj = default; return Hit("IOleComponentManager.FCreateSubComponentManager"); }
  public virtual int FGetParentComponentManager(out global::Microsoft.VisualStudio.OLE.Interop.IOleComponentManager @ppicm) { @ppicm = default; return Hit("IOleComponentManager.FGetParentComponentManager"); }
  public virtual int FGetActiveComponent(uint @dwgac, out global::Microsoft.VisualStudio.OLE.Interop.IOleComponent @ppic, global::Microsoft.VisualStudio.OLE.Interop.OLECRINFO[] @pcrinfo, uint @dwReserved) { @ppic = default; return Hit("IOleComponentManager.FGetActiveComponent"); }
}
