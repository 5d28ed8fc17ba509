using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// Root for symbols' hierarchy.
    /// </summary>
    [Serializable]
    internal class BaseSymbol
    {
        #region Symol types support

        [Flags]
        public enum SymbolTypes
        {
            Unknown = 0x0000,
            Variable = 0x0001,
            FunctionOrMethod = 0x0002,
            Type = 0x0004,
            Field = 0x0008,
            Keyword = 0x0010,
            Constant = 0x0020,
            Namespace = 0x0040,
            AccessStatic = 0x0080,
            TheSameFileOnly = 0x0200,
            IsMetaSymbol = 0x0400,
            VariableOrField = Variable | Field,
            Locals = Variable | FunctionOrMethod | Type | Keyword | Constant | Namespace,
            Any = Variable | FunctionOrMethod | Type | Field | Keyword | Constant | Namespace,
        }
        #endregion

        #region Constants

        /// <summary>
        /// Lower-cased name of constructors
        /// </summary>
        public const string ConstructorName = "__construct";

        /// <summary>
        /// Lower-cased name of destructors
        /// </summary>
        public const string DestructorName = "__destruct";

        /// <summary>
        /// Empty symbols array.
        /// </summary>
        public static readonly BaseSymbol[] EmptySymbols = new BaseSymbol[0];
        #endregion

        #region _TextSpan

        /// <summary>
        /// Portable type to store <see cref="TextSpan"/>, which is not serializable.
        /// </summary>
        [Serializable]
        protected struct _TextSpan
        {
            public int iEndIndex;
            public int iEndLine;
            public int iStartIndex;
            public int iStartLine;

            internal _TextSpan(TextSpan textSpan)
                : this()
            {
                this.iEndIndex = textSpan.iEndIndex;
                this.iEndLine = textSpan.iEndLine;
                this.iStartIndex = textSpan.iStartIndex;
                this.iStartLine = textSpan.iStartLine;
            }

            internal TextSpan ToTextSpan()
            {
                return new TextSpan()
                {
                    iEndIndex = this.iEndIndex,
                    iEndLine = this.iEndLine,
                    iStartIndex = this.iStartIndex,
                    iStartLine = this.iStartLine,
                };
            }
        }
        #endregion

        #region Properties and fields

        /// <summary>
        /// ISymbol definition position in text.
        /// </summary>
        private _TextSpan _span;

        /// <summary>
        /// ISymbol name. This name can differ from the lower name, because it's source representation.
        /// </summary>
        private string name;

        /// <summary>
        /// ISymbol name used for comparison.
        /// </summary>
        private string lowerName;

        private int tokenKind;

        /// <summary>
        /// Value is complex of flags
        /// </summary>
        private SymbolTypes flags;

        /// <summary>
        /// Value is pointer to parent of symbol.
        /// </summary>
        private BaseSymbol parent;
        #endregion

        #region Construction

        /// <summary>
        /// Symbol.
        /// </summary>
        internal BaseSymbol(string name, bool caseSensitive, TextSpan span, int tokenKind, SymbolTypes flags, BaseSymbol parent)
        {
            this.SetName(name);
            // The comparison name shares the source name's instance when case-sensitive, which is
            // what HasOriginalCase tests by reference.
            this.SetLowerName(caseSensitive ? this.GetName() : this.GetName().ToLowerInvariant());
            this.SetSpan(span);
            // GetKind later reads the token kind back as ClassMemberInfo flags.
            this.SetTokenKind(tokenKind);
            this.SetParent(parent);
            this.SetSymbolTypes(flags);
        }

        internal BaseSymbol CloneWith(string name, int tokenKind)
        {
            // A shallow copy, so the clone shares its parent and span with this symbol.
            var result = (BaseSymbol)this.MemberwiseClone();

            // A null or empty name keeps the copied names unchanged.
            if (!string.IsNullOrEmpty(name))
            {
                result.SetName(name);
                // Keeps the case rule of the source symbol: a case-sensitive symbol reuses the
                // same string instance so HasOriginalCase stays true on the clone.
                result.SetLowerName(this.HasOriginalCase() ? name : name.ToLowerInvariant());
            }

            // Zero means "keep the copied token kind", so zero can never be set as a new value
            // here.
            if (tokenKind != 0)
            {
                result.SetTokenKind(tokenKind);
            }

            return result;
        }

        /// <summary>
        /// Gets the symbol's name.
        /// </summary>
        /// <remarks>
        /// This is exact symbol name, not including any scope.
        /// The name is stored exactly as in source code, because it may be displayed to user in IntelliSense,
        /// but may vary in case when comparing to other symbols.
        /// </remarks>
        public string GetName() { return this.name; }
        private void SetName(string value) { this.name = value; }

        /// <summary>
        /// Gets the symbol's name used for comparison.
        /// </summary>
        /// <remarks>
        /// The name is lower cased unless the symbol was created as case sensitive.
        /// </remarks>
        public string GetLowerName() { return this.lowerName; }
        private void SetLowerName(string value) { this.lowerName = value; }

        /// <summary>
        /// Gets value indicating that <see cref="GetName"/> is equivalent to <see cref="GetLowerName"/>.
        /// </summary>
        /// <returns>True if both names are the same instance.</returns>
        public bool HasOriginalCase() { return (object)this.GetName() == (object)this.GetLowerName(); }

        /// <summary>
        /// Span of the symbol.
        /// </summary>
        public TextSpan GetSpan() { return this._span.ToTextSpan(); }
        public void SetSpan(TextSpan value) { this._span = new _TextSpan(value); }
        public TextSpan GetGlobalSpan()
        {
            var g = GetGlobalCodeSymbol();
            if (g == null) return GetSpan();
            // Spans are relative to the enclosing region; the global symbol maps them to
            // whole-file coordinates.
            return g.MapSpan(GetSpan());
        }
        public int GetTokenKind() { return this.tokenKind; }
        protected void SetTokenKind(int value) { this.tokenKind = value; }
        public ClassMemberInfo GetKind() { return AccessFlagUtils.ReduceToCategory((ClassMemberInfo)this.GetTokenKind()); }

        /// <summary>
        /// Value is complex of flags
        /// </summary>
        public SymbolTypes GetSymbolTypes() { return this.flags; }
        protected void SetSymbolTypes(SymbolTypes value) { this.flags = value; }

        public bool IsStatic()
        {
            // Static access is kept as a flag bit in the symbol types rather than in a field of
            // its own.
            return (this.GetSymbolTypes() & SymbolTypes.AccessStatic) != 0;
        }

        public void SetStatic(bool value)
        {
            if (value)
                this.SetSymbolTypes(this.GetSymbolTypes() | SymbolTypes.AccessStatic);
            else
                this.SetSymbolTypes(this.GetSymbolTypes() & ~SymbolTypes.AccessStatic);
        }

        public virtual bool IsMetaSymbol() { return SymbolFlags.HasMetaSymbol(this.GetSymbolTypes()); }
        public virtual void SetMetaSymbol(bool v)
        {
            if (v)
                this.SetSymbolTypes(this.GetSymbolTypes() | SymbolTypes.IsMetaSymbol);
            else
                this.SetSymbolTypes(this.GetSymbolTypes() & ~SymbolTypes.IsMetaSymbol);
        }
        public virtual bool GetMetaSymbol() { return IsMetaSymbol(); }
        public virtual bool IsInterface() { return false; }
        public virtual bool IsParameter() { return false; }
        public virtual bool IsWritable() { return true; }
        public virtual bool IsDeclaration { get { return true; } }
        public virtual bool IsDeclarationSymbol { get { return true; } }
        public bool IsPublic() { return this.GetKind() == ClassMemberInfo.Public; }

        public virtual bool IsVisible() { return true; }

        public virtual string GetDisplayName() { return null; }

        public virtual string GetTypeName() { return this.GetDisplayName(); }

        #region Descriptions

        /// <summary>
        /// The text of the quick info: the tool tip when the symbol has one.
        /// </summary>
        public virtual string GetDescription() { return this.HasToolTip() ? this.GetToolTip() : null; }

        public virtual bool HasToolTip() { return this.DocMemberIsNotFmt() || this.GetDocumentationString() != null; }

        /// <summary>
        /// Symbols with unformatted documentation (functions) show their formatted help: the
        /// signature followed by the summary.
        /// </summary>
        public virtual string GetToolTip() { return this.DocMemberIsNotFmt() ? this.GetFormattedHelp() : this.GetDocumentationString(); }

        public virtual bool DocMemberIsNotFmt() { return false; }

        public virtual string GetFormattedHelp() { return this.GetDocumentationString(); }

        public virtual string GetDocumentationString() { return this.GetDisplayName(); }

        /// <summary>
        /// The description shown in a completion list.
        /// </summary>
        internal string GetListingDescription(NamingContext naming)
        {
            string description = this.GetDescription();
            // Names in the current namespace are shown relative to it.
            if (description == null || naming == null || !naming.CurrentNamespace.HasValue) return description;
            return description.Replace(naming.CurrentNamespace.Value.NamespacePhpName + "\\", string.Empty);
        }

        public bool HasSignature() { return !string.IsNullOrEmpty(this.GetDisplayName()); }

        /// <summary>
        /// Identifies the signature of the symbol among the overloads of one name; null when it has
        /// none.
        /// </summary>
        public virtual string GetSignatureKey() { return null; }

        /// <summary>
        /// The name the symbol is shown and looked up in help with; subclasses qualify it.
        /// </summary>
        public virtual string VariableString { get { return this.GetName(); } }

        public virtual string GetScopeName() { return this.GetParent() != null ? this.GetParent().GetName() : null; }

        public virtual string GetClassificationTypeName() { return null; }

        internal virtual string GetNavigationKindAttribute() { return null; }

        internal virtual string GetDocIdString() { return null; }

        internal virtual string GetClassForDoc() { return this.GetName(); }

        #endregion

        /// <summary>
        /// Parent symbol.
        /// </summary>
        public BaseSymbol GetParent() { return this.parent; }
        private void SetParent(BaseSymbol value) { this.parent = value; }

        #region Factorize

        internal virtual string GetCacheFilePath(out TextSpan replacement)
        {
            // The replacement starts as an empty span at the symbol's start, so a caller gets a
            // usable position even when null is returned.
            replacement = this.GetGlobalSpan();
            replacement.iEndIndex = replacement.iStartIndex;
            replacement.iEndLine = replacement.iStartLine;

            var global = this.GetGlobalCodeSymbol();
            var sourceFile = global != null ? global.GetFilePath() : null;
            // Symbols with no global parent, or no file behind it, have no cache file.
            if (string.IsNullOrEmpty(sourceFile)) return null;

            string sourceExtension = Path.GetExtension(sourceFile).ToLower();
            // Only region files are rendered into a generated listing; any other file, a PHP
            // source too, is returned as its own path.
            if (sourceExtension == ".phpregions")
            {
                string sourceText = ReadRegionContent();
                if (sourceText != null)
                {
                    // The path combines the temp folder, a hex hash of the source path and the
                    // region text, so each source region gets its own file; for example a hash of
                    // 1A2B gives a folder named virtual\1A2B. String.GetHashCode is not stable
                    // between runtimes, so the folder name can differ between runs.
                    string result = string.Format(@"{0}virtual\{1}\{2}-{3},{4}.cs",
                        EditorHelpers.TempPath, sourceFile.GetHashCode().ToString("X"),
                        Path.GetFileName(sourceFile), sourceText, "*");

                    FileInfo info = new FileInfo(result);
                    List<string> lines = new List<string>(16);


                    // CollectLines also sets the replacement span to where this symbol lands in
                    // the listing.
                    if (this.CollectLines(lines, 0, this, out replacement))
                    {
                        if (!info.Directory.Exists) info.Directory.Create();
                        if (info.Exists)
                        {
                            // An existing file is rewritten only when its lines differ, so its
                            // write time stays as it was while the content matches.
                            bool different = false;
                            StreamReader rsr = new StreamReader(info.OpenRead());
                            try
                            {
                                // compare text but ignore WritteTime
                                int i = 0;
                                string line;
                                while ((line = rsr.ReadLine()) != null)
                                {
                                    // Extra lines in the file, or any mismatch, count as a change.
                                    if (i >= lines.Count || lines[i++] != line)
                                    {
                                        different = true;
                                        break;
                                    }
                                }
                                // Fewer lines in the file than generated also counts as a change.
                                if (i < lines.Count) different = true;
                            }
                            finally
                            {
                                rsr.Dispose();
                            }

                            if (!different) return result;

                            // update output but ignore WritteTime
                            info.IsReadOnly = false;
                            info.Delete();
                        }

                        StreamWriter wt = new StreamWriter(info.OpenWrite());
                        try
                        {
                            foreach (var line in lines)
                                wt.WriteLine(line);
                        }
                        finally
                        {
                            wt.Dispose();
                        }
                        // Read-only so edits made in the listing are not taken as source changes.
                        info.IsReadOnly = true;

                        return result;
                    }
                }

                return null;
            }
            else
            {
                return sourceFile;
            }
        }

        internal virtual string ReadRegionContent()
        {
            return null;
        }

        internal virtual bool CollectLines(List<string> lines, int indentLevel, BaseSymbol reduced, out TextSpan replace)
        {
            replace = default(TextSpan);
            return false;
        }

        /// <summary>
        /// Four spaces per level; level 0 gives no indent.
        /// </summary>
        protected static string GetIndent(int level) { return level == 0 ? string.Empty : new string(' ', level * 4); }

        /// <summary>
        /// Opening and closing lines are written only when wrap is given and at least one child
        /// exists, so an empty child list adds nothing.
        /// </summary>
        protected static void WriteChildren(IEnumerable<BaseSymbol> enumerable, List<string> lines, ref TextSpan replace, int indent, BaseSymbol reduced, string wrap)
        {
            bool start = true;
            if (enumerable != null)
                foreach (var node in enumerable)
                {
                    if (start && wrap != null) lines.Add(string.Format("{0}{1}{2}", GetIndent(indent), ErrorMessages.ResourceText39(), wrap));
                    start = false;

                    TextSpan replacement;
                    node.CollectLines(lines, indent, reduced, out replacement);
                    // Only the span of the reduced symbol is kept; other children's spans are
                    // dropped.
                    if (object.ReferenceEquals(node, reduced)) replace = replacement;
                }
            if (!start && wrap != null) lines.Add(string.Format("{0}{1}", GetIndent(indent), ErrorMessages.ResourceText38()));
        }
        #endregion

        #region IDescriptionProvider members

        public virtual string GetShortDescription()
        {
            return null;
        }

        protected static string NormalizeName(string str)
        {
            if (str == null)
                return null;
            // Underscores and backslashes both map to '-', so "a_b" and "A\B" normalize the same
            // way.
            return str.Replace('_', '-').Replace('\\', '-').ToLowerInvariant();
        }
        #endregion

        /// <summary>
        /// Gets reference to global symbol. I.e. it gets top most parent symbol.
        /// </summary>
        public GlobalCodeSymbol GetGlobalCodeSymbol()
        {
            BaseSymbol global = this;
            // Walks to the top-most parent; it is only a GlobalCodeSymbol when the chain ends in
            // one, otherwise the result is null.
            while (global.GetParent() != null)
            {
                global = global.GetParent();
            }

            return global as GlobalCodeSymbol;
        }

        /// <summary>
        /// Gets path of the file containing the global symbol.
        /// </summary>
        public virtual string GetFilePath()
        {
            GlobalCodeSymbol global = this.GetGlobalCodeSymbol();

            return global == null ? null : global.GetFilePath();
        }

        public virtual void Visit(SymbolVisitor visitor)
        {
            throw new NotSupportedException();
        }
        #endregion

        internal bool IsDefined()
        {
            return true;
        }

        /// <summary>
        /// A member of a class or function, as opposed to a declaration of its file or namespace.
        /// </summary>
        internal bool IsNestedMember()
        {
            return parent != null && !(parent is GlobalCodeSymbol);
        }

        protected void Touch()
        {
        }


        protected static string QualifyName(NamespaceDecl container, Name name)
        {
            if (container != null && !string.IsNullOrEmpty(container.QualifiedName.NamespacePhpName))
                return container.QualifiedName.NamespacePhpName + '\\' + name.Value;
            return name.Value;
        }

        /// <summary>
        /// Exact type checks: subclasses of these two types do not count.
        /// </summary>
        internal static bool IsSelfOrParentKeyword(BaseSymbol symbol) { return symbol != null && (symbol.GetType() == typeof(InheritedMemberSymbol) || symbol.GetType() == typeof(ClassProxySymbol)); }

        /// <summary>
        /// Built-in PHP type names that never name a class; compared ignoring case.
        /// </summary>
        static HashSet<string> nonClassNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "array", "bool", "boolean", "callable", "int", "integer", "float", "real", "null", "resource", "scalar", "variant", "mixed", "string", "object" };

        protected static bool IsValidClassName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // A class name must begin with a letter, an underscore or a namespace backslash, which
            // rules out names such as "$this" or "1x".
            if (!char.IsLetter(name[0]) && name[0] != '_' && name[0] != '\\') return false;
            return !nonClassNames.Contains(name);
        }


        protected ClassLookup ResolveVariable(string typeName, bool createDummy)
        {
            int dims = 0;
            if (typeName != null)
            {
                // Array suffixes are stripped only from single types; a union such as "A|B[]"
                // keeps its text.
                if (typeName.IndexOf('|') == -1)
                {
                    int lastIndex = typeName.Length;
                    // Counts trailing "[]" pairs, for example "Foo[][]" gives dims 2 and typeName
                    // "Foo".
                    while ((lastIndex - 2 >= 0 && typeName[lastIndex - 1] == ']' && typeName[lastIndex - 2] == '['))
                    {
                        lastIndex -= 2;
                        dims++;
                    }
                    if (dims > 0)
                    {
                        typeName = typeName.Remove(lastIndex);
                    }
                }
            }
            else
            {
                typeName = string.Empty;
            }

            ClassLookup res;
            string lowerName = typeName.ToLowerInvariant();
            // Empty, "mixed" and "variant" give no class; a dummy variable is made only when asked
            // for.
            if (lowerName == string.Empty || lowerName == "mixed" || lowerName == "variant")
            {
                res = createDummy ? new VariableSymbol(string.Empty, Position.Invalid, this) : null;
            }
            else
            {
                if (!string.IsNullOrEmpty(typeName) && !IsValidClassName(typeName))
                    return DummyVariableSymbol.Singleton;
                // The naming context is taken at the symbol's start, so namespace aliases resolve
                // as seen from this position.
                res = new ClassInstance(this, typeName, this.GetGlobalCodeSymbol().GetNamingContextAt(this.GetSpan().iStartLine, this.GetSpan().iStartIndex));
            }

            // Each stripped "[]" adds one array-access layer around the element type; a null
            // result is wrapped too.
            while (dims-- > 0)
                res = new DummyArrayAccessVariable(res);

            return res;
        }
    }
}
