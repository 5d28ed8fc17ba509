/*
 * Exposes the IntelliSense options page: completion commit characters, space-bar commit and
 * variable pre-selection. The page is fetched lazily from the package, just as advanced options
 * are. The page supplies its own GeneralPageControl as its window instead of the default property
 * grid.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Enapsulates IntelliSense options
    /// </summary>
    internal sealed class IntelliSenseOptions
    {
        private readonly PhalangerPackage package;

        #region GeneralPage

        /// <summary>
        /// Kept non-readonly, so the struct's cached page persists between GetGeneralPage calls.
        /// </summary>
        private LazyPage<GeneralPage> generalPage;

        [ComVisible(true)]
        [Guid("6224EA1A-AB21-11ED-1FB7-18A118F3F62E")]
        public sealed class GeneralPage : DialogPage
        {
            #region Fields

            #region Commit Characters

            /// <summary>
            /// Each character in this string commits the selection; the default "." commits when a
            /// dot is typed.
            /// </summary>
            [Category("Completion List Selection")]
            [DisplayName("Completion List commit characters")]
            [Description("By typing these characters selection in completion list is commited.")]
            public string CommitCharacters { get; set; }

            [Category("Completion List Selection")]
            [DisplayName("Commited by pressing space bar")]
            [Description("By pressing space bar selection in completion list is commited.")]
            public bool SpacebarCommits { get; set; }

            [Category("IntelliSense")]
            [DisplayName("Pre-select variables")]
            [Description("Variables will be pre-selected even if user typed $.")]
            public bool PreselectVariables { get; set; }

            #endregion

            #endregion

            #region Construction

            /// <summary>
            /// Defaults are a dot as the only commit character, space-bar commit on and variable
            /// pre-selection off.
            /// </summary>
            public GeneralPage()
            {
                CommitCharacters = ".";
                SpacebarCommits = true;
                PreselectVariables = false;
            }

            #endregion

            #region Properties

            protected override IWin32Window Window
            {
                // Each read creates a new GeneralPageControl bound to this page.
                get { return new GeneralPageControl(this); }
            }

            #endregion
        }

        #endregion

        #region Construction

        private IntelliSenseOptions(PhalangerPackage/*!*/ package)
        {
            if (package == null) throw new ArgumentNullException("package");
            this.package = package;
        }

        public static IntelliSenseOptions Create(PhpLanguage/*!*/ language)
        {
            if (language == null) throw new ArgumentNullException("language");
            // A Site that is not a PhalangerPackage ends in ArgumentNullException from the
            // constructor.
            return new IntelliSenseOptions(language.Site as PhalangerPackage);
        }

        #endregion

        #region Properties

        public GeneralPage GetGeneralPage()
        {
            return generalPage.GetOrCreate(this.package);
        }

        #endregion

        #region LazyPage

        /// <summary>
        /// Same lazy holder as in the advanced options: it fetches once and caches a non-null page.
        /// </summary>
        private struct LazyPage<T> where T : DialogPage
        {
            private T field;

            public T/*!*/ GetOrCreate(PhalangerPackage/*!*/ package)
            {
                T tmp = field;
                if (tmp == null) field = tmp = (T)package.GetOptionPage(typeof(T));
                return tmp;
            }
        }

        #endregion
    }
}
