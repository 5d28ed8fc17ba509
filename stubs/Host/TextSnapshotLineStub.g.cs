// Stands in for the IDE's editor text snapshot line (ITextSnapshotLine), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class TextSnapshotLineStub : StubBase, global::Microsoft.VisualStudio.Text.ITextSnapshotLine {
  public virtual string GetText() { Hit("ITextSnapshotLine.GetText"); return default; }
  public virtual string GetTextIncludingLineBreak() { Hit("ITextSnapshotLine.GetTextIncludingLineBreak"); return default; }
  public virtual string GetLineBreakText() { Hit("ITextSnapshotLine.GetLineBreakText"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot Snapshot { get { Hit("ITextSnapshotLine.get_Snapshot"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotSpan Extent { get { Hit("ITextSnapshotLine.get_Extent"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotSpan ExtentIncludingLineBreak { get { Hit("ITextSnapshotLine.get_ExtentIncludingLineBreak"); return default; } }
  public virtual int LineNumber { get { Hit("ITextSnapshotLine.get_LineNumber"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotPoint Start { get { Hit("ITextSnapshotLine.get_Start"); return default; } }
  public virtual int Length { get { Hit("ITextSnapshotLine.get_Length"); return default; } }
  public virtual int LengthIncludingLineBreak { get { Hit("ITextSnapshotLine.get_LengthIncludingLineBreak"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotPoint End { get { Hit("ITextSnapshotLine.get_End"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotPoint EndIncludingLineBreak { get { Hit("ITextSnapshotLine.get_EndIncludingLineBreak"); return default; } }
  public virtual int LineBreakLength { get { Hit("ITextSnapshotLine.get_LineBreakLength"); return default; } }
}
