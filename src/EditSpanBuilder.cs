using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Turns a text and its formatted form into the edits that make one the other.
/// </summary>
internal static class EditSpanBuilder
{
    /// <summary>
    /// Adds to the edit array, in document order, one edit for each run of differences the text
    /// differ finds; adjacent differences make one edit.
    /// </summary>
    public static void BuildEditSpans(string text, string formattedText, EditArray edits)
    {
        var chunks = new List<DiffChunk>();
        TextDiffer.Diff(text, formattedText, chunks);

        // Offsets of the line starts; "\r\n", "\n" and "\r" each end a line, as in the buffer.
        var lineStarts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n' || text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n'))
                lineStarts.Add(i + 1);
        }

        for (int i = 0; i < chunks.Count; i++)
        {
            int start = chunks[i].GetStart(), end = start + chunks[i].GetLength();
            string replacement = chunks[i].GetText();
            while (i + 1 < chunks.Count && chunks[i + 1].GetStart() == end)
            {
                i++;
                end += chunks[i].GetLength();
                replacement += chunks[i].GetText();
            }

            TextSpan span = new TextSpan();
            GetLineAndColumn(lineStarts, start, out span.iStartLine, out span.iStartIndex);
            GetLineAndColumn(lineStarts, end, out span.iEndLine, out span.iEndIndex);
            edits.Add(new EditSpan(span, replacement));
        }
    }

    private static void GetLineAndColumn(List<int> lineStarts, int offset, out int line, out int column)
    {
        line = lineStarts.BinarySearch(offset);
        if (line < 0)
            line = ~line - 1;
        column = offset - lineStarts[line];
    }
}
