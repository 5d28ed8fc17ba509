/*
 * Turns XML documentation nodes into single-line plain text. GetSummary picks the first summary
 * child and hands it to GetText, which flattens that node's direct children with XmlNodeText and
 * trims the result. Text nodes are rejoined line by line with single spaces. The see and paramref
 * elements are reduced to their attribute values, a c element keeps its inner markup, and any
 * other element contributes its inner text.
 */
using System;
using System.Xml;
using System.Text;

/// <summary>
/// Reads text of XML documentation nodes.
/// </summary>
static class XmlDocTextReader
{
    #region XmlNode

    /// <summary>
    /// Gets a text from a node summary element.
    /// </summary>
    public static string GetSummary(XmlNode parentNode)
    {
        // Only the first summary child counts; a node with no children, or with no summary child,
        // gives null.
        if (parentNode == null || !parentNode.HasChildNodes) return null;

        foreach (XmlNode node in parentNode.ChildNodes)
        {
            if (node.Name == "summary")
            {
                return GetText(node);
            }
        }
        return null;
    }

    /// <summary>
    /// Get a text content from a node.
    /// </summary>
    public static string GetText(XmlNode xmlNode)
    {
        if (xmlNode == null || !xmlNode.HasChildNodes) return null;

        StringBuilder buffer = new StringBuilder();
        XmlNodeText(buffer, xmlNode);
        // Surrounding whitespace is trimmed, and empty output becomes null instead of an empty
        // string.
        if (buffer.Length > 0)
        {
            return buffer.ToString().Trim();
        }
        else
        {
            return null;
        }
    }

    private static void XmlNodeText(StringBuilder buffer, XmlNode xmlNode)
    {
        if (xmlNode == null || !xmlNode.HasChildNodes) return;

        foreach (XmlNode child in xmlNode.ChildNodes)
        {
            // One space separates each child from the text already collected, so adjacent elements
            // and text do not run together.
            if (buffer.Length > 0)
            {
                // put a space before the next element
                buffer.Append(' ');
            }

            if (child.NodeType == XmlNodeType.Text)
            {
                string txt = child.InnerText;
                // Each pass copies one line without its trailing whitespace and skips the next
                // line's leading whitespace, joining lines with one space: "a  \n   b" yields "a
                // b". Whitespace at the very start of the text is kept, and a text ending in a
                // newline stops without adding a space.
                int begin = 0;
                do
                {
                    if (begin != 0)
                    {
                        buffer.Append(' ');
                    }

                    int end = txt.IndexOf('\n', begin);
                    if (end == -1)
                    {
                        end = txt.Length;
                    }

                    int end2; // this is the trimmed end of line end
                    for (end2 = end; end2 > begin && Char.IsWhiteSpace(txt[end2 - 1]); end2--) ;

                    buffer.Append(txt, begin, end2 - begin);

                    begin = end + 1;
                    for (; begin < txt.Length && Char.IsWhiteSpace(txt[begin]); begin++) ;
                }
                while (begin < txt.Length);
            }
            else if (child.NodeType == XmlNodeType.Element)
            {
                if (child.Name == "see")
                {
                    // extract cref
                    XmlAttribute cref = child.Attributes["cref"];
                    if (cref != null && cref.Value != null)
                    {
                        // The first two characters of a cref are dropped, so "T:System.String"
                        // becomes "System.String"; a value of two characters or fewer is kept
                        // whole.
                        buffer.Append(cref.Value.Length > 2 ? cref.Value.Substring(2) : cref.Value);
                    }
                }
                else if (child.Name == "paramref")
                {
                    XmlAttribute name = child.Attributes["name"];
                    if (name != null)
                        buffer.Append(name.Value);
                }
                else if (child.Name == "c")
                {
                    // InnerXml keeps any markup inside the code element as written, rather than
                    // only its text.
                    buffer.Append(child.InnerXml);
                }
                else
                {
                    // take content regardless of tag
                    buffer.Append(child.InnerText);
                }
            }
        }
    }

    #endregion
}
