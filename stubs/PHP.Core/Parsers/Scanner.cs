// Stand-in for the PHP compiler library's scanner (see stubs/PHP.Core/PHP.Core.csproj): the parser's token source; tags and comments go to a sink.
using System.IO;
using PHP.Core.AST;

namespace PHP.Core.Parsers
{
    /// <summary>Told by the scanner of each open and close tag and comment it passes over.</summary>
    public interface ICommentsSink
    {
        void OnOpenTag(Scanner scanner, Position position);
        void OnCloseTag(Scanner scanner, Position position);
        void OnLineComment(Scanner scanner, Position position);
        void OnComment(Scanner scanner, Position position);
        void OnPhpDocComment(Scanner scanner, PHPDocBlock phpDocBlock);
    }

    /// <summary>
    /// Reads the tokens of a PHP text for the parser. Comments and "&lt;?php" tags are passed to the sink and not
    /// returned; "&lt;?=" and "?&gt;" are passed to the sink and returned. Positions start at the initial position.
    /// </summary>
    public sealed class Scanner
    {
        private readonly Tokenizer lexer;
        private readonly Position initial;
        private readonly ICommentsSink sink;

        public Scanner(Position initial, TextReader reader, SourceUnit sourceUnit, ErrorSink errors, ICommentsSink commentsSink, LanguageFeatures features)
        {
            lexer = new Tokenizer(reader, (Tokenizer.Features)(features & (LanguageFeatures.ShortOpenTags | LanguageFeatures.AspTags)));
            this.initial = initial;
            sink = commentsSink;
            SourceUnit = sourceUnit;
            ErrorSink = errors;
        }

        public SourceUnit SourceUnit { get; }
        public ErrorSink ErrorSink { get; }
        public string TokenText { get; private set; }
        public Position TokenPosition { get; private set; }

        /// <summary>The doc comment before the current token, with nothing but comments between them; null if none.</summary>
        public PHPDocBlock DocComment { get; private set; }

        /// <summary>The next token for the parser; EOF at the end.</summary>
        public Tokens GetNextToken()
        {
            DocComment = null;
            for (;;)
            {
                Tokens token = lexer.GetNextToken();
                TokenText = lexer.TokenText;
                TokenPosition = Map(lexer.TokenPosition);
                switch (token)
                {
                    case Tokens.T_OPEN_TAG:
                        sink?.OnOpenTag(this, TokenPosition);
                        continue;
                    case Tokens.T_OPEN_TAG_WITH_ECHO:
                        sink?.OnOpenTag(this, TokenPosition);
                        return token;
                    case Tokens.T_CLOSE_TAG:
                        sink?.OnCloseTag(this, TokenPosition);
                        return token;
                    case Tokens.T_DOC_COMMENT:
                        DocComment = new PHPDocBlock(TokenText, TokenPosition);
                        sink?.OnPhpDocComment(this, DocComment);
                        continue;
                    case Tokens.T_COMMENT:
                        if (lexer.TokenCategory == TokenCategory.LineComment)
                            sink?.OnLineComment(this, TokenPosition);
                        else
                            sink?.OnComment(this, TokenPosition);
                        continue;
                    case Tokens.T_ERROR:
                        SourceUnit.ReportError(ErrorSink, Parser.SyntaxErrorId, string.Format("Unexpected character '{0}'", TokenText), TokenPosition);
                        continue;
                }
                return token;
            }
        }

        /// <summary>Moves a position of the lexer (from line 1, column 1, offset 0) to start at the initial position.</summary>
        private Position Map(Position p)
        {
            if (p.FirstLine == 1) p.FirstColumn += initial.FirstColumn - 1;
            if (p.LastLine == 1) p.LastColumn += initial.FirstColumn - 1;
            p.FirstLine += initial.FirstLine - 1;
            p.LastLine += initial.FirstLine - 1;
            p.FirstOffset += initial.FirstOffset;
            p.LastOffset += initial.FirstOffset;
            return p;
        }
    }
}
