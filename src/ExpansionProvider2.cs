/*
 * Lists the code snippets that the Visual Studio expansion manager knows for one language, as
 * VsExpansion structures. The generic GetEnumerator runs LoadExpansions on the UI thread and
 * enumerates a newly built list on each call. The includeHidden flag, set beforehand through
 * SetIncludeHidden, decides whether hidden snippets are requested. The non-generic enumerator
 * throws, so foreach must bind to the generic one.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;

sealed class ExpansionProvider2 : IEnumerable<VsExpansion>
{
    IVsTextManager2 textManager;
    Guid languageGuid;
    /// <summary>
    /// False until SetIncludeHidden is called; it is read only when LoadExpansions starts a query.
    /// </summary>
    bool includeHidden;

    public ExpansionProvider2(IVsTextManager2 textManager, Guid languageGuid)
    {
        if (textManager == null) throw new ArgumentNullException("textManager");
        this.textManager = textManager;
        this.languageGuid = languageGuid;
    }

    public bool GetIncludeHidden()
    {
        return includeHidden;
    }

    public void SetIncludeHidden(bool value)
    {
        includeHidden = value;
    }

    #region IEnumerable<VsExpansion> Members

    public IEnumerator<VsExpansion> GetEnumerator()
    {
        // Loading is run through DocumentNavigator.InvokeOnUIThread, which takes LoadExpansions as a delegate
        // and returns its list.
        List<VsExpansion> expansions = DocumentNavigator.InvokeOnUIThread<List<VsExpansion>>(LoadExpansions);
        return expansions.GetEnumerator();
    }

    public List<VsExpansion> LoadExpansions()
    {
        List<VsExpansion> expansions = new List<VsExpansion>();

        IVsExpansionManager expansionManager;
        // Any failing HRESULT from the text manager or the expansion manager throws instead of
        // returning a partial list.
        ErrorHandler.ThrowOnFailure(textManager.GetExpansionManager(out expansionManager));
        IVsExpansionEnumeration expansionEnumeration;
        int includeHiddenFlag = GetIncludeHidden() ? 1 : 0;
        ErrorHandler.ThrowOnFailure(expansionManager.EnumerateExpansions(
            languageGuid,
            includeHiddenFlag,
            null, 0, 0, 0,
            out expansionEnumeration));
        if (expansionEnumeration != null)
        {
            VsExpansion expansion = new VsExpansion();
            // A single unmanaged buffer the size of one VsExpansion is reused for every fetch and
            // is released in finally, even if marshaling throws.
            IntPtr[] pexpansion = new IntPtr[1] { Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion)) };
            try
            {
                uint fetched;
                // The loop stops when Next returns anything other than 0 or fetches nothing. Each
                // item is copied out of the buffer before the next call overwrites it, and items
                // with an empty shortcut are dropped.
                while ((expansionEnumeration.Next(1, pexpansion, out fetched) == 0) && (fetched > 0))
                {
                    expansion = (VsExpansion)Marshal.PtrToStructure(pexpansion[0], typeof(VsExpansion));
                    if (!string.IsNullOrEmpty(expansion.shortcut))
                        expansions.Add(expansion);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pexpansion[0]);
            }
        }

        return expansions;
    }

    #endregion

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        throw new NotImplementedException("Explicitly call GetEnumerator.");
    }
}
