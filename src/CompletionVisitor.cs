/*
 * Resolves which symbols a PHP syntax element can refer to, for editor completion and lookup, by
 * walking the element with a tree visitor that collects candidate symbols. FindSymbols packs its
 * arguments into a request and builds a cache key from the scope, the access mode, the element's
 * shape and the naming context. On a cache miss the program runs the request's Evaluate, which
 * creates a fresh CompletionVisitor and visits the element. The supported visit methods add what
 * they find to the visitor's current symbol sequence through AddSymbols. Names are matched by
 * FilterSymbols and MatchesSymbol, either exactly or by substring, and against each
 * namespace-resolved candidate name when a naming context applies. Class-name and constant lookups
 * are cached in the program under their own keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using static PHP.VisualStudio.PhalangerLanguageService.PhpLanguage;

internal sealed partial class CompletionVisitor : TreeVisitor
{
    /// <summary>
    /// Program providing the cache of evaluated symbols.
    /// </summary>
    private readonly DebugTreeTracer program;

    /// <summary>
    /// Current symbol.
    /// </summary>
    private readonly BaseSymbol scope;

    /// <summary>
    /// Whether the lookup is restricted by the context of the element.
    /// </summary>
    private readonly bool checkAccess;

    /// <summary>
    /// Naming context to resolve type names during analysis.
    /// Can be <B>null</B>.
    /// </summary>
    protected NamingContext namingContext;

    /// <summary>
    /// Store currently evaluated symbols.
    /// </summary>
    private IEnumerable<BaseSymbol> currentSymbols;

    /// <summary>
    /// Reusable enumerator of name candidates.
    /// </summary>
    private static readonly NameCandidateEnumerator sharedNameEnumerator = new NameCandidateEnumerator();

    /// <summary>
    /// Visitors are created by FindSymbolsRequest.Evaluate, one per cache miss, so the symbols a
    /// visitor collects belong to a single request.
    /// </summary>
    private CompletionVisitor(
        DebugTreeTracer program,
        BaseSymbol scope,
        bool checkAccess,
        NamingContext namingContext)
    {
        this.program = program;
        this.scope = scope;
        // When checkAccess is false, every element counts as a global item in ResolveVariableUse
        // and the static visits, so names are matched exactly. The naming context below is kept
        // only if it has a current namespace or at least one alias. Otherwise it is stored as
        // null, because later steps treat a non-null context as the cue to resolve namespace
        // candidates.
        this.checkAccess = checkAccess;

        // Initialize 
        this.namingContext =
            namingContext != null && (namingContext.CurrentNamespace.HasValue || namingContext.Aliases != null && namingContext.Aliases.Count > 0)
                ? namingContext
                : null;
    }

    /// <summary>
    /// Gets symbols that evaluate search of an element in a scope.
    /// </summary>
    public static IEnumerable<BaseSymbol> FindSymbols(DebugTreeTracer program, LangElement element,
        BaseSymbol scope, bool isStaticAccess, NamingContext naming)
    {
        // The arguments go into a request object so that its Evaluate method can be handed to the
        // cache as the compute delegate.
        var request = new FindSymbolsRequest();
        request.Program = program;
        request.Element = element;
        request.Scope = scope;
        request.IsStaticAccess = isStaticAccess;
        // A null element returns the shared empty set before any key is built or any cache entry
        // is touched.
        request.Naming = naming;

        // Nothing to do without an element.
        if (request.Element == null)
            return BaseSymbol.EmptySymbols;

        // Evaluate scope key.
        string key = StringTable.Get(1632541893) + DescribeSymbolKey(request.Scope) + (request.IsStaticAccess ? "_lower:" : "_upper:") + DescribeElementKey(request.Element)
            + (request.Naming != null ? "_" + request.Naming.GetHashCode().ToString("X") : null);

        // Results are cached in the program under a key built from the scope, the static-access
        // flag, the element and the naming context, since one name resolves differently in another
        // namespace. Two requests that produce the same key share one computed result.
        return request.Program.GetOrCompute(key, request.Evaluate);
    }

    /// <summary>
    /// Describes a scope for the cache key as a hexadecimal hash of some object, so scopes that map
    /// to one object share cached results.
    /// </summary>
    static string DescribeSymbolKey(BaseSymbol symbol)
    {
        // For global code symbol, take its language owner as the hash source when available
        GlobalCodeSymbol global = symbol as GlobalCodeSymbol;
        // A global code symbol whose tracking is not limited to its own file is keyed by its
        // project watcher, falling back to the symbol itself, plus the suffix '_global'. For
        // example, a watcher hashing to 255 gives 'FF_global'. Every other symbol is keyed by its
        // own hash.
        if (global != null && !global.IsSameFileOnlyTracked())
        {
            ProjectWatcher watcher = global.GetProjectWatcher();
            object owner = watcher;
            if (watcher == null)
                owner = symbol;
            var hash = owner.GetHashCode();
            return hash.ToString("X") + "_global";
        }

        return symbol.GetHashCode().ToString("X");
    }

    /// <summary>
    /// Describes an element by its shape for the common node kinds, so equal-looking uses share a
    /// cache entry. A variable is its owner's description plus its name; an item use appends the
    /// array's description and '_item'; a direct call appends its qualified name and '_('. For
    /// $a-&gt;b(), the owner $a gives 'a' (its own owner is null, which concatenates as nothing),
    /// so the call gives 'ab_('.
    /// </summary>
    static string DescribeElementKey(LangElement element)
    {
        if (element == null)
            return null;

        // The checks compare exact types rather than using 'is', so subclasses of these node kinds
        // fall through to the fallback below.
        if (element.GetType() == typeof(DirectVarUse))
        {
            var directVarUse = (DirectVarUse)element;
            return DescribeElementKey(directVarUse.IsMemberOf) + directVarUse.VarName.Value;
        }

        if (element.GetType() == typeof(ItemUse))
        {
            var itemUse = (ItemUse)element;
            return DescribeElementKey(itemUse.IsMemberOf) + DescribeElementKey(itemUse.Array) + "_item";
        }

        if (element.GetType() == typeof(DirectFcnCall))
        {
            var direct = (DirectFcnCall)element;
            return DescribeElementKey(direct.IsMemberOf) + direct.QualifiedName.ToString() + "_(";
        }

        // Any other element uses its text plus its own hash, which ties the cache entry to that
        // particular instance.
        return element.ToString() + element.GetHashCode().ToString("X");
    }

    /// <summary>
    /// Returns null until the first AddSymbols call that adds something;
    /// FindSymbolsRequest.Evaluate turns that null into the shared empty set.
    /// </summary>
    protected IEnumerable<BaseSymbol> GetCurrentSymbols()
    {
        return currentSymbols;
    }
    private void SetCurrentSymbols(IEnumerable<BaseSymbol> value)
    {
        currentSymbols = value;
    }
    /// <summary>
    /// Null and the two shared empty instances (compared by reference) are ignored, so a visitor
    /// that finds nothing keeps currentSymbols null. Any other sequence is appended to what was
    /// collected so far through EnumerableExtensions.Concat.
    /// </summary>
    private void AddSymbols(IEnumerable<BaseSymbol> value)
    {
        if (value != null && !ReferenceEquals(value, BaseSymbol.EmptySymbols) && !ReferenceEquals(value, SymbolSet.Empty))
            SetCurrentSymbols(EnumerableExtensions.Concat(GetCurrentSymbols(), value));
    }
    /// <summary>
    /// A single symbol is wrapped in a one-element array so it goes through the same path as a
    /// sequence; null adds nothing.
    /// </summary>
    private void AddSymbol(BaseSymbol value)
    {
        if (value == null)
            return;
        AddSymbols(new BaseSymbol[] { value });
    }

    #region Specific symbols evaluators

    /// <summary>
    /// Tests one symbol against the filter criteria. The kind bits of types must overlap the
    /// symbol's kinds, and an empty kind mask accepts any kind. Unless ignoreStatic is set, the
    /// symbol must also carry the AccessStatic bit when that bit was requested. Case counts for
    /// symbols that keep their original case and is ignored otherwise. The naming context changes
    /// which strings are compared.
    /// </summary>
    private static bool MatchesSymbol(
        BaseSymbol symbol,
        bool exact,
        BaseSymbol.SymbolTypes types,
        QualifiedName qn,
        NamingContext naming,
        bool ignoreStatic)
    {
        // The AccessStatic bit is split off from the kind bits. For example, types =
        // FunctionOrMethod | AccessStatic leaves declaredAccessType = AccessStatic and types =
        // FunctionOrMethod, so a method without AccessStatic fails the second test unless
        // ignoreStatic is set. When AccessStatic was not requested, declaredAccessType is zero and
        // the static test always passes.
        BaseSymbol.SymbolTypes declaredAccessType = types & BaseSymbol.SymbolTypes.AccessStatic;
        types &= ~BaseSymbol.SymbolTypes.AccessStatic;

        if (types != 0 && (symbol.GetSymbolTypes() & types) == 0)
            return false;
        if (!ignoreStatic && (symbol.GetSymbolTypes() & declaredAccessType) != declaredAccessType)
            return false;

        var compare = symbol.HasOriginalCase() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        // Without a naming context, or when the searched name is fully qualified, only the
        // symbol's lower-case name is compared.
        if (naming == null || qn.IsFullyQualifiedName)
        {
            return NameMatches(symbol.GetLowerName(), exact, qn, compare);
        }

        // Resolve every name candidate from naming context
        using (NameCandidateEnumerator names = sharedNameEnumerator.Begin(symbol, naming))
        {
            // Begin resets the one shared enumerator for this symbol and context. The using block
            // disposes its inner enumerator when the loop exits, including through the early
            // return on the first matching candidate.
            while (names.MoveNext())
            {
                if (NameMatches(names.Current, exact, qn, compare))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An exact match compares against the whole text of qn, namespaces included; a partial match
    /// is a containment test.
    /// </summary>
    private static bool NameMatches(string name, bool exact, QualifiedName qn, StringComparison comparison)
    {
        if (exact)
            return name.Equals(qn.ToString(), comparison);

        return NameContainsName(name, qn, comparison);
    }

    /// <summary>
    /// Substring matching for completion. A name without a backslash matches only an unqualified qn
    /// whose simple name occurs anywhere in it, so 'strtolower' matches 'lower'. A namespaced name
    /// must begin with qn's namespaces, as judged by EditorHelpers.MatchNamespacePrefix, which also
    /// reports the offset after them. It must then contain qn's simple name at or after that
    /// offset.
    /// </summary>
    private static bool NameContainsName(string name, QualifiedName qn, StringComparison comparison)
    {
        if (name.IndexOf('\\') == -1)
        {
            // A qualified qn cannot match a name that has no namespace part.
            if (qn.Namespaces.Length == 0)
                return name.IndexOf(qn.Name.Value, comparison) != -1;

            return false;
        }

        int offset;
        // An offset at or past the end means nothing follows the namespaces, so there is no simple
        // name to search in.
        if (!EditorHelpers.MatchNamespacePrefix(name, qn.Namespaces, out offset) || offset >= name.Length)
            return false;

        // A further backslash after the prefix means the name sits in a deeper namespace than qn
        // names, so it is not offered.
        if (name.IndexOf('\\', offset) != -1)
            return false;

        return name.IndexOf(qn.Name.Value, offset, comparison) != -1;
    }

    /// <summary>
    /// Stores the criteria in a FilterRequest so that its Matches method can serve as the Where
    /// predicate. Because LINQ Where is deferred, symbols are tested only when the result is
    /// enumerated.
    /// </summary>
    public static IEnumerable<BaseSymbol> FilterSymbols(
        DebugTreeTracer program,
        IEnumerable<BaseSymbol> symbols,
        bool exact,
        BaseSymbol.SymbolTypes types,
        QualifiedName qn,
        NamingContext naming,
        bool ignoreStatic)
    {
        var request = new FilterRequest();
        request.Exact = exact;
        request.Types = types;
        request.Name = qn;
        request.Naming = naming;
        request.IgnoreStatic = ignoreStatic;

        // With any kind allowed, partial matching and a simple name, an empty name text returns
        // the input unfiltered instead of testing each symbol.
        if (request.Types == BaseSymbol.SymbolTypes.Any && !request.Exact && request.Name.IsSimpleName)
        {
            // Only the start of a name.
            if (string.IsNullOrEmpty(request.Name.Name.Value))
                return symbols;
        }

        return symbols.Where(request.Matches);
    }

    /// <summary>
    /// Masks the requested kinds down to Locals and asks the nearest ancestor-or-self that
    /// implements IClassLookup for matching symbols. The scope chain is expected to contain such a
    /// symbol, since the result of FindAncestorOrSelf is used without a null check.
    /// </summary>
    internal static IEnumerable<BaseSymbol> GetLocalSymbols(DebugTreeTracer program, BaseSymbol scope, BaseSymbol.SymbolTypes types)
    {
        types &= BaseSymbol.SymbolTypes.Locals;
        return FindAncestorOrSelf<IClassLookup>(scope).FindSymbols(program, types);
    }

    /// <summary>
    /// Gets items that evaluate search of class items.
    /// </summary>
    /// <param name="program">The program caching the results.</param>
    /// <param name="scope">Current item.</param>
    /// <param name="exact">Whether the name has to match exactly.</param>
    /// <param name="isMember">Whether the lookup resolves a class used for a member access; enables self, parent and static.</param>
    /// <param name="name">Name of the class.</param>
    /// <param name="naming">Name context of evaluation restricting namespace names and aliases.</param>
    /// <returns></returns>
    internal static IEnumerable<BaseSymbol> ResolveClassMembers(DebugTreeTracer program, BaseSymbol scope,
        bool exact, bool isMember, QualifiedName name, NamingContext naming)
    {
        // The arguments go into a request so that its Evaluate can be the cache's compute
        // delegate; Scope is replaced below before that happens.
        var request = new ClassMemberRequest();
        request.Program = program;
        request.Scope = scope;
        request.IsMember = isMember;
        request.Name = name;
        request.Naming = naming;

        // If match self, parent, or static
        if (request.IsMember && request.Name.IsSimpleName)
        {
            // : parent (class;interface), self (class;interface), static (class)
            if (request.Name.IsSelfClassName || request.Name.IsParentClassName || request.Name.IsStaticClassName)
            {
                // Find current ClassSymbol scope.
                var owner = FindAncestorOrSelf<ClassSymbol>(request.Scope);
                // Inside a class, self and static both map to the class's self keyword symbol, and
                // parent maps to its parent keyword symbol. These results are returned directly,
                // without using the cache.
                if (owner != null)
                {
                    // Return self class.
                    if (request.Name.IsSelfClassName || request.Name.IsStaticClassName)
                        return new BaseSymbol[] { owner.GetSelfKeyword() };

                    // Return parent class.
                    if (request.Name.IsParentClassName)
                        return new BaseSymbol[] { owner.GetParentKeyword() };
                }

                // This is reached only outside any class, since inside one each of the three
                // keywords returns above.
                return BaseSymbol.EmptySymbols;
            }
        }

        // Only member lookups build a key. It uses the scope key (project watcher, global code
        // symbol or the symbol itself) instead of the scope, so lookups from any file under one
        // watcher share results, followed by the class name.
        string key = null;

        // Lookup container.
        request.Scope = request.Scope.GetGlobalCodeSymbol();
        // Class names are looked up from the scope's global code symbol, which
        // ClassMemberRequest.Evaluate relies on when it casts Scope. A scope without one yields no
        // classes.
        if (request.Scope == null)
            return BaseSymbol.EmptySymbols;

        // Evaluate key for caching of results.
        if (request.IsMember)
            key = "/*key*/ " + GetScopeKey(request.Scope).GetHashCode().ToString("X") + ":" + request.Name;

        return request.Program.GetOrCompute(key, request.Evaluate);
    }

    /// <summary>
    /// Walks the parent chain starting at the symbol itself and returns the first symbol that
    /// converts to T, or null when the chain ends without one.
    /// </summary>
    internal static T FindAncestorOrSelf<T>(BaseSymbol symbol)
        where T : class
    {
        for (T type = null; symbol != null; symbol = symbol.GetParent())
        {
            if ((type = symbol as T) != null)
                return type;
        }
        return null;
    }

    /// <summary>
    /// Chooses the object whose identity groups cached results: the project watcher of the global
    /// code symbol if there is one, otherwise that global code symbol, otherwise the symbol itself.
    /// Unlike DescribeSymbolKey, this does not check whether tracking is limited to one file.
    /// </summary>
    private static object GetScopeKey(BaseSymbol symbol)
    {
        var global = symbol.GetGlobalCodeSymbol();
        if (global != null)
        {
            var watcher = global.GetProjectWatcher();
            if (watcher != null)
                return watcher;
            return global;
        }

        return symbol;
    }

    #endregion

    #region Tree visitor

    /// <summary>
    /// Returns the nearest ClassSymbol at or above the visitor's scope, or null in code outside any
    /// class.
    /// </summary>
    private ClassSymbol GetEnclosingClass()
    {
        for (BaseSymbol sc = scope; sc != null; sc = sc.GetParent())
        {
            if (sc is ClassSymbol)
                return (ClassSymbol)sc;
        }
        return null;
    }

    /// <summary>
    /// Shared by the direct variable and direct call visits. SymbolInfo data attached to the node,
    /// when present, sets the kinds and whether matching is exact (StartsWithMatch), and
    /// isGlobalItem also serves as FilterSymbols' exact flag. Without data, a completion visitor
    /// (checkAccess true) gets isGlobalItem false and type Any, so any kind matches by substring.
    /// An exact-resolution visitor gets isGlobalItem true and defaultType, matched exactly.
    /// </summary>
    private void ResolveVariableUse(VarLikeConstructUse node, BaseSymbol.SymbolTypes defaultType, QualifiedName qn)
    {
        // Try to get the data.
        var data = ElementDataStore.GetData(node).Get<SymbolInfo>();

        // Return whether this element is involved in global item.
        bool isGlobalItem = (data != null && data.StartsWithMatch) || !checkAccess;

        // Set type.
        BaseSymbol.SymbolTypes type = data != null ? data.Type : (isGlobalItem ? defaultType : BaseSymbol.SymbolTypes.Any);

        // Without an owner, the name is searched among the locals of the nearest IClassLookup
        // scope. With an owner, as in $obj->name, the owner's members are searched instead.
        if (node.IsMemberOf == null)
        {
            AddSymbols(FilterSymbols(program, GetLocalSymbols(program, scope, type), isGlobalItem, type, qn, namingContext, false));

            // Additionaly search symbols of the namespace and its aliases.
            if (!isGlobalItem && namingContext != null && SymbolFlags.HasGlobalKind(type)
                && namingContext.Aliases != null && namingContext.Aliases.Count > 0)
            {
                // For partial matches of global kinds under a naming context that has aliases, the
                // alias keywords of the file's global code are also offered, filtered by the same
                // criteria.
                AddSymbols(FilterSymbols(program, EnumerateAliasKeywords(namingContext, scope.GetGlobalCodeSymbol()),
                    isGlobalItem, type, qn, namingContext, false));
                return;
            }
        }
        else
        {
            AddSymbols(ResolveQualifiedUse(node.IsMemberOf, qn, isGlobalItem, type));
        }
    }

    /// <summary>
    /// Filters the owner's members by name and kind, then drops repeated symbols, which can arrive
    /// when several roots resolve to the same member.
    /// </summary>
    private IEnumerable<BaseSymbol> ResolveQualifiedUse(VarLikeConstructUse node, QualifiedName qn, bool isGlobalItem, BaseSymbol.SymbolTypes type)
    {
        IEnumerable<BaseSymbol> result = FilterSymbols(program, ResolveMemberUse(node, type), isGlobalItem,
            type, qn, namingContext, false);

        return result.Distinct();
    }

    /// <summary>
    /// Resolves the owner expression to its possible symbols through FindSymbols, which caches the
    /// result, and collects the members of each ClassLookup among them. Groups reported as Deferred
    /// are not added directly; the best of them become the roots of another round. An auto-global
    /// owner yields nothing. The result keeps only members accessible from the visitor's scope.
    /// </summary>
    private IEnumerable<BaseSymbol> ResolveMemberUse(VarLikeConstructUse node, BaseSymbol.SymbolTypes types)
    {
        SymbolSet localResult = SymbolSet.Empty;

        // Evaluate and cache symbol for analysis scope.
        if (!VariableBindingVisitor.IsAutoGlobalVariable(node))
        {
            ClassLookup lookup;

            // One visited set is passed to every LookupMembers call, in every round of the loop
            // below.
            var visited = new HashSet<object>();

            // Make sure that the root is checked as the first
            IEnumerable<BaseSymbol> roots = FindSymbols(program, node, scope, false, namingContext);

            // Duplicates are not allowed in the first round; they are allowed once the loop
            // follows deferred groups.
            bool allowDuplicates = false;

            while (true)
            {
                SymbolSet deferred = SymbolSet.Empty;
                foreach (BaseSymbol elem in roots)
                {
                    if ((lookup = elem as ClassLookup) != null)
                    {
                        SymbolGroup group = lookup.LookupMembers(program, visited);

                        SymbolGroup.GroupKind kind = group.Kind;
                        if (kind != SymbolGroup.GroupKind.None)
                        {
                            if (kind == SymbolGroup.GroupKind.Deferred)
                                deferred = deferred.KeepBest(group);
                            else
                                localResult = localResult.Include(group, allowDuplicates);
                        }
                    }
                }

                // The loop stops when no deferred group remains, or when the deferred set is
                // smaller than what was already collected. For example, 3 collected members and 2
                // deferred ones end the loop. With 0 collected and 2 deferred, another round runs
                // with those 2 as roots.
                if (deferred.IsEmpty() || deferred.Count() < localResult.Count())
                {
                    break;
                }

                roots = deferred; allowDuplicates = true;
            }
        }

        return localResult.Where(IsAccessible);
    }

    /// <summary>
    /// A private member is accessible only from code inside the same class, or when its class is a
    /// trait. Non-private members, and private ones with no enclosing class, pass.
    /// </summary>
    private bool IsAccessible(BaseSymbol s)
    {
        if (s.GetKind() == ClassMemberInfo.Private)
        {
            var sc = FindAncestorOrSelf<ClassSymbol>(s.GetParent());
            if (sc != null)
            {
                var current = FindAncestorOrSelf<ClassSymbol>(scope);
                return ReferenceEquals(sc, current) || sc.IsTrait();
            }
        }

        return true;
    }

    /// <summary>
    /// The variable name is parsed into a qualified name and looked up among variables and fields.
    /// </summary>
    public override void VisitDirectVarUse(DirectVarUse node)
    {
        var qn = EditorHelpers.ParseQualifiedName(node.VarName.Value, false);
        ResolveVariableUse(node, BaseSymbol.SymbolTypes.VariableOrField, qn);
    }

    /// <summary>
    /// The call's already-parsed qualified name is looked up among functions and methods.
    /// </summary>
    public override void VisitDirectFcnCall(DirectFcnCall node)
    {
        ResolveVariableUse(node, BaseSymbol.SymbolTypes.FunctionOrMethod, node.QualifiedName);
    }

    /// <summary>
    /// The class name is resolved with the naming context up front, so ResolveClassMembers receives
    /// null naming. Fields are matched exactly only for global items. Without stored data, any kind
    /// marked static is accepted. The static requirement is waived for global items and for the
    /// self and parent keyword symbols.
    /// </summary>
    public override void VisitDirectStFldUse(DirectStFldUse node)
    {
        var data = ElementDataStore.GetData(node).Get<SymbolInfo>();

        // Return whether this element is involved in global item.
        bool isGlobalItem = (data != null && data.StartsWithMatch) || !checkAccess;

        // The class name is looked up as a member lookup with exact matching, so self, parent and
        // static become keyword symbols of the enclosing class, and every class of that name is
        // examined.
        QualifiedName qn = EditorHelpers.ResolveQualifiedName(node.TypeName.QualifiedName, namingContext, true);
        SymbolSet result = SymbolSet.Empty;
        foreach (var item in ResolveClassMembers(program, scope, true, true, qn, null))
        {
            IClassDescriptor sc = item as IClassDescriptor;
            if (sc != null)
            {
                bool isSelfOrParent = BaseSymbol.IsSelfOrParentKeyword(item);

                // : Looking for other fields. Resolve the class members first.
                var descriptor = sc.ResolveMembers(program);
                // Classes whose member resolution reports kind None contribute nothing.
                if (descriptor.Kind != SymbolGroup.GroupKind.None)
                {
                    // : Lookup for field to type.
                    IEnumerable<BaseSymbol> fields = FilterSymbols(
                        program, descriptor.Symbols,
                        isGlobalItem,
                        data != null ? data.Type : BaseSymbol.SymbolTypes.AccessStatic,
                        new QualifiedName(new Name(node.PropertyName.Value)),
                        null,
                        isGlobalItem || isSelfOrParent);

                    // The filtered fields of each matching class are combined through KeepBest,
                    // carrying that class's group kind and rank.
                    result = result.KeepBest(new SymbolGroup(fields, descriptor.Kind, descriptor.Rank));
                }
            }
        }

        // Get the results
        AddSymbols(result.Where(IsAccessible));
    }

    /// <summary>
    /// Follows the same flow as the static field visit, with three differences: methods must always
    /// be functions or methods marked static, the static requirement is waived only for global
    /// items, and the self and parent keywords get no waiver. For example, for A::foo in a
    /// completion visitor without data, isGlobalItem is false, so only static methods of A whose
    /// names contain 'foo' are offered.
    /// </summary>
    public override void VisitDirectStMtdCall(DirectStMtdCall node)
    {
        var data = ElementDataStore.GetData(node).Get<SymbolInfo>();

        // Return whether this element is involved in global item.
        bool isGlobalItem = (data != null && data.StartsWithMatch) || !checkAccess;

        QualifiedName qn = EditorHelpers.ResolveQualifiedName(node.ClassName.QualifiedName, namingContext, true);
        SymbolSet result = SymbolSet.Empty;
        foreach (var item in ResolveClassMembers(program, scope, true, true, qn, null))
        {
            IClassDescriptor sc = item as IClassDescriptor;
            if (sc != null)
            {
                // : Looking for other methods. Resolve the class members first.
                var descriptor = sc.ResolveMembers(program);
                if (descriptor.Kind != SymbolGroup.GroupKind.None)
                {
                    // : Lookup for method to call.
                    IEnumerable<BaseSymbol> mtds = FilterSymbols(
                        program, descriptor.Symbols,
                        isGlobalItem,
                        BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.AccessStatic,
                        new QualifiedName(node.MethodName),
                        null,
                        isGlobalItem);

                    result = result.KeepBest(new SymbolGroup(mtds, descriptor.Kind, descriptor.Rank));
                }
            }
        }

        AddSymbols(result.Where(IsAccessible));
    }

    /// <summary>
    /// For a class named directly, one ClassInstance carrying the constructor arguments is added.
    /// For a class held in a plain variable, the expressions remembered for that variable are
    /// turned into class names.
    /// </summary>
    public override void VisitNewEx(NewEx node)
    {
        var classNameRef = node.ClassNameRef as DirectTypeRef;
        if (classNameRef != null)
        {
            // Resolve class name ref with name context.
            var qname = classNameRef.ClassName;
            // Reserved class names are kept as written. Other names are resolved against the
            // naming context unless a context exists and the name is already fully qualified. The
            // ClassInstance then gets a null context because resolution is already done.
            if (namingContext == null || !qname.IsFullyQualifiedName)
            {
                if (!qname.IsReservedClassName)
                    qname = EditorHelpers.ResolveQualifiedName(qname, namingContext, true);
            }

            AddSymbol(new ClassInstance(scope, qname.ToString(), null, node.CallSignature.Parameters));
            return;
        }

        var idirect = node.ClassNameRef as IndirectTypeRef;
        if (idirect != null)
        {
            var irDirect = idirect.ClassNameVar as DirectVarUse;
            if (irDirect != null)
            {
                // The variable is looked up by an exact-resolution visitor without a naming
                // context. Only VariableSymbols that remember assigned expressions contribute.
                foreach (var sym in FindSymbols(program, irDirect, scope, false, null))
                {
                    var vs = sym as VariableSymbol;
                    if (vs != null)
                    {
                        if (vs.HasRememberedExpressions())
                        {
                            foreach (var item in vs.GetRememberedExpressions())
                            {
                                ResolveClassNameArguments(item.expression, node.CallSignature.Parameters);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns an expression assigned to a class-name variable into class instances. A string literal
    /// names the class, which is resolved with the naming context given to ClassInstance. Both
    /// branches of a conditional are followed. A concatenation is matched against the file's
    /// classes by its literal parts. Any other expression adds nothing.
    /// </summary>
    private void ResolveClassNameArguments(Expression exp, List<ActualParam> parameters)
    {
        var sl = exp as StringLiteral;
        if (sl != null)
        {
            AddSymbol(new ClassInstance(scope, (string)sl.Value, namingContext, parameters));
            return;
        }

        var ce = exp as ConditionalEx;
        if (ce != null)
        {
            ResolveClassNameArguments(ce.TrueExpr, parameters); ResolveClassNameArguments(ce.FalseExpr, parameters);
            return;
        }

        var ccex = exp as ConcatEx;
        if (ccex != null)
        {
            var exprs = ccex.Expressions;
            if (exprs.Count == 0)
                return;

            // Collects the non-empty literal parts in order and sums their lengths. It also notes
            // whether the first part is a non-empty literal, which anchors the match at the start
            // of the class name.
            var literals = new List<string>(exprs.Count);
            bool startsWithLiteral = false;
            int literalLength = 0;
            for (int i = 0; i < exprs.Count; i++)
            {
                if (exprs[i] is StringLiteral)
                {
                    string literal = ((StringLiteral)exprs[i]).Value as string;
                    if (!string.IsNullOrEmpty(literal))
                    {
                        literals.Add(literal);
                        literalLength += literal.Length;
                        if (i == 0)
                            startsWithLiteral = true;
                    }
                }
            }

            // Fewer than three literal characters in total offers nothing. For example, 'Ab' . $x
            // (2 characters) stops here, while 'Abc' . $x continues.
            if (literalLength < 3)
                return;

            // Find all classes which match such an occurence
            foreach (var sy in GetLocalSymbols(program, scope.GetGlobalCodeSymbol(), BaseSymbol.SymbolTypes.Type))
            {
                // Only symbols whose kinds are exactly Type and that are ClassSymbols are tested;
                // a symbol with a null name is skipped.
                if (sy.GetSymbolTypes() == BaseSymbol.SymbolTypes.Type && sy is ClassSymbol)
                {
                    int idx = 0;
                    bool matches = true;
                    string classname = sy.GetName();
                    if (classname != null)
                    {
                        // Each literal must appear in the class name after the end of the previous
                        // one, with case respected. If the concatenation starts with a literal,
                        // that first literal must sit at index 0. For example, 'User' . $kind .
                        // 'Controller' matches 'UserAdminController' ('User' at 0, then
                        // 'Controller' found from 4 at 9) but not 'AdminUserController'.
                        for (int j = 0; j < literals.Count; j++)
                        {
                            string required = literals[j];
                            idx = classname.IndexOf(required, idx);
                            if (idx < 0)
                            {
                                matches = false;
                                break;
                            }

                            if (j == 0)
                            {
                                if (startsWithLiteral && idx != 0)
                                {
                                    matches = false;
                                    break;
                                }
                            }

                            idx += required.Length;
                        }

                        if (matches)
                        {
                            AddSymbol(new ClassInstance((ClassSymbol)sy, parameters, scope));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks down nested item uses to the array root, counting one level per index. It resolves the
    /// root's symbols, then applies LookupArrayMembers once per level. For example, $a['x']['y']
    /// has depth 2: $a is resolved, then the elements stored in it, then the elements stored in
    /// those.
    /// </summary>
    public override void VisitItemUse(ItemUse node)
    {
        var outerArray = node.Array;

        // Go to the deepest of item uses
        var innerItem = node;
        var itemDepth = 1;
        while (outerArray is ItemUse)
        {
            ++itemDepth;
            innerItem = (ItemUse)outerArray;
            outerArray = innerItem.Array;
        }

        // Store the starting symbols
        IEnumerable<BaseSymbol> resolvedArrayVariables = null;

        if (node.IsMemberOf == null)
        {
            // For $GLOBALS['name'][...], the first index names a global variable. That variable is
            // resolved in the global code instead, and the name uses up one level of depth.
            if (VariableBindingVisitor.IsAutoGlobalVariable(outerArray))
            {
                // Variable of an auto-global array, i.e. $GLOBALS['name'][...]
                DirectVarUse nestedArray = VariableBindingVisitor.GetItemVariable(innerItem);
                if (nestedArray != null)
                {
                    VariableName varname = nestedArray.VarName;
                    // An empty variable name returns without adding any symbols.
                    if (string.IsNullOrEmpty(varname.Value))
                    {
                        // Ignore this totally senseless use
                        return;
                    }
                    --itemDepth;

                    // Resolve the variable in the global code
                    resolvedArrayVariables = FindSymbols(program, nestedArray, scope.GetGlobalCodeSymbol(), false, null);
                }
            }
            else
            {
                // Any other root is resolved in the current scope with the naming context.
                resolvedArrayVariables = FindSymbols(program, outerArray, scope, false, namingContext);
            }
        }
        else
        {
            // With an owner, only a direct variable or a direct call as the array is handled,
            // looked up exactly among the owner's members. Other forms leave the root unresolved,
            // so nothing is added.
            if (node.Array is DirectVarUse)
            {
                // Something like a::$g_whatever[..]
                resolvedArrayVariables = ResolveQualifiedUse(node.IsMemberOf, new QualifiedName(new Name(((DirectVarUse)node.Array).VarName.Value)), true, BaseSymbol.SymbolTypes.VariableOrField);
            }
            else if (node.Array is DirectFcnCall)
            {
                // Something like a::b()[] ?
                resolvedArrayVariables = ResolveQualifiedUse(node.IsMemberOf, ((DirectFcnCall)node.Array).QualifiedName, true,
                    BaseSymbol.SymbolTypes.FunctionOrMethod);
            }
        }

        // Iterate through array's return values. i.e. $anArray['bla']['asd'] = "bsdf" iterates once
        while (resolvedArrayVariables != null && itemDepth-- > 0)
        {
            // There may be several return values when usage statements are ambiguous
            SymbolSet resultSet = SymbolSet.Empty;
            // A fresh duplicate set is created for each level and shared by the lookups of all
            // symbols on that level.
            HashSet<BaseSymbol> duplicateSet = new HashSet<BaseSymbol>();
            foreach (var returnValue in resolvedArrayVariables)
            {
                // Use the item's logic to return array elements that have been stored
                ClassLookup itemVar = returnValue as ClassLookup;
                if (itemVar != null)
                {
                    resultSet = resultSet.KeepBest(itemVar.LookupArrayMembers(program, duplicateSet));
                }
            }
            // The distinct elements found on this level become the symbols that the next level
            // looks into.
            resolvedArrayVariables = resultSet != null ? resultSet.Distinct() : null;
        }

        AddSymbols(resolvedArrayVariables);
    }

    /// <summary>
    /// Empty overrides add no symbols for these node kinds and do not visit their children.
    /// </summary>
    public override void VisitAssignEx(AssignEx node)
    {
    }

    public override void VisitArrayEx(ArrayEx node)
    {
    }

    public override void VisitBinaryEx(BinaryEx node)
    {
    }

    public override void VisitConcatEx(ConcatEx node)
    {
    }

    public override void VisitBinaryStringLiteral(BinaryStringLiteral node)
    {
    }

    public override void VisitFunctionCall(FunctionCall node)
    {
    }

    public override void VisitIncDecEx(IncDecEx node)
    {
    }

    public override void VisitIncludingEx(IncludingEx node)
    {
    }

    public override void VisitIndirectVarUse(IndirectVarUse node)
    {
    }

    public override void VisitIssetEx(IssetEx node)
    {
    }

    public override void VisitListEx(ListEx node)
    {
    }

    public override void VisitEchoStmt(EchoStmt node)
    {
    }

    public override void VisitEvalEx(EvalEx node)
    {
    }

    public override void VisitIndirectFcnCall(IndirectFcnCall node)
    {
    }

    public override void VisitIndirectStFldUse(IndirectStFldUse node)
    {
    }

    public override void VisitIndirectStMtdCall(IndirectStMtdCall node)
    {
    }

    public override void VisitIndirectTypeRef(IndirectTypeRef node)
    {
    }

    public override void VisitLambdaFunctionExpr(LambdaFunctionExpr node)
    {
    }

    public override void VisitUnaryEx(UnaryEx node)
    {
    }

    /// <summary>
    /// Both branches are visited, so symbols from either possible result are collected.
    /// </summary>
    public override void VisitConditionalEx(ConditionalEx node)
    {
        VisitElement(node.TrueExpr);
        VisitElement(node.FalseExpr);
    }

    /// <summary>
    /// An assignment is resolved by its right-hand side only, so the assigned value's symbols stand
    /// for the expression.
    /// </summary>
    public override void VisitRefAssignEx(RefAssignEx node)
    {
        if (node.RValue != null)
            node.RValue.VisitMe(this);
    }

    public override void VisitValueAssignEx(ValueAssignEx node)
    {
        if (node.RValue != null)
            node.RValue.VisitMe(this);
    }

    /// <summary>
    /// Literals and type queries contribute no symbols.
    /// </summary>
    public override void VisitTypeOfEx(TypeOfEx node)
    {
    }

    public override void VisitStringLiteral(StringLiteral node)
    {
    }

    public override void VisitIntLiteral(IntLiteral node)
    {
    }

    public override void VisitBoolLiteral(BoolLiteral node)
    {
    }

    public override void VisitDoubleLiteral(DoubleLiteral node)
    {
    }

    public override void VisitLongIntLiteral(LongIntLiteral node)
    {
    }

    /// <summary>
    /// Skips true, false and null, and compares double-underscore names in lower case against a
    /// fixed set that is also skipped. Otherwise it looks up the constants visible from the file's
    /// global code, cached per scope key and constant name.
    /// </summary>
    public override void VisitGlobalConstUse(GlobalConstUse node)
    {
        var request = new GlobalConstRequest();
        request.Use = node;
        request.Visitor = this;

        // known, build-in constants:
        QualifiedName name = request.Use.Name;
        if (name.IsSimpleName)
        {
            string nm = request.Use.Name.Name.LowercaseValue;
            if (nm == "true" || nm == "false" || nm == "null") return;
            // The length and leading-underscore tests come first, so names without two leading
            // underscores skip the string comparisons.
            if (nm.Length > 2 && nm[0] == '_' && nm[1] == '_' && (nm == "__file__" || nm == "__line__" || nm == "__class__" || nm == "__method__" || nm == "__function__" || nm == "__namespace__" || nm == StringTable.Get(1632542080) || nm == StringTable.Get(1632542096))) return;
        }

        // get global code symbol
        request.Symbol = scope.GetGlobalCodeSymbol(); if (request.Symbol == null) return;

        // The key uses the scope key, so files under one watcher share results, and the constant's
        // full name keeps different constants apart.
        string key = "/*GlobalConstUse*/ " + GetScopeKey(request.Symbol).GetHashCode().ToString("X") + ":" + request.Use.Name.ToString();

        var ss = program.GetOrCompute(key, request.Evaluate);

        AddSymbols(ss);
    }

    /// <summary>
    /// Returns the current namespace's PHP name, or null when there is no naming context or no
    /// current namespace.
    /// </summary>
    protected string GetCurrentNamespaceName()
    {
        return namingContext != null && namingContext.CurrentNamespace.HasValue ? namingContext.CurrentNamespace.Value.NamespacePhpName : null;
    }

    /// <summary>
    /// Adds method items of the enclosing class matching the element.
    /// </summary>
    internal void CollectMethodItems(NamedElement element)
    {
        IEnumerable<FunctionSymbol2> results;
        var state = new MethodCollectionState();

        // Only a completion visitor collects method items; an exact-resolution visitor adds
        // nothing.
        if (!checkAccess) return;

        state.Name = element.Text;
        results = null;

        // Get current context.
        state.Class = GetEnclosingClass();

        // IsResolved selects the mode. When it is set, only the predefined entries are offered,
        // each with a null second argument. Otherwise, the class's enumerated methods are offered
        // after the predefined entries.
        bool member = element.IsResolved;

        // All members.
        if (state.Class != null)
        {
            var selection = new MethodSelection();
            selection.Context = state;
            // The class's own methods, keyed by name, let IsVisible leave out names the class
            // already declares.
            selection.MethodsByName = EnumerableExtensions.ToDictionaryBy<string, MethodSymbol>(state.Class.GetMethods(), GetMethodName);

            // EnumerateMethods is evaluated once into an array.
            var methods = state.Class.EnumerateMethods(program).ToArray();

            var predefinedMethods = new FunctionSymbol2[]
            {
                new FunctionSymbol2(StringTable.Get(1632542132), member ? null : StringTable.Get(1632541558), null),
                new FunctionSymbol2(StringTable.Get(1632542150), member ? null : StringTable.Get(1632541558), null),
                new FunctionSymbol2(StringTable.Get(1632542167), member ? null : StringTable.Get(1632541558), null),
                new FunctionSymbol2(StringTable.Get(1632542181), member ? null : StringTable.Get(1632541558), null),
                new FunctionSymbol2(StringTable.Get(1632542196), member ? null : StringTable.Get(1632541558), null),
                new FunctionSymbol2(StringTable.Get(1632542213), member ? null : StringTable.Get(1632542228), null),
                new FunctionSymbol2(StringTable.Get(1632542251), member ? null : StringTable.Get(1632542264), null),
                new FunctionSymbol2(StringTable.Get(1632542287), member ? null : StringTable.Get(1632542306), null),
                new FunctionSymbol2(StringTable.Get(1632542332), member ? null : StringTable.Get(1632542344), null),
                new FunctionSymbol2(StringTable.Get(1632542366), member ? null : StringTable.Get(1632542378), null),
                new FunctionSymbol2(StringTable.Get(1632542392), member ? null : StringTable.Get(1632542378), null),
                new FunctionSymbol2(StringTable.Get(1632542406), member ? null : StringTable.Get(1632542378), null),
                new FunctionSymbol2(StringTable.Get(1632542420), member ? null : StringTable.Get(1632541558), null),
            };

            IEnumerable<FunctionSymbol2> visible = predefinedMethods.Where(selection.IsVisible);

            if (member)
            {
                results = visible;
            }
            else
            {
                // In this mode, methods from EnumerateMethods are filtered by name and visibility
                // and wrapped as FunctionSymbol2 items.
                IEnumerable<FunctionSymbol2> methodItems = methods
                    .Where(state.MatchesName)
                    .Where(selection.IsVisible)
                    .Select(WrapMethod);

                results = Enumerable.Concat(visible, methodItems);
            }
        }
        else
        {
            // Outside any class, nothing is offered.
            results = new FunctionSymbol2[0];
        }

        if (results != null)
        {
            // The name filter runs over the combined results, including the predefined entries.
            // For example, typing 'get' keeps only entries whose source name starts with 'get', in
            // any case.
            results = results.Where(state.MatchesName);
            AddSymbols(results);
        }
    }
    private static string GetMethodName(MethodSymbol symbol)
    {
        return symbol.GetName();
    }
    private static FunctionSymbol2 WrapMethod(MethodSymbol symbol)
    {
        return new FunctionSymbol2(symbol);
    }

    #endregion

    private sealed partial class FindSymbolsRequest
    {
        public DebugTreeTracer Program;
        public LangElement Element;
        public BaseSymbol Scope;
        public bool IsStaticAccess;
        public NamingContext Naming;

        /// <summary>
        /// Visits the element with a visitor that checks access (matches names partly) when the
        /// request is a static access, i.e. a completion, and resolves names exactly otherwise.
        /// </summary>
        public IEnumerable<BaseSymbol> Evaluate()
        {
            var visitor = new CompletionVisitor(Program, Scope, IsStaticAccess, Naming);
            Element.VisitMe(visitor);
            // A visitor that added nothing still holds null, which becomes the shared empty set.
            return visitor.GetCurrentSymbols() ?? BaseSymbol.EmptySymbols;
        }
    }

    private sealed partial class GlobalConstRequest
    {
        public GlobalCodeSymbol Symbol;
        public CompletionVisitor Visitor;
        public GlobalConstUse Use;

        /// <summary>
        /// The constants the files of the symbol see, matched by the used name in the visitor's
        /// naming context; partly when the visitor checks access.
        /// </summary>
        public IEnumerable<BaseSymbol> Evaluate()
        {
            var constants = Symbol.LookupMembers(Visitor.program, BaseSymbol.SymbolTypes.Constant);
            // Constants match exactly when the visitor does not check access, and the static
            // requirement is ignored. ToArray runs the filter once, so the cache stores a fixed
            // array rather than a query that would run again on each enumeration.
            return FilterSymbols(Visitor.program, constants, !Visitor.checkAccess, BaseSymbol.SymbolTypes.Constant, Use.Name, Visitor.namingContext, true).ToArray();
        }
    }

    private sealed partial class MethodCollectionState
    {
        public string Name;
        public ClassSymbol Class;

        /// <summary>
        /// Methods are matched by the start of their name, ignoring case; no name matches all.
        /// </summary>
        public bool MatchesName(BaseSymbol symbol)
        {
            return string.IsNullOrEmpty(Name) || GetSourceName(symbol).StartsWith(Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A FunctionSymbol2 is named by its source name, and any other symbol by its name. Both
    /// MatchesName and IsVisible use this, so they compare the same text.
    /// </summary>
    private static string GetSourceName(BaseSymbol symbol)
    {
        var item = symbol as FunctionSymbol2;
        return item != null ? item.GetSourceName() : symbol.GetName();
    }

    private sealed partial class FilterRequest
    {
        public bool Exact;
        public BaseSymbol.SymbolTypes Types;
        public QualifiedName Name;
        public NamingContext Naming;
        public bool IgnoreStatic;

        /// <summary>
        /// Forwards the stored criteria to MatchesSymbol, which lets FilterSymbols pass an instance
        /// method as its Where predicate.
        /// </summary>
        public bool Matches(BaseSymbol symbol)
        {
            return MatchesSymbol(symbol, Exact, Types, Name, Naming, IgnoreStatic);
        }
    }

    private sealed partial class MethodSelection
    {
        public MethodCollectionState Context;
        public Dictionary<string, MethodSymbol> MethodsByName;

        /// <summary>
        /// A method is offered to be declared unless the class declares it already; private methods
        /// of other classes are not offered.
        /// </summary>
        public bool IsVisible(BaseSymbol symbol)
        {
            // The parent is compared by reference with the class being completed, and the declared
            // names are looked up in the dictionary built from that class's methods.
            if (symbol.GetParent() == Context.Class || MethodsByName.ContainsKey(GetSourceName(symbol)))
                return false;
            return symbol.GetParent() == null || symbol.GetKind() != ClassMemberInfo.Private;
        }
    }

    private sealed partial class ClassMemberRequest
    {
        public DebugTreeTracer Program;
        public BaseSymbol Scope;
        public bool IsMember;
        public QualifiedName Name;
        public NamingContext Naming;

        /// <summary>
        /// The types the files of the scope (a global code symbol here) see, matched by the exact
        /// name.
        /// </summary>
        public IEnumerable<BaseSymbol> Evaluate()
        {
            // The cast relies on ResolveClassMembers having replaced Scope with its global code
            // symbol before the cache call. Class names match exactly, and the static requirement
            // is ignored.
            var types = ((GlobalCodeSymbol)Scope).LookupMembers(Program, BaseSymbol.SymbolTypes.Type);
            return FilterSymbols(Program, types, true, BaseSymbol.SymbolTypes.Type, Name, Naming, true).ToArray();
        }
    }

    private sealed partial class NameCandidateEnumerator : IEnumerator<string>
    {
        /// <summary>
        /// Per-use state, set by Begin: the symbol whose names are produced, the naming context,
        /// the last yielded name and the inner enumerator over qualified names.
        /// </summary>
        private BaseSymbol startSymbol;
        private NamingContext namingContextOfEnumerator;
        private string current;
        private IEnumerator<string> enumerator;

        /// <summary>
        /// Must be called before each use. It clears the previous name and inner enumerator and
        /// returns the same instance, so one object serves every call to MatchesSymbol.
        /// </summary>
        public NameCandidateEnumerator Begin(BaseSymbol symbol, NamingContext naming)
        {
            startSymbol = symbol; namingContextOfEnumerator = naming;
            current = null; enumerator = null;
            return this;
        }

        public string Current
        {
            get { return current; }
        }

        /// <summary>
        /// Disposes and drops only the inner enumerator; the start symbol and context stay until
        /// the next Begin.
        /// </summary>
        public void Dispose()
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
                enumerator = null;
            }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// On the first call it decides whether namespace candidates are needed. If they are not,
        /// it yields the symbol's lower-case name. Otherwise, it creates an enumerator over
        /// EnumerateQualifiedNames for the symbol and context and yields names from it until it
        /// runs out.
        /// </summary>
        public bool MoveNext()
        {
            if (current == null && enumerator == null)
            {
                BaseSymbol symbol = startSymbol;
                // Candidates are resolved only when there is a naming context and the current
                // namespace is non-empty. The symbol must be a function, method, type, constant or
                // namespace whose parent exists and is not exactly a ClassSymbol. Functions,
                // methods and constants also need a backslash in their own lower-case name. For
                // example, a global function 'strlen' has no backslash, so only 'strlen' is
                // yielded.
                bool resolveCandidates =
                    namingContextOfEnumerator != null &&
                    (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace)) != 0 &&
                    symbol.GetParent() != null && symbol.GetParent().GetType() != typeof(ClassSymbol) &&
                    namingContextOfEnumerator.CurrentNamespace.HasValue &&
                    namingContextOfEnumerator.CurrentNamespace.Value.Namespaces.Length != 0 &&
                    ((symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Constant)) == 0 || symbol.GetLowerName().IndexOf('\\') != -1);

                if (!resolveCandidates)
                {
                    current = symbol.GetLowerName();
                    return true;
                }
            }
            if (enumerator == null)
                enumerator = EnumerateQualifiedNames(startSymbol, namingContextOfEnumerator).GetEnumerator();
            if (enumerator.MoveNext())
            {
                current = enumerator.Current;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the last name and the inner enumerator, so the next MoveNext starts again from
        /// the start symbol; the enumerator is dropped without being disposed.
        /// </summary>
        public void Reset()
        {
            current = null;
            enumerator = null;
        }
    }
}
