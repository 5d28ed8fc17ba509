/*
 * Finds task tags at the start of comments and yields one entry per matching comment. Each entry
 * holds the comment's first line and column, the trimmed text from the tag to the comment's end,
 * and the tag's priority. Tags and priorities come from GetTaskTokens as parallel arrays, and the
 * first tag that matches a comment wins.
 */
using System;
using System.Collections.Generic;

internal sealed partial class CommentTagScanner
{
    /// <summary>
    /// Enumerates task tags found in comments as (line, column, text, priority).
    /// </summary>
    private static IEnumerable<Tuple<int, int, string, int>> EnumerateCommentTasks(object owner, string text, ParseResult source)
    {
        ActivityLog.RequireNotNull(owner, StringTable.Get(1632534967));
        ActivityLog.RequireNotNull(text, StringTable.Get(1632534982));

        if (source == null || source.GetComments() == null) yield break;

        Tuple<string[], int[]> tags = GetTaskTokens();
        if (tags == null || tags.Item1.Length == 0) yield break;

        foreach (var comment in source.GetComments())
        {
            int offset = comment.FirstOffset;
            // Skips leading slashes and hash signs, so the tag is tested where the comment's words
            // begin.
            while (offset < text.Length && (text[offset] == '/' || text[offset] == '#'))
                offset++;

            for (int k = 0; k < tags.Item1.Length; k++)
            {
                int end;
                if (EditorHelpers.TryMatchWordAt(text, tags.Item1[k], offset, out end) || end != -1 && IsTagTerminator(text[end]))
                {
                    // start counts back from end by the tag length; a four-letter tag ending at
                    // offset 10 starts at 6, and the message runs from there to LastOffset.
                    int start = end - tags.Item1[k].Length;
                    string message = text.Substring(start, comment.LastOffset - start).Trim();
                    yield return new Tuple<int, int, string, int>(comment.FirstLine, comment.FirstColumn, message, tags.Item2[k]);
                    break;
                }
            }
        }
    }
}
