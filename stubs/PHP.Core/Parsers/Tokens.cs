// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): token kinds and their colouring categories.
namespace PHP.Core.Parsers
{
    /// <summary>
    /// Token kinds. A one-character token is its character code ('(' is 40); named tokens are 129 and up.
    /// The language service compares these numbers with TokenInfo.Token, so they must not move.
    /// </summary>
    public enum Tokens
    {
        /// <summary>A character that starts no PHP token.</summary>
        T_ERROR = -21,
        EOF = 0,

        T_DOLLAR = '$', T_LPAREN = '(', T_RPAREN = ')', T_COMMA = ',', T_COLON = ':', T_SEMI = ';', T_QUESTION = '?',
        T_LBRACKET = '[', T_RBRACKET = ']', T_LBRACE = '{', T_RBRACE = '}',
        T_OPEN_BRACKET = T_LPAREN, T_CLOSE_BRACKET = T_RPAREN, T_OPEN_SQUARE_BRACES = T_LBRACKET,
        T_CLOSE_SQUARE_BRACES = T_RBRACKET, T_OPEN_CURLY_BRACES = T_LBRACE, T_CLOSE_CURLY_BRACES = T_RBRACE,

        // Operators after which an operand is expected, and the keywords that take one, are the scanner's
        // completion triggers (PhpScanner.IsTriggerToken); so are the name-like constructs echo ... exit,
        // which are also highlighted like names (PhpSource.IsReferenceToken, with isset and empty).
        T_PLUS_EQUAL = 129, T_MINUS_EQUAL, T_MUL_EQUAL, T_DIV_EQUAL, T_CONCAT_EQUAL,
        T_INC = 134, T_DEC, T_SL, T_SR, T_POW, T_MOD_EQUAL, T_ELLIPSIS,
        T_LNUMBER = 141, T_DNUMBER, T_CONSTANT_ENCAPSED_STRING, T_ENCAPSED_AND_WHITESPACE, T_START_HEREDOC, T_END_HEREDOC,
        T_DOLLAR_OPEN_CURLY_BRACES = 147, T_CURLY_OPEN, T_STRING_VARNAME, T_NUM_STRING,
        T_INT_CAST = 151, T_DOUBLE_CAST, T_STRING_CAST, T_ARRAY_CAST, T_OBJECT_CAST, T_BOOL_CAST, T_UNSET_CAST,
        T_CLASS_C = 158, T_TRAIT_C, T_FUNC_C, T_METHOD_C, T_LINE, T_FILE, T_DIR,
        T_NEW = 165, T_NS_C, T_CLONE, T_AND_EQUAL, T_ABSTRACT, T_FINAL, T_PRIVATE, T_STRING, T_PROTECTED, T_VARIABLE,
        T_PUBLIC, T_INLINE_HTML,
        T_STATIC = 177, T_VAR, T_CONST, T_GLOBAL, T_OR_EQUAL, T_CLASS, T_INTERFACE, T_TRAIT, T_INSTEADOF, T_XOR_EQUAL, T_AS,
        T_IF = 188, T_ELSEIF, T_ELSE, T_ENDIF, T_WHILE, T_ENDWHILE, T_DO, T_FOR, T_ENDFOR, T_FOREACH, T_ENDFOREACH,
        T_SL_EQUAL = 199, T_SR_EQUAL, T_FUNCTION, T_SWITCH, T_BOOLEAN_OR, T_INSTANCEOF, T_ENDSWITCH, T_DEFAULT,
        T_BOOLEAN_AND = 207, T_IS_EQUAL, T_IS_NOT_EQUAL, T_IS_IDENTICAL, T_BREAK, T_CONTINUE, T_EXTENDS, T_OBJECT_OPERATOR, T_GOTO,
        T_IS_NOT_IDENTICAL = 216, T_IS_SMALLER_OR_EQUAL, T_DECLARE, T_ECHO, T_IS_GREATER_OR_EQUAL, T_PRINT, T_INCLUDE, T_ISSET,
        T_INCLUDE_ONCE, T_REQUIRE,
        T_OPEN_TAG = 226, T_OPEN_TAG_WITH_ECHO, T_CLOSE_TAG, T_ENDDECLARE, T_TRY, T_CATCH,
        /// <summary>"//", "#" and "/* */" comments; in line mode also a line's piece of a longer block comment.</summary>
        T_COMMENT = 232,
        T_DOC_COMMENT = 233,
        /// <summary>Line mode only: the last line's piece of a block or doc comment that began on an earlier line.</summary>
        T_COMMENT_END = 234,
        T_WHITESPACE = 235,
        T_FINALLY = 236, T_UNSET, T_LIST, T_ARRAY, T_DOUBLE_COLON, T_CALLABLE, T_HALT_COMPILER, T_DOUBLE_ARROW,
        /// <summary>Whitespace holding a line break.</summary>
        T_WHITESPACEANDNEWLINE = 244,
        /// <summary>A line break the editor's scanner splits off whitespace.</summary>
        T_NEWLINE = 245,
        T_IMPLEMENTS = 248, T_EMPTY = 255, T_NS_SEPARATOR, T_USE, T_NAMESPACE,
        T_RETURN = 260, T_CASE, T_REQUIRE_ONCE, T_EVAL, T_EXIT, T_THROW = 270, T_YIELD, T_LOGICAL_OR = 274,
        T_LOGICAL_AND = 287, T_LOGICAL_XOR, T_POW_EQUAL = 291,

        /// <summary>Line mode: the end of the text; its TokenText is string text the end cut off.</summary>
        AT_STATE = 292,
        /// <summary>Backquoted, double-quoted and heredoc text cut off by the end of a line.</summary>
        UndecidedTokenType1, UndecidedTokenType2, UndecidedTokenTypeHeredoc,
        /// <summary>Named by the scanner's whole-text pass; this lexer reports every comment as T_COMMENT.</summary>
        T_SINGLE_LINE_COMMENT, T_MULTI_LINE_COMMENT,
    }

    /// <summary>How a token is coloured.</summary>
    public enum TokenCategory
    {
        Unknown, Keyword, Identifier, Variable, Number, String, StringCode, Comment, LineComment, WhiteSpace,
        Operator, Delimiter, Html, ScriptTags
    }
}
