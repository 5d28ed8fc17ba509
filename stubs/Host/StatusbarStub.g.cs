// Stands in for the IDE's status bar (IVsStatusbar), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class StatusbarStub : StubBase, global::Microsoft.VisualStudio.Shell.Interop.IVsStatusbar {
  public virtual int Clear() { return Hit("IVsStatusbar.Clear"); }
  public virtual int SetText(string @pszText) { return Hit("IVsStatusbar.SetText"); }
  public virtual int Progress(ref uint @pdwCookie, int @fInProgress, string @pwszLabel, uint @nComplete, uint @nTotal) { return Hit("IVsStatusbar.Progress"); }
  public virtual int Animation(int @fOnOff, ref object @pvIcon) { return Hit("IVsStatusbar.Animation"); }
  public virtual int SetSelMode(ref object @pvSelMode) { return Hit("IVsStatusbar.SetSelMode"); }
  public virtual int SetInsMode(ref object @pvInsMode) { return Hit("IVsStatusbar.SetInsMode"); }
  public virtual int SetLineChar(ref object @pvLine, ref object @pvChar) { return Hit("IVsStatusbar.SetLineChar"); }
  public virtual int SetXYWH(ref object @pvX, ref object @pvY, ref object @pvW, ref object @pvH) { return Hit("IVsStatusbar.SetXYWH"); }
  public virtual int SetLineColChar(ref object @pvLine, ref object @pvCol, ref object @pvChar) { return Hit("IVsStatusbar.SetLineColChar"); }
  public virtual int IsCurrentUser(global::Microsoft.VisualStudio.Shell.Interop.IVsStatusbarUser @pUser, ref int @pfCurrent) { return Hit("IVsStatusbar.IsCurrentUser"); }
  public virtual int SetColorText(string @pszText, uint @crForeColor, uint @crBackColor) { return Hit("IVsStatusbar.SetColorText"); }
  public virtual int GetText(out string @pszText) { @pszText = default; return Hit("IVsStatusbar.GetText"); }
  public virtual int FreezeOutput(int @fFreeze) { return Hit("IVsStatusbar.FreezeOutput"); }
  public virtual int IsFrozen(out int @pfFrozen) { @pfFrozen = default; return Hit("IVsStatusbar.IsFrozen"); }
  public virtual int GetFreezeCount(out int @plCount) { @plCount = default; return Hit("IVsStatusbar.GetFreezeCount"); }
}
