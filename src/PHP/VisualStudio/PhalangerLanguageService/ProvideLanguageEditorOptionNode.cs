using System;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using System.Globalization;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	/// <summary>
	/// Provides registration for editor options like Tabbing.
	/// </summary>
	public class ProvideLanguageEditorOptionNode : RegistrationAttribute
	{
		/// <summary>
		/// Inserted into the key path by KeyName.
		/// </summary>
		private readonly string packageRegistryLocation;
		private readonly string category;
		private readonly string subcategory;
		
		/// <summary>
		/// Creates new Provider.
		/// </summary>
		/// <param name="category">Name of the page to register in the Tools-&gt;Options registry.</param>
		/// <param name="subcategory">Name of the sub category. Can be <see langword="null"/>.</param>
		/// <param name="packageRegistryLocation">Path of package registration resource on disk. This is most likely the name of VSPackage.resource
		/// preceeded with full path of VSPackage targetted for language service.</param>
		internal ProvideLanguageEditorOptionNode(string packageRegistryLocation, string category,
            string subcategory)
		{
			if(null == packageRegistryLocation) throw new ArgumentNullException("packageRegistryLocation");
			this.packageRegistryLocation = packageRegistryLocation;
			this.category = category;
			this.subcategory = subcategory;
		}

		/// <summary>
		/// The node's key among the language's Tools->Options pages, the parent of the keys of its pages.
		/// </summary>
		private static string KeyName(string languageName, string category)
		{
			// Invariant culture keeps the key path the same under every locale.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"Languages\Language Services\{0}\EditorToolsOptions\{1}", new object[] { languageName, category });
		}

		public override void Register(RegistrationAttribute.RegistrationContext context)
		{
			using (RegistrationAttribute.Key key = context.CreateKey(KeyName(packageRegistryLocation, category)))
			{
				// The default value holds the subcategory, which may be null.
				key.SetValue(string.Empty, subcategory);
				// The owning package GUID is written in braces ("B" format).
				key.SetValue("Package", context.ComponentType.GUID.ToString("B"));
			}
		}
		
		public override void Unregister(RegistrationAttribute.RegistrationContext context)
		{
			// Removes the same key path that Register created.
			context.RemoveKey(KeyName(packageRegistryLocation, category));
        }
    }
}
