using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using PHP.Core.Reflection;
using PHP.VisualStudio.PhalangerLanguageService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal static class EditorHelpers
{
    #region fields & const

    /// <summary>
    /// Invalid text span (-1, -1, -1, -1).
    /// </summary>
    internal static readonly TextSpan InvalidSpan = Position.Invalid.ToTextSpan();

    /// <summary>
    /// List separators.
    /// </summary>
    internal static readonly char[] PipeSeparators = new char[] { '|' };

    /// <summary>
    /// Defines QualifierSeparator.
    /// </summary>
    internal static readonly char[] NamespaceSeparators = new char[] { '\\' };

    /// <summary>
    /// Typenames to be treated as globally recognized.
    /// </summary>
    internal static readonly HashSet<string> ReservedClassNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        PHP.Core.Name.SelfClassName.Value,
        PHP.Core.Name.ParentClassName.Value,
        PHP.Core.Name.StaticClassName.Value,
        PHP.AST.Statements.CONSTRUCTOR_FUNCTION,
        PHP.AST.Statements.DESTRUCTOR_FUNCTION,
        PHP.AST.Statements.CALLSTATIC_FUNCTION,
        PHP.AST.Statements.GET_FUNCTION,
        PHP.AST.Statements.SET_FUNCTION,
        PHP.AST.Statements.CLONE_FUNCTION,
        PHP.AST.Statements.CALL_FUNCTION,
        GlobalConstant.False.FullName,
        GlobalConstant.True.FullName,
        GlobalConstant.Null.FullName
    };

    /// <summary>
    /// Serves for qualified name TryParse.
    /// </summary>
    internal static readonly QualifiedName EmptyQualifiedName = new QualifiedName(new Name(String.Empty));
    
    internal static readonly string TempPath = System.IO.Path.GetTempPath();

    #endregion

    #region Span and position tests

    /// <summary>
    /// Tests if given position inside of the given span.
    /// </summary>
    internal static bool IsInsideSpan(int line, int col, TextSpan span)
    {
        return TextSpanHelper.ContainsInclusive(span, line, col);
    }

    internal static bool SpansIntersect(TextSpan m, TextSpan s)
    {
        return TextSpanHelper.Intersects(m, s);
    }

    internal static bool IsWithinRange(Position m, Position s)
    {
        // Both bounds are inclusive: m counts as within s when it starts exactly at s's start and
        // ends exactly at s's end.
        return (m.FirstLine > s.FirstLine || m.FirstLine == s.FirstLine && m.FirstColumn >= s.FirstColumn) &&   // position m starts after position s
               (m.LastLine < s.LastLine || m.LastLine == s.LastLine && m.LastColumn <= s.LastColumn);   // position m ends before position s
    }

    /// <summary>
    /// The line and column are zero-based, while Position is one-based; hence every Position field
    /// is compared after subtracting one. The last column is inclusive.
    /// </summary>
    internal static bool IsOffsetInPosition(int line, int col, Position tspan)
    {
        if (line < tspan.FirstLine - 1 || line > tspan.LastLine - 1)
        {
            return false;
        }
        else if (line == tspan.FirstLine - 1 && col < tspan.FirstColumn - 1)
        {
            return false;
        }
        else if (line == tspan.LastLine - 1 && col > tspan.LastColumn - 1)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Converts phalanger position to visual studio text span.
    /// </summary>
    internal static TextSpan ToTextSpan(this Position pos)
    {
        // Lines and start column go from one-based to zero-based. The end column stays as is
        // because the Position's last column is inclusive, and a TextSpan end index is exclusive.
        // Example: LastColumn 5 covers zero-based index 4 and becomes iEndIndex 5.
        return new TextSpan()
        {
            iStartLine = pos.FirstLine - 1,
            iStartIndex = pos.FirstColumn - 1,
            iEndLine = pos.LastLine - 1,
            iEndIndex = pos.LastColumn, // exclusive
        };
    }

    /// <summary>
    /// Converts Visutal Studio text span to phalanger position.
    /// </summary>
    internal static Position ToPosition(this TextSpan span)
    {
        // This is the inverse of ToTextSpan. The exclusive iEndIndex is used directly as the
        // inclusive one-based LastColumn. Character offsets are unknown here and set to -1.
        return new Position(
            span.iStartLine + 1,
            span.iStartIndex + 1,
            -1,
            span.iEndLine + 1,
            span.iEndIndex, // exclusive
            -1
        );
    }

    #endregion

    #region Line breaks

    /// <summary>
    /// Counts line breaks within the given range of text.
    /// </summary>
    /// <param name="s">Text to be examined.</param>
    /// <param name="start">Index of the first character.</param>
    /// <param name="length">Count of characters to be examined.</param>
    /// <param name="column">Column counter; reset on each line break, incremented on each other character.</param>
    /// <returns>Count of line breaks in the range.</returns>
    internal static int CountSegments(string s, int start, int length, ref int column)
    {
        // A multi-character break counts as one segment and is skipped whole, so the column
        // restarts at 0 after the full break. The column keeps counting from the caller's value
        // until the first break.
        int end = start + length;
        int i = start;
        int count = 0;
        while (i < end)
        {
            int breakLength = LineBreakExtensions.GetLineBreakLength(s, i);
            if (breakLength == 0)
            {
                i++;
                column = column + 1;
            }
            else
            {
                count++;
                column = 0;
                i += breakLength;
            }
        }
        return count;
    }

    #endregion

    #region Mapping after text change

    internal static bool MapSpanAfterChange(TextLineChange f, TextSpan m, out TextSpan result)
    {
        // When the span ends at or before the change start, it is returned unchanged with false.
        // An end exactly at the change start counts as before, because the end index is exclusive.
        result = m;

        if ((m.iEndLine < f.iStartLine) ||
           ((m.iEndLine == f.iStartLine) && (m.iEndIndex <= f.iStartIndex)))
        {
            return false;
        }

        bool ret = false;

        // Both ends are always mapped; the result reports true if either end moved.
        ret |= MapPositionAfterChange(m.iStartLine, m.iStartIndex, out result.iStartLine, out result.iStartIndex, f);
        ret |= MapPositionAfterChange(m.iEndLine, m.iEndIndex, out result.iEndLine, out result.iEndIndex, f);

        return ret;
    }

    internal static bool MapPositionAfterChange(int line, int col, out int newLine, out int newCol, TextLineChange f)
    {
        // Positions before the change start never move.
        if (line < f.iStartLine ||
           (line == f.iStartLine && col < f.iStartIndex))
        {
            newLine = line;
            newCol = col;
            return false;
        }
        // A line wholly after the old end keeps its column and shifts by the line delta. Example:
        // old end line 4 and new end line 6 move line 10 to line 12.
        if (line > f.iOldEndLine)
        {
            newLine = line + (f.iNewEndLine - f.iOldEndLine);
            newCol = col;
            return true;
        }
        var range = new TextSpan
        {
            iStartLine = f.iStartLine,
            iStartIndex = f.iStartIndex,
            iEndLine = f.iOldEndLine,
            iEndIndex = f.iOldEndIndex
        };
        var changedRange = new TextSpan
        {
            iStartLine = f.iStartLine,
            iStartIndex = f.iStartIndex,
            iEndLine = f.iNewEndLine,
            iEndIndex = f.iNewEndIndex
        };

        // A position inside the replaced range stays put only if it is also inside the new text,
        // unless it sat exactly on the old end. Every other position in the range snaps to the new
        // end.
        if (IsInsideSpan(line, col, range))
        {
            if (IsInsideSpan(line, col, changedRange))
            {
                if (!(line == f.iOldEndLine && col == f.iOldEndIndex))
                {
                    newLine = line;
                    newCol = col;
                    return false;
                }
            }
            newLine = f.iNewEndLine;
            newCol = f.iNewEndIndex;
            return true;
        }
        // The remaining case is on the old end line after the old end index. The position keeps
        // its distance from the end. Example: col 12 with old end index 8 and new end index 3
        // gives col 7.
        newLine = f.iNewEndLine;
        newCol = (col - f.iOldEndIndex) + f.iNewEndIndex;
        return true;
    }

    #endregion

    #region Merging and comparing spans

    /// <summary>
    /// Merges two text spans into a new span that contains both original.
    /// </summary>
    internal static TextSpan MergeSpans(TextSpan first, TextSpan second)
    {
        return TextSpanHelper.Merge(first, second);
    }

    /// <summary>
    /// Compares two text spans.
    /// </summary>
    /// <returns>true if the text spans are equivalent, false otherwise.</returns>
    internal static bool SpansEqual(this TextSpan first, TextSpan second)
    {
        if (first.iStartLine == second.iStartLine &&
            first.iStartIndex == second.iStartIndex &&
            first.iEndLine == second.iEndLine &&
            first.iEndIndex == second.iEndIndex)
        {
            return true;
        }
        return false;
    }

    #endregion

    #region Qualified names

    /// <summary>
    /// Initializes.
    /// </summary>
    /// <param name="name">Can be null or empty. Can have leading slash.</param>
    /// <param name="functionOrConstant">Hints whether a name is function or real constant from the point of view of the user to better handle names with qualified name separator.</param>
    /// <returns>QualifiedName for given built-in name.</returns>
    internal static QualifiedName ParseQualifiedName(string name, bool functionOrConstant)
    {
        // A null or whitespace-only name yields an empty, non-qualified name rather than failing.
        if (name == null) name = String.Empty;
        else name = name.Trim();

        if (name.Length == 0)
        {
            return new QualifiedName(new PHP.Core.Name(String.Empty));
        }

        // A leading backslash marks the name as fully qualified. It is stripped so that Split does
        // not produce an empty first segment.
        var isFullyQualified = name[0] == '\\';
        if (isFullyQualified)
        {
            name = name.Substring(1);
        }

        string[] parts = name.Split(NamespaceSeparators);

        PHP.Core.Name[] ns;
        // The last segment is the name, and all earlier segments become the namespace. Example:
        // "A\B\c" gives namespaces A, B and the name c.
        if (parts.Length == 1)
        {
            ns = Name.EmptyNames;
        }
        else
        {
            ns = new Name[parts.Length - 1];
            for (int i = 0; i < parts.Length - 1; i++)
            {
                ns[i] = new Name(parts[i]);
            }
        }

        //
        return new QualifiedName(
            new Name(parts[parts.Length - 1]), // name
            ns,                                // ns
            functionOrConstant ? true : isFullyQualified // fullyQualifiedName
            );
    }

    #endregion

    #region Assembly names

    /// <summary>
    /// Tries to create an assembly name instance from the given string.
    /// </summary>
    /// <param name="s">Text to be passed to <see cref="AssemblyName"/> constructor.</param>
    /// <returns><see cref="AssemblyName"/> instance or <c>null</c> if the <paramref name="s"/> is no valid assembly name.</returns>
    internal static AssemblyName ParseAssemblyName(string s)
    {
        if (String.IsNullOrEmpty(s)) return null;

        // A colon is rejected before the constructor is tried, so URL-like strings are never
        // treated as assembly names.
        if (s.IndexOf(':') != -1) return null; // ':' is url syntax

        // assume classical assembly name
        try { return new AssemblyName(s); }
        catch { return null; }
    }

    #endregion

    #region Token text

    /// <summary>
    /// Gets the corresponding text of the token.
    /// </summary>
    /// <returns>Token text; <see cref="String.Empty"/> if indexes are invalid.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="s"/> is <c>null</c>.</exception>
    internal static string GetTokenText(this TokenInfo m, string s)
    {
        // EndIndex is inclusive. An end past the text clips to the text end instead of throwing.
        if (m.StartIndex <= m.EndIndex)
        {
            if (m.EndIndex >= s.Length) // e.g. missing doc comment closing tag
                return s.Substring(m.StartIndex);

            return s.Substring(m.StartIndex, m.EndIndex - m.StartIndex + 1);
        }
        return String.Empty;
    }

    #endregion

    #region Name resolution

    /// <summary>
    /// Tries to resolve the name (from current namespace or with current aliases).
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="scope">The scope.</param>
    /// <param name="aliasOnly">Only resolve qualified name parts, do not use namespace!</param>
    /// <returns></returns>
    internal static QualifiedName ResolveQualifiedName(QualifiedName name, NamingContext scope, bool aliasOnly)
    {
        // Fully qualified names and a missing scope are returned unchanged.
        if (name.IsFullyQualifiedName || scope == null)
            return name;

        // Reserved names such as self, parent, static, magic methods, true, false and null are
        // never prefixed with an alias or namespace.
        if (name.IsSimpleName && ReservedClassNames.Contains(name.Name.Value))
        {
            return name; // name COULD be overriden
        }

        // Aliases apply to the whole simple name, or to the first namespace segment of a qualified
        // name.
        var key = (name.IsSimpleName) ? name.Name.Value : name.Namespaces[0].Value;

        // resolve aliases
        var aliases = scope.Aliases;
        // A simple name is looked up as an alias only when aliasOnly is set. Otherwise it goes
        // straight to the current namespace.
        if (aliases != null && (aliasOnly || !name.IsSimpleName))
        {
            if (aliases.TryGetValue(key, out var alias))
            {
                // fully qualified
                if (name.IsSimpleName)
                    return alias;
                else
                {
                    // The alias's first segment is replaced by the alias expansion. Example: alias
                    // X => P\Q with X\R\n gives P\Q\R\n.
                    var ns = new PHP.Core.Name[name.Namespaces.Length + alias.Namespaces.Length];
                    // {alias own namespaces}
                    int i; for (i = 0; i < alias.Namespaces.Length; i++) { ns[i] = alias.Namespaces[i]; }
                    ns[alias.Namespaces.Length] = alias.Name;
                    // {...name namespaces 2..n}
                    for (i = 1; i < name.Namespaces.Length; i++) { ns[alias.Namespaces.Length + i] = name.Namespaces[i]; }

                    return new QualifiedName(name.Name, ns, true);
                }
            }
        }

        // no alias -> try current namespace
        var ctxns = scope.CurrentNamespace;
        if (ctxns != null)
        {
            // With aliasOnly and no matching alias, the current namespace is still applied.
            if (name.IsSimpleName)
            {
                // use only the current namespace, ignore using namespace
                return new QualifiedName(name.Name, ctxns.Value.Namespaces, true);
            }
            else
            {
                // {CurrentNamespace}\{name}
                var ns = ArrayUtils.Concat<PHP.Core.Name>(ctxns.Value.Namespaces, name.Namespaces);
                return new QualifiedName(name.Name, ns, true);
            }
        }

        return name;
    }

    #endregion

    #region Namespace prefix, literals and parameters

    internal static bool MatchNamespacePrefix(string code, PHP.Core.Name[] segments, out int next)
    {
        next = 0;
        if (segments == null || segments.Length == 0)
            return true;

        //
        int index = 0;
        for (int i = 0; i < segments.Length; i++)
        {
            var cstr = segments[i].Value;

            // Each segment must appear in order, case-insensitively, and each must be followed by
            // a backslash or by the text end.
            if (!StringUtilities.MatchesIgnoreCaseAt(code, cstr, index))    // no match
                return false;

            index += cstr.Length;

            if (index < code.Length && code[index] != '\\')    // missing \ separator
                return false;

            // Skips the separator. When the text ended exactly after the last segment, next ends
            // up one past code.Length.
            index++;
        }

        next = index;
        return true;
    }

    /// <summary>
    /// The name written as a type hint; null without a hint or when the name is not written directly.
    /// </summary>
    internal static string GetTypeHintName(TypeRef typeHint)
    {
        return typeHint != null && typeHint.QualifiedName.HasValue ? typeHint.QualifiedName.Value.ToString() : null;
    }

    internal static string GetLiteralText(Expression arg_expr)
    {
        // trivial cases
        if (arg_expr == null)
            return null;

        // literal values
        if (arg_expr is Literal)
        {
            // An int literal is narrowed through an int cast before formatting.
            var intlit = arg_expr as PHP.Core.AST.IntLiteral;
            if (intlit != null)
                return ((int)intlit.Value).ToString();

            var stringlit = arg_expr as PHP.Core.AST.StringLiteral;
            if (stringlit != null)
                return "'" + (string)stringlit.Value + "'";

            var dlit = arg_expr as PHP.Core.AST.DoubleLiteral;
            if (dlit != null)
                return ((double)dlit.Value).ToString();

            var boollit = arg_expr as PHP.Core.AST.BoolLiteral;
            // Bool.ToString gives "True"/"False", not PHP's lowercase spelling.
            if (boollit != null)
                return ((bool)boollit.Value).ToString();

            return null;
        }

        // global constant:
        if (arg_expr is GlobalConstUse)
        {
            return ((PHP.Core.AST.GlobalConstUse)arg_expr).Name.Name.Value;
        }

        // inline array
        if (arg_expr is ArrayEx)
        {
            var arrex = (ArrayEx)arg_expr;
            // Only an empty inline array has a text form. A non-empty array falls through to null.
            if (arrex.Items == null || arrex.Items.Count == 0)
                return "array()";
        }

        // other expression -> unable to obtain text
        return null;
    }

    /// <summary>
    /// Writes the parameter synopsis.
    /// </summary>
    /// <param name="p">The parameter.</param>
    /// <param name="typeInfo">Alternative info about type.</param>
    /// <param name="includeTypes">Let include type part.</param>
    /// <param name="includeInit">Let include initialization part.</param>
    /// <returns>Synopsis string.</returns>
    internal static string FormatParameter(PHP.Core.AST.Analysis.BaseFunctionSymbol.Signature.Parameter p, string typeInfo, bool includeTypes, bool includeInit)
    {
        StringBuilder str = new StringBuilder(p.Name.Length + 1);

        if (includeTypes)
        {
            // The typeInfo argument takes precedence over the declared type hint. Either one is
            // followed by a space.
            if (!String.IsNullOrEmpty(typeInfo))
            {
                str.Append(typeInfo);
                str.Append(' ');
            }
            else if (p.TypeHint != null)
            {
                str.Append(p.TypeHint);
                str.Append(' ');
            }
        }

        // The & comes before $ as in the PHP signature, e.g. "array &$items = array()".
        if (p.IsPassedByRef()) str.Append('&');
        str.Append('$');

        str.Append(p.Name);

        if (includeInit && !String.IsNullOrEmpty(p.InitValue)) // initializer sample
        {
            str.Append(" = ");
            str.Append(p.InitValue);
        }
        return str.ToString();
    }

    /// <summary>
    /// The type hint as written: the class name of a direct type reference; null for none.
    /// </summary>
    internal static string ToStringTypeName(TypeRef typeHint)
    {
        var direct = typeHint as DirectTypeRef;
        return direct != null ? direct.ClassName.ToString() : null;
    }

    /// <summary>
    /// The PHP name of a CLR type: the scalar names, array, mixed for object and references, else
    /// the type's own name; null for none.
    /// </summary>
    internal static string ToStringTypeName(Type type)
    {
        if (type == null) return null;
        if (type.IsByRef) type = type.GetElementType();
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean: return "bool";
            case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: return "float";
            case TypeCode.String: case TypeCode.Char: return "string";
            case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
            case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: return "int";
        }
        if (type.IsArray || typeof(System.Collections.IDictionary).IsAssignableFrom(type)) return "array";
        return type == typeof(object) || type == typeof(PhpReference) ? "mixed" : type.Name;
    }

    #endregion

    #region Temp files and whitespace

    /// <summary>
    /// Tests if the given path points to {phalanger-autocomplete} temp folder.
    /// </summary>
    internal static bool IsTempFilePath(string m)
    {
        if (m == null) return false;

        // The path must begin with the system temp path (ordinal, case-sensitive) and also contain
        // the marker folder name.
        return (m.StartsWith(TempPath, StringComparison.Ordinal) && m.Contains("phalanger-autocomplete"));
    }
    
    /// <summary>
    /// Gets index of the first non-whitespace character.
    /// </summary>
    /// <param name="m">Text to be examined.</param>
    /// <returns>Index of the first non-empty character. <c>-1</c> if the text is <c>null</c> or empty.</returns>
    internal static int FindFirstNonWhitespace(string m)
    {
        if (m == null)
        {
            return -1;
        }
        else
        {
            for (int i = 0; i < m.Length; i++)
            {
                if (!char.IsWhiteSpace(m[i]))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    #endregion

    #region Indentation and lines

    /// <summary>
    /// Calculates indentation in a string (each tab is replaced with tabsize spaces).
    /// </summary>
    internal static int ComputeVisualColumn(string s, int end, int tabsize)
    {
        int indentation = 0;
        // Only whitespace before index end counts. Tabs add the full tabsize rather than advancing
        // to the next tab stop, and non-whitespace characters add nothing.
        for (int i = 0; i < end; i++)
        {
            char ch = s[i];
            if (ch == '\t')    // Tabs in source are encoded in source as TAB, but it means moreTAB characters width of tab
            {
                indentation += tabsize;
            }
            else if (char.IsWhiteSpace(ch))
            {
                indentation += 1;
            }
        }
        return indentation;
    }

    /// <returns>Source code line.</returns>
    internal static string GetLineText(this IVsTextLines m, int lineIndex)
    {
        // Return codes are ignored here, so a failed call can leave line as null.
        m.GetLengthOfLine(lineIndex, out int length);
        m.GetLineText(lineIndex, 0, lineIndex, length, out string line);
        return line;
    }

    /// <summary>
    /// Obtains the current text lines count.
    /// </summary>
    /// <returns>Count of text lines, -1 on error.</returns>
    internal static int GetLineCount(this IVsTextLines m)
    {
        int linesCnt; // count of lines in parsed code
        return ErrorHandler.Succeeded(m.GetLineCount(out linesCnt)) ? linesCnt : -1;
    }

    #endregion

    #region Word matching

    /// <returns>True if the text is found, false otherwise.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="s"/> is <c>null</c>.</exception>
    public static bool TryMatchWordAt(this string m, string s, int position, out int matchpos)
    {
        matchpos = -1;

        // trivial cases
        int t_length = m.Length - s.Length;
        while (position < t_length && Char.IsWhiteSpace(m[position])) position++; // skip whitespace

        if (position <= t_length)
        {
            int i = 0;
            while (i < s.Length)
            {
                if (m[position] != s[i])
                    return false;

                i++;
                position++;
            }

            matchpos = position; // successfull match;
            // It counts as a match only when it ends at a word boundary, which is the text end or
            // whitespace. matchpos is still set when that check fails.
            return (position == m.Length) || Char.IsWhiteSpace(m[position]);
        }

        return false;
    }
    #endregion

    /// <summary>
    /// Formats the specified text span.
    /// </summary>
    /// <param name="s">The text span.</param>
    internal static void ReformatSpanInView(this Source m, IVsTextView view, TextSpan s)
    {
        if (m == null || view == null)
            return;

        // Reformatting is skipped entirely when the code-formatting feature is off.
        if (!PhpLanguage.CheckFeature(Features.CodeFormatting, true))
            return;

        EditArray mgr = new EditArray(m, view, false, ErrorMessages.ResourceText11());
        try
        {
            // Edits are gathered in the EditArray and applied together. Dispose runs even when
            // reformatting throws.
            m.ReformatSpan(mgr, s);
            mgr.ApplyEdits();
        }
        finally
        {
            mgr.Dispose();
        }
    }

    /// <summary>
    /// Resolve needed assemblies.
    /// </summary>
    internal static Assembly ResolveOwnAssembly(Object sender, ResolveEventArgs e)
    {
        Type t = typeof(EditorHelpers);
        // This answers only requests for this assembly's exact full name. All other requests are
        // left to other resolvers.
        if (e.Name == t.Assembly.FullName)
        {
            return t.Assembly;
        }
        return null;
    }

    internal static System.Xml.XmlDocument LoadXmlDocument(string path)
    {
        if (String.IsNullOrEmpty(path)) return null;

        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        // With no resolver, external DTDs and entities are not fetched. Any load or parse failure
        // returns null.
        doc.XmlResolver = null;
        try
        {
            doc.Load(path);
            return doc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the text view buffer.
    /// </summary>
    public static IVsTextBuffer GetVsTextBuffer(this ITextBuffer textBuffer)
    {
        IVsTextBuffer vsTextBuffer;
        if (!textBuffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out vsTextBuffer))
        {
            return null;
        }
        return vsTextBuffer;
    }

    /// <summary>
    /// Gets the text view.
    /// </summary>
    public static ITextBuffer GetTextBuffer(this IVsTextBuffer textBuffer)
    {
        Object value = null;
        if (!(textBuffer is IVsUserData))
            throw new InvalidOperationException("Buffer is not IVsUserData.");

        Guid guid = Microsoft.VisualStudio.Editor.DefGuidList.guidIVxTextBuffer;
        ErrorHandler.ThrowOnFailure(((IVsUserData)textBuffer).GetData(ref guid, out value));

        ITextBuffer buffer = value as ITextBuffer;
        if (buffer == null)
            throw new InvalidOperationException("Don't know how to retrieve ITextBuffer.");

        return buffer;
    }

    /// <summary>
    /// Gets the texttiew view.
    /// </summary>
    public static ITextView GetWpfTextView(this IVsTextView textView)
    {
        Object value;
        if (!(textView is IVsUserData))
            throw new InvalidOperationException("Buffer is not IVsUserData.");

        Guid guid = Microsoft.VisualStudio.Editor.DefGuidList.guidIWpfTextViewHost;
        ErrorHandler.ThrowOnFailure(((IVsUserData)textView).GetData(ref guid, out value));

        IWpfTextViewHost host = value as IWpfTextViewHost;
        // When the data is not an IWpfTextViewHost, host is null and this throws
        // NullReferenceException.
        return host.TextView;
    }

    /// <summary>
    /// Gets the window frame for the specified view.
    /// </summary>
    /// <remarks>Note that the cast within the method can only work within devenv.</remarks>
    /// <param name="view">The view.</param>
    public static Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame GetWindowFrame(this IVsTextView view)
    {
        if (view == null)
            throw new ArgumentNullException("view");

        object windowFrameObj;

        // Get the <see cref=" IVsWindowFrame"/> of the secondary window backing the textView
        IVsTextViewEx secondaryWindow = view as IVsTextViewEx;
        if (null != secondaryWindow)
        {
            // If this call succeeds then we've got the correct <see cref="IVsWindowFrame"/>, otherwise the <see cref="IVsTextView"/> is really a primary view
            if (ErrorHandler.Succeeded(secondaryWindow.GetWindowFrame(out windowFrameObj)))
            {
                Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame windowFrame = windowFrameObj as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
                if (windowFrame != null)
                    return windowFrame;
            }
        }

        // If this is a primary window, then the only way to get the <see cref="IVsWindowFrame"/> is to iterate over all of the documents managed by the RDT,
        // and find which one has the same IVsTextView as our view
        throw new NotSupportedException();
    }

    /// <summary>
    /// Used to get hold of the CodeWindow object exposed by Visual Studio.
    /// </summary>
    public static IVsCodeWindow GetCodeWindow(this IVsTextView textView)
    {
        var frame = GetWindowFrame(textView);

        var riid = typeof(IVsCodeWindow).GUID;
        IntPtr obj;

        frame.QueryViewInterface(ref riid, out obj);
        if (obj == IntPtr.Zero) return null;

        var window = Marshal.GetObjectForIUnknown(obj) as IVsCodeWindow;
        Marshal.Release(obj);

        return window;
    }

    public static IVsTextView GetVsTextView(this ITextView textView)
    {
        return textView.Properties.GetProperty<IVsTextView>(typeof(IVsTextView));
    }

    /// <summary>
    /// Gets Visual Studio text span representation from ITextSnapshot and Span
    /// </summary>
    public static TextSpan SpanToTextSpan(this ITextSnapshot snapshot, Span span)
    {
        var start = snapshot.GetLineFromPosition(span.Start);
        var end = snapshot.GetLineFromPosition(span.End);

        return new TextSpan()
        {
            iStartLine = start.LineNumber,
            iStartIndex = span.Start - start.Start,     // index of first character in the span
            iEndLine = end.LineNumber,
            iEndIndex = span.End - end.Start,           // exclusive: index of first character NOT in the span
        };
    }

    public static void ReplaceText(this IVsTextLines m, int firstLine, int firstCol, int endLine, int endCol, string code)
    {
        int bufferLength = (code != null) ? code.Length : 0;
        // A null code string gives a null pointer with length 0, so the range is deleted. The
        // memory is always freed after the call.
        IntPtr ptr = Marshal.StringToCoTaskMemAuto(code);
        try
        {
            ErrorHandler.ThrowOnFailure(m.ReplaceLines(
                firstLine, firstCol,
                endLine, endCol,
                ptr,
                bufferLength,
                null));
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptr);
        }
    }

    /// <summary>
    /// Gets the line number and offset from the specified snapshot and position.
    /// </summary>
    /// <param name="lineNumber">The line number.</param>
    /// <param name="offset">The offset.</param>
    public static bool TryGetLineAndColumn(this ITextSnapshot snapshot, int position, out int lineNumber, out int offset)
    {
        lineNumber = -1;
        offset = -1;

        // Position equal to snapshot.Length is accepted so that the end of text maps to the last
        // line.
        if (position < 0 || position > snapshot.Length) return false;

        var line = snapshot.GetLineFromPosition(position);

        lineNumber = line.LineNumber;
        offset = position - line.Start;

        return true;
    }

    /// <summary>
    /// Gets the point from the specified zero-base line index and the zero-based column index.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">If column is out of line range</exception>
    public static SnapshotPoint GetSnapshotPoint(this ITextSnapshot snapshot, int line, int column)
    {
        if (column < 0) throw new ArgumentOutOfRangeException("column");
        var lineSnap = snapshot.GetLineFromLineNumber(line);
        // The column must lie inside the line's text, so the line-end position is rejected.
        if (column >= lineSnap.Length) throw new ArgumentOutOfRangeException("column");

        return lineSnap.Start + column;
    }

    /// <summary>
    /// Gets text span from resulted start and end point.
    /// </summary>
    /// <returns>Returns <c>null</c> if start or end point is <c>null</c></returns>
    public static TextSpan? ToNullableTextSpan(SnapshotPoint start, SnapshotPoint end)
    {
        var textSpan = new TextSpan();

        if (start.Snapshot.TryGetLineAndColumn(start.Position, out textSpan.iStartLine, out textSpan.iStartIndex) &&
            end.Snapshot.TryGetLineAndColumn(end.Position, out textSpan.iEndLine, out textSpan.iEndIndex))
        {
            return textSpan;
        }

        return null;
    }

    /// <summary>
    /// Gets the file path of the buffer behind the specified text view.
    /// </summary>
    public static string GetTextViewFilePath(this IVsTextView textView)
    {
        return GetBufferFilePath(textView.GetTextLines());
    }

    /// <summary>
    /// Gets the <see cref="IVsTextLines"/> from the specified text view.
    /// </summary>
    public static IVsTextLines GetTextLines(this IVsTextView textView)
    {
        IVsTextLines buf;
        ErrorHandler.ThrowOnFailure(textView.GetBuffer(out buf));
        return buf;
    }

    /// <summary>
    /// Gets the file path of the specified text buffer.
    /// </summary>
    public static string GetTextBufferFilePath(this ITextBuffer textBuffer)
    {
        return GetBufferFilePath(textBuffer.GetVsTextBuffer());
    }

    /// <summary>
    /// Gets the selected text span from the specified text view.
    /// </summary>
    /// <returns>Selected text span.</returns>
    public static TextSpan GetSelectionSpan(this IVsTextView textView)
    {
        TextSpan[] spans = new TextSpan[1];
        ErrorHandler.ThrowOnFailure(textView.GetSelectionSpan(spans));

        return spans[0];
    }

    internal static string GetCoordinatedFilePath(this ITextBuffer buffer)
    {
        if (buffer == null) return null;

        IVsTextBufferCoordinator coord;
        // pokud buffer nezapouzdruje document, proste vrat null jako 'nevime'
        if (!buffer.Properties.TryGetProperty(typeof(Microsoft.VisualStudio.TextManager.Interop.IVsTextBufferCoordinator), out coord) || coord == null)
            return null;

        return GetBufferFilePath(TextBufferCoordinatorExtensions.GetPrimaryTextLines(coord));
    }

    private static string GetCurrentFileName(IPersistFileFormat textBuffer)
    {
        string doc;
        uint dummy;

        ErrorHandler.ThrowOnFailure(textBuffer.GetCurFile(out doc, out dummy));

        return doc;
    }

    public static string GetBufferFilePath(this IVsTextBuffer textBuffer)
    {
        return GetCurrentFileName((IPersistFileFormat)textBuffer);
    }

    /// <summary>
    /// Gets index of the specified token in the list of tokens.
    /// </summary>
    /// <param name="currentToken">The token which contains current caret position.</param>
    public static int FindTokenIndex(this TokenInfo[] tokens, int column, ref TokenInfo currentToken)
    {
        for (int i = 0, len = tokens.Length; i < len; ++i)
        {
            int start = tokens[i].StartIndex;
            int end = tokens[i].EndIndex;

            // If the first token starts after the column, no later token can contain it.
            if (i == 0 && start > column)
                return -1;

            if (column >= start && column <= end)
            {
                currentToken = tokens[i];
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Gets indentation string according to language settings.
    /// </summary>
    /// <returns>String to be used to substitute an indentation at the line beginning.</returns>
    internal static string GetIndentString(this LanguageService m, int size)
    {
        var prefs = m.Preferences;
        return PhpViewFilter.BuildIndentString(prefs.InsertTabs, prefs.TabSize, size);
    }
}
