// Stand-in for the PHP compiler library's parser (see stubs/PHP.Core/PHP.Core.csproj): a recursive-descent PHP 5 parser building the AST.
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core.AST;

namespace PHP.Core.Parsers
{
    /// <summary>Told by the parser of each inclusion and global declaration as soon as it is read.</summary>
    public interface IReductionsSink
    {
        void InclusionReduced(Parser parser, IncludingEx node);
        void FunctionDeclarationReduced(Parser parser, FunctionDecl node);
        void TypeDeclarationReduced(Parser parser, TypeDecl node);
        void GlobalConstantDeclarationReduced(Parser parser, GlobalConstantDecl node);
    }

    /// <summary>
    /// Parses the tokens of a <see cref="Scanner"/> into a <see cref="GlobalCode"/>. A syntax error is reported to the
    /// error sink at the token found, naming what was expected; the statement or member it is in is dropped (the parser
    /// skips to a ';', the end of a block or a keyword that starts a statement or member) and parsing goes on.
    /// A missing ';' or closing brace is only reported.
    /// </summary>
    public sealed partial class Parser
    {
        internal const int SyntaxErrorId = 2001, GlobalCodeErrorId = 2002, RedeclarationErrorId = 2003;

        private struct Token
        {
            public Tokens Kind;
            public string Text;
            public Position Pos;
            public PHPDocBlock Doc;
        }

        private sealed class SyntaxError : Exception { }

        private static readonly HashSet<Tokens> SyncTokens = new HashSet<Tokens>
        {
            Tokens.T_IF, Tokens.T_WHILE, Tokens.T_DO, Tokens.T_FOR, Tokens.T_FOREACH, Tokens.T_SWITCH, Tokens.T_RETURN,
            Tokens.T_ECHO, Tokens.T_FUNCTION, Tokens.T_CLASS, Tokens.T_ABSTRACT, Tokens.T_FINAL, Tokens.T_INTERFACE,
            Tokens.T_TRAIT, Tokens.T_TRY, Tokens.T_THROW, Tokens.T_GLOBAL, Tokens.T_UNSET, Tokens.T_BREAK, Tokens.T_CONTINUE,
            Tokens.T_NAMESPACE, Tokens.T_USE, Tokens.T_CONST, Tokens.T_PUBLIC, Tokens.T_PROTECTED, Tokens.T_PRIVATE,
            Tokens.T_VAR, Tokens.T_INLINE_HTML, Tokens.T_CASE, Tokens.T_DEFAULT
        };

        private static readonly Dictionary<Tokens, PhpMemberAttributes> Modifiers = new Dictionary<Tokens, PhpMemberAttributes>
        {
            { Tokens.T_PUBLIC, PhpMemberAttributes.Public }, { Tokens.T_VAR, PhpMemberAttributes.Public },
            { Tokens.T_PROTECTED, PhpMemberAttributes.Protected }, { Tokens.T_PRIVATE, PhpMemberAttributes.Private },
            { Tokens.T_STATIC, PhpMemberAttributes.Static }, { Tokens.T_ABSTRACT, PhpMemberAttributes.Abstract },
            { Tokens.T_FINAL, PhpMemberAttributes.Final }
        };

        private Scanner scanner;
        private IReductionsSink reductions;
        private readonly List<Token> ahead = new List<Token>();
        private Token last;
        private int consumed, nesting;
        private bool halted;
        private Position lastError = Position.Invalid;
        /// <summary>The namespace declarations are in, and the simple-syntax one whose statements are being read.</summary>
        private NamespaceDecl ns, simpleNs;

        public ErrorSink ErrorSink { get; private set; }
        public SourceUnit SourceUnit { get; private set; }

        public GlobalCode Parse(Scanner scanner, IReductionsSink reductionsSink)
        {
            this.scanner = scanner;
            reductions = reductionsSink;
            ErrorSink = scanner.ErrorSink;
            SourceUnit = scanner.SourceUnit;
            var statements = new List<Statement>();
            while (!halted && !Is(Tokens.EOF))
            {
                Statement s = Guarded();
                if (s is NamespaceDecl || s != null && simpleNs == null)
                    statements.Add(s);
                else if (s != null)
                    simpleNs.Statements.Add(s);
            }
            CloseSimpleNamespace();
            return new GlobalCode(statements) { SourceUnit = SourceUnit };
        }

        #region Tokens, positions and errors

        private Token Peek(int k = 0)
        {
            if (halted) return new Token { Kind = Tokens.EOF, Text = string.Empty, Pos = last.Pos };
            while (ahead.Count <= k)
                ahead.Add(new Token { Kind = scanner.GetNextToken(), Text = scanner.TokenText, Pos = scanner.TokenPosition, Doc = scanner.DocComment });
            return ahead[k];
        }

        private Token Next()
        {
            Token t = Peek();
            if (t.Kind != Tokens.EOF)
            {
                ahead.RemoveAt(0);
                consumed++;
                last = t;
            }
            return t;
        }

        private bool Is(Tokens kind) { return Peek().Kind == kind; }
        private bool Is(char c) { return Peek().Kind == (Tokens)c; }
        private bool Accept(Tokens kind) { if (!Is(kind)) return false; Next(); return true; }
        private bool Accept(char c) { return Accept((Tokens)c); }
        private Token Expect(char c) { return Expect((Tokens)c); }

        private Token Expect(Tokens kind)
        {
            if (Is(kind)) return Next();
            throw Unexpected(Describe(kind));
        }

        /// <summary>Consumes the closing token, or reports it missing and goes on.</summary>
        private void Close(Tokens kind)
        {
            if (!Accept(kind)) Unexpected(Describe(kind));
        }

        /// <summary>A name, which may also be spelled like a keyword (method, constant and property names).</summary>
        private Token Word()
        {
            if (IsWord(Peek())) return Next();
            throw Unexpected("identifier");
        }

        private static bool IsWord(Token t)
        {
            return t.Text.Length > 0 && (char.IsLetter(t.Text[0]) || t.Text[0] == '_') && t.Kind != Tokens.T_INLINE_HTML &&
                t.Kind != Tokens.T_ENCAPSED_AND_WHITESPACE && t.Kind != Tokens.T_END_HEREDOC && t.Kind != Tokens.T_STRING_VARNAME;
        }

        private static string Describe(Tokens kind)
        {
            if (kind == Tokens.T_STRING) return "identifier";
            if (kind == Tokens.T_VARIABLE) return "variable";
            return "'" + ((int)kind < 128 ? ((char)kind).ToString() : kind.ToString().Substring(2).ToLowerInvariant()) + "'";
        }

        /// <summary>Reports what was expected and the token found; the caller throws the result to drop the construct.</summary>
        private SyntaxError Unexpected(string expected)
        {
            Token t = Peek();
            string found = t.Kind == Tokens.EOF ? "end of file" : "'" + new string(t.Text.Trim().TakeWhile(c => c != '\n' && c != '\r').Take(30).ToArray()) + "'";
            Error(t.Pos, string.Format("Syntax error: {0} expected, found {1}", expected, found));
            return new SyntaxError();
        }

        /// <summary>Reports an error; a second error at the same place is dropped.</summary>
        private void Error(Position position, string message, int id = SyntaxErrorId)
        {
            if (position.FirstLine == lastError.FirstLine && position.FirstColumn == lastError.FirstColumn) return;
            lastError = position;
            SourceUnit.ReportError(ErrorSink, id, message, position);
        }

        /// <summary>Skips the rest of a construct that failed: to a ';' or a block closed, before a '}' or a keyword that starts a statement or member.</summary>
        private void Recover(int start)
        {
            if (consumed == start)
            {
                Tokens first = Next().Kind;
                if (first == (Tokens)'}' || first == (Tokens)';') return;
            }
            for (int depth = 0; !Is(Tokens.EOF); )
            {
                Tokens k = Peek().Kind;
                if (depth == 0 && (k == (Tokens)'}' || SyncTokens.Contains(k))) return;
                Next();
                if (k == (Tokens)'{') depth++;
                else if (k == (Tokens)'}') { if (--depth == 0) return; }
                else if (depth == 0 && (k == (Tokens)';' || k == Tokens.T_CLOSE_TAG)) return;
            }
        }

        private Position Span(Position start) { return Span(start, last.Pos); }

        private static Position Span(Position a, Position b)
        {
            return new Position(a.FirstLine, a.FirstColumn, a.FirstOffset, b.LastLine, b.LastColumn, b.LastOffset);
        }

        /// <summary>The point just after a position.</summary>
        private static ShortPosition After(Position p) { return new ShortPosition(p.LastLine, p.LastColumn + 1); }

        /// <summary>Ends a statement at ';' or a close tag (which is left out of it); the statement's position.</summary>
        private Position End(Position start)
        {
            Position end = last.Pos;
            if (Accept(';')) end = last.Pos;
            else if (!Accept(Tokens.T_CLOSE_TAG)) Unexpected("';'");
            return Span(start, end);
        }

        private static VariableName VarName(Token t) { return new VariableName(t.Text.Substring(1)); }

        #endregion

        #region Statements

        /// <summary>A statement, or null for an empty one or one dropped after a syntax error.</summary>
        private Statement Guarded()
        {
            int start = consumed;
            try
            {
                Statement s = ParseStatement();
                if (s != null && nesting == 0 && !SourceUnit.AllowGlobalCode && !IsDeclaration(s))
                    Error(s.Position, "Global code is not allowed in a pure unit", GlobalCodeErrorId);
                return s;
            }
            catch (SyntaxError)
            {
                Recover(start);
                return null;
            }
        }

        private static bool IsDeclaration(Statement s)
        {
            var echo = s as EchoStmt;
            return s is TypeDecl || s is FunctionDecl || s is GlobalConstDeclList || s is NamespaceDecl ||
                echo != null && echo.IsHtmlCode && string.IsNullOrWhiteSpace((string)((StringLiteral)echo.Parameters[0]).Value);
        }

        private List<Statement> ParseStatements(params Tokens[] until)
        {
            var list = new List<Statement>();
            while (!halted && !Is(Tokens.EOF) && Array.IndexOf(until, Peek().Kind) < 0)
            {
                Statement s = Guarded();
                if (s != null) list.Add(s);
            }
            return list;
        }

        /// <summary>Statements of a nested block up to one of the tokens; declarations in them are conditional.</summary>
        private List<Statement> Inner(params Tokens[] until)
        {
            nesting++;
            try { return ParseStatements(until); }
            finally { nesting--; }
        }

        /// <summary>{ statements } of a function, method, try or catch.</summary>
        private List<Statement> Body()
        {
            Expect('{');
            List<Statement> list = Inner((Tokens)'}');
            Close((Tokens)'}');
            return list;
        }

        /// <summary>The statement after if, while, for ...: a block or a single statement.</summary>
        private Statement Sub()
        {
            nesting++;
            try
            {
                Position start = Peek().Pos;
                return ParseStatement() ?? new BlockStmt(start, new List<Statement>());
            }
            finally { nesting--; }
        }

        /// <summary>The statements of an alternative-syntax body, after its ':', up to one of the keywords.</summary>
        private BlockStmt AltBody(params Tokens[] until)
        {
            Position start = last.Pos;
            List<Statement> list = Inner(until);
            return new BlockStmt(Span(start), list);
        }

        /// <summary>A loop's body: after ":" the statements up to the end keyword, which is read too, else one statement.</summary>
        private Statement LoopBody(Tokens end, out bool alt)
        {
            alt = Accept(':');
            if (!alt) return Sub();
            BlockStmt body = AltBody(end);
            Close(end);
            return body;
        }

        /// <summary>The variables of isset(...) or unset(...).</summary>
        private List<VariableUse> VariableList()
        {
            Expect('(');
            var vars = new List<VariableUse>();
            do vars.Add(Variable(ParseExpr())); while (Accept(',') && !Is(')'));
            Expect(')');
            return vars;
        }

        private Expression ParenExpr()
        {
            Expect('(');
            Expression e = ParseExpr();
            Expect(')');
            return e;
        }

        private List<Expression> ExpressionList(char end = '\0')
        {
            var list = new List<Expression>();
            if (!Is(end))
                do list.Add(ParseExpr()); while (Accept(','));
            return list;
        }

        private Statement ParseStatement()
        {
            Token t = Peek();
            Position start = t.Pos;
            switch (t.Kind)
            {
                case (Tokens)';':
                case Tokens.T_CLOSE_TAG:
                    Next();
                    return null;
                case Tokens.T_INLINE_HTML:
                    Next();
                    return new EchoStmt(start, new List<Expression> { new StringLiteral(start, t.Text) }, true);
                case Tokens.T_OPEN_TAG_WITH_ECHO:
                case Tokens.T_ECHO:
                {
                    Next();
                    List<Expression> values = ExpressionList();
                    return new EchoStmt(End(start), values, false);
                }
                case (Tokens)'{':
                {
                    List<Statement> list = Body();
                    return new BlockStmt(Span(start), list);
                }
                case Tokens.T_IF:
                    return ParseIf();
                case Tokens.T_WHILE:
                {
                    Next();
                    Expression cond = ParenExpr();
                    bool alt;
                    Statement body = LoopBody(Tokens.T_ENDWHILE, out alt);
                    return new WhileStmt(alt ? End(start) : Span(start), WhileStmt.Type.While, cond, body);
                }
                case Tokens.T_DO:
                {
                    Next();
                    Statement body = Sub();
                    Expect(Tokens.T_WHILE);
                    Expression cond = ParenExpr();
                    return new WhileStmt(End(start), WhileStmt.Type.Do, cond, body);
                }
                case Tokens.T_FOR:
                    return ParseFor();
                case Tokens.T_FOREACH:
                    return ParseForeach();
                case Tokens.T_SWITCH:
                    return ParseSwitch();
                case Tokens.T_BREAK:
                case Tokens.T_CONTINUE:
                case Tokens.T_RETURN:
                {
                    Next();
                    Expression e = Is(';') || Is(Tokens.T_CLOSE_TAG) ? null : ParseExpr();
                    var type = t.Kind == Tokens.T_BREAK ? JumpStmt.Types.Break : t.Kind == Tokens.T_CONTINUE ? JumpStmt.Types.Continue : JumpStmt.Types.Return;
                    return new JumpStmt(End(start), type, e);
                }
                case Tokens.T_GLOBAL:
                {
                    Next();
                    var vars = new List<SimpleVarUse>();
                    do vars.Add(SimpleVar()); while (Accept(','));
                    return new GlobalStmt(End(start), vars);
                }
                case Tokens.T_STATIC:
                {
                    if (Peek(1).Kind != Tokens.T_VARIABLE) break;
                    Next();
                    var vars = new List<StaticVarDecl>();
                    do
                    {
                        Token v = Expect(Tokens.T_VARIABLE);
                        Expression init = Accept('=') ? ParseExpr() : null;
                        vars.Add(new StaticVarDecl(Span(v.Pos), VarName(v), init));
                    } while (Accept(','));
                    return new StaticStmt(End(start), vars);
                }
                case Tokens.T_UNSET:
                {
                    Next();
                    List<VariableUse> vars = VariableList();
                    return new UnsetStmt(End(start), vars);
                }
                case Tokens.T_THROW:
                {
                    Next();
                    Expression e = ParseExpr();
                    return new ThrowStmt(End(start), e);
                }
                case Tokens.T_TRY:
                    return ParseTry();
                case Tokens.T_DECLARE:
                    return ParseDeclare();
                case Tokens.T_GOTO:
                {
                    Next();
                    Token label = Expect(Tokens.T_STRING);
                    return new GotoStmt(End(start), label.Text);
                }
                case Tokens.T_STRING:
                    if (Peek(1).Kind != (Tokens)':') break;
                    Next();
                    Next();
                    return new LabelStmt(Span(start), t.Text);
                case Tokens.T_FUNCTION:
                    if (Peek(1).Kind == Tokens.T_STRING || Peek(1).Kind == (Tokens)'&' && Peek(2).Kind == Tokens.T_STRING)
                        return ParseFunction();
                    break;
                case Tokens.T_ABSTRACT:
                case Tokens.T_FINAL:
                case Tokens.T_CLASS:
                case Tokens.T_INTERFACE:
                case Tokens.T_TRAIT:
                    return ParseType();
                case Tokens.T_CONST:
                    if (nesting > 0) break;
                    return ParseConstants();
                case Tokens.T_USE:
                    if (nesting > 0) break;
                    ParseUse();
                    return null;
                case Tokens.T_NAMESPACE:
                    if (Peek(1).Kind == Tokens.T_NS_SEPARATOR) break;
                    return ParseNamespace();
                case Tokens.T_HALT_COMPILER:
                    // the text after "__halt_compiler();" is data: no token of it is read
                    Next();
                    Expect('(');
                    Expect(')');
                    if (!Accept(';')) Expect(Tokens.T_CLOSE_TAG);
                    halted = true;
                    return null;
            }
            Expression expr = ParseExpr();
            return new ExpressionStmt(End(start), expr);
        }

        private Statement ParseIf()
        {
            Position start = Next().Pos;
            var conditions = new List<ConditionalStmt>();
            Expression cond = ParenExpr();
            if (Accept(':'))
            {
                conditions.Add(new ConditionalStmt((ShortPosition)start, cond, AltBody(Tokens.T_ELSEIF, Tokens.T_ELSE, Tokens.T_ENDIF)));
                while (Is(Tokens.T_ELSEIF) || Is(Tokens.T_ELSE))
                {
                    Token keyword = Next();
                    Expression c = keyword.Kind == Tokens.T_ELSEIF ? ParenExpr() : null;
                    Expect(':');
                    conditions.Add(new ConditionalStmt((ShortPosition)keyword.Pos, c, AltBody(Tokens.T_ELSEIF, Tokens.T_ELSE, Tokens.T_ENDIF)));
                    if (c == null) break;
                }
                Close(Tokens.T_ENDIF);
                return new IfStmt(End(start), conditions);
            }
            conditions.Add(new ConditionalStmt((ShortPosition)start, cond, Sub()));
            while (Is(Tokens.T_ELSEIF) || Is(Tokens.T_ELSE))
            {
                Token keyword = Next();
                Expression c = keyword.Kind == Tokens.T_ELSEIF ? ParenExpr() : null;
                conditions.Add(new ConditionalStmt((ShortPosition)keyword.Pos, c, Sub()));
                if (c == null) break;
            }
            return new IfStmt(Span(start), conditions);
        }

        private Statement ParseFor()
        {
            Position start = Next().Pos;
            Expect('(');
            List<Expression> init = ExpressionList(';');
            Expect(';');
            List<Expression> cond = ExpressionList(';');
            Expect(';');
            List<Expression> action = ExpressionList(')');
            Expect(')');
            bool alt;
            Statement body = LoopBody(Tokens.T_ENDFOR, out alt);
            return new ForStmt(alt ? End(start) : Span(start), init, cond, action, body);
        }

        private Statement ParseForeach()
        {
            Position start = Next().Pos;
            Expect('(');
            Expression enumeree = ParseExpr();
            Expect(Tokens.T_AS);
            ForeachVar key = null, value = ForeachVariable();
            if (Accept(Tokens.T_DOUBLE_ARROW))
            {
                key = value;
                value = ForeachVariable();
            }
            Expect(')');
            bool alt;
            Statement body = LoopBody(Tokens.T_ENDFOREACH, out alt);
            return new ForeachStmt(alt ? End(start) : Span(start), enumeree, key, value, body);
        }

        private ForeachVar ForeachVariable()
        {
            bool alias = Accept('&');
            Expression e = Is(Tokens.T_LIST) ? NestedList() : ParseUnary();
            return new ForeachVar(Variable(e), alias);
        }

        private Statement ParseSwitch()
        {
            Position start = Next().Pos;
            Expression value = ParenExpr();
            bool alt = Accept(':');
            if (!alt) Expect('{');
            Tokens end = alt ? Tokens.T_ENDSWITCH : (Tokens)'}';
            Accept(';');
            var items = new List<SwitchItem>();
            while (Is(Tokens.T_CASE) || Is(Tokens.T_DEFAULT))
            {
                Token keyword = Next();
                Expression caseValue = keyword.Kind == Tokens.T_CASE ? ParseExpr() : null;
                if (!Accept(';')) Expect(':');
                List<Statement> list = Inner(Tokens.T_CASE, Tokens.T_DEFAULT, end);
                items.Add(caseValue != null ? (SwitchItem)new CaseItem(Span(keyword.Pos), caseValue, list) : new DefaultItem(Span(keyword.Pos), list));
            }
            Close(end);
            return new SwitchStmt(alt ? End(start) : Span(start), value, items);
        }

        private Statement ParseTry()
        {
            Position start = Next().Pos;
            List<Statement> body = Body();
            var catches = new List<CatchItem>();
            while (Is(Tokens.T_CATCH))
            {
                Position s = Next().Pos;
                Expect('(');
                QualifiedName type = ParseName();
                Token v = Expect(Tokens.T_VARIABLE);
                Expect(')');
                List<Statement> list = Body();
                catches.Add(new CatchItem(Span(s), new GenericQualifiedName(type), new DirectVarUse(v.Pos, VarName(v)), list));
            }
            FinallyItem finallyItem = null;
            if (Is(Tokens.T_FINALLY))
            {
                Position s = Next().Pos;
                List<Statement> list = Body();
                finallyItem = new FinallyItem(Span(s), list);
            }
            if (catches.Count == 0 && finallyItem == null) Unexpected("'catch' or 'finally'");
            return new TryStmt(Span(start), body, catches, finallyItem);
        }

        private Statement ParseDeclare()
        {
            Position start = Next().Pos;
            Expect('(');
            do
            {
                Expect(Tokens.T_STRING);
                Expect('=');
                ParseExpr();
            } while (Accept(','));
            Expect(')');
            if (Accept(':'))
            {
                BlockStmt alt = AltBody(Tokens.T_ENDDECLARE);
                Close(Tokens.T_ENDDECLARE);
                return new DeclareStmt(End(start), alt);
            }
            if (Is(';') || Is(Tokens.T_CLOSE_TAG)) return new DeclareStmt(End(start), null);
            Statement body = Sub();
            return new DeclareStmt(Span(start), body);
        }

        #endregion

        #region Declarations

        /// <summary>[\][namespace\]A\B\c as written; a leading backslash or "namespace\" makes it fully qualified.</summary>
        private QualifiedName ParseName()
        {
            var names = new List<Name>();
            bool full;
            if (full = Accept(Tokens.T_NAMESPACE))
            {
                Expect(Tokens.T_NS_SEPARATOR);
                if (ns != null) names.AddRange(ns.QualifiedName.Namespaces);
            }
            else full = Accept(Tokens.T_NS_SEPARATOR);
            names.Add(new Name(Expect(Tokens.T_STRING).Text));
            while (Is(Tokens.T_NS_SEPARATOR) && Peek(1).Kind == Tokens.T_STRING)
            {
                Next();
                names.Add(new Name(Next().Text));
            }
            return new QualifiedName(names[names.Count - 1], names.Take(names.Count - 1).ToArray(), full);
        }

        private void NameList(List<GenericQualifiedName> names)
        {
            do names.Add(new GenericQualifiedName(FullName(ParseName()))); while (Accept(','));
        }

        /// <summary>A class name of a declaration's heading (base class, interfaces, traits) made fully qualified:
        /// through the alias of its first segment, else in the current namespace.</summary>
        private QualifiedName FullName(QualifiedName name)
        {
            if (name.IsFullyQualifiedName) return name;
            QualifiedName alias;
            if ((ns != null ? ns.Aliases : SourceUnit.Aliases).TryGetValue(name.IsSimpleName ? name.Name.Value : name.Namespaces[0].Value, out alias))
                return name.IsSimpleName ? alias : new QualifiedName(name.Name, alias.Namespaces.Concat(new[] { alias.Name }).Concat(name.Namespaces.Skip(1)).ToArray(), true);
            return new QualifiedName(name.Name, ArrayUtils.Concat(ns != null ? ns.QualifiedName.Namespaces : Name.EmptyNames, name.Namespaces), true);
        }

        private Statement ParseNamespace()
        {
            if (nesting > 0 || ns != null && !ns.IsSimpleSyntax) Error(Peek().Pos, "Namespace declarations cannot be nested");
            CloseSimpleNamespace();
            Token keyword = Next();
            var name = new QualifiedName(new Name(string.Empty), Name.EmptyNames, true);
            if (Is(Tokens.T_STRING))
            {
                QualifiedName written = ParseName();
                name = new QualifiedName(new Name(string.Empty), written.Namespaces.Concat(new[] { written.Name }).ToArray(), true);
            }
            if (!Is('{'))
                return ns = simpleNs = new NamespaceDecl(End(keyword.Pos), name, true, keyword.Doc);
            var decl = new NamespaceDecl(Span(keyword.Pos), name, false, keyword.Doc);
            Next();
            NamespaceDecl outer = ns;
            ns = decl;
            try { decl.Statements.AddRange(ParseStatements((Tokens)'}')); }
            finally { ns = outer; }
            Close((Tokens)'}');
            decl.UpdatePosition(Span(keyword.Pos));
            return decl;
        }

        /// <summary>Ends the simple-syntax namespace being read: it spans up to the last token read.</summary>
        private void CloseSimpleNamespace()
        {
            if (simpleNs == null) return;
            simpleNs.UpdatePosition(Span(simpleNs.Position, last.Pos));
            ns = simpleNs = null;
        }

        /// <summary>use A\B [as C], ...; adds the aliases to the namespace, or to the source unit outside namespaces.</summary>
        private void ParseUse()
        {
            Position start = Next().Pos;
            // "use function" and "use const" import no class or namespace names
            bool names = !Accept(Tokens.T_FUNCTION) && !Accept(Tokens.T_CONST);
            do
            {
                QualifiedName name = ParseName();
                string alias = Accept(Tokens.T_AS) ? Expect(Tokens.T_STRING).Text : name.Name.Value;
                if (names)
                    (ns != null ? ns.Aliases : SourceUnit.Aliases)[alias] = new QualifiedName(name.Name, name.Namespaces, true);
            } while (Accept(','));
            End(start);
        }

        private Signature ParseSignature(bool aliasReturn)
        {
            Expect('(');
            var parameters = new List<FormalParam>();
            while (!Is(')'))
            {
                Position start = Peek().Pos;
                TypeRef hint = null;
                if (Is(Tokens.T_ARRAY) || Is(Tokens.T_CALLABLE))
                {
                    Token t = Next();
                    hint = new DirectTypeRef(t.Pos, new QualifiedName(new Name(t.Text)), new List<TypeRef>());
                }
                else if (Is(Tokens.T_STRING) || Is(Tokens.T_NS_SEPARATOR) || Is(Tokens.T_NAMESPACE))
                    hint = ClassRef();
                bool byRef = Accept('&');
                Accept(Tokens.T_ELLIPSIS);
                Token v = Expect(Tokens.T_VARIABLE);
                Expression init = Accept('=') ? ParseExpr() : null;
                parameters.Add(new FormalParam(Span(start), VarName(v), hint, byRef, init, false));
                if (!Accept(',')) break;
            }
            Expect(')');
            return new Signature(aliasReturn, parameters);
        }

        private Statement ParseFunction()
        {
            Token keyword = Next();
            bool byRef = Accept('&');
            Token name = Expect(Tokens.T_STRING);
            Signature signature = ParseSignature(byRef);
            Position heading = Span(keyword.Pos);
            ShortPosition headingEnd = After(last.Pos), bodyStart = (ShortPosition)Peek().Pos;
            List<Statement> body = Body();
            var decl = new FunctionDecl(heading, Span(keyword.Pos), headingEnd, bodyStart, nesting > 0, ns, new Name(name.Text), signature, body, keyword.Doc);
            decl.Declaration.SourceUnit = SourceUnit;
            reductions?.FunctionDeclarationReduced(this, decl);
            return decl;
        }

        private Statement ParseConstants()
        {
            Token keyword = Next();
            var constants = new List<GlobalConstantDecl>();
            do
            {
                Token name = Expect(Tokens.T_STRING);
                Expect('=');
                Expression value = ParseExpr();
                var decl = new GlobalConstantDecl(Span(name.Pos), nesting > 0, ns, new Name(name.Text), value);
                decl.Declaration.SourceUnit = SourceUnit;
                reductions?.GlobalConstantDeclarationReduced(this, decl);
                constants.Add(decl);
            } while (Accept(','));
            return new GlobalConstDeclList(End(keyword.Pos), constants, keyword.Doc);
        }

        private Statement ParseType()
        {
            Token first = Peek();
            var attributes = PhpMemberAttributes.None;
            while (Is(Tokens.T_ABSTRACT) || Is(Tokens.T_FINAL))
                attributes |= Next().Kind == Tokens.T_ABSTRACT ? PhpMemberAttributes.Abstract : PhpMemberAttributes.Final;
            Token keyword = Peek();
            if (keyword.Kind == Tokens.T_INTERFACE) attributes |= PhpMemberAttributes.Interface;
            else if (keyword.Kind == Tokens.T_TRAIT) attributes |= PhpMemberAttributes.Trait;
            else if (keyword.Kind != Tokens.T_CLASS) throw Unexpected("'class'");
            Next();
            Token name = Expect(Tokens.T_STRING);
            GenericQualifiedName? baseClass = null;
            var implements = new List<GenericQualifiedName>();
            if (Accept(Tokens.T_EXTENDS))
            {
                if (keyword.Kind == Tokens.T_INTERFACE) NameList(implements);
                else baseClass = new GenericQualifiedName(FullName(ParseName()));
            }
            if (Accept(Tokens.T_IMPLEMENTS)) NameList(implements);
            Position heading = Span(keyword.Pos);
            ShortPosition headingEnd = After(last.Pos), bodyStart = (ShortPosition)Expect('{').Pos;
            var members = new List<TypeMemberDecl>();
            while (!Is('}') && !Is(Tokens.EOF))
            {
                int start = consumed;
                try { members.Add(ParseMember()); }
                catch (SyntaxError) { Recover(start); }
            }
            Close((Tokens)'}');
            var decl = new TypeDecl(heading, Span(first.Pos), headingEnd, bodyStart, nesting > 0, attributes, new Name(name.Text), ns, baseClass, implements, members, first.Doc);
            decl.Declaration.SourceUnit = SourceUnit;
            reductions?.TypeDeclarationReduced(this, decl);
            return decl;
        }

        private TypeMemberDecl ParseMember()
        {
            Token first = Peek();
            if (first.Kind == Tokens.T_USE) return ParseTraitsUse();
            var modifiers = PhpMemberAttributes.None;
            PhpMemberAttributes flag;
            while (Modifiers.TryGetValue(Peek().Kind, out flag))
            {
                modifiers |= flag;
                Next();
            }
            if (Is(Tokens.T_FUNCTION))
            {
                Token keyword = Next();
                bool byRef = Accept('&');
                Token name = Word();
                Signature signature = ParseSignature(byRef);
                Position heading = Span(keyword.Pos);
                ShortPosition headingEnd = After(last.Pos), bodyStart = (ShortPosition)Peek().Pos;
                List<Statement> body = Accept(';') ? null : Body();
                return new MethodDecl(heading, Span(first.Pos), headingEnd, bodyStart, new Name(name.Text), modifiers, signature, body, first.Doc);
            }
            if (Accept(Tokens.T_CONST))
            {
                var constants = new List<ClassConstantDecl>();
                do
                {
                    Token name = Word();
                    Expect('=');
                    Expression value = ParseExpr();
                    constants.Add(new ClassConstantDecl(Span(name.Pos), new Name(name.Text), value));
                } while (Accept(','));
                return new ConstDeclList(End(first.Pos), modifiers, constants, first.Doc);
            }
            if (!Is(Tokens.T_VARIABLE)) throw Unexpected("member declaration");
            var fields = new List<FieldDecl>();
            do
            {
                Token v = Expect(Tokens.T_VARIABLE);
                Expression init = Accept('=') ? ParseExpr() : null;
                fields.Add(new FieldDecl(Span(v.Pos), VarName(v), init));
            } while (Accept(','));
            return new FieldDeclList(End(first.Pos), modifiers, fields, first.Doc);
        }

        /// <summary>use A, B; or use A, B { [A::]m insteadof B; [A::]m as [modifier] [name]; }</summary>
        private TraitsUse ParseTraitsUse()
        {
            Position start = Next().Pos;
            var traits = new List<QualifiedName>();
            do traits.Add(FullName(ParseName())); while (Accept(','));
            ShortPosition headingEnd = After(last.Pos);
            var adaptations = new List<TraitsUse.TraitAdaptation>();
            if (!Accept('{')) return new TraitsUse(End(start), headingEnd, traits, false, adaptations);
            while (!Is('}') && !Is(Tokens.EOF))
            {
                Position s = Peek().Pos;
                QualifiedName? trait = null;
                if (Is(Tokens.T_NS_SEPARATOR) || Peek(1).Kind == Tokens.T_DOUBLE_COLON || Peek(1).Kind == Tokens.T_NS_SEPARATOR)
                {
                    trait = FullName(ParseName());
                    Expect(Tokens.T_DOUBLE_COLON);
                }
                Tuple<QualifiedName?, Name> member = Tuple.Create(trait, new Name(Word().Text));
                if (Accept(Tokens.T_INSTEADOF))
                {
                    var ignored = new List<QualifiedName>();
                    do ignored.Add(FullName(ParseName())); while (Accept(','));
                    adaptations.Add(new TraitsUse.TraitAdaptationPrecedence(End(s), member, ignored));
                    continue;
                }
                Expect(Tokens.T_AS);
                PhpMemberAttributes flag;
                PhpMemberAttributes? modifier = null;
                if (Modifiers.TryGetValue(Peek().Kind, out flag))
                {
                    Next();
                    modifier = flag;
                }
                string newName = Is(';') ? null : Word().Text;
                adaptations.Add(new TraitsUse.TraitAdaptationAlias(End(s), member, newName, modifier));
            }
            Close((Tokens)'}');
            return new TraitsUse(Span(start), headingEnd, traits, true, adaptations);
        }

        #endregion
    }
}
