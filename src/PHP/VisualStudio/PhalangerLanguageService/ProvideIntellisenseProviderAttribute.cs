/*
 * Registration attribute that writes an IntelliSense provider entry keyed by the provider name,
 * and a template folder entry for the web site project type keyed by the package's GUID.
 * Unregistering removes both keys. The constructor only stores its arguments, and Register and
 * Unregister build the same key paths from them.
 */
using System;
using System.Globalization;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Registers an IVsIntellisenseProject provider under its name, and the language's item templates
    /// for web site projects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideIntellisenseProviderAttribute : RegistrationAttribute
    {
        /// <summary>
        /// Project type GUID whose AddItemTemplates key receives the template folder.
        /// </summary>
        private const string WebSiteProject = "{E24C65DC-7377-472B-9ABA-BC803B73C61A}";

        private readonly Type provider;
        private readonly string providerName;
        private readonly string addItemLanguageName;
        private readonly string defaultExtension;
        private readonly string shortLanguageName;
        private readonly string templateFolderName;

        public ProvideIntellisenseProviderAttribute(Type provider, string providerName, string addItemLanguageName,
            string defaultExtension, string shortLanguageName, string templateFolderName)
        {
            // The provider type and name make the key path and its default value, so they are
            // required; the other strings are written as given.
            if (provider == null) throw new ArgumentNullException("provider");
            if (providerName == null) throw new ArgumentNullException("providerName");
            this.provider = provider;
            this.providerName = providerName;
            this.addItemLanguageName = addItemLanguageName;
            this.defaultExtension = defaultExtension;
            this.shortLanguageName = shortLanguageName;
            this.templateFolderName = templateFolderName;
        }

        private string ProviderKey
        {
            get { return @"Languages\IntellisenseProviders\" + providerName; }
        }

        private static string TemplatesKey(RegistrationContext context)
        {
            // Each package gets its own subkey under TemplateDirs, named by its GUID in braces
            // ("B" format).
            return string.Format(CultureInfo.InvariantCulture, @"Projects\{0}\AddItemTemplates\TemplateDirs\{1}\/1", WebSiteProject, context.ComponentType.GUID.ToString("B"));
        }

        public override void Register(RegistrationContext context)
        {
            using (Key key = context.CreateKey(ProviderKey))
            {
                // The key's default value is the provider type's GUID, in braces.
                key.SetValue(string.Empty, provider.GUID.ToString("B"));
                key.SetValue("Package", context.ComponentType.GUID.ToString("B"));
                key.SetValue("Language", addItemLanguageName);
                key.SetValue("DefaultExtension", defaultExtension);
                key.SetValue("ShortLanguageName", shortLanguageName);
            }
            using (Key key = context.CreateKey(TemplatesKey(context)))
            {
                key.SetValue(string.Empty, addItemLanguageName);
                // The folder lies under the package's install folder: Templates\Web\ plus the
                // template folder name, escaped for the registry.
                key.SetValue("TemplatesDir", context.EscapePath(System.IO.Path.Combine(context.ComponentPath, @"Templates\Web\" + templateFolderName)));
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            // Removes the same two keys that Register creates.
            context.RemoveKey(ProviderKey);
            context.RemoveKey(TemplatesKey(context));
        }
    }
}
