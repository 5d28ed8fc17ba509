/*
 * Reads the PHPDoc attached to a parsed PHP element and reports its summary, return tag and
 * parameter tags through the DocCommentSource callbacks. A parameter tag without a usable variable
 * name is matched by position to the formal parameters of a function or method declaration.
 */
using System;
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;

internal sealed class PhpDocCommentReader : DocCommentSource
{
    private readonly IHasPhpDoc docElement;

    internal PhpDocCommentReader(LangElement elem)
    {
        // An element that carries no PHPDoc leaves docElement null, and ReadDocumentation then
        // reports nothing.
        docElement = elem as IHasPhpDoc;
    }

    /// <summary>
    /// Trimming strips a leading '$' and stray spaces, dots and line breaks; for example, "$name."
    /// becomes "name".
    /// </summary>
    private static readonly char[] trimChars = new char[] { ' ', '$', '\n', '.', '\t', '\r' };

    public override void ReadDocumentation(Action<string> onSummary, Action<string, string> onReturns, Action<string, string, string> onParam)
    {
        if (docElement == null) return;

        PHPDocBlock doc = docElement.PHPDoc;

        if (doc == null) return;

        string sum = doc.Summary;
        if (!string.IsNullOrEmpty(sum))
            onSummary(sum);

        PHPDocBlock.ReturnTag rt = doc.Returns;
        if (rt != null)
            onReturns(rt.TypeNames, rt.Description);

        int index = 0;
        foreach (PHPDocBlock.ParamTag pt in doc.Params)
        {
            string typeNames = pt.TypeNames;
            string description = pt.Description;
            string name = !string.IsNullOrEmpty(pt.VariableName) ? pt.VariableName.Trim(trimChars) : null;

            // A tag with neither a type nor a description is skipped, but it still counts toward
            // the position index.
            if (description != null || typeNames != null)
            {
                // Fallback by position: a nameless tag at index 1 takes the name of the second
                // formal parameter, if the declaration has at least two.
                if (string.IsNullOrEmpty(name))
                {
                    List<FormalParam> p = null;
                    FunctionDecl f = docElement as FunctionDecl;
                    MethodDecl m = docElement as MethodDecl;
                    if (f != null)
                    {
                        p = f.Signature.FormalParams;
                    }
                    else if (m != null)
                    {
                        p = m.Signature.FormalParams;
                    }
                    if (p != null && p.Count > index)
                    {
                        name = p[index].Name.Value.Trim(trimChars);
                    }
                }
                if (!string.IsNullOrEmpty(name))
                {
                    onParam(name, typeNames, description);
                }
            }
            // The index advances for every tag, skipped ones included, so it stays aligned with
            // the order of the parameters.
            index++;
        }
    }
}
