/*
 * Handles Format Document and Format Selection by letting the rest of the command chain format
 * first and then running its own reformat pass. Both steps run inside one compound action named by
 * a resource string. For a whole document it reformats the source's full document span. For a
 * selection it acts only when the view's buffer is a projection buffer. It then gathers the source
 * spans whose buffer content type is "object", clips the selection to the range they cover in the
 * view, maps that range back to source positions and reformats it. It returns S_OK whatever the
 * chained command returned.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

/// <summary>
/// Reformats the source code after the document or the selection has been formatted.
/// </summary>
internal sealed class SourceSelectionHandler : CommandFilter
{
    #region Private section

    /// <summary>
    /// Initializes a new instance of the <see cref="SourceSelectionHandler"/> class.
    /// </summary>
    /// <param name="vsTextView">The vs text view.</param>
    public SourceSelectionHandler(IVsTextView vsTextView)
        : base(vsTextView)
    {
    }

    protected override Guid CommandSetGuid
    {
        get { return VSConstants.CMDSETID.StandardCommandSet2K_guid; }
    }

    protected override bool IsCommandSupported(uint commandId)
    {
        return (commandId == (uint)VSConstants.VSStd2KCmdID.FORMATDOCUMENT ||
               commandId == (uint)VSConstants.VSStd2KCmdID.FORMATSELECTION);
    }

    protected override int ExecuteCommand(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        bool formatSelection = nCmdID == (uint)VSConstants.VSStd2KCmdID.FORMATSELECTION;
        // The chained command and the reformat below share this compound action, which is disposed
        // when the using block ends.
        using (CreateCompoundAction(formatSelection ? ErrorMessages.ResourceText23() : ErrorMessages.ResourceText22()))
        {
            // Execute any other commands chained
            ExecuteNext(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            if (formatSelection)
            {
                // Only the parts of the projected view that come from buffers of content type
                // "object" are reformatted.
                ReformatSelection(EditorHelpers.GetWpfTextView(TextView).Selection, "object");
            }
            else
            {
                Source src = GetSource();
                EditorHelpers.ReformatSpanInView(src, TextView, src.GetDocumentSpan());
            }
        }
        return VSConstants.S_OK;
    }

    private void ReformatSelection(ITextSelection selection, string contentTypeName)
    {
        // Views that are not projection buffers are left as the chained command left them.
        if ((selection.TextView.TextBuffer as IProjectionBuffer) == null) return;

        var projSnapshot = ((IProjectionBuffer)selection.TextView.TextBuffer).CurrentSnapshot;
        var sourceSpans = projSnapshot.GetSourceSpans();
        var matchingSpans = sourceSpans
            .Where(sp => (sp.Snapshot.TextBuffer.ContentType.TypeName == contentTypeName));

        // firstPoint is set by the first matching span that reaches the selection start. lastPoint
        // is overwritten by every matching span that begins before the selection end, so the last
        // such span wins.
        SnapshotPoint? firstPoint = null;
        SnapshotPoint? lastPoint = null;

        foreach (var sourceSpan in matchingSpans)
        {
            // The start maps with Successor and the end with Predecessor affinity, so a position
            // on a boundary between spans resolves toward this span's own text.
            var startFSPoint = projSnapshot.MapFromSourceSnapshot(sourceSpan.Start, PositionAffinity.Successor);
            var endFSPoint = projSnapshot.MapFromSourceSnapshot(sourceSpan.End, PositionAffinity.Predecessor);
            // Example: a selection of 10..50 and matching spans mapped to 5..20 and 30..60. The
            // first span gives firstPoint 10, because the selection start lies inside it.
            // lastPoint becomes 20 and then 50, so the final range is 10..50.
            if ((firstPoint == null) && endFSPoint.HasValue && (selection.Start.Position.Position <= endFSPoint.Value.Position))
            {
                if (selection.Start.Position < startFSPoint)
                {
                    firstPoint = startFSPoint;
                }
                else
                {
                    firstPoint = selection.Start.Position;
                }
            }
            // This is a lifted comparison: if startFSPoint has no value, it is false and the span
            // does not affect lastPoint.
            if (selection.End.Position > startFSPoint)
            {
                if (selection.End.Position > endFSPoint)
                {
                    lastPoint = endFSPoint;
                }
                else
                {
                    lastPoint = selection.End.Position;
                }
            }
        }
        // An empty selection, a selection that misses every matching span, or a clipped range of
        // zero length stops here without formatting.
        if (firstPoint != null && lastPoint != null && firstPoint.Value < lastPoint.Value)
        {
            var start = projSnapshot.MapToSourceSnapshot(firstPoint.Value.Position);
            var end = projSnapshot.MapToSourceSnapshot(lastPoint.Value.Position);
            // If ToNullableTextSpan yields null for the two mapped positions, nothing is
            // reformatted.
            TextSpan? spanToFormat = EditorHelpers.ToNullableTextSpan(start, end);
            if (spanToFormat != null)
            {
                EditorHelpers.ReformatSpanInView(GetSource(), TextView, spanToFormat.Value);
            }
        }
    }

    #endregion
}
