/*
 * Provides a COM-visible IVsIntellisenseProject that does no work. Each interface method returns
 * S_OK at once, and out parameters come back null or zero. No state is kept between calls, so
 * there is no call order to respect, and Dispose has nothing to release.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// The Guid fixes the identity COM uses for this class, so changing it gives the class a new
    /// COM identity.
    /// </summary>
    [ComVisible(true), Guid("a6ee83a2-51ec-4b0a-8300-0523174a757b")]
    public sealed class PhalangerIntellisenseProvider : IVsIntellisenseProject, IDisposable
    {   
        #region IVsIntellisenseProject Members

        /// <summary>
        /// References and files passed in are not recorded, so the matching Remove and Rename
        /// methods have nothing to undo.
        /// </summary>
        public int AddAssemblyReference(string bstrAbsPath)
        {
            return VSConstants.S_OK;
        }

        public int AddFile(string bstrAbsPath, uint itemid)
        {
            return VSConstants.S_OK;
        }

        public int AddP2PReference(object pUnk)
        {
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returning S_OK with a null provider reports success while handing the caller nothing, so
        /// callers must handle null; the same holds for the other out-parameter getters below.
        /// </summary>
        public int GetCodeDomProviderName(out string pbstrProvider)
        {
            pbstrProvider = null;
            return VSConstants.S_OK;
        }

        public int GetCompilerReference(out object ppCompilerReference)
        {
            ppCompilerReference = null;
            return VSConstants.S_OK;
        }

        public int GetContainedLanguageFactory(out IVsContainedLanguageFactory ppContainedLanguageFactory)
        {
            ppContainedLanguageFactory = null;
            return VSConstants.S_OK;
        }

        public int GetExternalErrorReporter(out IVsReportExternalErrors ppErrorReporter)
        {
            ppErrorReporter = null;
            return VSConstants.S_OK;
        }

        public int GetFileCodeModel(object pProj, object pProjectItem, out object ppCodeModel)
        {
            ppCodeModel = null;
            return VSConstants.S_OK;
        }

        public int GetProjectCodeModel(object pProj, out object ppCodeModel)
        {
            ppCodeModel = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The host is not stored, so Close and Dispose have nothing to release.
        /// </summary>
        public int Init(IVsIntellisenseProjectHost pHost)
        {
            return VSConstants.S_OK;
        }

        public int IsCompilableFile(string bstrFileName)
        {
            return VSConstants.S_OK;
        }

        public int IsSupportedP2PReference(object pUnk)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Zero tells the caller that no web file is required.
        /// </summary>
        public int IsWebFileRequiredByProject(out int pbReq)
        {
            pbReq = 0;
            return VSConstants.S_OK;
        }

        public int RefreshCompilerOptions()
        {
            return VSConstants.S_OK;
        }

        public int RemoveAssemblyReference(string bstrAbsPath)
        {
            return VSConstants.S_OK;
        }

        public int RemoveFile(string bstrAbsPath, uint itemid)
        {
            return VSConstants.S_OK;
        }

        public int RemoveP2PReference(object pUnk)
        {
            return VSConstants.S_OK;
        }

        public int RenameFile(string bstrAbsPath, string bstrNewAbsPath, uint itemid)
        {
            return VSConstants.S_OK;
        }

        public int ResumePostedNotifications()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The engine calls return at once, and WaitForIntellisenseReady never blocks.
        /// </summary>
        public int StartIntellisenseEngine()
        {
            return VSConstants.S_OK;
        }

        public int StopIntellisenseEngine()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Suspend and Resume keep no count, so calls need not be paired.
        /// </summary>
        public int SuspendPostedNotifications()
        {
            return VSConstants.S_OK;
        }

        public int WaitForIntellisenseReady()
        {
            return VSConstants.S_OK;
        }

        #endregion IVsIntellisenseProject Members

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
