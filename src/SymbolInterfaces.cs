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
    IEnumerable<BaseSymbol> FindSymbols(DebugTreeTracer tracer, BaseSymbol.SymbolTypes symbolTypes);
}

internal interface ClassLookup
{
    /// <summary>
    /// The member lookups differ only in the type of the visited set. A HashSet&lt;BaseSymbol&gt;
    /// argument cannot convert to HashSet&lt;object&gt;, so it selects the ISet&lt;BaseSymbol&gt;
    /// lookup of array members below.
    /// </summary>
    SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> visited);
    BaseSymbol AddDynamicField(string name, Position position);
    void RememberExpression(Expression expression, BaseSymbol symbol, NamingContext namingContext);
    SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> visited);
    ClassLookup GetOwner();
    ISet<string> EnsureArrayKeys();
    bool HasArrayKeys();
}

internal interface SymbolTableEntry
{
    List<BaseSymbol> GetVariables();
    void AddVariable(BaseSymbol symbol);
}

internal interface IClassDescriptor
{
    SymbolGroup ResolveMembers(DebugTreeTracer tracer);
}

/// <summary>
/// Marks the symbols that own a region of code: the file, its classes and functions.
/// </summary>
internal interface IClassReference
{
}

/// <summary>
/// A symbol owning the symbols listed in <see cref="OwnedSymbols"/>.
/// </summary>
internal interface ISymbolOwner
{
    IEnumerable<BaseSymbol> OwnedSymbols { get; }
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
