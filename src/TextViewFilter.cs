/*
 * Presents a PHP block embedded in a host document to the language service as an ordinary text
 * view and code window. Buffer reads and edits go to the PhpSource's text lines, while caret,
 * selection, brace and pop-up updates are forwarded to the IntelliSense host. Only span visibility
 * passes through the buffer coordinator to the host's primary buffer. Command filters are kept in
 * the order they were added, so each new filter is given the previous one as its next target, and
 * the chain ends at the host's command target.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The view of PHP contained in another document, as the language service sees it: its buffer is the
/// secondary one, caret, selection and pop-ups are the IntelliSense host's (in secondary coordinates),
/// and the command filters added to it chain up to the host's next command target. The view filters
/// of the language service may advise its view events; the view raises none of its own. It is the
/// primary view of its own code window, and its frame's project item is the page's.
/// </summary>
internal sealed class TextViewFilter : IVsTextView, IVsCodeWindow, IConnectionPointContainer, IConnectionPoint
{
    /// <summary>
    /// Used only by EnsureSpanVisible, after the span has been mapped into primary coordinates.
    /// </summary>
    private readonly IVsContainedLanguageHost host;
    private readonly IVsIntellisenseHost intellisenseHost;
    /// <summary>
    /// Maps secondary-buffer spans to the primary buffer; nothing maps in the other direction.
    /// </summary>
    private readonly IVsTextBufferCoordinator bufferCoordinator;
    /// <summary>
    /// The end of the filter chain, handed to the first filter that is added.
    /// </summary>
    private readonly IOleCommandTarget nextCommandTarget;
    private readonly PhpSource source;
    private readonly IVsHierarchy hierarchy;
    private readonly uint itemId;
    /// <summary>
    /// Ordered by addition, so the last entry is the head of the chain that receives commands
    /// first.
    /// </summary>
    private readonly List<IOleCommandTarget> filters = new List<IOleCommandTarget>();
    /// <summary>
    /// The last cookie handed out by Advise, counting up from 1.
    /// </summary>
    private uint lastCookie;

    public TextViewFilter(IVsContainedLanguageHost host, IVsIntellisenseHost intellisenseHost, IVsTextBufferCoordinator bufferCoordinator, IOleCommandTarget nextCommandTarget, PhpSource source, IVsHierarchy hierarchy, uint itemId)
    {
        this.host = host;
        this.intellisenseHost = intellisenseHost;
        this.bufferCoordinator = bufferCoordinator;
        this.nextCommandTarget = nextCommandTarget;
        this.source = source;
        this.hierarchy = hierarchy;
        this.itemId = itemId;
    }

    /// <summary>
    /// The page's hierarchy and item, which a window frame tells of its view.
    /// </summary>
    public bool GetFrameInfo(out IVsHierarchy hierarchy, out uint itemId)
    {
        hierarchy = this.hierarchy;
        itemId = this.itemId;
        return true;
    }

    /// <summary>
    /// The command filter added last, the first of the chain.
    /// </summary>
    public IVsTextViewFilter GetLast()
    {
        // This is null when no filter has been added, and also when the last filter is only a
        // command target and not an IVsTextViewFilter.
        return filters.Count > 0 ? filters[filters.Count - 1] as IVsTextViewFilter : null;
    }

    public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
    {
        // Adding A and then B links A to nextCommandTarget and B to A, so commands reach B, then
        // A, then the host.
        ppNextCmdTarg = filters.Count > 0 ? filters[filters.Count - 1] : nextCommandTarget;
        filters.Add(pNewCmdTarg);
        return VSConstants.S_OK;
    }

    public int RemoveCommandFilter(IOleCommandTarget pCmdTarg)
    {
        // List.Remove drops the first equal entry; a filter that was never added gives
        // E_INVALIDARG.
        return filters.Remove(pCmdTarg) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
    }

    public int CloseView()
    {
        // After this, the next filter to be added is linked straight to the host's command target
        // again.
        filters.Clear();
        return VSConstants.S_OK;
    }

    public int GetBuffer(out IVsTextLines ppBuffer)
    {
        ppBuffer = source.GetTextLines();
        return VSConstants.S_OK;
    }

    public int GetCaretPos(out int piLine, out int piColumn) => intellisenseHost.GetContextCaretPos(out piLine, out piColumn);

    public int SetCaretPos(int iLine, int iColumn) => intellisenseHost.SetContextCaretPos(iLine, iColumn);

    public int GetSelectionSpan(TextSpan[] pSpan) => intellisenseHost.GetContextSelection(pSpan);

    public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
    {
        TextSpan[] span = new TextSpan[1];
        // A failed call still fills the out values, and they then come from the zeroed span that
        // was just allocated.
        int hr = intellisenseHost.GetContextSelection(span);
        piAnchorLine = span[0].iStartLine;
        piAnchorCol = span[0].iStartIndex;
        piEndLine = span[0].iEndLine;
        piEndCol = span[0].iEndIndex;
        return hr;
    }

    public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol) => intellisenseHost.SetContextSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol);

    public int GetSelectedText(out string pbstrText)
    {
        TextSpan[] span = new TextSpan[1];
        pbstrText = null;
        int hr = intellisenseHost.GetContextSelection(span);
        // pbstrText stays null when the host cannot report a selection. Otherwise the text is read
        // from the secondary buffer with the selection's coordinates.
        return ErrorHandler.Succeeded(hr) ? GetTextStream(span[0].iStartLine, span[0].iStartIndex, span[0].iEndLine, span[0].iEndIndex, out pbstrText) : hr;
    }

    public int GetTextStream(int iTopLine, int iTopCol, int iBottomLine, int iBottomCol, out string pbstrText) => source.GetTextLines().GetLineText(iTopLine, iTopCol, iBottomLine, iBottomCol, out pbstrText);

    public int ReplaceTextOnLine(int iLine, int iStartCol, int iCharsToReplace, string pszNewText, int iNewLen)
    {
        // A one-line replace: the end column is the start column plus the replaced count. Only the
        // first iNewLen characters of pszNewText are used, and Substring throws if iNewLen exceeds
        // the string's length.
        source.SetText(iLine, iStartCol, iLine, iStartCol + iCharsToReplace, pszNewText.Substring(0, iNewLen));
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The host shows the span in the primary buffer.
    /// </summary>
    public int EnsureSpanVisible(TextSpan span)
    {
        TextSpan[] primary = new TextSpan[1];
        // On a failed mapping the host is never asked, and the mapping's HRESULT is returned
        // unchanged.
        int hr = bufferCoordinator.MapSecondaryToPrimarySpan(span, primary);
        return ErrorHandler.Succeeded(hr) ? host.EnsureSpanVisible(primary[0]) : hr;
    }

    public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan)
    {
        IVsTextViewFilter filter = GetLast();
        // Word extents come from the head filter. With no such filter the view reports S_FALSE.
        return filter != null ? filter.GetWordExtent(iLine, iCol, dwFlags, pSpan) : VSConstants.S_FALSE;
    }

    public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans) => intellisenseHost.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);

    public int UpdateCompletionStatus(IVsCompletionSet pCompSet, uint dwFlags) => intellisenseHost.UpdateCompletionStatus(pCompSet, dwFlags);

    public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags) => intellisenseHost.UpdateTipWindow(pTipWindow, dwFlags);

    public IntPtr GetWindowHandle()
    {
        IntPtr hwnd;
        // A failing host yields IntPtr.Zero instead of an error code.
        return ErrorHandler.Succeeded(intellisenseHost.GetHostWindow(out hwnd)) ? hwnd : IntPtr.Zero;
    }

    #region View events

    /// <summary>
    /// Only the text view events interface is offered as a connection point; any other IID yields
    /// null.
    /// </summary>
    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) => ppCP = riid == typeof(IVsTextViewEvents).GUID ? this : null;
    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => ppEnum = null;
    public void GetConnectionInterface(out Guid pIID) => pIID = typeof(IVsTextViewEvents).GUID;
    public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = this;
    /// <summary>
    /// The sink is not stored, and each call simply returns the next cookie.
    /// </summary>
    public void Advise(object pUnkSink, out uint pdwCookie) => pdwCookie = ++lastCookie;
    public void Unadvise(uint dwCookie) { }
    public void EnumConnections(out IEnumConnections ppEnum) => ppEnum = null;

    #endregion

    #region Code window

    /// <summary>
    /// The view serves as its own code window, so the primary view and the last active view are
    /// both this object.
    /// </summary>
    public int GetPrimaryView(out IVsTextView ppView) { ppView = this; return VSConstants.S_OK; }
    public int GetLastActiveView(out IVsTextView ppView) { ppView = this; return VSConstants.S_OK; }
    /// <summary>
    /// There is never a second view, because a contained block is shown only in the host's editor.
    /// </summary>
    public int GetSecondaryView(out IVsTextView ppView) { ppView = null; return VSConstants.E_NOTIMPL; }
    public int SetViewClassID(ref Guid clsidView) => VSConstants.E_NOTIMPL;
    public int GetViewClassID(out Guid pclsidView) { pclsidView = Guid.Empty; return VSConstants.E_NOTIMPL; }
    public int SetBaseEditorCaption(string[] pszBaseEditorCaption) => VSConstants.E_NOTIMPL;
    public int GetEditorCaption(READONLYSTATUS dwReadOnly, out string pbstrEditorCaption) { pbstrEditorCaption = null; return VSConstants.E_NOTIMPL; }
    public int Close() => VSConstants.E_NOTIMPL;

    #endregion

    #region Not available in a contained view

    public int CenterColumns(int iLine, int iLeftCol, int iColCount) => VSConstants.E_NOTIMPL;
    public int CenterLines(int iTopLine, int iCount) => VSConstants.E_NOTIMPL;
    public int ClearSelection(int fMoveToAnchor) => VSConstants.E_NOTIMPL;
    public int GetLineAndColumn(int iPos, out int piLine, out int piIndex) { piLine = piIndex = 0; return VSConstants.E_NOTIMPL; }
    public int GetLineHeight(out int piLineHeight) { piLineHeight = 0; return VSConstants.E_NOTIMPL; }
    public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces) { piPos = piVirtualSpaces = 0; return VSConstants.E_NOTIMPL; }
    public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt) => VSConstants.E_NOTIMPL;
    public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit) { piMinUnit = piMaxUnit = piVisibleUnits = piFirstVisibleUnit = 0; return VSConstants.E_NOTIMPL; }
    public int GetSelectionDataObject(out IDataObject ppIDataObject) { ppIDataObject = null; return VSConstants.E_NOTIMPL; }
    /// <summary>
    /// This is the one member here that answers with a value rather than E_NOTIMPL; it reports
    /// stream selection. All the other members zero their out parameters before failing.
    /// </summary>
    public TextSelMode GetSelectionMode() => TextSelMode.SM_STREAM;
    public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView) => VSConstants.E_NOTIMPL;
    public int PositionCaretForEditing(int iLine, int cIndentLevels) => VSConstants.E_NOTIMPL;
    public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient) => VSConstants.E_NOTIMPL;
    public int SendExplicitFocus() => VSConstants.E_NOTIMPL;
    public int SetBuffer(IVsTextLines pBuffer) => VSConstants.E_NOTIMPL;
    public int SetScrollPosition(int iBar, int iFirstVisibleUnit) => VSConstants.E_NOTIMPL;
    public int SetSelectionMode(TextSelMode iSelMode) => VSConstants.E_NOTIMPL;
    public int SetTopLine(int iBaseLine) => VSConstants.E_NOTIMPL;
    public int UpdateViewFrameCaption() => VSConstants.E_NOTIMPL;

    #endregion
}
