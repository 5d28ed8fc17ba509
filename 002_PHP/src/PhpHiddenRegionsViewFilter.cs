using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The view filter of PHP embedded in another document through a buffer coordinator. The hidden
/// regions are shown in the containing document, so starting outlining is left to the outlining
/// handler of the window frame (<see cref="OutliningCommandHandler"/>).
/// </summary>
internal sealed class PhpHiddenRegionsViewFilter : PhpViewFilter
{
    public PhpHiddenRegionsViewFilter(CodeWindowManager mgr, IVsTextView view)
        : base(mgr, view)
    {
    }

    private static bool IsFrameCommand(ref Guid guidCmdGroup, uint commandId)
    {
        return guidCmdGroup == typeof(VSConstants.VSStd2KCmdID).GUID && commandId == (uint)VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING;
    }

    protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint commandId)
    {
        // E_FAIL hands the query on along the command chain.
        if (IsFrameCommand(ref guidCmdGroup, commandId))
            return VSConstants.E_FAIL;

        return base.QueryCommandStatus(ref guidCmdGroup, commandId);
    }

    public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pIn, IntPtr pvaOut)
    {
        return !IsFrameCommand(ref guidCmdGroup, nCmdID) && base.HandlePreExec(ref guidCmdGroup, nCmdID, nCmdexecopt, pIn, pvaOut);
    }
}
