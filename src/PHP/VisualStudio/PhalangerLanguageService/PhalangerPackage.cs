/*
 * Registers the Phalanger PHP editor support with Visual Studio and hands out its services on
 * demand. The constructor adds three service callbacks, and all of them route to CreateService.
 * CreateService builds the PhpLanguage service, the library service taken from that language's
 * project registry, or a document data resolver. Creating the language service also registers the
 * package as an OLE component, so the component manager calls FDoIdle, which passes idle time on
 * to the language; Dispose revokes that registration. On Initialize, a registry marker decides
 * whether three font-and-color caches get cleared.
 */
namespace PHP.VisualStudio.PhalangerLanguageService
{
    #region Imports

    using System;
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.Resources;

    using Immutable;

    using Microsoft.Win32;

    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Package;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio.Text;

    using PHP.Core;
    using PHP.Core.CodeDom;

    using EnvDTE;

    #endregion

    #region PhalangerPackage

    // These registration attributes are read when the package is registered, not at run time; they
    // tie the language service, the .php and .phpx extensions, the option pages and the snippet
    // index to the package GUID and the shared service GUID.
    [ProvideIntellisenseProvider(typeof(PhpIntellisenseProvider), "PhalangerCodeProvider", "Phalanger", ".php", "php;phalanger", "Phalanger")]
    [ProvideService("16b0638d-251a-4705-98d2-5251112c4139", ServiceName = "Phalanger")]
    [ProvideLanguageEditorOptionPage(typeof(AdvancedOptions.GeneralPage), "Phalanger", null, "Advanced", "#209")]
    [ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.GeneralPage), "Phalanger", "Formatting", "General", "#204")]
    [ProvideLanguageExtension(typeof(PhpLanguage), ".php")]
    [ProvideLanguageExtension(typeof(PhpLanguage), ".phpx")]
    [ProvideService("8925166e-a743-a9e2-9224-dde206545104")]
    [ProvideLanguageEditorOptionNode("Phalanger", "Formatting", "#203")]
    [ProvideObject(typeof(PhpIntellisenseProvider))]
    [ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.WrappingPage), "Phalanger", "Formatting", "Wrapping", "#208")]
    [ProvideLanguageEditorOptionPage(typeof(IntelliSenseOptions.GeneralPage), "Phalanger", null, "IntelliSense", "#210")]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid("2eea826f-071b-41b6-a133-743df69cad91")]
    [DefaultRegistryRootAttribute("Software\\Microsoft\\VisualStudio\\10.0Exp")]
    [RegisterSnippets(
        "16b0638d-251a-4705-98d2-5251112c4139",
        false,
        131,
        "PHP",
        "CodeSnippets\\SnippetsIndex.xml",
        @"CodeSnippets\Snippets\",
        @"CodeSnippets\Snippets\"
        )]
    [ProvideLanguageService("16b0638d-251a-4705-98d2-5251112c4139", "Phalanger", 100, DefaultToInsertSpaces = true, EnableCommenting = true, RequestStockColors = true, QuickInfo = true, ShowMatchingBrace = true, EnableAsyncCompletion = true, EnableFormatSelection = true, DebuggerLanguageExpressionEvaluator = "47414A73-A544-4f5c-8684-C461D16FF58A", ShowDropDownOptions = true, MatchBracesAtCaret = true, ShowSmartIndent = true, ShowCompletion = true, CodeSense = true, MatchBraces = true, AutoOutlining = true)]
    [ProvideService("16692279-B695-45CA-B488-BB4AF6773BB1")]
    public sealed class PhalangerPackage : Package, IOleComponent
    {
        // Cookie from FRegisterComponent; zero means the package is not registered for idle time,
        // and both RegisterForIdle and Dispose test it.
        private uint _componentID;
        // Holds the resolver made for SDocDataProvider so the package keeps a reference to the
        // instance it handed out.
        private IDocDataProvider docDataProvider;

        // Each service is registered with a callback instead of an instance, so nothing is built
        // until a caller first asks for that service type.
        public PhalangerPackage()
        {
            IServiceContainer container = this;
            // The third argument promotes the service to the global service provider, so callers
            // outside this package can get it too.
            container.AddService(typeof(PhpLanguage), this.CreateService, true);
            container.AddService(typeof(SLibraryService), this.CreateService, true);
            container.AddService(typeof(SDocDataProvider), this.CreateService, true);
        }

        // Exposes the protected GetDialogPage to other classes in this assembly, which read option
        // pages through it.
        internal DialogPage GetOptionPage(System.Type pageType)
        {
            return this.GetDialogPage(pageType);
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Workaround for a Visual Studio issue - workaround safe even when the issue is fixed
            CheckAndFixFontAndColorCache();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Only revoke when RegisterForIdle actually registered; if the language service
                // was never created, the cookie is still zero and there is nothing to revoke.
                if (_componentID != 0)
                {
                    IOleComponentManager componentManager = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                    if (componentManager != null)
                    {
                        componentManager.FRevokeComponent(_componentID);
                    }
                    // Zeroed even when the component manager is unavailable, so a second Dispose
                    // does not try again.
                    _componentID = 0;
                }
            }
            finally // this should always be called!
            {
                base.Dispose(disposing);
            }
        }

        #region IOleComponent Members

        // Returning 1 tells the component manager to keep the message loop running.
        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            return 1;
        }

        // The component manager calls this both on plain idle and every idle interval; the
        // periodic flag lets the language tell the two apart.
        public int FDoIdle(uint grfidlef)
        {
            PhpLanguage service = GetService(typeof(PhpLanguage)) as PhpLanguage;
            if (service != null)
                service.OnIdle((grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0);
            return VSConstants.S_OK;
        }

        // Returns 0, so no message is ever treated as handled here.
        public int FPreTranslateMessage(MSG[] pMsg)
        {
            return VSConstants.S_OK;
        }

        // Returning 1 never blocks the host from shutting down.
        public int FQueryTerminate(int fPromptUser)
        {
            return 1;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1;
        }

        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            return IntPtr.Zero;
        }

        public void OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating,
            OLECHOSTINFO[] pchostinfo, uint dwReserved)
        {
        }

        public void OnAppActivate(int fActive, uint dwOtherThreadID)
        {
        }

        public void OnEnterState(uint uStateID, int fEnter)
        {
        }

        public void OnLoseActivation()
        {
        }

        public void Terminate()
        {
        }

        // The one callback for all three services: it picks the product by the requested type and
        // returns null for any other type or when a dependency is missing.
        private object CreateService(IServiceContainer container, Type serviceType)
        {
            object service = null;

            if (typeof(PhpLanguage) == serviceType)
            {
                PhpLanguage phpLanguage = new PhpLanguage();
                phpLanguage.SetSite(this);
                // Idle registration depends on the language service existing, so it happens here
                // instead of in Initialize.
                this.RegisterForIdle();
                service = phpLanguage;
            }
            else if (typeof(SLibraryService) == serviceType)
            {
                // The library service comes from the language's project registry, so it needs the
                // PhpLanguage service and stays null without it.
                PhpLanguage phpLanguage = GetService(typeof(PhpLanguage)) as PhpLanguage;
                if (phpLanguage != null)
                {
                    service = phpLanguage.GetProjectRegistry();
                }
            }
            else if (typeof(SDocDataProvider) == serviceType)
            {
                service = (this.docDataProvider = new DocDataFileResolver());
            }

            return service;
        }

        private void RegisterForIdle()
        {
            IOleComponentManager mgr = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
            // The zero check keeps a second call from registering the same component twice.
            if (_componentID == 0 && mgr != null)
            {
                OLECRINFO[] crinfo = new OLECRINFO[1];
                crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                // Asks for both plain and periodic idle calls to FDoIdle.
                crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime |
                                              (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal |
                                              (uint)_OLECADVF.olecadvfRedrawOff |
                                              (uint)_OLECADVF.olecadvfWarningsOff;
                // Periodic idle interval in milliseconds, so periodic idle arrives at most about
                // once a second.
                crinfo[0].uIdleTimeInterval = 1000;
                mgr.FRegisterComponent(this, crinfo, out _componentID);
            }
        }

        #endregion

        /// <summary>
        /// This function is called to check whether a value is stored in the registry,
        /// and in case it is not, stores the given value.
        /// </summary>
        /// <param name="valueName">Name of the value in the registry.</param>
        /// <param name="defaultValue">The value, which should be stored in the registry.</param>
        /// <returns>True iff the value was already stored in the registry.</returns>
        internal bool TrySetRegistryValue(string valueName, int defaultValue)
        {
            // Every failure, including registry access errors, falls through to false, which
            // callers read as not yet stored.
            try
            {
                DTE dte = DocumentNavigator.ForceGetDTE();
                if (dte != null)
                {
                    // Trailing backslashes are trimmed so the join leaves a single separator: a
                    // root of Root\ and a base of Base give Root\Base.
                    string settingsBase = String.Format(CultureInfo.InvariantCulture, @"{0}\{1}", dte.RegistryRoot.TrimEnd(new char[] { '\\' }), Defs.SETTINGS_BASE);
                    // CreateSubKey opens the key or creates it, so a first run writes into a fresh
                    // key.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsBase))
                    {
                        // When the value is missing, GetValue yields the default 0, so the result
                        // is true only when the stored int equals defaultValue exactly.
                        object obj = key.GetValue(valueName, 0);
                        if (obj is int && (int)obj == defaultValue)
                        {
                            // Version and default value already stored - we should return true to avoid repeated fixes
                            return true;
                        }
                        else
                        {
                            // store new values
                            key.SetValue(valueName, defaultValue);
                            return false;
                        }
                    }
                }
                // Without a DTE nothing is written, so the caller sees false on every such call.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This function performs a Visual Studio internal cache clearing.
        /// The corruption is caused by Microsoft Visual Studio 2010 when migrated from Visual Studio 2008,
        /// even though the setup guide states that usually the old cache doesn't cause any problems (which we were not
        /// able to confirm in our experience).
        /// </summary>
        public void CheckAndFixFontAndColorCache()
        {
            // Because the check returns false whenever the DTE is unavailable or the value
            // differs, the caches may be cleared on more than one start until the value has been
            // written.
            try
            {
                // Check whether the version was previously stored - if yes, the fix has already been executed
                if (!IsFontAndColorCacheFixed())
                {
                    // Remove cached color lists
                    IVsFontAndColorCacheManager fontAndColorCacheManager = (IVsFontAndColorCacheManager)GetService(typeof(SVsFontAndColorCacheManager));

                    // If the cache manager service is missing, nothing is cleared, but the
                    // registry value has already been written, so this start does not retry.
                    if (fontAndColorCacheManager != null)
                    {

                        // The text editor, schema document and basic files categories are cleared
                        // one after another by reusing the same Guid variable.
                        Guid itemGuid = new Guid(PredefinedCategoryGuids.TextEditor);
                        fontAndColorCacheManager.ClearCache(ref itemGuid);

                        itemGuid = new Guid(PredefinedCategoryGuids.SchemaDocument);
                        fontAndColorCacheManager.ClearCache(ref itemGuid);

                        itemGuid = new Guid(PredefinedCategoryGuids.BasicFilesGeneral);
                        fontAndColorCacheManager.ClearCache(ref itemGuid);
                    }
                }
            }
            catch
            {
                // the fix is done only once; even if it throws an exception, it should be ok (but may be less effective)
            }
        }

        private bool IsFontAndColorCacheFixed()
        {
            // The value is written on the first check and compared on later ones, so this returns
            // true only after an earlier run has stored this exact number.
            return TrySetRegistryValue(Defs.SETTINGS_VERSION, 782072);
        }
    }

    #endregion
}
