/*
 * Presents an embedded code view in the coordinates of a secondary buffer, while the real editor
 * view underneath works in the coordinates of the primary buffer. Methods that take positions or
 * spans map them from secondary to primary through the buffer coordinator before calling the inner
 * view. Methods that return positions map them from primary back to secondary. Calls that carry no
 * coordinates go straight to the inner view, and several methods return E_NOTIMPL. The wrapper
 * registers itself as a property of the inner WPF view, so ResolveTextView can go from the plain
 * view back to its wrapper. It also holds a single extra command filter, which AddCommandFilter
 * sets, RemoveCommandFilter clears and GetWordExtent reads.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;

// This implementation is based on IVsTextView implementation,
// however it defines hook for using command filter, which works
// then propper language service wrapper.

internal sealed class TextViewWrapper :
    IVsTextView,
    IConnectionPointContainer,
    IObjectWithSite,
    IVsCompoundAction,
    IVsTextViewEx,
    IVsUserData,
    System.IServiceProvider,
    ISpanMapper
{
    #region Fields

    /// <summary>
    /// Wraps an embedded code view: callers use secondary buffer coordinates, the inner view uses
    /// primary ones, and bufferCoordinator converts between them.
    /// </summary>
    private readonly IVsTextView subView;
    /// <summary>
    /// The same inner view cast to IVsTextViewEx; every IVsTextViewEx member below forwards to it.
    /// </summary>
    private readonly IVsTextViewEx view;
    /// <summary>
    /// Taken from the PhpSource at construction; it does every secondary-to-primary and
    /// primary-to-secondary conversion in this class.
    /// </summary>
    private readonly IVsTextBufferCoordinator bufferCoordinator;
    private readonly PhpSource codeManager;

    /// <summary>
    /// The filter most recently passed to AddCommandFilter, or null. GetWordExtent uses it only
    /// when it also implements IVsTextViewFilter.
    /// </summary>
    internal IOleCommandTarget filterTarget;
    /// <summary>
    /// The filter given to the constructor. It is handed back as the next target on each
    /// AddCommandFilter call.
    /// </summary>
    internal IOleCommandTarget commandTarget;

    #endregion

    #region Constructors
    /// <summary>
    /// codeManager is dereferenced at once, and subView must resolve to a WPF text view, because
    /// the registration below reads its property bag.
    /// </summary>
    public TextViewWrapper(IVsTextView subView, IOleCommandTarget filter, PhpSource codeManager)
    {
        this.subView = subView;
        this.view = subView as IVsTextViewEx;
        this.codeManager = codeManager;
        this.bufferCoordinator = codeManager.GetBufferCoordinator();

        // The filter given to the constructor becomes the next target returned to whoever adds a
        // command filter.
        this.commandTarget = filter;   // language service wrappers has its own command filter

        // Registered on the view's buffer so ResolveTextView can find this wrapper from the plain
        // inner view.
        EditorHelpers.GetWpfTextView(subView).Properties.AddProperty(typeof(TextViewWrapper), this);
    }
    #endregion

    /// <summary>
    /// Returns the PhpSource passed to the constructor.
    /// </summary>
    internal PhpSource GetHost()
    {
        return this.codeManager;
    }

    /// <summary>
    /// Gives the wrapper for a wrapper or for a registered inner view, and null for any view that
    /// has no wrapper registered.
    /// </summary>
    internal static TextViewWrapper FromTextView(IVsTextView view)
    {
        return ResolveTextView(view) as TextViewWrapper;
    }

    /// <summary>
    /// Gives a wrapper back unchanged. Gives an inner view's registered wrapper in its place.
    /// Otherwise gives the view it was passed.
    /// </summary>
    internal static IVsTextView ResolveTextView(IVsTextView view)
    {
        TextViewWrapper wrapper = view as TextViewWrapper;
        // The property lookup is tried only for views that are not already wrappers and that
        // implement IVsUserData.
        if (wrapper == null && view is IVsUserData)
        {
            var textView = EditorHelpers.GetWpfTextView(view);
            if (textView != null)
            {
                try
                {
                    // Failures while reading buffer properties are ignored and the view is
                    // returned unwrapped.
                    if (textView.Properties.TryGetProperty(typeof(TextViewWrapper), out wrapper) && wrapper != null)
                    {
                        view = wrapper;
                    }
                }
                catch { }
            }
        }
        return view;
    }

    /// <summary>
    /// Works the other way from ResolveTextView: a wrapper yields its inner view, and any other
    /// view is returned as it is.
    /// </summary>
    internal static IVsTextView Unwrap(IVsTextView view)
    {
        var wrapper = view as TextViewWrapper;
        if (wrapper != null)
        {
            view = wrapper.subView;
        }
        return view;
    }

    #region IConnectionPointContainer Members
    public int AddCommandFilter(IOleCommandTarget filter, out IOleCommandTarget next)
    {
        // Only one filter is kept; a second call replaces filterTarget and still hands back the
        // original command target.
        next = this.commandTarget;
        this.filterTarget = filter;
        return VSConstants.S_OK;
    }

    public int CenterColumns(int line, int col, int cols)
    {
        // The mapping result is ignored; on failure the unmapped coordinates go to the inner view.
        this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref col, true);
        return this.subView.CenterColumns(line, col, cols);
    }

    /// <summary>
    /// Only the line needs mapping, so a dummy column fills the column argument of the position
    /// mapping.
    /// </summary>
    public int CenterLines(int line, int lines)
    {
        int unused = 0;
        this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref unused, true);
        return this.subView.CenterLines(line, lines);
    }

    /// <summary>
    /// A selection flag carries no coordinates, so the call is passed through with no mapping.
    /// </summary>
    public int ClearSelection(int fMoveToAnchor)
    {
        return this.subView.ClearSelection(fMoveToAnchor);
    }

    public int CloseView()
    {
        return this.subView.CloseView();
    }

    public int EnsureSpanVisible(TextSpan span)
    {
        try
        {
            // A span that cannot be mapped gives E_FAIL instead of scrolling to a wrong place.
            span = this.bufferCoordinator.MapSecondaryToPrimarySpan(span);
        }
        catch
        {
            return VSConstants.E_FAIL;
        }

        return this.subView.EnsureSpanVisible(span);
    }

    /// <summary>
    /// Returns the secondary buffer, not the inner view's own buffer. Callers therefore get the
    /// same coordinate space they use for every other call on the wrapper.
    /// </summary>
    public int GetBuffer(out IVsTextLines buffer)
    {
        buffer = this.bufferCoordinator.GetSecondaryTextLines();
        return VSConstants.S_OK;
    }

    public int GetCaretPos(out int line, out int col)
    {
        // The caret goes the other way, primary to secondary; if either step fails the result is
        // -1, -1 with S_FALSE.
        if (ErrorHandler.Succeeded(this.subView.GetCaretPos(out line, out col)) &&
            ErrorHandler.Succeeded(this.bufferCoordinator.MapPrimaryToSecondaryPosition(ref line, ref col, false)))
            return VSConstants.S_OK;

        line = col = -1;
        return VSConstants.S_FALSE;
    }

    /// <summary>
    /// Not supported; both out values are zeroed before E_NOTIMPL is returned.
    /// </summary>
    public int GetLineAndColumn(int pos, out int line, out int col)
    {
        line = col = 0;
        return VSConstants.E_NOTIMPL;
    }

    public int GetLineHeight(out int line)
    {
        return this.subView.GetLineHeight(out line);
    }

    /// <summary>
    /// Only when the mapping succeeds does the inner view compute pos and vCol, and those values
    /// are not mapped back. On failure both are zeroed and E_FAIL is returned.
    /// </summary>
    public int GetNearestPosition(int line, int col, out int pos, out int vCol)
    {
        if (ErrorHandler.Succeeded(this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref col, false)))
        {
            return this.subView.GetNearestPosition(line, col, out pos, out vCol);
        }

        pos = vCol = 0;
        return VSConstants.E_FAIL;
    }

    /// <summary>
    /// Not supported, and the point array is left untouched.
    /// </summary>
    public int GetPointOfLineColumn(int line, int col, POINT[] point)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Not supported; all four out values are zeroed.
    /// </summary>
    public int GetScrollInfo(int bar, out int min, out int max, out int page, out int pos)
    {
        min = max = page = pos = 0;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Selected text does not depend on coordinates, so it comes straight from the inner view.
    /// </summary>
    public int GetSelectedText(out string text)
    {
        return this.subView.GetSelectedText(out text);
    }

    public int GetSelection(out int startLine, out int startCol, out int endLine, out int endCol)
    {
        // Unlike the other methods, a failure here throws instead of returning the HRESULT.
        ErrorHandler.ThrowOnFailure(this.subView.GetSelection(out startLine, out startCol, out endLine, out endCol));
        // The results of both mappings are ignored. Whatever the coordinator leaves in the
        // variables is what the caller receives.
        this.bufferCoordinator.MapPrimaryToSecondaryPosition(ref startLine, ref startCol, true);
        this.bufferCoordinator.MapPrimaryToSecondaryPosition(ref endLine, ref endCol, true);
        return VSConstants.S_OK;
    }

    public int GetSelectionDataObject(out IDataObject dataObj)
    {
        return this.subView.GetSelectionDataObject(out dataObj);
    }

    public TextSelMode GetSelectionMode()
    {
        return this.subView.GetSelectionMode();
    }

    public int GetSelectionSpan(TextSpan[] pSpan)
    {
        int hr;
        if (ErrorHandler.Succeeded(hr = this.subView.GetSelectionSpan(pSpan)))
        {
            try
            {
                // Only the first span is mapped; a mapping failure leaves it in primary
                // coordinates and returns S_FALSE.
                pSpan[0] = bufferCoordinator.MapPrimaryToSecondarySpan(pSpan[0]);
            }
            catch (COMException)
            {
                hr = VSConstants.S_FALSE;
            }
        }

        return hr;
    }

    /// <summary>
    /// The four coordinates go to the inner view exactly as given, with no secondary-to-primary
    /// mapping.
    /// </summary>
    public int GetTextStream(int top, int left, int bottom, int right, out string text)
    {
        return this.subView.GetTextStream(top, left, bottom, right, out text);
    }

    public IntPtr GetWindowHandle()
    {
        return this.subView.GetWindowHandle();
    }

    /// <summary>
    /// Forwards the call to the command filter, if it is an <see cref="IVsTextViewFilter"/>.
    /// </summary>
    public int GetWordExtent(int line, int col, uint flags, TextSpan[] span)
    {
        // A filter that is not an IVsTextViewFilter, or no filter at all, falls through to S_FALSE
        // below.
        IVsTextViewFilter legacyFilter = this.filterTarget as IVsTextViewFilter;
        if (legacyFilter != null)
        {
            // Only the incoming position is mapped, and the filter writes the word span into the
            // caller's array without a mapping back.
            this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref col, true);
            return legacyFilter.GetWordExtent(line, col, flags, span);
        }
        return VSConstants.S_FALSE;
    }

    public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
    {
        // The caller's array is changed in place to primary coordinates.
        for (int i = 0; i < cSpans; i++)
            rgBaseSpans[i] = bufferCoordinator.MapSecondaryToPrimarySpan(rgBaseSpans[i]);
        return this.subView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
    }

    /// <summary>
    /// Passed straight through, so the buffer given here goes to the inner view and not to the
    /// coordinator.
    /// </summary>
    public int Initialize(IVsTextLines buffer, IntPtr parent, uint flags, INITVIEW[] viewInit)
    {
        return this.subView.Initialize(buffer, parent, flags, viewInit);
    }

    /// <summary>
    /// Not supported, so caret placement for editing goes through SetCaretPos instead.
    /// </summary>
    public int PositionCaretForEditing(int line, int cols)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int RemoveCommandFilter(IOleCommandTarget filter)
    {
        // The filter added through AddCommandFilter is kept here, not in the inner view.
        if (filter != null && filter == this.filterTarget)
        {
            this.filterTarget = null;
            return VSConstants.S_OK;
        }
        // Any filter other than the one this wrapper holds is removed from the inner view.
        return this.subView.RemoveCommandFilter(filter);
    }

    /// <summary>
    /// Only the start of the edit is mapped. The length, the text and the count are passed on
    /// unchanged.
    /// </summary>
    public int ReplaceTextOnLine(int line, int index, int length, string text, int count)
    {
        this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref index, true);
        return this.subView.ReplaceTextOnLine(line, index, length, text, count);
    }

    /// <summary>
    /// Not supported, and the client is never called.
    /// </summary>
    public int RestrictViewRange(int startLine, int endLine, IVsViewRangeClient client)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SendExplicitFocus()
    {
        return this.subView.SendExplicitFocus();
    }

    /// <summary>
    /// Not supported, so the buffer pair stays the one the coordinator gave at construction.
    /// </summary>
    public int SetBuffer(IVsTextLines buffer)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SetCaretPos(int line, int col)
    {
        this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref col, true);
        return this.subView.SetCaretPos(line, col);
    }

    /// <summary>
    /// Not supported; scrolling is reached only through CenterLines, CenterColumns, SetTopLine or
    /// EnsureSpanVisible.
    /// </summary>
    public int SetScrollPosition(int direction, int value)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SetSelection(int startLine, int startCol, int endLine, int endCol)
    {
        int hr;

        // Both ends must map; the first failing HRESULT is returned and the selection is left
        // unchanged.
        if (ErrorHandler.Succeeded(hr = this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref startLine, ref startCol, false)))
            if (ErrorHandler.Succeeded(hr = this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref endLine, ref endCol, false)))
                hr = this.subView.SetSelection(startLine, startCol, endLine, endCol);

        return hr;
    }

    /// <summary>
    /// The selection mode has no coordinates, so it goes straight through.
    /// </summary>
    public int SetSelectionMode(TextSelMode selMode)
    {
        return this.subView.SetSelectionMode(selMode);
    }

    public int SetTopLine(int line)
    {
        int unused = 0;
        // Maps secondary to primary as the other setters do; the column is ignored.
        this.bufferCoordinator.MapSecondaryToPrimaryPosition(ref line, ref unused, true);
        return this.subView.SetTopLine(line);
    }

    /// <summary>
    /// The completion and tip windows are handed to the inner view unchanged.
    /// </summary>
    public int UpdateCompletionStatus(IVsCompletionSet cs, uint updateFlags)
    {
        return this.subView.UpdateCompletionStatus(cs, updateFlags);
    }

    public int UpdateTipWindow(IVsTipWindow tw, uint updateFlags)
    {
        return this.subView.UpdateTipWindow(tw, updateFlags);
    }

    /// <summary>
    /// Not supported; the caption is left to the inner view.
    /// </summary>
    public int UpdateViewFrameCaption()
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Connection points are those of the inner view. A view that does not implement
    /// IConnectionPointContainer makes the cast throw InvalidCastException.
    /// </summary>
    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
    {
        ((IConnectionPointContainer)this.subView).EnumConnectionPoints(out ppEnum);
    }

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
    {
        ((IConnectionPointContainer)this.subView).FindConnectionPoint(ref riid, out ppCP);
    }
    #endregion

    #region IVsTextViewEx Members
    /// <summary>
    /// Marker types carry no coordinates, so they pass through with no mapping.
    /// </summary>
    public int AppendViewOnlyMarkerTypes(uint dwMarkerType, uint[] markerTypes)
    {
        return view.AppendViewOnlyMarkerTypes(dwMarkerType, markerTypes);
    }

    /// <summary>
    /// On success, endLine and endCol come back in the inner view's coordinates without mapping.
    /// </summary>
    public int GetClusterRange(int line, int col, out int endLine, out int endCol, out int clusterSize)
    {
        // A failed call throws ArgumentException instead of returning the HRESULT.
        if (ErrorHandler.Succeeded(view.GetClusterRange(line, col, out endLine, out endCol, out clusterSize)))
        {
            return VSConstants.S_OK;
        }

        throw new ArgumentException();
    }

    public int GetSmartTagRect(RECT[] rect)
    {
        return view.GetSmartTagRect(rect);
    }

    public int GetWindowFrame(out object frame)
    {
        return view.GetWindowFrame(out frame);
    }

    public int InvokeInsertionUI(IVsCompletionSet cs, string bstrImageMoniker, string hintSeparatorText, out IVsInsertionUI insertionUI)
    {
        return view.InvokeInsertionUI(cs, bstrImageMoniker, hintSeparatorText, out insertionUI);
    }

    public int IsCompletorWindowActive()
    {
        return view.IsCompletorWindowActive();
    }

    public int IsExpansionUIActive()
    {
        return view.IsExpansionUIActive();
    }

    public int IsReadOnly()
    {
        return view.IsReadOnly();
    }

    public int PersistOutliningState()
    {
        return view.PersistOutliningState();
    }

    public int RemoveViewOnlyMarkerTypes(uint dwMarkerType, uint[] markerTypes)
    {
        return view.RemoveViewOnlyMarkerTypes(dwMarkerType, markerTypes);
    }

    public int SetBackgroundColorIndex(int colorIndex)
    {
        return view.SetBackgroundColorIndex(colorIndex);
    }

    public int SetHoverWaitTimer()
    {
        return view.SetHoverWaitTimer();
    }

    public int SetIgnoreMarkerTypes(int fIgnoreMarkers, uint[] markerTypes)
    {
        return view.SetIgnoreMarkerTypes(fIgnoreMarkers, markerTypes);
    }

    public int UpdateSmartTagWindow(IVsSmartTagTipWindow smartTag, uint uStatus)
    {
        return view.UpdateSmartTagWindow(smartTag, uStatus);
    }

    #endregion

    #region IVsCompoundAction Members

    /// <summary>
    /// Compound actions are opened, closed, flushed and aborted on the inner view. A
    /// CompoundActionScope built on a wrapper therefore acts on that view.
    /// </summary>
    int IVsCompoundAction.AbortCompoundAction()
    {
        return ((IVsCompoundAction)subView).AbortCompoundAction();
    }

    int IVsCompoundAction.CloseCompoundAction()
    {
        return ((IVsCompoundAction)subView).CloseCompoundAction();
    }

    int IVsCompoundAction.FlushEditActions()
    {
        return ((IVsCompoundAction)subView).FlushEditActions();
    }

    int IVsCompoundAction.OpenCompoundAction(string description)
    {
        return ((IVsCompoundAction)subView).OpenCompoundAction(description);
    }

    #endregion

    #region ISpanMapper Members
    TextSpan ISpanMapper.MapSpan(TextSpan span)
    {
        // Maps a span from secondary to primary coordinates; it throws if the span cannot be
        // mapped.
        return this.bufferCoordinator.MapSecondaryToPrimarySpan(span);
    }

    #endregion

    #region IObjectWithSite Members

    /// <summary>
    /// Site handling belongs to the inner view. GetSite and SetSite fail with InvalidCastException
    /// if it does not implement IObjectWithSite.
    /// </summary>
    void IObjectWithSite.GetSite(ref Guid riid, out IntPtr ppvSite)
    {
        ((IObjectWithSite)subView).GetSite(ref riid, out ppvSite);
    }

    void IObjectWithSite.SetSite(object pUnkSite)
    {
        ((IObjectWithSite)subView).SetSite(pUnkSite);
    }

    #endregion

    #region IServiceProvider Members

    /// <summary>
    /// Services are resolved through the inner view, so the wrapper adds none of its own.
    /// </summary>
    object System.IServiceProvider.GetService(Type serviceType)
    {
        return ((System.IServiceProvider)subView).GetService(serviceType);
    }

    #endregion

    #region IVsUserData Members

    /// <summary>
    /// User data is read from and written to the inner view, so keys set through the wrapper and
    /// keys set on the inner view are the same store.
    /// </summary>
    int IVsUserData.GetData(ref Guid rguidKey, out object pData)
    {
        return ((IVsUserData)subView).GetData(ref rguidKey, out pData);
    }

    int IVsUserData.SetData(ref Guid rguidKey, object data)
    {
        return ((IVsUserData)subView).SetData(ref rguidKey, data);
    }

    #endregion
}
