using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System.CodeDom.Compiler;
using static PHP.VisualStudio.PhalangerLanguageService.PhpScanner;

sealed class DocCommentScanner : IScannerControl
{
    int offset;
    int position;
    string text;

    #region IScanner Members

    /// <summary>
    /// Sets the source code to scan.
    /// </summary>
    /// <param name="source">Source code to scan.</param>
    /// <param name="offset">Offset of the first character of the string to scan.</param>
    public void SetSource(string source, int offset)
    {
        this.offset = offset;
        position = 0;
        // Trailing line breaks are dropped so they never form a token.
        text = source.TrimEnd('\n', '\r');
    }

    /// <summary>
    /// Returns boolean flag indicating whether there are more tokens to scan.
    /// </summary>
    public bool HasMoreTokens()
    {
        return text != null && position < text.Length;
    }

    /// <summary>
    /// Scans the next token.
    /// </summary>
    /// <param name="tokenInfo">Information about the token is written here.</param>
    /// <param name="state">The state of the scanner. It allows the scanner to implement tokens that span multiple lines.</param>
    /// <returns>If there are no more tokens in the source to scan, the method returns false. Otherwise it returns true.</returns>
    public bool ScanToken(TokenInfo tokenInfo, ref int state)
    {
        if (text == null || position >= text.Length)
            return false;

        tokenInfo.Token = 227;
        tokenInfo.Trigger = TokenTriggers.None;
        tokenInfo.Type = TokenType.Comment;

        tokenInfo.StartIndex = offset + position;
        // An @ counts as a tag only after whitespace or '*', so an address such as a@b stays plain
        // text.
        if (position > 0 && text[position] == '@' && IsWhiteSpaceOrStar(text[position - 1]))
        {
            tokenInfo.Color = (TokenColor)17;
            tokenInfo.Trigger |= TokenTriggers.MemberSelect;

            while (position < text.Length && !IsWhiteSpaceOrStar(text[position]))
                ++position;
        }
        else
        {
            if (position <= text.Length - 2 && text[position] == '*' && text[position + 1] == '/')
            {
                tokenInfo.Color = (TokenColor)17;
                tokenInfo.EndIndex = offset + position + 2 - 1;

                text = null;
                return true;
            }

            // At the start of the line, leading whitespace plus any run of '*' or '/' forms one
            // delimiter token.
            if (position == 0)
            {
                while (position < text.Length && Char.IsWhiteSpace(text[position]))
                    ++position;

                while (position < text.Length && IsCommentDelimiterChar(text[position]))
                    ++position;

                if (position > 0)
                {
                    tokenInfo.Color = (TokenColor)17;
                    tokenInfo.EndIndex = offset + position - 1;

                    return true;
                }
            }

            // Always advance at least one character so a plain-text token cannot be empty.
            ++position;

            tokenInfo.Color = TokenColor.Comment;

            while (position < text.Length && text[position] != '@') ++position;
            if (position > 1 && text[position - 1] == '/' && text[position - 2] == '*')
                position -= 2;
        }

        tokenInfo.EndIndex = offset + position - 1;

        return true;
    }

    private bool IsWhiteSpaceOrStar(char ch)
    {
        return Char.IsWhiteSpace(ch) || ch == '*';
    }

    private bool IsCommentDelimiterChar(char ch)
    {
        return ch == '*' || ch == '/';
    }

    #endregion
}
