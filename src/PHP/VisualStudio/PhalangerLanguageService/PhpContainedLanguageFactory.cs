using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	/// <summary>
	/// One contained language is kept per hierarchy and item, and entries are never removed, so a
	/// reopened document gets back its earlier instance, bound to the coordinator it comes with.
	/// </summary>
	public class PhpContainedLanguageFactory : IVsContainedLanguageFactory
	{
		private Dictionary<HierarchyItemKey, PhpContainedLanguage> containedLanguages;
		private PhpIntellisenseProvider intellisenseProvider;

		internal PhpContainedLanguageFactory(PhpIntellisenseProvider provider)
		{
			this.containedLanguages = new Dictionary<HierarchyItemKey, PhpContainedLanguage>();
			this.intellisenseProvider = provider;
		}

		#region IVsContainedLanguageFactory Members
		/// <summary>
		/// Creates and returns a new contained language instance.
		/// </summary>
		/// <param name="pHierarchy">Hierachy of the file</param>
		/// <param name="itemid">Item Id of the source file</param>
		/// <param name="pBufferCoordinator">Interface for getting a secondary buffer</param>
		/// <param name="ppLanguage"></param>
		/// <returns></returns>
		public int GetLanguage(IVsHierarchy pHierarchy, uint itemid, IVsTextBufferCoordinator pBufferCoordinator, out IVsContainedLanguage ppLanguage)
		{
			// Create HierarchyItemKey instance, which is used as a key.
			HierarchyItemKey projectItem = new HierarchyItemKey(pHierarchy, itemid);

			PhpContainedLanguage phpLanguage;

			// Check whether there is already a created php contained language, which is related to this project item, if so, return it; otherwise create a new one
			if (!this.containedLanguages.TryGetValue(projectItem, out phpLanguage))
			{
				phpLanguage = new PhpContainedLanguage(pBufferCoordinator, this.intellisenseProvider, itemid, pHierarchy);
                this.containedLanguages.Add(projectItem, phpLanguage);
			}
			else
				phpLanguage.SetBufferCoordinator(pBufferCoordinator);
			ppLanguage = phpLanguage;

			return Microsoft.VisualStudio.VSConstants.S_OK;
		}

		#endregion
	}
}
