/*
 * Stands in for parent inside a class. It gathers methods and static fields from the base classes
 * the class reports, skipping null entries and the class itself. ResolveMembers puts the methods
 * before the static fields from GetInheritedSymbols in one object group. When no base class
 * qualifies, the result is empty. Cache location and display text come from the class.
 */
using System.Collections.Generic;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using System.Linq;
using System;
using Microsoft.VisualStudio.TextManager.Interop;

sealed class InheritedMemberSymbol : BaseSymbol, IClassDescriptor
{
    readonly ClassSymbol classSymbol;

    /// <summary>
    /// Stands for the base classes named by <c>parent</c> inside the class.
    /// </summary>
    public InheritedMemberSymbol(ClassSymbol classSymbol)
        : base(Name.ParentClassName.Value, false, default(TextSpan), (int)ClassMemberInfo.Class, SymbolTypes.Type, classSymbol)
    {
        this.classSymbol = classSymbol;
    }

    public SymbolGroup ResolveMembers(DebugTreeTracer context)
    {
        IEnumerable<BaseSymbol> members = null;
        // The members start as null and EnumerableExtensions.Concat adds each qualifying base
        // class's methods; null afterwards means no base class qualified.
        foreach (var baseClass in classSymbol.GetBaseClasses(context))
        {
            // Skipping the class itself keeps its own members out if GetBaseClasses lists it among
            // its bases.
            if (baseClass != null && baseClass != this.classSymbol)
            {
                members = EnumerableExtensions.Concat(members, baseClass.EnumerateMethods(context));
            }
        }
        if (members != null)
        {
            // Static fields are appended only on this branch, after the methods, so a group is
            // returned only when some base class was collected.
            return new SymbolGroup(EnumerableExtensions.Concat(members, GetInheritedSymbols(context)), SymbolGroup.GroupKind.Object, 32);
        }
        return SymbolGroup.CreateEmpty();
    }
    public IEnumerable<BaseSymbol> GetInheritedSymbols(DebugTreeTracer context)
    {
        IEnumerable<BaseSymbol> members = null;
        foreach (var baseClass in classSymbol.GetBaseClasses(context))
        {
            if (baseClass != null && baseClass != this.classSymbol)
            {
                members = EnumerableExtensions.Concat(members, baseClass.EnumerateFields(context).Where(a => a.IsStatic()));
            }
        }
        // Returns an empty sequence rather than null when no base class qualified, so callers can
        // enumerate it directly.
        return members ?? BaseSymbol.EmptySymbols;
    }
    internal override string GetCacheFilePath(out TextSpan span)
    {
        // With no class, the path is null and the span is empty.
        if (classSymbol != null)
        {
            return classSymbol.GetCacheFilePath(out span);
        }
        span = default(TextSpan);
        return null;
    }

    public override bool IsMetaSymbol()
    {
        return false;
    }

    public override void SetMetaSymbol(bool value)
    {
    }

    public override string GetDescription()
    {
        return string.Format(ErrorMessages.ResourceText20(), StringTable.Get(1632541488), StringTable.Get(1632541503));
    }

    public override string GetDisplayName()
    {
        return string.Format(ParserMessages.ResourceText23(), this.classSymbol.GetBaseClassName());
    }
}
