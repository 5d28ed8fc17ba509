// Stand-in for the PHP compiler library's parser (see stubs/PHP.Core/PHP.Core.csproj): expressions, by PHP 5's precedence and associativity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PHP.Core.AST;

namespace PHP.Core.Parsers
{
    public sealed partial class Parser
    {
        // Binding strength, loosest first: or, xor, and, assignment (print, yield, include operands), ?:, ||, &&, |, ^, &,
        // equality, comparison, shifts, + - ., * / %, instanceof, then the unary operators, then ** (right-associative).
        private const int AssignmentPrec = 4, TernaryPrec = 5, InstanceOfPrec = 16, PowPrec = 18;

        private static readonly Dictionary<Tokens, KeyValuePair<Operations, int>> BinaryOps = new Dictionary<Tokens, KeyValuePair<Operations, int>>
        {
            { Tokens.T_LOGICAL_OR, Op(Operations.Or, 1) }, { Tokens.T_LOGICAL_XOR, Op(Operations.Xor, 2) }, { Tokens.T_LOGICAL_AND, Op(Operations.And, 3) },
            { Tokens.T_BOOLEAN_OR, Op(Operations.Or, 6) }, { Tokens.T_BOOLEAN_AND, Op(Operations.And, 7) },
            { (Tokens)'|', Op(Operations.BitOr, 8) }, { (Tokens)'^', Op(Operations.BitXor, 9) }, { (Tokens)'&', Op(Operations.BitAnd, 10) },
            { Tokens.T_IS_EQUAL, Op(Operations.Equal, 11) }, { Tokens.T_IS_NOT_EQUAL, Op(Operations.NotEqual, 11) },
            { Tokens.T_IS_IDENTICAL, Op(Operations.Identical, 11) }, { Tokens.T_IS_NOT_IDENTICAL, Op(Operations.NotIdentical, 11) },
            { (Tokens)'<', Op(Operations.LessThan, 12) }, { (Tokens)'>', Op(Operations.GreaterThan, 12) },
            { Tokens.T_IS_SMALLER_OR_EQUAL, Op(Operations.LessThanOrEqual, 12) }, { Tokens.T_IS_GREATER_OR_EQUAL, Op(Operations.GreaterThanOrEqual, 12) },
            { Tokens.T_SL, Op(Operations.ShiftLeft, 13) }, { Tokens.T_SR, Op(Operations.ShiftRight, 13) },
            { (Tokens)'+', Op(Operations.Add, 14) }, { (Tokens)'-', Op(Operations.Sub, 14) }, { (Tokens)'.', Op(Operations.Concat, 14) },
            { (Tokens)'*', Op(Operations.Mul, 15) }, { (Tokens)'/', Op(Operations.Div, 15) }, { (Tokens)'%', Op(Operations.Mod, 15) },
            { Tokens.T_INSTANCEOF, Op(Operations.InstanceOf, InstanceOfPrec) }, { Tokens.T_POW, Op(Operations.Pow, PowPrec) }
        };

        private static readonly Dictionary<Tokens, Operations> UnaryOps = new Dictionary<Tokens, Operations>
        {
            { (Tokens)'!', Operations.LogicNegation }, { (Tokens)'~', Operations.BitNegation }, { (Tokens)'-', Operations.Minus },
            { (Tokens)'+', Operations.Plus }, { (Tokens)'@', Operations.AtSign }, { Tokens.T_CLONE, Operations.Clone }, { Tokens.T_PRINT, Operations.Print },
            { Tokens.T_INT_CAST, Operations.IntCast }, { Tokens.T_DOUBLE_CAST, Operations.DoubleCast }, { Tokens.T_STRING_CAST, Operations.StringCast },
            { Tokens.T_ARRAY_CAST, Operations.ArrayCast }, { Tokens.T_OBJECT_CAST, Operations.ObjectCast }, { Tokens.T_BOOL_CAST, Operations.BoolCast },
            { Tokens.T_UNSET_CAST, Operations.UnsetCast }
        };

        private static readonly Dictionary<Tokens, Operations> AssignOps = new Dictionary<Tokens, Operations>
        {
            { (Tokens)'=', Operations.AssignValue }, { Tokens.T_PLUS_EQUAL, Operations.AssignAdd }, { Tokens.T_MINUS_EQUAL, Operations.AssignSub },
            { Tokens.T_MUL_EQUAL, Operations.AssignMul }, { Tokens.T_DIV_EQUAL, Operations.AssignDiv }, { Tokens.T_MOD_EQUAL, Operations.AssignMod },
            { Tokens.T_POW_EQUAL, Operations.AssignPow }, { Tokens.T_CONCAT_EQUAL, Operations.AssignAppend }, { Tokens.T_AND_EQUAL, Operations.AssignAnd },
            { Tokens.T_OR_EQUAL, Operations.AssignOr }, { Tokens.T_XOR_EQUAL, Operations.AssignXor }, { Tokens.T_SL_EQUAL, Operations.AssignShiftLeft },
            { Tokens.T_SR_EQUAL, Operations.AssignShiftRight }
        };

        private static KeyValuePair<Operations, int> Op(Operations op, int prec) { return new KeyValuePair<Operations, int>(op, prec); }

        /// <summary>An expression whose binary operators bind at least as strongly as min.</summary>
        private Expression ParseExpr(int min = 1)
        {
            Position start = Peek().Pos;
            Expression left = ParseUnary();
            for (;;)
            {
                Tokens kind = Peek().Kind;
                if (kind == (Tokens)'?' && min <= TernaryPrec)
                {
                    // left-associative, as in PHP: a ? b : c ? d : e is (a ? b : c) ? d : e
                    Next();
                    Expression whenTrue = Is(':') ? null : ParseExpr();
                    Expect(':');
                    Expression whenFalse = ParseExpr(TernaryPrec + 1);
                    left = new ConditionalEx(Span(start), left, whenTrue, whenFalse);
                    continue;
                }
                KeyValuePair<Operations, int> op;
                if (!BinaryOps.TryGetValue(kind, out op) || op.Value < min) return left;
                Next();
                if (op.Key == Operations.InstanceOf)
                {
                    TypeRef type = ClassRef();
                    left = new InstanceOfEx(Span(start), left, type);
                    continue;
                }
                // Equality and comparison operators chain here, so 1 < 2 < 3 reads as (1 < 2) < 3;
                // PHP makes them non-associative and rejects the chain.
                Expression right = ParseExpr(op.Key == Operations.Pow ? op.Value : op.Value + 1);
                if (op.Key == Operations.Concat)
                {
                    var parts = left is ConcatEx ? new List<Expression>(((ConcatEx)left).Expressions) : new List<Expression> { left };
                    parts.Add(right);
                    left = new ConcatEx(Span(start), parts);
                }
                else
                    left = new BinaryEx(Span(start), op.Key, left, right);
            }
        }

        private Expression ParseUnary()
        {
            Token t = Peek();
            Position start = t.Pos;
            Operations op;
            if (UnaryOps.TryGetValue(t.Kind, out op))
            {
                Next();
                Expression operand = ParseExpr(op == Operations.LogicNegation ? InstanceOfPrec : op == Operations.Print ? AssignmentPrec : PowPrec);
                if (op == Operations.Minus && operand is IntLiteral) return new IntLiteral(Span(start), -(int)((Literal)operand).Value);
                if (op == Operations.Minus && operand is LongIntLiteral) return new LongIntLiteral(Span(start), -(long)((Literal)operand).Value);
                if (op == Operations.Minus && operand is DoubleLiteral) return new DoubleLiteral(Span(start), -(double)((Literal)operand).Value);
                return new UnaryEx(Span(start), op, operand);
            }
            if (t.Kind == Tokens.T_INC || t.Kind == Tokens.T_DEC)
            {
                Next();
                VariableUse variable = Variable(ParseUnary());
                return new IncDecEx(Span(start), t.Kind == Tokens.T_INC, false, variable);
            }
            if (t.Kind == Tokens.T_YIELD)
            {
                Next();
                Expression key = null, value = null;
                if (!Is(';') && !Is(')') && !Is(',') && !Is(']') && !Is(Tokens.T_CLOSE_TAG))
                {
                    value = ParseExpr(TernaryPrec);
                    if (Accept(Tokens.T_DOUBLE_ARROW))
                    {
                        key = value;
                        value = ParseExpr(TernaryPrec);
                    }
                }
                return new YieldEx(Span(start), key, value);
            }
            return ParsePrimary();
        }

        private Expression ParsePrimary()
        {
            Token t = Peek();
            Position start = t.Pos;
            switch (t.Kind)
            {
                case Tokens.T_VARIABLE:
                case Tokens.T_DOLLAR:
                    return Postfix(SimpleVar(), start);
                case Tokens.T_STATIC:
                    if (Peek(1).Kind != Tokens.T_FUNCTION) return NameExpr(start);
                    Next();
                    return Lambda(start);
                case Tokens.T_STRING:
                case Tokens.T_NS_SEPARATOR:
                case Tokens.T_NAMESPACE:
                    return NameExpr(start);
                case Tokens.T_FUNCTION:
                    return Lambda(start);
                case Tokens.T_LNUMBER:
                case Tokens.T_DNUMBER:
                    Next();
                    return Number(t);
                case Tokens.T_CONSTANT_ENCAPSED_STRING:
                    Next();
                    return Postfix(new StringLiteral(start, Unquote(t)), start);
                case (Tokens)'"':
                case (Tokens)'`':
                case Tokens.T_START_HEREDOC:
                {
                    Next();
                    Expression s = Encapsed(t);
                    return t.Kind == (Tokens)'`' ? new ShellEx(s.Position, s) : s;
                }
                case Tokens.T_ARRAY:
                    if (Peek(1).Kind != (Tokens)'(') break;
                    Next();
                    Next();
                    return Postfix(ArrayItems(start, ')'), start);
                case (Tokens)'[':
                    Next();
                    return Postfix(ArrayItems(start, ']'), start);
                case Tokens.T_LIST:
                {
                    List<Expression> items = ListItems();
                    Expect('=');
                    Expression value = ParseExpr(AssignmentPrec);
                    return new ListEx(Span(start), items, value);
                }
                case Tokens.T_ISSET:
                {
                    Next();
                    List<VariableUse> vars = VariableList();
                    return new IssetEx(Span(start), vars);
                }
                case Tokens.T_EMPTY:
                {
                    Next();
                    Expression e = ParenExpr();
                    return new EmptyEx(Span(start), e);
                }
                case Tokens.T_EVAL:
                {
                    Next();
                    Expression e = ParenExpr();
                    return new EvalEx(Span(start), e);
                }
                case Tokens.T_EXIT:
                {
                    Next();
                    Expression e = null;
                    if (Accept('('))
                    {
                        if (!Is(')')) e = ParseExpr();
                        Expect(')');
                    }
                    return new ExitEx(Span(start), e);
                }
                case Tokens.T_INCLUDE:
                case Tokens.T_INCLUDE_ONCE:
                case Tokens.T_REQUIRE:
                case Tokens.T_REQUIRE_ONCE:
                {
                    Next();
                    Expression target = ParseExpr(AssignmentPrec);
                    var type = t.Kind == Tokens.T_INCLUDE ? InclusionTypes.Include : t.Kind == Tokens.T_INCLUDE_ONCE ? InclusionTypes.IncludeOnce :
                        t.Kind == Tokens.T_REQUIRE ? InclusionTypes.Require : InclusionTypes.RequireOnce;
                    var inclusion = new IncludingEx(Span(start), type, target);
                    reductions?.InclusionReduced(this, inclusion);
                    return inclusion;
                }
                case Tokens.T_NEW:
                {
                    Next();
                    TypeRef type = ClassRef();
                    List<ActualParam> args = Is('(') ? Arguments() : new List<ActualParam>();
                    return new NewEx(Span(start), type, args);
                }
                case (Tokens)'(':
                {
                    Expression e = ParenExpr();
                    return Postfix(e, start);
                }
                case Tokens.T_CLASS_C:
                case Tokens.T_TRAIT_C:
                case Tokens.T_FUNC_C:
                case Tokens.T_METHOD_C:
                case Tokens.T_LINE:
                case Tokens.T_FILE:
                case Tokens.T_DIR:
                    Next();
                    return new PseudoConstUse(start, (PseudoConstUse.Types)(t.Kind - Tokens.T_CLASS_C));
                case Tokens.T_NS_C:
                    Next();
                    return new PseudoConstUse(start, PseudoConstUse.Types.Namespace);
            }
            throw Unexpected("expression");
        }

        /// <summary>A function call, static member or constant starting with a name.</summary>
        private Expression NameExpr(Position start)
        {
            QualifiedName name = Accept(Tokens.T_STATIC) ? new QualifiedName(Name.StaticClassName) : ParseName();
            Position namePosition = Span(start);
            if (Is('('))
            {
                List<ActualParam> args = Arguments();
                return Postfix(new DirectFcnCall(Span(start), name, null, namePosition, args, new List<TypeRef>()), start);
            }
            if (Is(Tokens.T_DOUBLE_COLON))
                return Postfix(StaticMember(new GenericQualifiedName(name), namePosition, start), start);
            return new GlobalConstUse(namePosition, name, null);
        }

        /// <summary>::$field, ::$$field, ::method(), ::$method(), ::CONSTANT after a class name.</summary>
        private Expression StaticMember(GenericQualifiedName type, Position typePosition, Position start)
        {
            Expect(Tokens.T_DOUBLE_COLON);
            Token t = Peek();
            if (t.Kind == Tokens.T_VARIABLE && Peek(1).Kind != (Tokens)'(')
            {
                Next();
                return new DirectStFldUse(Span(start), type, typePosition, VarName(t), t.Pos);
            }
            if (t.Kind == Tokens.T_VARIABLE || t.Kind == Tokens.T_DOLLAR)
            {
                SimpleVarUse name = SimpleVar();
                if (!Is('(')) return new IndirectStFldUse(Span(start), type, typePosition, ((IndirectVarUse)name).VarNameEx);
                List<ActualParam> args = Arguments();
                return new IndirectStMtdCall(Span(start), type, typePosition, name, args, new List<TypeRef>());
            }
            Token member = Word();
            if (!Is('(')) return new ClassConstUse(Span(start), type, typePosition, new Name(member.Text), member.Pos);
            List<ActualParam> parameters = Arguments();
            return new DirectStMtdCall(Span(start), type, typePosition, new Name(member.Text), member.Pos, parameters, new List<TypeRef>());
        }

        /// <summary>
        /// Index, member and call suffixes of e, then an assignment or ++/-- of the result when it is a variable.
        /// A member use hangs from its object through IsMemberOf and spans its own name to its end; an index of it
        /// takes the IsMemberOf over. With noCalls (class names of new and instanceof) calls are not read.
        /// </summary>
        private Expression Postfix(Expression e, Position start, bool noCalls = false)
        {
            for (;;)
            {
                Token t = Peek();
                if (t.Kind == (Tokens)'[' || t.Kind == (Tokens)'{' && e is VariableUse)
                {
                    Next();
                    Expression index = Is(']') ? null : ParseExpr();
                    Expect(t.Kind == (Tokens)'[' ? ']' : '}');
                    VarLikeConstructUse array = VarLike(e);
                    var item = new ItemUse(Span(array.Position), array, index, e is FunctionCall) { IsMemberOf = array.IsMemberOf };
                    array.IsMemberOf = null;
                    e = item;
                }
                else if (t.Kind == Tokens.T_OBJECT_OPERATOR)
                {
                    Next();
                    VarLikeConstructUse obj = VarLike(e);
                    Token name = Peek();
                    Expression nameExpr = null;
                    if (IsWord(name)) Next();
                    else if (Accept('{'))
                    {
                        nameExpr = ParseExpr();
                        Expect('}');
                    }
                    else if (name.Kind == Tokens.T_VARIABLE || name.Kind == Tokens.T_DOLLAR) nameExpr = SimpleVar();
                    else throw Unexpected("property name");
                    VarLikeConstructUse member;
                    if (!noCalls && Is('('))
                    {
                        List<ActualParam> args = Arguments();
                        member = nameExpr == null
                            ? (VarLikeConstructUse)new DirectFcnCall(Span(name.Pos), new QualifiedName(new Name(name.Text)), null, name.Pos, args, new List<TypeRef>())
                            : new IndirectFcnCall(Span(name.Pos), nameExpr, args, new List<TypeRef>());
                    }
                    else
                        member = nameExpr == null ? (VarLikeConstructUse)new DirectVarUse(name.Pos, name.Text) : new IndirectVarUse(Span(name.Pos), nameExpr);
                    member.IsMemberOf = obj;
                    e = member;
                }
                else if (t.Kind == Tokens.T_DOUBLE_COLON && !noCalls && e is DirectVarUse && ((DirectVarUse)e).IsMemberOf == null)
                {
                    // $object::member: the class is named by the variable, written with its '$'
                    var type = new GenericQualifiedName(new QualifiedName(new Name("$" + ((DirectVarUse)e).VarName.Value)));
                    e = StaticMember(type, e.Position, start);
                }
                else if (t.Kind == (Tokens)'(' && !noCalls && e is VariableUse && !(e is FunctionCall))
                {
                    List<ActualParam> args = Arguments();
                    e = new IndirectFcnCall(Span(start), e, args, new List<TypeRef>());
                }
                else
                    break;
            }
            var variable = e as VariableUse;
            if (noCalls || variable == null || variable is FunctionCall) return e;
            Tokens kind = Peek().Kind;
            if (kind == Tokens.T_INC || kind == Tokens.T_DEC)
            {
                Next();
                return new IncDecEx(Span(start), kind == Tokens.T_INC, true, variable);
            }
            Operations op;
            if (!AssignOps.TryGetValue(kind, out op)) return e;
            Next();
            if (op == Operations.AssignValue && Accept('&'))
            {
                Expression source = ParseExpr(AssignmentPrec);
                return new RefAssignEx(Span(start), variable, source);
            }
            Expression value = ParseExpr(AssignmentPrec);
            return new ValueAssignEx(Span(start), op, variable, value);
        }

        private static VarLikeConstructUse VarLike(Expression e)
        {
            return e as VarLikeConstructUse ?? new ExpressionUse(e.Position, e);
        }

        /// <summary>The expression as a variable that can be written; a syntax error when it is none.</summary>
        private VariableUse Variable(Expression e)
        {
            if (e is ListEx) return new ExpressionUse(e.Position, e);
            var variable = e as VariableUse;
            if (variable != null && !(variable is FunctionCall)) return variable;
            Error(e.Position, "Syntax error: variable expected");
            throw new SyntaxError();
        }

        /// <summary>$name, $$name or ${expr}.</summary>
        private SimpleVarUse SimpleVar()
        {
            Token t = Peek();
            if (t.Kind == Tokens.T_VARIABLE)
            {
                Next();
                return new DirectVarUse(t.Pos, VarName(t));
            }
            if (!Accept(Tokens.T_DOLLAR)) throw Unexpected("variable");
            Expression name;
            if (Accept('{'))
            {
                name = ParseExpr();
                Expect('}');
            }
            else
                name = SimpleVar();
            return new IndirectVarUse(Span(t.Pos), name);
        }

        /// <summary>The class of new and instanceof: a name, static, or a variable (without calls).</summary>
        private TypeRef ClassRef()
        {
            Position start = Peek().Pos;
            if (Is(Tokens.T_VARIABLE) || Is(Tokens.T_DOLLAR))
            {
                var variable = (VariableUse)Postfix(SimpleVar(), start, true);
                return new IndirectTypeRef(Span(start), variable, new List<TypeRef>());
            }
            QualifiedName name = Accept(Tokens.T_STATIC) ? new QualifiedName(Name.StaticClassName) : ParseName();
            return new DirectTypeRef(Span(start), name, new List<TypeRef>());
        }

        private List<ActualParam> Arguments()
        {
            Expect('(');
            var args = new List<ActualParam>();
            while (!Is(')'))
            {
                Position start = Peek().Pos;
                // The '...' or '&' before an argument is read and dropped, so f(...$a) gives the
                // same ActualParam as f($a), unlike PHP, where '...' unpacks the array.
                if (!Accept(Tokens.T_ELLIPSIS)) Accept('&');
                Expression e = ParseExpr();
                args.Add(new ActualParam(Span(start), e));
                // A comma before ')' is accepted, so f($a,) parses here; PHP 5 rejects a trailing
                // comma in a call.
                if (!Accept(',')) break;
            }
            Expect(')');
            return args;
        }

        /// <summary>function [&amp;](params) [use ([&amp;]$a, ...)] { body }, from after "static" if any.</summary>
        private Expression Lambda(Position start)
        {
            Expect(Tokens.T_FUNCTION);
            Signature signature = ParseSignature(Accept('&'));
            var uses = new List<FormalParam>();
            if (Accept(Tokens.T_USE))
            {
                Expect('(');
                do
                {
                    Position s = Peek().Pos;
                    bool byRef = Accept('&');
                    Token v = Expect(Tokens.T_VARIABLE);
                    uses.Add(new FormalParam(Span(s), VarName(v), null, byRef, null, false));
                } while (Accept(','));
                Expect(')');
            }
            List<Statement> body = Body();
            return new LambdaFunctionExpr(Span(start), Span(start), signature, uses, body);
        }

        /// <summary>The items of array( or [ (already read) up to the closing token.</summary>
        private ArrayEx ArrayItems(Position start, char close)
        {
            var items = new List<Item>();
            while (!Is(close))
            {
                Position s = Peek().Pos;
                Expression index = null, value = Is('&') ? null : ParseExpr();
                if (value != null && Accept(Tokens.T_DOUBLE_ARROW))
                {
                    index = value;
                    value = Is('&') ? null : ParseExpr();
                }
                if (value == null)
                {
                    Next();
                    VariableUse variable = Variable(ParseUnary());
                    items.Add(new RefItem(Span(s), index, variable));
                }
                else
                    items.Add(new ValueItem(Span(s), index, value));
                if (!Accept(',')) break;
            }
            Expect(close);
            return new ArrayEx(Span(start), items);
        }

        /// <summary>list(a, , list(b)): null where a place is skipped.</summary>
        private List<Expression> ListItems()
        {
            Expect(Tokens.T_LIST);
            Expect('(');
            var items = new List<Expression>();
            do items.Add(Is(',') || Is(')') ? null : Is(Tokens.T_LIST) ? NestedList() : Variable(ParseUnary()));
            while (Accept(','));
            Expect(')');
            return items;
        }

        private ListEx NestedList()
        {
            Position start = Peek().Pos;
            List<Expression> items = ListItems();
            return new ListEx(Span(start), items, null);
        }

        #region Literals

        private static Expression Number(Token t)
        {
            string text = t.Text.ToLowerInvariant();
            if (t.Kind == Tokens.T_DNUMBER)
                return new DoubleLiteral(t.Pos, double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
            int radix = text.StartsWith("0x") ? 16 : text.StartsWith("0b") ? 2 : text.Length > 1 && text[0] == '0' ? 8 : 10;
            string digits = radix == 16 || radix == 2 ? text.Substring(2) : text;
            int n = 0;
            double value = 0;
            for (; n < digits.Length; n++)
            {
                int digit = digits[n] <= '9' ? digits[n] - '0' : digits[n] - 'a' + 10;
                if (digit >= radix) break;
                value = value * radix + digit;
            }
            long exact;
            try { exact = n == 0 ? 0 : Convert.ToInt64(digits.Substring(0, n), radix); }
            catch (OverflowException) { exact = -1; }
            if (exact < 0) return new DoubleLiteral(t.Pos, value);
            return exact <= int.MaxValue ? (Expression)new IntLiteral(t.Pos, (int)exact) : new LongIntLiteral(t.Pos, exact);
        }

        /// <summary>The value of a quoted string without embedded variables.</summary>
        private string Unquote(Token t)
        {
            string text = t.Text;
            char quote = text[0];
            bool closed = text.Length > 1 && text[text.Length - 1] == quote;
            if (!closed) Error(t.Pos, "Syntax error: unterminated string");
            string body = text.Substring(1, text.Length - (closed ? 2 : 1));
            if (quote == '"') return Unescape(body, quote);
            var sb = new StringBuilder(body.Length);
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '\\' && i + 1 < body.Length && (body[i + 1] == '\\' || body[i + 1] == '\'')) i++;
                sb.Append(body[i]);
            }
            return sb.ToString();
        }

        /// <summary>Resolves the escapes of double-quoted, backquoted ('`') and heredoc ('\0') text.</summary>
        private static string Unescape(string s, char quote)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[++i];
                int j = i + 1;
                switch (e)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 't': sb.Append('\t'); continue;
                    case 'r': sb.Append('\r'); continue;
                    case 'v': sb.Append('\v'); continue;
                    case 'e': sb.Append('\x1b'); continue;
                    case 'f': sb.Append('\f'); continue;
                    case '\\': case '$': sb.Append(e); continue;
                    case 'x':
                        while (j < s.Length && j < i + 3 && Uri.IsHexDigit(s[j])) j++;
                        if (j == i + 1) break;
                        sb.Append((char)Convert.ToInt32(s.Substring(i + 1, j - i - 1), 16));
                        i = j - 1;
                        continue;
                }
                if (e == quote)
                {
                    sb.Append(e);
                    continue;
                }
                for (j = i; j < s.Length && j < i + 3 && s[j] >= '0' && s[j] <= '7'; j++) ;
                if (j > i)
                {
                    sb.Append((char)(Convert.ToInt32(s.Substring(i, j - i), 8) & 0xFF));
                    i = j - 1;
                }
                else
                    sb.Append('\\').Append(e);
            }
            return sb.ToString();
        }

        /// <summary>The parts of a string with embedded variables, after its opening token: a string literal or a ConcatEx.</summary>
        private Expression Encapsed(Token open)
        {
            bool heredoc = open.Kind == Tokens.T_START_HEREDOC, nowdoc = heredoc && open.Text.IndexOf('\'') >= 0;
            Tokens end = heredoc ? Tokens.T_END_HEREDOC : open.Kind;
            var parts = new List<Expression>();
            while (!Is(end))
            {
                Token t = Peek();
                switch (t.Kind)
                {
                    case Tokens.T_ENCAPSED_AND_WHITESPACE:
                    {
                        Next();
                        string text = t.Text;
                        // the line break before the closing label is no part of a heredoc
                        if (heredoc && Is(end)) text = text.EndsWith("\r\n") ? text.Remove(text.Length - 2) : text.EndsWith("\n") ? text.Remove(text.Length - 1) : text;
                        if (text.Length > 0) parts.Add(new StringLiteral(t.Pos, nowdoc ? text : Unescape(text, heredoc ? '\0' : (char)end)));
                        break;
                    }
                    case Tokens.T_VARIABLE:
                    {
                        Next();
                        VarLikeConstructUse variable = new DirectVarUse(t.Pos, VarName(t));
                        if (Accept('['))
                        {
                            Token i = Next();
                            // A digit index is read as a number literal, so "$a[012]" indexes with
                            // octal 10; PHP keeps an index with a leading zero, or one too large
                            // for an integer, as a string key.
                            Expression index = i.Kind == Tokens.T_VARIABLE ? new DirectVarUse(i.Pos, VarName(i)) :
                                i.Kind == Tokens.T_NUM_STRING ? Number(i) : new StringLiteral(i.Pos, i.Text);
                            Expect(']');
                            variable = new ItemUse(Span(t.Pos), variable, index, false);
                        }
                        else if (Accept(Tokens.T_OBJECT_OPERATOR))
                        {
                            Token property = Expect(Tokens.T_STRING);
                            variable = new DirectVarUse(property.Pos, property.Text) { IsMemberOf = variable };
                        }
                        parts.Add(variable);
                        break;
                    }
                    case Tokens.T_CURLY_OPEN:
                        Next();
                        parts.Add(ParseExpr());
                        Expect('}');
                        break;
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    {
                        Next();
                        Expression variable;
                        if (Is(Tokens.T_STRING_VARNAME))
                        {
                            Token name = Next();
                            variable = new DirectVarUse(name.Pos, name.Text);
                            if (Accept('['))
                            {
                                Expression index = ParseExpr();
                                Expect(']');
                                variable = new ItemUse(Span(name.Pos), (VarLikeConstructUse)variable, index, false);
                            }
                        }
                        else
                        {
                            Expression name = ParseExpr();
                            variable = new IndirectVarUse(Span(t.Pos), name);
                        }
                        Expect('}');
                        parts.Add(variable);
                        break;
                    }
                    default:
                        throw Unexpected(heredoc ? "end of heredoc" : "'" + (char)end + "'");
                }
            }
            Next();
            Position position = Span(open.Pos);
            if (parts.Count == 0) return new StringLiteral(position, string.Empty);
            if (parts.Count == 1 && parts[0] is StringLiteral) return new StringLiteral(position, (string)((StringLiteral)parts[0]).Value);
            return new ConcatEx(position, parts);
        }

        #endregion
    }
}
