// Stands in for the IDE's editor text snapshot (ITextSnapshot), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class TextSnapshotStub : StubBase, global::Microsoft.VisualStudio.Text.ITextSnapshot {
  public virtual string GetText(global::Microsoft.VisualStudio.Text.Span @span) { Hit("ITextSnapshot.GetText"); return default; }
  public virtual string GetText(int @startIndex, int @length) { Hit("ITextSnapshot.GetText"); return default; }
  public virtual string GetText() { Hit("ITextSnapshot.GetText"); return default; }
  public virtual char[] ToCharArray(int @startIndex, int @length) { Hit("ITextSnapshot.ToCharArray"); return default; }
  public virtual void CopyTo(int @sourceIndex, char[] @destination, int @destinationIndex, int @count) { Hit("ITextSnapshot.CopyTo"); }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingPoint CreateTrackingPoint(int @position, global::Microsoft.VisualStudio.Text.PointTrackingMode @trackingMode) { Hit("ITextSnapshot.CreateTrackingPoint"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingPoint CreateTrackingPoint(int @position, global::Microsoft.VisualStudio.Text.PointTrackingMode @trackingMode, global::Microsoft.VisualStudio.Text.TrackingFidelityMode @trackingFidelity) { Hit("ITextSnapshot.CreateTrackingPoint"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingSpan CreateTrackingSpan(global::Microsoft.VisualStudio.Text.Span @span, global::Microsoft.VisualStudio.Text.SpanTrackingMode @trackingMode) { Hit("ITextSnapshot.CreateTrackingSpan"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingSpan CreateTrackingSpan(global::Microsoft.VisualStudio.Text.Span @span, global::Microsoft.VisualStudio.Text.SpanTrackingMode @trackingMode, global::Microsoft.VisualStudio.Text.TrackingFidelityMode @trackingFidelity) { Hit("ITextSnapshot.CreateTrackingSpan"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingSpan CreateTrackingSpan(int @start, int @length, global::Microsoft.VisualStudio.Text.SpanTrackingMode @trackingMode) { Hit("ITextSnapshot.CreateTrackingSpan"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingSpan CreateTrackingSpan(int @start, int @length, global::Microsoft.VisualStudio.Text.SpanTrackingMode @trackingMode, global::Microsoft.VisualStudio.Text.TrackingFidelityMode @trackingFidelity) { Hit("ITextSnapshot.CreateTrackingSpan"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshotLine GetLineFromLineNumber(int @lineNumber) { Hit("ITextSnapshot.GetLineFromLineNumber"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshotLine GetLineFromPosition(int @position) { Hit("ITextSnapshot.GetLineFromPosition"); return default; }
  public virtual int GetLineNumberFromPosition(int @position) { return Hit("ITextSnapshot.GetLineNumberFromPosition"); }
  public virtual void Write(global::System.IO.TextWriter @writer, global::Microsoft.VisualStudio.Text.Span @span) { Hit("ITextSnapshot.Write"); }
  public virtual void Write(global::System.IO.TextWriter @writer) { Hit("ITextSnapshot.Write"); }
  public virtual global::Microsoft.VisualStudio.Text.ITextBuffer TextBuffer { get { Hit("ITextSnapshot.get_TextBuffer"); return default; } }
  public virtual global::Microsoft.VisualStudio.Utilities.IContentType ContentType { get { Hit("ITextSnapshot.get_ContentType"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextVersion Version { get { Hit("ITextSnapshot.get_Version"); return default; } }
  public virtual int Length { get { Hit("ITextSnapshot.get_Length"); return default; } }
  public virtual int LineCount { get { Hit("ITextSnapshot.get_LineCount"); return default; } }
  public virtual char this[int @position] { get { Hit("ITextSnapshot.get_Item"); return default; } }
  public virtual global::System.Collections.Generic.IEnumerable<global::Microsoft.VisualStudio.Text.ITextSnapshotLine> Lines { get { Hit("ITextSnapshot.get_Lines"); return default; } }
}
