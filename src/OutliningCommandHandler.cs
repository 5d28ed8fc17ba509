/*
 * Filters outlining commands from the 2K standard command set for a PHP-backed text view. It
 * reports each command's state from the source's OutliningEnabled flag and handles the commands by
 * changing that flag. Start-auto-hiding and stop-hiding-all are shown as mirror-image latched
 * states, so exactly one of the two is latched at any time. Collapse-to-definitions first re-sends
 * start-auto-hiding through the view's window frame and then asks the source to enable outlining.
 * The static helpers send the same toggle commands to any view's window frame.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

internal sealed class OutliningCommandHandler : CommandFilter
{
    /// <summary>
    /// Initializes an instance of OutliningCommandHandler.
    /// </summary>
    /// <param name="textView"></param>
    /// <param name="frame"></param>
    public OutliningCommandHandler(IVsTextView textView, IVsWindowFrame frame)
        : base(textView, frame)
    {
    }

    /// <summary>
    /// The VSStd2KCmdID values tested below belong to this group, so the two must stay in step.
    /// </summary>
    protected override Guid CommandSetGuid
    {
        get { return VSConstants.CMDSETID.StandardCommandSet2K_guid; }
    }

    protected override bool IsCommandSupported(uint commandId)
    {
        return (commandId == (uint)VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING ||
               commandId == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF ||
               commandId == (uint)VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL);
    }

    protected override OLECMDF QueryCommandStatus(uint commandId)
    {
        switch ((VSConstants.VSStd2KCmdID)commandId)
        {
            case VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF:
                return OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED;
            case VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING:
                // When outlining is on, this command shows as latched (checked); when it is off,
                // it shows as enabled so it can be chosen. The next case is the mirror image.
                return OLECMDF.OLECMDF_SUPPORTED | (GetSource().OutliningEnabled ? OLECMDF.OLECMDF_LATCHED : OLECMDF.OLECMDF_ENABLED);
            case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL:
                return OLECMDF.OLECMDF_SUPPORTED | (GetSource().OutliningEnabled ? OLECMDF.OLECMDF_ENABLED : OLECMDF.OLECMDF_LATCHED);
            case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT:
            default:
                return OLECMDF.OLECMDF_INVISIBLE;
        }
    }

    protected override int ExecuteCommand(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        // The cast runs before the switch for every command and throws InvalidCastException if the
        // source is not a PhpSource.
        PhpSource source = (PhpSource)GetSource();

        switch ((VSConstants.VSStd2KCmdID)nCmdID)
        {
            case VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF:
                // Sends OUTLN_START_AUTOHIDING to the view's window frame before enabling
                // outlining on the source itself.
                EnableOutlining(TextView);
                source.EnableOutlining();
                break;
            case VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING:
                source.OutliningEnabled = true;
                break;
            case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL:
                // Besides clearing the flag, the hidden regions already held by the source are
                // removed.
                source.OutliningEnabled = false;
                source.RemoveHiddenRegions();
                break;
            case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT:
                break;
        }

        return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
    }

    static void ToggleOutliningForBuffer(IVsTextView textView, VSConstants.VSStd2KCmdID commandId)
    {
        // If the window frame does not implement IOleCommandTarget, the command is dropped without
        // notice; the HRESULT returned by Exec is also ignored.
        IOleCommandTarget commandTarget = EditorHelpers.GetWindowFrame(textView) as IOleCommandTarget;
        if (commandTarget != null)
        {
            Guid cmdGroup = VSConstants.CMDSETID.StandardCommandSet2K_guid;
            commandTarget.Exec(ref cmdGroup, (uint)commandId, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }

    static public void EnableOutlining(IVsTextView view)
    {
        ToggleOutliningForBuffer(view, VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING);
    }

    static public void DisableOutlining(IVsTextView view)
    {
        ToggleOutliningForBuffer(view, VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL);
    }
}
