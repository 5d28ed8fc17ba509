/*
 * Returns the inner text of a node's first direct child whose name matches one fixed name exactly
 * and case-sensitively, or null if there is none.
 */
using System;
using System.Xml;

internal static class XmlNodeHelper
{
    public static string GetChildInnerText(XmlNode node)
    {
        foreach (XmlNode kid in node.ChildNodes)
        {
            if (kid.Name.Equals(StringTable.GetString(1632540296), StringComparison.Ordinal))
            {
                return kid.InnerText;
            }
        }
        return null;
    }
}
