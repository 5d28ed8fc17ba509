/*
 * Moves the stored positions of a module's symbols through a caller-given span conversion. Apply
 * walks the module: namespace positions and the recorded pairs of open-tag positions are converted
 * first. The base visitor then reaches the symbols, whose own spans are converted, and for
 * classes, functions and methods their body spans as well. InitializePositions is called on the
 * module once the whole walk is done.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;

/// <summary>
/// Visits symbols and transforms their positions using specified transformation.
/// </summary>
internal sealed class TextSpanShifter : SymbolVisitor
{
    private readonly Func<TextSpan, TextSpan> conversion;

    private TextSpanShifter(Func<TextSpan, TextSpan> textConversion)
    {
        // A null conversion is rejected at construction, so no Visit method has to check for it.
        if (textConversion == null)
            throw new ArgumentNullException(nameof(textConversion));

        this.conversion = textConversion;
    }

    public static void Apply(GlobalCodeSymbol moduleSymbol, Func<TextSpan, TextSpan> textConversion)
    {
        var visitor = new TextSpanShifter(textConversion);
        visitor.Visit(moduleSymbol);
    }

    public override void Visit(GlobalCodeSymbol element)
    {
        if (element.HasNamespaces())
        {
            foreach (var ns in element.GetNamespaces())
            {
                var span = EditorHelpers.ToTextSpan(ns.Position);
                var newSpan = conversion(span);
                // A namespace's position is written back only when the conversion actually changed
                // it.
                if (!EditorHelpers.SpansEqual(span, newSpan))
                    ns.UpdatePosition(EditorHelpers.ToPosition(newSpan));
            }
        }

        var list = element._phpOpenTags;
        if (list != null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var tag = list[i];
                // Both ends of each tag pair are converted, and the list entry is always replaced,
                // even when neither end moved.
                var start = conversion(EditorHelpers.ToTextSpan(tag.Item1));
                var end = conversion(EditorHelpers.ToTextSpan(tag.Item2));

                list[i] = new Tuple<Position, Position>(EditorHelpers.ToPosition(start), EditorHelpers.ToPosition(end));
            }
        }

        base.Visit(element);

        // Runs last, after every nested symbol already holds its converted span.
        element.InitializePositions();
    }

    private bool VisitBaseSymbol(BaseSymbol symbol)
    {
        if (symbol != null)
        {
            var span = symbol.GetSpan();
            var newSpan = conversion(span);
            // The symbol is updated only when its span moved, and the return value tells whether
            // it did.
            if (!EditorHelpers.SpansEqual(span, newSpan))
            {
                symbol.SetSpan(newSpan);
                return true;
            }
        }
        return false;
    }

    public override void Visit(BaseSymbol element)
    {
        // Children are visited even when this symbol's own span did not move: an edit on one of
        // its inner lines moves the symbols after it on that line only.
        VisitBaseSymbol(element);
        base.Visit(element);
    }

    public override void Visit(ClassSymbol element)
    {
        // The body span is converted here, in addition to whatever the base visit converts.
        element.SetBodySpan(conversion(element.BodySpan));

        element.HasTraitUses();

        base.Visit(element);
    }

    public override void Visit(FunctionSymbol element)
    {
        // As for classes, the body span is converted before the base visit.
        element.SetBodySpan(conversion(element.BodySpan));

        base.Visit(element);
    }

    public override void Visit(MethodSymbol element)
    {
        element.SetBodySpan(conversion(element.BodySpan));

        base.Visit(element);
    }
}
