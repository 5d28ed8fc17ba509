using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.Parsers;

/// <summary>
/// Highlights a PHP open tag and the close tag ending its code, when the caret is at either of them.
/// </summary>
internal static class PhpTagHighlighter
{
    public static void Highlight(PhpSource source, int line, int col, List<TextSpan> spans)
    {
        if (!TryHighlight(source, line, col, spans) && col > 0)
            TryHighlight(source, line, col - 1, spans);
    }

    private static bool IsOpenTag(TokenInfo token)
    {
        return token.Token == (int)Tokens.T_OPEN_TAG || token.Token == (int)Tokens.T_OPEN_TAG_WITH_ECHO;
    }

    private static bool TryHighlight(PhpSource source, int line, int col, List<TextSpan> spans)
    {
        // With no token at the column the cursor starts on the next one, which is not at the caret.
        var tokens = new TokenCursor(source, line, col, false);
        TokenInfo tag = tokens.GetToken(0);
        if (tag == null || tokens.GetLine(0) != line || tag.StartIndex > col || !IsOpenTag(tag) && tag.Token != (int)Tokens.T_CLOSE_TAG)
            return false;

        // The open tag pairs with the next close tag, the close tag with the previous open tag.
        int step = IsOpenTag(tag) ? 1 : -1;
        TokenInfo token;
        for (int i = step; (token = tokens.GetToken(i)) != null; i += step)
        {
            if (IsOpenTag(token) == (step < 0) && (IsOpenTag(token) || token.Token == (int)Tokens.T_CLOSE_TAG))
            {
                spans.Add(tokens.GetSpan(0));
                spans.Add(tokens.GetSpan(i));
                return true;
            }
        }
        return false;
    }
}
