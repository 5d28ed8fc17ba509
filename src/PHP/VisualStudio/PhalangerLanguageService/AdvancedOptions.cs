/*
 * Gives the language service access to the editor's advanced options page. The page's public
 * boolean properties hold the outlining, reference highlighting and PHPDoc generation settings
 * that DialogPage persists. Create uses the language's Site as the package. The page is fetched
 * from the package on the first GetGeneralPage call and reused after that through the LazyPage
 * holder.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Encapsulates advanced options.
    /// </summary>
    internal sealed class AdvancedOptions
    {
        private readonly PhalangerPackage package;

        /// <summary>
        /// Must not be readonly: GetOrCreate changes the struct, and on a readonly field it would
        /// run on a copy, so the page would never be cached.
        /// </summary>
        private LazyPage<GeneralPage> generalPage;

        #region Construction

        private AdvancedOptions(PhalangerPackage/*!*/ package)
        {
            if (package == null) throw new ArgumentNullException("package");
            this.package = package;
        }

        public static AdvancedOptions Create(PhpLanguage/*!*/ language)
        {
            if (language == null) throw new ArgumentNullException("language");
            // If Site is not a PhalangerPackage, the as-cast yields null and the constructor
            // throws ArgumentNullException.
            return new AdvancedOptions(language.Site as PhalangerPackage);
        }

        #endregion

        public GeneralPage GetGeneralPage()
        {
            return generalPage.GetOrCreate(this.package);
        }

        /// <summary>
        /// The fixed Guid identifies this page type.
        /// </summary>
        [ComVisible(true), Guid("6224EA1A-CDEA-41ED-9FB7-38A11BF0F62E")]
        public sealed class GeneralPage : DialogPage
        {
            #region Construction

            /// <summary>
            /// Starting values: PHP script tag outlining is off and every other option is on. The
            /// shell's stored settings replace them once they are loaded.
            /// </summary>
            public GeneralPage()
            {
                OutliningEnabled = true;
                OutlineRegions = true;
                OutlinePhpDoc = true;
                OutlinePhpScriptTags = false;
                OutlineComments = true;
                HighlightRefs = true;
                GeneratePHPDoc = true;
            }

            #endregion

            #region Automatically persisted properties

            /// <summary>
            /// Each public get/set property is a setting. Category, DisplayName and Description
            /// decide how it appears in the options property grid.
            /// </summary>
            [Category("Outlining"),
            DisplayName("Enter outlining mode when files open"),
            Description("Enable outlining automatically after a file is opened. This option is enabled by default.")]
            public bool OutliningEnabled { get; set; }

            [Category("Outlining"),
            DisplayName("Enable #region/#endregion outlining"),
            Description("Allows to collaps code blocks enclosed in #region/#endregion line comments. //region //endregion syntax is also allowed. 'region' mark can have a name optionally.")]
            public bool OutlineRegions { get; set; }

            [Category("Outlining"),
            DisplayName("Enable PHPDoc blocks outlining"),
            Description("Allows to collapse /** ... */ PHPDoc blocks.")]
            public bool OutlinePhpDoc { get; set; }

            [Category("Outlining"),
            DisplayName("Enable outlining of multilined comments"),
            Description("Collapses group of comments.")]
            public bool OutlineComments { get; set; }

            [Category("Outlining"),
            DisplayName("Enable outlining between open/close PHP tags"),
            Description("Allows collapsing between <?php and ?> script tags.")]
            public bool OutlinePhpScriptTags { get; set; }

            [Category("Editor Help"),
            DisplayName("Highlight references to symbol under cursor"),
            Description("Highlights occurances of the word under the cursor.")]
            public bool HighlightRefs { get; set; }

            [Category("PHP Documentation Comments"),
            DisplayName("Generate PHPDoc comments for /**"),
            Description("Automatically generates structure of PHPDoc comment when /** is typed above function, namespace, class, interface or property.")]
            public bool GeneratePHPDoc { get; set; }

            #endregion
        }

        /// <summary>
        /// Caches one option page in a struct field; a null field means the page has not been
        /// fetched yet.
        /// </summary>
        private struct LazyPage<T> where T : DialogPage
        {
            private T field;

            public T/*!*/ GetOrCreate(PhalangerPackage/*!*/ package)
            {
                T tmp = field;
                // If GetOptionPage gives null, nothing is cached and the next call asks the
                // package again.
                if (tmp == null) field = tmp = (T)package.GetOptionPage(typeof(T));
                return tmp;
            }
        }
    }
}
