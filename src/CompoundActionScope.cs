using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// IVsCompoundAction operation helper class.
/// </summary>
internal sealed class CompoundActionScope : IDisposable
{
    // Note: CompoundActionScope is an internal class used only to open / close a CA in IVsTextLines.

    private IVsCompoundAction action;   // CA object
    /// <summary>
    /// Set only when OpenCompoundAction succeeded, so Close and Abort never end an action that was
    /// never opened.
    /// </summary>
    private bool opened;                // is the action opened?

    #region Constructors
    /// <summary>
    /// Opens new CA on given text lines.
    /// </summary>
    /// <param name="textview">A view owning the buffer (lines) there is a CA openned.</param>
    /// <param name="name">Name for a CA which is used in the undo stack.</param>
    public CompoundActionScope(IVsTextView textview, string name)
        : this((IVsCompoundAction)textview, name) { }

    /// <summary>
    /// Opens new CA on given text lines.
    /// </summary>
    /// <param name="source">A source owning the buffer.</param>
    /// <param name="name">Name for a CA which is used in the undo stack.</param>
    public CompoundActionScope(PhpSource source, string name)
        : this((IVsCompoundAction)(source.GetTextLinesOrNull() ?? source.GetTextLines()), name) { }

    /// <summary>
    /// Opens new CA on given text lines.
    /// </summary>
    /// <param name="action">Plugged IVsCompoundAction object (IVsTextLines, IVsTextView always implements it).</param>
    /// <param name="name">Name for a CA which is used in the undo stack.</param>
    public CompoundActionScope(IVsCompoundAction action, string name)
    {
        this.action = action;
        // A failed open does not throw; the scope stays closed and Dispose does nothing.
        this.opened = ErrorHandler.Succeeded(this.action.OpenCompoundAction(name));
    }
    #endregion

    #region IDisposable Members
    public void Dispose()
    {
        Close();
    }
    #endregion

    #region Methods
    /// <summary>
    /// Aborts a CA (only if opened).
    /// </summary>
    public void Abort()
    {
        if (opened)
        {
            // After abort or close the reference is dropped, so a second call, or Dispose after
            // Abort, does nothing.
            action.AbortCompoundAction();

            action = null;
            opened = false;
        }
    }

    /// <summary>
    /// Closes a CA (only if opened).
    /// </summary>
    public void Close()
    {
        if (opened)
        {
            action.CloseCompoundAction();

            action = null;
            opened = false;
        }
    }
    #endregion
}
