/*
 * Represents a function parameter as a variable symbol whose members come from its type. The type
 * hint, or the function's documented hint when there is none, is resolved once at construction.
 * Member lookup forwards to that resolved type. The display text joins the formatted parameter
 * with the function's summary for it.
 */
using System.Collections.Generic;
using PHP.Core.AST;
using PHP.Core.Parsers;
using PHP.VisualStudio;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

sealed class ParameterSymbol : BaseObjectInstanceSymbol
{
    ClassLookup typeLookup;
    readonly BaseFunctionSymbol.Signature.Parameter parameter;
    public ParameterSymbol(FormalParam param, BaseFunctionSymbol owner)
      : base(param.Name.Value, true, EditorHelpers.ToTextSpan(param.Position), AccessFlagUtils.ParameterOrder(param), SymbolTypes.Variable, owner)
    {
        this.parameter = new BaseFunctionSymbol.Signature.Parameter(param);
        ResolveType(param);
    }
    /// <summary>
    /// The visited set stops cycles: a parameter already in the set, or one whose type did not
    /// resolve, yields an empty group. Results are regrouped with the same symbols and kind.
    /// </summary>
    public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> visited)
    {
        if (typeLookup != null && visited.Add(this))
        {
            var result = typeLookup.LookupMembers(tracer, visited);
            return new SymbolGroup(result.Symbols, result.Kind, 32);
        }
        return SymbolGroup.CreateEmpty();
    }
    public override bool IsParameter()
    {
        return true;
    }
    /// <summary>
    /// Sets typeLookup, and also arrayAccessObject from the type's owner when the type resolves;
    /// otherwise typeLookup stays null and arrayAccessObject is left as it was.
    /// </summary>
    bool ResolveType(FormalParam param)
    {
        string typeName = EditorHelpers.ToStringTypeName(param.TypeHint);
        if (typeName == null)
        {
            typeName = GetFunction().GetParamTypeHint(param.Name.Value);
        }
        this.typeLookup = this.ResolveVariable(typeName, false);
        if (this.typeLookup != null)
        {
            this.arrayAccessObject = this.typeLookup.GetOwner();
        }
        return true;
    }
    public override bool IsMetaSymbol()
    {
        return false;
    }
    public override void SetMetaSymbol(bool value)
    {
    }
    /// <summary>
    /// The owner passed to the constructor becomes the parent, so this cast holds for symbols built
    /// here.
    /// </summary>
    BaseFunctionSymbol GetFunction()
    {
        return (BaseFunctionSymbol)this.GetParent();
    }
    public override string GetDisplayName()
    {
        // The parameter summary is appended only when the function has one for this name.
        string result = StringTable.Get(1632541469) + EditorHelpers.FormatParameter(this.parameter, GetFunction().GetParamTypeHint(this.GetName()), true, true);
        string value = GetFunction().GetParamSummary(this.GetName());
        if (value != null)
        {
            result += StringTable.Get(1632539230) + value;
        }
        return result;
    }
    public override void Visit(SymbolVisitor visitor)
    {
        visitor.Visit(this);
    }
}
