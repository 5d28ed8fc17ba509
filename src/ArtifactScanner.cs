/*
 * Tokenizes a text and yields one artifact for each token equal to the commentToken or
 * docCommentToken value, holding that token's position and text. EnumerateArtifacts drives
 * Advance, which stores each token in current so that AtEnd can compare it to EOF. ScanArtifact
 * reads the tokenizer's position and text for the token just read, so it must run before the next
 * Advance.
 */
using System.Collections.Generic;
using System.IO;
using HtmlAgilityPack.Artifacts;
using PHP.Core.Parsers;
using PHP.VisualStudio.PhalangerLanguageService;

internal sealed partial class ArtifactScanner
{
    public IEnumerable<IArtifact> EnumerateArtifacts()
    {
        const Tokens commentToken = (Tokens)232;
        const Tokens docCommentToken = (Tokens)233;

        // Because the loop is do-while, a token is read before the EOF check, so even an empty
        // text calls Advance once.
        do
        {
            Tokens token = Advance();
            if (token == commentToken || token == docCommentToken)
                yield return ScanArtifact();
        }
        while (!AtEnd());
    }

    /// <summary>
    /// The tokenizer is created once in the constructor, so a second enumeration resumes from its
    /// current state rather than from the start of the text.
    /// </summary>
    private readonly Tokenizer tokenizer;
    private Tokens current;

    public ArtifactScanner(string text)
    {
        tokenizer = new Tokenizer(new StringReader(text), PhpScanner.LexerFeatures);
    }

    private Tokens Advance()
    {
        return current = tokenizer.GetNextToken();
    }

    private bool AtEnd()
    {
        return current == Tokens.EOF;
    }

    private IArtifact ScanArtifact()
    {
        return new Artifact(tokenizer.TokenPosition, tokenizer.TokenText);
    }

    /// <summary>
    /// A comment of the text: where it is and what it says.
    /// </summary>
    internal sealed class Artifact : IArtifact
    {
        public readonly Position Position;
        public readonly string Text;

        public Artifact(Position position, string text)
        {
            Position = position;
            Text = text;
        }
    }
}
