/*
 * Exposes an array of BaseSymbol objects to Visual Studio as a flat object-browser member list,
 * supplying each row's text, tooltip, icon, category values, source location and description. The
 * array is either set directly or produced by a factory that runs on first access under a lock on
 * the instance. Every per-index member goes through GetSymbol, so reading any row triggers that
 * load. A class symbol can be expanded into a new list of its members. The navigation-info members
 * hand back this same list and leave node enumeration unimplemented.
 */
using System;
using System.Text;
using PHP.Core;
using PHP.Core.AST;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.Core.AST.Analysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

[System.Reflection.DefaultMember("Item")]
internal sealed class BaseSymbolList : PhpSimpleObjectList, IVsNavInfo, NavInfo
{
    /// <summary>
    /// Null while a factory is pending; once LoadSymbols has run it is non-null, because a missing
    /// array or a null factory result is replaced by BaseSymbol.EmptySymbols.
    /// </summary>
    private BaseSymbol[] symbols;
    /// <summary>
    /// Pending factory; cleared after it runs once, or when SetSymbols supplies an array directly.
    /// </summary>
    private Func<BaseSymbol[]> symbolsProvider;
    /// <summary>
    /// When true, GetText prefixes symbols owned by a class with that class's name.
    /// </summary>
    private readonly bool showDeclaringTypeName;
    public BaseSymbolList(PhpLanguage language, params BaseSymbol[] symbols)
        : this(language, false, symbols)
    {
    }
    /// <summary>
    /// Goes through SetSymbols, so CurrentCounter is incremented here as well as on each later
    /// content change.
    /// </summary>
    public BaseSymbolList(PhpLanguage language, bool showDeclaringTypeName, params BaseSymbol[] symbols)
        : base(language, _LIB_LISTTYPE.LLT_MEMBERS)
    {
        this.showDeclaringTypeName = showDeclaringTypeName;
        SetSymbols(symbols);
    }
    /// <summary>
    /// Double-checked locking: the outer test skips the lock once loaded, and the inner test stops
    /// two threads from both running the factory. For example, a factory that returns null leaves
    /// an empty array, and CountItems then reports 0.
    /// </summary>
    internal BaseSymbol[] LoadSymbols()
    {
        if (this.symbols == null)
        {
            lock (this)
            {
                if (this.symbols == null)
                {
                    if (this.symbolsProvider != null)
                    {
                        this.symbols = this.symbolsProvider() ?? BaseSymbol.EmptySymbols;
                    }
                    else
                    {
                        this.symbols = BaseSymbol.EmptySymbols;
                    }
                    // Dropping the factory means it runs at most once; loading again requires
                    // another SetSymbolFactory call.
                    this.symbolsProvider = null;
                }
            }
        }
        return this.symbols;
    }
    private BaseSymbol GetSymbol(int index)
    {
        BaseSymbol result;
        // The lock is re-entrant on the same object, so the nested lock inside LoadSymbols does
        // not block; an index past the end throws.
        lock (this)
        {
            result = this.LoadSymbols()[index];
        }
        return result;
    }
    /// <summary>
    /// Reports only whether an array is held now and never runs a pending factory, so it stays
    /// false until the first load.
    /// </summary>
    internal bool HasSymbols()
    {
        return this.symbols != null;
    }
    /// <summary>
    /// A null argument is allowed: the next LoadSymbols turns it into an empty array.
    /// </summary>
    internal void SetSymbols(BaseSymbol[] symbols)
    {
        lock (this)
        {
            this.symbols = symbols;
            this.symbolsProvider = null;
            this.CurrentCounter++;
        }
    }
    /// <summary>
    /// Defers the work; the factory is not called here but on the next access to a row or to the
    /// count.
    /// </summary>
    internal void SetSymbolFactory(Func<BaseSymbol[]> symbolsProvider)
    {
        lock (this)
        {
            this.symbols = null;
            this.symbolsProvider = symbolsProvider;
            this.CurrentCounter++;
        }
    }
    protected override bool IsExpandable(int index)
    {
        return false;
    }
    protected override int CountItems()
    {
        int result;
        lock (this)
        {
            result = this.LoadSymbols().Length;
        }
        return result;
    }
    protected override string GetText(int index)
    {
        BaseSymbol symbol = this.GetSymbol(index);
        // Only a ClassSymbol parent adds the prefix; any other symbol shows its bare name.
        if (this.showDeclaringTypeName && symbol.GetParent() is ClassSymbol)
        {
            return symbol.GetParent().GetName() + StringTable.GetString(1632541384) + symbol.GetName();
        }
        return symbol.GetName();
    }
    protected override string GetTipText(int index)
    {
        return GetSymbol(index).GetDisplayName();
    }
    protected override int GetImageIndex(int index)
    {
        int result;
        lock (this)
        {
            result = this.GetSymbol(index).GetTokenKind();
        }
        return result;
    }
    /// <summary>
    /// LC_LISTTYPE reports LLT_MEMBERS only for class symbols, which matches the only case
    /// GetChildList can expand; unhandled categories return 0.
    /// </summary>
    protected override uint GetCategoryValue(int index, LIB_CATEGORY category)
    {
        BaseSymbol symbol = this.GetSymbol(index);
        switch (category)
        {
            case LIB_CATEGORY.LC_MEMBERTYPE:
                return (uint)PhpSimpleObjectList.GetMemberType(symbol);
            case LIB_CATEGORY.LC_MEMBERACCESS:
                return (uint)PhpSimpleObjectList.GetMemberAccess((int)symbol.GetKind());
            case LIB_CATEGORY.LC_VISIBILITY:
                return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;
            case LIB_CATEGORY.LC_LISTTYPE:
                if (!(symbol is ClassSymbol))
                {
                    return 0;
                }
                return (uint)_LIB_LISTTYPE.LLT_MEMBERS;
            default:
                return 0;
        }
    }
    /// <summary>
    /// A new child list is built on every call and not cached; it uses the constructor default, so
    /// member names are shown without a class prefix.
    /// </summary>
    protected override IVsSimpleObjectList2 GetChildList(int index, _LIB_LISTTYPE type)
    {
        if (type == _LIB_LISTTYPE.LLT_MEMBERS)
        {
            BaseSymbol symbol = this.GetSymbol(index);
            ClassSymbol classSymbol = symbol as ClassSymbol;
            if (classSymbol != null)
            {
                return new BaseSymbolList(this.Language, PhpSimpleObjectList.GetClassMembers(classSymbol));
            }
        }
        return null;
    }
    /// <summary>
    /// The path comes from the symbol's cache file, and the line and column are the start of the
    /// span it returns.
    /// </summary>
    protected override string GetSourceLocation(int index, out int line, out int column)
    {
        BaseSymbol symbol = this.GetSymbol(index);
        TextSpan span;
        string result = symbol.GetCacheFilePath(out span);
        line = span.iStartLine;
        column = span.iStartIndex;
        return result;
    }
    /// <summary>
    /// For TTO_DEFAULT the checks run in order: a BaseFunctionSymbol gets its full signature and
    /// never reaches the flag tests; other function, method or keyword symbols get their name;
    /// namespaces and non-class types go through format strings; classes get their built header;
    /// everything else gets its name. For TTO_PREFIX, a member of a class gets the formatted class
    /// name. Any other case returns S_FALSE with null text.
    /// </summary>
    public override int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string text)
    {
        BaseSymbol symbol = this.GetSymbol((int)index);
        if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
        {
            if (symbol is BaseFunctionSymbol)
            {
                text = ((BaseFunctionSymbol)symbol).BuildSignatureText(true, true, true, true, true);
            }
            else if ((symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Keyword)) != 0)
            {
                text = symbol.GetName();
            }
            else if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Namespace) != 0)
            {
                text = string.Format(StringTable.GetString(1632538374), symbol.GetName());
            }
            else if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Type) != 0)
            {
                if (symbol is ClassSymbol)
                {
                    text = ((ClassSymbol)symbol).BuildHeader();
                }
                else
                {
                    text = string.Format(StringTable.GetString(1632538395), symbol.GetName());
                }
            }
            else
            {
                // The prefix is added only when the flags equal exactly Variable; a variable
                // combined with other flags gets its bare name.
                text = ((symbol.GetSymbolTypes() == BaseSymbol.SymbolTypes.Variable) ? StringTable.GetString(1632540422) : string.Empty) + symbol.GetName();
            }
            return VSConstants.S_OK;
        }
        if (tto == VSTREETEXTOPTIONS.TTO_PREFIX && symbol.GetParent() is ClassSymbol)
        {
            text = string.Format(StringTable.GetString(1632538395), ((ClassSymbol)symbol.GetParent()).GetName());
            return VSConstants.S_OK;
        }
        text = null;
        return VSConstants.S_FALSE;
    }
    public override int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE tooltipType, out string tooltipText)
    {
        tooltipText = this.GetSymbol((int)index).GetDisplayName();
        return VSConstants.S_OK;
    }
    public override int FillDescription2(uint index, uint dwFlags, IVsObjectBrowserDescription3 pobDesc)
    {
        return BaseSymbolList.FillDescriptionSections(this.GetSymbol((int)index), dwFlags, pobDesc);
    }
    /// <summary>
    /// Static so it can describe a symbol without a list instance. At most one kind label goes to
    /// the misc section, with definition tested before determined symbol and determined symbol
    /// before variable. The name follows, and the display name is added under a heading only when
    /// it is not blank or whitespace.
    /// </summary>
    internal static int FillDescriptionSections(BaseSymbol symbol, uint flags, IVsObjectBrowserDescription3 description)
    {
        BaseSymbol.SymbolTypes symbolType = symbol.GetSymbolTypes();
        string extra = null;
        if (SymbolFlags.IsDefinition(symbolType))
        {
            extra = ErrorMessages.ResourceText43();
        }
        else if (SymbolFlags.IsDeterminidedSymbol(symbolType))
        {
            extra = ErrorMessages.ResourceText42();
        }
        else if (SymbolFlags.HasVariable(symbolType))
        {
            extra = ErrorMessages.ResourceText45();
        }
        if (extra != null)
        {
            description.AddDescriptionText3(extra + StringTable.GetString(1632535116), VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
        }
        description.AddDescriptionText3(symbol.GetName(), VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
        string text = symbol.GetDisplayName();
        if (!string.IsNullOrWhiteSpace(text))
        {
            description.AddDescriptionText3(StringTable.GetString(1632538158) + ErrorMessages.ResourceText33() + StringTable.GetString(1632539230), VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
            description.AddDescriptionText3(text, VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
        }
        return VSConstants.S_OK;
    }
    public IVsSimpleObjectList2 GetObjectList()
    {
        return this;
    }
    IVsSimpleObjectList2 NavInfo.CreateObjectList()
    {
        return GetObjectList();
    }
    public int EnumCanonicalNodes(out IVsEnumNavInfoNodes ppEnum)
    {
        ppEnum = null;
        return VSConstants.E_NOTIMPL;
    }
    public int EnumPresentationNodes(uint dwFlags, out IVsEnumNavInfoNodes ppEnum)
    {
        ppEnum = null;
        return VSConstants.E_NOTIMPL;
    }
    /// <summary>
    /// Reports an empty GUID with success rather than an error code.
    /// </summary>
    public int GetLibGuid(out Guid pguidLib)
    {
        pguidLib = Guid.Empty;
        return VSConstants.S_OK;
    }
    /// <summary>
    /// Always reports LLT_CONTAINMENT, regardless of the symbols held.
    /// </summary>
    public int GetSymbolType(out uint pdwType)
    {
        pdwType = (uint)_LIB_LISTTYPE.LLT_CONTAINMENT;
        return VSConstants.S_OK;
    }
}
