/*
 * A syntax element that carries only a name and a default position. When a completion visitor
 * visits it, that visitor collects method items for it; any other visitor does nothing.
 */
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;

sealed class NamedElement : LangElement
{
    public readonly string Text;
    internal bool IsResolved;
    public NamedElement(string name) : base(default(Position))
    {
        Text = name;
    }
    public override void VisitMe(TreeVisitor visitor)
    {
        var completionVisitor = visitor as CompletionVisitor;
        if (completionVisitor != null)
        {
            completionVisitor.CollectMethodItems(this);
        }
    }
}
