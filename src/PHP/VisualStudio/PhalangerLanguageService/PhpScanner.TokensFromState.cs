using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using PHP.Core;
using PHP.Core.Parsers;

namespace PHP.VisualStudio.PhalangerLanguageService
{
	/// <summary>
	/// Custom scanner for VS.
	/// Uses PHP classic lexer (non-threadsafe) to provide lexical information.
	/// </summary>
	public sealed partial class PhpScanner : IScanner
	{
		private readonly Tokenizer lexer = new Tokenizer(System.IO.TextReader.Null, LexerFeatures);
		private readonly AdditionalScanningInfo constantStringScanning = new AdditionalScanningInfo();
		private readonly MarkupScanner markup = new MarkupScanner();

		/// <summary>
		/// The position after a token of the given text, kept within the buffer.
		/// </summary>
		private static int GetBufferPosition(int position, int bufferLength, string tokenText)
		{
			return Math.Min(position + tokenText.Length, bufferLength);
		}

		/// <summary>
		/// Called during the tokenization of the line in order for the colorizer to retrieve information 
		/// of each parsed token.
		/// </summary>
		public IEnumerable<TokenInfo> ScanTokensFromState(string source, int offset)
		{
			TokenInfo tokenInfo = new TokenInfo();
			SourceTextReader reader = new SourceTextReader(source, offset);
			int previousTokenEndPosition = offset; // first character after previous token

			// Initialize and restore Tokenizer state using the last committed compressed state:
			lexer.Initialize(reader, Lexer.LexicalStates.INITIAL, true);
			// The string scanner state must be restored before its start index is looked up,
			// because currentState is then moved to that start.
			constantStringScanning.RestoreState(currentState);
			currentState = constantStringScanning.GetStateStart(currentState);
			// The lexer resumes from the compressed state at the index of the outermost committed
			// state.
			lexer.RestoreCompressedState(states[currentState]);

			bool reachedStateBoundary = false;

			while (!reachedStateBoundary)
			{
				// Scan the next token
				Tokens lastToken = lexer.RealToken;
				Tokens type = lexer.GetNextToken();
				TokenCategory category = lexer.TokenCategory;

				// Find an action for current state and token
				if (type == Tokens.AT_STATE)
				{
					// Reaching a state boundary ends the loop after this token, so each call scans
					// up to one saved state.
					reachedStateBoundary = true;

					// Create current compressed state representation
					Tokenizer.CompressedState state = lexer.GetCompressedState();

					// Unfinished string states report the pending text as string tokens so it is
					// still coloured.
					switch (lexer.CurrentLexicalState)
					{
						case Lexer.LexicalStates.BACKQUOTED_STRING:
							type = Tokens.UndecidedTokenType1;
							category = TokenCategory.String;
							break;

						case Lexer.LexicalStates.DOUBLE_QUOTED_STRING:
							type = Tokens.UndecidedTokenType2;
							category = TokenCategory.String;
							break;

						case Lexer.LexicalStates.HEREDOC:
							type = Tokens.UndecidedTokenTypeHeredoc;
							category = TokenCategory.StringCode;
							break;
					}

					// Compress the current state
					if (!stateIndexes.TryGetValue(state, out currentState))
					{
						// Equal states share one index, which keeps states free of
						// duplicates.
						stateIndexes.Add(state, currentState = states.Count);
						states.Add(state);
					}

					// Move to the top parent
					currentState = constantStringScanning.GetStateEnd(currentState);

					// Stop if there is no token to report
					if (type == Tokens.AT_STATE) continue;
				}

				// Inline HTML is handed to the markup scanner, which colours its tags and attributes.
				if (type == Tokens.T_INLINE_HTML)
				{
					markup.SetSource(lexer.TokenText, previousTokenEndPosition);
					for (int markupState = 0; markup.HasMoreTokens(); )
					{
						markup.ScanToken(tokenInfo, ref markupState);
						yield return tokenInfo;
					}
					previousTokenEndPosition = GetBufferPosition(previousTokenEndPosition, reader.GetReadBuffer().Length, lexer.TokenText);
					continue;
				}

				AdditionalScanningInfo additionalScanningInfo = null;

				// Constant strings and backquoted text are split into finer tokens by a secondary
				// scanner instead of being reported whole.
				if (type == Tokens.T_CONSTANT_ENCAPSED_STRING)
				{
					additionalScanningInfo = this.constantStringScanning;
				}
				else if (type == Tokens.UndecidedTokenType1)
				{
					additionalScanningInfo = new EmbeddedTokenScanner();
				}

				if (additionalScanningInfo != null)
				{
					additionalScanningInfo.SetTokenText(lexer.TokenText, previousTokenEndPosition);

					while (additionalScanningInfo.GetNextState())
					{
						if (!additionalScanningInfo.FillTokenInfo(tokenInfo, ref currentState))
						{
							// The secondary scanner can stop scanning the line, ending the
							// sequence.
							yield break;
						}

						yield return tokenInfo;
					}

					// The position still advances past the whole token text once its pieces are
					// reported.
					previousTokenEndPosition = GetBufferPosition(previousTokenEndPosition, reader.GetReadBuffer().Length, lexer.TokenText);
					continue;
				}

				// Set TokenInfo values and return token.
				tokenInfo.StartIndex = previousTokenEndPosition;
				previousTokenEndPosition = GetBufferPosition(previousTokenEndPosition, reader.GetReadBuffer().Length, lexer.TokenText);
				// EndIndex is inclusive, so it is one before the next start.
				tokenInfo.EndIndex = previousTokenEndPosition - 1;

				this.AssignSpecificProperties(type, category, tokenInfo, lastToken);

				if (category == TokenCategory.WhiteSpace && tokenInfo.Token == (int)Tokens.T_WHITESPACEANDNEWLINE)
				{
					// Trailing line break characters are split off so the whitespace token and the
					// newline are reported separately; e.g. "  \r\n" at 10 gives 10..11 then
					// newline 12..13.
					int currentTokenEnd = lexer.TokenText.TrimEnd('\r', '\n').Length;
					int lineEndLength = tokenInfo.EndIndex - tokenInfo.StartIndex + 1 - currentTokenEnd;
					tokenInfo.EndIndex -= lineEndLength;

					yield return tokenInfo;

					if (lineEndLength != 0)
					{
						tokenInfo.StartIndex = tokenInfo.EndIndex + 1;
						tokenInfo.EndIndex += lineEndLength;
						// The same TokenInfo instance is reused, so the whitespace token must be
						// consumed before these fields are overwritten.
						tokenInfo.Color = TokenColor.Text;
						tokenInfo.Type = TokenType.WhiteSpace;
						tokenInfo.Trigger = TokenTriggers.None;
						tokenInfo.Token = (int)Tokens.T_NEWLINE;

						yield return tokenInfo;
					}
				}
				else
				{
					yield return tokenInfo;
				}
			}
		}
	}	
}
