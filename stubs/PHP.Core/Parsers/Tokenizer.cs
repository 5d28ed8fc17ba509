// Stand-in for the PHP compiler library's tokenizer (see stubs/PHP.Core/PHP.Core.csproj): the lexer with its options and a state that can be saved.
using System.IO;
using System.Linq;

namespace PHP.Core.Parsers
{
    public class Tokenizer : Lexer
    {
        [System.Flags]
        public enum Features
        {
            /// <summary>"&lt;?" opens PHP code, besides "&lt;?php" and "&lt;?=".</summary>
            ShortOpenTags = 1,
            /// <summary>"&lt;%" and "&lt;%=" open PHP code and "%&gt;" closes it.</summary>
            AspTags = 2,
            /// <summary>Whitespace comes as tokens; without this GetNextToken passes over it.</summary>
            ReportWhitespace = 32,
        }

        public Tokenizer(TextReader reader, Features features)
        {
            this.features = features;
            Initialize(reader, LexicalStates.INITIAL, false);
        }

        /// <summary>The token read last and the real token before it (see ReadNextToken).</summary>
        public Tokens TokenType { get; private set; }
        public Tokens LastToken { get; private set; }

        /// <summary>Reads the next token into TokenType; false at the end of the text.</summary>
        public bool ReadNextToken()
        {
            LastToken = RealToken;
            TokenType = GetNextToken();
            return TokenType != Tokens.EOF;
        }

        /// <summary>What the lexer carries from one token to the next: its states and heredoc label. Equal states are equal.</summary>
        public sealed class CompressedState
        {
            internal readonly LexicalStates[] States;
            internal readonly string Label;

            internal CompressedState(LexicalStates[] states, string label)
            {
                States = states;
                Label = label;
            }

            public override bool Equals(object obj)
            {
                var other = obj as CompressedState;
                return other != null && other.Label == Label && other.States.SequenceEqual(States);
            }

            public override int GetHashCode()
            {
                return States.Aggregate(Label == null ? 0 : Label.GetHashCode(), (hash, state) => hash * 31 + (int)state);
            }
        }

        public CompressedState GetCompressedState()
        {
            return new CompressedState(stack.Concat(new[] { state }).ToArray(), heredocLabel);
        }

        public void RestoreCompressedState(CompressedState saved)
        {
            stack.Clear();
            stack.AddRange(saved.States.Take(saved.States.Length - 1));
            state = saved.States[saved.States.Length - 1];
            heredocLabel = saved.Label;
        }
    }
}
