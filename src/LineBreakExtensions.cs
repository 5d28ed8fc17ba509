/*
 * Recognizes line-break characters and splits text into lines, treating a CR LF pair as one break
 * of length two.
 */
using System;

internal static class LineBreakExtensions
{
    public static bool IsLineBreak(this char ch)
    {
        switch (ch)
        {
            case '\u000A':
            case '\u000D':
            case '\u2028':
            case '\u2029':
                return true;
        }
        return false;
    }

    public static int GetLineBreakLength(this string text, int i)
    {
        char c;
        if ((c = text[i]).IsLineBreak())
        {
            // A CR counts as a two-character break only when an LF follows it and both are inside
            // the string. A lone CR, LF, U+2028 or U+2029 is a one-character break.
            if (c == '\u000D' && i + 1 < text.Length && text[i + 1] == '\u000A')
                return 2;
            return 1;
        }
        return 0;
    }

    public static System.Collections.Generic.List<string> SplitLines(this string text)
    {
        return text.SplitLines(StringSplitOptions.None);
    }

    public static System.Collections.Generic.List<string> SplitLines(this string text, StringSplitOptions options)
    {
        var list = new System.Collections.Generic.List<string>();
        int lineStart = 0;
        int i = 0;
        while (i < text.Length)
        {
            var breakLength = text.GetLineBreakLength(i);
            if (breakLength == 0)
            {
                i++;
                continue;
            }
            // With RemoveEmptyEntries, a break found right at the start of a line adds nothing.
            // For example, "a\n\nb" gives "a", "b" instead of "a", "", "b".
            if (options != StringSplitOptions.RemoveEmptyEntries || i != lineStart)
            {
                list.Add(text.Substring(lineStart, i - lineStart));
            }
            i += breakLength;
            lineStart = i;
        }
        // With the default options, the text after the last break is always added. So "a\n" gives
        // "a" and "", and an empty string gives one empty line.
        if ((options != StringSplitOptions.RemoveEmptyEntries) || (lineStart < text.Length))
        {
            list.Add(text.Substring(lineStart));
        }

        return list;
    }
}
