// Stands in for the IDE's window frame (IVsWindowFrame), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class WindowFrameStub : StubBase, global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame {
  public virtual int Show() { return Hit("IVsWindowFrame.Show"); }
  public virtual int Hide() { return Hit("IVsWindowFrame.Hide"); }
  public virtual int IsVisible() { return Hit("IVsWindowFrame.IsVisible"); }
  public virtual int ShowNoActivate() { return Hit("IVsWindowFrame.ShowNoActivate"); }
  public virtual int CloseFrame(uint @grfSaveOptions) { return Hit("IVsWindowFrame.CloseFrame"); }
  public virtual int SetFramePos(global::Microsoft.VisualStudio.Shell.Interop.VSSETFRAMEPOS @dwSFP, ref global::System.Guid @rguidRelativeTo, int @x, int @y, int @cx, int @cy) { return Hit("IVsWindowFrame.SetFramePos"); }
  public virtual int GetFramePos(global::Microsoft.VisualStudio.Shell.Interop.VSSETFRAMEPOS[] @pdwSFP, out global::System.Guid @pguidRelativeTo, out int @px, out int @py, out int @pcx, out int @pcy) { @pguidRelativeTo = default; @px = default; @py = default; @pcx = default; @pcy = default; return Hit("IVsWindowFrame.GetFramePos"); }
  public virtual int GetProperty(int @propid, out object @pvar) { @pvar = default; return Hit("IVsWindowFrame.GetProperty"); }
  public virtual int SetProperty(int @propid, object @var) { return Hit("IVsWindowFrame.SetProperty"); }
  public virtual int GetGuidProperty(int @propid, out global::System.Guid @pguid) { @pguid = default; return Hit("IVsWindowFrame.GetGuidProperty"); }
  public virtual int SetGuidProperty(int @propid, ref global::System.Guid @rguid) { return Hit("IVsWindowFrame.SetGuidProperty"); }
  public virtual int QueryViewInterface(ref global::System.Guid @riid, out global::System.IntPtr @ppv) { @ppv = default; return Hit("IVsWindowFrame.QueryViewInterface"); }
  public virtual int IsOnScreen(out int @pfOnScreen) { @pfOnScreen = default; return Hit("IVsWindowFrame.IsOnScreen"); }
}
