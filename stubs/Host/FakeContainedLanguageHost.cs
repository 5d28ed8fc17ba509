// Stands in for the IDE's host of a contained language (IVsContainedLanguageHost): the editor of the page that holds the code.
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

public class FakeContainedLanguageHost : IVsContainedLanguageHost
{
    /// The spans of the page the contained language asked to show.
    public readonly System.Collections.Generic.List<TextSpan> Shown = new System.Collections.Generic.List<TextSpan>();
    /// <summary>
    /// Only records the span, where the IDE's host scrolls the page's view to bring the span into
    /// sight.
    /// </summary>
    public int EnsureSpanVisible(TextSpan tsPrimary) { Shown.Add(tsPrimary); return 0; }

    public int Advise(IVsContainedLanguageHostEvents pHost, out uint pvsCookie) { pvsCookie = 0; return VSConstants.E_NOTIMPL; }
    public int Unadvise(uint vsCookie) => VSConstants.E_NOTIMPL;
    public int GetLineIndent(int lLineNumber, out string pbstrIndentString, out int plParentIndentLevel, out int plIndentSize, out int pfTabs, out int plTabSize)
    { pbstrIndentString = null; plParentIndentLevel = plIndentSize = pfTabs = plTabSize = 0; return VSConstants.E_NOTIMPL; }
    public int CanReformatCode(out int pfCanReformat) { pfCanReformat = 0; return VSConstants.E_NOTIMPL; }
    public int GetNearestVisibleToken(TextSpan tsSecondaryToken, TextSpan[] ptsPrimaryToken) => VSConstants.E_NOTIMPL;
    public int QueryEditFile() => VSConstants.E_NOTIMPL;
    public int OnRenamed(ContainedLanguageRenameType clrt, string bstrOldID, string bstrNewID) => VSConstants.E_NOTIMPL;
    public int InsertControl(string pwcFullType, string pwcID) => VSConstants.E_NOTIMPL;
    public int InsertReference(ref ushort __MIDL_0010) => VSConstants.E_NOTIMPL;
    public int GetVSHierarchy(out IVsHierarchy ppVsHierarchy) { ppVsHierarchy = null; return VSConstants.E_NOTIMPL; }
    public int GetErrorProviderInformation(out string pbstrTaskProviderName, out System.Guid pguidTaskProviderGuid) { pbstrTaskProviderName = null; pguidTaskProviderGuid = default; return VSConstants.E_NOTIMPL; }
    public int InsertImportsDirective(ref ushort __MIDL_0011) => VSConstants.E_NOTIMPL;
    public int OnContainedLanguageEditorSettingsChange() => VSConstants.E_NOTIMPL;
    public int EnsureSecondaryBufferReady() => VSConstants.E_NOTIMPL;
}
