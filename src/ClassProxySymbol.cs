/*
 * Stands in for self inside a class: member lookup, static fields, cache location and display name
 * all come from the wrapped class. When there is no wrapped class, member lookup and static fields
 * return empty results.
 */
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

sealed class ClassProxySymbol : BaseSymbol, IClassDescriptor
{

    /// <summary>
    /// ResolveMembers and GetProxiedSymbols treat a null class as one with no members.
    /// </summary>
    public readonly ClassSymbol proxiedClass;

    /// <summary>
    /// Stands for the class named by <c>self</c> inside it.
    /// </summary>
    public ClassProxySymbol(ClassSymbol proxiedClass)
        : base(Name.SelfClassName.Value, false, default(TextSpan), (int)ClassMemberInfo.Class, SymbolTypes.Type, proxiedClass)
    {
        this.proxiedClass = proxiedClass;
    }

    public SymbolGroup ResolveMembers(DebugTreeTracer context)
    {
        if (proxiedClass == null)
        {
            return SymbolGroup.CreateEmpty();
        }
        return proxiedClass.ResolveMembers(context);
    }

    public IEnumerable<BaseSymbol> GetProxiedSymbols(DebugTreeTracer context)
    {
        if (proxiedClass == null)
        {
            return BaseSymbol.EmptySymbols;
        }
        // Only fields for which IsStatic holds pass, so self offers the class's static fields and
        // none of its instance fields.
        return proxiedClass.EnumerateFields(context).Where(a => a.IsStatic());
    }

    internal override string GetCacheFilePath(out TextSpan span)
    {
        return proxiedClass.GetCacheFilePath(out span);
    }

    public override bool IsMetaSymbol()
    {
        return false;
    }

    /// <summary>
    /// Ignored, so IsMetaSymbol stays false whatever value is set.
    /// </summary>
    public override void SetMetaSymbol(bool value)
    {
    }

    public override string GetDescription()
    {
        return string.Format(ErrorMessages.ResourceText20(), StringTable.Get(1632541488), StringTable.Get(1632541503));
    }

    public override string GetDisplayName()
    {
        return string.Format(ParserMessages.ResourceText24(), proxiedClass.GetName());
    }
}
