using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using System.CodeDom.Compiler;
using System.CodeDom;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	/// <summary>
	/// Provides the project's intellisense support.
	/// </summary>
	[System.Runtime.InteropServices.Guid("a6ee83a2-51ec-4b0a-8300-0523174a757b")]
	[System.Runtime.InteropServices.ComVisible(true)]
	public sealed class PhpIntellisenseProvider : IVsIntellisenseProject, IDisposable
	{
		/// <summary>
		/// The provider host.
		/// </summary>
		private IVsIntellisenseProjectHost host;

		/// <summary>
		/// The contained language factory.
		/// </summary>
		private PhpContainedLanguageFactory factory;

		/// <summary>
		/// The assemblyReferences list
		/// </summary>
		private List<string> assemblyReferences;

	    /// <summary>
        /// Maps item ids to project file nodes
        /// </summary>
	    private Dictionary<uint, ProjectFileInfo> codeNodes;

		/// <summary>
		/// The default CodeProvider.
		/// </summary>
		private CodeDomProvider provider;


		public PhpIntellisenseProvider()
		{
			this.assemblyReferences = new List<string>();
			this.codeNodes = new Dictionary<uint, ProjectFileInfo>();
		}

		#region Assemblies processing
		/// <summary>
		/// Adds the specified reference to the project.
		/// </summary>
		/// <param name="bstrAbsPath">The absolute path of the file to be added.</param>
		public int AddAssemblyReference(string bstrAbsPath)
		{
			// Paths are upper-cased using the current culture so the list holds no duplicates that
			// differ only in case. RemoveAssemblyReference must normalise the same way or removal
			// will miss.
			string path = bstrAbsPath.ToUpper(System.Globalization.CultureInfo.CurrentCulture);

			if (!assemblyReferences.Contains(path))
				assemblyReferences.Add(path);

			return VSConstants.S_OK;
		}
		#endregion
		#region IDisposable Members
		/// <summary>
		/// Releases all resources used by the miscellaneous provider.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Close drops the host and the CodeDom provider. Finalisation is suppressed even when
		/// disposing is false.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Deregister the provider.
			if (disposing)
			{
				this.Close();
			}
			// Suppress finalization.
			GC.SuppressFinalize(this);
		}
		#endregion
		#region IVsIntellisenseProject Members
		/// <summary>
		/// Includes the specified file to avoid the compilation problems.
		/// </summary>
		/// <param name="bstrAbsPath">The absolute path of the file to be added.</param>
		/// <param name="itemid">The item identifier.</param>
		public int AddFile(string bstrAbsPath, uint itemid)
		{
            // IsCompilableFile always returns 1, which is not 0, so AddFile currently returns
            // before recording anything in codeNodes.
            if (IsCompilableFile(bstrAbsPath) != VSConstants.S_OK) return VSConstants.S_OK;

			// The first path recorded for an item ID is kept; adding the same ID again with
			// another path is ignored.
			if (this.codeNodes.ContainsKey(itemid) == false)
			{
				this.codeNodes.Add(itemid, new ProjectFileInfo(bstrAbsPath, itemid));
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Includes the specified project reference to avoid the compilation problems.
		/// </summary>
		/// <param name="pUnk">The reference object.</param>
		public int AddP2PReference(object pUnk)
		{
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Closes this instance of provider and release its resources.
		/// </summary>
		public int Close()
		{
			this.host = null;
			
            if (provider != null)
            {
                provider.Dispose();
                provider = null;
            }

            return VSConstants.S_OK;
		}

		public int GetCodeDomProviderName(out string pbstrProvider)
		{
			// The namespace and class name of a valid, serializable CodeDomProvider.
			pbstrProvider = "PHP.Core.CodeDom.PhpCodeProvider";
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Gets the compiler reference used to provide the intellisense information.
		/// </summary>
		/// <param name="ppCompilerReference">The IDispatch interface of Compiler.</param>
		public int GetCompilerReference(out object ppCompilerReference)
		{
			ppCompilerReference = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Returns the contained language factory.
		/// </summary>
		/// <param name="ppContainedLanguageFactory">The contained language factory.</param>
		public int GetContainedLanguageFactory(out IVsContainedLanguageFactory ppContainedLanguageFactory)
		{
			// create factory if there isn't one yet
			if (this.factory == null)
			{
				this.factory = new PhpContainedLanguageFactory(this);
			}

			// assign factory
			ppContainedLanguageFactory = this.factory;
			return VSConstants.S_OK;
		}

		public int GetExternalErrorReporter(out IVsReportExternalErrors ppErrorReporter)
		{
            // We do not implement this interface.
            // The external file changes error reporting is so disabled
            // and inner "preprocessor" errors are reported silently.
			ppErrorReporter = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Gets the identifier of a project item.
		/// </summary>
		/// <param name="filePath">The name of the file in the project.</param>
		public uint GetProjectItemId(string filePath)
		{
		    // Returns 0 when no file matches, so callers cannot tell a missing file from item ID
		    // 0.
		    uint id = 0;
			foreach (ProjectFileInfo item in codeNodes.Values)
			{
			    if (String.Compare(item.GetFilePath(), filePath, StringComparison.OrdinalIgnoreCase) == 0)
			    {
			        id = item.GetItemId();
			        break;
			    }
			}
			return id;
		}

		/// <summary>
		/// Gets a project item (corresponding to name of the file in the project) from an object.
		/// </summary>
		/// <param name="filePath">The name of the file in the project.</param>
		public EnvDTE.ProjectItem GetProjectItem(string filePath)
		{
		    ProjectFileInfo projectItem = null;
			foreach (ProjectFileInfo item in codeNodes.Values)
			{
			    if (String.Compare(item.GetFilePath(), filePath, StringComparison.OrdinalIgnoreCase) == 0)
			    {
			        projectItem = item;
			        break;
			    }
			}

	        // Unlike GetProjectItemId, a path that is not registered throws instead of returning a
	        // default value.
	        if (projectItem == null) throw new System.InvalidOperationException();
            // The current host and a lazily created provider are pushed into the file info on
            // every lookup, so it follows a provider rebuilt after a reference was removed.
            projectItem.SetProjectHost(this.host);
            projectItem.SetCodeDomProvider(this.GetCodeDomProvider());

			return projectItem.GetProjectItem();
		}

		/// <summary>
		/// Gets the file code model corresponding to the Extensibility code model (EnvDTE.FileCodeModel).
		/// </summary>
		/// <param name="pProj">Should be implemented in case of project reference - not now.</param>
		/// <param name="pProjectItem">The project item.</param>
		public int GetFileCodeModel(object pProj, object pProjectItem, out object ppCodeModel)
		{
			ppCodeModel = null;

			// Get project item instance.
			EnvDTE.ProjectItem projectItem = pProjectItem as EnvDTE.ProjectItem;
			if (projectItem == null)
			{
				throw new ArgumentException();
			}

			// Get file name from the project item
			EnvDTE.Property fileNameProperty = projectItem.Properties.Item("FullPath");
		    if (fileNameProperty == null) throw new InvalidOperationException();

		    string fileName = fileNameProperty.Value as string;
			if (string.IsNullOrEmpty(fileName))
			{
				throw new InvalidOperationException();
			}

			// Get the code model instance from a created dictionary with key by the file name.
			foreach (ProjectFileInfo item in codeNodes.Values)
			{
				if (String.Compare(item.GetFilePath(), fileName, StringComparison.OrdinalIgnoreCase) == 0)
				{
				    ppCodeModel = item.GetFileCodeModel();
					break;
				}
			}
			return VSConstants.S_OK;
		}

		public int GetProjectCodeModel(object pProj, out object ppCodeModel)
		{
			ppCodeModel = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Initializes the intellisense project provider.
		/// </summary>
		/// <param name="pHost">The provider host.</param>
		public int Init(IVsIntellisenseProjectHost pHost)
		{
			this.host = pHost;
			return VSConstants.S_OK;
		}

		public int IsCompilableFile(string bstrFileName)
		{
            return VSConstants.S_FALSE;
		}

		/// <summary>
		/// Determines if the specified project reference is supported.
		/// </summary>
		/// <param name="pUnk">The reference object.</param>
		public int IsSupportedP2PReference(object pUnk)
		{
			return VSConstants.S_FALSE;
		}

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
			string path = bstrAbsPath.ToUpper(System.Globalization.CultureInfo.CurrentCulture);

			// Adjust list of references.
			if (this.assemblyReferences.Contains(path))
			{
				this.assemblyReferences.Remove(path);

				// requires new codeprovider with new compiler parameters
				if (provider != null)
					provider.Dispose();
				provider = null;
			}
			return VSConstants.S_OK;
		}

		public int RemoveFile(string bstrAbsPath, uint itemid)
		{
			// Remove the project item from the collection.
			if (this.codeNodes.ContainsKey(itemid))
			{
				this.codeNodes.Remove(itemid);
			}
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

		public int StartIntellisenseEngine()
		{
			return VSConstants.S_OK;
		}

		public int StopIntellisenseEngine()
		{
			return VSConstants.S_OK;
		}

		public int SuspendPostedNotifications()
		{
			return VSConstants.S_OK;
		}

		public int WaitForIntellisenseReady()
		{
			return VSConstants.S_OK;
		}
		#endregion

		internal CodeDomProvider GetCodeDomProvider()
		{ 
			if (provider == null)
			{
				provider = new PHP.Core.CodeDom.PhpCodeProvider();
			}
			return provider;
		}
	}
}
