using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// Highlights the keywords of a statement written in the alternative syntax, like
/// if: elseif: else: endif; or while: endwhile;, when the token is one of them.
/// </summary>
internal static class StatementHighlighter
{
    public static bool TryHighlight(PhpSource source, ref TokenInfo info, int line, int col, List<TextSpan> spans)
    {
        Tokens kind = GetOpening((Tokens)info.Token);
        if (kind == Tokens.EOF)
            return false;

        var cursor = new TokenCursor(source, line, col, true);
        int index = (Tokens)info.Token == kind ? 0 : FindOpening(cursor, kind);
        if (index < 0)
            return false;

        var found = new List<TextSpan>();
        if (!Collect(cursor.Slice(cursor.GetLine(index), cursor.GetToken(index).StartIndex, false), kind, found))
            return false;

        // A keyword of another statement inside the block, e.g. the else of a braced if, is no part of it.
        foreach (TextSpan span in found)
        {
            if (span.iStartLine == line && span.iStartIndex == info.StartIndex)
            {
                spans.AddRange(found);
                return true;
            }
        }
        return false;
    }

    private static Tokens GetOpening(Tokens token)
    {
        switch (token)
        {
            case Tokens.T_IF: case Tokens.T_ELSEIF: case Tokens.T_ELSE: case Tokens.T_ENDIF: return Tokens.T_IF;
            case Tokens.T_WHILE: case Tokens.T_ENDWHILE: return Tokens.T_WHILE;
            case Tokens.T_FOR: case Tokens.T_ENDFOR: return Tokens.T_FOR;
            case Tokens.T_FOREACH: case Tokens.T_ENDFOREACH: return Tokens.T_FOREACH;
            case Tokens.T_SWITCH: case Tokens.T_ENDSWITCH: return Tokens.T_SWITCH;
            case Tokens.T_DECLARE: case Tokens.T_ENDDECLARE: return Tokens.T_DECLARE;
        }
        return Tokens.EOF;
    }

    private static Tokens GetClosing(Tokens opening)
    {
        switch (opening)
        {
            case Tokens.T_IF: return Tokens.T_ENDIF;
            case Tokens.T_WHILE: return Tokens.T_ENDWHILE;
            case Tokens.T_FOR: return Tokens.T_ENDFOR;
            case Tokens.T_FOREACH: return Tokens.T_ENDFOREACH;
            case Tokens.T_SWITCH: return Tokens.T_ENDSWITCH;
        }
        return Tokens.T_ENDDECLARE;
    }

    private static int NextSignificant(TokenCursor tokens, int index)
    {
        TokenInfo token;
        while ((token = tokens.GetToken(++index)) != null && !TokenCursor.IsSignificant(token))
        {
        }
        return index;
    }

    /// <summary>
    /// Whether the keyword at the index of the forward cursor opens a block with ":", after its
    /// condition in parentheses if it has one.
    /// </summary>
    private static bool IsAlternative(TokenCursor tokens, int index)
    {
        index = NextSignificant(tokens, index);
        TokenInfo token = tokens.GetToken(index);
        if (token != null && token.Token == (int)Tokens.T_LPAREN)
        {
            int close = PhpLanguage.BraceMatcher.GetTokenMatchingBracket(tokens, index);
            if (close == index)
                return false;
            token = tokens.GetToken(NextSignificant(tokens, close));
        }
        return token != null && token.Token == (int)Tokens.T_COLON;
    }

    private static bool IsAlternativeAt(TokenCursor tokens, int index)
    {
        return IsAlternative(tokens.Slice(tokens.GetLine(index), tokens.GetToken(index).StartIndex, false), 0);
    }

    /// <summary>
    /// Walks back from the keyword to the alternative-syntax statement it belongs to.
    /// </summary>
    private static int FindOpening(TokenCursor tokens, Tokens kind)
    {
        int depth = 0;
        TokenInfo token;
        for (int i = 1; (token = tokens.GetToken(i)) != null; i++)
        {
            if ((Tokens)token.Token == GetClosing(kind))
                depth++;
            else if ((Tokens)token.Token == kind && IsAlternativeAt(tokens, i) && depth-- == 0)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Collects the keywords of the statement opened at index 0 of the forward cursor, through its
    /// closing keyword.
    /// </summary>
    private static bool Collect(TokenCursor tokens, Tokens kind, List<TextSpan> found)
    {
        if (!IsAlternative(tokens, 0))
            return false;

        found.Add(tokens.GetSpan(0));
        int depth = 0;
        TokenInfo token;
        for (int i = 1; (token = tokens.GetToken(i)) != null; i++)
        {
            Tokens current = (Tokens)token.Token;
            if (current == kind && IsAlternative(tokens, i))
            {
                depth++;
            }
            else if (current == GetClosing(kind) && depth-- == 0)
            {
                found.Add(tokens.GetSpan(i));
                return true;
            }
            else if (depth == 0 && (current == Tokens.T_ELSEIF || current == Tokens.T_ELSE) && kind == Tokens.T_IF && IsAlternative(tokens, i))
            {
                found.Add(tokens.GetSpan(i));
            }
        }
        return false;
    }
}
