/*
 * Tokenizes one line of HTML-like markup at a time for editor coloring and carries a ScanState
 * from line to line, packed into the high bits of the integer line state. SetSource loads a line
 * and resets the cursor. Each ScanToken call runs ScanNextToken, which dispatches on the current
 * state to one Scan method; that method consumes characters, returns a TokenKind and sets the next
 * state. ApplyKind then maps the kind to a token type, color and trigger. Read, Peek, Match and
 * Back move a single position cursor over the source.
 */
using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System.CodeDom.Compiler;
using static PHP.VisualStudio.PhalangerLanguageService.PhpScanner;

sealed class MarkupScanner : IScannerControl
{
	/// <summary>
	/// The values run from 0 to 15, which fits the four bits that the state shift leaves below the
	/// sign bit.
	/// </summary>
	internal enum ScanState
	{
		Text = 0,
		AttributeName = 1,
		TagName = 2,
		Comment = 3,
		BeforeAttributeValue = 4,
		DoubleQuotedValue = 5,
		SingleQuotedValue = 6,
		ScriptAttributeName = 7,
		ScriptBeforeAttributeValue = 8,
		ScriptDoubleQuotedValue = 9,
		ScriptContent = 10,
		ScriptTagName = 11,
		ClosingTagName = 12,
		CData = 13,
		AfterAttributeName = 14,
		UnquotedValue = 15,
	}

	/// <summary>
	/// ApplyKind handles most of these kinds; None, Doctype, Entity and ProcessingInstruction reach
	/// its default case and get no type or color there.
	/// </summary>
	internal enum TokenKind
	{
		None = 0,
		Comment = 1,
		Doctype = 2,
		Entity = 3,
		AttributeName = 4,
		AttributeValue = 5,
		TagName = 6,
		ProcessingInstruction = 7,
		TagOpen = 8,
		TagClose = 9,
		EndTagOpen = 10,
		Text = 11,
		Whitespace = 12,
		CData = 13,
		Operator = 14,
		TagWhitespace = 15,
	}

	private string source;

	private ScanState state;

	private int offset;

	private bool inScriptTag;

	/// <summary>
	/// Index where the token being scanned began; ScanNextToken sets it before dispatching and
	/// compares it with position to detect an empty token.
	/// </summary>
	private int tokenStart;

	private int position;

	/// <summary>
	/// Copied from source.Length by Reset; every read stops here.
	/// </summary>
	private int length;

	/// <summary>
	/// Math.Log(15, 2) is about 3.91 and rounds up to 4, so StateShift is 27 and StateMask is ~0
	/// &lt;&lt; 27, which covers the top five bits of the int.
	/// </summary>
	static readonly int StateShift = 31 - (int)Math.Ceiling(Math.Log(15, 2));
	static readonly int StateMask = ~0 << StateShift;

	/// <summary>
	/// Returns -1 past the end instead of throwing; every scan loop treats -1 as the end of the
	/// line.
	/// </summary>
	private int Read()
	{
		if (position >= length)
			return -1;
		return source[position++];
	}

	private int Peek()
	{
		if (position >= length)
			return -1;
		return source[position];
	}

	private void Skip(int count)
	{
		position += count;
	}

	private void Skip()
	{
		Skip(1);
	}

	private bool Match(int ch)
	{
		if (Peek() == ch)
		{
			Skip();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Matches text recursively from character i and undoes its own reads on a partial match. For
	/// example, "&lt;?=" against "&lt;?x" consumes '&lt;' and '?', fails on '=', and the two Back
	/// calls restore the original position.
	/// </summary>
	private bool Match(string text, int i)
	{
		if (Match(text[i]))
		{
			if (i == text.Length - 1)
				return true;

			if (Match(text, i + 1))
				return true;

			Back();
		}
		return false;
	}

	private bool Match(string text)
	{
		return Match(text, 0);
	}

	/// <summary>
	/// Scanners call Back after reading a delimiter so that the delimiter begins the next token
	/// instead of ending this one.
	/// </summary>
	private void Back()
	{
		position--;
	}

	private void Back(int count)
	{
		position -= count;
	}

	/// <summary>
	/// Stops at the end of the source or at CR or LF, so a trailing line break never produces a
	/// token.
	/// </summary>
	public bool HasMoreTokens()
	{
		int v = Peek();
		if (v == -1 || v == 0x0D || v == 0x0A)
			return false;
		return true;
	}

	/// <summary>
	/// strip out state
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public static int StripStateBits(int value)
	{
		// Clears bits 27 to 31 and keeps the lower 27 bits of the line state.
		return value & ~StateMask;
	}

	/// <summary>
	/// hide our state in that lexical state value next to the state we already use!
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public int EncodeState(int value)
	{
		// For example, with state ScriptContent (10) and an incoming value of 5, the result is 5 |
		// (10 << 27).
		return StripStateBits(value) | ((int)state << StateShift);
	}

	/// <summary>
	/// Get lexical state
	/// </summary>
	/// <param name="value"></param>
	public void DecodeState(int value)
	{
		// Shifts right by 27 to undo EncodeState; it relies on the bits above StateShift holding
		// only a ScanState.
		state = (ScanState)(value >> StateShift);
	}

	public void SetSource(string source, int offset)
	{
		this.source = source;
		this.offset = offset;
		Reset();
	}

	public bool ScanToken(TokenInfo tokenInfo, ref int state)
	{
		// ScanNextToken always returns true, so HasMoreTokens decides when a line is finished. The
		// state is encoded after the scan, so it reflects the state following this token.
		bool result = ScanNextToken(tokenInfo, true);

		state = EncodeState(state);

		return result;
	}

	void Reset()
	{
		// The scan state is not reset here, so the state left by the previous line or set through
		// DecodeState carries over.
		position = 0;
		tokenStart = 0;

		length = source.Length;
	}

	void ApplyKind(TokenInfo tokenInfo, TokenKind kind)
	{
		tokenInfo.Token = 0xB0;
		tokenInfo.Trigger = TokenTriggers.None;
		switch (kind)
		{
			case TokenKind.Text:
			case TokenKind.Whitespace:
				tokenInfo.Type = TokenType.Text;
				tokenInfo.Color = TokenColor.Text;
				break;
			case TokenKind.TagWhitespace:
				tokenInfo.Type = TokenType.Text;
				tokenInfo.Color = TokenColor.Text;
				tokenInfo.Trigger = TokenTriggers.MemberSelect;
				break;
			case TokenKind.TagOpen:
			case TokenKind.EndTagOpen:
				tokenInfo.Trigger = TokenTriggers.MemberSelect;
				tokenInfo.Type = TokenType.Delimiter;
				tokenInfo.Color = (TokenColor)12;
				break;
			case TokenKind.TagClose:
				tokenInfo.Type = TokenType.Delimiter;
				tokenInfo.Color = (TokenColor)12;
				break;
			case TokenKind.TagName:
				tokenInfo.Type = TokenType.Identifier;
				tokenInfo.Color = (TokenColor)10;
				break;
			case TokenKind.Comment:
				tokenInfo.Type = TokenType.Comment;
				tokenInfo.Color = (TokenColor)11;
				break;
			case TokenKind.AttributeName:
				tokenInfo.Type = TokenType.Identifier;
				tokenInfo.Color = (TokenColor)8;
				tokenInfo.Trigger = TokenTriggers.MemberSelect;
				break;
			case TokenKind.AttributeValue:
				tokenInfo.Type = TokenType.Text;
				tokenInfo.Color = (TokenColor)9;
				break;
			case TokenKind.Operator:
				tokenInfo.Type = TokenType.Operator;
				tokenInfo.Color = (TokenColor)13;
				tokenInfo.Trigger = TokenTriggers.MemberSelect;
				break;
			case TokenKind.CData:
				tokenInfo.Type = TokenType.Text;
				tokenInfo.Color = TokenColor.Text;
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Script variants of the attribute states are unwrapped into their plain forms with
	/// inScriptTag set, scanned, and wrapped again afterward. This lets the attribute scanners
	/// serve both plain and script tags.
	/// </summary>
	bool ScanNextToken(TokenInfo tokenInfo, bool retryEmpty)
	{
		TokenKind kind = TokenKind.Whitespace;
		tokenStart = position;

		switch (state)
		{
			case ScanState.ScriptAttributeName:
				inScriptTag = true;
				state = ScanState.AttributeName;
				break;
			case ScanState.ScriptDoubleQuotedValue:
				inScriptTag = true;
				state = ScanState.DoubleQuotedValue;
				break;
			case ScanState.ScriptBeforeAttributeValue:
				inScriptTag = true;
				state = ScanState.BeforeAttributeValue;
				break;
			default:
				inScriptTag = false;
				break;
		}

		switch (state)
		{
			case ScanState.AttributeName:
				{
					kind = ScanAttributeName();
					break;
				}
			case ScanState.Text:
				{
					kind = ScanText();
					break;
				}
			case ScanState.TagName:
			case ScanState.ClosingTagName:
				{
					kind = ScanTagName(false);
					break;
				}
			case ScanState.Comment:
				{
					kind = ScanComment();
					break;
				}
			case ScanState.BeforeAttributeValue:
				{
					kind = ScanBeforeAttributeValue();
					break;
				}
			case ScanState.DoubleQuotedValue:
				{
					kind = ScanDoubleQuotedValue();
					break;
				}
			case ScanState.AfterAttributeName:
				{
					kind = ScanAfterAttributeName();
					break;
				}
			case ScanState.SingleQuotedValue:
				{
					kind = ScanSingleQuotedValue();
					break;
				}
			case ScanState.UnquotedValue:
				{
					kind = ScanUnquotedValue();
					break;
				}
			case ScanState.ScriptContent:
				{
					kind = ScanScriptContent();
					break;
				}
			case ScanState.ScriptTagName:
				{
					kind = ScanScriptTagName();
					break;
				}
			case ScanState.CData:
				{
					kind = ScanCData();
					break;
				}
		}

		// Text becomes ScriptContent, so once a script tag closes, the next scan reads the body
		// until the closing tag.
		if (inScriptTag)
		{
			switch (state)
			{
				case ScanState.AttributeName:
					state = ScanState.ScriptAttributeName;
					break;
				case ScanState.DoubleQuotedValue:
					state = ScanState.ScriptDoubleQuotedValue;
					break;
				case ScanState.BeforeAttributeValue:
					state = ScanState.ScriptBeforeAttributeValue;
					break;
				case ScanState.Text:
					state = ScanState.ScriptContent;
					break;
			}
		}

		// If nothing was consumed, one more scan is tried with retry disabled, and that scan fills
		// tokenInfo. The outer call still returns true.
		if (tokenStart == position && retryEmpty)
			ScanNextToken(tokenInfo, false);
		else
		{
			tokenInfo.StartIndex = offset + tokenStart;
			tokenInfo.EndIndex = offset + position - 1;

			ApplyKind(tokenInfo, kind);
		}
		return true;
	}

	TokenKind ScanAfterAttributeName()
	{
		// Handles the position after whitespace that follows an attribute name: a closing '>' or
		// "<?PHP" ends the tag, whitespace is skipped, '=' leads to the value, and anything else
		// starts a new attribute name.
		if (Match('>'))
		{
			state = ScanState.Text;
			return TokenKind.TagClose;
		}
		if (Match("<?PHP"))
		{
			state = ScanState.Text;
			return TokenKind.TagClose;
		}
		int i = Peek();
		if (Char.IsWhiteSpace((char)i))
		{
			return SkipWhitespace(ref i);
		}
		do
		{
			i = Read();
			if (i == -1) return TokenKind.Text;
			if (i == '=')
			{
				state = ScanState.BeforeAttributeValue;
				// The '=' is pushed back so that ScanBeforeAttributeValue emits it as its own
				// Operator token.
				Back();
				return TokenKind.Text;
			}
		}
		while (Char.IsWhiteSpace((char)i));

		state = ScanState.AttributeName;
		Back();
		return ScanAttributeName();
	}

	TokenKind ScanAttributeName()
	{
		// Both '>' and "/>" end the tag as one TagClose token and return to text.
		if (Match('>') || Match("/>"))
		{
			state = ScanState.Text;
			return TokenKind.TagClose;
		}

		if (Match("<?PHP"))
		{
			state = ScanState.Text;
			return TokenKind.TagClose;
		}

		// "<?=" is emitted as EndTagOpen and moves to ClosingTagName.
		if (Match("<?="))
		{
			state = ScanState.ClosingTagName;
			return TokenKind.EndTagOpen;
		}

		int i = Peek();

		if (Char.IsWhiteSpace((char)i))
		{
			return SkipWhitespace(ref i);
		}

		do
		{
			i = Read();
			switch (i)
			{
				case -1: return TokenKind.AttributeName;
				case '/':
					if (Match('>'))
					{
						// <img attributes="..." />
						Back(2);
						return TokenKind.AttributeName;
					}
					continue;
				case '>':
					// <img attributes="..." >
					Back();
					return TokenKind.AttributeName;
				case '=':
					// <img attributes=
					state = ScanState.BeforeAttributeValue;
					Back();
					return TokenKind.AttributeName;
				// A '<' inside the attribute area abandons the tag; the '<' is pushed back and
				// scanned as text.
				case '<':
					state = ScanState.Text;
					Back();
					return TokenKind.Text;
				default:
					continue;
			}
		}
		while (!Char.IsWhiteSpace((char)i));

		// <img 
		state = ScanState.AfterAttributeName;
		// The whitespace that ended the name is left for ScanAfterAttributeName.
		Back();
		return TokenKind.AttributeName;
	}

	/// <summary>
	/// Consumes a run of whitespace and pushes back the first non-space character. At the end of
	/// the line no Back is done, because Read did not advance.
	/// </summary>
	TokenKind SkipWhitespace(ref int b)
	{
		do
		{
			b = Read();
			if (b == -1)
				return TokenKind.TagWhitespace;
		}
		while (Char.IsWhiteSpace((char)b));

		Back();
		return TokenKind.TagWhitespace;
	}

	TokenKind ScanBeforeAttributeValue()
	{
		int i;
		// Leading whitespace is skipped. A quote starts a quoted value, and the opening quote
		// belongs to the same token. A lone '=' is emitted as Operator without changing state, so
		// the next call reads the value itself.
		do
		{
			i = Read();
			switch (i)
			{
				case -1:
					return TokenKind.AttributeValue;
				case '"':
					state = ScanState.DoubleQuotedValue;
					return ScanDoubleQuotedValue();
				case '\'':
					state = ScanState.SingleQuotedValue;
					return ScanSingleQuotedValue();
				case '=':
					return TokenKind.Operator;
			}
		}
		while (Char.IsWhiteSpace((char)i));

		state = ScanState.UnquotedValue;
		return ScanUnquotedValue();
	}

	/// <summary>
	/// An unquoted value ends before whitespace or '&gt;', and that character is left for
	/// ScanAttributeName.
	/// </summary>
	TokenKind ScanUnquotedValue()
	{
		int i;
		do
		{
			i = Read();
			if (i == -1)
				return TokenKind.AttributeValue;
		}
		while (!Char.IsWhiteSpace((char)i) && i != '>');

		state = ScanState.AttributeName;
		Back();
		return TokenKind.AttributeValue;
	}

	TokenKind ScanDoubleQuotedValue()
	{
		int i;
		do
		{
			i = Read();
			if (i == -1)
				return TokenKind.AttributeValue;
		}
		while (i != '"' || Match('"'));

		state = ScanState.AttributeName;
		return TokenKind.AttributeValue;
	}

	TokenKind ScanSingleQuotedValue()
	{
		int i;
		do
		{
			i = Read();
			if (i == -1)
				return TokenKind.AttributeValue;
		}
		while (i != '\'' || Match('\''));

		state = ScanState.AttributeName;
		return TokenKind.AttributeValue;
	}

	/// <summary>
	/// Entered with the 's' already consumed by ScanTagName. If neither table string matches, it
	/// falls back to ScanTagName with scriptChecked set, so the script check does not run again.
	/// </summary>
	TokenKind ScanScriptTagName()
	{
		if (Match(StringTable.GetString(1632545516)) || Match(StringTable.GetString(1632545528)))
		{
			inScriptTag = true;
			state = ScanState.AttributeName;
			return TokenKind.TagName;
		}
		return ScanTagName(true);
	}

	TokenKind ScanTagName(bool scriptChecked)
	{
		int i = Read();
		if (i == '>')
		{
			state = ScanState.Text;
			return TokenKind.TagClose;
		}
		// A second '<' inside a tag name opens a new tag, or an end tag when '/' follows.
		if (i == '<')
		{
			if (Match('/'))
				return TokenKind.EndTagOpen;
			else
				return TokenKind.TagOpen;
		}
		// Whitespace after '<' is consumed up to a '>', which is left for the next token, or up to
		// a '<', which returns to text.
		if (Char.IsWhiteSpace((char)i))
		{
			do
			{
				i = Read();
				if (i == -1)
				{
					return TokenKind.Whitespace;
				}
				if (i == '>')
				{
					Back();
					return TokenKind.Whitespace;
				}
			}
			while (i != '<');
			Back();
			state = ScanState.Text;
			return TokenKind.Text;
		}
		// A name starting with 's' in an opening tag may be a script tag, so that check runs
		// first.
		if (!scriptChecked && i == 's' && state != ScanState.ClosingTagName)
		{
			return ScanScriptTagName();
		}
		while (true)
		{
			i = Read();
			if (i == -1)
			{
				state = ScanState.AttributeName;
				return TokenKind.TagName;
			}
			if (Char.IsWhiteSpace((char)i))
			{
				Back();
				state = ScanState.AttributeName;
				return TokenKind.TagName;
			}
			if (i == '/')
			{
				if (!Match('>')) continue;
				Back(2);
				state = ScanState.AttributeName;
				return TokenKind.TagName;
			}
			if (i == '>')
			{
				Back();
				state = ScanState.AttributeName;
				return TokenKind.TagName;
			}
			if (i == '<')
				break;
		}
		Back();
		state = ScanState.Text;
		return TokenKind.TagName;
	}

	/// <summary>
	/// Checks whether the line starts with a closing script tag. If not, it consumes text through
	/// the next '&lt;' and checks again. When a closing tag matches, Back rewinds the cursor and
	/// ScanText scans it, which moves the state out of script content.
	/// </summary>
	TokenKind ScanScriptContent()
	{
		if (Match('<') && Match('/') && Match('s'))
		{
			if (Match(StringTable.GetString(1632545516)))
			{
				Back(8);
				inScriptTag = false;
				return ScanText();
			}
			if (Match(StringTable.GetString(1632545528)))
			{
				Back(7);
				inScriptTag = false;
				return ScanText();
			}
		}
		int i;
		do
		{
			i = Read();
			if (i == -1) return TokenKind.Text;
		}
		while (i != '<');

		if (Match('/') && Match('s'))
		{
			if (Match(StringTable.GetString(1632545516)))
			{
				Back(8);
				inScriptTag = false;
				return ScanText();
			}
			if (Match(StringTable.GetString(1632545528)))
			{
				Back(7);
				inScriptTag = false;
				return ScanText();
			}
		}

		return TokenKind.Text;
	}

	TokenKind ScanText()
	{
		int i;
		// After '<': "!--" enters a comment, "<![CDATA[" emits "<!" as TagOpen and enters CData,
		// '/' emits EndTagOpen, and any other character is pushed back so that "<" becomes TagOpen
		// with the tag name next.
		if (Match('<'))
		{
			i = Read();
			switch (i)
			{
				case -1:
					break;
				case '!':
					if (Match('-') && Match('-'))
					{
						state = ScanState.Comment;
						return ScanComment();
					}
					if (Match("[CDATA["))
					{
						Back(7);
						state = ScanState.CData;
						return TokenKind.TagOpen;
					}
					break;
				case '/':
					state = ScanState.ClosingTagName;
					return TokenKind.EndTagOpen;
				default:
					Back();
					break;
			}
			state = ScanState.TagName;
			return TokenKind.TagOpen;
		}
		// Plain text runs up to, but not including, the next '<'.
		do
		{
			i = Read();
			if (i == -1) return TokenKind.Text;
		}
		while (i != '<');

		Back();
		return TokenKind.Text;
	}

	TokenKind ScanComment()
	{
		int i;

		// Ends only after "-->". If the line ends first, the state stays Comment and the next line
		// continues the comment.
		do
		{
			i = Read();
			if (i == -1)
			{
				return TokenKind.Comment;
			}
		}
		while (i != '-' || !Match("->"));
		state = ScanState.Text;
		return TokenKind.Comment;
	}

	TokenKind ScanCData()
	{
		int i;
		// Stops once "]]>" has been read. The '>' is then pushed back, and ScanAttributeName emits
		// it as TagClose.
		do
		{
			i = Read();
			if (i == -1)
			{
				return TokenKind.CData;
			}
		}
		while (i != ']' || !Match(']') || !Match('>'));
		Back();
		state = ScanState.AttributeName;

		return TokenKind.CData;
	}
}
