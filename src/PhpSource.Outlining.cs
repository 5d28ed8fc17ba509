/*
 * Produces fold spans for comments by scanning the owner's per-line tokens in order. A
 * commentToken or docCommentToken value records where a comment starts, and a later
 * endCommentToken closes the span one column past that token's EndIndex. Only the most recent
 * start is kept, so several starts before an end fold from the last of them, and an end with no
 * open start is ignored.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;

internal sealed partial class PhpSource : Microsoft.VisualStudio.Package.Source
{
    private sealed partial class Formatter
    {
        #region OutliningTagger

        /// <summary>
        /// Enumerates source of outlining.
        /// </summary>
        /// <returns>Returns span of text.</returns>
        public IEnumerable<TextSpan> EnumerateOutlining()
        {
            const int commentToken = 232;
            const int docCommentToken = 233;
            const int endCommentToken = 234;

            TokenInfo[] ranges = null;
            bool commentStartedLine = false;
            ShortPosition commentStart = ShortPosition.Invalid;
            int i;
            // i is declared outside the loop so that it still holds the line count afterwards.
            for (i = 0; i < GetOwner().GetLineCount(); i++)
            {
                ranges = GetOwner().GetLineTokens(i);
                if (ranges == null) continue;

                for (int j = 0; j < ranges.Length; j++)
                {
                    switch (ranges[j].Token)
                    {
                        case commentToken:
                        case docCommentToken:
                            commentStartedLine = true;
                            commentStart.Line = i;
                            commentStart.Column = ranges[j].StartIndex;
                            break;

                        case endCommentToken:
                            // Clearing the flag makes a second end token without a new start
                            // produce no span.
                            if (commentStartedLine)
                            {
                                commentStartedLine = false;

                                yield return new TextSpan()
                                {
                                    iStartLine = commentStart.Line,
                                    iStartIndex = commentStart.Column,
                                    iEndLine = i,
                                    iEndIndex = ranges[j].EndIndex + 1
                                };
                            }
                            break;
                    }
                }
            }

            // A comment still open at the end of the buffer folds to the last line, one before the
            // line count i, and the end column comes from the last tokenized line, or zero if it
            // had no tokens.
            if (commentStartedLine)
            {
                commentStartedLine = false;
                yield return new TextSpan()
                {
                    iStartLine = commentStart.Line,
                    iStartIndex = commentStart.Column,
                    iEndLine = i - 1,
                    iEndIndex = ranges != null && ranges.Length > 0 ? ranges[ranges.Length - 1].EndIndex + 1 : 0
                };
            }
        }

        #endregion
    }
}
