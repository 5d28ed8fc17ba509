/*
 * Wraps a function or method as a symbol named by its signature text. The plain name is kept apart
 * as the source name. A prepared description serves as the display name, and the symbol reports
 * itself as not visible.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using PHP.VisualStudio;

using System;
using PHP.VisualStudio.PhalangerLanguageService;

internal sealed class FunctionSymbol2 : BaseSymbol
{
    readonly string description;
    string sourceName;
    /// <summary>
    /// The description fills a format with a word chosen by the owner: one text when the parent is
    /// an interface class symbol, another otherwise. The owner name is empty when there is no
    /// parent, and the result is trimmed.
    /// </summary>
    public FunctionSymbol2(BaseFunctionSymbol m)
      : base(m.BuildSignatureText(false, false, true, true, false), true, m.GetSpan(), m.GetTokenKind(), SymbolTypes.FunctionOrMethod, null)
    {
        this.SetSourceName(m.GetName());
        description = string.Format(StringTable.Get(1632541410), null != m.GetParent() && m.GetParent() is ClassSymbol ownerClass && ownerClass.IsInterface()
            ? StringTable.Get(1632541452)
            : StringTable.Get(1632541436), m.GetParent() != null ? m.GetParent().GetName() : string.Empty, m.GetName(),
            m.GetDisplayName()).Trim();
    }

    /// <summary>
    /// The signature plus the doc comment forms the symbol name, and the signature alone is the
    /// source name. The description may be null, and GetDisplayName then returns null.
    /// </summary>
    public FunctionSymbol2(string signature, string docComment, string methodDescription = null)
        : base(signature + docComment, true, EditorHelpers.InvalidSpan, 78, SymbolTypes.FunctionOrMethod, null)
    {
        SetSourceName(signature);
        this.description = methodDescription;
    }
    internal string GetSourceName()
    {
        return this.sourceName;
    }
    void SetSourceName(string sourceName)
    {
        this.sourceName = sourceName;
    }

    public override string GetDisplayName()
    {
        return this.description;
    }

    public override bool IsVisible()
    {
        return false;
    }
}
