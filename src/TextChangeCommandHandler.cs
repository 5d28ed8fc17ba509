/*
 * Wraps the 97 standard Paste command. While the rest of the chain performs the paste, every
 * change to the view's text buffer triggers a version check that can refresh the view attachment
 * for the PHP source. The handler is attached only for the length of the chained call and is
 * removed in a finally block, so an exception during the paste does not leave it subscribed. When
 * no buffer can be found, the paste still runs, just without the refresh.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

internal sealed class TextChangeCommandHandler : CommandFilter
{
    /// <summary>
    /// Initializes an instance of TextChangeCommandHandler.
    /// </summary>
    /// <param name="textView"></param>
    public TextChangeCommandHandler(IVsTextView textView)
        : base(textView)
    {
    }

    protected override Guid CommandSetGuid
    {
        get { return VSConstants.CMDSETID.StandardCommandSet97_guid; }
    }

    protected override bool IsCommandSupported(uint commandId)
    {
        return commandId == (uint)VSConstants.VSStd97CmdID.Paste;
    }

    protected override int ExecuteCommand(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        ITextBuffer buffer = GetTextBuffer();
        EventHandler<TextContentChangedEventArgs> processChange = new EventHandler<TextContentChangedEventArgs>(TextBufferChanged);

        try
        {
            // Listen to the buffer changes made while the command runs.
            if (buffer != null)
            {
                buffer.Changed += processChange;
            }

            return ExecuteNext(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }
        finally
        {
            // Make sure we remove our callback.
            if (buffer != null)
            {
                buffer.Changed -= processChange;
            }
        }
    }

    /// <summary>
    /// Returns null when there is no text view or no WPF view behind it.
    /// </summary>
    ITextBuffer GetTextBuffer()
    {
        IVsTextView textView = TextView;

        if (textView == null)
            return null;
        ITextView wpfTextView = EditorHelpers.GetWpfTextView(textView);
        
        if (wpfTextView == null)
            return null;
        return wpfTextView.TextBuffer;
    }

    void TextBufferChanged(object sender, TextContentChangedEventArgs e)
    {
        // GetSource() is cast with "as", so a source that is not a PhpSource is passed on as null.
        ViewAttachment.RefreshIfVersionChanged(TextView, GetSource() as PhpSource);
    }
}
