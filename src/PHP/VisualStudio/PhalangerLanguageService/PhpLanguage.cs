/*
 * Provides the PHP language service for the editor. It creates the per-buffer source, colorizer,
 * view filter, snippet provider and parse request, and turns parse requests into authoring scopes.
 * Brace matching and parameter tips are worked out from the token stream, while full parses go
 * through ParseController into symbols that are stored in the ProjectWatcher of the document's
 * project. SolutionListener keeps one ProjectWatcher per project hierarchy. Each watcher indexes
 * its project's PHP files from disk on the work queue or the thread pool, follows its settings
 * files, and passes file symbols to the library service. Outlining regions come from the symbol
 * tree (OutliningVisitor) and from the comment and tag positions that VirtualCompilationUnit
 * records while scanning (OutliningHelper); both are applied on the UI thread. Several members are
 * created lazily and reached from more than one thread, so their creation, the per-project file
 * maps and the watcher map are guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using PHP.Core.Reflection;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using IndentingStyle = Microsoft.VisualStudio.Package.IndentingStyle;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Language service of the Phalanger language.
    /// </summary>
    [Guid("16B0638D-251A-4705-98D2-5251112C4139")]
    public sealed partial class PhpLanguage : LanguageService, IVsLanguageTextOps, IVsOutliningCapableLanguage
    {
        /// <summary>
        /// Licensing service cached by GetLicensingService. While the global service provider
        /// returns none, this stays null and every call looks the service up again.
        /// </summary>
        private static ILicensingService s_licensingService;

        /// <summary>
        /// One scanner shared by every buffer: GetScanner ignores its argument, so all colorizers
        /// made by GetColorizer tokenize through this instance.
        /// </summary>
        private PhpScanner m_scanner;
        /// <summary>
        /// One colorizer per text buffer, keyed by the buffer object. CreateSource asks
        /// GetColorizer for it, so a buffer that gets a new source reuses its existing colorizer
        /// until RemoveColorizer drops the entry.
        /// </summary>
        private readonly Dictionary<IVsTextLines, Colorizer> colorizers = new Dictionary<IVsTextLines, Colorizer>();
        /// <summary>
        /// Documents registered by AddOpenedByPhpEditor as (item id, hierarchy) pairs, newest
        /// first. The list is created on the first add, and OpenedByPhpEditor searches it linearly.
        /// </summary>
        private LinkedList<Tuple<uint /*itemid*/, IVsHierarchy>> m_openedByPhpEditor;

        /// <summary>
        /// Holds the loaded projects and their declared elements.
        /// </summary>
        private PhpLibraryService libraryService;

        /// <summary>
        /// Parses the PHP source text.
        /// </summary>
        internal readonly ParseController parseController;

        /// <summary>
        /// Editor factory created on first use from the site package. IsPhpEditorExtension uses it
        /// only to read which editor the user assigned to an extension.
        /// </summary>
        private EditorFactory factory;
        /// <summary>
        /// Queue for the background parses of project files, created once by GetWorkQueue. Watchers
        /// enqueue jobs under keys from GetWorkKey and remove a queued job when an editor parse of
        /// the same file supersedes it.
        /// </summary>
        private BackgroundWorkQueue workQueue;

        /// <summary>
        /// Contains the expansions. Maps from shortcut text to IVsExpansion structure.
        /// </summary>
        private static Dictionary<string, VsExpansion> expansions = null;

        /// <summary>
        /// Icon strip built by GetImageList. It stays null while loading fails, so each call tries
        /// again and meanwhile returns the base class list.
        /// </summary>
        private System.Windows.Forms.ImageList images;
        /// <summary>
        /// Built once by GetLanguagePreferences, then disposed and cleared in Dispose.
        /// </summary>
        private LanguagePreferences preferences;
        /// <summary>
        /// The three option objects below are each created on first request by their getter and
        /// kept for the life of the service; there is no locking around their creation.
        /// </summary>
        private ReformatterOptions m_optionsReformatter;
        private AdvancedOptions m_optionsAdvanced;
        private IntelliSenseOptions m_optionsIntelliSense;

        /// <summary>
        /// Status bar service, fetched on the first SetStatusBarText call. Calls on it are
        /// serialized by locking the object, because progress also arrives from
        /// FileUpdateContext.Update on the work queue.
        /// </summary>
        private IVsStatusbar m_statusBar;
        /// <summary>
        /// Cache mapping a file extension to whether the user assigned it to the PHP editor,
        /// compared case-insensitively. It is guarded by locking the dictionary itself and emptied
        /// by ClearExtensionAssociationCache on each watcher Refresh.
        /// </summary>
        private readonly Dictionary<string, bool> fileExtensionsAssociation = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Stores the last reported position (to avoid unnecessary status bar updates) and the last file name.
        private int lastCursorLine, lastCursorColumn;
        /// <summary>
        /// A null value makes HandleIdle report the next caret position even when line and column
        /// did not change; OnActiveViewChanged clears it whenever the active view changes.
        /// </summary>
        private string lastFileName;

        // Result of GetCaretPos mapped to buffer of currently active window. As retrieved by OnIdle.
        private Tuple<string, int/*position*/, int/*line*/, int/*column*/, bool/*valid*/> m_mappedCursor;

        /// <summary>
        /// Initialize an instance of the <see cref="PhpLanguage"/> class.
        /// </summary>
        public PhpLanguage()
        {
            // The controller is created with the service, so ParseSource and all project watchers
            // share one controller and its lazily made SolutionListener.
            this.parseController = new ParseController(this);
        }

        #region Colors

        /// <summary>
        /// Backing table for GetItemCount and GetColorableItem. GetColorableItem maps a 1-based
        /// index i to entry i-1, so the order of the entries fixes which color each index gets.
        /// </summary>
        internal static readonly IVsColorableItem[] ColorableItems = new IVsColorableItem[]
        {
            new ColorableItemInfo(StringTable.GetString(1632550077), COLORINDEX.CI_BLUE, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550091), COLORINDEX.CI_DARKGREEN, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550105), COLORINDEX.CI_USERTEXT_FG, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550122), COLORINDEX.CI_MAROON, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550135), COLORINDEX.CI_USERTEXT_FG, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550148), COLORINDEX.CI_USERTEXT_FG, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550159), COLORINDEX.CI_BLACK, COLORINDEX.CI_YELLOW, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550189), COLORINDEX.CI_RED, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550215), COLORINDEX.CI_BLUE, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550242), COLORINDEX.CI_MAROON, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550266), COLORINDEX.CI_GREEN, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550285), COLORINDEX.CI_BLUE, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550310), COLORINDEX.CI_BLUE, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550330), COLORINDEX.CI_MAROON, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_BOLD),
            new ColorableItemInfo(StringTable.GetString(1632550364), COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550364), COLORINDEX.CI_DARKBLUE, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT),
            new ColorableItemInfo(StringTable.GetString(1632550385), COLORINDEX.CI_DARKGRAY, COLORINDEX.CI_USERTEXT_BK, FONTFLAGS.FF_DEFAULT)
        };

        #endregion

        /// <summary>
        /// Returns the cached licensing service, fetching it from the global service provider on
        /// first use. Before the service is cached for good, its assembly must carry the same
        /// public key token as this assembly; otherwise InvalidOperationException is thrown.
        /// Returns null while no service is registered.
        /// </summary>
        static ILicensingService GetLicensingService()
        {
            if (s_licensingService == null)
            {
                s_licensingService = (ILicensingService)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SLicensingService));
                if (s_licensingService == null)
                    return null;

                var s = s_licensingService.GetType();
                var a1 = s.Assembly;
                var a2 = typeof(PhpLanguage).Assembly;

                var s1 = a1.GetName(false);
                var s2 = a2.GetName(false);

                // ByteArrays.AreEqual compares the two public key tokens; an assembly signed with
                // another key gives a different token and ends the lookup with an exception.
                if (!ByteArrays.AreEqual(s1.GetPublicKeyToken(), s2.GetPublicKeyToken()))
                {
                    throw new InvalidOperationException();
                }
            }

            return s_licensingService;
        }

        /// <summary>
        /// True only when a licensing service exists and reports the license named by the
        /// string-table entry. Without a service, the result is false and no message is shown; with
        /// a service but without the license, a message is shown unless silent is set. The feature
        /// argument does not take part in the decision.
        /// </summary>
        internal static bool CheckFeature(Features feature, bool silent)
        {
            var licensingService = GetLicensingService();
            if (licensingService != null)
            {
                if (licensingService.HasLicense(StringTable.GetString(1632550412)))
                    return true;
                if (silent == false)
                    DocumentNavigator.ShowMessage(ErrorMessages.ResourceText21());
            }
            return false;
        }

        /// <summary>
        /// Gets the number of supported colorable items.
        /// </summary>
        public override int GetItemCount(out int count)
        {
            // The count equals the length of ColorableItems, which is also the highest index
            // GetColorableItem accepts.
            count = ColorableItems.Length;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Gets the colorable item for the given index.
        /// </summary>
        /// <param name="index">1 based index!</param>
        public override int GetColorableItem(int index, out IVsColorableItem item)
        {
            // Valid indexes run from 1 to the table length. With the 17 entries above, index 1
            // gives the first entry and 17 the last, while 0 or 18 return E_INVALIDARG with a null
            // item.
            if (index > 0 && index <= ColorableItems.Length)
            {
                item = ColorableItems[index - 1];
                return VSConstants.S_OK;
            }

            item = null;
            return VSConstants.E_INVALIDARG;
        }

        /// <summary>
        /// Starts a rescan of every project when a buffer opens for a file whose extension is
        /// assigned to the PHP editor but is not yet known as PHP. That way, files with a newly
        /// assigned extension get indexed too.
        /// </summary>
        void TrackFileExtensions(IVsTextLines pBuffer)
        {
            // The path comes from the buffer coordinator's file when the buffer has one, and
            // otherwise from the buffer itself.
            string filePath = EditorHelpers.GetCoordinatedFilePath(EditorHelpers.GetTextBuffer(pBuffer)) ?? EditorHelpers.GetBufferFilePath(pBuffer);
            // IsAssociatedToPhpLanguage may return a cached false while the live editor mapping
            // now says PHP. That mismatch triggers RefreshAll, whose watcher refreshes also clear
            // the cache.
            if (!String.IsNullOrEmpty(filePath) && !IsAssociatedToPhpLanguage(filePath) && IsPhpEditorExtension(Path.GetExtension(filePath)))
            {
                // We are tracking a new file extension.
                parseController.GetSolutionListener().RefreshAll();
            }
        }

        /// <summary>
        /// Returns null, so no navigation bar is shown, when the preference is off; otherwise each
        /// view gets its own DropDownHelper.
        /// </summary>
        public override TypeAndMemberDropdownBars CreateDropDownHelper(IVsTextView forView)
        {
            if (!Preferences.ShowNavigationBar)
                return null;

            ActivityLog.WriteActivityLog(false, StringTable.GetString(1632550455));
            return new DropDownHelper(this);
        }

        /// <summary>
        /// Creates the source instance for the language service.
        /// </summary>
        /// <param name="buffer">The vs text buffer that will be used by the source.</param>
        /// <returns>The newly created source instance.</returns>
        public override Source CreateSource(IVsTextLines buffer)
        {
            // Extension tracking runs before the source exists, so a rescan for a newly assigned
            // extension is already under way when the source starts parsing.
            TrackFileExtensions(buffer);
            ActivityLog.WriteActivityLog(false, StringTable.GetString(1632550484));
            // The outlining setting is copied from the advanced options on every source creation,
            // so a changed option takes effect for sources created afterwards.
            Preferences.AutoOutlining = GetAdvancedOptions().GetGeneralPage().OutliningEnabled;
            return new PhpSource(this, buffer, GetColorizer(buffer));
        }

        /// <summary>
        /// Drops the cached colorizer for the buffer; the next GetColorizer call for it builds a
        /// new one.
        /// </summary>
        internal void RemoveColorizer(IVsTextLines lines)
        {
            this.colorizers.Remove(lines);
        }

        /// <summary>
        /// Gets the colorizer instance to color the specified text buffer.
        /// </summary>
        /// <param name="buffer">The text buffer.</param>
        /// <returns>The newly created colorizer.</returns>
        public override Colorizer GetColorizer(IVsTextLines buffer)
        {
            // Returns the buffer's cached colorizer or creates a SynchronizedColorizer for it. All
            // colorizers share the scanner from GetScanner.
            Colorizer result;
            if (colorizers.TryGetValue(buffer, out result))
                return result;

            return colorizers[buffer] = new SynchronizedColorizer(this, buffer, this.GetScanner(buffer));
        }

        /// <summary>
        /// Gets the scanner instance that will be used by the colorizer to colorize the specified line.
        /// </summary>
        /// <param name="buffer">Not used.</param>
        /// <returns>The scanner instance that will be used to colorize the text in buffer.</returns>
        public override IScanner GetScanner(IVsTextLines buffer)
        {
            // Created on the first call and reused for every buffer afterwards.
            return m_scanner ?? (m_scanner = new PhpScanner());
        }

        /// <summary>
        /// Creates the view filter for the specified text view.
        /// </summary>
        /// <param name="mgr">The code window manager.</param>
        /// <param name="newView">The vs text view for which to create the filter.</param>
        /// <returns>The newly created view filter instance.</returns>
        public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
        {
            // A source with a buffer coordinator, whose text is mapped between a primary and a
            // secondary buffer, gets a ProjectionTextView. Every other source gets the plain
            // PhpViewFilter.
            var source = mgr.Source as PhpSource;
            if (source != null && source.HasBufferCoordinator())
                return new ProjectionTextView(mgr, newView);
            else
                return new PhpViewFilter(mgr, newView);
        }

        /// <summary>
        /// Keeps track of files openned by php editor.
        /// </summary>
        /// <param name="itemid">VsItemid of openned document.</param>
        /// <param name="hierarchy">IVsHierarchy of the openned document.</param>
        public void AddOpenedByPhpEditor(uint itemid, IVsHierarchy hierarchy)
        {
            // The list is created on the first registration and never cleared here.
            if (m_openedByPhpEditor == null)
                m_openedByPhpEditor = new LinkedList<Tuple<uint, IVsHierarchy>>();

            // AddFirst puts the newest registration in front, so a lookup meets it first.
            // Registering the same document twice keeps both entries.
            m_openedByPhpEditor.AddFirst(new Tuple<UInt32, IVsHierarchy>(itemid, hierarchy));
        }

        /// <summary>
        /// Determines whether the specified document was opened by PHP editor.
        /// </summary>
        /// <param name="itemid">VsItemid of the vs document.</param>
        /// <param name="hierarchy">Solution hierarchy of the document.</param>
        /// <param name="andremove">Whether to remove the item from the collection or just check.</param>
        /// <returns><c>True</c> iff the document was opened by the editor, <c>false</c> otherwise.</returns>
        internal bool OpenedByPhpEditor(uint itemid, IVsHierarchy hierarchy, bool andremove)
        {
            // Matches on item id and on reference equality of the hierarchy, and stops at the
            // first match. With andremove set, only that one node is taken out, so a second
            // registration of the same document stays.
            if (m_openedByPhpEditor != null)
            {
                var node = m_openedByPhpEditor.First;
                while (node != null)
                {
                    if (node.Value.Item1 == itemid && node.Value.Item2 == hierarchy)
                    {
                        if (andremove)
                            node.List.Remove(node);
                        return true;
                    }

                    node = node.Next;
                }
            }

            return false;
        }

        internal PhpLibraryService GetProjectRegistry()
        {
            // Double-checked creation, as in GetWorkQueue: concurrent first calls make and
            // register one library.
            if (libraryService == null)
            {
                lock (this)
                {
                    if (libraryService == null)
                    {
                        libraryService = new PhpLibraryService(this);
                        // The library is registered while the lock is held, so concurrent first
                        // callers do not register a second one.
                        libraryService.RegisterLibrary();
                    }
                }
            }
            return libraryService;
        }

        /// <summary>
        /// Called by ProjectWatcher.Refresh, so the next lookups re-read the user's editor mapping
        /// for each extension.
        /// </summary>
        private void ClearExtensionAssociationCache()
        {
            lock (fileExtensionsAssociation)
            {
                fileExtensionsAssociation.Clear();
            }
        }

        /// <summary>
        /// Decides by extension whether a file belongs to PHP. Two fixed extensions from the string
        /// table always match, ignoring case; any other extension is looked up in the user's editor
        /// mappings and then cached. Null or empty names return false without touching the cache.
        /// </summary>
        internal bool IsAssociatedToPhpLanguage(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Path.GetExtension keeps the dot, e.g. "dir/page.xyz" gives ".xyz". A name without an
            // extension gives an empty string, which is cached like any other key.
            string fileExtension = Path.GetExtension(fileName);
            if (StringUtils.EqualsOrdinalIgnoreCase(fileExtension, StringTable.GetString(1632539752)) ||
                StringUtils.EqualsOrdinalIgnoreCase(fileExtension, StringTable.GetString(1632550505)))
                return true;

            bool result;
            lock (fileExtensionsAssociation)
            {
                // The result for every other extension is cached, including false, until
                // ClearExtensionAssociationCache clears the cache. The lock is needed because
                // project scans call this from thread-pool threads.
                if (!fileExtensionsAssociation.TryGetValue(fileExtension, out result))
                    result = fileExtensionsAssociation[fileExtension] = IsPhpEditorExtension(fileExtension);
            }

            return result;
        }

        /// <summary>
        /// True when the editor the user assigned to the extension has the GUID stored in the
        /// string table; an extension with no assignment gives another GUID and false.
        /// </summary>
        private bool IsPhpEditorExtension(string fileExtension)
        {
            Guid editor = GetUserDefinedEditorFactory().GetUserDefinedEditor(fileExtension);
            return editor == new Guid(StringTable.GetString(1632550517));
        }

        /// <summary>
        /// Created on first use without a lock. Site must be the package that hosts this service,
        /// since it is cast to Package.
        /// </summary>
        private EditorFactory GetUserDefinedEditorFactory()
        {
            return factory ?? (factory = new EditorFactory((Microsoft.VisualStudio.Shell.Package)Site));
        }

        /// <summary>
        /// Uses the same double-checked pattern as GetProjectRegistry and the same lock(this), so
        /// creating the queue and creating the registry never run at the same time.
        /// </summary>
        internal BackgroundWorkQueue GetWorkQueue()
        {
            if (workQueue == null)
            {
                lock (this)
                {
                    if (workQueue == null)
                        workQueue = new BackgroundWorkQueue();
                }
            }
            return workQueue;
        }

        /// <summary>
        /// The four IVsLanguageTextOps members below all return E_NOTIMPL. GetDataTip still sets
        /// its out text to an empty string, because out parameters must be assigned.
        /// </summary>
        int IVsLanguageTextOps.Format(IVsTextLayer pBuffer, TextSpan[] ptsSelection)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetDataTip(IVsTextLayer pBuffer, TextSpan[] ptsSelection, TextSpan[] pTipSpan, out string pbstrText)
        {
            pbstrText = string.Empty;
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetPairExtent(IVsTextLayer pBuffer, TextAddress tsAddress, TextSpan[] pPairSpan)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsLanguageTextOps.GetWordExtent(IVsTextLayer pBuffer, TextAddress ta, WORDEXTFLAGS dwFlags, TextSpan[] pts)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Creates an ExpansionFunction-derived object to process a functionName specified in an XML snippet, with the given ExpansionProvider.
        /// </summary>
        /// <param name="provider">An ExpansionProvider object that represents the provider for this function.</param>
        /// <param name="functionName">A string that represents the function name.</param>
        /// <returns>An ExpansionFunction object that is used to process the given function name.</returns>
        public override ExpansionFunction CreateExpansionFunction(ExpansionProvider provider, string functionName)
        {
            // Matches the snippet function name case-sensitively against two names from the string
            // table; any other name returns null.
            if (functionName == StringTable.GetString(1632550560))
                return new CounterExpansion(provider);
            else if (functionName == StringTable.GetString(1632550575))
                return new ClassNameExpansion(provider);

            return null;
        }

        /// <summary>
        /// Loaded on the first call and kept in a static field for the process. A load that finds
        /// no text manager caches an empty dictionary, which is then returned every time.
        /// </summary>
        internal static Dictionary<string, VsExpansion> GetExpansions()
        {
            if (expansions == null)
                expansions = LoadExpansions();
            return expansions;
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        private static Dictionary<string, VsExpansion> LoadExpansions()
        {
            // Shortcuts are matched case-sensitively. Expansions with an empty shortcut are
            // skipped, and of two with the same shortcut the later one is kept.
            var result = new Dictionary<string, VsExpansion>(StringComparer.Ordinal);
            // When the text manager service is missing, the empty dictionary is returned and
            // cached as is.
            var textManager = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager2;
            if (textManager != null)
            {
                // The provider enumerates the snippets registered for this language service's
                // GUID.
                var provider = new ExpansionProvider2(textManager, typeof(PhpLanguage).GUID);
                foreach (VsExpansion expansion in provider)
                {
                    if (!string.IsNullOrEmpty(expansion.shortcut))
                        result[expansion.shortcut] = expansion;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the expansion provider for the given source.
        /// </summary>
        /// <param name="src">A source object that represents the source file.</param>
        /// <returns>Returns an ExpansionProvider object that is used to manage individual expansions.</returns>
        public override ExpansionProvider CreateExpansionProvider(Source src)
        {
            // The cast throws for a source that is not a PhpSource. Coordinated sources get
            // VsExpansionProvider, which unwraps views and maps spans between buffers; other
            // sources get FormatExpansionProvider.
            var source = (PhpSource)src;
            if (!source.HasBufferCoordinator())
                return new FormatExpansionProvider(source);
            else
                return new VsExpansionProvider(source);
        }

        /// <summary>
        /// Parses the buffer and updates the specified authoring scope. It is called mostly from background thread by the base class.
        /// </summary>
        public override AuthoringScope ParseSource(ParseRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(StringTable.GetString(1632550600));

            // The view is resolved once and used for both the source lookup and the project
            // watcher lookup, so both refer to the same document window.
            var view = TextViewWrapper.ResolveTextView(request.View);

            try
            {
                var source = (PhpSource)GetSource(view);
                // Without a source or a project watcher, the request is logged as an error and no
                // authoring scope is returned.
                if (source == null)
                {
                    ActivityLog.WriteActivityLog(true, StringTable.GetString(1632550614));
                    return null;
                }
                // GetProjectWatcher creates a watcher on demand for a document's hierarchy that is
                // not watched yet, so a null here means the window frame could not be resolved.
                var watcher = parseController.GetSolutionListener().GetProjectWatcher(view);
                if (watcher == null)
                {
                    ActivityLog.WriteActivityLog(true, StringTable.GetString(1632550668));
                    return null;
                }

                // Brace highlighting and method tips are answered from the token stream before the
                // full parse runs; every reason, these two included, then goes on to the parse
                // below.
                switch (request.Reason)
                {
                    case ParseReason.HighlightBraces:
                    case ParseReason.MemberSelectAndHighlightBraces:
                        HighlightBraces(source, request.Sink, request.Line, request.Col);
                        break;

                    case ParseReason.MethodTip:
                        ParseMethodTip(source, request.Sink, request.Line, request.Col);
                        break;
                }

                ParseController.ParseResult parseResult;
                GlobalCodeSymbol globalCode;
                try
                {
                    // The document's previous global scope is passed in, so that a parse that
                    // builds no tree returns the old symbols instead of null.
                    globalCode = parseController.ParseGlobalCode(request.Sink, request.FileName, request.Text, watcher,
                        source.GetDocumentState() != null ? source.GetDocumentState().globalScope : null, out parseResult);
                    // The PartiallyParsed bit is set for both partial and complete parses (Parsed
                    // is 3). In both cases the symbol is bound to the source and, if the sink asks
                    // for them, hidden regions are computed. With None, globalCode is the previous
                    // symbol and is left as it was.
                    if (globalCode != null && request.Sink != null && (parseResult & ParseController.ParseResult.PartiallyParsed) != 0)
                    {
                        globalCode.SetSource(source);

                        if (request.Sink.HiddenRegions)
                            ShowHiddenRegions(request.Sink, globalCode, source);
                    }
                    // The flag is cleared after each parse; the outlining code passes
                    // IsInitialized to every AddHiddenTextRegion call.
                    source.IsInitialized = false;
                    // A new scope wraps the symbol even when it is the previous one or null.
                    return new PhpAuthoringScope(this, source, globalCode);
                }
                catch (Exception ex)
                {
                    ActivityLog.LogException(ex);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to the activity log and rethrown to the caller.
                ActivityLog.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Tokens that may stand between the caret and the enclosing "(", "," or ")" of an argument
        /// list without ending the backward search. They are whitespace, strings, comments,
        /// identifiers, keywords, literals, "$" and two more token codes compared numerically.
        /// </summary>
        private static bool IsFunctionInvocationToken(TokenInfo info)
        {
            return info.Type == TokenType.WhiteSpace ||
                    info.Type == TokenType.String ||
                    info.Type == TokenType.Comment ||
                    info.Type == TokenType.Identifier ||
                    info.Type == TokenType.Keyword ||
                    info.Type == TokenType.Literal ||

                    info.Token == 174 ||
                    info.Token == '$' ||
                    info.Token == 172;
        }

        /// <summary>
        /// Finds the call around the caret and reports its name and argument separators to the sink
        /// for a parameter tip. The cursor walks backwards: index 0 is the token just before the
        /// caret, and higher indexes lie further left. Example: with "foo(a, b|", the search passes
        /// "b", stops at ",", records "," and "(", and then reports "foo" as the name.
        /// </summary>
        private static void ParseMethodTip(PhpSource source, AuthoringSink sink, int line, int col)
        {
            // The cursor starts one column left of the caret so that index 0 is the token the
            // caret follows.
            TokenCursor tokenizer = new TokenCursor(source, line, col - 1, true);
            int bracesOpened;

            // first, find out whether we are inside a parameter list: seek for the first unclosed "("
            int startToken = 0;
            TokenInfo tokenInfo;
            // Phase one skips argument-like tokens. The first other token decides: "(" or ","
            // means the caret is inside an argument list (depth 1), ")" means it sits right after
            // a closed list (depth 0), and anything else ends without a tip.
            while (true)
            {
                tokenInfo = tokenizer.GetToken(startToken);
                if (tokenInfo == null) // reached the beginning of the buffer, fail
                    return;

                if (!IsFunctionInvocationToken(tokenInfo))
                {
                    switch (tokenInfo.Token)
                    {
                        case '(': // step out of the braces pair, consider "(" opened
                            bracesOpened = 1;
                            break;
                        case ',': // seek outside of the comma scope
                            bracesOpened = 1;
                            break;
                        case ')': // enter the scope of braces pair just skipped, consider ")" closed
                            bracesOpened = 0;
                            break;
                        default: // something different than "," or "(" or ")" encountered, fail
                            return;
                    }

                    break;
                }
                startToken++;
            }

            // The starting depth is kept so the end of the parameter loop can tell whether the
            // list was closed before the caret.
            int initialBracesOpened = bracesOpened;

            // we are in a parameters list, seek for the beginning of the method name
            Stack<ShortPosition> commaLocations = new Stack<ShortPosition>();
            // Phase two continues from the token that ended phase one, tracking nesting by trigger
            // flags. A ")" raises the depth and a "(" lowers it, so commas inside nested calls
            // such as "foo(bar(x, y), |" are not recorded. The loop stops on the "(" that brings
            // the depth to 0, which is the opening of the target list.
            while (true)
            {
                tokenInfo = tokenizer.GetToken(startToken);
                if (tokenInfo == null)
                    return;

                if (tokenInfo.Type != TokenType.WhiteSpace &&
                    tokenInfo.Type != TokenType.String &&
                    tokenInfo.Type != TokenType.Comment)
                {
                    int tokenStartLine = tokenizer.GetLine(startToken);

                    // The "(" that closes the search (depth 0) is recorded as the list start; a
                    // "(" of a nested call only lowers the depth.
                    if ((tokenInfo.Trigger & TokenTriggers.ParameterStart) != 0)
                    {
                        bracesOpened--;

                        if (bracesOpened == 0) // i.e. it was the scope containing our parameter list
                            commaLocations.Push(new ShortPosition(tokenStartLine, tokenInfo.StartIndex));
                    }
                    else if ((tokenInfo.Trigger & TokenTriggers.ParameterNext) != 0)
                    {
                        // Only commas at depth 1 belong to the target list; commas at greater
                        // depth belong to nested calls.
                        if (bracesOpened == 1)
                            commaLocations.Push(new ShortPosition(tokenStartLine, tokenInfo.StartIndex));
                    }
                    else if ((tokenInfo.Trigger & TokenTriggers.ParameterEnd) != 0)
                    {
                        // Only a ")" that brings the depth to 1 is recorded, which happens when
                        // phase one started at depth 0: that is the closing parenthesis of the
                        // list the caret follows.
                        bracesOpened++;
                        if (bracesOpened == 1)
                            commaLocations.Push(new ShortPosition(tokenStartLine, tokenInfo.StartIndex));
                    }
                    // The check sits inside the non-blank branch, so the loop ends exactly on the
                    // "(" token that closed the search.
                    if (bracesOpened == 0)
                    {
                        break;
                    }
                }

                startToken++;
            }

            // the token after "(", "," or the method name
            for (int start = startToken + 1; start < startToken + 3; ++start)
            {
                // verify the current token is name or use the next one
                TokenInfo nameToken = tokenizer.GetToken(start);
                if (nameToken == null)
                    return;

                // Both span indexes come from the name token, while the start line is taken from
                // the "(" token and the end line from the sink.
                if (PhpScanner.IsValidTokenForMethodName((Tokens)nameToken.Token))
                {
                    // notify the sink
                    var methodName = new TextSpan
                    {
                        iStartLine = tokenizer.GetLine(startToken),
                        iStartIndex = nameToken.StartIndex,
                        iEndLine = sink.Line,
                        iEndIndex = nameToken.EndIndex
                    };

                    // move down while white space or comment
                    int moveDown = start + 1;
                    TokenInfo tokenRight;
                    // Walks further left over whitespace and comments to the token before the
                    // name. If that token has the numeric code 201, no tip is given at all.
                    while (true)
                    {
                        tokenRight = tokenizer.GetToken(moveDown);
                        if (tokenRight == null)
                            break;
                        if (tokenRight.Type != TokenType.WhiteSpace &&
                            tokenRight.Type != TokenType.Comment)
                        {
                            if (tokenRight.Token != 201)
                                break;
                            else
                                return; // just skip, we won't help here
                        }
                        moveDown++;
                    }

                    // The sink receives the name text only after the token before it has been
                    // checked.
                    sink.StartName(methodName, tokenizer.GetText(start));

                    // go through the parameters and identify each of their span
                    int parameter = 0;

                    // Positions were pushed right to left, so popping returns them in text order:
                    // the "(" first (StartParameters), then each "," (NextParameter). For
                    // "foo(a)|", the stack holds "(" and ")", and the ")" ends the list through
                    // EndParameters.
                    while (commaLocations.Count > 0)
                    {
                        ShortPosition commaSpan = commaLocations.Pop();
                        TextSpan span = new TextSpan
                        {
                            iStartLine = commaSpan.Line,
                            iEndLine = commaSpan.Line,
                            iStartIndex = commaSpan.Column,
                            iEndIndex = commaSpan.Column
                        };

                        if (parameter == 0)
                            sink.StartParameters(span);
                        else
                        {
                            // EndParameters is used only for the last popped position, and only
                            // when phase one began at a ")", i.e. the caret follows a closed list;
                            // otherwise the last separator counts as the next parameter.
                            if (commaLocations.Count == 0 && initialBracesOpened == 0)
                            {
                                sink.EndParameters(span);
                                return;
                            }
                            else
                            {
                                sink.NextParameter(span);
                            }
                        }

                        parameter++;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Parses the source's whole current text; returns null for a null source or when the
        /// overload below returns null.
        /// </summary>
        internal GlobalCode Parse(PhpSource source)
        {
            if (source == null)
                return null;

            string text = source.GetText();
            return Parse(source, text);
        }

        /// <summary>
        /// Same as above, and also hands out the comment positions. They stay null when the parse
        /// did not run through.
        /// </summary>
        internal GlobalCode Parse(PhpSource source, out ICommentSource comments)
        {
            comments = null;

            if (source == null)
                return null;

            string text = source.GetText();
            return Parse(source, text, out comments);
        }

        /// <summary>
        /// Parses the given text in the context of the source's file and project. Returns null when
        /// the source or text is null, when the source has no primary view, or when the parser
        /// throws. Errors are not reported anywhere.
        /// </summary>
        internal GlobalCode Parse(PhpSource source, string text)
        {
            if (source == null || text == null)
                return null;

            var fileName = source.GetFilePath();
            // Without a primary view, the project watcher cannot be found, so no tree is built.
            var view = GetPrimaryViewForSource(source);
            if (view == null)
                return null;

            // A null watcher makes VirtualCompilationUnit.Parse return null at once.
            var watcher = parseController.GetSolutionListener().GetProjectWatcher(view);

            try
            {
                ICommentSource comments;
                // A null sink makes VirtualCompilationUnit.Parse collect errors in an
                // EmptyErrorSink; the comment source is discarded in this overload.
                return VirtualCompilationUnit.Parse(fileName, text, watcher, null, out comments);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as the overload above, but passes the comment source on. It stays null when the
        /// parse returned early or threw.
        /// </summary>
        internal GlobalCode Parse(PhpSource source, string text, out ICommentSource comments)
        {
            comments = null;

            if (source == null || text == null)
                return null;

            var fileName = source.GetFilePath();
            var view = GetPrimaryViewForSource(source);
            if (view == null)
                return null;

            var watcher = parseController.GetSolutionListener().GetProjectWatcher(view);

            try
            {
                return VirtualCompilationUnit.Parse(fileName, text, watcher, null, out comments);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the name of the language service.
        /// </summary>
        public override string Name
        {
            // The same name is passed to LanguagePreferences when the preferences are created.
            get { return ErrorMessages.ResourceText34(); }
        }

        /// <summary>
        /// Loads an icon strip from a resource assembly whose name is formatted with the IDE's DTE
        /// version, and caches it. If the assembly, the resource or the bitmap cannot be loaded,
        /// the base class list is returned and the next call tries again.
        /// </summary>
        public override System.Windows.Forms.ImageList GetImageList()
        {
            try
            {
                if (images == null)
                {
                    EnvDTE.DTE dte = DocumentNavigator.GetDte();
                    // The version string from DTE is placed into the string-table format to name
                    // the assembly to load.
                    string assemblyName = String.Format(StringTable.GetString(1632550729), dte.Version);
                    System.Reflection.Assembly resAssembly = System.Reflection.Assembly.Load(assemblyName);
                    if (resAssembly != null)
                    {
                        Stream stream = resAssembly.GetManifestResourceStream(StringTable.GetString(1632550853));
                        if (stream != null)
                        {
                            images = new System.Windows.Forms.ImageList();
                            images.ImageSize = new System.Drawing.Size(16, 16);
                            // Pixels of pure magenta (red 255, green 0, blue 255) are drawn
                            // transparent.
                            images.TransparentColor = System.Drawing.Color.FromArgb(0xff, 0x00, 0xff);
                            // AddStrip cuts the bitmap into 16-pixel-wide images, so a strip 160
                            // pixels wide yields 10 icons.
                            images.Images.AddStrip(new System.Drawing.Bitmap(stream));
                            return images;
                        }
                    }
                }
                else
                {
                    return images;
                }
            }
            catch
            {
            }

            return base.GetImageList();
        }

        /// <summary>
        /// Builds the preferences once: first the defaults set here, then Init, which loads the
        /// user's stored settings over them.
        /// </summary>
        public override LanguagePreferences GetLanguagePreferences()
        {
            if (preferences == null)
            {
                preferences = new LanguagePreferences(this.Site, typeof(PhpLanguage).GUID, Name);

                preferences.EnableCodeSense = true;
                preferences.EnableCommenting = true;
                preferences.EnableShowMatchingBrace = true;
                preferences.EnableMatchBracesAtCaret = true;
                preferences.HighlightMatchingBraceFlags = _HighlightMatchingBraceFlags.HMB_SUPPRESS_STATUS_BAR_UPDATE;
                preferences.LineNumbers = true;
                preferences.MaxErrorMessages = 100;
                preferences.AutoOutlining = true;
                preferences.MaxRegionTime = 2000;
                preferences.ShowNavigationBar = true;
                preferences.EnableAsyncCompletion = true;
                preferences.AutoListMembers = true;
                preferences.EnableQuickInfo = true;
                preferences.ParameterInformation = true;
                preferences.IndentStyle = IndentingStyle.Smart;
                preferences.EnableFormatSelection = true;
                // Init runs after the defaults above, so stored user settings win over them.
                preferences.Init();

                PhalangerPackage package = (PhalangerPackage)this.Site;
                // When TrySetRegistryValue returns false, smart indenting and format selection are
                // set again over the loaded settings and saved with Apply.
                if (!package.TrySetRegistryValue(StringTable.GetString(1632550887), 233495723))
                {
                    preferences.IndentStyle = IndentingStyle.Smart;
                    preferences.EnableFormatSelection = true;
                    preferences.Apply();
                }
            }

            return preferences;
        }

        /// <summary>
        /// File dialog filter text from the resources.
        /// </summary>
        public override string GetFormatFilterList()
        {
            return ErrorMessages.ResourceText35();
        }

        /// <summary>
        /// Created on first request with the service as context and reused afterwards.
        /// </summary>
        internal ReformatterOptions GetReformatterOptions()
        {
            return m_optionsReformatter ?? (m_optionsReformatter = ReformatterOptions.Create(this));
        }

        internal AdvancedOptions GetAdvancedOptions()
        {
            return m_optionsAdvanced ?? (m_optionsAdvanced = AdvancedOptions.Create(this));
        }

        internal IntelliSenseOptions GetIntelliSenseOptions()
        {
            return m_optionsIntelliSense ?? (m_optionsIntelliSense = IntelliSenseOptions.Create(this));
        }

        /// <summary>
        /// Chooses the span where a breakpoint at line and column binds. With extended libraries,
        /// the buffer is parsed and BreakpointLocator picks a statement or expression; otherwise,
        /// or when no PhpSource or tree is available, the whole line is used. Returns S_FALSE when
        /// no location applies.
        /// </summary>
        public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
        {
            if (pCodeSpan != null && buffer != null)
            {
                // The parsed path is taken only with extended libraries; otherwise control goes to
                // the whole-line fallback below.
                if (LibraryLoader.UseExtendedLibraries())
                {
                    var lines = buffer as IVsTextLines;
                    if (lines != null)
                    {
                        PhpSource source;
                        // GetSource can return null here; Parse then returns null and the fallback
                        // below runs.
                        var ast = Parse(source = GetSource(lines) as PhpSource);
                        if (ast != null)
                        {
                            TokenInfo info = source.GetTokenInfo(line, col);
                            // A comment, a "{" or the token with code 176 at the position refuses
                            // the breakpoint with S_FALSE; so does a tree in which no element
                            // covers the position.
                            if (info != null && info.Type != TokenType.Comment && info.Token != 176 && info.Token != '{')
                            {
                                // The locator walks the whole tree; the element it keeps last is
                                // the innermost statement or expression for the position.
                                var walker = new BreakpointLocator(line, col);
                                walker.VisitGlobalCode(ast);

                                if (walker.GetVisitedElement() != null)
                                {
                                    pCodeSpan[0] = EditorHelpers.ToTextSpan(walker.GetVisitedElement().Position);
                                    return VSConstants.S_OK;
                                }
                                return VSConstants.S_FALSE;
                            }
                            return VSConstants.S_FALSE;
                        }
                    }
                }

                // Whole-line fallback: a 12-character line gives start index 0 and end index 12,
                // while an empty line gives S_FALSE.
                pCodeSpan[0].iStartLine = line;
                pCodeSpan[0].iEndLine = line;
                int length;
                buffer.GetLengthOfLine(line, out length);
                if (length > 0)
                {
                    pCodeSpan[0].iStartIndex = 0;
                    pCodeSpan[0].iEndIndex = length;
                    return VSConstants.S_OK;
                }
            }

            return VSConstants.S_FALSE;
        }

        /// <summary>
        /// The same language GUID from the string table is returned for every buffer position.
        /// </summary>
        public override int GetLanguageID(IVsTextBuffer buffer, int line, int col, out Guid langId)
        {
            langId = new Guid(StringTable.GetString(1632550911));
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Provides the expressions near the given line shown by the debugger.
        /// </summary>
        public override int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cLines, out IVsEnumBSTR ppEnum)
        {
            // Requires an IVsTextLines buffer that has a PhpSource; otherwise E_INVALIDARG with a
            // null enumerator. The enumerator collects the variables of cLines lines on each side
            // of the given line.
            ppEnum = null;
            if (buffer == null)
                return VSConstants.E_INVALIDARG;

            var lines = buffer as IVsTextLines;
            if (lines == null)
                return VSConstants.E_INVALIDARG;
            var source = GetSource(lines) as PhpSource;
            if (source == null)
                return VSConstants.E_INVALIDARG;

            ppEnum = new ProximityEnumerator(source, line, col, cLines);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Disposes the preferences first; the finally block runs the base Dispose even if that
        /// throws.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (preferences != null)
                {
                    preferences.Dispose();
                    preferences = null;
                }
            }
            finally
            {
                base.Dispose();
            }
        }

        /// <summary>
        /// Idle handling runs only while the last active view has a PhpSource. A LastParseTime of
        /// Int32.MaxValue is set to 0 before HandleIdle runs.
        /// </summary>
        public override void OnIdle(bool periodic)
        {
            PhpSource source = (PhpSource)GetSource(LastActiveTextView);
            if (source != null)
            {
                if (source.LastParseTime == Int32.MaxValue)
                    source.LastParseTime = 0;

                HandleIdle(periodic, source);
            }
        }

        /// <summary>
        /// Looks up the service registered globally under this type; returns null when none is
        /// registered or it is of another type.
        /// </summary>
        internal static PhpLanguage GetInstance()
        {
            return Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(PhpLanguage)) as PhpLanguage;
        }

        /// <summary>
        /// The status bar service is fetched on first use; while it is unavailable, text is dropped
        /// without error.
        /// </summary>
        public void SetStatusBarText(string text)
        {
            if (m_statusBar == null)
            {
                m_statusBar = (IVsStatusbar)GetService(typeof(SVsStatusbar));
            }

            // Locking the status bar serializes calls made from the UI thread and from the work
            // queue.
            if (m_statusBar != null)
                lock (m_statusBar)
                    m_statusBar.SetText(text);
        }

        /// <summary>
        /// Shows indexing progress for a watcher as its indexed file count against that count plus
        /// the queue's pending jobs, e.g. 40 indexed and 60 pending gives 40 of 100. An empty queue
        /// clears the text.
        /// </summary>
        private void SetProgress(ProjectWatcher watcher)
        {
            if (watcher == null)
                throw new ArgumentNullException(StringTable.GetString(1632542762));

            int progress = GetWorkQueue().GetPendingCount();
            if (progress > 0)
            {
                // To limit status bar traffic, at 100 or more pending jobs the text changes only
                // when the count is a multiple of 16: 240 pending updates it, 250 does not, and 99
                // always does.
                if (progress < 100 || (progress & 0xf) == 0)
                {
                    int currentProgress = watcher.GetFileCount();
                    SetStatusBarText(String.Format(ErrorMessages.ResourceText16(), currentProgress, currentProgress + progress));
                }
            }
            else
            {
                SetStatusBarText(String.Empty);
            }
        }

        /// <summary>
        /// Reads the tokens at the caret column and one column left of it, and returns them as
        /// brace tokens (null when not a brace). The result is true when either is a brace.
        /// </summary>
        internal static bool FindActiveTokens(PhpSource/*!*/ source, int line, int column, out BraceMatcher.BraceToken before, out BraceMatcher.BraceToken at)
        {
            if (source == null)
                throw new ArgumentNullException(StringTable.GetString(1632542776));

            // Both lookups use the same token array for the line, so they see one consistent
            // tokenization.
            TokenInfo[] tokensOnLine = source.GetLineTokens(line);
            var tokenInfoAt = new TokenInfo();
            var tokenInfoBefore = new TokenInfo();
            source.GetTokenInfoAt(tokensOnLine, column, ref tokenInfoAt);
            source.GetTokenInfoAt(tokensOnLine, column - 1, ref tokenInfoBefore);

            before = BraceMatcher.CreateToken(tokenInfoBefore, line);
            at = BraceMatcher.CreateToken(tokenInfoAt, line);

            return before != null || at != null;
        }

        /// <summary>
        /// Highlights the partner of a brace next to the caret: a closing brace just left of the
        /// caret, and an opening brace just right of it. With ")|(" both pairs are reported.
        /// </summary>
        private static void HighlightBraces(PhpSource source, AuthoringSink sink, int line, int column)
        {
            BraceMatcher.BraceToken before, at;
            FindActiveTokens(source, line, column, out before, out at);
            // FindMatch looks at the token covering column-1, so the brace left of the caret is
            // matched by passing column.
            if (before != null && before.Direction < 0)
            {
                BraceMatcher.FindMatch(source, new BraceMatcher.SinkBraceHandler(sink), line, column);
            }
            // The brace at the caret is matched by passing column+1, so that column-1 inside
            // FindMatch points at it.
            if (at != null && at.Direction > 0)
            {
                BraceMatcher.FindMatch(source, new BraceMatcher.SinkBraceHandler(sink), line, column + 1);
            }
        }

        /// <summary>
        /// Method is called by the editor when the caret position is changed.
        /// </summary>
        public override void OnCaretMoved(CodeWindowManager mgr, IVsTextView textView, int line, int col)
        {
            // Brace matching runs only when both source and view are present; the caret position
            // is then pushed to the source's language options and to the base class.
            var source = mgr.Source as PhpSource;
            if (source != null && textView != null)
            {
                source.MatchBraces(textView, line, col, new TokenInfo());
            }
            HandleCaretColumnMoved(source, textView, line, col);
            base.OnCaretMoved(mgr, textView, line, col);
        }

        /// <summary>
        /// The sink, symbol and source are captured in an OutliningState, because Apply runs later
        /// on the UI thread. Nothing is queued when outlining is off for the source or there is no
        /// symbol.
        /// </summary>
        private static void ShowHiddenRegions(AuthoringSink sink, GlobalCodeSymbol globalCodeSymbol, PhpSource source)
        {
            var state = new OutliningState();
            state.sink = sink;
            state.symbol = globalCodeSymbol;
            state.source = source;
            if (!state.source.OutliningEnabled || state.symbol == null)
                return;

            // Region computation reads editor state, so it is handed to the UI thread rather than
            // run on the parsing thread.
            DocumentNavigator.InvokeOnUIThread(new Action(state.Apply));
        }

        /// <summary>
        /// Turns outlining on for the buffer's source; returns E_FAIL when the buffer has no
        /// PhpSource.
        /// </summary>
        public int CollapseToDefinitions(IVsTextLines pTextLines, IVsOutliningSession pSession)
        {
            var phpSource = GetSource(pTextLines) as PhpSource;
            if (phpSource == null)
                return VSConstants.E_FAIL;

            phpSource.EnableOutlining();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Builds the parse request for a source. The sink comes from the source for this reason
        /// and position.
        /// </summary>
        public override ParseRequest CreateParseRequest(Source s, int line, int idx, TokenInfo info,
            string sourceText, string fname, ParseReason reason, IVsTextView view)
        {
            var source = (PhpSource)s;
            // isSynchronous is the inverse of EnableAsyncCompletion, which GetLanguagePreferences sets
            // to true. Flipping that preference flips the synchronous/asynchronous mode of every
            // request built here.
            var isSynchronous = !Preferences.EnableAsyncCompletion;

            // The sink is created before the request, because both request types carry it.
            var sink = s.CreateAuthoringSink(reason, line, idx);

            // Coordinated sources get a ViewParseRequest that also carries the source.
            if (source.HasBufferCoordinator())
            {
                return new ViewParseRequest(line, idx, info, sourceText, fname, reason, view, sink, isSynchronous, source);
            }

            return new ParseRequest(line, idx, info, sourceText, fname, reason, view, sink, isSynchronous);
        }

        /// <summary>
        /// When the active view changes, the caret cache is invalidated, and a coordinated source
        /// sets up outlining for the new view before the base class records it.
        /// </summary>
        public override void OnActiveViewChanged(IVsTextView textView)
        {
            // Compared with LastActiveTextView before base.OnActiveViewChanged updates it, so this
            // branch sees the previous view.
            if (LastActiveTextView != textView)
            {
                lastFileName = null;
                var source = (PhpSource)GetSource(textView);
                if (source != null && source.HasBufferCoordinator())
                {
                    source.InitializeOutlining(textView);
                }
            }

            base.OnActiveViewChanged(textView);
        }

        /// <summary>
        /// Runs the idle work for the active PHP source. It refreshes the view attachment, lets the
        /// base class do its idle work, and then, for coordinated sources, reports caret moves that
        /// the editor does not report itself.
        /// </summary>
        private void HandleIdle(bool periodic, PhpSource/*!*/ source)
        {
            // Only handle this event if this is the active language service.
            if (!IsActive)
                return;

            IVsTextView textView = LastActiveTextView;

            // The attachment is not refreshed while a parse is running, so it is not rebuilt in
            // the middle of a parse.
            if (!IsParsing)
            {
                ViewAttachment.RefreshIfVersionChanged(textView, source);
            }

            // The base idle handler runs after the refresh, so it sees the refreshed attachment.
            base.OnIdle(periodic);

            // Only coordinated sources need this step, since their caret must be read through the
            // mapped buffers.
            if (source.HasBufferCoordinator())
            {
                int line, column;
                // notMapped is true when the position did not come directly from the view's
                // GetCaretPos.
                bool notMapped = !GetMappedCaretColumn(source, textView, out line, out column);
                // Negative coordinates are ignored.
                if (line >= 0 && column >= 0)
                {
                    // Reports only real changes, or the first position after the active view
                    // changed (lastFileName null).
                    if (line != lastCursorLine || column != lastCursorColumn || lastFileName == null)
                    {
                        lastCursorLine = line;
                        lastCursorColumn = column;
                        lastFileName = source.GetFilePath();

                        // A position that did not come from the view only updates the language
                        // options; brace matching through OnCaretMoved runs only for positions the
                        // view reported.
                        if (notMapped)
                        {
                            HandleCaretColumnMoved(source, textView, line, column);
                            return;
                        }

                        // OnCaretMoved needs the code window manager; without one, the move is
                        // only recorded.
                        var mgr = GetCodeWindowManagerForSource(source);
                        if (mgr != null)
                        {
                            OnCaretMoved(mgr, textView, line, column);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Try to get the caret position mapped to the PHP buffer. Returns <c>true</c> if the caret position was obtained directly from the view.
        /// </summary>
        private bool GetMappedCaretColumn(PhpSource source, IVsTextView txtView, out int reportedLine, out int reportedColumn)
        {
            // The result is cached in m_mappedCursor, keyed by file path and caret buffer
            // position, so repeated idle calls with an unmoved caret reuse it.
            ITextView textView = EditorHelpers.GetWpfTextView(txtView);
            var position = textView.Caret.Position.BufferPosition;

            // The mapping is recomputed only when the caret's buffer position or the file changes.
            if (m_mappedCursor == null || m_mappedCursor.Item2 != position.Position || m_mappedCursor.Item1 != source.GetFilePath())
            {
                // First choice: the view's own caret position, which is marked valid.
                if (txtView.GetCaretPos(out reportedLine, out reportedColumn) == VSConstants.S_OK)
                {
                    m_mappedCursor = new Tuple<string, int, int, int, bool>(source.GetFilePath(), position.Position, reportedLine, reportedColumn, true);
                }
                else if (source.GetBufferCoordinator() == null)
                {
                    // Without a coordinator, nothing can be mapped; (0, 0) is stored as not valid.
                    m_mappedCursor = new Tuple<string, int, int, int, bool>(source.GetFilePath(), position.Position, 0, 0, false);
                }
                else
                {
                    reportedColumn = reportedLine = 0;

                    // Only a projection buffer can be mapped; for any other buffer, (0, 0) is
                    // stored as not valid.
                    var projection = EditorHelpers.GetTextBuffer(source.GetTextLinesOrNull()) as IProjectionBuffer;
                    if (projection != null)
                    {
                        // The filter keeps the source spans that come from the secondary buffer of
                        // the coordinator.
                        var spanFilter = new ProjectionFilter();
                        spanFilter.textBuffer = EditorHelpers.GetTextBuffer(TextBufferCoordinatorExtensions.GetSecondaryTextLines(source.GetBufferCoordinator()));

                        var spans = projection.CurrentSnapshot.GetSourceSpans().Where(spanFilter.Filter).ToArray();
                        if (spans.Length > 0)
                        {
                            // Starts from the first such span and moves to the end of each later
                            // span that, mapped into the projection, ends at or before the caret.
                            // The line and column of the last such point are reported.
                            SnapshotPoint last = projection.CurrentSnapshot.MapToSourceSnapshot(spans[0].Start);
                            for (int cnt = 0; cnt < spans.Length; cnt++)
                            {
                                var span = spans[cnt];
                                var end = projection.CurrentSnapshot.MapFromSourceSnapshot(span.End, PositionAffinity.Successor);
                                if (end.HasValue)
                                {
                                    // Spans ending after the caret are skipped, so the reported
                                    // point is the nearest end of a span to the left of the caret.
                                    if (end.Value.Position <= position.Position)
                                    {
                                        last = end.Value;
                                    }
                                }
                            }
                            EditorHelpers.TryGetLineAndColumn(last.Snapshot, last.Position, out reportedLine, out reportedColumn);
                        }
                    }
                    m_mappedCursor = new Tuple<string, int, int, int, bool>(source.GetFilePath(), position.Position, reportedLine, reportedColumn, false);
                }
            }
            // Both out values come from the cache, whichever branch filled it.
            reportedLine = m_mappedCursor.Item3;
            reportedColumn = m_mappedCursor.Item4;
            return m_mappedCursor.Item5;
        }

        /// <summary>
        /// Forwards the caret position to the source's language options; does nothing when the
        /// source has none.
        /// </summary>
        private void HandleCaretColumnMoved(PhpSource source, IVsTextView textView, int line, int column)
        {
            if (source.languageOptions != null)
                source.languageOptions.UpdateCaretPosition(textView, line, column);
        }

        private sealed partial class OutliningState
        {
            /// <summary>
            /// Captured by ShowHiddenRegions so that Apply, run later on the UI thread, works with
            /// the sink, symbol and source of the parse that scheduled it.
            /// </summary>
            public AuthoringSink sink;
            public GlobalCodeSymbol symbol;
            public PhpSource source;

            /// <summary>
            /// Adds the regions of the declarations and of the comments to the sink, and has the
            /// source take them when the parse completes.
            /// </summary>
            public void Apply()
            {
                // The options are read through the source's language service when Apply runs, not
                // when the region pass is scheduled.
                AdvancedOptions options = ((PhpLanguage)source.LanguageService).GetAdvancedOptions();
                // First the regions from the symbol tree: namespaces, classes, methods, functions
                // and trait blocks.
                new OutliningVisitor(sink, source, options).Visit(symbol);
                // The symbol is passed as the comment source here, so comment, PHPDoc and
                // script-tag regions come from the same parse.
                OutliningHelper.AddRegions(sink, source, symbol, options);
                // Set last, so the sink processes the hidden regions only after both passes have
                // added theirs.
                sink.ProcessHiddenRegions = true;
            }
        }

        /// <summary>
        /// Determines whether given snapshot span belongs to the watched text buffer.
        /// </summary>
        private sealed partial class ProjectionFilter
        {
            /// <summary>
            /// Set before Filter is used as a Where predicate; spans are kept when their snapshot
            /// belongs to this exact buffer object.
            /// </summary>
            public ITextBuffer textBuffer;

            public bool Filter(SnapshotSpan span)
            {
                return span.Snapshot.TextBuffer == textBuffer;
            }
        }

        private sealed partial class ProximityEnumerator : IVsEnumBSTR
        {
            /// <summary>
            /// Names in first-seen order without duplicates; null until the first variable is
            /// found.
            /// </summary>
            private List<string> expressions;
            private int position;

            public ProximityEnumerator(PhpSource source, int line, int col, int lineCount)
                : this()
            {
                for (int i = line - lineCount; i <= line + lineCount; i++)
                {
                    AddLine(source, i);
                }
            }

            /// <summary>
            /// Used by Clone, which fills in the fields itself.
            /// </summary>
            private ProximityEnumerator()
            {
            }

            public int Clone(out IVsEnumBSTR ppenum)
            {
                // The clone shares the expression list and starts at this enumerator's position.
                ppenum = new ProximityEnumerator { expressions = expressions, position = position };
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Zero when no variable was found and the list was never created.
            /// </summary>
            public int GetCount(out uint pceltCount)
            {
                pceltCount = (uint)(expressions != null ? expressions.Count : 0);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Copies up to celt names from the current position and advances it. With 5 names,
            /// position 3 and celt 4, two names are fetched, the position becomes 5 and S_OK is
            /// returned; the next call fetches none and returns S_FALSE.
            /// </summary>
            public int Next(uint celt, string[] rgelt, out uint pceltFetched)
            {
                pceltFetched = 0;
                if (expressions == null)
                    return VSConstants.S_FALSE;

                // Returns S_FALSE with nothing fetched once the end is reached or celt is 0.
                int count = Math.Min(expressions.Count - position, (int)celt);
                if (count <= 0)
                    return VSConstants.S_FALSE;

                pceltFetched = (uint)count;
                expressions.CopyTo(position, rgelt, 0, count);
                position += count;
                return VSConstants.S_OK;
            }

            public int Reset()
            {
                position = 0;
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Example: with 5 names at position 3, Skip(4) moves 2 places to the end and returns
            /// S_FALSE.
            /// </summary>
            public int Skip(uint celt)
            {
                // Skipping stops at the end; fewer elements skipped than asked gives S_FALSE.
                int skipped = Math.Min((int)celt, (expressions != null ? expressions.Count : 0) - position);
                position += skipped;
                return skipped == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
            }

            /// <summary>
            /// Adds each variable used on the line once; lines outside the text add nothing.
            /// </summary>
            private void AddLine(PhpSource source, int line)
            {
                // Lines before the start or past the end add nothing, so a window near either edge
                // of the file is simply cut short.
                if (line < 0 || line >= source.GetLineCount())
                    return;

                string text = source.GetLine(line);
                foreach (TokenInfo token in source.GetLineTokens(line))
                {
                    if (token.Token != (int)Tokens.T_VARIABLE)
                        continue;

                    // TokenInfo.EndIndex is inclusive, hence the +1: a variable token from index 4
                    // to 7 gives a 4-character name.
                    string name = text.Substring(token.StartIndex, token.EndIndex - token.StartIndex + 1);
                    if (expressions == null)
                        expressions = new List<string>();
                    // The duplicate check is a linear search, so a variable used on several lines
                    // is listed once.
                    if (!expressions.Contains(name))
                        expressions.Add(name);
                }
            }
        }

        internal sealed partial class ParseController
        {
            /// <summary>
            /// The language service that owns this controller and supplies the solution service.
            /// </summary>
            private readonly PhpLanguage language;
            /// <summary>
            /// The symbol built by the last successful ParseGlobalCode call.
            /// </summary>
            private GlobalCodeSymbol globalCode;
            /// <summary>
            /// Created on first use by GetSolutionListener.
            /// </summary>
            private SolutionListener solutionListener;

            public ParseController(PhpLanguage language)
            {
                this.language = language;
            }

            /// <summary>
            /// How far a parse got.
            /// </summary>
            [Flags]
            internal enum ParseResult
            {
                /// <summary>
                /// Parsed (3) includes the PartiallyParsed bit, so a test against PartiallyParsed
                /// is true for both results.
                /// </summary>
                None = 0,
                /// <summary>A syntax tree was built, perhaps not of the whole text.</summary>
                PartiallyParsed = 1,
                /// <summary>The parser went through the whole text; its comments are known.</summary>
                Parsed = 3
            }

            /// <summary>
            /// Parses the text of the file, reporting errors to the sink, and builds its symbols.
            /// When no tree is built, the previous symbols of the document are kept.
            /// </summary>
            internal GlobalCodeSymbol ParseGlobalCode(AuthoringSink sink, string fileName, string text, ProjectWatcher watcher, GlobalCodeSymbol previous, out ParseResult result)
            {
                ICommentSource comments;
                // Errors go to the sink when there is one. comments is set only when the parser
                // ran through without an exception.
                GlobalCode ast = VirtualCompilationUnit.Parse(fileName, text, watcher, sink, out comments);
                if (ast == null)
                {
                    result = ParseResult.None;
                    return previous;
                }

                // With a tree but no comment source, the parser stopped part-way, so the result is
                // only PartiallyParsed.
                result = comments != null ? ParseResult.Parsed : ParseResult.PartiallyParsed;
                // The text's hash is stored with the symbol along with the tree, the comment
                // source and the watcher.
                globalCode = new GlobalCodeSymbol(ast, comments, fileName, text.GetHashCode(), watcher);
                // UpdateFile cancels any queued background parse of this file and stores the
                // symbol, so the editor's text is what the index holds for it.
                watcher.UpdateFile(fileName, globalCode);
                return globalCode;
            }
        }

        private sealed partial class BreakpointLocator : TreeVisitor
        {
            /// <summary>
            /// The 0-based editor line and the column of the requested breakpoint.
            /// </summary>
            private readonly int line;
            private readonly int column;
            /// <summary>
            /// The element chosen so far; it may be replaced while deeper elements are visited, and
            /// it is cleared when the walk enters a lambda containing the position.
            /// </summary>
            private LangElement visitedElement;

            public BreakpointLocator(int line, int column)
            {
                this.line = line;
                this.column = column;
            }

            public override void VisitElement(LangElement element)
            {
                // The element is a candidate when the breakpoint position lies inside it, or on its
                // first line before it starts (Position lines are 1-based), so a click in the
                // indentation of a statement still binds to it.
                if (element == null)
                    return;

                bool inside = EditorHelpers.IsOffsetInPosition(line, column, element.Position);
                bool onPreviousLine = line == element.Position.FirstLine - 1;
                if (inside || onPreviousLine)
                {
                    if (IsCandidate(element, inside))
                    {
                        if (IsBreakpointTarget(element) || element is Expression)
                            SetVisitedElement(element);
                    }
                }
                // Children are visited after their parent is judged, so a nested statement
                // containing the position can still replace the choice under IsCandidate's rule.
                base.VisitElement(element);
            }

            /// <summary>
            /// When the position lies inside a lambda's declaration and the lambda itself is not
            /// the choice, the outer choice is dropped, so that only elements inside the lambda,
            /// visited next, can be chosen.
            /// </summary>
            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                if (GetVisitedElement() != x && EditorHelpers.IsOffsetInPosition(line, column, x.EntireDeclarationPosition))
                    SetVisitedElement(null);

                base.VisitLambdaFunctionExpr(x);
            }

            /// <summary>
            /// Only the jump's expression is visited further; a jump without an expression has
            /// nothing below it to visit.
            /// </summary>
            public override void VisitJumpStmt(JumpStmt x)
            {
                if (x.Expression != null)
                    VisitElement(x.Expression);
            }

            // Default values of parameters and initial values of fields and class constants are
            // not run as steps of their own, so they are not visited.
            public override void VisitFormalParam(FormalParam x) { }
            public override void VisitFieldDeclList(FieldDeclList x) { }
            public override void VisitConstDeclList(ConstDeclList x) { }

            public LangElement GetVisitedElement()
            {
                return visitedElement;
            }

            private void SetVisitedElement(LangElement element)
            {
                visitedElement = element;
            }

            /// <summary>
            /// Until something is chosen every element is a candidate; after that only an element
            /// that holds the position and is no expression, so a nested statement may replace the
            /// choice but the parts of a chosen statement or expression may not.
            /// </summary>
            private bool IsCandidate(LangElement element, bool inside)
            {
                return visitedElement == null || (inside && !(element is Expression));
            }

            /// <summary>
            /// Statements the debugger stops at as one step; compound statements, declarations and
            /// inline HTML are not (the conditions of compound statements are, being expressions).
            /// </summary>
            private static bool IsBreakpointTarget(LangElement element)
            {
                if (!(element is Statement) || element is BlockStmt || element is IfStmt || element is WhileStmt ||
                    element is ForStmt || element is ForeachStmt || element is SwitchStmt || element is TryStmt ||
                    element is DeclareStmt || element is LabelStmt || element is DeclarationStmt || element is NamespaceDecl)
                    return false;

                // Inline HTML is held as an echo statement with IsHtmlCode set and is not a
                // target; any other echo is.
                EchoStmt echo = element as EchoStmt;
                return echo == null || !echo.IsHtmlCode;
            }
        }

        internal sealed partial class VirtualCompilationUnit : CompilationUnitBase, ICommentSource, ICommentsSink, IReductionsSink
        {
            /// <summary>
            /// Whether the project is pure, in which case global code is not allowed and each
            /// include is reported as an error.
            /// </summary>
            private bool isPure;
            /// <summary>
            /// Pairs of (open tag, close tag) positions in scanner order, handed out through
            /// ICommentSource.GetScriptSections.
            /// </summary>
            private readonly List<Tuple<Position, Position>> scriptSections = new List<Tuple<Position, Position>>(1);
            /// <summary>
            /// The last open tag the scanner reported; OnCloseTag pairs it with the next close tag.
            /// It starts as Position.Invalid.
            /// </summary>
            private Position lastOpenTag = Position.Invalid;
            private readonly List<PHPDocBlock> phpDocBlocks = new List<PHPDocBlock>();
            private readonly List<Position> lineComments = new List<Position>();
            private readonly List<Position> blockComments = new List<Position>();

            /// <summary>
            /// Each unit gets its own assembly and module, so parses of different files do not
            /// share declaration state.
            /// </summary>
            private VirtualCompilationUnit(bool isPure)
            {
                this.isPure = isPure;
                // The assembly returns this one module for every source file it is asked about.
                var assembly = new ProjectAssembly(ApplicationContext.Default);
                ProjectModule projectModule;
                assembly.SetModule(projectModule = new ProjectModule(assembly));
                this.module = projectModule;
            }

            public override bool IsPure
            {
                get { return isPure; }
            }

            public override bool IsTransient
            {
                get { return false; }
            }

            /// <summary>
            /// Parses one file's text in its project's context and returns the tree, which may be
            /// null. The comment source is handed out only when the parse finished without an
            /// exception. Returns null at once when the file name, code or watcher is missing.
            /// </summary>
            public static GlobalCode Parse(string fileName, string code, ProjectWatcher watcher, AuthoringSink sink, out ICommentSource comments)
            {
                comments = null;
                if (fileName == null || code == null || watcher == null)
                    return null;

                // The source root is the file's own directory.
                var sourceFile = new PhpSourceFile(new FullPath(Path.GetDirectoryName(fileName)), new FullPath(fileName));
                ErrorSink errors;
                // Without a sink, errors go to an EmptyErrorSink; background indexing uses this
                // path, so it reports nothing.
                if (sink == null)
                    errors = new EmptyErrorSink();
                else
                    errors = new AuthoringErrorSink(sink);

                var unit = new VirtualCompilationUnit(watcher.IsPure());
                // Global code is allowed only in non-pure projects.
                var sourceUnit = new VirtualSourceFileUnit(unit, code, sourceFile, Encoding.Default) { AllowGlobalCode = !unit.IsPure };
                // The watcher supplies the language features, which come from project properties
                // and settings files.
                bool parsed = unit.ParseUnit(sourceUnit, errors, watcher.GetLanguageFeatures());
                // A parse that threw still returns whatever tree the source unit holds, but it
                // hands out no comment source.
                if (parsed)
                    comments = unit;

                // The tree is returned whether or not the parse completed.
                return sourceUnit.Ast;
            }

            /// <summary>
            /// Builds a scanner over the code without parsing it, using a non-pure unit, default
            /// language features and no error reporting. The comment source out value always stays
            /// null here.
            /// </summary>
            public static Scanner CreateScanner(string fileName, string code, out ICommentSource comments)
            {
                comments = null;
                if (fileName == null || code == null)
                    return null;

                var sourceFile = new PhpSourceFile(new FullPath(Path.GetDirectoryName(fileName)), new FullPath(fileName));
                ErrorSink errors = new EmptyErrorSink();
                // A non-pure unit is used whatever the file's project is, so global code is
                // allowed.
                var unit = new VirtualCompilationUnit(false);
                var sourceUnit = new VirtualSourceFileUnit(unit, code, sourceFile, Encoding.Default) { AllowGlobalCode = !unit.IsPure };
                // The scanner starts at Position.Initial and reads the code through a
                // StringReader; the unit is passed to it along with the source unit.
                return new Scanner(Position.Initial, new StringReader(code), sourceUnit, errors, unit, ProjectWatcher.DefaultLanguageFeatures);
            }

            /// <summary>
            /// Runs the source unit's parser with this unit as its compilation unit. A null
            /// argument throws; any exception from the parse itself is caught and reported as
            /// false.
            /// </summary>
            public bool ParseUnit<S>(S sourceUnit, ErrorSink errors, LanguageFeatures features) where S : SourceUnit
            {
                if (sourceUnit == null)
                    throw new ArgumentNullException(StringTable.GetString(1632548906));
                if (errors == null)
                    throw new ArgumentNullException(StringTable.GetString(1632548924));

                bool success = true;
                try
                {
                    // The parse starts at Position.Initial, so positions count from the file's
                    // beginning.
                    sourceUnit.Parse(errors, this, Position.Initial, features);
                }
                catch
                {
                    // Every exception is turned into a false result; the cause is not kept.
                    success = false;
                }
                return success;
            }

            /// <summary>
            /// In a pure unit, every include expression is reported as an error. Only parses that
            /// report to an AuthoringErrorSink, which are editor parses with a sink, get this
            /// error; parses with an EmptyErrorSink do not.
            /// </summary>
            public void InclusionReduced(Parser parser, IncludingEx node)
            {
                if (IsPure)
                {
                    var sink = parser.ErrorSink as AuthoringErrorSink;
                    if (sink != null)
                    {
                        SourceUnit sourceUnit = parser.SourceUnit;
                        Position position = node.Position;
                        // The file path and line numbers are mapped through the source unit; the
                        // columns are used as they are.
                        string fullPath = sourceUnit.GetMappedFullSourcePath(position.FirstLine);
                        var errorPosition = new ErrorPosition(sourceUnit.GetMappedLine(position.FirstLine), position.FirstColumn, sourceUnit.GetMappedLine(position.LastLine), position.LastColumn);
                        sink.ReportError(fullPath, PHP.Core.Localizations.Strings.inclusion_in_pure_unit, errorPosition, ErrorSeverity.Error);
                    }
                }
            }

            public void FunctionDeclarationReduced(Parser parser, FunctionDecl node)
            {
            }

            public void TypeDeclarationReduced(Parser parser, TypeDecl node)
            {
            }

            public void GlobalConstantDeclarationReduced(Parser parser, GlobalConstantDecl node)
            {
            }

            private void AddDeclaration(ErrorSink errors, IDeclaree declaree, Dictionary<QualifiedName, Declaration> declarations)
            {
                Declaration existing;
                Declaration declaration = declaree.Declaration;
                if (declarations.TryGetValue(declaree.QualifiedName, out existing))
                {
                    if (CheckDeclaration(errors, declaree, existing))
                        AddVersionToGroup(declaration, existing);
                }
                else
                {
                    if (declaration.IsConditional)
                        declaree.Version = new VersionInfo(1, null);

                    declarations.Add(declaree.QualifiedName, declaration);
                }
            }

            /// <summary>
            /// Only the latest open tag is kept; a second open tag before a close tag replaces the
            /// first.
            /// </summary>
            void ICommentsSink.OnOpenTag(Scanner scanner, Position position)
            {
                lastOpenTag = position;
            }

            /// <summary>
            /// A close tag before any open tag is paired with Position.Invalid, and a section still
            /// open at the end of the text gets no pair.
            /// </summary>
            void ICommentsSink.OnCloseTag(Scanner scanner, Position position)
            {
                scriptSections.Add(new Tuple<Position, Position>(lastOpenTag, position));
            }

            /// <summary>
            /// Line comment positions are appended in scanner order, which OutliningHelper relies
            /// on when merging runs of consecutive comments.
            /// </summary>
            void ICommentsSink.OnLineComment(Scanner scanner, Position position)
            {
                lineComments.Add(position);
            }

            void ICommentsSink.OnComment(Scanner scanner, Position position)
            {
                blockComments.Add(position);
            }

            void ICommentsSink.OnPhpDocComment(Scanner scanner, PHPDocBlock phpDocBlock)
            {
                phpDocBlocks.Add(phpDocBlock);
            }

            /// <summary>
            /// The lists are returned directly, not copied, so callers see the unit's own lists.
            /// </summary>
            List<Tuple<Position, Position>> ICommentSource.GetScriptSections()
            {
                return scriptSections;
            }

            List<PHPDocBlock> ICommentSource.GetPhpDocBlocks()
            {
                return phpDocBlocks;
            }

            List<Position> ICommentSource.GetLineComments()
            {
                return lineComments;
            }

            List<Position> ICommentSource.GetBlockComments()
            {
                return blockComments;
            }

            internal sealed partial class ProjectAssembly : PhpAssembly
            {
                /// <summary>
                /// The single module returned for every source file; it is set once by the unit's
                /// constructor.
                /// </summary>
                private ProjectModule module;

                internal ProjectAssembly(ApplicationContext applicationContext)
                    : base(applicationContext)
                {
                }

                internal void SetModule(ProjectModule module)
                {
                    this.module = module;
                }

                /// <summary>
                /// The source file is ignored: every file of the unit maps to the same module.
                /// </summary>
                public override PhpModule GetModule(PhpSourceFile sourceFile)
                {
                    return module;
                }
            }

            internal sealed partial class ProjectModule : PhpModule
            {
                internal ProjectModule(DAssembly assembly)
                    : base(assembly)
                {
                }
            }
        }

        /// <summary>
        /// Snippet function that proposes the enclosing class's name as its default value and
        /// offers a list of class names.
        /// </summary>
        private sealed class ClassNameExpansion : ExpansionFunction
        {
            /// <summary>
            /// Sorted class names, built on the first GetIntellisenseList call and kept for this
            /// function's lifetime, even when the list is empty.
            /// </summary>
            private string[] classNames;

            public ClassNameExpansion(ExpansionProvider provider)
                : base(provider)
            {
            }

            /// <summary>
            /// No current value is supplied; only the default value and the list are.
            /// </summary>
            public override string GetCurrentValue()
            {
                return null;
            }

            /// <summary>
            /// The name of the class declared around the start of the snippet; no value outside classes.
            /// </summary>
            public override string GetDefaultValue()
            {
                var source = ExpansionProvider.Source as PhpSource;
                GlobalCode code = source != null ? source.GetGlobalCode() : null;
                return code != null ? FindClassName(code.Statements, GetSelection().iStartLine + 1) : null;
            }

            /// <summary>
            /// Returns the name of the first type declaration whose entire declaration contains the
            /// line. It searches the given statements and, recursively, the statements of each
            /// namespace, but not members inside types.
            /// </summary>
            private static string FindClassName(List<Statement> statements, int line)
            {
                foreach (Statement statement in statements)
                {
                    var type = statement as TypeDecl;
                    if (type != null && type.EntireDeclarationPosition.FirstLine <= line && line <= type.EntireDeclarationPosition.LastLine)
                        return type.Name.Value;

                    // Namespaces are searched in place, so a class declared in a braced namespace
                    // is found like a top-level one.
                    var ns = statement as NamespaceDecl;
                    string name = ns != null ? FindClassName(ns.Statements, line) : null;
                    if (name != null)
                        return name;
                }
                return null;
            }

            /// <summary>
            /// Accepts symbols of exactly the ClassSymbol type (subclasses do not qualify) that are
            /// not interfaces and whose name contains the string-table text.
            /// </summary>
            private bool IsMatchingClass(BaseSymbol symbol)
            {
                if (symbol != null && symbol.GetType() == typeof(ClassSymbol))
                {
                    var classSymbol = (ClassSymbol)symbol;
                    if (!classSymbol.IsInterface() && classSymbol.GetName().Contains(StringTable.GetString(1632548937)))
                        return true;
                }
                return false;
            }

            public override string[] GetIntellisenseList()
            {
                // Built only once; when the document has no state or scope yet, an empty list is
                // cached and kept.
                if (classNames == null)
                {
                    var source = ExpansionProvider.Source as PhpSource;
                    if (source != null && source.GetDocumentState() != null && source.GetDocumentState().globalScope != null)
                    {
                        var symbols = source.GetDocumentState().globalScope.LookupMembers(new DebugTreeTracer(), BaseSymbol.SymbolTypes.Type);
                        classNames = symbols.Where(symbol => IsMatchingClass(symbol)).Select(symbol => symbol.GetName()).ToArray();
                        // Sorted ignoring case with invariant culture rules, so the order does not
                        // depend on the user's locale.
                        Array.Sort(classNames, StringComparer.InvariantCultureIgnoreCase);
                    }
                    else
                    {
                        classNames = ArrayUtils.EmptyStrings;
                    }
                }
                return classNames;
            }
        }

        /// <summary>
        /// Adds hidden text regions for the bodies found in a file's symbol tree: braced
        /// namespaces, multi-line class, method and function bodies, and trait adaptation blocks.
        /// </summary>
        private sealed class OutliningVisitor : SymbolVisitor
        {
            private readonly AuthoringSink sink;
            private readonly PhpSource source;
            /// <summary>
            /// Applied to every region span before it is added; it is set to the identity here.
            /// </summary>
            private Func<TextSpan, TextSpan> spanMapper;
            /// <summary>
            /// The class being visited, so that Visit(MethodSymbol) outlines only methods whose
            /// parent is this class; it is reset when the class is done.
            /// </summary>
            private ClassSymbol currentClass;

            public OutliningVisitor(AuthoringSink sink, PhpSource source, AdvancedOptions options)
            {
                this.sink = sink;
                this.source = source;
                this.spanMapper = span => span;
            }

            /// <summary>
            /// Namespaces are outlined first, then the base visit goes on through the rest of the
            /// symbol.
            /// </summary>
            public override void Visit(GlobalCodeSymbol symbol)
            {
                if (symbol.HasNamespaces())
                {
                    foreach (NamespaceDecl ns in symbol.GetNamespaces())
                        OutlineNamespace(ns);
                }
                base.Visit(symbol);
            }

            private void OutlineNamespace(NamespaceDecl ns)
            {
                // Only namespaces without simple syntax are outlined.
                if (!ns.IsSimpleSyntax)
                {
                    TextSpan span = spanMapper(EditorHelpers.ToTextSpan(ns.Position));
                    string line = source.GetLine(span.iStartLine);
                    // The region starts at the first "{" or ";" on the namespace's first line. For
                    // "namespace Foo {" it starts at the brace.
                    while (span.iStartIndex < line.Length)
                    {
                        char c = line[span.iStartIndex];
                        if (c == '{' || c == ';')
                            break;
                        span.iStartIndex++;
                    }
                    // When the line has neither character (the brace is on a later line), the
                    // start falls back to the end of the line, moved left over trailing blanks:
                    // "namespace Foo   " starts right after "Foo".
                    if (span.iStartIndex == line.Length)
                    {
                        while (span.iStartIndex > 0 && char.IsWhiteSpace(line[span.iStartIndex - 1]))
                            span.iStartIndex--;
                    }
                    AuthoringSinkExtensions.AddHiddenTextRegion(sink, false, span, null);
                }
            }

            /// <summary>
            /// Outlines a class body, its methods and its trait adaptation blocks. currentClass is
            /// cleared in the finally block even if visiting throws.
            /// </summary>
            public override void Visit(ClassSymbol symbol)
            {
                try
                {
                    currentClass = symbol;
                    // A body that starts and ends on the same line gets no region.
                    if (symbol.BodySpan.iStartLine < symbol.BodySpan.iEndLine)
                        AuthoringSinkExtensions.AddHiddenTextRegion(sink, false, spanMapper(symbol.BodySpan), null);

                    // Methods are visited directly with the class set as current, so the parent
                    // check in Visit(MethodSymbol) passes for them.
                    foreach (MethodSymbol method in symbol.GetMethods())
                        Visit(method);

                    if (symbol.HasTraitUses())
                        OutlineTraitUses(symbol.GetTraitUses());
                }
                finally
                {
                    currentClass = null;
                }
            }

            /// <summary>
            /// Outlines each trait use that has an adaptation block, from the end of its heading to
            /// the end of the block; a null list does nothing.
            /// </summary>
            private void OutlineTraitUses(List<TraitsUse> uses)
            {
                if (uses != null)
                {
                    for (int count = uses.Count, i = 0; i < count; i++)
                    {
                        TraitsUse use = uses[i];
                        // Only blocks that continue past the heading's line get a region.
                        if (use.HasTraitAdaptationBlock && use.HeadingEndPosition.Line < use.Position.LastLine)
                        {
                            // The region is built from the heading end and the use's last
                            // position, with zero offsets.
                            TextSpan span = EditorHelpers.ToTextSpan(new Position(use.HeadingEndPosition.Line, use.HeadingEndPosition.Column, 0, use.Position.LastLine, use.Position.LastColumn, 0));
                            AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, spanMapper(span), null);
                        }
                    }
                }
            }

            /// <summary>
            /// Outlines a function body that spans more than one line.
            /// </summary>
            public override void Visit(FunctionSymbol symbol)
            {
                if (symbol.BodySpan.iStartLine < symbol.BodySpan.iEndLine)
                    AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, spanMapper(symbol.BodySpan), null);
            }

            /// <summary>
            /// A method whose parent is not the class being visited gets no region here.
            /// </summary>
            public override void Visit(MethodSymbol symbol)
            {
                if (symbol.GetParent() == currentClass && symbol.BodySpan.iStartLine < symbol.BodySpan.iEndLine)
                    AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, spanMapper(symbol.BodySpan), null);
            }
        }

        /// <summary>
        /// Snippet provider that re-indents inserted lines and, where enabled, reformats the
        /// inserted text. Subclasses can map spans through MapSpan first.
        /// </summary>
        private class FormatExpansionProvider : ExpansionProvider
        {
            public FormatExpansionProvider(PhpSource source)
                : base(source)
            {
            }

            /// <summary>
            /// For each span, lines after the first get an indent equal to the visual column where
            /// the span starts. For example, a start at index 2 of "\t\t$x" with tab size 4 gives a
            /// visual column of 8, and each following line gets an indent string for 8 columns.
            /// Returns E_FAIL for a missing or empty span array.
            /// </summary>
            public override int FormatSpan(IVsTextLines buffer, TextSpan[] ts)
            {
                if (ts == null || ts.Length == 0)
                    return VSConstants.E_FAIL;

                PhpSource source = GetPhpSource();
                int tabSize = source.LanguageService.Preferences.TabSize;
                // All edits run in one compound action, so they are undone as a single step.
                using (new CompoundActionScope(TextView, ErrorMessages.ResourceText24()))
                {
                    for (int i = 0; i < ts.Length; i++)
                    {
                        // The mapped span is written back into ts, so the reformatting below and
                        // the caller both see the mapped coordinates.
                        ts[i] = MapSpan(ts[i]);
                        string line = source.GetLine(ts[i].iStartLine);
                        if (!string.IsNullOrEmpty(line))
                        {
                            // Tabs are expanded with the editor's tab size to get the visual
                            // column.
                            int indent = EditorHelpers.ComputeVisualColumn(line, ts[i].iStartIndex, tabSize);
                            string indentString = EditorHelpers.GetIndentString(source.LanguageService, indent);
                            // The indent is inserted at column 0 of each line after the first, in
                            // front of whatever indentation the snippet line already has.
                            for (int lineIndex = ts[i].iStartLine + 1; lineIndex <= ts[i].iEndLine; lineIndex++)
                                source.SetText(lineIndex, 0, lineIndex, 0, indentString);
                        }
                    }

                    // Reformatting is skipped while debugging and when format selection is turned
                    // off.
                    if (!source.LanguageService.IsDebugging && source.LanguageService.Preferences.EnableFormatSelection)
                    {
                        using (var edits = new EditArray(source, TextView, true, ErrorMessages.ResourceText24()))
                        {
                            // Only the first span is reformatted, and its edits are applied as one
                            // batch.
                            source.ReformatSpan(edits, ts[0]);
                            edits.ApplyEdits();
                        }
                    }
                }
                return VSConstants.S_OK;
            }

            protected PhpSource GetPhpSource()
            {
                return (PhpSource)Source;
            }

            /// <summary>
            /// The identity here; VsExpansionProvider maps primary coordinates to secondary ones.
            /// </summary>
            protected virtual TextSpan MapSpan(TextSpan span)
            {
                return span;
            }
        }

        /// <summary>
        /// Snippet function that appends a number to its first argument, giving each created
        /// instance a different value.
        /// </summary>
        private sealed class CounterExpansion : ExpansionFunction
        {
            /// <summary>
            /// Shared by all instances and raised by one on each construction; id keeps the value
            /// this instance received.
            /// </summary>
            private static int counter;
            private int id;

            public CounterExpansion(ExpansionProvider provider)
                : base(provider)
            {
                id = ++counter;
            }

            public override string GetCurrentValue()
            {
                // The first argument followed by the id: with argument "i", the third function
                // created returns "i3".
                return GetArgument(0) + id;
            }
        }

        /// <summary>
        /// Snippet provider for coordinated sources: it unwraps wrapped views before calling the
        /// base class and maps spans between the primary and secondary buffers.
        /// </summary>
        private sealed class VsExpansionProvider : FormatExpansionProvider
        {
            public VsExpansionProvider(PhpSource source)
                : base(source)
            {
            }

            public override bool DisplayExpansionBrowser(IVsTextView view, string prompt, string[] types, bool includeNullType, string[] kinds, bool includeNullKind)
            {
                // TextViewWrapper.Unwrap gives the base class the view it works with, as in the
                // overrides below.
                return base.DisplayExpansionBrowser(TextViewWrapper.Unwrap(view), prompt, types, includeNullType, kinds, includeNullKind);
            }

            public override bool InsertNamedExpansion(IVsTextView view, string title, string path, TextSpan pos, bool showDisambiguationUI)
            {
                // The insertion position is mapped from secondary to primary coordinates before
                // inserting.
                pos = TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpan(GetPhpSource().GetBufferCoordinator(), pos);
                return base.InsertNamedExpansion(TextViewWrapper.Unwrap(view), title, path, pos, showDisambiguationUI);
            }

            public override bool InsertSpecificExpansion(IVsTextView view, System.Xml.XmlElement snippet, TextSpan pos, string relativePath)
            {
                return base.InsertSpecificExpansion(TextViewWrapper.Unwrap(view), snippet, pos, relativePath);
            }

            public override int FindExpansionByShortcut(IVsTextView view, string shortcut, TextSpan span, bool showDisambiguationUI, out string title, out string path)
            {
                return base.FindExpansionByShortcut(TextViewWrapper.Unwrap(view), shortcut, span, showDisambiguationUI, out title, out path);
            }

            public override int IsValidKind(IVsTextLines buffer, TextSpan[] ts, string bstrKind, out int pfIsValidKind)
            {
                // The source's own text lines replace the buffer argument in this check and in
                // IsValidType below.
                return base.IsValidKind(Source.GetTextLines(), ts, bstrKind, out pfIsValidKind);
            }

            public override int IsValidType(IVsTextLines buffer, TextSpan[] ts, string[] rgTypes, int iCountTypes, out int pfIsValidType)
            {
                return base.IsValidType(Source.GetTextLines(), ts, rgTypes, iCountTypes, out pfIsValidType);
            }

            protected override TextSpan MapSpan(TextSpan span)
            {
                // Maps into the secondary buffer, whose lines FormatSpan then reads and edits.
                return TextBufferCoordinatorExtensions.MapPrimaryToSecondarySpan(GetPhpSource().GetBufferCoordinator(), span);
            }
        }

        internal sealed partial class ProjectWatcher : IVsHierarchyEvents, IDisposable
        {
            /// <summary>
            /// Feature sets used by default and in pure projects; a project property or a settings
            /// file can replace them.
            /// </summary>
            internal const LanguageFeatures DefaultLanguageFeatures = (LanguageFeatures)5;
            private const LanguageFeatures PureLanguageFeatures = (LanguageFeatures)255;

            /// <summary>
            /// Nonzero while the watcher is subscribed to hierarchy events; Dispose sets it back to
            /// 0.
            /// </summary>
            private uint hierarchyEventsCookie;
            /// <summary>
            /// Starts as Hierarchy; LoadProjectSettings switches it to FileSystem when the
            /// corresponding project property has a value.
            /// </summary>
            private FolderScanMode folderScanMode;
            private readonly SolutionListener listener;
            private readonly IVsHierarchy hierarchy;
            /// <summary>
            /// version grows under lock(files) on each change of the file map; GetFileSymbols
            /// rebuilds its array only when cachedVersion lags behind.
            /// </summary>
            private int version;
            private int cachedVersion;
            /// <summary>
            /// Watchers of the project's settings files. Adding or removing one replaces the whole
            /// array; loops over it lock the array instance they read.
            /// </summary>
            private FileWatcher[] fileWatchers;
            private string projectDirectory;
            private string projectName;
            private bool isPure;
            private LanguageFeatures languageFeatures;
            /// <summary>
            /// Indexed files, keyed by path and compared case-insensitively.
            /// </summary>
            private readonly Dictionary<string, GlobalCodeSymbol> files = new Dictionary<string, GlobalCodeSymbol>(StringComparer.InvariantCultureIgnoreCase);
            /// <summary>
            /// Array returned by GetFileSymbols, refilled when the version changes.
            /// </summary>
            private GlobalCodeSymbol[] cachedSymbols = GlobalCodeSymbol.EmptyGlobalSymbols;

            /// <summary>
            /// How folders that the hierarchy does not enumerate are scanned.
            /// </summary>
            internal enum FolderScanMode
            {
                /// <summary>
                /// Hierarchy skips such folders, FileSystem lists their files from disk, and
                /// IncludeAll walks them through the hierarchy anyway.
                /// </summary>
                Hierarchy,
                FileSystem,
                IncludeAll
            }

            /// <summary>
            /// Sets default features, subscribes to the hierarchy's events, reads the project's
            /// properties and settings, and queues the first scan. The subscription lasts until
            /// Dispose.
            /// </summary>
            public ProjectWatcher(SolutionListener listener, IVsHierarchy hierarchy)
            {
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549173));
                this.listener = listener;
                this.hierarchy = hierarchy;
                // Defaults are set before the project's properties are read, so a project without
                // settings keeps them.
                SetLanguageFeatures(DefaultLanguageFeatures);
                SetPure(false);
                hierarchy.AdviseHierarchyEvents(this, out hierarchyEventsCookie);
                // Properties are read before Refresh, so the first scan already uses the project's
                // directory, pureness and folder scan mode.
                UpdateProjectProperties();
                // Refresh only queues the scan on the thread pool, so the constructor returns
                // before any file is indexed.
                Refresh();
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549215));
            }

            internal SolutionListener GetSolutionListener()
            {
                return listener;
            }

            public IVsHierarchy GetHierarchy()
            {
                return hierarchy;
            }

            /// <summary>
            /// The service reached through the owning listener.
            /// </summary>
            internal PhpLanguage GetLanguageService()
            {
                return listener.languageService;
            }

            private IVsSolution GetSolution()
            {
                return listener.solution;
            }

            /// <summary>
            /// The count is read without the lock, so it may be out of date while a scan is
            /// running.
            /// </summary>
            internal int GetFileCount()
            {
                return files.Count;
            }

            /// <summary>
            /// A watcher is open until it is disposed, when its project closes.
            /// </summary>
            internal bool IsOpen()
            {
                return hierarchyEventsCookie != 0;
            }

            /// <summary>
            /// The project file's path, as the hierarchy names its root.
            /// </summary>
            internal string GetFullName()
            {
                // The canonical name of the root item; it stays null if the hierarchy gives none.
                string name;
                hierarchy.GetCanonicalName(VSConstants.VSITEMID_ROOT, out name);
                return name;
            }

            /// <summary>
            /// Shows the reason of a long operation (e.g. loading a library's documentation) in the
            /// status bar; null clears it.
            /// </summary>
            internal void SetProgressText(string reason)
            {
                SetStatusBarText(reason ?? string.Empty);
            }

            /// <summary>
            /// Returns the symbols of all indexed files as an array, rebuilt only when the file map
            /// has changed since the last call.
            /// </summary>
            internal GlobalCodeSymbol[] GetFileSymbols()
            {
                // The unlocked check lets unchanged calls return without locking; the check is
                // repeated under the lock before rebuilding.
                if (cachedVersion != version)
                {
                    lock (files)
                    {
                        if (cachedVersion != version)
                        {
                            // The array is reused when the file count is unchanged, and a new one
                            // is allocated only when the count differs.
                            if (cachedSymbols.Length != files.Count)
                                cachedSymbols = new GlobalCodeSymbol[files.Count];

                            files.Values.CopyTo(cachedSymbols, 0);
                            cachedVersion = version;
                        }
                    }
                }
                return cachedSymbols;
            }

            public string GetProjectDirectory()
            {
                return projectDirectory;
            }

            private void SetProjectDirectory(string value)
            {
                projectDirectory = value;
            }

            public string GetProjectName()
            {
                return projectName;
            }

            private void SetProjectName(string value)
            {
                projectName = value;
            }

            public bool IsPhpProject()
            {
                return IsPhpProject(DocumentNavigator.GetProjectFromHierarchy(hierarchy));
            }

            /// <summary>
            /// The references are recomputed on every call; this may also update the project's
            /// language features from its settings files.
            /// </summary>
            public IEnumerable<BaseSymbol> GetSymbols(BaseSymbol.SymbolTypes types)
            {
                return CollectSymbols(GetReferences(), types);
            }

            /// <summary>
            /// Chains FilterSymbols over each reference: library paths are loaded through
            /// LibraryLoader, referenced projects give their file symbols, and GlobalCodeSymbols
            /// filter directly. Null entries are skipped, and an empty result becomes EmptySymbols.
            /// </summary>
            private IEnumerable<BaseSymbol> CollectSymbols(List<object> references, BaseSymbol.SymbolTypes types)
            {
                IEnumerable<BaseSymbol> result = null;
                if (references != null)
                {
                    string path;
                    ProjectWatcher watcher;
                    GlobalCodeSymbol globalCode;
                    foreach (object reference in references)
                    {
                        // A string reference names a library file; a library that fails to load
                        // adds nothing.
                        if ((path = reference as string) != null)
                        {
                            LibraryDataRoot library = LibraryLoader.LoadLibrary(GetLanguageService(), this, path);
                            if (library != null)
                                result = library.FilterSymbols(types, result, true);
                        }
                        else if ((watcher = reference as ProjectWatcher) != null)
                        {
                            // The symbols of every file of a referenced project are added.
                            GlobalCodeSymbol[] symbols = watcher.GetFileSymbols();
                            if (symbols != null)
                            {
                                for (int i = 0; i < symbols.Length; i++)
                                    result = symbols[i].FilterSymbols(types, result, true);
                            }
                        }
                        else if ((globalCode = reference as GlobalCodeSymbol) != null)
                        {
                            result = globalCode.FilterSymbols(types, result, true);
                        }
                        else if (reference != null)
                        {
                            // References of any other type are logged with their type name and
                            // skipped.
                            ActivityLog.WriteActivityLog(true, StringTable.GetString(1632549251) + reference.GetType().ToString());
                        }
                    }
                }
                return result ?? BaseSymbol.EmptySymbols;
            }

            /// <summary>
            /// Builds the queue key for a file from the project directory's hash (0 when there is
            /// none) and the path. The same file in the same project gives the same key, so a later
            /// update or removal can cancel the queued parse.
            /// </summary>
            private string GetWorkKey(string path)
            {
                return string.Format(StringTable.GetString(1632539781), GetProjectDirectory() != null ? GetProjectDirectory().GetHashCode() : 0, path);
            }

            /// <summary>
            /// Looks up a file's symbol under the lock; null when the file is not indexed.
            /// </summary>
            internal GlobalCodeSymbol GetFileSymbol(string path)
            {
                lock (files)
                {
                    GlobalCodeSymbol symbol;
                    if (files.TryGetValue(path, out symbol))
                        return symbol;
                }
                return null;
            }

            /// <summary>
            /// Takes one project file. A PHP file reuses its symbol from the refresh cache when
            /// present, or else gets a background parse queued. A .config file in the project
            /// directory is watched for settings, and any other file is ignored.
            /// </summary>
            internal void AddFile(string path, Dictionary<string, GlobalCodeSymbol> cache)
            {
                var context = new FileUpdateContext();
                context.path = path;
                context.watcher = this;

                // The association check covers the fixed PHP extensions and any extension the user
                // assigned to the PHP editor.
                if (GetLanguageService().IsAssociatedToPhpLanguage(context.path))
                {
                    GlobalCodeSymbol symbol;
                    // Files found in the cache are stored again without reading the disk.
                    if (cache != null && cache.TryGetValue(context.path, out symbol))
                    {
                        SetFileSymbol(context.path, symbol);
                        return;
                    }

                    // The job reads and parses the file later and is keyed so UpdateFile and
                    // RemoveFile can cancel it.
                    GetLanguageService().GetWorkQueue().Enqueue(GetWorkKey(context.path), new Action(context.Update));
                    return;
                }

                // Only files that are not PHP reach this point, and only settings files next to
                // the project are watched.
                if (FileWatcher.IsWatchedFile(GetProjectDirectory(), context.path))
                    AddFileWatcher(context.path);
            }

            /// <summary>
            /// Starts watching a settings file. A watcher for an already watched path replaces the
            /// old one, otherwise it is appended. The new watcher has already loaded the file.
            /// </summary>
            private void AddFileWatcher(string path)
            {
                var watcher = new FileWatcher(path);
                FileWatcher[] watchers = fileWatchers;
                // The first watcher creates the array without taking a lock.
                if (watchers == null || watchers.Length == 0)
                {
                    fileWatchers = new FileWatcher[] { watcher };
                    return;
                }

                lock (watchers)
                {
                    for (int i = 0; i < watchers.Length; i++)
                    {
                        // A watcher for a path that is already watched replaces the old one in
                        // place, and the old one is disposed.
                        if (StringUtilities.PathEquals(path, watchers[i].path))
                        {
                            watchers[i].Dispose();
                            watchers[i] = watcher;
                            return;
                        }
                    }

                    // Appending copies the array and then publishes the new one, so a loop over
                    // the old array is not disturbed.
                    var newWatchers = new FileWatcher[watchers.Length + 1];
                    watchers.CopyTo(newWatchers, 0);
                    newWatchers[watchers.Length] = watcher;
                    fileWatchers = newWatchers;
                }
            }

            /// <summary>
            /// Stops watching a path: the matching watcher is disposed, and a copy without it
            /// replaces the array. Removing the last one sets the array to null, and an unknown
            /// path changes nothing.
            /// </summary>
            private void RemoveFileWatcher(string path)
            {
                var context = new RemovalContext();
                context.path = path;

                if (fileWatchers == null)
                    return;

                lock (fileWatchers)
                {
                    // The match uses the same path comparison as AddFileWatcher.
                    int index = ArrayExtensions.FindIndex(fileWatchers, new Predicate<FileWatcher>(context.Matches));
                    if (index != -1)
                    {
                        fileWatchers[index].Dispose();
                        if (fileWatchers.Length == 1)
                        {
                            fileWatchers = null;
                        }
                        else
                        {
                            // Copies the entries before and after the removed one. With 4 watchers
                            // and index 1, entry 0 is copied to 0 and entries 2 and 3 to 1 and 2.
                            var newWatchers = new FileWatcher[fileWatchers.Length - 1];
                            if (index > 0)
                                Array.Copy(fileWatchers, 0, newWatchers, 0, index);
                            if (index < newWatchers.Length)
                                Array.Copy(fileWatchers, index + 1, newWatchers, index, newWatchers.Length - index);
                            fileWatchers = newWatchers;
                        }
                    }
                }
            }

            /// <summary>
            /// Stores a file's symbol and tells the project registry. Paths of temporary files are
            /// ignored.
            /// </summary>
            private void SetFileSymbol(string path, GlobalCodeSymbol symbol)
            {
                if (path != null && !EditorHelpers.IsTempFilePath(path))
                {
                    lock (files)
                    {
                        // The version rises under the same lock as the change, so GetFileSymbols
                        // rebuilds its array afterwards.
                        version++;
                        files[path] = symbol;
                    }
                    // The registry is told outside the lock on the file map.
                    GetLanguageService().GetProjectRegistry().AddSymbols(this, symbol, path);
                }
            }

            /// <summary>
            /// Stores a symbol from an editor parse after cancelling any queued background parse of
            /// the file, so the queued parse cannot store an older result afterwards.
            /// </summary>
            internal void UpdateFile(string path, GlobalCodeSymbol symbol)
            {
                if (path != null)
                {
                    GetLanguageService().GetWorkQueue().Remove(GetWorkKey(path));
                    SetFileSymbol(path, symbol);
                }
            }

            /// <summary>
            /// Forgets a file: the queued parse is cancelled, the symbol removed, the registry
            /// told, and any settings watcher for the path stopped.
            /// </summary>
            internal void RemoveFile(string path)
            {
                if (path != null)
                {
                    GetLanguageService().GetWorkQueue().Remove(GetWorkKey(path));

                    bool removed;
                    lock (files)
                    {
                        version++;
                        removed = files.Remove(path);
                    }
                    // The registry is told only when the file was indexed.
                    if (removed)
                        GetLanguageService().GetProjectRegistry().RemoveFileSymbols(this, path);

                    // Runs for every path, since settings files are watched without being in the
                    // file map.
                    RemoveFileWatcher(path);
                }
            }

            private bool ContainsFile(string path)
            {
                if (path == null)
                    return false;

                lock (files)
                {
                    return files.ContainsKey(path);
                }
            }

            /// <summary>
            /// Forgets every indexed file under a folder. An empty or null folder does nothing.
            /// </summary>
            internal void RemoveFolder(string folder)
            {
                if (string.IsNullOrEmpty(folder))
                    return;

                // A trailing separator keeps "src\lib" from also matching files under
                // "src\library".
                if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
                    folder = folder + Path.DirectorySeparatorChar;

                // Paths are collected under the lock and removed afterwards, because RemoveFile
                // takes the same lock and changes the map.
                var removed = new List<string>();
                lock (files)
                {
                    foreach (string path in files.Keys)
                    {
                        if (path.StartsWith(folder, StringComparison.InvariantCultureIgnoreCase))
                            removed.Add(path);
                    }
                }

                foreach (string path in removed)
                    RemoveFile(path);
            }

            public bool IsPure()
            {
                return isPure;
            }

            private void SetPure(bool value)
            {
                isPure = value;
            }

            public LanguageFeatures GetLanguageFeatures()
            {
                return languageFeatures;
            }

            private void SetLanguageFeatures(LanguageFeatures value)
            {
                languageFeatures = value;
            }

            /// <summary>
            /// Builds the reference list for symbol lookups: project references, then the libraries
            /// for the project kind, then what the settings files add. Features changed by settings
            /// files are stored as a side effect.
            /// </summary>
            private List<object> GetReferences()
            {
                EnvDTE.Project project = DocumentNavigator.GetProjectFromHierarchy(hierarchy);
                bool isPhpProject = IsPhpProject(project);
                // Only PHP projects and PHP web projects contribute their project references.
                bool hasReferences = isPhpProject || IsPhpWebProject(project);
                bool changed = false;
                List<object> references;
                // A project without references starts from an empty list.
                if (hasReferences)
                {
                    references = GetProjectReferences(listener, project) ?? new List<object>();
                }
                else
                {
                    // Other projects count as PHP projects for the libraries only when extended
                    // libraries are in use.
                    isPhpProject = LibraryLoader.UseExtendedLibraries();
                    references = new List<object>();
                }

                // PHP projects get every named library plus the extended library; other projects
                // get only the default library.
                if (isPhpProject)
                {
                    references.AddRange(LibraryLoader.LibraryNames);
                    references.Add(LibraryLoader.GetExtendedLibrary());
                }
                else
                {
                    references.Add(LibraryLoader.GetDefaultLibrary());
                }

                // The settings files start from the current features, so their entries apply on
                // top of the project's setting.
                LanguageFeatures features = GetLanguageFeatures();
                FileWatcher[] watchers = fileWatchers;
                if (watchers != null)
                {
                    lock (watchers)
                    {
                        for (int i = 0; i < watchers.Length; i++)
                            changed |= watchers[i].ApplyTo(ref features, references);
                    }
                }
                // Features are stored only when a settings file changed them.
                if (changed)
                    SetLanguageFeatures(features);
                return references;
            }

            /// <summary>
            /// Reads the project directory and name from the root item, then the project settings.
            /// It is called by the constructor and on every root property change.
            /// </summary>
            private void UpdateProjectProperties()
            {
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549285));

                object value;
                // A failed read or a null value clears the directory.
                if (ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out value)) && value != null)
                {
                    // A value of another type is logged and the previous directory is kept.
                    if (value.GetType() == typeof(string))
                        SetProjectDirectory((string)value);
                    else
                        ActivityLog.WriteActivityLog(true, StringTable.GetString(1632549336) + value.GetType().ToString());
                }
                else
                {
                    SetProjectDirectory(null);
                }

                if (ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectName, out value)) && value != null)
                {
                    if (value.GetType() == typeof(string))
                        SetProjectName((string)value);
                    else
                        ActivityLog.WriteActivityLog(true, StringTable.GetString(1632549393) + value.GetType().ToString());
                }
                else
                {
                    SetProjectName(null);
                }

                // Settings are read after the directory and name, and may switch pureness and
                // features.
                LoadProjectSettings();
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549446));
            }

            /// <summary>
            /// Starts a full rescan of the project on the thread pool. The symbols indexed so far
            /// go into a cache that AddFile reuses by path, so files still in the project are not
            /// parsed again.
            /// </summary>
            internal void Refresh()
            {
                var context = new RefreshContext();
                context.watcher = this;
                context.cache = null;

                // The map is emptied under the lock, and the scan refills it.
                lock (files)
                {
                    if (files.Count > 0)
                    {
                        context.cache = new Dictionary<string, GlobalCodeSymbol>(files, StringComparer.InvariantCultureIgnoreCase);
                        files.Clear();
                    }
                }

                // The extension cache is cleared, so the scan re-reads the user's editor mappings.
                GetLanguageService().ClearExtensionAssociationCache();
                // The scan runs in RefreshContext.Refresh, which logs failures instead of throwing
                // them.
                ThreadPool.QueueUserWorkItem(new WaitCallback(context.Refresh));
            }

            /// <summary>
            /// Reads three project properties: one that switches the folder scan mode to
            /// FileSystem, one that makes the project pure, and one that names the language
            /// features. A missing project or property set does nothing, and failing lookups are
            /// ignored.
            /// </summary>
            private void LoadProjectSettings()
            {
                EnvDTE.Project project = DocumentNavigator.GetProjectFromHierarchy(hierarchy);
                if (project == null)
                    return;

                EnvDTE.Properties properties = project.Properties;
                if (properties == null)
                    return;

                try
                {
                    EnvDTE.Property property = properties.Item(StringTable.GetString(1632549499));
                    // Any non-null value switches to FileSystem; nothing here switches back.
                    if (property != null && property.Value != null)
                        folderScanMode = FolderScanMode.FileSystem;
                }
                catch
                {
                }

                try
                {
                    EnvDTE.Property property = properties.Item(StringTable.GetString(1632549517));
                    // Pure only when the property's text equals the string-table value, ignoring
                    // case.
                    SetPure(property != null && property.Value != null && StringUtils.EqualsOrdinalIgnoreCase(property.Value.ToString(), StringTable.GetString(1632549539)));
                    // The feature set follows pureness first; the named features below can replace
                    // it.
                    SetLanguageFeatures(IsPure() ? PureLanguageFeatures : DefaultLanguageFeatures);

                    // Reuses the variable for the features property; if reading it fails, the
                    // features set just above remain.
                    property = properties.Item(StringTable.GetString(1632549550));
                    if (property != null && property.Value != null)
                    {
                        try
                        {
                            // Enum.Parse with ignoreCase accepts a name, a comma-separated list of
                            // names or a number; text it cannot parse is ignored.
                            SetLanguageFeatures((LanguageFeatures)Enum.Parse(typeof(LanguageFeatures), property.Value.ToString(), true));
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Converts a project's references into watchers of referenced PHP projects and paths
            /// of libraries ending with the string-table suffix. Returns null when the project is
            /// not a VSProject or has no references.
            /// </summary>
            private static List<object> GetProjectReferences(SolutionListener listener, EnvDTE.Project project)
            {
                var vsProject = project.Object as VSLangProj.VSProject;
                if (vsProject == null || vsProject.References == null || vsProject.References.Count == 0)
                    return null;

                var references = new List<object>(vsProject.References.Count);
                foreach (VSLangProj.Reference reference in vsProject.References)
                {
                    // A referenced PHP project counts only when its hierarchy already has a
                    // watcher.
                    if (IsPhpProject(reference.SourceProject) || IsPhpWebProject(reference.SourceProject))
                    {
                        ProjectWatcher watcher = listener.GetProjectWatcher(DocumentNavigator.GetHierarchyForProject(listener.solution, reference.SourceProject));
                        if (watcher != null)
                            references.Add(watcher);
                    }
                    else if (reference.Path != null && reference.Path.EndsWith(StringTable.GetString(1632538992), StringComparison.OrdinalIgnoreCase))
                    {
                        // The library's path is kept as a string, which CollectSymbols loads
                        // through LibraryLoader.
                        references.Add(reference.Path);
                    }
                }
                return references;
            }

            /// <summary>
            /// Compares the project kind GUID with the string-table value, ignoring case; a null
            /// project or kind gives false.
            /// </summary>
            private static bool IsPhpProject(EnvDTE.Project project)
            {
                return project != null && project.Kind != null && StringUtils.EqualsOrdinalIgnoreCase(project.Kind, StringTable.GetString(1632549573));
            }

            private static bool IsPhpWebProject(EnvDTE.Project project)
            {
                return project != null && project.Kind != null && StringUtils.EqualsOrdinalIgnoreCase(project.Kind, StringTable.GetString(1632549618));
            }

            /// <summary>
            /// True for PHP projects and PHP web projects only.
            /// </summary>
            internal bool IsSupportedProject()
            {
                EnvDTE.Project project = DocumentNavigator.GetProjectFromHierarchy(hierarchy);
                return project != null && (IsPhpWebProject(project) || IsPhpProject(project));
            }

            /// <summary>
            /// Walks the children of an item through the FirstChild and NextSibling properties.
            /// Files go to AddFile unless excluded, and folders are walked or read from disk
            /// according to the scan mode. The walk stops quietly at the first failed read or at
            /// VSITEMID_NIL.
            /// </summary>
            private void AddItems(uint itemId, Dictionary<string, GlobalCodeSymbol> cache)
            {
                object value;
                if (ErrorHandler.Failed(hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_FirstChild, out value)))
                    return;

                // Item ids come back boxed as int; a value of another type ends the walk.
                while (value != null && value.GetType() == typeof(int))
                {
                    int child = (int)value;
                    // The unchecked conversion lets a negative int such as -1 compare with the
                    // unsigned NIL id.
                    if (unchecked((uint)child) == VSConstants.VSITEMID_NIL)
                        return;

                    uint childId = (uint)child;
                    Guid typeGuid;
                    if (TryGetTypeGuid(childId, out typeGuid))
                    {
                        if (typeGuid == VSConstants.ItemTypeGuid.PhysicalFile_guid)
                        {
                            string path;
                            // Files whose canonical name cannot be read, and excluded items, are
                            // skipped.
                            if (ErrorHandler.Succeeded(hierarchy.GetCanonicalName(childId, out path)) && !IsExcludedItem(childId))
                                AddFile(path, cache);
                        }
                        else if (typeGuid == VSConstants.ItemTypeGuid.PhysicalFolder_guid)
                        {
                            // A folder is walked through the hierarchy when it may be enumerated
                            // or the mode is IncludeAll; otherwise FileSystem reads it from disk,
                            // and Hierarchy skips it.
                            if (ShouldEnumerate(hierarchy, childId) || folderScanMode == FolderScanMode.IncludeAll)
                                AddItems(childId, cache);
                            else if (folderScanMode == FolderScanMode.FileSystem)
                                AddFolderFromDisk(childId, cache);
                        }
                    }

                    // A failed sibling read ends the walk of this level.
                    if (ErrorHandler.Failed(hierarchy.GetProperty(childId, (int)__VSHPROPID.VSHPROPID_NextSibling, out value)))
                        return;
                }
            }

            /// <summary>
            /// Adds every file matching the string-table pattern in the folder and all its
            /// subfolders. AddFile then sorts out PHP and settings files. A folder without a name,
            /// or one missing on disk, adds nothing.
            /// </summary>
            private void AddFolderFromDisk(uint itemId, Dictionary<string, GlobalCodeSymbol> cache)
            {
                string folder;
                hierarchy.GetCanonicalName(itemId, out folder);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return;

                // SearchOption.AllDirectories descends into every subfolder, so no hierarchy walk
                // is needed below this folder.
                foreach (string file in Directory.GetFiles(folder, StringTable.GetString(1632549663), SearchOption.AllDirectories))
                    AddFile(file, cache);
            }

            /// <summary>
            /// If IsNonSearchable reads as a bool, the folder is enumerated exactly when it is
            /// false. Otherwise it is enumerated unless HasEnumerationSideEffects reads as true;
            /// unreadable properties count as enumerable.
            /// </summary>
            private static bool ShouldEnumerate(IVsHierarchy hierarchy, uint itemId)
            {
                object value;
                int hr = hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_IsNonSearchable, out value);
                if (ErrorHandler.Succeeded(hr) && value != null && value.GetType() == typeof(bool))
                    return !(bool)value;

                hr = hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_HasEnumerationSideEffects, out value);
                return !ErrorHandler.Succeeded(hr) || value == null || value.GetType() != typeof(bool) || !(bool)value;
            }

            /// <summary>
            /// An item counts as excluded only when its icon index reads as the int 11; an
            /// unreadable icon index means not excluded.
            /// </summary>
            private bool IsExcludedItem(uint itemId)
            {
                object value;
                if (ErrorHandler.Succeeded(hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_IconIndex, out value)) && value != null && value.GetType() == typeof(int))
                {
                    int iconIndex = (int)value;
                    return iconIndex == 11;
                }
                return false;
            }

            /// <summary>
            /// Reads an item's type GUID. The root and NIL items have none and return false with
            /// Guid.Empty.
            /// </summary>
            private bool TryGetTypeGuid(uint itemId, out Guid typeGuid)
            {
                typeGuid = Guid.Empty;
                if (itemId == VSConstants.VSITEMID_ROOT || itemId == VSConstants.VSITEMID_NIL)
                    return false;

                int hr = 0;
                try
                {
                    hr = hierarchy.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
                }
                catch (COMException)
                {
                }
                return ErrorHandler.Succeeded(hr);
            }

            /// <summary>
            /// Succeeds only for physical files with a non-empty canonical name.
            /// </summary>
            private bool TryGetFilePath(uint itemId, out string path)
            {
                path = null;
                Guid typeGuid;
                if (!TryGetTypeGuid(itemId, out typeGuid) || VSConstants.ItemTypeGuid.PhysicalFile_guid != typeGuid)
                    return false;

                if (ErrorHandler.Failed(hierarchy.GetCanonicalName(itemId, out path)) || string.IsNullOrEmpty(path))
                    return false;

                return true;
            }

            /// <summary>
            /// Finds the open PHP source whose primary view lives in a window frame showing the
            /// given item id. Sources whose view or frame cannot be queried are passed over.
            /// </summary>
            private PhpSource FindOpenSource(uint itemId)
            {
                foreach (object item in GetLanguageService().GetSources())
                {
                    var source = item as PhpSource;
                    if (source != null)
                    {
                        try
                        {
                            // The view is queried for its window frame through its site's service
                            // provider.
                            IVsTextView view = GetLanguageService().GetPrimaryViewForSource(source);
                            if (view != null)
                            {
                                var site = (Microsoft.VisualStudio.OLE.Interop.IObjectWithSite)view;
                                var serviceProvider = (System.IServiceProvider)site;
                                var frame = (IVsWindowFrame)serviceProvider.GetService(typeof(SVsWindowFrame));
                                object frameItemId;
                                // Both ids are compared as int, so the uint item id matches the
                                // boxed frame property.
                                if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_ItemID, out frameItemId)) && frameItemId != null && (int)frameItemId == (int)itemId)
                                    return source;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Forwards to the service when there is one; otherwise the text is dropped.
            /// </summary>
            public void SetStatusBarText(string text)
            {
                if (GetLanguageService() != null)
                    GetLanguageService().SetStatusBarText(text);
            }

            public int OnInvalidateIcon(IntPtr hicon)
            {
                return VSConstants.S_OK;
            }

            public int OnInvalidateItems(uint itemidParent)
            {
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Indexes a file added to the project. If it is open in an editor with a parsed scope,
            /// that scope is renamed to the new path and stored without reading the disk; otherwise
            /// it goes through AddFile. Excluded items, temporary files and non-files are ignored.
            /// </summary>
            public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
            {
                string path;
                if (TryGetFilePath(itemidAdded, out path) && !IsExcludedItem(itemidAdded) && !EditorHelpers.IsTempFilePath(path))
                {
                    PhpSource source = FindOpenSource(itemidAdded);
                    // The open document's scope already reflects the editor text, which may differ
                    // from the disk.
                    if (source != null && source.GetDocumentState() != null && source.GetDocumentState().globalScope != null)
                    {
                        source.GetDocumentState().globalScope._fileName = path;
                        SetFileSymbol(path, source.GetDocumentState().globalScope);
                    }
                    else
                    {
                        AddFile(path, null);
                    }
                }
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Removes a deleted file, or every indexed file under a deleted folder; items whose
            /// type or name cannot be read are ignored.
            /// </summary>
            public int OnItemDeleted(uint itemid)
            {
                string path;
                Guid typeGuid;
                if (TryGetTypeGuid(itemid, out typeGuid))
                {
                    if (VSConstants.ItemTypeGuid.PhysicalFile_guid == typeGuid)
                    {
                        if (ErrorHandler.Succeeded(hierarchy.GetCanonicalName(itemid, out path)))
                            RemoveFile(path);
                    }
                    else if (VSConstants.ItemTypeGuid.PhysicalFolder_guid == typeGuid && ErrorHandler.Succeeded(hierarchy.GetCanonicalName(itemid, out path)))
                    {
                        RemoveFolder(path);
                    }
                }
                return VSConstants.S_OK;
            }

            public int OnItemsAppended(uint itemidParent)
            {
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Any property change on the root re-reads the project's properties and settings;
            /// files are not rescanned.
            /// </summary>
            public int OnPropertyChanged(uint itemid, int propid, uint flags)
            {
                if (itemid == VSConstants.VSITEMID_ROOT)
                    UpdateProjectProperties();

                return VSConstants.S_OK;
            }

            /// <summary>
            /// Unsubscribes from hierarchy events (errors ignored), stops the settings watchers and
            /// empties the file map. Repeated calls do no harm.
            /// </summary>
            public void Dispose()
            {
                if (hierarchyEventsCookie != 0)
                {
                    try
                    {
                        // Failures while unsubscribing are ignored; the cookie is cleared either
                        // way, so IsOpen returns false afterwards.
                        hierarchy.UnadviseHierarchyEvents(hierarchyEventsCookie);
                    }
                    catch
                    {
                    }
                    hierarchyEventsCookie = 0;
                }

                // The settings files' watchers stop watching with the project.
                FileWatcher[] watchers = fileWatchers;
                if (watchers != null)
                {
                    lock (watchers)
                    {
                        for (int i = 0; i < watchers.Length; i++)
                            watchers[i].Dispose();
                    }
                }

                // The version rises with the clear, so GetFileSymbols returns an empty array
                // afterwards.
                lock (files)
                {
                    files.Clear();
                    version++;
                }
            }

            internal sealed partial class FileUpdateContext
            {
                public ProjectWatcher watcher;
                public string path;

                /// <summary>
                /// Parses the file from disk into the project's index and reports the indexing
                /// progress. A file that does not parse to a tree keeps its previous symbol.
                /// </summary>
                public void Update()
                {
                    // Reads the file's current contents from disk; an exception here propagates to
                    // the work queue.
                    string code = File.ReadAllText(path);
                    ICommentSource comments;
                    GlobalCode ast = VirtualCompilationUnit.Parse(path, code, watcher, null, out comments);
                    // Only a parse that builds a tree replaces the file's symbol; comments may be
                    // null for a partial parse.
                    if (ast != null)
                        watcher.SetFileSymbol(path, new GlobalCodeSymbol(ast, comments, path, code.GetHashCode(), watcher));
                    // Progress is reported after every job, including ones that kept the old
                    // symbol.
                    watcher.GetLanguageService().SetProgress(watcher);
                }
            }

            internal sealed partial class RemovalContext
            {
                public string path;

                /// <summary>
                /// Used as the predicate for locating a watcher by path in RemoveFileWatcher.
                /// </summary>
                public bool Matches(FileWatcher fileWatcher)
                {
                    return StringUtilities.PathEquals(path, fileWatcher.path);
                }
            }

            internal sealed partial class RefreshContext
            {
                public Dictionary<string, GlobalCodeSymbol> cache;
                public ProjectWatcher watcher;

                /// <summary>
                /// Walks the project's items from its root, then tells the registry that the
                /// project's file set may have changed. Runs on a thread pool thread, so a failure is
                /// logged rather than thrown.
                /// </summary>
                public void Refresh(object state)
                {
                    try
                    {
                        // The cache holds the symbols that Refresh took out of the map; AddFile
                        // reuses them by path.
                        watcher.AddItems(VSConstants.VSITEMID_ROOT, cache);
                        // The registry is told about the project after the walk; parses still
                        // queued finish later and report each file through SetFileSymbol.
                        watcher.GetLanguageService().GetProjectRegistry().AddSymbols(watcher);
                    }
                    catch (Exception ex)
                    {
                        ActivityLog.LogException(ex);
                    }
                }
            }

            internal sealed partial class FileWatcher : IDisposable
            {
                /// <summary>
                /// The watched settings file; also the key for replacing and removing watchers.
                /// </summary>
                public readonly string path;
                /// <summary>
                /// Entries read by Load, in document order. Load replaces the array as a whole, so
                /// ApplyTo sees either the old set or the new one.
                /// </summary>
                private IFeatureEntry[] entries;
                /// <summary>
                /// Watches the single file; it is null after Dispose.
                /// </summary>
                private FileSystemWatcher watcher;

                /// <summary>
                /// Watches the file's own name in its directory for renames and writes, and loads
                /// its entries right away.
                /// </summary>
                public FileWatcher(string path)
                {
                    this.path = path;
                    watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                    // Changes of attributes or security do not trigger a reload; renames and
                    // writes are watched, but only the Changed event is handled.
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    watcher.Changed += new FileSystemEventHandler(this.OnFileChanged);
                    watcher.EnableRaisingEvents = true;
                    Load(path);
                }

                /// <summary>
                /// Stops events before disposing; a second call finds the watcher null and does
                /// nothing.
                /// </summary>
                public void Dispose()
                {
                    if (watcher != null)
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                        watcher = null;
                    }
                }

                /// <summary>
                /// The project's settings are the XML configuration files (*.config) in the
                /// project directory itself.
                /// </summary>
                internal static bool IsWatchedFile(string projectDirectory, string path)
                {
                    return projectDirectory != null && path != null &&
                        StringUtils.EqualsOrdinalIgnoreCase(Path.GetExtension(path), ".config") &&
                        StringUtilities.PathEquals(Path.GetDirectoryName(path), projectDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }

                /// <summary>
                /// Applies the settings in file order; true when they changed the features or added
                /// references.
                /// </summary>
                internal bool ApplyTo(ref LanguageFeatures features, List<object> references)
                {
                    // Applies each entry in order and reports whether the features or the
                    // reference count changed. Adding one library path with the features unchanged
                    // returns true.
                    LanguageFeatures previous = features;
                    int count = references.Count;
                    foreach (IFeatureEntry entry in entries)
                        entry.Apply(ref features, references);
                    return features != previous || references.Count != count;
                }

                /// <summary>
                /// Raised by FileSystemWatcher, which calls it on a thread-pool thread; it reloads
                /// the file's entries.
                /// </summary>
                private void OnFileChanged(object sender, FileSystemEventArgs e)
                {
                    Load(path);
                }

                /// <summary>
                /// Reads the settings in the file's "php" elements: a "library" element's path
                /// (relative to the file) references a class library, a "languageFeatures"
                /// attribute sets the features by name, and a "languageFeatures" element switches
                /// single features on or off by its attributes (e.g. AspTags="true").
                /// </summary>
                private void Load(string path)
                {
                    var loaded = new List<IFeatureEntry>();
                    System.Xml.XmlDocument document = EditorHelpers.LoadXmlDocument(path);
                    if (document != null)
                    {
                        // The XPath selects every php element and every element below it, at any
                        // depth, in document order.
                        foreach (System.Xml.XmlElement element in document.SelectNodes("//php/descendant-or-self::*"))
                        {
                            // Library paths are combined with the settings file's folder, so
                            // "lib/x" next to the file resolves there.
                            if (element.LocalName == "library" && element.HasAttribute("path"))
                                loaded.Add(new PathEntry(Path.Combine(Path.GetDirectoryName(path), element.GetAttribute("path"))));
                            else if (element.LocalName == "languageFeatures")
                                loaded.Add(new XmlNodeEntry(element));
                            // Checked separately, so one element can add both an element entry and
                            // a string entry.
                            if (element.HasAttribute("languageFeatures"))
                                loaded.Add(new StringEntry(element.GetAttribute("languageFeatures")));
                        }
                    }
                    // A file that cannot be read or holds no settings has no effect.
                    entries = loaded.Count != 0 ? loaded.ToArray() : new IFeatureEntry[] { new EmptyEntry() };
                }

                internal sealed partial class PathEntry : IFeatureEntry
                {
                    /// <summary>
                    /// The library path, already resolved against the settings file's folder.
                    /// </summary>
                    private readonly string path;

                    public PathEntry(string path)
                    {
                        this.path = path;
                    }

                    /// <summary>
                    /// Adds the path; CollectSymbols later loads it as a library.
                    /// </summary>
                    public void Apply(ref LanguageFeatures features, List<object> references)
                    {
                        references.Add(path);
                    }
                }

                internal sealed partial class EmptyEntry : IFeatureEntry
                {
                    public EmptyEntry()
                    {
                    }

                    /// <summary>
                    /// Changes nothing; it stands in when a file yields no entries.
                    /// </summary>
                    public void Apply(ref LanguageFeatures features, List<object> references)
                    {
                    }
                }

                internal sealed partial class XmlNodeEntry : IFeatureEntry
                {
                    /// <summary>
                    /// The languageFeatures element whose attributes switch single features.
                    /// </summary>
                    private readonly System.Xml.XmlNode node;

                    public XmlNodeEntry(System.Xml.XmlNode node)
                    {
                        this.node = node;
                    }

                    /// <summary>
                    /// Each attribute whose name is a feature (ignoring case) and whose value is a
                    /// boolean sets or clears that feature; other attributes are ignored. With
                    /// features A|B, B="false" leaves A.
                    /// </summary>
                    public void Apply(ref LanguageFeatures features, List<object> references)
                    {
                        LanguageFeatures feature;
                        bool on;
                        foreach (System.Xml.XmlAttribute attribute in node.Attributes)
                        {
                            if (Enum.TryParse(attribute.Name, true, out feature) && bool.TryParse(attribute.Value, out on))
                                features = on ? features | feature : features & ~feature;
                        }
                    }
                }

                internal sealed partial class StringEntry : IFeatureEntry
                {
                    /// <summary>
                    /// The feature names to parse, taken from a languageFeatures attribute.
                    /// </summary>
                    private readonly string value;

                    public StringEntry(string value)
                    {
                        this.value = value;
                    }

                    /// <summary>
                    /// Replaces all features with the parsed value; text that does not parse leaves
                    /// them unchanged. Because entries run in order, a later entry overrides an
                    /// earlier one.
                    /// </summary>
                    public void Apply(ref LanguageFeatures features, List<object> references)
                    {
                        LanguageFeatures parsed;
                        if (Enum.TryParse(value, true, out parsed))
                            features = parsed;
                    }
                }

                internal interface IFeatureEntry
                {
                    void Apply(ref LanguageFeatures features, List<object> references);
                }
            }
        }

        /// <summary>
        /// Computes outlining regions from a parse's comment source: #region-style marker pairs and
        /// runs of line comments, PHPDoc blocks, block comments and script sections.
        /// </summary>
        private static class OutliningHelper
        {
            /// <summary>
            /// The two marker words from resources, matched as words right after a comment's "#" or
            /// "//".
            /// </summary>
            private static readonly string regionStart = ErrorMessages.ResourceText39();
            private static readonly string regionEnd = ErrorMessages.ResourceText38();

            /// <summary>
            /// Emits the pending run of line comments as one region if it covers at least two
            /// lines; its collapsed text is the run's first line, trimmed, plus a suffix. A run
            /// confined to one line is not emitted and is overwritten by the next run.
            /// </summary>
            private static void AddCommentRegion(AuthoringSink sink, PhpSource source, ref TextSpan tokenRegion, ref string fullTokenRegion)
            {
                if (fullTokenRegion != null && tokenRegion.iStartLine < tokenRegion.iEndLine)
                {
                    // The end index is clamped to the end line's length.
                    tokenRegion.iEndIndex = Math.Min(source.GetLineLength(tokenRegion.iEndLine), tokenRegion.iEndIndex);

                    AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, tokenRegion, fullTokenRegion.Trim() + StringTable.GetString(1632549671));
                    fullTokenRegion = null;
                }
            }

            private static bool IsOnlyBlankInLines(PhpSource source, int beginIndex, int endIndex)
            {
                for (int i = beginIndex; i <= endIndex; ++i)
                {
                    if (!String.IsNullOrWhiteSpace(source.GetLine(i)))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Adds the comment-based regions to the sink. Any null argument does nothing. Line
            /// comments are handled only when region or comment outlining is on; PHPDoc and
            /// script-tag regions have their own options.
            /// </summary>
            public static void AddRegions(AuthoringSink sink, PhpSource source, ICommentSource comments, AdvancedOptions options)
            {
                if (sink == null || source == null || comments == null || options == null)
                    return;

                // Both options are read once for the whole pass.
                bool handleRegions = options.GetGeneralPage().OutlineRegions;
                bool handleComments = options.GetGeneralPage().OutlineComments;

                // region outlining
                if (handleRegions || handleComments)
                {
                    if (comments.GetLineComments() != null)
                    {
                        // Open region markers, innermost on top; created only when the first
                        // marker is seen.
                        Stack<Tuple<ShortPosition, string>> regionStarts = null;

                        // The comment sign length of the pending run, 1 for "#" and 2 for "//";
                        // comments with the other sign start a new run.
                        int runMarkerLength = 0;
                        // The first line of the pending run, or null when no run is pending.
                        string fullTokenRegion = null;

                        TextSpan tokenRegion = EditorHelpers.InvalidSpan;
                        List<Position> lineComments = comments.GetLineComments();
                        for (int i = 0; i < lineComments.Count; ++i)
                        {
                            // Positions arrive in scanner order, so runs are built from top to
                            // bottom.
                            TextSpan currentSpan = EditorHelpers.ToTextSpan(lineComments[i]);

                            // line comment that starts a line:
                            int column = currentSpan.iStartIndex;
                            string line = source.GetLine(currentSpan.iStartLine);
                            // A comment on an empty line is skipped.
                            if (string.IsNullOrEmpty(line))
                                continue;

                            // Counts the leading whitespace to find the first character that is
                            // not blank.
                            int wsTokenStart = 0;
                            for (; wsTokenStart < line.Length && Char.IsWhiteSpace(line[wsTokenStart]); ++wsTokenStart)
                                ;
                            // Only comments that start their line count: "$a = 1; // x" is
                            // skipped.
                            if (wsTokenStart != column)
                                continue;

                            int markerLength;
                            // A "#" comment's text starts one column after the sign, a "//"
                            // comment's two columns after it.
                            if (line[column] == '#')
                            {
                                markerLength = 1;
                                column++;
                            }
                            else
                            {
                                if (line[column] != '/' || line[column + 1] != '/')
                                    continue;

                                markerLength = 2;
                                column += 2;
                            }

                            int prefixLength;
                            // A region start pushes its position and title; the title is the text
                            // after the marker word.
                            if (handleRegions && EditorHelpers.TryMatchWordAt(line, regionStart, column, out prefixLength))
                            {
                                if (regionStarts == null)
                                    regionStarts = new Stack<Tuple<ShortPosition, string>>();
                                var name = line.Substring(prefixLength).Trim();
                                // A marker without a name uses the whole trimmed line as its
                                // title.
                                if (string.IsNullOrEmpty(name))
                                    name = line.Trim();
                                regionStarts.Push(
                                    new Tuple<ShortPosition, string>(
                                        new ShortPosition(currentSpan.iStartLine, currentSpan.iStartIndex),
                                        name));
                            }
                            else if (handleRegions && EditorHelpers.TryMatchWordAt(line, regionEnd, column, out prefixLength))
                            {
                                // An end marker with no open region is reported as a warning on
                                // that comment.
                                if (regionStarts == null || regionStarts.Count == 0)
                                {
                                    // unpaired finish (with no start), add an error
                                    sink.AddError(source.GetFilePath(), StringTable.GetString(1632549682), currentSpan, Severity.Warning);
                                }
                                else
                                {
                                    // The end closes the innermost open region, whose title labels
                                    // the hidden region.
                                    var pair = regionStarts.Pop();
                                    // The end column is clamped to the line's length.
                                    var end = new ShortPosition(currentSpan.iEndLine, Math.Min(line.Length, currentSpan.iEndIndex));
                                    AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, new TextSpan
                                    {
                                        iStartLine = pair.Item1.Line,
                                        iStartIndex = pair.Item1.Column,
                                        iEndLine = end.Line,
                                        iEndIndex = end.Column
                                    }, pair.Item2);
                                }
                            }
                            else if (handleComments)
                            {
                                // accumulate regions
                                if (runMarkerLength == markerLength && fullTokenRegion != null &&
                                    IsOnlyBlankInLines(source, tokenRegion.iEndLine + 1, currentSpan.iStartLine - 1))
                                {
                                    // The same comment sign and only blank lines in between extend
                                    // the run to this comment.
                                    tokenRegion.iEndIndex = currentSpan.iEndIndex;
                                    tokenRegion.iEndLine = currentSpan.iEndLine;
                                }
                                else
                                {
                                    // Otherwise the pending run is emitted and this comment starts
                                    // a new one.
                                    AddCommentRegion(sink, source, ref tokenRegion, ref fullTokenRegion);
                                    tokenRegion = currentSpan;
                                    fullTokenRegion = line;
                                    runMarkerLength = markerLength;
                                }
                            }
                        }
                        // Emits the last run after the loop.
                        AddCommentRegion(sink, source, ref tokenRegion, ref fullTokenRegion);

                        if (regionStarts != null)
                        {
                            // handle unfinished regions
                            while (regionStarts.Count > 0)
                            {
                                // Each region left open gets a warning that covers its marker line
                                // from the marker to the line's end.
                                var pair = regionStarts.Pop();
                                sink.AddError(source.GetFilePath(), StringTable.GetString(1632549718), new TextSpan
                                {
                                    iStartLine = pair.Item1.Line,
                                    iEndLine = pair.Item1.Line,
                                    iStartIndex = pair.Item1.Column,
                                    iEndIndex = source.GetLineLength(pair.Item1.Line)
                                }, Severity.Warning);
                            }
                        }
                    }
                }

                // outline PhpDoc
                if (options.GetGeneralPage().OutlinePhpDoc && comments.GetPhpDocBlocks() != null)
                {
                    // Only PHPDoc blocks that span several lines are outlined, with a fixed title
                    // from the string table.
                    var phpDocs = comments.GetPhpDocBlocks();
                    for (int i = 0; i < phpDocs.Count; ++i)
                    {
                        Position currentPosition = phpDocs[i].Position;
                        if (currentPosition.FirstLine < currentPosition.LastLine)
                        {
                            AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, EditorHelpers.ToTextSpan(currentPosition), StringTable.GetString(1632549757));
                        }
                    }
                }

                // outline block comments
                if (handleComments && comments.GetBlockComments() != null)
                {
                    // Only block comments that span several lines are outlined; the title is the
                    // rest of the first line from the comment's start, plus a suffix.
                    var blocks = comments.GetBlockComments();
                    for (int i = 0; i < blocks.Count; ++i)
                    {
                        Position currentPosition = blocks[i];
                        if (currentPosition.FirstLine < currentPosition.LastLine)
                        {
                            TextSpan span = EditorHelpers.ToTextSpan(currentPosition);
                            string line = source.GetLine(span.iStartLine);
                            // A start index at or past the line's end gives no region.
                            if (span.iStartIndex < line.Length)
                            {
                                // The title is taken from the start line's text, so a comment
                                // starting mid-line shows only its own text.
                                AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, span, line.Substring(span.iStartIndex) + StringTable.GetString(1632549671));
                            }
                        }
                    }
                }

                // outline script tags
                if (options.GetGeneralPage().OutlinePhpScriptTags && comments.GetScriptSections() != null)
                {
                    var phpSections = comments.GetScriptSections();
                    for (int i = 0; i < phpSections.Count; ++i)
                    {
                        var section = phpSections[i];
                        bool hasRegion = false;
                        Position hiddenRegion = default(Position);
                        string text = null;
                        // Coordinated sources hide the code between the tags; other sources hide
                        // the whole section, tags included.
                        if (source.HasBufferCoordinator())
                        {
                            // Tags on the same line give no region in either case.
                            if (section.Item1.FirstLine < section.Item2.FirstLine)
                            {
                                // From the end of the open tag (column at least 1) to the start of
                                // the close tag. The end column is clamped to the line's length,
                                // with the 1-based line turned into a 0-based index by the -1.
                                hiddenRegion = new Position(
                                    section.Item1.LastLine,
                                    Math.Max(section.Item1.LastColumn, 1),
                                    section.Item1.LastOffset,
                                    section.Item2.FirstLine,
                                    Math.Min(section.Item2.FirstColumn, source.GetLineLength(section.Item2.LastLine - 1)),
                                    section.Item2.FirstOffset);
                                text = StringTable.GetString(1632539119);
                                hasRegion = true;
                            }
                        }
                        else
                        {
                            // Tags on the same line give no region.
                            if (section.Item1.FirstLine < section.Item2.FirstLine)
                            {
                                if (section.Item1.FirstLine > 1 || section.Item1.FirstColumn > 1 ||
                                    section.Item2.LastLine < source.GetLineCount())
                                {
                                    // From the start of the open tag to the end of the close tag,
                                    // with the same column clamping.
                                    hiddenRegion = new Position(
                                        section.Item1.FirstLine,
                                        Math.Max(section.Item1.FirstColumn, 1),
                                        section.Item1.FirstOffset,
                                        section.Item2.LastLine,
                                        Math.Min(section.Item2.LastColumn, source.GetLineLength(section.Item2.LastLine - 1)),
                                        section.Item2.LastOffset);
                                    text = StringTable.GetString(1632549778);
                                    hasRegion = true;
                                }
                            }
                        }
                        if (hasRegion)
                        {
                            AuthoringSinkExtensions.AddHiddenTextRegion(sink, source.IsInitialized, EditorHelpers.ToTextSpan(hiddenRegion), text);
                        }
                    }
                }
            }
        }

        internal sealed partial class ParseController
        {
            /// <summary>
            /// The listener is made on first use; it loads the solution's projects and follows its
            /// events. Without a solution service it only serves the watchers made on demand.
            /// </summary>
            internal SolutionListener GetSolutionListener()
            {
                if (solutionListener == null)
                {
                    lock (this)
                    {
                        if (solutionListener == null)
                        {
                            // The listener is stored before Initialize runs, and all of this
                            // happens under the controller's lock, so other callers get the same
                            // instance.
                            var listener = solutionListener = new SolutionListener(language, language.GetService(typeof(SVsSolution)) as IVsSolution);
                            if (listener.solution != null)
                                listener.Initialize();
                        }
                    }
                }
                return solutionListener;
            }
        }

        /// <summary>
        /// Keeps one ProjectWatcher per project in the solution. Watchers are added as projects
        /// load or open and removed as they close or unload, and the library registry is told about
        /// each change.
        /// </summary>
        internal sealed class SolutionListener : IVsSolutionEvents
        {
            /// <summary>
            /// The service whose registry receives the symbols of added and removed projects.
            /// </summary>
            internal readonly PhpLanguage languageService;
            /// <summary>
            /// May be null; GetSolutionListener then skips Initialize, and watchers are only made
            /// on demand by GetProjectWatcher.
            /// </summary>
            internal readonly IVsSolution solution;
            /// <summary>
            /// Cookie of the solution event subscription made by Initialize.
            /// </summary>
            private uint eventsCookie;
            /// <summary>
            /// Watchers keyed by project identity through HierarchyComparer. Every use in this code
            /// locks the dictionary.
            /// </summary>
            internal Dictionary<IVsHierarchy, ProjectWatcher> projectWatchers = new Dictionary<IVsHierarchy, ProjectWatcher>(new HierarchyComparer());

            /// <summary>
            /// A null language service throws; a null solution is accepted.
            /// </summary>
            public SolutionListener(PhpLanguage languageService, IVsSolution solution)
            {
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549793));
                if (languageService == null)
                    throw new ArgumentNullException(StringTable.GetString(1632541488));

                this.languageService = languageService;
                this.solution = solution;
            }

            /// <summary>
            /// Creates and stores a watcher only when none exists for the project, then registers
            /// it outside the lock. Repeated events for the same project, such as load and open,
            /// add nothing more. A null hierarchy is ignored.
            /// </summary>
            private void AddProject(IVsHierarchy hierarchy)
            {
                if (hierarchy != null)
                {
                    ProjectWatcher watcher = null;
                    // The watcher is built inside the lock, so two callers for the same project
                    // cannot both create one.
                    lock (projectWatchers)
                    {
                        if (!projectWatchers.ContainsKey(hierarchy))
                        {
                            watcher = new ProjectWatcher(this, hierarchy);
                            projectWatchers.Add(hierarchy, watcher);
                        }
                    }
                    // The registry learns of new watchers only.
                    if (watcher != null)
                        languageService.GetProjectRegistry().AddSymbols(watcher);
                }
            }

            /// <summary>
            /// Disposes and forgets the project's watcher, then removes its symbols from the
            /// registry; a project without a watcher is ignored.
            /// </summary>
            private void RemoveProject(IVsHierarchy hierarchy)
            {
                if (hierarchy != null)
                {
                    bool removed = false;
                    ProjectWatcher watcher = null;
                    // Lookup, removal and disposal happen under one lock, so the watcher cannot be
                    // handed out while it is being removed.
                    lock (projectWatchers)
                    {
                        watcher = GetProjectWatcher(hierarchy);
                        if (watcher != null)
                        {
                            removed = projectWatchers.Remove(hierarchy);
                            watcher.Dispose();
                        }
                    }
                    // The registry is told outside the lock and only after a real removal.
                    if (removed)
                        languageService.GetProjectRegistry().RemoveSymbols(watcher);
                }
            }

            /// <summary>
            /// Adds the projects already open, then subscribes, so later project events keep the
            /// map current.
            /// </summary>
            public void Initialize()
            {
                LoadProjects();
                solution.AdviseSolutionEvents(this, out eventsCookie);
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549836));
            }

            /// <summary>
            /// Enumerates all projects in the solution in batches of up to 16, adding each.
            /// </summary>
            private void LoadProjects()
            {
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549873));
                Guid projectType = default(Guid);
                IEnumHierarchies enumerator;
                if (solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_ALLINSOLUTION, ref projectType, out enumerator) == VSConstants.S_OK && enumerator != null)
                {
                    var hierarchies = new IVsHierarchy[16];
                    uint fetched;
                    // Ends when a fetch fails (negative HRESULT) or returns nothing.
                    while (enumerator.Next((uint)hierarchies.Length, hierarchies, out fetched) >= 0 && fetched > 0)
                    {
                        for (int i = 0; i < fetched; i++)
                            AddProject(hierarchies[i]);
                    }
                }
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549904));
            }

            /// <summary>
            /// Refreshes every watcher while holding the lock; each refresh only queues work on the
            /// thread pool.
            /// </summary>
            internal void RefreshAll()
            {
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549937));
                lock (projectWatchers)
                {
                    foreach (ProjectWatcher watcher in projectWatchers.Values)
                        watcher.Refresh();
                }
                ActivityLog.WriteActivityLog(false, StringTable.GetString(1632549976));
            }

            /// <summary>
            /// Disposes every watcher and empties the map when the solution closes.
            /// </summary>
            public int OnAfterCloseSolution(object pUnkReserved)
            {
                lock (projectWatchers)
                {
                    foreach (ProjectWatcher watcher in projectWatchers.Values)
                        watcher.Dispose();

                    projectWatchers.Clear();
                }
                return VSConstants.S_OK;
            }

            /// <summary>
            /// The real hierarchy is added; AddProject ignores it if it is already watched.
            /// </summary>
            public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
            {
                AddProject(pRealHierarchy);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Also reached for projects already added by LoadProjects; AddProject ignores
            /// duplicates.
            /// </summary>
            public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
            {
                AddProject(pHierarchy);
                return VSConstants.S_OK;
            }

            public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
            {
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Closing a project removes its watcher and symbols.
            /// </summary>
            public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
            {
                RemoveProject(pHierarchy);
                return VSConstants.S_OK;
            }

            public int OnBeforeCloseSolution(object pUnkReserved)
            {
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Unloading a project removes its watcher the same way closing does.
            /// </summary>
            public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
            {
                RemoveProject(pRealHierarchy);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// The query events never cancel, and nothing is prepared before closing or unloading.
            /// </summary>
            public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
            {
                return VSConstants.S_OK;
            }

            public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
            {
                return VSConstants.S_OK;
            }

            public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
            {
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Returns the watcher of the project holding the view's document, creating one when
            /// the hierarchy is not watched yet. When the window frame cannot be resolved or an
            /// exception occurs, it logs and returns null.
            /// </summary>
            public ProjectWatcher GetProjectWatcher(IVsTextView view)
            {
                try
                {
                    IVsHierarchy hierarchy;
                    uint itemId;
                    if (DocumentNavigator.TryGetFrameInfo(view, out hierarchy, out itemId))
                    {
                        lock (projectWatchers)
                        {
                            ProjectWatcher watcher;
                            if (projectWatchers.TryGetValue(hierarchy, out watcher))
                                return watcher;
                        }
                        // A document outside the solution's projects (the IDE keeps it in its
                        // miscellaneous files project) gets a watcher for its own hierarchy.
                        AddProject(hierarchy);
                        // The second lookup returns the watcher AddProject just stored.
                        return GetProjectWatcher(hierarchy);
                    }
                }
                catch (Exception ex)
                {
                    ActivityLog.LogException(ex);
                }
                // Reached when the frame info is missing or an exception was logged.
                ActivityLog.WriteActivityLog(true, StringTable.GetString(1632550012));
                return null;
            }

            /// <summary>
            /// Looks up only; a null or unknown hierarchy gives null.
            /// </summary>
            public ProjectWatcher GetProjectWatcher(IVsHierarchy hierarchy)
            {
                if (hierarchy == null)
                    return null;

                lock (projectWatchers)
                {
                    ProjectWatcher watcher;
                    if (projectWatchers.TryGetValue(hierarchy, out watcher))
                        return watcher;

                    return null;
                }
            }

            /// <summary>
            /// Compares hierarchies by the project id GUID of their root, so different objects for
            /// the same project are treated as one key.
            /// </summary>
            internal sealed class HierarchyComparer : IEqualityComparer<IVsHierarchy>
            {
                /// <summary>
                /// Identical references match without reading any property.
                /// </summary>
                public bool Equals(IVsHierarchy x, IVsHierarchy y)
                {
                    if (object.ReferenceEquals(x, y))
                        return true;

                    if (x == null || y == null)
                        return false;

                    // Both GUIDs are read on each comparison; failed reads leave them as
                    // Guid.Empty.
                    Guid guidX;
                    x.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out guidX);
                    Guid guidY;
                    y.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out guidY);
                    return guidX == guidY;
                }

                /// <summary>
                /// Hashes the same GUID that Equals compares, so equal hierarchies hash alike.
                /// </summary>
                public int GetHashCode(IVsHierarchy obj)
                {
                    if (obj == null)
                        return 0;

                    Guid guid;
                    obj.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out guid);
                    return guid.GetHashCode();
                }
            }
        }

        internal static partial class BraceMatcher
        {
            /// <summary>
            /// A brace token, or null when the token is no brace. Opening braces search forwards
            /// (Direction 1), closing ones backwards (-1).
            /// </summary>
            internal static BraceToken CreateToken(TokenInfo info, int line)
            {
                if (info == null || GetPartner(info.Token) == 0)
                    return null;

                return new BraceToken { Line = line, TokenInfo = info, Token = (Tokens)info.Token, Direction = IsOpening(info.Token) ? 1 : -1 };
            }

            /// <summary>
            /// The three "{"-like openers include two token kinds that open braces inside strings.
            /// </summary>
            private static bool IsOpening(int token)
            {
                return token == '(' || token == '[' || token == '{' || token == (int)Tokens.T_CURLY_OPEN || token == (int)Tokens.T_DOLLAR_OPEN_CURLY_BRACES;
            }

            /// <summary>
            /// The brace closing or opening the given one; 0 for other tokens. The "{" of a
            /// variable in a string is closed by "}".
            /// </summary>
            private static int GetPartner(int token)
            {
                switch (token)
                {
                    case '(': return ')';
                    case ')': return '(';
                    case '[': return ']';
                    case ']': return '[';
                    case '{': case (int)Tokens.T_CURLY_OPEN: case (int)Tokens.T_DOLLAR_OPEN_CURLY_BRACES: return '}';
                    case '}': return '{';
                }
                return 0;
            }

            /// <summary>
            /// Maps the three "{"-like openers to '{' so they count as one kind in depth counting;
            /// "(", "[" and any other token keep their own code. For example, T_CURLY_OPEN becomes
            /// '{'.
            /// </summary>
            private static int Kind(int token)
            {
                return IsOpening(token) ? token == '(' || token == '[' ? token : '{' : token;
            }

            /// <summary>
            /// Finds the brace matching the one that ends just before the column and hands the
            /// pair, in text order, to the handler.
            /// </summary>
            internal static bool FindMatch(PhpSource source, IBraceHandler handler, int line, int col)
            {
                // A column of 0 or less has no token to its left, so there is no match.
                if (col < 1)
                    return false;

                // A backward cursor is placed on the token covering column col-1.
                var cursor = new TokenCursor(source, line, col - 1, true);
                TokenInfo info = cursor.GetToken(0);
                BraceToken brace = CreateToken(info, line);
                // The token must be a brace on the requested line, and its span must cover col-1.
                if (brace == null || cursor.GetLine(0) != line || info.StartIndex > col - 1 || info.EndIndex < col - 1)
                    return false;

                // Opening braces search forward, so the cursor is re-sliced at the same position
                // in the forward direction.
                if (brace.Direction > 0)
                    cursor = cursor.Slice(line, col - 1, false);

                // Index 0 is the brace itself, so 0 means no partner was found.
                int index = GetTokenMatchingBracket(cursor, 0);
                if (index == 0)
                    return false;

                // The partner's line comes from the cursor, so a match on another line gets the
                // right span.
                BraceToken match = CreateToken(cursor.GetToken(index), cursor.GetLine(index));
                // The handler always receives the pair in text order, opening brace first.
                if (brace.Direction > 0)
                    handler.HandleBraces(brace, match);
                else
                    handler.HandleBraces(match, brace);
                return true;
            }

            /// <summary>
            /// The index of the bracket matching the one at the index, walking on in the cursor's
            /// direction; the index itself when there is none.
            /// </summary>
            internal static int GetTokenMatchingBracket(TokenCursor tokens, int index)
            {
                // Counts depth along the cursor from the brace. In "(a(b))" going forward: the
                // first "(" gives depth 1, the second 2, the first ")" 1, and the last ")" 0,
                // whose index is returned. A token that is not a bracket, or an unmatched one,
                // returns the index itself.
                TokenInfo start = tokens.GetToken(index);
                if (start == null || GetPartner(start.Token) == 0)
                    return index;

                // Both kinds go through Kind, so any of the three "{"-like openers matches a "}".
                int kind = Kind(start.Token), partner = Kind(GetPartner(start.Token)), depth = 0;
                TokenInfo token;
                // The walk starts at the brace itself, which raises the depth to 1.
                for (int i = index; (token = tokens.GetToken(i)) != null; i++)
                {
                    int current = Kind(token.Token);
                    if (current == kind)
                        depth++;
                    else if (current == partner && --depth == 0)
                        return i;
                }
                return index;
            }

            internal sealed partial class SinkBraceHandler : IBraceHandler
            {
                /// <summary>
                /// The sink that receives each matched pair.
                /// </summary>
                private readonly AuthoringSink sink;

                public SinkBraceHandler(AuthoringSink sink)
                {
                    this.sink = sink;
                }

                /// <summary>
                /// Sends the two brace spans and the depth to the sink.
                /// </summary>
                public void HandleBraces(BraceToken open, BraceToken close, int depth)
                {
                    sink.MatchPair(open.GetTextSpan(), close.GetTextSpan(), depth);
                }

                /// <summary>
                /// Reports the pair with depth 0.
                /// </summary>
                public void HandleBraces(BraceToken open, BraceToken close)
                {
                    HandleBraces(open, close, 0);
                }
            }

            /// <summary>
            /// A brace token found on one line, with its direction for matching.
            /// </summary>
            public sealed class BraceToken
            {
                /// <summary>
                /// The 0-based editor line of the token; both ends of its span lie on it.
                /// </summary>
                public int Line;
                /// <summary>
                /// Token data giving the brace's start and inclusive end index.
                /// </summary>
                public TokenInfo TokenInfo;
                /// <summary>
                /// 1 for opening braces, which search forward; -1 for closing ones.
                /// </summary>
                public int Direction;
                public Tokens Token;

                /// <summary>
                /// Which side of the caret the brace is matched from: negative for a closing brace,
                /// positive for an opening one.
                /// </summary>
                public int PriorityDelta
                {
                    get { return Direction; }
                }

                public TextSpan GetTextSpan()
                {
                    // TokenInfo.EndIndex is inclusive, so the span ends one column after it: a
                    // brace at index 7 gives the span 7 to 8.
                    return new TextSpan { iStartLine = Line, iStartIndex = TokenInfo.StartIndex, iEndLine = Line, iEndIndex = TokenInfo.EndIndex + 1 };
                }
            }

            internal sealed partial class BraceHandler : IBraceHandler
            {
                /// <summary>
                /// Keeps only the last reported pair; the depth is ignored.
                /// </summary>
                private BraceToken open;
                private BraceToken close;

                public BraceHandler()
                {
                }

                public void HandleBraces(BraceToken open, BraceToken close, int depth)
                {
                    this.open = open;
                    this.close = close;
                }

                public void HandleBraces(BraceToken open, BraceToken close)
                {
                    HandleBraces(open, close, 0);
                }

                public BraceToken GetLeft()
                {
                    return open;
                }

                public BraceToken GetRight()
                {
                    return close;
                }
            }

            /// <summary>
            /// Receives a matched pair in text order, with or without a nesting depth.
            /// </summary>
            internal interface IBraceHandler
            {
                void HandleBraces(BraceToken open, BraceToken close, int depth);
                void HandleBraces(BraceToken open, BraceToken close);
            }
        }

        /// <summary>
        /// Comment and tag positions recorded while scanning a file; VirtualCompilationUnit fills
        /// them and OutliningHelper reads them to build regions.
        /// </summary>
        internal interface ICommentSource
        {
            List<Tuple<Position, Position>> GetScriptSections();
            List<PHPDocBlock> GetPhpDocBlocks();
            List<Position> GetLineComments();
            List<Position> GetBlockComments();
        }
    }
}
