/*
 * Reads documentation from an XML node and reports it through the DocCommentSource callbacks. Only
 * direct element children are examined. Parameter elements are reported as they are met, while
 * summary and return text are gathered and reported once after the loop, combined into a single
 * summary.
 */
using System;
using System.Xml;

internal sealed class XmlDocCommentReader : DocCommentSource
{
    private readonly XmlNode node;

    public XmlDocCommentReader(XmlNode node)
    {
        this.node = node;
    }

    public override void ReadDocumentation(Action<string> onSummary, Action<string, string> onReturns, Action<string, string, string> onParam)
    {
        string summary = null;
        string rets = null;

        foreach (XmlNode kid in node.ChildNodes)
        {
            if (kid.NodeType == XmlNodeType.Element)
            {
                string kidName = kid.Name;
                if (kidName == StringTable.GetString(1632540296))
                {
                    // A later element of the same name overwrites an earlier one, so only the last
                    // is reported.
                    summary = kid.InnerText;
                }
                else if (kidName == StringTable.GetString(1632534822))
                {
                    rets = kid.InnerText;
                }
                else if (kidName == StringTable.GetString(1632539434))
                {
                    // A matching element without the name attribute names no parameter and is
                    // skipped.
                    XmlAttribute name = kid.Attributes[StringTable.GetString(1632539459)];
                    XmlAttribute type = kid.Attributes[StringTable.GetString(1632534852)];
                    if (name != null)
                        onParam(name.Value, (type != null) ? type.Value : null, kid.InnerText);
                }
                else if (kidName == StringTable.GetString(1632539446))
                {
                    // This element reports only its type attribute, with a null description.
                    XmlAttribute xa = kid.Attributes[StringTable.GetString(1632534852)];
                    if (xa != null)
                        onReturns(xa.Value, null);
                }
            }
        }

        // Nothing is reported when neither text was found. When return text exists, it is appended
        // to the summary between two fixed strings, and a missing summary adds nothing to the
        // joined string.
        if (summary != null || rets != null)
        {
            if (rets == null)
            {
                onSummary(summary);
                return;
            }
            onSummary(summary + StringTable.GetString(1632534863) + rets + StringTable.GetString(1632539395));
        }
    }
}
