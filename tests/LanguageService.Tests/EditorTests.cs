using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.PhalangerLanguageService;
using Xunit;

// The editor's jobs on an opened PHP file, through the code window the IDE makes for it: outlining,
// brace and keyword matching, comment selection, the navigation bar and caret tracking.
public class EditorTests
{
    internal static DocumentWindow Open(string name, string text) =>
        Ide.OpenDocument(typeof(PhpLanguage), Path.Combine(Path.GetTempPath(), name), text);

    internal static string Show(TextSpan s) => $"{s.iStartLine}:{s.iStartIndex}-{s.iEndLine}:{s.iEndIndex}";

    /// Moves the caret as the user does and runs the idle loop until the language service has followed
    /// it (each caret move synchronizes the navigation bar); returns the spans the view highlights.
    internal static string[] MoveCaret(DocumentWindow window, int line, int column)
    {
        window.View.Highlighted = new TextSpan[0];
        Assert.True(window.MoveCaret(line, column));
        return window.View.Highlighted.Select(Show).ToArray();
    }

    /// Selects the lines and sends the command down the view's filter chain, as the IDE does for a key.
    internal static void Exec(DocumentWindow window, VSConstants.VSStd2KCmdID command, int fromLine, int toLine)
    {
        window.View.Selection = new TextSpan { iStartLine = fromLine, iEndLine = toLine, iEndIndex = window.Buffer.LineLength(toLine) };
        Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)command));
    }

    /// The entries of a navigation bar combo (0 types, 1 members), the selected one marked with "*".
    internal static string[] Entries(DocumentWindow window, int combo) => window.CodeWindow.Bar.Entries(combo);

    [Fact]
    public void Outlining_makes_expanded_collapsible_regions_of_a_class_its_methods_and_a_block_comment() => TestIde.Run(_ =>
    {
        using (var window = Open("outlining.php", "<?php\n/* Greets\n   people */\nclass Greeter {\n    function greet($who) {\n" +
            "        return \"Hi $who\";\n    }\n    function bye() {\n        return 'Bye';\n    }\n}\n"))
        {
            var regions = window.Regions;
            Assert.Equal(new[] { "1:0-2:12", "3:13-10:1", "4:24-6:5", "7:18-9:5" }, regions.Select(r => Show(r.tsHiddenText)));
            Assert.StartsWith("/* Greets", regions[0].pszBanner);
            Assert.All(regions, r => Assert.Equal(((int)HIDDEN_REGION_TYPE.hrtCollapsible, (uint)HIDDEN_REGION_STATE.hrsExpanded), (r.iType, r.dwState)));
        }
    });

    [Fact]
    public void A_file_without_php_code_gets_no_regions_errors_braces_or_navigation_entries() => TestIde.Run(_ =>
    {
        using (var window = Open("page.php", "<html>\n<body>\n  <p>{ Hi }</p>\n</body>\n</html>\n"))
        {
            Assert.Empty(window.Regions);
            Assert.Empty(window.Source.GetTaskProvider().Tasks);
            Assert.Empty(MoveCaret(window, 2, 6));
            Assert.Empty(Entries(window, 0));
            Assert.Empty(Entries(window, 1));
        }
    });

    [Fact]
    public void Brace_matching_pairs_an_opening_brace_with_its_closing_brace() => TestIde.Run(_ =>
    {
        using (var window = Open("braces.php", "<?php\nfunction f($a) {\n    if ($a) { return [1, 2]; }\n    return 0;\n}\n"))
        {
            // The caret before the "{" or after the "}" highlights both.
            Assert.Equal(new[] { "1:15-1:16", "4:0-4:1" }, MoveCaret(window, 1, 15));
            Assert.Equal(new[] { "1:15-1:16", "4:0-4:1" }, MoveCaret(window, 4, 1));

            // The view filter gives the editor the pair's extent.
            var span = new TextSpan[1];
            Assert.Equal(VSConstants.S_OK, window.View.Filters.OfType<IVsTextViewFilter>().Single().GetPairExtents(2, 12, span));
            Assert.Equal("2:12-2:29", Show(span[0]));

            // Go to brace: from the "{" to its "}", and back to just after the "{".
            window.View.SetCaretPos(2, 12);
            Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.GOTOBRACE));
            Assert.Equal((2, 29), (window.View.CaretLine, window.View.CaretColumn));
            Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.GOTOBRACE));
            Assert.Equal((2, 13), (window.View.CaretLine, window.View.CaretColumn));
        }
    });

    [Fact]
    public void Keyword_matching_pairs_the_keywords_of_an_alternative_syntax_if() => TestIde.Run(_ =>
    {
        using (var window = Open("keywords.php", "<?php\nif ($a):\n    echo 1;\nelseif ($b):\n    echo 2;\nelse:\n    echo 3;\nendif;\n"))
        {
            var keywords = new[] { "1:0-1:2", "3:0-3:6", "5:0-5:4", "7:0-7:5" };
            Assert.Equal(keywords, MoveCaret(window, 1, 1));
            Assert.Equal(keywords, MoveCaret(window, 5, 2));
            Assert.Equal(keywords, MoveCaret(window, 7, 5));
        }
    });

    [Fact]
    public void Comment_selection_marks_each_line_and_uncomment_selection_gives_commented_lines_back() => TestIde.Run(_ =>
    {
        using (var window = Open("comment.php", "<?php\nfunction f() {\n    $a = 1;\n        $b = 2;\n}\n"))
        {
            // The line comment marker goes at the lines' smallest indent; the rest of each indent stays after it.
            string marker = window.Source.GetCommentFormat().LineStart;
            Exec(window, VSConstants.VSStd2KCmdID.COMMENT_BLOCK, 2, 3);
            Assert.Equal("<?php\nfunction f() {\n    " + marker + "$a = 1;\n    " + marker + "    $b = 2;\n}\n", window.Buffer.Text);
            Assert.Equal("2:0-3:" + window.Buffer.LineLength(3), Show(window.View.Selection));
        }
        // The marker is a hidden string, so those lines cannot be uncommented; lines commented with "//" or "#" can.
        using (var window = Open("uncomment.php", "<?php\nfunction f() {\n    //$a = 1;\n    #    $b = 2;\n}\n"))
        {
            Exec(window, VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK, 2, 3);
            Assert.Equal("<?php\nfunction f() {\n    $a = 1;\n        $b = 2;\n}\n", window.Buffer.Text);
        }
    });

    [Fact]
    public void Navigation_bar_lists_the_classes_and_the_members_of_the_class_at_the_caret_as_it_moves() => TestIde.Run(_ =>
    {
        using (var window = Open("navigation.php", "<?php\nclass B {\n    public $p;\n    function b() {\n    }\n    function a() {\n    }\n}\n" +
            "class A {\n    function c() { }\n}\nfunction g() { }\n"))
        {
            MoveCaret(window, 3, 8);
            Assert.Equal(new[] { "A", "*B" }, Entries(window, 0));
            Assert.Equal(new[] { "a", "*b", "p" }, Entries(window, 1));
            MoveCaret(window, 5, 8);
            Assert.Equal(new[] { "*a", "b", "p" }, Entries(window, 1));
            MoveCaret(window, 9, 8);
            Assert.Equal(new[] { "*A", "B" }, Entries(window, 0));
            Assert.Equal(new[] { "*c" }, Entries(window, 1));
            // Outside classes the members are the file's functions.
            MoveCaret(window, 11, 2);
            Assert.Equal(new[] { "A", "B" }, Entries(window, 0));
            Assert.Equal(new[] { "*g" }, Entries(window, 1));
        }
    });
}
