// Stand-in for the PHP compiler library's lexer (see stubs/PHP.Core/PHP.Core.csproj): PHP 5 tokens with text, category and position.
using System;
using System.Collections.Generic;
using System.IO;

namespace PHP.Core.Parsers
{
    /// <summary>
    /// A PHP lexer. GetNextToken returns one token after another, comments, open and close tags and inline
    /// HTML included, then EOF; TokenText, TokenCategory and TokenPosition describe the token just returned.
    /// In line mode (Initialize) the end of the text is the end of a line: a comment or string that goes on
    /// comes in pieces, and the end gives AT_STATE, whose text is any string text cut off there.
    /// </summary>
    public class Lexer
    {
        public enum LexicalStates
        {
            INITIAL, ST_IN_SCRIPTING, ST_COMMENT, ST_DOC_COMMENT, SINGLE_QUOTED_STRING, DOUBLE_QUOTED_STRING,
            BACKQUOTED_STRING, HEREDOC, ST_VAR_OFFSET, ST_LOOKING_FOR_PROPERTY, ST_LOOKING_FOR_VARNAME
        }

        static readonly Dictionary<string, Tokens> words = Table(
            "abstract array as break callable case catch class clone const continue declare default do echo else elseif empty " +
            "enddeclare endfor endforeach endif endswitch endwhile eval exit extends final finally for foreach function global " +
            "goto if implements include include_once instanceof insteadof interface isset list namespace new print private " +
            "protected public require require_once return static switch throw trait try unset use var while yield " +
            "and,LOGICAL_AND or,LOGICAL_OR xor,LOGICAL_XOR die,EXIT __halt_compiler,HALT_COMPILER __class__,CLASS_C " +
            "__trait__,TRAIT_C __function__,FUNC_C __method__,METHOD_C __line__,LINE __file__,FILE __dir__,DIR " +
            "__namespace__,NS_C (int,INT_CAST (integer,INT_CAST (bool,BOOL_CAST (boolean,BOOL_CAST (float,DOUBLE_CAST " +
            "(double,DOUBLE_CAST (real,DOUBLE_CAST (string,STRING_CAST (binary,STRING_CAST (array,ARRAY_CAST " +
            "(object,OBJECT_CAST (unset,UNSET_CAST", StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, Tokens> operators = Table(
            "===,IS_IDENTICAL !==,IS_NOT_IDENTICAL <<=,SL_EQUAL >>=,SR_EQUAL **=,POW_EQUAL ...,ELLIPSIS ==,IS_EQUAL " +
            "!=,IS_NOT_EQUAL <>,IS_NOT_EQUAL <=,IS_SMALLER_OR_EQUAL >=,IS_GREATER_OR_EQUAL &&,BOOLEAN_AND ||,BOOLEAN_OR " +
            "++,INC --,DEC +=,PLUS_EQUAL -=,MINUS_EQUAL *=,MUL_EQUAL /=,DIV_EQUAL .=,CONCAT_EQUAL %=,MOD_EQUAL " +
            "&=,AND_EQUAL |=,OR_EQUAL ^=,XOR_EQUAL <<,SL >>,SR ->,OBJECT_OPERATOR =>,DOUBLE_ARROW ::,DOUBLE_COLON **,POW",
            StringComparer.Ordinal);

        /// <summary>Entries "key,NAME" give T_NAME; a bare key gives T_ and the key in capitals.</summary>
        static Dictionary<string, Tokens> Table(string entries, StringComparer comparer)
        {
            var table = new Dictionary<string, Tokens>(comparer);
            foreach (var entry in entries.Split(' '))
            {
                var parts = entry.Split(',');
                table.Add(parts[0], (Tokens)Enum.Parse(typeof(Tokens), "T_" + parts[parts.Length - 1].ToUpperInvariant()));
            }
            return table;
        }

        protected Tokenizer.Features features;
        protected LexicalStates state;
        /// <summary>The states to return to, the innermost last.</summary>
        protected readonly List<LexicalStates> stack = new List<LexicalStates>();
        /// <summary>The label that ends the heredoc being read; a nowdoc's label is kept with a leading '.</summary>
        protected string heredocLabel;
        string text;
        int pos, start, line, col, firstLine, firstColumn, lastLine, lastColumn;
        bool lineMode;

        /// <summary>The last token returned that is neither whitespace nor a comment.</summary>
        public Tokens RealToken { get; private set; }
        public TokenCategory TokenCategory { get; private set; }
        public LexicalStates CurrentLexicalState { get { return state; } }
        public string TokenText { get { return text.Substring(start, pos - start); } }
        public int TokenLength { get { return pos - start; } }
        /// <summary>Lines and columns from 1, the last column inclusive; offsets from 0 into the text read.</summary>
        public Position TokenPosition { get { return new Position(firstLine, firstColumn, start, lastLine, lastColumn, pos - 1); } }

        /// <summary>Reads the whole text and starts at its beginning in the given state.</summary>
        /// <param name="lineMode">The text is one line of a longer source (see the class summary).</param>
        public void Initialize(TextReader reader, LexicalStates state, bool lineMode)
        {
            text = reader.ReadToEnd();
            pos = start = 0;
            line = col = 1;
            this.state = state;
            stack.Clear();
            heredocLabel = null;
            this.lineMode = lineMode;
            RealToken = Tokens.EOF;
        }

        public Tokens GetNextToken()
        {
            Tokens token;
            do
            {
                start = pos;
                firstLine = line;
                firstColumn = col;
                token = pos < text.Length ? Scan() : Ret(lineMode ? Tokens.AT_STATE : Tokens.EOF, TokenCategory.Unknown);
                lastLine = line;
                lastColumn = col - 1;
                for (int i = start; i < pos; i++)
                {
                    lastLine = line;
                    lastColumn = col;
                    if (text[i] == '\n') { line++; col = 1; } else col++;
                }
            }
            while (TokenCategory == TokenCategory.WhiteSpace && (features & Tokenizer.Features.ReportWhitespace) == 0);

            if (TokenCategory != TokenCategory.WhiteSpace && TokenCategory != TokenCategory.Comment && TokenCategory != TokenCategory.LineComment)
                RealToken = token;
            return token;
        }

        Tokens Scan()
        {
            char c = text[pos];
            switch (state)
            {
                case LexicalStates.INITIAL:
                    return Html();
                case LexicalStates.ST_COMMENT:
                case LexicalStates.ST_DOC_COMMENT:
                    return Comment(state == LexicalStates.ST_DOC_COMMENT, true);
                case LexicalStates.SINGLE_QUOTED_STRING:
                    return SingleQuoted();
                case LexicalStates.DOUBLE_QUOTED_STRING:
                case LexicalStates.BACKQUOTED_STRING:
                case LexicalStates.HEREDOC:
                    return Encapsed();
                case LexicalStates.ST_VAR_OFFSET:
                    if (c == '$' && IsNameStart(Peek(1))) { pos++; return Name(Tokens.T_VARIABLE, TokenCategory.Variable); }
                    if (IsNameStart(c)) return Name(Tokens.T_STRING, TokenCategory.Identifier);
                    if (IsDigit(c)) return Number(Tokens.T_NUM_STRING);
                    pos++;
                    if (c != '[') Pop();
                    return Ret((Tokens)c, TokenCategory.Delimiter);
                case LexicalStates.ST_LOOKING_FOR_PROPERTY:
                    if (At(pos, "->")) { pos += 2; return Ret(Tokens.T_OBJECT_OPERATOR, TokenCategory.Operator); }
                    Pop();
                    return IsNameStart(c) ? Name(Tokens.T_STRING, TokenCategory.Identifier) : Scan();
                case LexicalStates.ST_LOOKING_FOR_VARNAME:
                    state = LexicalStates.ST_IN_SCRIPTING;
                    int end = pos;
                    while (end < text.Length && IsNameChar(text[end])) end++;
                    if (!IsNameStart(c) || end == text.Length || text[end] != '[' && text[end] != '}') return Scan();
                    pos = end;
                    return Ret(Tokens.T_STRING_VARNAME, TokenCategory.Variable);
            }
            return Code(c);
        }

        Tokens Html()
        {
            int length;
            Tokens tag = OpenTag(pos, out length);
            if (tag != Tokens.EOF)
            {
                pos += length;
                state = LexicalStates.ST_IN_SCRIPTING;
                return Ret(tag, TokenCategory.ScriptTags);
            }
            do pos++; while (pos < text.Length && (text[pos] != '<' || OpenTag(pos, out length) == Tokens.EOF));
            return Ret(Tokens.T_INLINE_HTML, TokenCategory.Html);
        }

        Tokens OpenTag(int i, out int length)
        {
            length = 3;
            if (At(i, "<?=") || At(i, "<%=") && Has(Tokenizer.Features.AspTags)) return Tokens.T_OPEN_TAG_WITH_ECHO;
            length = 5;
            if (string.Compare(text, i, "<?php", 0, 5, StringComparison.OrdinalIgnoreCase) == 0 && (i + 5 == text.Length || IsWhite(text[i + 5])))
            {
                if (i + 5 < text.Length) length += At(i + 5, "\r\n") ? 2 : 1;
                return Tokens.T_OPEN_TAG;
            }
            length = 2;
            if (At(i, "<?") && Has(Tokenizer.Features.ShortOpenTags) || At(i, "<%") && Has(Tokenizer.Features.AspTags)) return Tokens.T_OPEN_TAG;
            return Tokens.EOF;
        }

        Tokens Code(char c)
        {
            if (IsWhite(c))
            {
                bool newLine = false;
                for (; pos < text.Length && IsWhite(text[pos]); pos++) newLine |= text[pos] == '\n';
                return Ret(newLine ? Tokens.T_WHITESPACEANDNEWLINE : Tokens.T_WHITESPACE, TokenCategory.WhiteSpace);
            }
            if (At(pos, "?>") || At(pos, "%>") && Has(Tokenizer.Features.AspTags))
            {
                // Here only "\n" or "\r\n" after the close tag is taken into T_CLOSE_TAG. PHP's
                // scanner also takes a lone "\r" there.
                pos += At(pos + 2, "\r\n") ? 4 : At(pos + 2, "\n") ? 3 : 2;
                state = LexicalStates.INITIAL;
                stack.Clear();
                return Ret(Tokens.T_CLOSE_TAG, TokenCategory.ScriptTags);
            }
            if (c == '#' || At(pos, "//"))
            {
                while (pos < text.Length && text[pos] != '\n' && text[pos] != '\r' && !At(pos, "?>")) pos++;
                // The line break that ends the comment is left for the next whitespace token here.
                // PHP 5's scanner includes that line break in the T_COMMENT token.
                return Ret(Tokens.T_COMMENT, TokenCategory.LineComment);
            }
            if (At(pos, "/*"))
            {
                // "/**" and whitespace (or the end of a line) opens a doc comment
                bool doc = At(pos, "/**") && (pos + 3 == text.Length || IsWhite(text[pos + 3]));
                pos += 2;
                return Comment(doc, false);
            }
            if (c == '$')
            {
                pos++;
                return IsNameStart(Peek(0)) ? Name(Tokens.T_VARIABLE, TokenCategory.Variable) : Ret(Tokens.T_DOLLAR, TokenCategory.Operator);
            }
            if (IsNameStart(c))
            {
                Name(Tokens.T_STRING, TokenCategory.Identifier);
                Tokens word;
                // a name after "->" is a property or method name, whatever it spells
                if (RealToken != Tokens.T_OBJECT_OPERATOR && words.TryGetValue(TokenText, out word))
                    return Ret(word, TokenCategory.Keyword);
                return Tokens.T_STRING;
            }
            if (IsDigit(c) || c == '.' && IsDigit(Peek(1)))
                return Number(Tokens.T_LNUMBER);
            if (c == '\'')
            {
                pos++;
                return SingleQuoted();
            }
            if (c == '"')
            {
                // without embedded variables the string is one token
                for (int i = pos + 1; i < text.Length && !Embedded(i); i++)
                {
                    if (text[i] == '\\') i++;
                    else if (text[i] == '"')
                    {
                        pos = i + 1;
                        return Ret(Tokens.T_CONSTANT_ENCAPSED_STRING, TokenCategory.String);
                    }
                }
                pos++;
                Push(LexicalStates.DOUBLE_QUOTED_STRING);
                return Ret((Tokens)c, TokenCategory.String);
            }
            if (c == '`')
            {
                pos++;
                Push(LexicalStates.BACKQUOTED_STRING);
                return Ret((Tokens)c, TokenCategory.String);
            }
            if (At(pos, "<<<") && Heredoc())
                return Ret(Tokens.T_START_HEREDOC, TokenCategory.StringCode);
            if (c == '(')
            {
                int i = SkipBlanks(pos + 1), n = i;
                while (n < text.Length && char.IsLetter(text[n])) n++;
                int close = SkipBlanks(n);
                Tokens cast;
                if (n > i && close < text.Length && text[close] == ')' && words.TryGetValue("(" + text.Substring(i, n - i), out cast))
                {
                    pos = close + 1;
                    return Ret(cast, TokenCategory.Keyword);
                }
            }
            if (c == '{' || c == '}')
            {
                // braces are counted only inside "{$" code of a string, whose "}" goes back to the string
                pos++;
                if (stack.Count > 0)
                {
                    if (c == '{') Push(LexicalStates.ST_IN_SCRIPTING); else Pop();
                }
                return Ret((Tokens)c, TokenCategory.Delimiter);
            }
            if (",;()[]".IndexOf(c) >= 0)
            {
                pos++;
                return Ret((Tokens)c, TokenCategory.Delimiter);
            }
            Tokens op;
            for (int n = 3; n > 1; n--)
                if (pos + n <= text.Length && operators.TryGetValue(text.Substring(pos, n), out op))
                {
                    pos += n;
                    return Ret(op, TokenCategory.Operator);
                }
            pos++;
            if (c == '\\') return Ret(Tokens.T_NS_SEPARATOR, TokenCategory.Operator);
            if ("+-*/%=<>!~^|&@.?:".IndexOf(c) >= 0) return Ret((Tokens)c, TokenCategory.Operator);
            return Ret(Tokens.T_ERROR, TokenCategory.Unknown);
        }

        /// <summary>Reads a block comment from after "/*", or its next line's piece, to "*/" or the end.</summary>
        Tokens Comment(bool doc, bool continued)
        {
            int end = text.IndexOf("*/", pos, StringComparison.Ordinal);
            state = end >= 0 ? LexicalStates.ST_IN_SCRIPTING : doc ? LexicalStates.ST_DOC_COMMENT : LexicalStates.ST_COMMENT;
            pos = end >= 0 ? end + 2 : text.Length;
            return Ret(end >= 0 && continued ? Tokens.T_COMMENT_END : doc ? Tokens.T_DOC_COMMENT : Tokens.T_COMMENT, TokenCategory.Comment);
        }

        Tokens SingleQuoted()
        {
            for (state = LexicalStates.SINGLE_QUOTED_STRING; pos < text.Length; )
            {
                char c = text[pos++];
                if (c == '\\' && pos < text.Length) pos++;
                else if (c == '\'')
                {
                    state = LexicalStates.ST_IN_SCRIPTING;
                    break;
                }
            }
            // An unclosed single-quoted string gets T_CONSTANT_ENCAPSED_STRING here, and the state
            // stays SINGLE_QUOTED_STRING. PHP's own scanner returns T_ENCAPSED_AND_WHITESPACE for
            // a single-quoted string that reaches the end of the text unclosed.
            return Ret(Tokens.T_CONSTANT_ENCAPSED_STRING, TokenCategory.String);
        }

        /// <summary>Double-quoted, backquoted and heredoc text: literal runs, embedded variables and the end.</summary>
        Tokens Encapsed()
        {
            bool heredoc = state == LexicalStates.HEREDOC;
            if (heredoc && heredocLabel == null)
            {
                // a heredoc begun inside "{$" of another took the one label: the outer one cannot end, so it is left
                Pop();
                return Scan();
            }
            bool nowdoc = heredoc && heredocLabel[0] == '\'';
            char close = state == LexicalStates.DOUBLE_QUOTED_STRING ? '"' : state == LexicalStates.BACKQUOTED_STRING ? '`' : '\0';
            var category = heredoc ? TokenCategory.StringCode : TokenCategory.String;
            if (heredoc ? HeredocEnd(pos) : text[pos] == close)
            {
                pos += heredoc ? heredocLabel.TrimStart('\'').Length : 1;
                if (heredoc) heredocLabel = null;
                Pop();
                return Ret(heredoc ? Tokens.T_END_HEREDOC : (Tokens)close, category);
            }
            if (!nowdoc && Embedded(pos))
            {
                if (text[pos] == '{')
                {
                    pos++;
                    Push(LexicalStates.ST_IN_SCRIPTING);
                    return Ret(Tokens.T_CURLY_OPEN, TokenCategory.Delimiter);
                }
                if (text[++pos] == '{')
                {
                    pos++;
                    Push(LexicalStates.ST_LOOKING_FOR_VARNAME);
                    return Ret(Tokens.T_DOLLAR_OPEN_CURLY_BRACES, TokenCategory.Delimiter);
                }
                Name(Tokens.T_VARIABLE, TokenCategory.Variable);
                if (Peek(0) == '[') Push(LexicalStates.ST_VAR_OFFSET);
                else if (At(pos, "->") && IsNameStart(Peek(2))) Push(LexicalStates.ST_LOOKING_FOR_PROPERTY);
                return Tokens.T_VARIABLE;
            }
            while (pos < text.Length && !(heredoc ? HeredocEnd(pos) : text[pos] == close) && (nowdoc || !Embedded(pos)))
                pos += text[pos] == '\\' && !nowdoc && pos + 1 < text.Length ? 2 : 1;
            return Ret(pos == text.Length && lineMode ? Tokens.AT_STATE : Tokens.T_ENCAPSED_AND_WHITESPACE, category);
        }

        /// <summary>Reads "&lt;&lt;&lt;LABEL", "&lt;&lt;&lt;"LABEL"" or "&lt;&lt;&lt;'LABEL'" (nowdoc) and the line break after it.</summary>
        bool Heredoc()
        {
            int i = SkipBlanks(pos + 3);
            char quote = i < text.Length && (text[i] == '\'' || text[i] == '"') ? text[i++] : '\0';
            int n = i;
            while (n < text.Length && IsNameChar(text[n])) n++;
            if (n == i || !IsNameStart(text[i])) return false;
            string label = text.Substring(i, n - i);
            if (quote != '\0' && (n == text.Length || text[n++] != quote)) return false;
            if (n < text.Length && text[n] != '\n' && text[n] != '\r') return false;
            heredocLabel = (quote == '\'' ? "'" : "") + label;
            pos = n + (At(n, "\r\n") ? 2 : n < text.Length ? 1 : 0);
            Push(LexicalStates.HEREDOC);
            return true;
        }

        bool HeredocEnd(int i)
        {
            if (i > 0 && text[i - 1] != '\n') return false;
            string label = heredocLabel.TrimStart('\'');
            // In this stub the label ends the heredoc wherever it begins a line and is not
            // followed by a name character. PHP 5 also requires that only an optional ';' and a
            // line break follow it, so a line such as "EOT)" stays text there but closes the
            // heredoc here.
            return At(i, label) && (i + label.Length == text.Length || !IsNameChar(text[i + label.Length]));
        }

        /// <summary>Whether a variable ("$name", "${") or code ("{$") starts at i inside a string.</summary>
        bool Embedded(int i)
        {
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            return text[i] == '$' && (IsNameStart(next) || next == '{') || text[i] == '{' && next == '$';
        }

        Tokens Number(Tokens integer)
        {
            char x = (char)(Peek(1) | 0x20);
            if (integer == Tokens.T_LNUMBER && Peek(0) == '0' && (x == 'x' && IsHex(Peek(2)) || x == 'b' && (Peek(2) == '0' || Peek(2) == '1')))
            {
                for (pos += 2; pos < text.Length && (x == 'x' ? IsHex(text[pos]) : text[pos] == '0' || text[pos] == '1'); pos++) ;
                return Ret(integer, TokenCategory.Number);
            }
            int digits = Digits();
            bool real = false;
            if (integer == Tokens.T_LNUMBER && Peek(0) == '.' && (digits > 0 || IsDigit(Peek(1))))
            {
                pos++;
                Digits();
                real = true;
            }
            if (integer == Tokens.T_LNUMBER && (Peek(0) | 0x20) == 'e' && (IsDigit(Peek(1)) || (Peek(1) == '+' || Peek(1) == '-') && IsDigit(Peek(2))))
            {
                pos += 2;
                Digits();
                real = true;
            }
            // A decimal or hexadecimal integer too large for the platform integer still gives
            // T_LNUMBER in this stub. PHP's scanner returns T_DNUMBER for such a literal.
            return Ret(real ? Tokens.T_DNUMBER : integer, TokenCategory.Number);
        }

        int Digits()
        {
            int from = pos;
            while (pos < text.Length && IsDigit(text[pos])) pos++;
            return pos - from;
        }

        Tokens Name(Tokens token, TokenCategory category)
        {
            while (pos < text.Length && IsNameChar(text[pos])) pos++;
            return Ret(token, category);
        }

        Tokens Ret(Tokens token, TokenCategory category)
        {
            TokenCategory = category;
            return token;
        }

        void Push(LexicalStates inner)
        {
            stack.Add(state);
            state = inner;
        }

        void Pop()
        {
            state = stack.Count > 0 ? stack[stack.Count - 1] : LexicalStates.ST_IN_SCRIPTING;
            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
        }

        bool Has(Tokenizer.Features feature) { return (features & feature) != 0; }
        bool At(int i, string s) { return string.CompareOrdinal(text, i, s, 0, s.Length) == 0; }
        char Peek(int i) { return pos + i < text.Length ? text[pos + i] : '\0'; }
        int SkipBlanks(int i) { while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++; return i; }
        static bool IsWhite(char c) { return c == ' ' || c == '\t' || c == '\n' || c == '\r'; }
        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        static bool IsHex(char c) { return IsDigit(c) || (c | 0x20) >= 'a' && (c | 0x20) <= 'f'; }
        static bool IsNameStart(char c) { return c == '_' || (c | 0x20) >= 'a' && (c | 0x20) <= 'z' || c >= 0x7f; }
        static bool IsNameChar(char c) { return IsNameStart(c) || IsDigit(c); }
    }
}
