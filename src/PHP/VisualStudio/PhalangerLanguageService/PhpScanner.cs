using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using PHP.Core.Parsers;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	#region PhpScanner

	/// <summary>
	/// Feeds the editor one token at a time for the text given to SetSource. SetSource must run
	/// before ScanTokenAndProvideInfoAboutIt, since the enumerator field is unset until then.
	/// </summary>
	public sealed partial class PhpScanner : IScanner
	{
		#region Private Fields

		/// <summary>
		/// The lexer with indexed around lexing algorithm.
		/// </summary>
		private IEnumerator<TokenInfo> enumerator;
		/// <summary>
		/// The state of the Lexer.
		/// </summary>
		private int currentState;
		#endregion
				
		#region Public Constants

		/// <summary>
		/// Tokenizer features.
		/// </summary>
		public const Tokenizer.Features LexerFeatures = (Tokenizer.Features)35;

		#endregion

		#region Public Constructor

        /// <summary>
        /// Reads from an empty reader, so it is only a source for the tokenizer's starting
        /// compressed state.
        /// </summary>
        private readonly Tokenizer dummyTokenizer = new Tokenizer(System.IO.TextReader.Null, LexerFeatures);
		
		/// <summary>
		/// 	<para>
		/// The basic scanner.It is equipped with the <see cref="Tokenizer"/>. The 
		/// scanner handles change in lexical states inside the enviornment created.
		///		</para>
		/// </summary>
		public PhpScanner()
		{
            // Field initializers run before the constructor body whatever their position in the
            // class, so states already exists here even though it is declared further down.
            states.Add(dummyTokenizer.GetCompressedState());
            // The starting state gets index 0, so an editor state of 0 maps to the tokenizer's
            // initial state. The list maps index to state and the dictionary maps state back to
            // index.
            stateIndexes[states[0]] = 0;
		}

		#endregion // Public Constructor

	    private readonly Dictionary<Tokenizer.CompressedState, int> stateIndexes = new Dictionary<Tokenizer.CompressedState, int>(50);
        private readonly List<Tokenizer.CompressedState> states = new List<Tokenizer.CompressedState>(50); 

		#region Public Methods

		/// <summary>
		/// Returns the information about the next token scanned based on the line, state of the scanner
		/// and the enviornment set by SetSource method.
		/// </summary>
		/// <param name="tokenInfo">
		///   <para>
		/// A Token instance which needs to be supplied with the information about the next 
		/// token in the enviornment that is set. This is an instance of the Token class which is part of
		/// the framework from Microsoft.VisualStudio.Package. The token info about the token read is 
		/// returned in the token class.
		///  </para>
		///  </param>
		/// <param name="state">
		/// An integer that represents the state of the scanner for the line being scanned.
		/// </param>
		/// <returns>
		/// A bool to indicate whether the end of the line has been reached or not.
		/// </returns>
		///

        public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
        {
            // ScanTokensFromState reads and updates currentState, so the state handed back is the one
            // after this token.
            // The markup scanner keeps its state in the high bits; the rest is the lexer's state index.
            markup.DecodeState(state);
            currentState = MarkupScanner.StripStateBits(state);
            if (enumerator.MoveNext())
            {
                state = markup.EncodeState(currentState);

                // The editor owns the TokenInfo object, so its fields are filled in rather than
                // the object being replaced.
                var currentToken = enumerator.Current;
                tokenInfo.Color = currentToken.Color;
                tokenInfo.EndIndex = currentToken.EndIndex;
                tokenInfo.StartIndex = currentToken.StartIndex;
                tokenInfo.Token = currentToken.Token;
                tokenInfo.Trigger = currentToken.Trigger;
                tokenInfo.Type = currentToken.Type;

                return true;
            }
            
            // False tells the editor that no tokens are left for this source.
            state = markup.EncodeState(currentState);
            return false;
        }

		/// <summary>
		/// Sets the source on which the scanner has to work.
		/// </summary>
		/// <param name="source">
		/// The source as a string.
		/// </param>
		/// <param name="offset">
		/// The offset where the scanner should start.
		/// </param>  
		public void SetSource(string source, int offset)
		{
            // ScanTokensFromState is an iterator, so no lexing happens until the first MoveNext. Each
            // call drops the previous enumerator and starts again from the beginning.
            enumerator = ScanTokensFromState(source, offset).GetEnumerator();
        }

		#endregion

        private IEnumerable<TokenInfo> Tokenize(string source, int beginning)
        {
            // The string is lexed from the offset on, and the offset shifts the reported positions
            // back to positions in the whole string.
            var tokenizer = new Tokenizer(new System.IO.StringReader(source.Substring(beginning)), LexerFeatures);

            while (tokenizer.ReadNextToken())
            {
                var tokenInfo = new TokenInfo();

                // Offsets a token's start by the given amount. Example: a start of 5 with an
                // offset of 40 gives 45.
                int tokenStartAdjusted = AdjustForHtmlColorMissing(tokenizer.TokenPosition.Start, source.Length, beginning);

                tokenInfo.StartIndex = tokenStartAdjusted;
                // EndIndex is inclusive: a start of 4 and a length of 3 give an end of 6.
                tokenInfo.EndIndex = tokenStartAdjusted + tokenizer.TokenPosition.Length - 1;

                Tokens token = tokenizer.TokenType;

                switch (token)
                {
                    case Tokens.T_OPEN_TAG:
                    case Tokens.T_OPEN_TAG_WITH_ECHO:
                    case Tokens.T_SINGLE_LINE_COMMENT:
                    case Tokens.T_MULTI_LINE_COMMENT:
                        // This continue applies to the while loop, so open tags and comments
                        // produce no TokenInfo at all.
                        continue;
                    case Tokens.T_CLOSE_TAG:
                        // This break only leaves the switch, so close tags are still classified
                        // and yielded.
                        break;
                }

                // The previous token is passed on because one token's trigger depends on what came
                // before it.
                AssignSpecificProperties(token, tokenizer.TokenCategory, tokenInfo, tokenizer.LastToken);
                
                yield return tokenInfo;
            }
        }

	    /// <summary>
	    /// Pulls the position back by 2 only when it lands exactly two past the end. Example:
	    /// length 10, offset 0, start 12 gives 10; start 11 stays 11.
	    /// </summary>
	    private int AdjustForHtmlColorMissing(int tokenStart, int sourceLength, int beginning)
        {
            if (tokenStart + beginning == sourceLength + 2)
            {
                beginning -= 2;
            }

            return tokenStart + beginning;
        }

        private void AssignSpecificProperties(Tokens token, TokenCategory tokenCategory, TokenInfo tokenInfo, Tokens lastToken)
        {
            tokenInfo.Token = (int)token;
            // The trigger is reset first so that the later |= additions start from None.
            tokenInfo.Trigger = TokenTriggers.None;

            switch (tokenCategory)
            {
                case TokenCategory.Keyword:
                    tokenInfo.Type = TokenType.Keyword;
                    tokenInfo.Color = TokenColor.Keyword;
                    break;

                case TokenCategory.String:
                    tokenInfo.Type = TokenType.String;
                    tokenInfo.Color = TokenColor.String;
                    break;

                case TokenCategory.Number:
                    tokenInfo.Type = TokenType.Literal;
                    tokenInfo.Color = TokenColor.Number;
                    break;

                case TokenCategory.Delimiter:
                    tokenInfo.Type = TokenType.Delimiter;
                    tokenInfo.Color = TokenColor.Text;

                    switch (token)
                    {
                        case Tokens.T_COMMA: tokenInfo.Trigger = TokenTriggers.ParameterNext; break;
                        case Tokens.T_OPEN_BRACKET: tokenInfo.Trigger = TokenTriggers.ParameterStart | TokenTriggers.MatchBraces; break;
                        case Tokens.T_CLOSE_BRACKET: tokenInfo.Trigger = TokenTriggers.ParameterEnd | TokenTriggers.MatchBraces; break;
                        case Tokens.T_CLOSE_CURLY_BRACES: case Tokens.T_OPEN_CURLY_BRACES: case Tokens.T_CLOSE_SQUARE_BRACES:
                            tokenInfo.Trigger = TokenTriggers.MatchBraces; break;
                        // Delimiters not listed here keep the None trigger set above.
                        case Tokens.T_OPEN_SQUARE_BRACES: tokenInfo.Trigger = TokenTriggers.MemberSelect | TokenTriggers.MatchBraces; break;
                    }

                    // other operands will have set Trigger None
                    break;

                case TokenCategory.Identifier:
                    tokenInfo.Type = TokenType.Identifier;
                    tokenInfo.Color = TokenColor.Identifier;
                    tokenInfo.Trigger = TokenTriggers.MemberSelect;
                    break;

                case TokenCategory.Operator:
                    tokenInfo.Type = TokenType.Operator;
                    tokenInfo.Color = TokenColor.Text;

                    switch (token)
                    {
                        case Tokens.T_DOLLAR:   // op
                        case (Tokens)214:
                        case (Tokens)240:
                            tokenInfo.Trigger = TokenTriggers.MemberSelect;
                            break;
                    }
                    break;

                case TokenCategory.WhiteSpace:
                    tokenInfo.Type = TokenType.WhiteSpace;
                    tokenInfo.Color = TokenColor.Text;
                    break;

                case TokenCategory.Html:
                    tokenInfo.Type = TokenType.Text;
                    // This colour and the other integer casts below have no named TokenColor
                    // member; the number is passed to the editor as given.
                    tokenInfo.Color = (TokenColor)7;
                    break;

                case TokenCategory.Comment:
                    tokenInfo.Type = TokenType.Comment;
                    tokenInfo.Color = TokenColor.Comment;
                    break;

                case TokenCategory.LineComment:
                    tokenInfo.Type = TokenType.LineComment;
                    tokenInfo.Color = TokenColor.Comment;

                    break;

                case TokenCategory.StringCode:
                    tokenInfo.Type = TokenType.String;
                    tokenInfo.Color = (TokenColor)14;
                    // This returns early, so string code never gets the MemberSelect additions
                    // below.
                    return;

                case TokenCategory.ScriptTags:
                    tokenInfo.Type = TokenType.Text;
                    tokenInfo.Color = (TokenColor)15;
                    break;

                case TokenCategory.Variable:
                    tokenInfo.Type = TokenType.Identifier;
                    tokenInfo.Color = (TokenColor)16;
                    break;

                default:
                    tokenInfo.Type = TokenType.Text;
                    tokenInfo.Color = TokenColor.Text;
                    break;
            }

            // part of tokens that need scope to be specified

            if (IsTriggerToken(token) ||
                tokenInfo.Type == TokenType.Keyword || token == (Tokens)174 ||
                token == Tokens.T_DOLLAR || token == (Tokens)256)
            {
                // The bit is OR-ed in, so a token keeps earlier triggers. An opening bracket, for
                // example, stays ParameterStart and MatchBraces and also gains MemberSelect.
                tokenInfo.Trigger |= TokenTriggers.MemberSelect;
            }

            // This token gets MemberSelect only when the previous token is one of the listed ones.
            if (token == (Tokens)235)
            {
                switch (lastToken)
                {
                    case (Tokens)165:
                    case (Tokens)201:
                    case (Tokens)204:
                    case (Tokens)213:
                    case (Tokens)248:
                    case (Tokens)257:
                        tokenInfo.Trigger |= TokenTriggers.MemberSelect;
                        break;
                }
            }
        }

        /// <summary>
        /// A fixed set of token codes that AssignSpecificProperties treats as MemberSelect
        /// triggers. Any other token returns false.
        /// </summary>
        internal static bool IsTriggerToken(Tokens token)
        {
            switch (token)
            {
                case (Tokens)129:
                case (Tokens)130:
                case (Tokens)131:
                case (Tokens)132:
                case (Tokens)133:
                case (Tokens)139:
                case (Tokens)165:
                case (Tokens)168:
                case (Tokens)172:
                case (Tokens)181:
                case (Tokens)186:
                case (Tokens)199:
                case (Tokens)200:
                case (Tokens)203:
                case (Tokens)204:
                case (Tokens)207:
                case (Tokens)208:
                case (Tokens)209:
                case (Tokens)210:
                case (Tokens)216:
                case (Tokens)217:
                case (Tokens)219:
                case (Tokens)220:
                case (Tokens)221:
                case (Tokens)222:
                case (Tokens)224:
                case (Tokens)225:
                case (Tokens)243:
                case (Tokens)260:
                case (Tokens)261:
                case (Tokens)262:
                case (Tokens)263:
                case (Tokens)264:
                case (Tokens)270:
                case (Tokens)271:
                case (Tokens)274:
                case (Tokens)287:
                case (Tokens)288:
                case (Tokens)291:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tokens that name something: identifiers and variables.
        /// </summary>
        internal static bool IsNameToken(Tokens token)
        {
            return token == Tokens.T_STRING || token == Tokens.T_VARIABLE;
        }

        /// <summary>
        /// Tokens that can stand before the "(" of a call: names and the constructs written like calls.
        /// </summary>
        internal static bool IsValidTokenForMethodName(Tokens token)
        {
            switch (token)
            {
                case Tokens.T_ISSET:
                case Tokens.T_EMPTY:
                case Tokens.T_UNSET:
                case Tokens.T_EVAL:
                case Tokens.T_EXIT:
                case Tokens.T_ARRAY:
                case Tokens.T_LIST:
                    return true;
            }
            return IsNameToken(token);
        }

        internal interface IScannerControl
        {
            void SetSource(string source, int offset);
            bool HasMoreTokens();
            bool ScanToken(TokenInfo tokenInfo, ref int state);
        }
    
	}

	#endregion
}
