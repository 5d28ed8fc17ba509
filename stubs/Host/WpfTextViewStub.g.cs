// Stands in for the IDE's WPF text view (IWpfTextView), generated: each member reports itself through StubBase.Hit until a subclass implements it.
public abstract class WpfTextViewStub : StubBase, global::Microsoft.VisualStudio.Text.Editor.IWpfTextView {
  public virtual global::Microsoft.VisualStudio.Text.Editor.IAdornmentLayer GetAdornmentLayer(string @name) { Hit("IWpfTextView.GetAdornmentLayer"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.Editor.ISpaceReservationManager GetSpaceReservationManager(string @name) { Hit("IWpfTextView.GetSpaceReservationManager"); return default; }
  public virtual global::Microsoft.VisualStudio.Text.Formatting.IWpfTextViewLine GetTextViewLineContainingBufferPosition(global::Microsoft.VisualStudio.Text.SnapshotPoint @bufferPosition) { Hit("IWpfTextView.GetTextViewLineContainingBufferPosition"); return default; }
  public virtual global::System.Windows.FrameworkElement VisualElement { get { Hit("IWpfTextView.get_VisualElement"); return default; } }
  public virtual global::System.Windows.Media.Brush Background { get { Hit("IWpfTextView.get_Background"); return default; } set { Hit("IWpfTextView.set_Background"); } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.IWpfTextViewLineCollection TextViewLines { get { Hit("IWpfTextView.get_TextViewLines"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Formatting.IFormattedLineSource FormattedLineSource { get { Hit("IWpfTextView.get_FormattedLineSource"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Formatting.ILineTransformSource LineTransformSource { get { Hit("IWpfTextView.get_LineTransformSource"); return default; } }
  public virtual double ZoomLevel { get { Hit("IWpfTextView.get_ZoomLevel"); return default; } set { Hit("IWpfTextView.set_ZoomLevel"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.Editor.BackgroundBrushChangedEventArgs> BackgroundBrushChanged { add { Hit("IWpfTextView.add_BackgroundBrushChanged"); } remove { Hit("IWpfTextView.remove_BackgroundBrushChanged"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.Editor.ZoomLevelChangedEventArgs> ZoomLevelChanged { add { Hit("IWpfTextView.add_ZoomLevelChanged"); } remove { Hit("IWpfTextView.remove_ZoomLevelChanged"); } }
  public virtual void DisplayTextLineContainingBufferPosition(global::Microsoft.VisualStudio.Text.SnapshotPoint @bufferPosition, double @verticalDistance, global::Microsoft.VisualStudio.Text.Editor.ViewRelativePosition @relativeTo) { Hit("ITextView.DisplayTextLineContainingBufferPosition"); }
  public virtual void DisplayTextLineContainingBufferPosition(global::Microsoft.VisualStudio.Text.SnapshotPoint @bufferPosition, double @verticalDistance, global::Microsoft.VisualStudio.Text.Editor.ViewRelativePosition @relativeTo, global::System.Nullable<double> @viewportWidthOverride, global::System.Nullable<double> @viewportHeightOverride) { Hit("ITextView.DisplayTextLineContainingBufferPosition"); }
  public virtual global::Microsoft.VisualStudio.Text.SnapshotSpan GetTextElementSpan(global::Microsoft.VisualStudio.Text.SnapshotPoint @point) { Hit("ITextView.GetTextElementSpan"); return default; }
  public virtual void Close() { Hit("ITextView.Close"); }
  public virtual void QueueSpaceReservationStackRefresh() { Hit("ITextView.QueueSpaceReservationStackRefresh"); }
  global::Microsoft.VisualStudio.Text.Formatting.ITextViewLine global::Microsoft.VisualStudio.Text.Editor.ITextView.GetTextViewLineContainingBufferPosition(global::Microsoft.VisualStudio.Text.SnapshotPoint @bufferPosition) { Hit("ITextView.GetTextViewLineContainingBufferPosition"); return default; }
  public virtual bool InLayout { get { Hit("ITextView.get_InLayout"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.IViewScroller ViewScroller { get { Hit("ITextView.get_ViewScroller"); return default; } }
  global::Microsoft.VisualStudio.Text.Editor.ITextViewLineCollection global::Microsoft.VisualStudio.Text.Editor.ITextView.TextViewLines { get { Hit("ITextView.get_TextViewLines"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.ITextCaret Caret { get { Hit("ITextView.get_Caret"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.ITextSelection Selection { get { Hit("ITextView.get_Selection"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITrackingSpan ProvisionalTextHighlight { get { Hit("ITextView.get_ProvisionalTextHighlight"); return default; } set { Hit("ITextView.set_ProvisionalTextHighlight"); } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.ITextViewRoleSet Roles { get { Hit("ITextView.get_Roles"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextBuffer TextBuffer { get { Hit("ITextView.get_TextBuffer"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Projection.IBufferGraph BufferGraph { get { Hit("ITextView.get_BufferGraph"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot TextSnapshot { get { Hit("ITextView.get_TextSnapshot"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextSnapshot VisualSnapshot { get { Hit("ITextView.get_VisualSnapshot"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.ITextViewModel TextViewModel { get { Hit("ITextView.get_TextViewModel"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.ITextDataModel TextDataModel { get { Hit("ITextView.get_TextDataModel"); return default; } }
  public virtual double MaxTextRightCoordinate { get { Hit("ITextView.get_MaxTextRightCoordinate"); return default; } }
  public virtual double ViewportLeft { get { Hit("ITextView.get_ViewportLeft"); return default; } set { Hit("ITextView.set_ViewportLeft"); } }
  public virtual double ViewportTop { get { Hit("ITextView.get_ViewportTop"); return default; } }
  public virtual double ViewportRight { get { Hit("ITextView.get_ViewportRight"); return default; } }
  public virtual double ViewportBottom { get { Hit("ITextView.get_ViewportBottom"); return default; } }
  public virtual double ViewportWidth { get { Hit("ITextView.get_ViewportWidth"); return default; } }
  public virtual double ViewportHeight { get { Hit("ITextView.get_ViewportHeight"); return default; } }
  public virtual double LineHeight { get { Hit("ITextView.get_LineHeight"); return default; } }
  public virtual bool IsClosed { get { Hit("ITextView.get_IsClosed"); return default; } }
  public virtual global::Microsoft.VisualStudio.Text.Editor.IEditorOptions Options { get { Hit("ITextView.get_Options"); return default; } }
  public virtual bool IsMouseOverViewOrAdornments { get { Hit("ITextView.get_IsMouseOverViewOrAdornments"); return default; } }
  public virtual bool HasAggregateFocus { get { Hit("ITextView.get_HasAggregateFocus"); return default; } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.Editor.TextViewLayoutChangedEventArgs> LayoutChanged { add { Hit("ITextView.add_LayoutChanged"); } remove { Hit("ITextView.remove_LayoutChanged"); } }
  public virtual event global::System.EventHandler ViewportLeftChanged { add { Hit("ITextView.add_ViewportLeftChanged"); } remove { Hit("ITextView.remove_ViewportLeftChanged"); } }
  public virtual event global::System.EventHandler ViewportHeightChanged { add { Hit("ITextView.add_ViewportHeightChanged"); } remove { Hit("ITextView.remove_ViewportHeightChanged"); } }
  public virtual event global::System.EventHandler ViewportWidthChanged { add { Hit("ITextView.add_ViewportWidthChanged"); } remove { Hit("ITextView.remove_ViewportWidthChanged"); } }
  public virtual event global::System.EventHandler<global::Microsoft.VisualStudio.Text.Editor.MouseHoverEventArgs> MouseHover { add { Hit("ITextView.add_MouseHover"); } remove { Hit("ITextView.remove_MouseHover"); } }
  public virtual event global::System.EventHandler Closed { add { Hit("ITextView.add_Closed"); } remove { Hit("ITextView.remove_Closed"); } }
  public virtual event global::System.EventHandler LostAggregateFocus { add { Hit("ITextView.add_LostAggregateFocus"); } remove { Hit("ITextView.remove_LostAggregateFocus"); } }
  public virtual event global::System.EventHandler GotAggregateFocus { add { Hit("ITextView.add_GotAggregateFocus"); } remove { Hit("ITextView.remove_GotAggregateFocus"); } }
  public virtual global::Microsoft.VisualStudio.Utilities.PropertyCollection Properties { get { Hit("IPropertyOwner.get_Properties"); return default; } }
}
