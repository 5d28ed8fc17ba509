using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using static PHP.VisualStudio.PhalangerLanguageService.PhpLanguage;
using OleCommandConstants = Microsoft.VisualStudio.OLE.Interop.Constants;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

/// <summary>
/// Base command target.
/// </summary>
internal abstract partial class CommandFilter : IOleCommandTarget
{
    #region GUID

    /// <summary>
    /// Defines a command group.
    /// </summary>
    protected abstract Guid CommandSetGuid { get; }

    #endregion

    #region Fields

    /// <summary>
    /// <see cref="IOleCommandTarget"/> for the previous command group.
    /// </summary>
    private readonly IOleCommandTarget nextCmdTarget;

    /// <summary>
    /// The view itself.
    /// </summary>
    private readonly IVsTextView textView;

    #endregion

    #region Constructors

    /// <summary>
    /// Default instance constructor.
    /// </summary>
    /// <param name="textView">The <see cref="IVsTextView"/> that this handler filters.</param>
    protected CommandFilter(IVsTextView textView)
    {
        if (textView == null)
            throw new ArgumentNullException("textView");

        this.textView = textView;

        // Registering inserts this filter in front of the view's existing chain. The previous head
        // comes back in nextCmdTarget and receives every command not handled here.
        ErrorHandler.ThrowOnFailure(textView.AddCommandFilter(this, out this.nextCmdTarget));
    }

    /// <summary>
    /// Constructor used when the initial IOleCommandTarget must be set to another
    /// command filter.
    /// </summary>
    /// <param name="textView">The text view.</param>
    /// <param name="frame">The window frame whose view helper is chained.</param>
    protected CommandFilter(IVsTextView textView, IVsWindowFrame frame)
    {
        if (textView == null)
            throw new ArgumentNullException("textView");
        if (frame == null)
            throw new ArgumentNullException("frame");

        this.textView = textView;
        object cmdTarget;
        // Takes the frame's current view helper as the next target. If that value is not a command
        // target, nextCmdTarget stays null and forwarded commands report not supported.
        if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, out cmdTarget)) && cmdTarget != null)
        {
            this.nextCmdTarget = cmdTarget as IOleCommandTarget;
        }

        // This must come after the old helper is read; otherwise the chain would lose its previous
        // target.
        ErrorHandler.ThrowOnFailure(frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this));
    }

    #endregion

    #region Virtual methods

    /// <summary>
    /// Implements IOleCommandTarget.Exec for a command group.
    /// <para>Called by the service if <paramref name="pguidCmdGroup"/> == CommandSetGuid</para>
    /// </summary>
    /// <param name="pguidCmdGroup">GUID of command group.</param>
    /// <param name="nCmdID">Command id.</param>
    /// <param name="nCmdexecopt">Whether the command is default of is being valued.</param>
    /// <param name="pvaIn">Command input parameter.</param>
    /// <param name="pvaOut">Command output parameter.</param>
    protected virtual int ExecuteCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        // By default every command is reported as handled. An override that returns anything other
        // than S_OK passes the command on to the next target.
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Sends a command to the next handler in the chain.
    /// </summary>
    /// <param name="pguidCmdGroup">Command GUID.</param>
    /// <param name="nCmdID">Command ID.</param>
    /// <param name="nCmdexecopt">Whether the command is default or being valued.</param>
    /// <param name="pvaIn">Command input parameter.</param>
    /// <param name="pvaOut">Command output parameter.</param>
    /// <remarks>If <see cref="nextCmdTarget"/> is null, it returns because it shouldn't have a
    /// command in the chain at all.</remarks>
    protected int ExecuteNext(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        if (nextCmdTarget != null)
            return nextCmdTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        return (int)OleCommandConstants.OLECMDERR_E_NOTSUPPORTED;
    }

    /// <summary>
    /// Called from QueryStatus to determinte status support of given command.
    /// Supports only default group. CommandGroup status is determined by simple overriding.
    /// </summary>
    /// <param name="nCmdID">Command ID.</param>
    protected virtual OLECMDF QueryCommandStatus(uint nCmdID)
    {
        // E_FAIL cast to OLECMDF is negative, which QueryStatus treats as not handled here and
        // passes down the chain.
        return unchecked((OLECMDF)VSConstants.E_FAIL);
    }

    /// <summary>
    /// Whether the command of the <see cref="CommandSetGuid"/> group is handled by this filter.
    /// </summary>
    protected abstract bool IsCommandSupported(uint nCmdID);

    #endregion

    #region Methods

    protected Source GetSource()
    {
        return TextViewWrapper.FromTextView(this.textView).GetHost();
    }

    protected ViewFilter GetViewFilter()
    {
        return (ViewFilter)TextViewWrapper.FromTextView(this.textView).filterTarget;
    }

    protected IVsTextView TextView
    {
        get { return textView; }
    }

    protected CompoundActionScope CreateCompoundAction(string str)
    {
        return new CompoundActionScope(textView, str);
    }

    protected bool HasValidCaret()
    {
        try
        {
            int y, x;
            // A return of zero is S_OK. Any failure code, or an exception from the view, means
            // there is no usable caret.
            return TextViewWrapper.ResolveTextView(textView).GetCaretPos(out y, out x) == VSConstants.S_OK;
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region IOleCommandTarget Members

    int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        if (IsCommandSupported(nCmdID) && pguidCmdGroup == CommandSetGuid)
        {
            // A result other than S_OK forwards the command instead of reporting failure to the
            // caller.
            if (ExecuteCommand(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) == VSConstants.S_OK)
                return VSConstants.S_OK;
        }

        return ExecuteNext(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
    }

    int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
        for (uint i = 0; i < cCmds; ++i)
        {
            OLECMDF support = unchecked((OLECMDF)VSConstants.E_FAIL);
            if (IsCommandSupported(prgCmds[i].cmdID) && pguidCmdGroup == CommandSetGuid)
                support = QueryCommandStatus(prgCmds[i].cmdID);

            // A non-negative value is a real status flag set. The first negative one hands the
            // whole request, including entries already filled, to the next target, or reports not
            // supported when there is none.
            if ((int)support >= 0)
                prgCmds[i].cmdf = (uint)support;
            else
            {
                if (this.nextCmdTarget != null)
                    return this.nextCmdTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
                return (int)OleCommandConstants.OLECMDERR_E_NOTSUPPORTED;
            }
        }
        
        return VSConstants.S_OK;
    }

    #endregion
}
