// Stand-in for the PHP compiler library's helpers of the editor's line scanner (see stubs/PHP.Core/PHP.Core.csproj).
using Microsoft.VisualStudio.Package;

namespace PHP.Core.Parsers
{
    /// <summary>
    /// Hands one token's text to the editor's line scanner as string pieces: SetTokenText, then FillTokenInfo
    /// while GetNextState is true. This one reports constant strings. The lexer itself keeps every state that
    /// goes on to the next line, so the editor's state passes through the state members unchanged.
    /// </summary>
    public class AdditionalScanningInfo
    {
        readonly Tokens token;
        string text;
        int start;
        bool pending;

        public AdditionalScanningInfo() : this(Tokens.T_CONSTANT_ENCAPSED_STRING) { }

        protected AdditionalScanningInfo(Tokens token)
        {
            this.token = token;
        }

        public void SetTokenText(string text, int start)
        {
            this.text = text;
            this.start = start;
            pending = text.Length > 0;
        }

        public bool GetNextState()
        {
            bool next = pending;
            pending = false;
            return next;
        }

        public bool FillTokenInfo(TokenInfo tokenInfo, ref int state)
        {
            tokenInfo.StartIndex = start;
            tokenInfo.EndIndex = start + text.Length - 1;
            tokenInfo.Token = (int)token;
            tokenInfo.Type = TokenType.String;
            tokenInfo.Color = TokenColor.String;
            tokenInfo.Trigger = TokenTriggers.None;
            return true;
        }

        public void RestoreState(int state) { }
        public int GetStateStart(int state) { return state; }
        public int GetStateEnd(int state) { return state; }
    }

    /// <summary>Backquoted (shell command) text cut off by the end of a line.</summary>
    public sealed class EmbeddedTokenScanner : AdditionalScanningInfo
    {
        public EmbeddedTokenScanner() : base(Tokens.UndecidedTokenType1) { }
    }
}
