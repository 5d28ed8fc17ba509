using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// Walks the colorizer's tokens across lines from a start position. Token 0 is the token at the
/// start column (column -1 is the end of the line); higher indexes go backwards through the text
/// when the cursor is backward, forwards otherwise, and negative indexes go the other way.
/// </summary>
internal sealed class TokenCursor
{
    private struct Place
    {
        public int Line, Index;
    }

    private readonly PhpSource source;
    private readonly IVsTextLines textLines;
    private readonly int lineCount;
    // Shared by all slices of one cursor: tokens per line, and for plain text lines the scanner
    // and its state at the start of each scanned line.
    private readonly Dictionary<int, TokenInfo[]> lineTokens;
    private readonly List<int> lineStates;
    private readonly PhpScanner scanner;

    private readonly int startLine, startColumn;
    private readonly bool backward;
    private readonly List<Place?> ahead = new List<Place?>(), behind = new List<Place?>();

    public TokenCursor(PhpSource source, int line, int column, bool backward)
        : this(source, source.GetTextLines(), null, line, column, backward)
    {
    }

    public TokenCursor(IVsTextLines textLines, int line, int column, bool backward)
        : this(null, textLines, null, line, column, backward)
    {
    }

    private TokenCursor(PhpSource source, IVsTextLines textLines, TokenCursor shared, int line, int column, bool backward)
    {
        this.source = source;
        this.textLines = textLines;
        this.startLine = line;
        this.startColumn = column;
        this.backward = backward;
        if (shared != null)
        {
            lineCount = shared.lineCount;
            lineTokens = shared.lineTokens;
            lineStates = shared.lineStates;
            scanner = shared.scanner;
        }
        else
        {
            lineCount = source != null ? source.GetLineCount() : EditorHelpers.GetLineCount(textLines);
            lineTokens = new Dictionary<int, TokenInfo[]>();
            if (source == null)
            {
                lineStates = new List<int> { 0 };
                scanner = new PhpScanner();
            }
        }
        ahead.Add(FindStart());
    }

    /// <summary>
    /// The line the cursor starts on.
    /// </summary>
    public int StartLine
    {
        get { return startLine; }
    }

    /// <summary>
    /// The column the cursor starts at on <see cref="StartLine"/>.
    /// </summary>
    public int StartColumn
    {
        get { return startColumn; }
    }

    /// <summary>
    /// A cursor over the same tokens starting at another position.
    /// </summary>
    public TokenCursor Slice(int line, int column, bool backward)
    {
        return new TokenCursor(source, textLines, this, line, column, backward);
    }

    /// <summary>
    /// Whether the token is code: neither whitespace nor a comment.
    /// </summary>
    internal static bool IsSignificant(TokenInfo token)
    {
        return token.Type != TokenType.WhiteSpace && token.Type != TokenType.Comment && token.Type != TokenType.LineComment;
    }

    public IVsTextLines GetTextLines()
    {
        return textLines;
    }

    public string GetLineText(int line)
    {
        return source != null ? source.GetLine(line) : EditorHelpers.GetLineText(textLines, line);
    }

    /// <returns>The token or <c>null</c> past either end of the text.</returns>
    public TokenInfo GetToken(int index)
    {
        Place? place = Walk(index);
        return place.HasValue ? GetLineTokens(place.Value.Line)[place.Value.Index] : null;
    }

    /// <returns>The line of the token or -1 past either end of the text.</returns>
    public int GetLine(int index)
    {
        Place? place = Walk(index);
        return place.HasValue ? place.Value.Line : -1;
    }

    public string GetText(int index)
    {
        Place? place = Walk(index);
        return place.HasValue ? EditorHelpers.GetTokenText(GetLineTokens(place.Value.Line)[place.Value.Index], GetLineText(place.Value.Line)) : null;
    }

    /// <summary>
    /// The span of the token; the end index is exclusive.
    /// </summary>
    public TextSpan GetSpan(int index)
    {
        Place? place = Walk(index);
        if (!place.HasValue)
            return EditorHelpers.InvalidSpan;

        TokenInfo token = GetLineTokens(place.Value.Line)[place.Value.Index];
        return new TextSpan
        {
            iStartLine = place.Value.Line,
            iStartIndex = token.StartIndex,
            iEndLine = place.Value.Line,
            iEndIndex = token.EndIndex + 1
        };
    }

    private Place? Walk(int index)
    {
        List<Place?> places = index >= 0 ? ahead : behind;
        int count = index >= 0 ? index + 1 : -index;
        int step = (index >= 0) == backward ? -1 : 1;
        while (places.Count < count)
        {
            Place? last = places.Count > 0 ? places[places.Count - 1] : ahead[0];
            places.Add(last.HasValue ? Step(last.Value, step) : null);
        }
        return places[count - 1];
    }

    private Place? Step(Place place, int step)
    {
        int line = place.Line, index = place.Index + step;
        while (line >= 0 && line < lineCount)
        {
            TokenInfo[] tokens = GetLineTokens(line);
            if (index >= 0 && index < tokens.Length)
                return new Place { Line = line, Index = index };

            line += step;
            index = step > 0 ? 0 : (line >= 0 ? GetLineTokens(line).Length - 1 : -1);
        }
        return null;
    }

    /// <summary>
    /// The token containing the start column, or the nearest one in the cursor's direction.
    /// </summary>
    private Place? FindStart()
    {
        if (startLine < 0 || startLine >= lineCount)
            return null;

        TokenInfo[] tokens = GetLineTokens(startLine);
        int last = -1;
        for (int i = 0; i < tokens.Length; i++)
        {
            if (startColumn == -1 ? i == tokens.Length - 1 : tokens[i].EndIndex >= startColumn)
            {
                if (startColumn == -1 || tokens[i].StartIndex <= startColumn || !backward)
                    return new Place { Line = startLine, Index = i };
                break;
            }
            last = i;
        }

        // Nothing at the column: the cursor starts on the neighbouring token in its direction.
        return Step(new Place { Line = startLine, Index = backward ? last + 1 : tokens.Length - 1 }, backward ? -1 : 1);
    }

    private TokenInfo[] GetLineTokens(int line)
    {
        TokenInfo[] tokens;
        if (lineTokens.TryGetValue(line, out tokens))
            return tokens;

        if (source != null)
            return lineTokens[line] = source.GetLineTokens(line);

        // Plain text lines are scanned here from the first line on, carrying the scanner state
        // from line to line as the colorizer does.
        for (int scanned = lineStates.Count - 1; scanned <= line; scanned++)
        {
            string text = EditorHelpers.GetLineText(textLines, scanned) ?? string.Empty;
            var list = new List<TokenInfo>();
            int state = lineStates[scanned];
            scanner.SetSource(text, 0);
            for (var info = new TokenInfo(); scanner.ScanTokenAndProvideInfoAboutIt(info, ref state); info = new TokenInfo())
                list.Add(info);
            lineStates.Add(state);
            lineTokens[scanned] = list.ToArray();
        }
        return lineTokens[line];
    }
}
