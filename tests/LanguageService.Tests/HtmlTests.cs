using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;
using Xunit;

public class HtmlTests
{
    // The colour items of markup: attribute name, attribute value, tag name, comment, tag delimiter, '='.
    const int AttributeName = 8, AttributeValue = 9, TagName = 10, Comment = 11, Delimiter = 12, Operator = 13;
    // What the code appends to a tag name it offers for closing (a hidden string: a placeholder here).
    static readonly string TagEnd = StringTable.GetString(1632535443);

    static DocumentWindow Open(string text) => EditorTests.Open("page.php", text);

    /// The tokens the language service's colorizer gives each line of the text, the state handed on from line to line.
    static List<(string, int)> Colours(string text)
    {
        var buffer = new StringTextLines(text);
        var colorizer = PhpLanguage.GetInstance().GetColorizer(buffer);
        buffer.Colorizer = colorizer;
        var lines = text.Split('\n');
        return Enumerable.Range(0, lines.Length).SelectMany(i => colorizer.GetLineInfo(buffer, i, buffer)
            .Select(t => (lines[i].Substring(t.StartIndex, t.EndIndex - t.StartIndex + 1), (int)t.Color))).ToList();
    }

    /// The names the completion list gets at the position once the licence check has passed: the symbols
    /// PhpAuthoringScope.GetDeclarations asks its GetSymbols for, after the check.
    static List<string> Offered(PhpAuthoringScope scope, int line, int column) =>
        AnalysisTests.Symbols(scope, (line, column), null, true).Select(s => s.GetName()).ToList();

    /// Offered at the caret ('|') of a PHP file, the closing text after tag names left out.
    static string Offered(string textWithCaret)
    {
        int at = textWithCaret.IndexOf('|');
        string text = textWithCaret.Remove(at, 1), before = text.Substring(0, at);
        using (var window = Open(text))
            return string.Join(" ", Offered(((PhpSource)window.Source).GetDocumentState(), before.Count(c => c == '\n'), at - before.LastIndexOf('\n') - 1)).Replace(TagEnd, "");
    }

    [Fact]
    public void Markup_colours_tags_and_attributes_and_hands_php_to_the_php_scanner() => TestIde.Run(_ =>
    {
        var tokens = Colours("<p class=\"note\">Hi <?php echo $name; ?></p>");
        Assert.Equal(new[] { ("<", Delimiter), ("p", TagName), (" ", 0), ("class", AttributeName), ("=", Operator), ("\"note\"", AttributeValue), (">", Delimiter), ("Hi ", 0) }, tokens.Take(8));
        Assert.Contains(("echo", (int)TokenColor.Keyword), tokens);
        Assert.Contains(("$name", 16), tokens);
        Assert.Equal(new[] { ("</", Delimiter), ("p", TagName), (">", Delimiter) }, tokens.Skip(tokens.Count - 3));
    });

    [Theory]
    [InlineData("<!-- one\ntwo --> <b>", "two -->", Comment)]
    [InlineData("<!-- a <?php echo 1; ?> b --> <b>", " b -->", Comment)]
    [InlineData("<a href=\"list.php?page=<?php echo $page; ?>&amp;x\" id=a>", "&amp;x\"", AttributeValue)]
    [InlineData("<a title='one\ntwo' id=a>", "two'", AttributeValue)]
    [InlineData("<img\nsrc=\"a.png\">", "src", AttributeName)]
    [InlineData("<td align=left valign=top>", "left", AttributeValue)]
    [InlineData("<!-- a --->\n<b>", "b", TagName)]
    public void Markup_state_carries_across_lines_and_php_blocks(string text, string token, int colour) => TestIde.Run(_ =>
    {
        var tokens = Colours(text);
        Assert.Contains((token, colour), tokens);
        Assert.Equal((">", Delimiter), tokens.Last());
    });

    [Fact]
    public void Completion_in_markup_lists_the_schemas_elements_and_an_elements_attributes() => TestIde.Run(_ =>
    {
        using (var window = Open("<html><body>\n<img src=\"<?php echo $src; ?>\" \n<table><"))
        {
            var source = (PhpSource)window.Source;
            // '<' has been typed: the view filter asks PhpSource for completion with the token before the caret.
            window.View.SetCaretPos(2, 8);
            source.Completion(window.View, source.GetTokenInfo(2, 8), ParseReason.MemberSelect);
            Assert.True(window.WaitForParse());

            // With no licensing service the declarations are refused and no list shows.
            var scope = source.GetDocumentState();
            Assert.Null(scope.GetDeclarations(window.View, 2, 8, source.GetTokenInfo(2, 8), ParseReason.MemberSelect));
            Assert.False(source.CompletionSet.IsDisplayed);

            Assert.Equal(new[] { "tbody", "tr", "/table" + TagEnd, "/body" + TagEnd, "/html" + TagEnd }, Offered(scope, 2, 8));
            Assert.Equal("src alt width height id class style title lang dir onclick onmouseover onmouseout onkeydown", string.Join(" ", Offered(scope, 1, 31)));
        }
    });

    [Theory]
    [InlineData("<tr><|", "th td /tr")]
    [InlineData("<tr><td>1</td><|", "th td /tr")]                  // a closed element is not open
    [InlineData("<tr><td><ul><li>a<li>b</td><|", "th td /tr")]     // nor are those left open inside it
    [InlineData("<a><img src=\"x\"><|", "span img br /a")]          // nor is an empty one
    [InlineData("<button><span/><|", "span img /button")]          // nor a self-closed one
    [InlineData("<tr></b><|", "th td /tr")]                        // an end tag of no open element closes none
    [InlineData("<select><!-- <p> --><|", "option /select")]        // tags in a comment are text
    [InlineData("<ul><?php foreach ($a as $x) { ?><|", "li /ul")]
    [InlineData("<tr><t|", "th td")]                               // a typed name filters, closing ones are left out
    [InlineData("<blink><|", "/blink")]                            // no element of the schema
    public void Elements_offered_are_the_children_of_the_open_element(string text, string offered) =>
        TestIde.Run(_ => Assert.Equal(offered, Offered(text)));

    [Fact]
    public void Closing_tag_offers_the_open_elements_innermost_first() => TestIde.Run(_ =>
    {
        Assert.Equal("span div body html", Offered("<html><body><div><p>x</p><br><span>\n</|"));
        Assert.Equal("span body html", Offered("<html><body><div><span></|\n</div>"));      // closed after the caret
        Assert.Equal("span", Offered("<html><body><div><span></s|"));
        using (var window = Open("<div></"))
            Assert.Equal(new[] { "div" + TagEnd }, Offered(((PhpSource)window.Source).GetDocumentState(), 0, 7));
    });

    [Theory]
    [InlineData("<meta |", "name http-equiv content")]                  // an element without the global ones
    [InlineData("<html x|", "xmlns")]                                   // a duplicate (xml:lang of lang) left out
    [InlineData("<script src=\"<?php echo $u; ?>\" |", "type src")]
    [InlineData("<select onchange=\"go()\" m|", "multiple")]
    [InlineData("<p dir=|", "ltr rtl")]
    [InlineData("<p dir = |", "ltr rtl")]
    [InlineData("<form method=\"|", "get post")]
    [InlineData("<input type=\"box|", "checkbox")]                      // a typed value filters by what it holds
    [InlineData("<a target=_b|", "_blank")]
    [InlineData("<form method=\"get\"|", "")]                           // the value is closed
    [InlineData("<img alt=|", "")]
    [InlineData("<blink |", "")]
    [InlineData("<blink cl|", "")]                                     // no PHP keywords inside markup
    public void Attributes_and_their_values_come_from_the_schema(string text, string offered) =>
        TestIde.Run(_ => Assert.Equal(offered, Offered(text)));

    [Fact]
    public void Contained_language_parses_the_php_part_and_maps_it_to_the_page() => TestIde.Run(_ =>
    {
        // A page whose PHP blocks the IDE keeps in a secondary buffer: each on its line, where the page has it after "<p>".
        string path = Path.Combine(Path.GetTempPath(), "page.phtml");
        var page = new StringTextLines("<html>\n<p><?php echo $x; ?></p>\n<p><?php $total = 2; $total * ; ?></p>\n") { FilePath = path };
        var php = new StringTextLines("\n<?php echo $x; ?>\n<?php $total = 2; $total * ; ?>\n");
        TextSpanPair Block(int line, int length) => new TextSpanPair { span1 = new TextSpan { iStartLine = line, iStartIndex = 3, iEndLine = line, iEndIndex = 3 + length }, span2 = new TextSpan { iStartLine = line, iEndLine = line, iEndIndex = length } };
        var coordinator = new FakeBufferCoordinator(page, php, Block(1, 17), Block(2, 31));
        var item = MiniShell.MiscFiles.AddFile(path);
        try
        {
            new PhpIntellisenseProvider().GetContainedLanguageFactory(out var factory);
            factory.GetLanguage(MiniShell.MiscFiles, item.Id, coordinator, out var language);
            Assert.IsType<PhpContainedLanguage>(language);
            factory.GetLanguage(MiniShell.MiscFiles, item.Id, coordinator, out var again);
            factory.GetLanguage(MiniShell.MiscFiles, MiniShell.MiscFiles.RootItem.Id, coordinator, out var other);
            Assert.Same(language, again);
            Assert.NotSame(language, other);

            Assert.Equal(0, language.GetColorizer(out var colorizer));
            Assert.Same(PhpLanguage.GetInstance().GetColorizer(php), colorizer);
            var host = new FakeContainedLanguageHost();
            language.SetHost(host);
            Assert.Equal(0, language.GetTextViewFilter(null, new EditorCommandTarget(), out var filter));
            // The language service shows "$x" of the PHP part: the page shows it where it stands there;
            // a span of no block in the page is not shown.
            var view = ((ViewFilter)filter).TextView;
            Assert.NotEqual(0, view.EnsureSpanVisible(new TextSpan { iEndIndex = 1 }));
            view.EnsureSpanVisible(new TextSpan { iStartLine = 1, iStartIndex = 11, iEndLine = 1, iEndIndex = 13 });
            var shown = Assert.Single(host.Shown);
            Assert.Equal((1, 14, 1, 16), (shown.iStartLine, shown.iStartIndex, shown.iEndLine, shown.iEndIndex));
            // The idle check parse of the PHP part lists its syntax error where the ';' stands in the page,
            // and completion in a block lists the variable assigned there.
            var source = (PhpSource)PhpLanguage.GetInstance().GetSource(php);
            source.BeginParse();
            Assert.True(Ide.RunUntil(() => source.GetTaskProvider().Tasks.Count > 0));
            var error = (DocumentTask)Assert.Single(source.GetTaskProvider().Tasks);
            Assert.Equal((path, 2, 30), (error.Document, error.Line, error.Column));
            Assert.Equal(new[] { "total" }, Offered(source.GetDocumentState(), 2, 8));
            // The PHP part's view over the page's view (as the contained language wraps it) gives the page's
            // selection at the PHP part's positions and scrolls the page to a line of the PHP part.
            var pageView = new FakeTextView(page) { Selection = new TextSpan { iStartLine = 1, iStartIndex = 14, iEndLine = 1, iEndIndex = 16 } };
            var wrapped = new TextViewWrapper(pageView, pageView.Editor, source);
            wrapped.GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            Assert.Equal((1, 11, 1, 13), (startLine, startColumn, endLine, endColumn));
            Assert.Equal(0, wrapped.SetTopLine(2));
            Assert.Equal(2, pageView.TopLine);
            // Opened again, the page comes with a new coordinator, and the language colours the new PHP part.
            var reopenedPhp = new StringTextLines(php.Text);
            factory.GetLanguage(MiniShell.MiscFiles, item.Id, new FakeBufferCoordinator(page, reopenedPhp), out var reopened);
            Assert.Equal(0, reopened.GetColorizer(out colorizer));
            Assert.Same(PhpLanguage.GetInstance().GetColorizer(reopenedPhp), colorizer);
        }
        finally { MiniShell.MiscFiles.RemoveItem(item); }
    });
}
