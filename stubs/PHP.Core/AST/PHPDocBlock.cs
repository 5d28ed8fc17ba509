// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): doc comments (/** ... */) and their tags.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    /// <summary>
    /// A parsed doc comment: the text before the first tag is the summary; the known tags (@param, @return,
    /// @var, @global, @staticvar, @property[-read|-write], @method, @name, @ignore) become elements.
    /// </summary>
    public sealed class PHPDocBlock : LangElement
    {
        private readonly List<Element> elements = new List<Element>();

        /// <param name="doccomment">The whole comment, "/**" to "*/".</param>
        /// <param name="position">Where the comment is in the source.</param>
        public PHPDocBlock(string doccomment, Position position)
            : base(position)
        {
            Parse(doccomment ?? string.Empty);
        }

        /// <summary>The text before the first tag, lines joined by '\n'; null when there is none.</summary>
        public string Summary { get; private set; }

        /// <summary>Whether the comment has an @ignore tag.</summary>
        public bool IsIgnored { get; private set; }

        public IEnumerable<Element> Elements { get { return elements; } }

        public IEnumerable<ParamTag> Params { get { return elements.OfType<ParamTag>(); } }

        public ReturnTag Returns { get { return GetElement<ReturnTag>(); } }

        /// <summary>The first element of the given kind, or null.</summary>
        public T GetElement<T>() where T : Element
        {
            return elements.OfType<T>().FirstOrDefault();
        }

        #region Parsing

        private void Parse(string text)
        {
            string[] lines = text.Split('\n');
            var summary = new StringBuilder();
            string tagName = null;
            var tagText = new StringBuilder();
            ShortPosition tagStart = ShortPosition.Invalid, tagEnd = ShortPosition.Invalid;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                int start = 0, end = line.Length;
                if (i == 0 && line.StartsWith("/**", StringComparison.Ordinal))
                    start = 3;
                if (i == lines.Length - 1 && line.EndsWith("*/", StringComparison.Ordinal))
                    end = Math.Max(start, line.Length - 2);
                while (start < end && char.IsWhiteSpace(line[start])) start++;
                if (i > 0)
                {
                    while (start < end && line[start] == '*') start++;
                    while (start < end && char.IsWhiteSpace(line[start])) start++;
                }
                while (end > start && char.IsWhiteSpace(line[end - 1])) end--;
                string content = line.Substring(start, end - start);

                // columns count from 1; the first line starts at the comment's column
                int firstColumn = (i == 0 ? Position.FirstColumn : 1) + start;
                int lineNumber = Position.FirstLine + i;

                if (content.StartsWith("@", StringComparison.Ordinal))
                {
                    if (tagName != null)
                        AddTag(tagName, tagText.ToString(), tagStart, tagEnd);
                    int nameEnd = 1;
                    while (nameEnd < content.Length && !char.IsWhiteSpace(content[nameEnd])) nameEnd++;
                    tagName = content.Substring(1, nameEnd - 1).ToLowerInvariant();
                    tagText.Clear().Append(content.Substring(nameEnd).Trim());
                    tagStart = new ShortPosition(lineNumber, firstColumn);
                    tagEnd = new ShortPosition(lineNumber, firstColumn + content.Length - 1);
                }
                else if (tagName != null)
                {
                    if (content.Length > 0)
                    {
                        tagText.Append(' ').Append(content);
                        tagEnd = new ShortPosition(lineNumber, firstColumn + content.Length - 1);
                    }
                }
                else
                {
                    summary.Append(content).Append('\n');
                }
            }

            if (tagName != null)
                AddTag(tagName, tagText.ToString(), tagStart, tagEnd);

            string s = summary.ToString().Trim();
            Summary = s.Length > 0 ? s : null;
        }

        private void AddTag(string name, string text, ShortPosition start, ShortPosition end)
        {
            Element element;
            switch (name)
            {
                case "param": element = new ParamTag(text); break;
                case "return":
                case "returns": element = new ReturnTag(text); break;
                case "var": element = new VarTag(text); break;
                case "global": element = new GlobalTag(text); break;
                case "staticvar": element = new StaticVarTag(text); break;
                case "property":
                case "property-read":
                case "property-write": element = new PropertyTag(text); break;
                case "method": element = new MethodTag(text); break;
                case "name": element = new NameTag(text); break;
                case "ignore": IsIgnored = true; return;
                // Any tag not named above, such as @throws, @see or @deprecated, is dropped in
                // this stub and never reaches Elements, while the library's doc-block parser gives
                // such tags elements of their own.
                default: return;
            }

            element.StartPosition = start;
            element.EndPosition = end;
            elements.Add(element);
        }

        /// <summary>Splits off the first whitespace-separated word of the text.</summary>
        private static string NextWord(ref string text)
        {
            text = text.TrimStart();
            if (text.Length == 0)
                return null;
            int i = 0;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            string word = text.Substring(0, i);
            text = text.Substring(i).TrimStart();
            return word;
        }

        /// <summary>"$name", "&amp;$name" or "...$name"; gives "$name", or null for any other word.</summary>
        private static string AsVariable(string word)
        {
            if (word == null)
                return null;
            word = word.TrimStart('&', '.');
            return word.StartsWith("$", StringComparison.Ordinal) ? word : null;
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }

        #endregion

        #region Tags

        /// <summary>A tag of the comment; positions span from its '@' to its last character.</summary>
        public abstract class Element
        {
            public ShortPosition StartPosition { get; internal set; }
            public ShortPosition EndPosition { get; internal set; }
        }

        /// <summary>"@tag type description"; TypeNames as written, e.g. "int|string".</summary>
        public abstract class TypeDescTag : Element
        {
            public string TypeNames { get; protected set; }
            public string Description { get; protected set; }
        }

        /// <summary>"@tag type $name description" (each part optional); VariableName keeps its '$'.</summary>
        public abstract class TypeVarDescTag : TypeDescTag
        {
            protected TypeVarDescTag(string text, bool nameMayComeFirst)
            {
                string word = NextWord(ref text);
                string variable = AsVariable(word);
                if (variable == null)
                {
                    TypeNames = word;
                    string rest = text;
                    variable = AsVariable(NextWord(ref rest));
                    if (variable != null)
                        text = rest;
                }
                else if (nameMayComeFirst)
                {
                    TypeNames = NextWord(ref text);
                }

                VariableName = variable;
                Description = NullIfEmpty(text);
            }

            public string VariableName { get; }
        }

        /// <summary>@param type $name description</summary>
        public sealed class ParamTag : TypeVarDescTag
        {
            public ParamTag(string text) : base(text, false) { }
        }

        /// <summary>@var type [$name] description, also "@var $name type".</summary>
        public sealed class VarTag : TypeVarDescTag
        {
            public VarTag(string text) : base(text, true) { }
        }

        /// <summary>@global type $name description</summary>
        public sealed class GlobalTag : TypeVarDescTag
        {
            public GlobalTag(string text) : base(text, false) { }
        }

        /// <summary>@staticvar type $name description</summary>
        public sealed class StaticVarTag : TypeVarDescTag
        {
            public StaticVarTag(string text) : base(text, false) { }
        }

        /// <summary>@property, @property-read, @property-write type $name description: a magic property of a class.</summary>
        public sealed class PropertyTag : TypeVarDescTag
        {
            public PropertyTag(string text) : base(text, false) { }
        }

        /// <summary>@return type description</summary>
        public sealed class ReturnTag : TypeDescTag
        {
            public ReturnTag(string text)
            {
                TypeNames = NextWord(ref text);
                Description = NullIfEmpty(text);
            }
        }

        /// <summary>@name $variable: names the global variable documented by the comment.</summary>
        public sealed class NameTag : Element
        {
            public NameTag(string text)
            {
                VariableName = AsVariable(NextWord(ref text));
            }

            public string VariableName { get; }
        }

        /// <summary>@method [static] [type] name([params]) description: a magic method of a class.</summary>
        public sealed class MethodTag : TypeDescTag
        {
            public MethodTag(string text)
            {
                Parameters = new FormalParam[0];
                int open = text.IndexOf('(');
                if (open < 0)
                    return;

                string[] head = text.Substring(0, open).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w != "static").ToArray();
                if (head.Length == 0)
                    return;
                MethodName = head[head.Length - 1];
                if (head.Length > 1)
                    TypeNames = head[0];

                // the parameters end at the matching parenthesis; strings and nested parentheses are skipped
                var parameters = new List<string>();
                int depth = 0, from = open + 1, i = open + 1;
                char quote = '\0';
                for (; i < text.Length; i++)
                {
                    char c = text[i];
                    if (quote != '\0') { if (c == quote) quote = '\0'; }
                    else if (c == '\'' || c == '"') quote = c;
                    else if (c == '(' || c == '[') depth++;
                    else if ((c == ')' || c == ']') && depth > 0) depth--;
                    else if (c == ')' || (c == ',' && depth == 0))
                    {
                        parameters.Add(text.Substring(from, i - from));
                        from = i + 1;
                        if (c == ')') break;
                    }
                }

                Parameters = parameters.Where(p => p.Trim().Length > 0).Select(ParseParameter).ToArray();
                Description = i < text.Length ? NullIfEmpty(text.Substring(i + 1).Trim()) : null;
            }

            public string MethodName { get; }

            public FormalParam[] Parameters { get; }

            /// <summary>"[type] [&amp;][...]$name [= default]"</summary>
            private static FormalParam ParseParameter(string text)
            {
                string init = null;
                int eq = text.IndexOf('=');
                if (eq >= 0)
                {
                    init = text.Substring(eq + 1).Trim();
                    text = text.Substring(0, eq);
                }

                string type = null, name = NextWord(ref text);
                if (AsVariable(name) == null && text.Length > 0)
                {
                    type = name;
                    name = NextWord(ref text);
                }

                var typeHint = type != null ? new DirectTypeRef(Position.Invalid, QualifiedName.Parse(type), new List<TypeRef>()) : null;
                string variable = AsVariable(name) ?? name;
                return new FormalParam(Position.Invalid, new VariableName(variable.TrimStart('$')), typeHint,
                    name.StartsWith("&", StringComparison.Ordinal), ParseValue(init), false);
            }

            /// <summary>A default value as written: a number, a quoted string, or else a constant named by the text.</summary>
            private static Expression ParseValue(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return null;

                int i;
                long l;
                double d;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                    return new IntLiteral(Position.Invalid, i);
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                    return new LongIntLiteral(Position.Invalid, l);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return new DoubleLiteral(Position.Invalid, d);
                if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
                    return new StringLiteral(Position.Invalid, text.Substring(1, text.Length - 2));
                return new GlobalConstUse(Position.Invalid, new QualifiedName(new Name(text)), null);
            }
        }

        #endregion
    }
}
