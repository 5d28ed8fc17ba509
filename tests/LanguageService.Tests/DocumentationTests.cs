/*
 * Checks that XmlDocTextReader.GetSummary flattens a summary: line breaks and indentation become
 * single spaces, and see and paramref elements become their referenced names.
 */
using System.Xml;
using Xunit;

public class DocumentationTests
{
    [Fact]
    public void Summary_text_joins_lines_and_crefs()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<member><summary>Returns the\n   length of <see cref=\"T:System.String\"/> <paramref name=\"s\"/>.</summary></member>");
        Assert.Equal("Returns the length of System.String s .", XmlDocTextReader.GetSummary(doc.DocumentElement));
    }
}
