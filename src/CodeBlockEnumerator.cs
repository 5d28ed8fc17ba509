using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// IVsEnumCodeBlocks implementation.
/// </summary>
internal sealed class CodeBlockEnumerator : IVsEnumCodeBlocks
{
    #region Nested types

    /// <summary>
    /// State of the buffer scanning.
    /// </summary>
    private enum ScanState
    {
        /// <summary>
        /// Looking for the header of a code block.
        /// </summary>
        SeekingHeader,

        /// <summary>
        /// Inside a code block, waiting for its end.
        /// </summary>
        InBlock,
    }

    #endregion

    #region Fields

    /// <summary>
    /// Current position into the <see cref="codeBlocks"/> array.
    /// </summary>
    private int currentBlock = 0;

    /// <summary>
    /// The blocks of code to the text view.
    /// </summary>
    private List<TextSpanAndCookie> codeBlocks;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new <see cref="CodeBlockEnumerator"/> instance.
    /// </summary>
    public CodeBlockEnumerator(IVsTextLines textLines)
    {
        if (textLines == null)
            throw new ArgumentNullException("textLines");

        this.codeBlocks = new List<TextSpanAndCookie>();

        // analyze lines
        AnalyzeLines(textLines);
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    private CodeBlockEnumerator(CodeBlockEnumerator original)
    {
        currentBlock = original.currentBlock;
        // The clone gets its own list and its own position, so advancing one enumerator never
        // moves the other.
        this.codeBlocks = new List<TextSpanAndCookie>(original.codeBlocks);
    }

    #endregion

    #region Parsing

    // example: {{9}is a text/html chunk, echo is a statement}

    private static Regex chunkHeader = new Regex(@"^{{(\d+)Ê.+}.", RegexOptions.Compiled | RegexOptions.Singleline);

    private void AnalyzeLines(IVsTextLines textLines)
    {
        // The buffer stays locked for the whole scan, so the line count and the line texts agree.
        // The finally block releases it even when a call throws.
        ErrorHandler.ThrowOnFailure(textLines.LockBufferEx(0));

        // parses the buffer
        try
        {
            // gets number of lines
            int linesCount;
            ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out linesCount));

            ScanState state = ScanState.SeekingHeader;

            // A fresh value is started after each block is added to the list.
            TextSpanAndCookie tsnci = new TextSpanAndCookie();

            for (int iLine = 0; iLine < linesCount; ++iLine)
            {
                // gets line length
                int cbLine;
                ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(iLine, out cbLine));

                // gets whole line
                string line;
                ErrorHandler.ThrowOnFailure(textLines.GetLineText(iLine, 0, iLine, cbLine, out line));

                switch (state)
                {
                    // gets first coded block
                    case ScanState.SeekingHeader:
                        {
                            Match match = chunkHeader.Match(line);
                            if (match.Success)
                            {
                                // The header's digits become the cookie reported with the block.
                                // Invariant culture keeps the parse independent of the user's
                                // locale.
                                tsnci.ulHTMLCookie = UInt32.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                                tsnci.CodeSpan = new TextSpan();
                                tsnci.CodeSpan.iStartLine = iLine + 1;
                                tsnci.CodeSpan.iStartIndex = 0;

                                state = ScanState.InBlock;
                            }
                        }
                        break;

                    // waits for end of the block
                    case ScanState.InBlock:
                        {
                            // code chunk end
                            string trimmed = line.Trim();
                            // A block whose end marker never appears before the end of the buffer
                            // is not added.
                            if (trimmed.StartsWith("{/", StringComparison.InvariantCultureIgnoreCase))
                            {
                                tsnci.CodeSpan.iEndLine = iLine - 1;
                                textLines.GetLengthOfLine(tsnci.CodeSpan.iEndLine, out tsnci.CodeSpan.iEndIndex);
                                codeBlocks.Add(tsnci);

                                tsnci = new TextSpanAndCookie();
                                state = ScanState.SeekingHeader;
                            }
                        }
                        break;
                }
            }
        }
        finally
        {
            textLines.UnlockBufferEx(0);
        }
    }

    #endregion

    #region IVsEnumCodeBlocks members

    public int Clone(out IVsEnumCodeBlocks ppEnum)
    {
        ppEnum = new CodeBlockEnumerator(this);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets the next celt blocks of code, starting with the current one.
    /// </summary>
    /// <param name="celt">How many items to get (should be 1).</param>
    /// <param name="rgelt">Information about the retrieved item(s).</param>
    /// <param name="pceltFetched">How many entries were fetched.</param>
    /// <returns>S_OK, S_FALSE or an error code.</returns>
    public int Next(uint celt, TextSpanAndCookie[] rgelt, out uint pceltFetched)
    {
        // A request for zero blocks succeeds with nothing fetched. It is checked before the array,
        // so a null array is accepted here.
        if (celt == 0)
        {
            pceltFetched = 0;
            return VSConstants.S_OK;
        }

        if (rgelt == null || rgelt.Length == 0)
            throw new ArgumentNullException("rgelt");

        // The comparison is done as long, so a count above int.MaxValue is not read as a small
        // number.
        if (rgelt.Length < celt)
            throw new ArgumentException("rgelt");

        // skips to the corresponding idex
        pceltFetched = 0;
        while (currentBlock < codeBlocks.Count && pceltFetched < celt)
        {
            rgelt[pceltFetched].ulHTMLCookie = codeBlocks[currentBlock].ulHTMLCookie;
            rgelt[pceltFetched].CodeSpan = codeBlocks[currentBlock].CodeSpan;
            currentBlock++;
            pceltFetched++;
        }

        // S_FALSE means fewer than celt blocks remained; pceltFetched still says how many entries
        // were written.
        if (pceltFetched != celt)
            return VSConstants.S_FALSE;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Rewind our position, the current block will be the first one again.
    /// </summary>
    public int Reset()
    {
        currentBlock = 0;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Skip celt blocks.
    /// </summary>
    /// <param name="celt">How many elements to skip.</param>
    public int Skip(uint celt)
    {
        // Skipping past the end, or a count that turns negative in the int cast, leaves the
        // position at the end, so Next returns nothing.
        currentBlock += (int)celt;
        if (currentBlock > codeBlocks.Count || currentBlock < 0)
            currentBlock = codeBlocks.Count;
        return VSConstants.S_OK;
    }

    #endregion
}
