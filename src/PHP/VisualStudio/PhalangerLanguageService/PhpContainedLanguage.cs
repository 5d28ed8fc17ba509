using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System.CodeDom;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using System.Globalization;
using PHP.Core.CodeDom;
using EnvDTE;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	public class PhpContainedLanguage : IVsContainedCode, IVsContainedLanguage, IVsContainedLanguageCodeSupport
	{
        /// <summary>
        /// Separates the method name from the class name in the signatures built below.
        /// GetMethodNameFromSignature splits on the first occurrence, so a method name that
        /// contains "___" would be cut short.
        /// </summary>
        static string delimiter = "___";

        /// <summary>
        /// The location of the file on the disk.
        /// </summary>
        string codeFile;

        /// <summary>
        /// The project item corresponding this contained language
        /// (actually, we surely need to get rid of at least one of codeFile and ProjectItem).
        /// </summary>
        EnvDTE.ProjectItem projectItem;

        /// <summary>
        /// The full file name of the source file (not only its label).
        /// </summary>
        string projectItemFileName;
        
        /// <summary>
        /// Maintained only for feasibility.
        /// </summary>
        EnvDTE.Project project;

        /// <summary>
        /// Main hierarchy.
        /// </summary>
        IVsHierarchy hierarchy;

        /// <summary>
        /// Buffer coordinator provided by the host.
        /// </summary>
        IVsTextBufferCoordinator bufferCoordinator;
        
        /// <summary>
        /// PhpIntellisenseProvider.
        /// </summary>
        PhpIntellisenseProvider itemEngineProvider;
        IVsContainedLanguageHost host;
        PhpLanguage phpLanguage;
        uint itemId;
        System.ComponentModel.Design.ITypeResolutionService typeResService;

        EnvDTE.DocumentEvents documentEvents;
        _dispDocumentEvents_DocumentClosingEventHandler documentClosingEvent;

        CodeWindowManager codeWindowManager;

        /// <summary>
        /// The project item is the item's extensibility object in the hierarchy, if it has one.
        /// </summary>
        public PhpContainedLanguage(IVsTextBufferCoordinator bufferCoordinator, PhpIntellisenseProvider provider, uint itemId, IVsHierarchy hierarchy)
        {
            this.bufferCoordinator = bufferCoordinator;
            this.itemEngineProvider = provider;
            this.itemId = itemId;
            this.hierarchy = hierarchy;

            object extObject;
            if (hierarchy != null && ErrorHandler.Succeeded(hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject)))
            {
                projectItem = extObject as EnvDTE.ProjectItem;
                if (projectItem != null)
                    projectItemFileName = projectItem.get_FileNames(1);
            }
        }

        #region IVsContainedLanguageCodeSupport Members

        public int CreateUniqueEventName(string pszClassName, string pszObjectName, string pszNameOfEvent, out string pbstrEventHandlerName)
        {
            // Create the unique event name for the component.
            pbstrEventHandlerName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int EnsureEventHandler(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, string pszEventHandlerName, uint itemidInsertionPoint, out string pbstrUniqueMemberID, out string pbstrEventBody, TextSpan[] pSpanInsertionPoint)
        {
            // e.g. method with given name does not exist so far 
            pbstrUniqueMemberID = null;
            
            pbstrEventBody = null;
            
            return VSConstants.E_NOTIMPL;
        }

        private string CreateEventMethodSignature(EnvDTE.CodeFunction method, EnvDTE.CodeClass parent)
        {
            return null;
        }

        public int GetBaseClassName(string pszClassName, out string pbstrBaseClassName)
        {
            pbstrBaseClassName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetCompatibleEventHandlers(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, out int pcMembers, out IntPtr ppbstrEventHandlerNames, out IntPtr ppbstrMemberIDs)
        {
            // e.g. when broken
            pcMembers = 0;
            ppbstrEventHandlerNames = IntPtr.Zero;
            ppbstrMemberIDs = IntPtr.Zero;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Converts a string array to a pointer pointing to a memory with BSTR strings (allocated by this method).
        /// The freeing of memory after INTEROP calling is done in calling method.
        /// </summary>
        /// <param name="array">String array to be converted.</param>
        /// <returns></returns>
        public static IntPtr StringArrayToIntPtr(string[] array)
        {
            // converts string[] to char ** (in C++ terms) and sets the value to returned pointer
            IntPtr[] strPointers = new IntPtr[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                strPointers[i] = Marshal.StringToBSTR(array[i]); // [!] it must be BSTR - it's sufficiently checked - it must be .NETs compatible charset string
            }
            // allocate memory and copy the array of pointers...
            IntPtr arrayPointer = Marshal.AllocCoTaskMem(IntPtr.Size * array.Length);
            Marshal.Copy(strPointers, 0, arrayPointer, array.Length);
            return arrayPointer;
        }


        public int GetEventHandlerMemberID(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, 
            string pszEventHandlerName, out string pbstrUniqueMemberID)
        {
            pbstrUniqueMemberID = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetMemberNavigationPoint(string pszClassName, string pszUniqueMemberID, TextSpan[] pSpanNavPoint, out uint pItemID)
        {
            if (string.IsNullOrEmpty(pszClassName))
            {
                throw new ArgumentNullException("pszClassName");
            }

            if (string.IsNullOrEmpty(pszUniqueMemberID))
            {
                throw new ArgumentNullException("pszUniqueMemberID");
            }

            if (pSpanNavPoint == null || pSpanNavPoint.Length == 0)
            {
                throw new ArgumentNullException("pSpanNavPoint");
            }

            pItemID = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int GetMembers(string pszClassName, uint dwFlags, out int pcMembers, out IntPtr ppbstrDisplayNames, out IntPtr ppbstrMemberIDs)
        {
            pcMembers = 0;
            ppbstrDisplayNames = IntPtr.Zero;
            ppbstrMemberIDs = IntPtr.Zero;
            return VSConstants.E_NOTIMPL;
        }
        #endregion

        #region IVsContainedLanguageCodeSupport Members

        public int IsValidID(string bstrID, out bool pfIsValidID)
        {
            pfIsValidID = true;
			return VSConstants.S_OK;
        }

        public int OnRenamed(ContainedLanguageRenameType clrt, string bstrOldID, string bstrNewID)
        {
            // to receive callbacks first make QI to IVsContainedLanguageHost interface
            // and then call method SetRenameRequestsEnabled to enable callbacks
            return VSConstants.S_OK;
        }
        
        #region [ Helper static methods ]
        private static string CreateEventMethodSignature(EnvDTE.CodeClass parent, string method)
        {
            // in signature, the file is not important
            return String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}.{0}", method, PhpContainedLanguage.delimiter, parent.FullName);
        }
        
        private static string GetMethodNameFromSignature(string signature)
        {
            if (String.IsNullOrEmpty(signature))
                return null;

            // cuts the string up to the delimiter = method name
            int index = signature.IndexOf(PhpContainedLanguage.delimiter);
            // A delimiter at position 0 would leave an empty method name, so both "not found" and
            // "found at 0" give null.
            if (index <= 0)
                return null;

            // function to call
            return signature.Substring(0, index);
        }

        /// <summary>
        /// Gets the span of given function.
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static TextSpan GetSpan(EnvDTE.CodeFunction method)
        {
            try
            {
                return GetSpan(method.StartPoint, method.EndPoint);
            }

            catch (Exception)
            {
                return new TextSpan();
            }
        }

        private static TextSpan GetSpan(EnvDTE.CodeElement code)
        {
            try
            {
               return GetSpan(code.StartPoint, code.EndPoint);
            }

            catch (Exception)
            {
                return new TextSpan();
            }
        }

        /// <summary>
        /// Gets the span between given start and end element.
        /// </summary>
        /// <param name="start">Start of the code. (Normally StartPoint.)</param>
        /// <param name="end">End of the code. (Normally EndPoint.)</param>
        /// <returns></returns>
        private static TextSpan GetSpan(EnvDTE.TextPoint start, EnvDTE.TextPoint end)
        {
            // When end is null, the span is collapsed to the start point.
            TextSpan result;
            result = new TextSpan();
			result.iStartLine = start.Line;
			result.iStartIndex = start.DisplayColumn;
            result.iEndLine = (end ?? start).Line;
			result.iEndIndex = (end ?? start).DisplayColumn;

			// DisplayColumn counts from 1 while TextSpan counts from 0, so the value is lowered by
			// one. A column of 0 is left at 0 so it never goes negative; for example, display
			// column 5 becomes index 4.
			if (result.iStartIndex > 0)
				result.iStartIndex--;
			if (result.iEndIndex > 0)
				result.iEndIndex--;

			return result;
		}
        #endregion
        #endregion

        #region IVsContainedLanguage Members

        public int GetColorizer(out IVsColorizer ppColorizer)
		{
            ppColorizer = null;
            // Fails with E_UNEXPECTED instead of throwing when no PhpLanguage instance is
            // available.
            if (Language == null)
                return VSConstants.E_UNEXPECTED;
            IVsTextLines pBuffer;
            ErrorHandler.ThrowOnFailure(bufferCoordinator.GetSecondaryBuffer(out pBuffer));
			return Language.GetColorizer(pBuffer, out ppColorizer);
		}

		public int GetLanguageServiceID(out Guid pguidLangService)
		{
			pguidLangService = typeof(PhpLanguage).GUID;
			return VSConstants.S_OK;
		}

		public int GetTextViewFilter(IVsIntellisenseHost pISenseHost, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget pNextCmdTarget, out IVsTextViewFilter pTextViewFilter)
		{
            pTextViewFilter = null;
            IVsTextLines pBuffer;

            ErrorHandler.ThrowOnFailure(bufferCoordinator.GetSecondaryBuffer(out pBuffer));
            // Auto-outlining is turned off only while the source is created for the secondary
            // buffer, then put back, so the shared preference is not left changed.
            bool oldAutoOutliningValue = Language.Preferences.AutoOutlining;
            Language.Preferences.AutoOutlining = false;
            // The coordinator is stored in the buffer's properties before GetOrCreateSource runs,
            // so the source and anything built from it can find the primary/secondary mapping.
            EditorHelpers.GetTextBuffer(pBuffer).Properties[typeof(IVsTextBufferCoordinator)] = bufferCoordinator;
            PhpSource source = Language.GetOrCreateSource(pBuffer) as PhpSource;
            Language.Preferences.AutoOutlining = oldAutoOutliningValue;
			// Create filter
			TextViewFilter filter = new TextViewFilter(host, pISenseHost, bufferCoordinator, pNextCmdTarget, source, hierarchy, itemId);
            codeWindowManager = Language.CreateCodeWindowManager(filter, source);
            phpLanguage.AddCodeWindowManager(codeWindowManager);
            // Requires SetBufferCoordinator and SetHost to have been called, and projectItem to be
            // set; a null source or projectItem throws here.
            source.Open();

            codeWindowManager.OnNewView(filter);
			
			// get the new filter
			pTextViewFilter = filter.GetLast();
            // A filter asked for again (another view of the document) takes over from the earlier closing handler.
            if (documentEvents != null)
                documentEvents.DocumentClosing -= documentClosingEvent;
            documentEvents = projectItem.DTE.Events.get_DocumentEvents(projectItem.Document);
            // The handler is kept in a field so the same delegate instance can be removed later;
            // removing a new delegate would not detach it.
            documentEvents.DocumentClosing += documentClosingEvent = new _dispDocumentEvents_DocumentClosingEventHandler(PhpContainedLanguage_DocumentClosing);
            return VSConstants.S_OK;
		}
        /// <summary>
        /// Kills child adornments
        /// </summary>
        /// <param name="document"></param>
        private void PhpContainedLanguage_DocumentClosing(Document document)
        {
            // The DocumentClosing event fires for this project item's document events, so the file
            // name is compared again, ignoring case, before anything is removed.
            if (String.Equals(document.FullName, projectItemFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                // remove event first, even in case of exception !
                // Note that any exception occurringly during this call will cause immediatelly new Exception - 
                // Microsoft.VisualStudio.Text.Implementation.EventRaiseFailedException, be carefull not to generate any exceptions.
                try
                {
                    if (codeWindowManager != null)
                      codeWindowManager.RemoveAdornments();
                }
                finally
                {
                    // avoid further potential removal, not likely to remove more than once...
                    codeWindowManager = null;
                 
                    // Detaching in finally means a failure in RemoveAdornments still unsubscribes,
                    // so the handler never runs again for a later close.
                    documentEvents.DocumentClosing -= documentClosingEvent;
                }
            }
        }

		public int Refresh(uint dwRefreshMode)
		{
			return VSConstants.S_OK;
		}

		public int SetBufferCoordinator(IVsTextBufferCoordinator pBC)
		{
            this.bufferCoordinator = pBC;
			return VSConstants.S_OK;
		}

		public int SetHost(IVsContainedLanguageHost pHost)
		{
			this.host = pHost;
			return VSConstants.S_OK;
		}

		public int WaitForReadyState()
		{
			return VSConstants.S_OK;
		}
        #endregion
        #region IVsContainedCode Members

        public int EnumOriginalCodeBlocks(out IVsEnumCodeBlocks ppEnum)
        {
            IVsTextLines pBuffer;
            ErrorHandler.ThrowOnFailure(bufferCoordinator.GetSecondaryBuffer(out pBuffer));
            // Code blocks are enumerated over the secondary buffer, so the host's coordinator must
            // already be set.
            ppEnum = new CodeBlockEnumerator(pBuffer);
            return VSConstants.S_OK;
        }

        public int HostSpansUpdated()
        {
            return VSConstants.S_OK;
        }
        #endregion

        private PhpLanguage Language
        {
            get
            {
                // Uses the shared PhpLanguage instance on first access; phpLanguage stays null if
                // GetInstance returns null, and it is asked again on the next access.
                if (phpLanguage == null)
                {
                    phpLanguage = PhpLanguage.GetInstance();
                }
                return phpLanguage;
            }
        }
    }
}
