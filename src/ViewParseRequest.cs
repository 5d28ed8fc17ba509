using System;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;

/// <summary>
/// Parse request that moves itself onto the resolved view. Requires a non-null source that has
/// a buffer coordinator, and throws otherwise.
/// </summary>
internal sealed class ViewParseRequest : Microsoft.VisualStudio.Package.ParseRequest
{
    private readonly IVsTextBufferCoordinator coord;

    public ViewParseRequest(int line, int col, TokenInfo info, string text, string fileName,
        ParseReason reason, IVsTextView view, AuthoringSink sink, bool synchronous, PhpSource source)
        : base(line, col, info, text, fileName, reason, view, sink, synchronous)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (!source.HasBufferCoordinator())
        {
            throw new InvalidOperationException();
        }

        // make sure we have a correct buffer in the ParseRequest
        this.coord = source.GetBufferCoordinator();
        IVsTextView correctView = TextViewWrapper.ResolveTextView(view);

        // correct the line and col numbers if we swiched to other view
        if (!Object.ReferenceEquals(correctView, view))
        {
            // Position (0,0) is passed through unmapped. Any other position is mapped from the
            // primary to the secondary buffer before it is stored.
            if (line != 0 || col != 0)
            {
                TextBufferCoordinatorExtensions.MapPrimaryToSecondaryPosition(source.GetBufferCoordinator(), ref line, ref col, true);
            }

            View = correctView;
            Line = line;
            Col = col;
        }
    }
}
