using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;

internal interface IClassMetadata
{
    TextSpan GetSpan();
}

internal interface IClassLookup
{
    IEnumerable<BaseSymbol> SearchSymbols(DebugTreeTracer tracer, BaseSymbol.SymbolTypes symbolTypes);
}

internal interface ClassLookup
{
    /// <summary>
    /// The overloads differ only in the type of the visited set. A HashSet&lt;BaseSymbol&gt;
    /// argument cannot convert to HashSet&lt;object&gt;, so it selects the ISet&lt;BaseSymbol&gt;
    /// overload below.
    /// </summary>
    SymbolGroup CollectSymbols(DebugTreeTracer tracer, HashSet<object> visited);
    BaseSymbol FindSymbol(string name, Position position);
    void BindSymbol(Expression expression, BaseSymbol symbol, NamingContext namingContext);
    SymbolGroup CollectSymbols(DebugTreeTracer tracer, ISet<BaseSymbol> visited);
}

internal interface SymbolTableEntry
{
    List<BaseSymbol> GetSymbols();
    void AddSymbol(BaseSymbol symbol);
}

internal interface IClassDescriptor
{
    SymbolGroup FindChildren(DebugTreeTracer tracer);
}

internal interface IStringProvider
{
    string GetText();
}

internal interface ISpanMapper
{
    TextSpan MapSpan(TextSpan span);
}

internal interface NavInfo
{
    IVsSimpleObjectList2 CreateObjectList();
}

/// <summary>
/// There are three Register overloads, one of which takes a file name and global code, but only one
/// Unregister, which takes just the watcher.
/// </summary>
internal interface IPhpLibraryService
{
    void Register(PhpLanguage.ProjectWatcher watcher);
    void Unregister(PhpLanguage.ProjectWatcher watcher);
    void Register(PhpLanguage.ProjectWatcher watcher, string fileName);
    void Register(PhpLanguage.ProjectWatcher watcher, GlobalCodeSymbol globalCode, string fileName);
}
