// Stands in for the IDE's editor text buffer (ITextBuffer), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class TextBufferStub : StubBase, global::Microsoft.VisualStudio.Text.ITextBuffer {
  public virtual global::Microsoft.VisualStudio.Text.ITextEdit CreateEdit(global::Microsoft.VisualStudio.Text.EditOptions @options, global::System.Nullable<int> @reiteratedVersionNumber, object @editTag) { Hit("ITextBuffer.CreateEdit"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextEdit CreateEdit() { Hit("ITextBuffer.CreateEdit"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.IReadOnlyRegionEdit CreateReadOnlyRegionEdit() { Hit("ITextBuffer.CreateReadOnlyRegionEdit"); return default; }
  public virtual void TakeThreadOwnership() { Hit("ITextBuffer.TakeThreadOwnership"); }
  public virtual bool CheckEditAccess() { Hit("ITextBuffer.CheckEditAccess"); return default; }
  public virtual void ChangeContentType(global::Microsoft.VisualStudio.Utilities.IContentType @newContentType, object @editTag) { Hit("ITextBuffer.ChangeContentType"); }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot Insert(int @position, string @text) { Hit("ITextBuffer.Insert"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot Delete(global::Microsoft.VisualStudio.Text.Span @deleteSpan) { Hit("ITextBuffer.Delete"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot Replace(global::Microsoft.VisualStudio.Text.Span @replaceSpan, string @replaceWith) { Hit("ITextBuffer.Replace"); return default; }
  public virtual bool IsReadOnly(int @position) { Hit("ITextBuffer.IsReadOnly"); return default; }
  public virtual bool IsReadOnly(int @position, bool @isEdit) { Hit("ITextBuffer.IsReadOnly"); return default; }
  public virtual bool IsReadOnly(global::Microsoft.VisualStudio.Text.Span @span) { Hit("ITextBuffer.IsReadOnly"); return default; }
  public virtual bool IsReadOnly(global::Microsoft.VisualStudio.Text.Span @span, bool @isEdit) { Hit("ITextBuffer.IsReadOnly"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.NormalizedSpanCollection GetReadOnlyExtents(global::Microsoft.VisualStudio.Text.Span @span) { Hit("ITextBuffer.GetReadOnlyExtents"); return default; }
  public virtual global::Microsoft.VisualStudio.Utilities.IContentType ContentType { get { Hit("ITextBuffer.get_ContentType"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot CurrentSnapshot { get { Hit("ITextBuffer.get_CurrentSnapshot"); return default; } }
  public virtual bool EditInProgress { get { Hit("ITextBuffer.get_EditInProgress"); return default; } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add { Hit("ITextBuffer.add_ReadOnlyRegionsChanged"); } remove { Hit("ITextBuffer.remove_ReadOnlyRegionsChanged"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.TextContentChangedEventArgs> Changed { add { Hit("ITextBuffer.add_Changed"); } remove { Hit("ITextBuffer.remove_Changed"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.TextContentChangedEventArgs> ChangedLowPriority { add { Hit("ITextBuffer.add_ChangedLowPriority"); } remove { Hit("ITextBuffer.remove_ChangedLowPriority"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.TextContentChangedEventArgs> ChangedHighPriority { add { Hit("ITextBuffer.add_ChangedHighPriority"); } remove { Hit("ITextBuffer.remove_ChangedHighPriority"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.TextContentChangingEventArgs> Changing { add { Hit("ITextBuffer.add_Changing"); } remove { Hit("ITextBuffer.remove_Changing"); } }
  public virtual event global::System.EventHandler PostChanged { add { Hit("ITextBuffer.add_PostChanged"); } remove { Hit("ITextBuffer.remove_PostChanged"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.ContentTypeChangedEventArgs> ContentTypeChanged { add { Hit("ITextBuffer.add_ContentTypeChanged"); } remove { Hit("ITextBuffer.remove_ContentTypeChanged"); } }
  public virtual global::Microsoft.VisualStudio.Utilities.PropertyCollection Properties { get { Hit("IPropertyOwner.get_Properties"); return default; } }
}
