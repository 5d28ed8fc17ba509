using System;
using System.Collections.Generic;

/// <summary>
/// Character-level diff that lines up whitespace runs, alphanumeric runs and other runs of both
/// strings, segment by segment.
/// </summary>
internal sealed class TextDiffer
{
    /// <summary>
    /// Compares contents of the two strings segment by segment and
    /// produces a list of DiffChunk objects. Each item contains the start
    /// and length of a differing part of the source string and the text
    /// that replaces it.
    /// </summary>
    /// <param name="source">The source string</param>
    /// <param name="text">The text string</param>
    /// <param name="items">After successful comparison this list contains
    /// items generated upon comparison. Caller is responsible for
    /// initialization of this list (the method just adds new items).</param>
    public static void Diff(
        string source,
        string text,
        IList<DiffChunk> items)
    {
        int indexSource = 0;
        int indexText = 0;
        bool moved = false;

        // Each call consumes one segment from either or both strings; it returns false once both
        // are used up or the tail has been emitted.
        do
        {
            moved = Compare(
                source,
                ref indexSource,
                text,
                ref indexText,
                items);
        }
        while (moved);
    }

    private static bool Compare(
                string source,
                ref int indexSource,
                string text,
                ref int indexText,
                IList<DiffChunk> items)
    {
        int lengthSource = source.Length;
        int lengthText = text.Length;

        if (indexSource >= lengthSource && indexText >= lengthText)
            return false;

        // The source string has been already compared to the text string - just add
        // the rest of the characters as a DiffChunk.
        if (indexSource >= lengthSource && indexText < lengthText)
        {
            // Insertion at the end of source: e.g. source "ab", text "abcd" gives start 2, length
            // 0, text "cd".
            DiffChunk item = new DiffChunk(
                lengthSource,
                0,
                text.Substring(indexText));
            Add(item, items);

            return false;
        }

        // The text string has been already compared to the source string - just add
        // the rest of characters as a DiffChunk
        if (indexText >= lengthText && indexSource < lengthSource)
        {
            DiffChunk item = new DiffChunk(
                indexSource,
                lengthSource - indexSource,
                string.Empty);
            Add(item, items);

            return false;
        }

        int baseIndexSource = indexSource;
        int baseIndexText = indexText;

        // Skip whitespaces
        while (indexSource < lengthSource && char.IsWhiteSpace(source[indexSource]))
            ++indexSource;

        while (indexText < lengthText && char.IsWhiteSpace(text[indexText]))
            ++indexText;

        // If we detected some whitespaces, compare them
        if (indexSource > baseIndexSource || indexText > baseIndexText)
        {
            Compare(source,
                    baseIndexSource,
                    indexSource - baseIndexSource,
                    text,
                    baseIndexText,
                    indexText - baseIndexText,
                    items);
            return true;
        }

        // Skip alphanumeric characters
        while (indexSource < lengthSource && char.IsLetterOrDigit(source[indexSource]))
            ++indexSource;

        while (indexText < lengthText && char.IsLetterOrDigit(text[indexText]))
            ++indexText;

        if (indexSource > baseIndexSource || indexText > baseIndexText)
        {
            Compare(source,
                    baseIndexSource,
                    indexSource - baseIndexSource,
                    text,
                    baseIndexText,
                    indexText - baseIndexText,
                    items);
            return true;
        }

        // Skip non-whitespace non-alphanumeric characters
        while (indexSource < lengthSource
          && !char.IsWhiteSpace(source[indexSource])
          && !char.IsLetterOrDigit(source[indexSource]))
            ++indexSource;

        while (indexText < lengthText
          && !char.IsWhiteSpace(text[indexText])
          && !char.IsLetterOrDigit(text[indexText]))
            ++indexText;

        // The segment may be empty on both sides only when both indices already reached the end,
        // which the checks above rule out, so progress is always made.
        Compare(
            source,
            baseIndexSource,
            indexSource - baseIndexSource,
            text,
            baseIndexText,
            indexText - baseIndexText,
            items);
        return true;
    }

    private static void Compare(
        string source,
        int indexSource,
        int lengthSource,
        string text,
        int indexText,
        int lengthText,
        IList<DiffChunk> items)
    {
        string substringSource = source.Substring(indexSource, lengthSource);
        string substringText = text.Substring(indexText, lengthText);
        // Ordinal comparison, so a change in case alone is reported as a difference.
        if (string.Compare(substringSource, substringText, StringComparison.Ordinal) != 0)
        {
            DiffChunk item = new DiffChunk(indexSource, substringSource.Length, substringText);
            Add(item, items);
        }
    }

    private static void Add(DiffChunk item, IList<DiffChunk> items)
    {
        // Adjacent pure removals are merged with each other and adjacent
        // replacements are merged with each other; a removal and a replacement
        // are not aggregated.
        if (items.Count > 0)
        {
            DiffChunk lastItem = items[items.Count - 1];
            // Merging happens only when the new chunk starts exactly where the last one ends in
            // the source.
            if (item.GetStart() == lastItem.GetStart() + lastItem.GetLength())
            {
                if (lastItem.GetText().Length == 0
                  && item.GetText().Length == 0)
                {
                    lastItem.SetLength(lastItem.GetLength() + item.GetLength());
                    return;
                }
                else if (lastItem.GetText().Length > 0
                    && item.GetText().Length > 0)
                {
                    lastItem.SetLength(lastItem.GetLength() + item.GetLength());
                    lastItem.SetText(lastItem.GetText() + item.GetText());
                    return;
                }
            }
        }

        items.Add(item);
    }
}
