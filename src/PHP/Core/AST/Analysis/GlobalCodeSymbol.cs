/*
 * Builds and serves the global-level symbols of one PHP source file (or of a file-less library
 * root) for editor completion and lookup. The constructor copies comment and script-section
 * positions from a comment source, sets the span from them, and then binds the parsed global code.
 * Declarations are added later through lazily created lists. LookupMembers caches, per tracer and
 * key, the union of built-in superglobals and include/require functions, watcher symbols, and
 * FilterSymbols output from every project file. It then appends the location-dependent constants
 * and this file's same-file-only variables. Naming contexts are resolved by caret position and
 * cached per namespace index, while Keywords hands out cached keyword symbols and LibraryDataRoot
 * adds its own keyword list to filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.ComponentModel;

using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using PHP.VisualStudio.PhalangerLanguageService;

namespace PHP.Core.AST.Analysis
{
    [Serializable]
    internal class GlobalCodeSymbol : BaseSymbol, IClassLookup, IClassReference, SymbolTableEntry, PhpLanguage.ICommentSource
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized instance has a null watcher and acts as a
        /// standalone file: GetGlobalCodeFiles returns only itself and lookups skip watcher
        /// symbols.
        /// </summary>
        [NonSerialized]
        readonly PhpLanguage.ProjectWatcher _watcher;

        /// <summary>
        /// Stored lower-cased by the constructor, so GetFilePath, the display name, the File and
        /// Dir constants and the LookupMembers cache key all see the lower-case form.
        /// </summary>
        internal string _fileName;
        public override string GetFilePath() { return _fileName; }

        /// <summary>
        /// Set and cleared through SetSource and OnSourceDisposed; while null, MapSpan returns
        /// spans unchanged and HasSource is false.
        /// </summary>
        private PhpSource _source;

        /// <summary>
        /// Filled only by AddExpression, which skips pairs with a null part; the list is created on
        /// the first add.
        /// </summary>
        List<ExpressionPrint>                           _inclusionExpressions;

        List<ClassSymbol>                               _classes;
        List<FunctionSymbol>                            _functions;
        List<ConstantSymbol>                            _constants;
        /// <summary>
        /// Each is created on first access by the Line, File and Dir properties and then reused.
        /// </summary>
        ConstantSymbol                                  _const_line, _const_file, _const_dir;
        /// <summary>
        /// Holds every global variable in add order, same-file-only ones included.
        /// </summary>
        List<BaseSymbol>                                _variables;

        /// <summary>
        /// Copy for variables without SOFFlag. This list is used for retrieving completion list items that are valid from all SOFs.
        /// </summary>
        List<BaseSymbol>                                variablesNotHaveSameFileOnlyFlag;

        /// <summary>
        /// Aliases of the global scope; GetGlobalNamingContext copies them into _namingGlobal the
        /// first time it runs.
        /// </summary>
        Dictionary<string, QualifiedName>               _aliases;
        /// <summary>
        /// Scanned linearly in list order by GetNamingContextAt, and its indexes also index
        /// namespacesContext.
        /// </summary>
        List<NamespaceDecl>                             _namespaces;
        /// <summary>
        /// Built once on the first GetNamespaceSymbols call and never rebuilt, so classes,
        /// functions, constants and namespaces should be added before it is requested.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        BaseSymbol[]                                    namespaceSymbols;

        /// <summary>
        /// Cached naming contexts for namespaces. Allocated according to count of namespaces in <see cref="_namespaces"/>.
        /// </summary>
        NamingContext[] namespacesContext;
        /// <summary>
        /// Built on first use; every instance without global aliases shares EmptyNamingContext
        /// here.
        /// </summary>
        NamingContext _namingGlobal;

        /// <summary>
        /// Fixed at construction and returned by GetHashCode, so it does not change as symbols are
        /// added.
        /// </summary>
        readonly int codeHash;

        /// <summary>
        /// Start and end positions of each script section; InitializePositions takes the end of the
        /// last pair as the end of this symbol's span.
        /// </summary>
        internal List<Tuple<PHP.Core.Parsers.Position, PHP.Core.Parsers.Position>> _phpOpenTags;
        internal List<PHPDocBlock> _phpDocBlocks;
        internal List<PHP.Core.Parsers.Position> _phpLineComments;
        internal List<PHP.Core.Parsers.Position> _phpBlockComments;

        public GlobalCodeSymbol(GlobalCode element, PhpLanguage.ICommentSource file, string fileName, int fileHash, PhpLanguage.ProjectWatcher watcher)
            : base(fileName, true, default(TextSpan), 191, BaseSymbol.SymbolTypes.Unknown, null)
        {
            // A zero fileHash means none was supplied, and the base class hash is used instead.
            codeHash = fileHash != 0 ? fileHash : base.GetHashCode();
            _fileName = fileName.ToLowerInvariant();
            _watcher = watcher;

            // Without a comment source the four lists stay null, and InitializePositions then
            // keeps the end position given to the Position constructor.
            if (file != null)
            {
                _phpDocBlocks = file.GetPhpDocBlocks();
                _phpLineComments = file.GetLineComments();
                _phpBlockComments = file.GetBlockComments();
                _phpOpenTags = file.GetScriptSections();
            }

            // Must run after the lists are copied, because it reads the script sections back
            // through this object's own ICommentSource implementation.
            InitializePositions();

            if (element != null)
            {
                // Runs last, once lists and span are set; the parsed code is wrapped in
                // GlobalCodeElement with an invalid position so it can be handed over as a
                // LangElement.
                DocBlockBinder.Bind(this, new GlobalCodeElement(element, PHP.Core.Parsers.Position.Invalid));
            }
        }

        internal PhpLanguage.ProjectWatcher GetProjectWatcher()
        {
            return _watcher;
        }

        /// <summary>
        /// Shared empty result, so callers with nothing to return need not allocate.
        /// </summary>
        internal static readonly GlobalCodeSymbol[]/*!*/EmptyGlobalSymbols = new GlobalCodeSymbol[0];

        #region Inclusion Expressions

        List<ExpressionPrint> GetInclusionExpressions()
        {
            return _inclusionExpressions ?? (_inclusionExpressions = new List<ExpressionPrint>());
        }

        public void AddExpression(Expression expression, BaseSymbol symbol)
        {
            if (expression == null || symbol == null)
                return;

            GetInclusionExpressions()
                .Add(new ExpressionPrint
                        {
                            Node = expression,
                            Symbol = symbol,
                        });
        }

        /// <summary>
        /// Without a watcher the file stands alone; otherwise every file symbol the watcher reports
        /// is searched by GetVariablesSymbols.
        /// </summary>
        GlobalCodeSymbol[] GetGlobalCodeFiles()
        {
            if (_watcher == null)
            {
                return new[] { this };
            }

            return _watcher.GetFileSymbols();
        }
        #endregion

        #region ClassSymbol Members

        /// <summary>
        /// The Get methods create an empty list on demand, while the Has methods test for content
        /// without allocating.
        /// </summary>
        public List<ClassSymbol> GetClasses() { return _classes ?? (_classes = new List<ClassSymbol>()); }
        public bool HasClasses() { return _classes != null && _classes.Count > 0; }

        #endregion

        #region FunctionSymbol Members

        public List<FunctionSymbol> GetFunctions() { return _functions ?? (_functions = new List<FunctionSymbol>()); }
        public bool HasFunctions() { return _functions != null && _functions.Count > 0; }

        /// <summary>
        /// Null symbols and symbols for which IsAliasReturn is true are dropped silently.
        /// </summary>
        internal void AddFunction(FunctionSymbol symbol) { if (symbol != null && !symbol.IsAliasReturn()) GetFunctions().Add(symbol); }
        #endregion

        #region ConstantSymbol Members

        public List<ConstantSymbol> GetConstants() { return _constants ?? (_constants = new List<ConstantSymbol>()); }
        public bool HasConstants() { return _constants != null && _constants.Count > 0; }

        /// <summary>
        /// Each of these constants is owned by this symbol; File carries the file path and Dir its
        /// directory via Path.GetDirectoryName, for example a path of c:\site\index.php gives
        /// c:\site.
        /// </summary>
        ConstantSymbol Line { get { return _const_line ?? (_const_line = new ConstantSymbol(StringTable.GetString(1632540472), null, null, this)); } }
        ConstantSymbol File { get { return _const_file ?? (_const_file = new ConstantSymbol(StringTable.GetString(1632540487), null, GetFilePath(), this)); } }
        ConstantSymbol Dir { get { return _const_dir ?? (_const_dir = new ConstantSymbol(StringTable.GetString(1632540502), null, System.IO.Path.GetDirectoryName(GetFilePath()), this)); } }

        #endregion

        #region Members

        /// <summary>
        /// Appends the categories asked for in types to enumerable, always in the order classes,
        /// functions, variables, constants, namespaces, and skips empty categories. If the input is
        /// null and nothing gets appended, the shared empty array is returned.
        /// </summary>
        public virtual IEnumerable<BaseSymbol> FilterSymbols(BaseSymbol.SymbolTypes types, IEnumerable<BaseSymbol> enumerable, bool visitedGlobalCodemember)
        {
            Touch();

            // add stuff in this context
            if (SymbolFlags.HasType(types) && HasClasses())
                enumerable = EnumerableExtensions.Concat<BaseSymbol>(enumerable, GetClasses());

            if (SymbolFlags.HasFunctionOrMethod(types) && HasFunctions())
                enumerable = EnumerableExtensions.Concat<BaseSymbol>(enumerable, GetFunctions());

            if (SymbolFlags.HasVariable(types) && HasVariables())
            {
                // When called for one of the project's global files, this returns only the
                // variables without the same-file-only flag, or all variables if none with the
                // flag was ever added. This keeps other files' same-file-only variables out, and
                // LookupMembers adds back the current file's own ones.
                if (visitedGlobalCodemember)
                    enumerable = EnumerableExtensions.ConcatList<BaseSymbol>(enumerable,
                        variablesNotHaveSameFileOnlyFlag
                        ?? GetVariables());
                else
                    enumerable = EnumerableExtensions.ConcatList<BaseSymbol>(enumerable, GetVariables());
            }

            if (SymbolFlags.HasConstant(types) && HasConstants())
                enumerable = EnumerableExtensions.Concat<BaseSymbol>(enumerable, GetConstants());

            // Always appended when namespaces are requested, which triggers the one-time build in
            // InitNameSpaceSymbols.
            if (SymbolFlags.HasNamespace(types))
                enumerable = EnumerableExtensions.Concat<BaseSymbol>(enumerable, GetNamespaceSymbols());

            return enumerable ?? BaseSymbol.EmptySymbols;
        }

        #region Variables

        public List<BaseSymbol> GetVariables()
        {
            return _variables ?? (_variables = new List<BaseSymbol>());
        }

        public bool HasVariables() { return _variables != null && _variables.Count > 0; }

        /// <summary>
        /// Becomes true with the first same-file-only variable and stays true; from then on
        /// AddVariable keeps the filtered copy in step.
        /// </summary>
        internal bool IsSameFileOnlyTracked() { return variablesNotHaveSameFileOnlyFlag != null; }

        /// <summary>
        /// For example, adding $a, then a same-file-only $b, then $c yields _variables [$a, $b, $c]
        /// and the copy [$a, $c]. The first flagged variable copies all earlier ones, which cannot
        /// carry the flag, and is itself left out of the copy.
        /// </summary>
        public void AddVariable(BaseSymbol symbol)
        {
            if (SymbolFlags.HasTheSameFileOnly(symbol.GetSymbolTypes()))
            {
                if (variablesNotHaveSameFileOnlyFlag == null)
                {
                    variablesNotHaveSameFileOnlyFlag = _variables != null ? new List<BaseSymbol>(_variables) : new List<BaseSymbol>();
                }
            }
            else if (variablesNotHaveSameFileOnlyFlag != null)
            {
                variablesNotHaveSameFileOnlyFlag.Add(symbol);
            }

            // The main list is created with capacity 1 and always receives the symbol, whatever
            // its flags.
            if (_variables == null)
                _variables = new List<BaseSymbol>(1);

            _variables.Add(symbol);
        }

        private static BaseSymbol[] _builtInSymbols = null;
        /// <summary>
        /// A single array shared by all instances, built on first use under a lock on the type: ten
        /// predefined PHP variables followed by the four include and require functions.
        /// </summary>
        private static BaseSymbol[] BuiltInVariables
        {
            get
            {
                if (_builtInSymbols == null)
                {
                    lock (typeof(GlobalCodeSymbol))
                    {
                        // The second check inside the lock makes concurrent first callers build
                        // the array only once.
                        if (_builtInSymbols == null)
                            _builtInSymbols = new BaseSymbol[]
                            {
                                // General variables
                                new DocumentedVariableSymbol("$GLOBALS", StringTable.GetString(1632539129), ParserMessages.ResourceText30(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_SERVER", StringTable.GetString(1632539129), ParserMessages.ResourceText31(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_GET", StringTable.GetString(1632539129), ParserMessages.ResourceText32(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_POST", StringTable.GetString(1632539129), ParserMessages.ResourceText33(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_COOKIE", StringTable.GetString(1632539129), ParserMessages.ResourceText34(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_FILES", StringTable.GetString(1632539129), ParserMessages.ResourceText35(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_ENV", StringTable.GetString(1632539129), ParserMessages.ResourceText36(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_REQUEST", StringTable.GetString(1632539129), ParserMessages.ResourceText37(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$_SESSION", StringTable.GetString(1632539129), ParserMessages.ResourceText38(), PHP.Core.Parsers.Position.Invalid, null),
                                new DocumentedVariableSymbol("$http_response_header", StringTable.GetString(1632539129), ParserMessages.ResourceText39(), PHP.Core.Parsers.Position.Invalid, null),

                                // Including and Requiring Files
                                new FunctionSymbol("include", ParserMessages.ResourceText16(), new Tuple<string, object>(StringTable.GetString(1632540660), typeof(string))),
                                new FunctionSymbol("include_once", ParserMessages.ResourceText17(), new Tuple<string, object>(StringTable.GetString(1632540660), typeof(string))),
                                new FunctionSymbol("require", ParserMessages.ResourceText20(), new Tuple<string, object>(StringTable.GetString(1632540660), typeof(string))),
                                new FunctionSymbol("require_once", ParserMessages.ResourceText21(), new Tuple<string, object>(StringTable.GetString(1632540660), typeof(string))),
                            };
                    }
                }
                return _builtInSymbols;
            }
        }

        /// <summary>
        /// Starts from the built-ins and, when a watcher exists, appends the watcher's symbols of
        /// the requested type.
        /// </summary>
        private IEnumerable<BaseSymbol> GetVariablesSymbols(BaseSymbol.SymbolTypes type)
        {
            var queryResult = BuiltInVariables.AsEnumerable();

            if (_watcher != null)
            {
                queryResult = EnumerableExtensions.Concat<BaseSymbol>(queryResult, _watcher.GetSymbols(type));
            }

            return queryResult;
        }

        private IEnumerable<BaseSymbol> GetVariablesSymbols(DebugTreeTracer context, BaseSymbol.SymbolTypes type)
        {
            var queryResult = GetVariablesSymbols(type);

            // A non-temporary file with a watcher gathers declarations from every project file; a
            // temporary file, or one without a watcher, filters only itself, though watcher
            // symbols are still included above.
            if (!EditorHelpers.IsTempFilePath(GetFilePath()) && _watcher != null)
            {
                foreach (var global_file in GetGlobalCodeFiles())
                {
                    queryResult = global_file.FilterSymbols(type, queryResult, true);
                }
            }
            else
            {
                queryResult = FilterSymbols(type, queryResult, true);
            }

            return queryResult ?? BaseSymbol.EmptySymbols;
        }

        /// <summary>
        /// Built-in-only requests return the shared array at once, without Touch or caching. Every
        /// other request goes through the tracer cache and is then extended with parts that must
        /// not be cached.
        /// </summary>
        public virtual IEnumerable<BaseSymbol> LookupMembers(DebugTreeTracer context, BaseSymbol.SymbolTypes types)
        {
            // remark: The special symbols(line, file, dir) depend on the document location and cannot be cached, the others can.

            if (SymbolFlags.IsBuiltInOnly(types))
            {
                return BuiltInVariables;
            }

            Touch();

            bool isTempFile = EditorHelpers.IsTempFilePath(GetFilePath());
            // Project files share one cache entry per types value; for example, types Namespace
            // with project directory c:\proj and watcher hash 0x1A2B gives the key
            // Symbol::GetMembers:Namespace:c:\proj:1A2B. Temporary or standalone files key on
            // their own path instead.
            string key = "Symbol::GetMembers:" + types + ":" + (isTempFile || _watcher == null ? GetFilePath() : _watcher.GetProjectDirectory() + ":" + _watcher.GetHashCode().ToString("X"));

            IEnumerable<BaseSymbol> queryResult = context.GetOrCompute(key, () =>
                {
                    return GetVariablesSymbols(context, types);
                });

            // Appended after the cached part, because these three constants depend on the document
            // location.
            if (SymbolFlags.HasConstant(types))
            {
                queryResult = EnumerableExtensions.Concat<BaseSymbol>(queryResult, new BaseSymbol[]
                {
                    Line,
                    File,
                    Dir
                });
            }

            // This file's own same-file-only variables were excluded from the cached part by
            // FilterSymbols, so they are added here for the current file only.
            if (SymbolFlags.HasVariable(types) && IsSameFileOnlyTracked())
            {
                queryResult =
                    EnumerableExtensions.Concat<BaseSymbol>(queryResult,
                    from variable in GetVariables()
                    where IsSameFileOnlySymbol(variable)
                    select variable);
            }

            return queryResult;
        }

        /// <summary>
        /// Lookup through the interface behaves exactly like LookupMembers.
        /// </summary>
        IEnumerable<BaseSymbol> IClassLookup.FindSymbols(DebugTreeTracer tracer, BaseSymbol.SymbolTypes types)
        {
            return LookupMembers(tracer, types);
        }

        #endregion

        #region Namespace Members

        public Dictionary<string, QualifiedName> GetAliases() { return _aliases ?? (_aliases = new Dictionary<string, QualifiedName>()); }

        public bool HasAliases() { return _aliases != null && _aliases.Count > 0; }

        public List<NamespaceDecl> GetNamespaces() { return _namespaces ?? (_namespaces = new List<NamespaceDecl>()); }

        public BaseSymbol[] GetNamespaceSymbols() { return namespaceSymbols ?? InitNameSpaceSymbols(); }

        /// <summary>Lazy initialize namespaces symbols. Returns the symbols.</summary>
        private BaseSymbol[] InitNameSpaceSymbols()
        {
            Touch();

            // Compares case-insensitively, so namespace names differing only in case produce one
            // symbol; namespace declarations, classes, functions and constants each contribute
            // through AddWithParentNamespaces.
            HashSet<string> namespaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // add namespaces
            if (HasNamespaces())
            {
                foreach (NamespaceDecl decl in GetNamespaces())
                    NamespaceExtensions.AddWithParentNamespaces(namespaces, decl.QualifiedName.NamespacePhpName);
            }

            // and classes.function.constants declared into global
            if (HasClasses())
            {
                foreach (ClassSymbol item in GetClasses())
                    NamespaceExtensions.AddWithParentNamespaces(namespaces, item);
            }
            if (HasFunctions())
            {
                foreach (FunctionSymbol item in GetFunctions())
                    NamespaceExtensions.AddWithParentNamespaces(namespaces, item);
            }
            if (HasConstants())
            {
                foreach (ConstantSymbol item in GetConstants())
                    NamespaceExtensions.AddWithParentNamespaces(namespaces, item);
            }

            // The empty case stores the shared empty array, which is non-null, so
            // GetNamespaceSymbols does not rebuild on later calls either.
            if (namespaces.Count == 0)
            {
                namespaceSymbols = EmptySymbols; // BaseSymbol
            }
            else
            {
                // Each distinct name becomes a Namespace symbol owned by this file.
                namespaceSymbols = namespaces.Select(CreateNamespaceSymbol).ToArray();
            }

            return namespaceSymbols;
        }

        public bool HasNamespaces() { return _namespaces != null && _namespaces.Count > 0; }

        public NamingContext GetNamingContext(PHP.Core.Parsers.Position position)
        {
            // Only the start line and column of the position are used.
            return GetNamingContextAt(position.FirstLine, position.FirstColumn);
        }

        /// <summary>
        /// Gets naming context valid for a position.
        /// </summary>
        public NamingContext GetNamingContextAt(int position_line, int position_column)
        {
            // A file without namespace declarations always resolves names in the global context.
            if (!HasNamespaces())
                return GetGlobalNamingContext();

            // binary search not available - not sorted collection !
            NamespaceDecl ns = null;

            int ns_index = -1;

            // find declaration whose block contains the position, otherwise the last simple syntax declaration starting before the position
            for (int i = 0; i < GetNamespaces().Count; i++)
            {
                NamespaceDecl current = GetNamespaces()[i];

                // A declaration whose block contains the position wins at once and ends the
                // search.
                if (EditorHelpers.IsOffsetInPosition(position_line, position_column, current.Position))
                {
                    ns = current;
                    ns_index = i;
                    break;
                }

                if (current.IsSimpleSyntax && current.Position.FirstLine <= position_line)
                {
                    ns = current;
                    ns_index = i;
                }
            }

            if (ns == null)
            {
                return GetGlobalNamingContext();  // no suitable namespace has been found
            }

            // The cache array is reallocated when it is missing or shorter than the found index,
            // for instance after more namespaces were added; this drops all contexts cached so
            // far.
            if (namespacesContext == null || ns_index >= namespacesContext.Length)
            {
                namespacesContext = new NamingContext[GetNamespaces().Count];
            }

            NamingContext result = namespacesContext[ns_index];
            if (result == null)
            {
                var ns_qname = ns.QualifiedName;
                // The context takes the namespace name, is sized to the alias count, and is stored
                // for reuse by later calls for the same index.
                result = new NamingContext(ns_qname.NamespacePhpName, ns.Aliases != null ? ns.Aliases.Count : 0);
                if (ns.Aliases != null)
                {
                    foreach (var item in ns.Aliases)
                    {
                        result.AddAlias(item.Key, item.Value.ToString());
                    }
                }

                namespacesContext[ns_index] = result;
            }

            return result;
        }

        /// <summary>
        /// A single context with no namespace and no aliases, shared by every file without global
        /// aliases.
        /// </summary>
        private static readonly NamingContext EmptyNamingContext = new NamingContext(null, 0);

        internal NamingContext GetGlobalNamingContext()
        {
            if (_namingGlobal == null)
            {
                if (HasAliases())
                {
                    _namingGlobal = new NamingContext(null, GetAliases().Count);
                    foreach (var v in GetAliases())
                    {
                        _namingGlobal.AddAlias(v.Key, v.Value.ToString());
                    }
                }
                else
                {
                    _namingGlobal = EmptyNamingContext;
                }
            }
            return _namingGlobal;
        }

        #endregion

        #endregion

        /// <summary>
        /// Returns the hash fixed in the constructor, either the supplied file hash or the base
        /// hash fallback.
        /// </summary>
        public override int GetHashCode() { return codeHash; }

        public override string GetDisplayName() { return GetFilePath(); }

        public override void Visit(SymbolVisitor visitor)
        {
            Touch();

            visitor.Visit( this );
        }

        /// <summary>
        /// The span starts at the values passed to the Position constructor. Its end is replaced by
        /// the end of the last script section when sections exist; otherwise the constructor's end
        /// values remain.
        /// </summary>
        public void InitializePositions()
        {
            // Reads through the interface so the same accessors as any other comment source are
            // used, returning _phpOpenTags.
            PhpLanguage.ICommentSource p = this;
            PHP.Core.Parsers.Position p0 = new PHP.Core.Parsers.Position(1, 1, 0, 1, 1, 0);

            if (p.GetScriptSections() != null)
            {
                var lastToken = ListExtensions.LastItemOrDefault(p.GetScriptSections());

                if (lastToken != null)
                {
                    p0.LastLine = lastToken.Item2.LastLine;
                    p0.LastColumn = lastToken.Item2.LastColumn;
                    p0.LastOffset = lastToken.Item2.LastOffset;
                }
            }

            SetSpan(EditorHelpers.ToTextSpan(p0));
        }

        public bool HasSource()
        {
            // True only when a source is set and that source reports a buffer coordinator.
            return _source != null && _source.HasBufferCoordinator();
        }

        /// <summary>
        /// Maps a span of the secondary buffer to the primary buffer of the source. Without a source the same span is returned.
        /// </summary>
        /// <param name="projectedSpan">Span in the secondary buffer.</param>
        internal TextSpan MapSpan(TextSpan projectedSpan)
        {
            // The secondary-to-primary mapping goes through the source's buffer coordinator.
            if (_source != null)
                return TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpan(_source.GetBufferCoordinator(), projectedSpan);

            return projectedSpan;
        }

        internal void SetSource(PhpSource source)
        {
            _source = source;
        }

        /// <summary>
        /// A disposed source is no longer mapped through.
        /// </summary>
        internal void OnSourceDisposed(PhpSource source)
        {
            // Clears only when the disposed source is the current one, so disposing an older
            // source after a newer one was set leaves the newer one in place.
            if (_source == source)
                _source = null;
        }

        #region ICommentSource

        /// <summary>
        /// The four accessors return the stored lists as they are, which may be null when no
        /// comment source was given.
        /// </summary>
        List<Tuple<PHP.Core.Parsers.Position, PHP.Core.Parsers.Position>> PhpLanguage.ICommentSource.GetScriptSections()
        {
            return _phpOpenTags;
        }

        List<PHPDocBlock> PhpLanguage.ICommentSource.GetPhpDocBlocks()
        {
            return _phpDocBlocks;
        }

        List<PHP.Core.Parsers.Position> PhpLanguage.ICommentSource.GetLineComments()
        {
            return _phpLineComments;
        }

        List<PHP.Core.Parsers.Position> PhpLanguage.ICommentSource.GetBlockComments()
        {
            return _phpBlockComments;
        }

        #endregion

        private static bool IsSameFileOnlySymbol(BaseSymbol b)
        {
            return SymbolFlags.HasTheSameFileOnly(b.GetSymbolTypes());
        }

        /// <summary>
        /// Namespace symbols are named by the full namespace string and owned by this file.
        /// </summary>
        private BaseSymbol CreateNamespaceSymbol(string s)
        {
            return new BaseSymbol(s, true, default(TextSpan), 90, BaseSymbol.SymbolTypes.Namespace, this);
        }

        /// <summary>
        /// Adapts GlobalCode to LangElement: visiting the wrapper forwards straight to the
        /// visitor's VisitGlobalCode with the wrapped node.
        /// </summary>
        private sealed class GlobalCodeElement : LangElement
        {
            private readonly GlobalCode globalCode;

            public GlobalCodeElement(GlobalCode globalCode, PHP.Core.Parsers.Position position)
                : base(position)
            {
                this.globalCode = globalCode;
            }

            public override void VisitMe(TreeVisitor visitor)
            {
                visitor.VisitGlobalCode(globalCode);
            }
        }

        /// <summary>
        /// Pairs an expression node with the symbol recorded for it by AddExpression.
        /// </summary>
        private struct ExpressionPrint
        {
            public Expression Node;
            public BaseSymbol Symbol;
        }
    }

    /// <summary>
    /// Provides symbols for language keywords.
    /// </summary>
    internal sealed partial class Keywords
    {
        /// <summary>
        /// Cache of keyword symbols by their name.
        /// </summary>
        private static readonly Dictionary<string, BaseSymbol> keywordCache = new Dictionary<string, BaseSymbol>(64, StringComparer.Ordinal);

        /// <summary>
        /// Filled on the first LoadXmlKeywords call; a failed load stores the empty set, so the
        /// file is not read again.
        /// </summary>
        private static IEnumerable<BaseSymbol> xmlKeywords = null;

        public static BaseSymbol GetKeywordSymbol(string s)
        {
            // The lookup is done inside the lock too, so a reader never meets a dictionary that
            // another thread is changing.
            BaseSymbol value;
            lock (keywordCache)
                if (!keywordCache.TryGetValue(s, out value))
                    keywordCache[s] = value = new KeywordSymbol(s);
            // The same name always gives the same instance, and names are compared ordinally, so
            // names differing in case get separate symbols.
            return value;
        }

        /// <summary>
        /// Symbols are produced lazily as the sequence is enumerated, and each goes through
        /// GetKeywordSymbol, so repeated enumerations yield the same cached instances.
        /// </summary>
        public static IEnumerable<BaseSymbol> CreateLazyKeywords(string[] s)
        {
            foreach (var item in s)
                yield return GetKeywordSymbol(item);

            yield break;
        }

        internal interface IExpansionSource
        {
            VsExpansion? GetExpansion();
        }

        /// <summary>A symbol representing one language keyword.</summary>
        internal sealed class KeywordSymbol : BaseSymbol, IExpansionSource
        {
            /// <summary>Expansion of the keyword, if any.</summary>
            private readonly VsExpansion? expansion;

            /// <summary>
            /// A name found among the language expansions keeps that expansion and gets a different
            /// token kind; any other keyword keeps the base token kind and has no expansion.
            /// </summary>
            public KeywordSymbol(string name)
                : base(name, true, default(TextSpan), 206, BaseSymbol.SymbolTypes.Keyword, null)
            {
                VsExpansion expansion;
                if (PhpLanguage.GetExpansions().TryGetValue(name, out expansion))
                {
                    this.expansion = expansion;
                    SetTokenKind(205);
                }
                else
                {
                    this.expansion = null;
                }
            }

            /// <summary>
            /// Keyword short info on one row.
            /// </summary>
            public override string GetDisplayName()
            {
                // An expansion's description wins. Otherwise the resource named K: plus the
                // keyword name is used, for example K:foreach. Any exception is swallowed, and
                // null is returned.
                if (expansion != null)
                    return expansion.Value.description;

                string resourceKey = "K:" + this.GetName();
                try
                {
                    return ParserMessages.GetResourceManager().GetString(resourceKey, ParserMessages.GetCulture());
                }
                catch
                {
                    // in case of problems ignore resource
                }

                return null;
            }

            /// <summary>
            /// Text of the expansion tag.
            /// </summary>
            public override string GetDescription()
            {
                // Produces text from this keyword's expansion, which may be null when the keyword
                // has none.
                return NamespaceExtensions.ReadExpansionTagText(GetExpansion());
            }

            /// <summary>
            /// The meta flag is fixed at false, and the setter below ignores its argument.
            /// </summary>
            public override bool IsMetaSymbol()
            {
                return false;
            }

            public override void SetMetaSymbol(bool value)
            {
            }

            #region IExpansionSource

            public VsExpansion? GetExpansion() { return expansion; }

            #endregion

        }

        /// <summary>
        /// Gets symbols representing the default keywords.
        /// </summary>
        public static IEnumerable<BaseSymbol> GetDefaultKeywords()
        {
            // Builds a new array of 46 names on each call; the symbols themselves come lazily from
            // the shared keyword cache.
            return CreateLazyKeywords(new String[]
            {
                StringTable.GetString(1632540884), StringTable.GetString(1632540897), StringTable.GetString(1632540911), StringTable.GetString(1632540927),
                StringTable.GetString(1632540942), StringTable.GetString(1632540398), StringTable.GetString(1632540954), StringTable.GetString(1632539040),
                StringTable.GetString(1632540966), StringTable.GetString(1632539682), StringTable.GetString(1632540979), StringTable.GetString(1632540989),
                StringTable.GetString(1632541006), StringTable.GetString(1632541018), StringTable.GetString(1632539470), StringTable.GetString(1632541033),
                StringTable.GetString(1632541044), StringTable.GetString(1632541055), StringTable.GetString(1632541071), StringTable.GetString(1632541081),
                StringTable.GetString(1632541090), StringTable.GetString(1632541100), StringTable.GetString(1632541109), StringTable.GetString(1632541119),
                StringTable.GetString(1632541129), StringTable.GetString(1632541142), StringTable.GetString(1632541151), StringTable.GetString(1632541162),
                StringTable.GetString(1632541174), StringTable.GetString(1632541188), StringTable.GetString(1632541205), StringTable.GetString(1632541218),
                StringTable.GetString(1632541234), StringTable.GetString(1632541246), StringTable.GetString(1632541261), StringTable.GetString(1632539446),
                StringTable.GetString(1632541270), StringTable.GetString(1632541287), StringTable.GetString(1632538877), StringTable.GetString(1632538892),
                StringTable.GetString(1632538904), StringTable.GetString(1632541303), StringTable.GetString(1632541315), StringTable.GetString(1632541325),
                StringTable.GetString(1632541337), StringTable.GetString(1632541349),
            });
        }

        /// <summary>
        /// Loads symbols representing keywords from the xml document.
        /// </summary>
        public static IEnumerable<BaseSymbol> LoadXmlKeywords()
        {
            // Each child node of the document root becomes one XmlKeywordSymbol. Any failure,
            // including a missing file, invalid XML or a node the constructor cannot read,
            // discards the partial list and caches the empty set instead.
            if (xmlKeywords == null)
            {
                var keywords_xml = new System.Xml.XmlDocument();
                try
                {
                    string xml_path = LibraryLoader.GetDocumentationPath(StringTable.GetString(1632541363));
                    keywords_xml.Load(xml_path);

                    var load = new List<BaseSymbol>(keywords_xml.DocumentElement.ChildNodes.Count);
                    foreach (System.Xml.XmlNode keyword_doc in keywords_xml.DocumentElement.ChildNodes)
                    {
                        load.Add(new XmlKeywordSymbol(keyword_doc));
                    }
                    xmlKeywords = load;
                }
                catch
                {
                    xmlKeywords = BaseSymbol.EmptySymbols;
                    return BaseSymbol.EmptySymbols;
                }
            }

            return xmlKeywords;
        }

        /// <summary>
        /// Language keyword described by an xml documentation node.
        /// </summary>
        internal sealed class XmlKeywordSymbol : BaseSymbol, IExpansionSource

        {
            /// <summary>
            /// Keyword's description.
            /// </summary>
            private readonly string innerXml;

            /// <summary>
            /// The name comes from an attribute of the node; a node without it, or without
            /// attributes at all, throws here, and LoadXmlKeywords turns that into an empty result.
            /// </summary>
            public XmlKeywordSymbol(System.Xml.XmlNode node)
                : base(node.Attributes[StringTable.GetString(1632540774)].Value, true, default(TextSpan), 206, BaseSymbol.SymbolTypes.Keyword, null)
            {
                // The trimmed inner XML serves as the display text.
                this.innerXml = node.InnerXml != null ? node.InnerXml.Trim() : null;
            }

            /// <summary>
            /// Keyword's description.
            /// </summary>
            public override string GetDisplayName()
            {
                return this.innerXml;
            }

            /// <summary>
            /// Keyword heading.
            /// </summary>
            public override string GetDescription()
            {
                // The name is inserted twice after leading '@' characters are removed and
                // NormalizeName is applied; for example @foo is trimmed to foo before normalizing.
                return String.Format(
                    "<H2><b>{0}</b> : <b>K:</b>{0}</H2>",
                    BaseSymbol.NormalizeName(this.GetName().TrimStart(new char[] { '@' }))
                );
            }

            public override bool IsMetaSymbol()
            {
                return false;
            }

            public override void SetMetaSymbol(bool value)
            {
            }

            #region IExpansionSource

            /// <summary>
            /// XML keywords never carry an expansion.
            /// </summary>
            VsExpansion? IExpansionSource.GetExpansion() { return null; }

            #endregion
        }
    }

    /// <summary>
    /// Symbol of the library data root.
    /// </summary>
    [Serializable]
    internal sealed class LibraryDataRoot : GlobalCodeSymbol
    {
        /// <summary>
        /// Date and time of the lastest change of the xml documention source used for this library root initialization.
        /// </summary>
        internal readonly DateTime LastWriteTime;

        /// <summary>
        /// File name of the xml documention source used for this library.
        /// </summary>
        internal readonly string XmlDocFileName;

        /// <summary>
        /// Name of the library the symbols without a parent belong to.
        /// </summary>
        internal static readonly string DefaultLibraryName = LibraryLoader.LibraryNames[0];

        /// <summary>
        /// Passes no parsed code, no comment source, the name as file name, hash 0 and no watcher,
        /// so the root uses the base hash fallback and acts as a standalone file.
        /// </summary>
        public LibraryDataRoot(string name, string xmlDocFileName, System.DateTime lastWriteTimeOfXmlDoc)
            : base(null, null, name, 0, null)
        {
            LastWriteTime = lastWriteTimeOfXmlDoc;
            XmlDocFileName = xmlDocFileName;
        }

        /// <summary>
        /// Keywords of the group. Lazily initialized.
        /// </summary>
        private List<Keywords.KeywordSymbol> _keywords;
        /// <summary>
        /// Keywords of the group. Lazily initialized.
        /// </summary>
        public List<Keywords.KeywordSymbol> GetKeywords() { return _keywords ?? (_keywords = new List<Keywords.KeywordSymbol>()); }
        /// <summary>
        /// True if group has some keywords.
        /// </summary>
        public bool HasKeywords() { return _keywords != null && _keywords.Count > 0; }

        /// <summary>
        /// Keywords are appended after all categories handled by the base class.
        /// </summary>
        public override IEnumerable<BaseSymbol> FilterSymbols(BaseSymbol.SymbolTypes types, IEnumerable<BaseSymbol> enumerable = null, bool visitedGlobalCodemember = false)
        {
            enumerable = base.FilterSymbols(types, enumerable, visitedGlobalCodemember);

            if (SymbolFlags.HasKeyword(types) && HasKeywords())
                enumerable = EnumerableExtensions.Concat<BaseSymbol>(enumerable, GetKeywords());

            return enumerable;
        }

        public override IEnumerable<BaseSymbol> LookupMembers(DebugTreeTracer context, BaseSymbol.SymbolTypes types)
        {
            // Skips the built-ins, the tracer cache and the location constants, and filters from a
            // null start with the flag false, so every variable is returned, same-file-only ones
            // included.
            return FilterSymbols(types, null, false);
        }
    }
}
