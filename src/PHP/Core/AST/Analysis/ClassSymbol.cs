using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.Core.Reflection;
using PHP.Core;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections;
using System.ComponentModel;

namespace PHP.Core.AST.Analysis
{
    [Serializable]
    internal partial class ClassSymbol : BaseSymbol, IClassMetadata, IClassLookup, IClassReference, IClassDescriptor
    {
        #region Fields

        /// <summary>
        /// Methods. The list containing declared methods.
        /// </summary>
        private List<MethodSymbol> _methodsList = null;

        /// <summary>
        /// List of fields that are containing within this class.
        /// Field can be a Field or constant symbol.
        /// </summary>
        private List<BaseSymbol> _fieldsList = null;

        /// <summary>
        /// Contains information about the body of this class symbol.
        /// </summary>
        private _TextSpan _bodyspan;

        private ClassSymbol baseClassResolved;

        /// <summary>
        /// List of implemented interfaces. Can be <c>null</c>.
        /// </summary>
        protected string[] implementsInterfaces = null;

        /// <summary>
        /// List of traits uses.
        /// </summary>
        private List<TraitsUse> traitUses = null;

        #endregion

        /// <summary>
        /// An empty array of <see cref="ClassSymbol"/> items.
        /// </summary>
        internal static readonly ClassSymbol[]/*!*/EmptyClassSymbols = new ClassSymbol[0];

        /// <summary>Summaries about structural elements extracted from the embedded documentation.</summary>
        internal string doc_summary;

        #region Properties

        /// <summary>
        /// Class is zero, so the kind is tested by masking with KindMask and comparing, never by
        /// HasFlag, which would be true for every value when testing Class.
        /// </summary>
        [Flags]
        protected enum TypeFlags : byte { Class = 0, Interface = 1, Trait = 2, KindMask = 3 };
        /// <summary>
        /// Set once in the constructors through GetTypeFlags; BuildHeader prints its lowercased
        /// enum name, e.g. "interface".
        /// </summary>
        protected TypeFlags typeFlags;

        /// <summary>
        /// Type class.
        /// </summary>
        public bool IsClass() { return (typeFlags & TypeFlags.KindMask) == TypeFlags.Class; }

        /// <summary>
        /// Check if type interface
        /// </summary>
        public bool IsInterface() { return ((typeFlags & TypeFlags.KindMask) == TypeFlags.Interface); }
        public bool IsTrait() { return (typeFlags & TypeFlags.KindMask) == TypeFlags.Trait; }

        #endregion

        #region emulated class constant __class__, self, parent, $this

        [EditorBrowsable(EditorBrowsableState.Never)]
        ConstantSymbol __class__const;

        /// <summary>
        /// Gets a constant symbol emulating __CLASS__ special class member.
        /// </summary>
        internal ConstantSymbol GetClassConstant() => __class__const ?? (__class__const = new ConstantSymbol("__CLASS__", null, this.GetName(), this));

        ClassProxySymbol selfKeyword = null;

        /// <summary>
        /// Gets a constant symbol emulating <c>self</c> keyword.
        /// </summary>
        internal ClassProxySymbol GetSelfKeyword() => selfKeyword ?? (selfKeyword = new ClassProxySymbol(this));

        InheritedMemberSymbol parentKeyword = null;

        /// <summary>
        /// Gets a constant symbol emulating <c>parent</c> keyword.
        /// </summary>
        internal InheritedMemberSymbol GetParentKeyword() => parentKeyword ?? (parentKeyword = new InheritedMemberSymbol(this));

        ClassInstanceSymbol/*!*/_thisSymbol;

        /// <summary>
        /// Returns symbol for VarName("this") variable.
        /// </summary>
        public ClassInstanceSymbol GetThisSymbol() => _thisSymbol ?? (_thisSymbol = new ClassInstanceSymbol(this));

        /// <summary>
        /// Gets the emulated members <c>__CLASS__</c>, <c>self</c> and, if the class has a base class, <c>parent</c>.
        /// </summary>
        public BaseSymbol[] GetPseudoMembers()
        {
            // Touch runs before the base class name is read, so the choice of pseudo members sees
            // the loaded state.
            Touch();

            // parent is offered only when a base class name exists. Being resolvable is not
            // required.
            if (GetBaseClassName() != null)
                return new BaseSymbol[] { GetClassConstant(), GetSelfKeyword(), GetParentKeyword() };
            return new BaseSymbol[] { GetClassConstant(), GetSelfKeyword() };
        }

        #endregion

        #region Extending features

        private string baseClassName = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs <see cref="ClassSymbol"/> from specified <see cref="PHP.Core.AST.TypeDecl"/> node.
        /// </summary>
        /// <param name="typeDecl">Node containing the type declaration.</param>
        /// <param name="parent">Parent element - root file symbol.</param>
        public ClassSymbol(TypeDecl/*!*/typeDecl, GlobalCodeSymbol/*!*/parent)
			: base(BaseSymbol.QualifyName(typeDecl.Namespace, typeDecl.Name), false, EditorHelpers.ToTextSpan(typeDecl.EntireDeclarationPosition), AccessFlagUtils.TypeOrder(typeDecl), SymbolTypes.Type, parent)
        {
			// The body span starts at the end of the heading, not at the declaration start, so it
			// covers only the class body.
			SetBodySpan(EditorHelpers.ToTextSpan(new PHP.Core.Parsers.Position(
				typeDecl.HeadingEndPosition.Line, typeDecl.HeadingEndPosition.Column, 0,
				typeDecl.EntireDeclarationPosition.LastLine, typeDecl.EntireDeclarationPosition.LastColumn, 0)));

            typeFlags = GetTypeFlags(typeDecl.Type.TypeDesc);
            // Stored as a qualified name string and resolved lazily through GetBaseClasses.
            SetBaseClassName(typeDecl.BaseClassName.HasValue ? typeDecl.BaseClassName.Value.QualifiedName.ToString() : null);
            // An empty implements list leaves the field null, so callers test only for null plus
            // Length.
            if (typeDecl.ImplementsList != null && typeDecl.ImplementsList.Count > 0)
                implementsInterfaces = typeDecl.ImplementsList.Select(p => p.QualifiedName.ToString()).ToArray();

            // Members are collected before the PHPDoc members, so @property and @method entries
            // are appended after the declared ones.
            ClassMemberCollector.Collect(this, typeDecl);
            AddPhpDocMembers(typeDecl.PHPDoc);
        }

        /// <summary>
        /// Creates a new class symbol based on a given type description.
        /// </summary>
        /// <param name="name">The symbol name.</param>
        /// <param name="t">The type description.</param>
        /// <param name="parent">The parent element.</param>
        private ClassSymbol(string/*!*/name, PHP.Core.Reflection.DTypeDesc/*!*/t, BaseSymbol parent)
			: base(name, false, EditorHelpers.InvalidSpan, AccessFlagUtils.TypeDescOrder(t), SymbolTypes.Type, parent)
        {
			// Library types have no source position, so both spans are invalid.
			SetBodySpan(EditorHelpers.ToTextSpan(PHP.Core.Parsers.Position.Invalid));

            typeFlags = GetTypeFlags(t);
            SetBaseClassName(t.Base != null ? t.Base.MakeFullName() : null);
        }

        /// <summary>
        /// Creates a class symbol with the given name and span.
        /// </summary>
        protected ClassSymbol(string/*!*/name, TextSpan span, BaseSymbol parent)
			: base(name, false, span, 0, SymbolTypes.Type, parent)
        {

        }

        #endregion

        #region BaseSymbol

        public override bool HasToolTip()
        {
            return true;
        }

        public SymbolGroup ResolveMembers(DebugTreeTracer tr)
        {
            // Gathers the members of the class with the trait members adapted by the trait uses.
            return new SymbolGroup(this.EnumerateTraitSymbols(tr, true), SymbolGroup.GroupKind.ClassMembers, 32);
        }

        /// <summary>
        /// Members of the class: its own fields and methods, those its traits append (adapted by the
        /// trait uses) and those inherited from its ancestors, each name and kind once, the nearest
        /// first. getAppendedAndTrait is handed on to the listings of the used traits.
        /// </summary>
        internal IEnumerable<BaseSymbol> EnumerateTraitSymbols(DebugTreeTracer tr, bool getAppendedAndTrait)
        {
            Touch();

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var members = new List<BaseSymbol>();
            var classes = new List<ClassSymbol> { this };
            classes.AddRange(ResolveBaseClasses(tr));
            foreach (var cls in classes)
            {
                AddNewMembers(members, seen, cls.GetFields());
                AddNewMembers(members, seen, cls.GetMethods());
                AddNewMembers(members, seen, cls.CollectTraitSymbols(tr, getAppendedAndTrait));
            }
            return members;
        }

        private static void AddNewMembers(List<BaseSymbol> members, HashSet<string> seen, IEnumerable<BaseSymbol> candidates)
        {
            foreach (var member in candidates)
                if (seen.Add((int)(member.GetSymbolTypes() & SymbolTypes.Any) + ":" + member.GetLowerName()))
                    members.Add(member);
        }

        internal IEnumerable<MethodSymbol> EnumerateMethods(DebugTreeTracer tr) => EnumerateTraitSymbols(tr, false).OfType<MethodSymbol>();

        internal IEnumerable<BaseSymbol> EnumerateFields(DebugTreeTracer tr) => EnumerateTraitSymbols(tr, false).Where(member => !(member is MethodSymbol));

        /// <summary>
        /// Inside the class body, outside its methods, the global kinds of the files and the pseudo
        /// members of the class are seen.
        /// </summary>
        public IEnumerable<BaseSymbol> FindSymbols(DebugTreeTracer tracer, SymbolTypes types)
        {
            var global = GetGlobalCodeSymbol();
            var symbols = global != null ? global.LookupMembers(tracer, types & (SymbolTypes.FunctionOrMethod | SymbolTypes.Type | SymbolTypes.Keyword | SymbolTypes.Constant | SymbolTypes.Namespace)) : null;
            return EnumerableExtensions.Concat(symbols, GetPseudoMembers());
        }

        private IEnumerable<BaseSymbol> CollectTraitSymbols(DebugTreeTracer tr, bool getAppendedAndTrait)
        {
        	// Returns the shared empty array when there are no uses, so callers must not modify
        	// the result.
        	if (!HasTraitUses()) return BaseSymbol.EmptySymbols;

        	var symbols = new List<BaseSymbol>();
        	var traitsUseList = this.traitUses;
        	for (int i = 0; i < traitsUseList.Count; i++)
        	{
        		var curTraitUse = traitsUseList[i];
        		var traitsList = curTraitUse.TraitsList;
        		var traitAdaptation = curTraitUse.TraitAdaptationList;
        		for (int j = 0; j < traitsList.Count; j++)
        		{
        			// A trait name can resolve to several symbols, and each of them contributes
        			// its members.
        			var traitSymbols = ResolveClassByQualifiedName(tr, traitsList[j]);
        			foreach (var traitSymbol in traitSymbols)
        			{
        				// This recursion has no cycle guard. Traits that use each other would keep
        				// recursing.
        				foreach (var traitMemberSymbol in traitSymbol.EnumerateTraitSymbols(tr, getAppendedAndTrait))
        				{
        					// A null result means a precedence rule hid the member, so it is
        					// skipped.
        					var append_symbol = ApplyTraitAdaptations(traitMemberSymbol, traitAdaptation);
        					if (append_symbol != null)
        					{
        						symbols.Add(append_symbol);
        					}
        				}
        			}
        		}
        	}

        	return symbols;
        }

        /// <summary>
        /// Check if this type has any number of the traits used.
        /// </summary>
        /// <returns>Returns <c>true</c> if there is trait used.</returns>
        public bool HasTraitUses() => traitUses != null && traitUses.Count != 0;

        /// <summary>
        /// Creates adaptation of a Symbol for the apliance in a trait.
        /// </summary>
        /// <param name="traitMemberSymbol">A symbol to by changed.</param>
        /// <param name="traitAdaptationList">The list of adaptations</param>
        /// <returns>The new symbol. Can be modified symbol or <c>null</c> if symbol is to be hidden.</returns>
        private static BaseSymbol ApplyTraitAdaptations(BaseSymbol traitMemberSymbol, List<TraitsUse.TraitAdaptation> traitAdaptationList)
        {
        	if (traitAdaptationList != null)
        	{
        		var precedenceRuleApplied = false;
        		for (int a = 0; a < traitAdaptationList.Count; a++)
        		{
        			var adaptation = traitAdaptationList[a];
        			// The member name and the trait qualifier are compared ignoring case, as PHP
        			// compares method names.
        			if (string.Equals(adaptation.TraitMemberName.Item2.Value, traitMemberSymbol.GetName(), StringComparison.OrdinalIgnoreCase))
        			{
        				// Adapt only a method in its actual context of the trait or in a qualified definition form
        				var inContextOfTrait = !adaptation.TraitMemberName.Item1.HasValue ||
        					string.Equals(((ClassSymbol)traitMemberSymbol.GetParent()).GetName(), adaptation.TraitMemberName.Item1.Value.ToString(), StringComparison.OrdinalIgnoreCase);

        				if (adaptation.GetType() == typeof(TraitsUse.TraitAdaptationAlias))
        				{ // Alias Rule
        					// The first matching alias wins and is returned at once, so later
        					// precedence rules for the same member are not applied.
        					if (inContextOfTrait)
        					{
        						var aliasAdaptation = (TraitsUse.TraitAdaptationAlias)adaptation;

        						var access = traitMemberSymbol.GetTokenKind();
        						if (aliasAdaptation.NewModifier != null)
        						{ // overwrite symbol with the specific modifier
        							// The new modifier is combined with the existing token kind,
        							// so a bare visibility change keeps the other flags.
        							access = AccessFlagUtils.WithAccessOrder((ClassMemberInfo)traitMemberSymbol.GetTokenKind(), aliasAdaptation.NewModifier.Value);
        						}
        						// Clones rather than mutates, because the original trait member is
        						// shared by every class that uses the trait.
        						return traitMemberSymbol.CloneWith(aliasAdaptation.NewName, access);
        					}
        				}
        				else if (adaptation.GetType() == typeof(TraitsUse.TraitAdaptationPrecedence))
        				{ // Precendece Rule
        					// A precedence rule naming another trait hides this member. The trait
        					// that rule names keeps it.
        					if (!inContextOfTrait)
        					{ // if applied from another class, hide the member so the other trait is preffered
        						precedenceRuleApplied = true;
        					}
        				}
        			}
        		}

        		// Hiding happens only after all adaptations are scanned, so an alias later in the
        		// list still takes priority.
        		if (precedenceRuleApplied) return null;
        	}
        	return traitMemberSymbol;
        }

        /// <summary>
        /// Gets the list of methods where it was declared.
        /// </summary>
        public IEnumerable<MethodSymbol> GetMethods()
        {
            Touch();

            // A shared empty array stands in for no methods; AddMethod creates the list on first
            // use.
            if (this._methodsList == null)
                return MethodSymbol.EmptyMethodSymbols;
            return this._methodsList;
        }

        /// <summary>
        /// Gets an element representing method within a class for specified name and flags.
        /// </summary>
        /// <param name="tr">Transaction context.</param>
        /// <param name="name">Name of the method.</param>
        /// <param name="searchBases">Should bases be included in search.</param>
        /// <param name="searchInterfacees">Should interfaces be included in search.</param>
        /// <returns>Condensed <see cref="MethodSymbol"/> or <c>null</c>.</returns>
        protected MethodSymbol FindMethod(DebugTreeTracer/*!*/tr, string/*!*/name, bool searchBases, bool searchInterfacees)
        {
            // Both arguments are required because the search recurses into bases and interfaces
            // with the same tracer and name.
            if (tr == null) throw new ArgumentNullException("tr");
            if (name == null) throw new ArgumentNullException("name");

            Touch();

            var methods = this._methodsList;
            if (methods != null)
            {
                // find method within loaded methods
                for (int i = 0; i < methods.Count; i++)
                    if (StringUtils.EqualsOrdinalIgnoreCase(name, methods[i].GetName()))
                        return methods[i]; // found
            }
            
            MethodSymbol method = null;
            if (searchBases)
            {
                // search through base classes
                foreach (var baseClass in this.ResolveBaseClasses(tr))
                {
                    // The ancestors come from the walk that stops at a class seen before, so each
                    // is searched without its own bases.
                    if ((method = baseClass.FindMethod(tr, name, false, searchInterfacees)) != null)
                        return method;
                }
            }
            if (searchInterfacees && this.implementsInterfaces != null)
            {
                // search through implemented interfaces
                foreach (var itypename in this.implementsInterfaces)
                    foreach (var cls in ResolveClassByName(tr, itypename))
                    {
                        // Interfaces are searched without bases, but they still search their own
                        // implemented interfaces.
                        if ((method = cls.FindMethod(tr, name, false, searchInterfacees)) != null)
                            return method;
                    }
            }

            return method; // null
        }
                
        #endregion

        #region Methods

        /// <summary>
        /// Adds MethodSymbol to collection.
        /// </summary>
        /// <param name="m">Method symbol.</param>
        internal void AddMethod(MethodSymbol m)
        {
            // Methods flagged by IsAliasReturn are never stored.
            if (m == null || m.IsAliasReturn()) return;

            if (_methodsList == null) _methodsList = new List<MethodSymbol>();
            _methodsList.Add(m);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Gets the list of field symbols.
        /// </summary>
        /// <returns>Never returns null reference</returns>
        /// <remarks>Do not store the returned value in a variable since you would like to reference actual content since it can be changed.</remarks>
        public IEnumerable<BaseSymbol>/*!!*/GetFields()
        {
            Touch();

            if (this._fieldsList == null)
                return BaseSymbol.EmptySymbols;
            return this._fieldsList;
        }

        /// <summary>
        /// Adds field symbols.
        /// </summary>
        /// <param name="m">The field symbol.</param>
        internal void AddField(BaseSymbol m)
        {
            if (m == null) return;

            if (this._fieldsList == null)
                this._fieldsList = new List<BaseSymbol>();
            
            this._fieldsList.Add(m);
        }

        #endregion

        #region Body Range Info

        /// <summary>
        /// Gets information about the text that is containned within two paraentasies forming this class body.
        /// </summary>
        public TextSpan BodySpan
        {
            // Computed from the stored span on each read.
            get { return _bodyspan.ToTextSpan(); }
        }

        /// <summary>
        /// Init range property to specific value easilly.
        /// </summary>
        /// <param name="span">Range that this class occupies.</param>
        public void SetBodySpan(TextSpan span)
        {
            _bodyspan = new _TextSpan(span);
        }

        #endregion

        /// <summary>
        /// Gets the name of the class that this symbol inherits from.
        /// </summary>
        /// <returns>Class name. Can be <c>null</c>.</returns>
        public string GetBaseClassName()
        {
            return baseClassName;
        }

        /// <summary>
        /// Set the name of the class that this class inherits from.
        /// This should be quilified name.
        /// </summary>
        /// <param name="value">Value to be set.</param>
        protected void SetBaseClassName(string value)
        {
            baseClassName = value;
        }

        /// <summary>
        /// Gets resolved base classes. Can be PHP and/or CLR class.
        /// </summary>
        internal IEnumerable<ClassSymbol> GetBaseClasses(DebugTreeTracer context)
        {
            // Library classes keep a pre-resolved base; source classes resolve by name on every
            // call and may yield several candidates.
            if (baseClassResolved == null)
                return ResolveClassByName(context, GetBaseClassName());
            else
                return new ClassSymbol[] { baseClassResolved };
        }

        /// <summary>
        /// Gets set of all classes that this class inherits from.
        /// </summary>
        /// <param name="context">Current transaction context.</param>
        /// <returns>Enumeration of class symbols. Items cannot be <B>null</B> reference.</returns>
        private IEnumerable<ClassSymbol> ResolveBaseClasses(DebugTreeTracer/*!*/context)
        {
            return CollectAncestors(context, null);
        }

        /// <summary>
        /// Recursivelly collects inherited class symbols.
        /// </summary>
        /// <param name="context">The transaction context.</param>
        /// <param name="cyclicInheritanceHashtable">A hashtable of names of visited classes.</param>
        /// <returns>A set of collected (inherited) class symbols.</returns>
        private IEnumerable<ClassSymbol> CollectAncestors(DebugTreeTracer/*!*/context, HashSet<string> cyclicInheritanceHashtable)
        {
            // A symbol without a parent cannot resolve names, so it has no ancestors.
            if (GetParent() == null || (this.GetBaseClassName() == null && this.implementsInterfaces == null))
                return EmptyClassSymbols;

            // Names are compared ignoring case, so "A" extending "a" is treated as a cycle.
            if (cyclicInheritanceHashtable == null)
                cyclicInheritanceHashtable = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // This class is added first, so a base that names it back stops the walk.
            cyclicInheritanceHashtable.Add(this.GetName());

            return EnumerateAncestors(context, cyclicInheritanceHashtable);
        }

        private IEnumerable<ClassSymbol> EnumerateAncestors(DebugTreeTracer/*!*/context, HashSet<string> cyclicInheritanceHashtable)
        {
            foreach (var cls in GetBaseClasses(context))
            {
                // Add returns false for a name already seen. That breaks cycles and skips
                // duplicate candidates.
                if (cyclicInheritanceHashtable.Add(cls.GetName()))
                {
                    yield return cls;

                    foreach (var result in cls.EnumerateAncestors(context, cyclicInheritanceHashtable))
                        yield return result;
                    // Only the first new candidate's chain is followed. Other same-named
                    // candidates are ignored.
                    yield break;
                }
            }
            yield break;
        }

        /// <summary>
        /// Gets class symbols for specified <paramref name="typename"/>.
        /// </summary>
        private IEnumerable<ClassSymbol>/*!!*/ResolveClassByName(DebugTreeTracer/*!*/context, string/*!*/typename)
        {
            // A null or empty name, or a symbol without a parent, resolves to the empty array
            // instead of throwing.
            if (string.IsNullOrEmpty(typename) || GetParent() == null)
                return EmptyClassSymbols;

            return ResolveClassByQualifiedName(context, EditorHelpers.ParseQualifiedName(typename, true));
        }

        /// <summary>
        /// Gets class symbols for specified <paramref name="typename"/>.
        /// </summary>
        private IEnumerable<ClassSymbol>/*!!*/ResolveClassByQualifiedName(DebugTreeTracer context, QualifiedName typename)
        {
            // Only ClassSymbol results are kept; other kinds of resolved members are dropped.
            return CompletionVisitor.ResolveClassMembers(context, GetParent(), true, true, typename, null).OfType<ClassSymbol>();
        }

        public bool ImplementsInterface(DebugTreeTracer context, string interfacename, bool searchBases)
        {
            // Only the directly listed names are checked, case-insensitively. Resolved interfaces
            // are not consulted.
            if (this.implementsInterfaces != null && ListUtils.IndexOf(this.implementsInterfaces, interfacename, StringComparer.OrdinalIgnoreCase) >= 0)
                return true;

            // search through base classes
            if (searchBases)
            {
                // The names listed by the ancestors count too.
                foreach (var ancestor in ResolveBaseClasses(context))
                    if (ancestor.ImplementsInterface(context, interfacename, false))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Gets list of traits used.
        /// </summary>
        /// <returns>The list of the trait uses.</returns>
        public List<TraitsUse>/*!*/GetTraitUses()
        {
            // Creating the list here means HasTraitUses must check Count as well as null.
            if (traitUses == null) traitUses = new List<TraitsUse>();
            return traitUses;
        }

        /// <summary>
        /// Extracts summaries and types for compile-time elements from a structured phpDocumentation comment (PHPDoc).
        /// </summary>
        /// <param name="phpDoc">The PHPDoc to be analyzed.</param>
        private void AddPhpDocMembers(PHPDocBlock phpDoc)
        {
            // With no PHPDoc, doc_summary stays null, and GetDisplayName and the tooltip then omit
            // the summary.
            if (phpDoc == null) return;
            doc_summary = phpDoc.Summary;

            foreach (var elem in phpDoc.Elements)
                if (elem.GetType() == typeof(PHPDocBlock.PropertyTag))
                {
                    var propertyTag = (PHPDocBlock.PropertyTag)elem;
                    string varName = ((PHPDocBlock.TypeVarDescTag)propertyTag).VariableName;
                    // Only property tags whose variable starts with '$' become fields. Unnamed
                    // tags are skipped.
                    if (!string.IsNullOrEmpty(varName) && varName[0] == '$')
                        AddField(new FieldSymbol(propertyTag, this));
                }
                else if (elem.GetType() == typeof(PHPDocBlock.MethodTag))
                {
                    var methodTag = (PHPDocBlock.MethodTag)elem;
                    if (!string.IsNullOrEmpty(methodTag.MethodName))
                        AddMethod(new MethodSymbol(methodTag, this));
                }
        }

        /// <summary>
        /// Converts PHP type description flags to the local ClassSymbol's type flags.
        /// </summary>
        /// <param name="type"></param>
        private TypeFlags GetTypeFlags(DTypeDesc type)
        {
            // A null description yields Class and leaves the token kind unchanged.
            var flags = TypeFlags.Class;
            if (type != null)
            {
                if (type.IsInterface)
                {
                    flags = TypeFlags.Interface;
                    // Changes the token kind as a side effect, overriding what the base
                    // constructor computed.
                    SetTokenKind(0x30);
                }
                else if (type.IsTrait)
                {
                    flags = TypeFlags.Trait;
                    SetTokenKind(0x72);
                }
            }
            return flags;
        }

		#region Static initializer and CLR resolver

		/// <summary>Characters that cannot occure in a valid CLR type name.</summary>
		static readonly char[]/*!*/ExcludedClrTypeNameChars = { '*', '\'', '@', '+', '[', ']' };

        const string PropertiesSummaryCaption = "<b>Properties</b><br/>";
		const string ConstantsSummaryCaption = "<b>Constants</b><br/>";
		const string MethodsSummaryCaption = "<b>Methods</b><br/>";
		
		internal static ClassSymbol FromLibraryType(
			string/*!*/clrName,
			PHP.Core.Reflection.DTypeDesc/*!*/clr,
			LibraryDataRoot/*!*/libRoot,
			Dictionary<string, ClassSymbol/*!*/>/*!*/clrTypesTable)
		{
			// A name containing characters from ExcludedClrTypeNameChars, or an empty one, makes
			// this return null, and nothing is registered in the table.
			if (string.IsNullOrEmpty(clrName) || clrName.IndexOfAny(ExcludedClrTypeNameChars) != -1) return null;

			// create entry
			var csymb = new ClassSymbol(clrName, clr, libRoot);

			// resolv base type
			if (clr.Base != null)
			{
				// The base is resolved through the loader, which shares the same table.
				if (clr.Base.RealType != null)
					csymb.baseClassResolved = LibraryLoader.GetClassSymbol(clr.Base.RealType, libRoot, clrTypesTable);
			}

			// register type to the table
			clrTypesTable[clrName] = csymb;

			#region CLR Fields

			// Only public and protected members are imported; private ones stay invisible to
			// completion.
			foreach (var fieldKeyValue in clr.Properties)
				if (fieldKeyValue.Value.IsPublic || fieldKeyValue.Value.IsProtected)
					csymb.AddField(new FieldSymbol(fieldKeyValue.Key.Value, fieldKeyValue.Value, true, csymb, clrTypesTable));

			#endregion

			#region CLR Methods

			foreach (var methodKeyValue in clr.Methods)
				if (methodKeyValue.Value.IsPublic || methodKeyValue.Value.IsProtected)
					csymb.AddMethod(new MethodSymbol(methodKeyValue.Key.Value, methodKeyValue.Value, csymb, clrTypesTable));

			#endregion

			#region CLR Constants

			foreach (var constKeyValue in clr.Constants)
				if (constKeyValue.Value.IsPublic || constKeyValue.Value.IsProtected)
					csymb.AddField(new ConstantSymbol(constKeyValue.Key.Value, null, constKeyValue.Value, false, csymb));

			#endregion

			#region CLR Constructor

			// Only ClrTypeDesc exposes a constructor. Other descriptions get no __construct entry.
			var clrClassDesc = clr as PHP.Core.Reflection.ClrTypeDesc;
			if (clrClassDesc != null)
			{
				var ctor = clrClassDesc.Constructor;
				// Constructor is dereferenced without a null check, so a ClrTypeDesc without one
				// throws here.
				if (ctor.IsPublic || ctor.IsProtected)
					csymb.AddMethod(new MethodSymbol(PHP.Core.Reflection.DObject.SpecialMethodNames.Construct.Value, ctor, csymb, clrTypesTable));
			}

			#endregion

			return csymb;
		}

		#endregion

		#region Summary property

		public override string GetDisplayName()
		{
			// The display name is the PHPDoc summary, not the class name, and may be null.
			return this.doc_summary;
		}

		#endregion

		public override string GetToolTip()
		{
			string text = this.BuildHeader();

			// The file path is appended only when present and not excluded by either of the two
			// checked suffixes.
			if (GetGlobalCodeSymbol() != null && !string.IsNullOrEmpty(GetGlobalCodeSymbol().GetFilePath()) &&
				!GetGlobalCodeSymbol().GetFilePath().EndsWith(StringTable.Get(1632538992)) &&
				!GetGlobalCodeSymbol().GetFilePath().EndsWith(StringTable.Get(1632539709)))
			{
				text = text + StringTable.Get(1632539956) + GetGlobalCodeSymbol().GetFilePath();
			}

			if (!string.IsNullOrEmpty(this.GetDisplayName()))
			{
				text = text + "\n\n" + this.GetDisplayName();
			}
			return text;
		}

		/// <summary>
        /// String representation of the element.
        /// </summary>
        /// <returns>Class name along with implements types and inherits type.</returns>
        internal string BuildHeader()
        {
            var result = new StringBuilder();
            result.Append($"{typeFlags.ToString().ToLowerInvariant()} {this.GetName()}");
            if (GetBaseClassName() != null) result.Append(" extends " + GetBaseClassName());
            if (implementsInterfaces != null && implementsInterfaces.Length > 0)
            {
                result.Append(StringTable.Get(1632539983));
                // Aggregate throws on an empty array, which the Length check above prevents.
                result.Append(implementsInterfaces.Aggregate((s1, s2) => s1 + ", " + s2));
            }

            return result.ToString();
        }

        public override void Visit(SymbolVisitor visitor)
        {
            Touch();
            visitor.Visit(this);
        }

		/// <summary>
		/// Backslashes in namespaced names become '-', so "A\B" gives "T:A-B".
		/// </summary>
		internal override string GetDocIdString() => "T:" + this.GetName().Replace('\\', '-');

		internal override bool CollectLines(List<string> destination, int phpDocSummaryLevel, BaseSymbol parent, out TextSpan contentSpan)
		{
			Touch();

			// Lines are appended to the caller's list; contentSpan below refers to indexes in that
			// list.
			destination.Add(StringTable.Get(1632540038));

			if (GetGlobalCodeSymbol() != null && GetGlobalCodeSymbol().GetFilePath() != null &&
				GetGlobalCodeSymbol().GetFilePath().EndsWith(StringTable.Get(1632538992), StringComparison.OrdinalIgnoreCase))
			{
				destination.Add(string.Format(StringTable.Get(1632540051), GetGlobalCodeSymbol().GetFilePath()));
				destination.Add(string.Empty);
			}

			string namespaceName = null;
			// Everything before the last backslash is the namespace, so "A\B\C" gives "A\B" and a
			// header name of "C".
			if (EnumerableExtensions.Contains(this.GetName(), '\\'))
				namespaceName = this.GetName().Substring(0, this.GetName().LastIndexOf('\\'));

			if (namespaceName != null)
			{
				destination.Add(string.Empty);
				destination.Add(StringTable.Get(1632540063) + namespaceName + StringTable.Get(1632540080));
				destination.Add(string.Empty);
			}

			if (!string.IsNullOrEmpty(doc_summary))
			{
				destination.Add(StringTable.Get(1632539238));

				var sr = new System.IO.StringReader(doc_summary);
				string line;
				while ((line = sr.ReadLine()) != null)
					destination.Add(string.Format(StringTable.Get(1632540088), line.Trim()));

				destination.Add(StringTable.Get(1632540100));
			}

			// Points at the index the header line is about to take, so the span marks the
			// declaration line.
			contentSpan = new TextSpan()
			{
				iStartLine = destination.Count,
				iEndLine = destination.Count,
				iStartIndex = 0,
				iEndIndex = 0
			};

			// A trait gets the same heading text as a class; only interfaces differ.
			string header = (IsInterface() ? StringTable.Get(1632540122) : StringTable.Get(1632540109)) +
				this.GetName().Substring(namespaceName != null ? namespaceName.Length + 1 : 0);
			if (GetBaseClassName() != null)
				header = header + " extends " + GetBaseClassName();
			if (implementsInterfaces != null && implementsInterfaces.Length > 0)
				header = header + StringTable.Get(1632539983) + implementsInterfaces.Aggregate((s1, s2) => s1 + StringTable.Get(1632540233) + s2);

			destination.Add(header);
			destination.Add(StringTable.Get(1632540139));

			// The computed indent is discarded.
			BaseSymbol.GetIndent(phpDocSummaryLevel + 1);

			if (_fieldsList != null && _fieldsList.Count != 0)
			{
				var constants = new List<ConstantSymbol>();
				var others = new List<BaseSymbol>();
				// Constants are split out so they are written in their own group ahead of the
				// properties.
				foreach (var field in _fieldsList)
				{
					if (field is ConstantSymbol)
						constants.Add((ConstantSymbol)field);
					else
						others.Add(field);
				}

				BaseSymbol.WriteChildren(constants, destination, ref contentSpan, phpDocSummaryLevel + 1, parent, ConstantsSummaryCaption);
				BaseSymbol.WriteChildren(others, destination, ref contentSpan, phpDocSummaryLevel + 1, parent, PropertiesSummaryCaption);
			}

			// _methodsList may be null here; WriteChildren receives it unchecked.
			BaseSymbol.WriteChildren(_methodsList, destination, ref contentSpan, phpDocSummaryLevel + 1, parent, MethodsSummaryCaption);

			destination.Add(StringTable.Get(1632540196));
			return true;
		}

		public virtual bool IsDynamic() => false;

		internal virtual BaseSymbol FindMagicMethod(DebugTreeTracer tr, List<ActualParam> reference, BaseSymbol parent)
		{
			var implementsArrayAccess = false;

			// Walks the base chain looking for an ArrayAccess implementation and an offsetGet
			// method. The two may come from different classes.
			var scope = this;
			// Stops the walk if a class name repeats, which guards against cyclic inheritance.
			var processed = new HashSet<string>(StringComparer.Ordinal);
			MethodSymbol offsetGet = null;

			do
			{
				if (!processed.Add(scope.GetName()))
					break;

				if (!implementsArrayAccess)
					implementsArrayAccess = scope.ImplementsInterface(tr, "ArrayAccess", false);

				if (offsetGet == null)
					offsetGet = scope.FindMethod(tr, "offsetGet", false, false);

				// The result is offsetGet's return variable, which gives the element type for
				// indexer access.
				if (implementsArrayAccess && offsetGet != null)
					return offsetGet.EnsureReturnVariable() as BaseSymbol;

				// use another base class
				scope = scope.GetBaseClasses(tr).FirstOrDefault();
			}
			while (scope != null);

			return null;
		}
    }
}
