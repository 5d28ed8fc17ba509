/*
 * Drives PhpScanner line by line the way the editor's colorizer does, and checks the text, type
 * and colour of the tokens it reports for markup, PHP keywords, variables, numbers, strings and
 * comments. The integer state passed through Colour is the only thing carried from one line to the
 * next. The second test uses that state to check that a double-quoted string left open on one line
 * continues on the next, and that the same text scanned from a fresh state is markup.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using PHP.VisualStudio.PhalangerLanguageService;
using Xunit;

public class ColouringTests
{
    /// <summary>
    /// These casts stand for colours TokenColor has no named member for; the assertions only
    /// compare them for equality with what the scanner reports.
    /// </summary>
    static readonly TokenColor TagName = (TokenColor)10, AttributeValue = (TokenColor)9, Variable = (TokenColor)16;

    // Colours lines as the editor's colorizer does: SetSource for each line, then tokens until none
    // is left, the state handed from each line to the next.
    static List<(string, TokenType, TokenColor)> Colour(PhpScanner scanner, ref int state, params string[] lines)
    {
        var tokens = new List<(string, TokenType, TokenColor)>();
        // One TokenInfo is reused for every token, and each tuple copies its fields out before the
        // next scan overwrites them.
        var info = new TokenInfo();
        foreach (var line in lines)
        {
            // The second argument is the offset scanning starts at, so each line is scanned from
            // its first character.
            scanner.SetSource(line, 0);
            // EndIndex is inclusive, so the length is EndIndex - StartIndex + 1: a token at 0..1
            // gives a two-character substring.
            while (scanner.ScanTokenAndProvideInfoAboutIt(info, ref state))
                tokens.Add((line.Substring(info.StartIndex, info.EndIndex - info.StartIndex + 1), info.Type, info.Color));
        }
        return tokens;
    }

    [Fact]
    public void Colours_html_keywords_variables_literals_and_comments()
    {
        int state = 0;
        // From state 0 the first line is markup until its closing '<?php', and the lines after it
        // are scanned as code.
        var tokens = Colour(new PhpScanner(), ref state,
            "<p>Hi</p><br/><img src=a.png><?php",
            "if ($x == 0x1F) echo 'yes'; // done",
            "/* a comment",
            "on two lines */ $y = 1.5;",
            "echo $y;  \r\n");

        Assert.Contains(("p", TokenType.Identifier, TagName), tokens);
        Assert.Contains(("Hi", TokenType.Text, TokenColor.Text), tokens);
        Assert.Contains(("a.png", TokenType.Text, AttributeValue), tokens);
        Assert.Contains(("if", TokenType.Keyword, TokenColor.Keyword), tokens);
        Assert.Contains(("$x", TokenType.Identifier, Variable), tokens);
        Assert.Contains(("0x1F", TokenType.Literal, TokenColor.Number), tokens);
        Assert.Contains(("'yes'", TokenType.String, TokenColor.String), tokens);
        Assert.Contains(("// done", TokenType.LineComment, TokenColor.Comment), tokens);
        // The block comment opened on this line is still a Comment on the next line only through
        // the state Colour hands on.
        Assert.Contains(("/* a comment", TokenType.Comment, TokenColor.Comment), tokens);
        Assert.Contains(("on two lines */", TokenType.Comment, TokenColor.Comment), tokens);
        Assert.Contains(("$y", TokenType.Identifier, Variable), tokens);
        Assert.Contains(("1.5", TokenType.Literal, TokenColor.Number), tokens);
        // trailing spaces stay whitespace apart from the line break
        Assert.Contains(("  ", TokenType.WhiteSpace, TokenColor.Text), tokens);
    }

    [Fact]
    public void Unterminated_string_leaves_the_string_state_for_the_next_line()
    {
        var scanner = new PhpScanner();
        // inCode takes the state left after a bare '<?php', inString the state left by an open
        // double-quoted string, and fresh stays at the start-of-file state.
        int inCode = 0, inString = 0, fresh = 0;
        Colour(scanner, ref inCode, "<?php");
        Assert.Contains(("one", TokenType.String, TokenColor.String), Colour(scanner, ref inString, "<?php $s = \"one"));
        // An open string must leave a state other than plain code, or the next line could not be
        // told apart from code.
        Assert.NotEqual(inCode, inString);

        // The continued line's closing quote comes as a separate String token, and ';' after it is
        // already a code delimiter.
        Assert.Equal(new[] { ("two", TokenType.String, TokenColor.String), ("\"", TokenType.String, TokenColor.String), (";", TokenType.Delimiter, TokenColor.Text) },
            Colour(scanner, ref inString, "two\";"));
        // Once the string is closed the state equals the plain-code state again.
        Assert.Equal(inCode, inString);
        // the same line at the start of a file is HTML
        Assert.Equal(new[] { ("two\";", TokenType.Text, TokenColor.Text) }, Colour(scanner, ref fresh, "two\";"));
    }
}
