/*
 * Registration attribute that writes a language's code snippet settings under
 * Languages\CodeExpansions, in a key named by the language string id. Unregistration removes that
 * key. The constructor parses and normalises the GUID. At registration, each path argument becomes
 * absolute, escaped paths under the package's folder.
 */
using System;
using System.Globalization;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Registers the code snippet folders of a language (Languages\CodeExpansions\&lt;language&gt;).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RegisterSnippetsAttribute : RegistrationAttribute
    {
        private readonly string languageGuid;
        private readonly bool showRoots;
        private readonly int displayName;
        private readonly string languageStringId;
        private readonly string indexPath;
        private readonly string forceCreateDirs;
        private readonly string paths;

        public RegisterSnippetsAttribute(string languageGuid, bool showRoots, int displayName, string languageStringId,
            string indexPath, string forceCreateDirs, string paths)
        {
            // The language string id names the key and the values under Paths and ForceCreateDirs,
            // so it is required.
            if (languageStringId == null) throw new ArgumentNullException("languageStringId");
            // The GUID string is parsed here, so a malformed one fails when the attribute is
            // built. It is stored in braces ("B" format).
            this.languageGuid = new Guid(languageGuid).ToString("B");
            this.showRoots = showRoots;
            this.displayName = displayName;
            this.languageStringId = languageStringId;
            this.indexPath = indexPath;
            this.forceCreateDirs = forceCreateDirs;
            this.paths = paths;
        }

        private string LanguageKey
        {
            get { return @"Languages\CodeExpansions\" + languageStringId; }
        }

        public override void Register(RegistrationContext context)
        {
            using (Key key = context.CreateKey(LanguageKey))
            {
                key.SetValue(string.Empty, languageGuid);
                // The display name is a resource id number, stored as its invariant decimal text.
                key.SetValue("DisplayName", displayName.ToString(CultureInfo.InvariantCulture));
                key.SetValue("IndexPath", InPackageFolder(context, indexPath));
                key.SetValue("LangStringId", languageStringId);
                key.SetValue("Package", context.ComponentType.GUID.ToString("B"));
                // ShowRoots is written as the number 1 or 0.
                key.SetValue("ShowRoots", showRoots ? 1 : 0);
                // Each subkey holds one value named by the language string id, with the folder
                // list as its data.
                using (Key dirs = key.CreateSubkey("ForceCreateDirs"))
                    dirs.SetValue(languageStringId, InPackageFolder(context, forceCreateDirs));
                using (Key dirs = key.CreateSubkey("Paths"))
                    dirs.SetValue(languageStringId, InPackageFolder(context, paths));
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(LanguageKey);
        }

        /// <summary>
        /// Paths are relative to the package's folder; several may be given separated by ';'.
        /// </summary>
        private static string InPackageFolder(RegistrationContext context, string relative)
        {
            // Empty entries are dropped, so "Snippets\A;;Snippets\B;" gives two paths. Each is
            // combined with the package folder and escaped, then the paths are joined again with
            // ';'. An empty string gives an empty string.
            string[] parts = relative.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = context.EscapePath(System.IO.Path.Combine(context.ComponentPath, parts[i]));
            return string.Join(";", parts);
        }
    }
}
