/*
 * Applies .NET XML documentation to a library's class symbols. ApplyXmlDocs loads the XML file
 * named by the library, shows progress text while it works, and passes the document to
 * ReadXmlDocForSymbols. That method indexes the classes by name and walks each member element.
 * Each member's name attribute is a documentation ID whose first letter picks type, method, or
 * field/property handling, and dots become backslashes with generic arity stripped so the ID
 * matches a class name. Failures are logged to the activity log instead of thrown, and the
 * progress text is cleared once loading begins.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

static class DocumentationLoader
{
    public static void ApplyXmlDocs(LibraryDataRoot library, PhpLanguage.ProjectWatcher withinProgressFeedback)
    {
        // Returns before any progress text is set when there is no library or it has no classes.
        if (library == null || !library.HasClasses()) return;

        if (withinProgressFeedback != null)
        {
            withinProgressFeedback.SetProgressText(string.Format(ErrorMessages.ResourceText26(), library.XmlDocFileName));
        }

        try
        {
            var xml = EditorHelpers.LoadXmlDocument(library.XmlDocFileName);
            // With no document there is nothing to apply; the finally block still clears the
            // progress text.
            if (xml == null) return;

            ReadXmlDocForSymbols(library, xml);
        }
        catch (Exception ex)
        {
            // Any exception from loading or reading is recorded and swallowed, so the caller goes
            // on as if the library simply had no docs.
            ActivityLog.LogException(ex);
            // do not pass exception at all.
        }
        finally
        {
            if (withinProgressFeedback != null)
            {
                // Runs on success, on an early return and after a logged exception alike.
                withinProgressFeedback.SetProgressText(null);
            }
        }
    }

    /// <summary>
    /// Cuts from the first backtick to the end, e.g. "List`1" becomes "List"; a name without a
    /// backtick is returned unchanged.
    /// </summary>
    static string StripGenericArity(string str)
    {
        var i = str.IndexOf('`');
        return (i != -1) ? str.Remove(i) : str;
    }

    static void ReadXmlDocForSymbols(LibraryDataRoot library, XmlDocument doc)
    {
        // map of types:
        var classes = new System.Collections.Generic.Dictionary<string, ClassSymbol>(library.GetClasses().Count, System.StringComparer.Ordinal);
        foreach (var t in library.GetClasses())
        {
            // Keys are compared ordinally, so lookups are case-sensitive, and a later class with
            // the same name replaces an earlier one.
            classes[t.GetName()] = t;
        }

        // traverses document, find nodes:
        foreach (XmlNode node in doc.SelectNodes(Literals.api_member))
        {
            var attrName = node.Attributes[Literals.name];
            if (attrName != null)
            {
                var strid = attrName.Value;
                // A usable ID holds a one-letter kind, a colon and at least one character of name.
                if (strid.Length > 2)
                {
                    int pos;
                    ClassSymbol sym;

                    // node represents some symbol, our scope

                    switch (strid[0])
                    {
                        // For example "T:Foo.Bar`1" is looked up as "Foo\Bar".
                        case 'T':
                            // type.
                            if (classes.TryGetValue(StripGenericArity(strid.Substring(2).Replace('.', '\\')), out sym))
                            {
                                // Type {Namespace\TypeName}
                                sym.doc_summary = XmlDocTextReader.GetSummary(node);
                            }
                            break;

                        case 'M': // method
                            pos = strid.IndexOf('(');
                            // For example "M:Foo.Bar.Baz(System.Int32)" becomes "Foo.Bar.Baz".
                            strid = (pos == -1) ? strid.Substring(2) : strid.Substring(2, pos - 2); // remove M:, remove (parameters)

                            // The last dot splits the type from the method, so "Foo.Bar.Baz" gives
                            // type "Foo\Bar" and method "Baz".
                            var ppos = strid.LastIndexOf('.');
                            if (classes.TryGetValue(StripGenericArity(strid.Remove(ppos).Replace('.', '\\')), out sym))
                            {
                                // Method is member of this TYPE:
                                var methodName = strid.Substring(ppos + 1);

                                // Fix name for constructor.
                                if (methodName == Literals.ctor)
                                {
                                    // The XML ID names constructors "#ctor", which is swapped for
                                    // the PHP constructor name so the method symbol matches.
                                    methodName = global::PHP.Core.Reflection.DObject.SpecialMethodNames.Construct.Value;
                                }

                                // first method of the type with this name gets the documentation
                                foreach (var m in sym.GetMethods())
                                {
                                    if (m.GetName() == methodName)
                                    {
                                        m.doc_summary = XmlDocTextReader.GetSummary(node);

                                        // find <param>
                                        foreach (XmlNode paramNode in node.ChildNodes)
                                        {
                                            if (paramNode.Name == Literals.param)
                                            {
                                                XmlAttribute paramNameAttr;

                                                if ((paramNameAttr = paramNode.Attributes[Literals.name]) != null)
                                                {
                                                    // The dictionary is created on the first named
                                                    // param; a repeated name overwrites the earlier
                                                    // entry, and the type half of each pair stays null.
                                                    if (m.doc_param_type_and_summary == null) m.doc_param_type_and_summary = new Dictionary<string, Tuple<string, string>>();
                                                    m.doc_param_type_and_summary[paramNameAttr.Value] = new Tuple<string, string>(null, XmlDocTextReader.GetText(paramNode));
                                                }
                                            }
                                        }

                                        break;
                                    }
                                }
                            }
                            break;

                        case 'F': // field | const
                        case 'P': // property
                            // For example "F:Foo.Bar.Baz" gives type "Foo\Bar" and member "Baz".
                            pos = strid.LastIndexOf('.');
                            if (classes.TryGetValue(StripGenericArity(strid.Substring(2, pos - 2).Replace('.', '\\')), out sym))
                            {
                                // Field is member of this TYPE:
                                var name = strid.Substring(pos + 1);

                                // Fields, constants and properties are all searched in the class's
                                // field list; a matched member that is neither FieldSymbol nor
                                // ConstantSymbol is left as it is.
                                foreach (var member in sym.GetFields())
                                {
                                    if (member.GetName() == name)
                                    {
                                        // Foo.Bar
                                        if (member is FieldSymbol)
                                        {
                                            var s = (FieldSymbol)member;
                                            s.summaryText = XmlDocTextReader.GetSummary(node);
                                        }
                                        else if (member is ConstantSymbol)
                                        {
                                            // type Foo.Bar : Constant
                                            var c = (ConstantSymbol)member;
                                            c.summaryText = XmlDocTextReader.GetSummary(node);
                                        }
                                        break;
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }
    }
}

/// <summary>
/// Element and attribute names of .NET XML documentation files.
/// </summary>
static class Literals
{
    /// <summary>
    /// XPath selecting every member element of the documentation file.
    /// </summary>
    public const string api_member = "/doc/members/member";
    public const string name = "name";
    public const string param = "param";
    public const string ctor = "#ctor";
}
