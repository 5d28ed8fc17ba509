// Stands in for the IDE's WPF text view host (IWpfTextViewHost), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class WpfTextViewHostStub : StubBase, global::Microsoft.VisualStudio.Text.Editor.IWpfTextViewHost {
  public virtual void Close() { Hit("IWpfTextViewHost.Close"); }
  public virtual global::Microsoft.VisualStudio.Text.Editor.IWpfTextViewMargin GetTextViewMargin(string @marginName) { Hit("IWpfTextViewHost.GetTextViewMargin"); return default; }
  public virtual bool IsClosed { get { Hit("IWpfTextViewHost.get_IsClosed"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.IWpfTextView TextView { get { Hit("IWpfTextViewHost.get_TextView"); return default; } }
  public virtual global::System.Windows.Controls.Control HostControl { get { Hit("IWpfTextViewHost.get_HostControl"); return default; } }
  public virtual event global::System.EventHandler Closed { add { Hit("IWpfTextViewHost.add_Closed"); } remove { Hit("IWpfTextViewHost.remove_Closed"); } }
}
