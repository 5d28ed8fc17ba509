/*
 * Opens PHP text in the test IDE through the EditorTests helpers and checks the rules for brace,
 * PHP tag and keyword matching, variable highlighting, outlining regions, comment selection,
 * navigation after edits, and the command filters on a view. Each test runs inside TestIde.Run and
 * disposes its DocumentWindow. Spans are compared as "startLine:startIndex-endLine:endIndex"
 * strings from Show, with zero-based lines and columns. ContainedView builds a second view of the
 * same buffer, with the handlers chained in front of a frame helper, so that command routing can
 * be observed.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;
using static EditorTests;

// The rules brace, keyword and tag matching, outlining and commenting rest on, and the command handlers.
public class EditorRulesTests
{
    [Fact]
    public void Braces_pair_by_kind_and_depth_but_not_in_strings_comments_or_html() => TestIde.Run(_ =>
    {
        using (var window = Open("brace-rules.php", "<?php\nfunction f($a) {\n    $s = \"x{$a['k']}y\" . '}' . \"${a}\"; // }\n" +
            "    /* { */ if ($a[0]) { g(array(1, (2))); }\n}\n?>\n<b>{</b>\n"))
        {
            var filter = window.View.Filters.OfType<IVsTextViewFilter>().Single();
            foreach (var (line, column, pair) in new[] {
                (1, 15, "1:15-4:0"), (4, 1, "1:15-4:0"), (3, 23, "3:23-3:43"), (3, 26, "3:26-3:40"), (3, 41, "3:26-3:40"), (3, 36, "3:36-3:38"),
                (2, 11, "2:11-2:19"), (2, 20, "2:11-2:19"), (2, 14, "2:14-2:18"), (2, 32, "2:32-2:35"),
                (2, 26, "0:0-0:0"), (2, 42, "0:0-0:0"), (3, 7, "0:0-0:0"), (6, 3, "0:0-0:0") })
            {
                var span = new TextSpan[1];
                filter.GetPairExtents(line, column, span);
                // Comparing the whole tuple puts the failing case's line and column into the
                // assertion message.
                Assert.Equal((line, column, pair), (line, column, Show(span[0])));
            }
        }
    });

    [Fact]
    public void Php_tags_pair_an_open_tag_with_the_next_close_tag_at_the_caret_only() => TestIde.Run(_ =>
    {
        using (var window = Open("tags.php", "<p>a</p>\n<?php $a = 1; ?>\n<b>x</b>\n<?= 2 ?>\n<?php\nf();\n"))
        {
            Assert.Equal(new[] { "1:0-1:6", "1:14-1:16" }, MoveCaret(window, 1, 2));
            Assert.Equal(new[] { "1:14-1:16", "1:0-1:6" }, MoveCaret(window, 1, 16));
            Assert.Equal(new[] { "3:0-3:3", "3:6-3:8" }, MoveCaret(window, 3, 0));
            // The end of the line before a tag is not at the tag; an open tag with no close tag pairs with nothing.
            Assert.Empty(MoveCaret(window, 2, 8));
            Assert.Empty(MoveCaret(window, 4, 3));
        }
    });

    [Fact]
    public void Keyword_matching_keeps_to_its_own_alternative_syntax_statement() => TestIde.Run(_ =>
    {
        using (var window = Open("keyword-rules.php", "<?php\nif ($a):\n    if ($b): echo 1; endif;\n    while ($c): $a++; endwhile;\nelse:\n" +
            "    if ($e) { f(); } else { g(); }\nendif;\nswitch ($a):\n    case 1: break;\nendswitch;\n"))
        {
            Assert.Equal(new[] { "1:0-1:2", "4:0-4:4", "6:0-6:5" }, MoveCaret(window, 6, 2));
            Assert.Equal(new[] { "2:4-2:6", "2:21-2:26" }, MoveCaret(window, 2, 22));
            Assert.Equal(new[] { "3:4-3:9", "3:22-3:30" }, MoveCaret(window, 3, 5));
            // switch pairs only with endswitch; the case between them is not highlighted.
            Assert.Equal(new[] { "7:0-7:6", "9:0-9:9" }, MoveCaret(window, 9, 3));
            // An if and else with braces are no part of it.
            Assert.Empty(MoveCaret(window, 5, 5));
            Assert.Empty(MoveCaret(window, 5, 22));
        }
    });

    [Fact]
    public void A_variable_at_the_caret_highlights_its_occurrences_by_exact_name() => TestIde.Run(_ =>
    {
        using (var window = Open("occurrences.php", "<?php\n$a = 1; $ab = $a;\necho \"{$a}\" . $A;\n?>\n<?= $a ?>\n"))
            Assert.Equal(new[] { "1:0-1:2", "1:14-1:16", "2:7-2:9", "4:4-4:6" }, MoveCaret(window, 1, 1));
    });

    [Fact]
    public void Outlining_regions_of_namespaces_functions_and_trait_blocks_span_several_lines() => TestIde.Run(_ =>
    {
        // Not outlined: one-line bodies, closures, a namespace without braces.
        using (var window = Open("outline-rules.php", "<?php\nnamespace A {\n    class B {\n        use T {\n            x as y;\n        }\n" +
            "        function m() { }\n    }\n    $f = function () {\n        return 1;\n    };\n}\nnamespace C;\nfunction g()\n{\n}\n"))
            Assert.Equal(new[] { "1:12-11:1", "2:11-7:5", "3:13-5:9", "13:12-15:1" }, window.Regions.Select(r => Show(r.tsHiddenText)));
    });

    [Fact]
    public void Outlining_follows_an_edit_at_the_next_parse() => TestIde.Run(_ =>
    {
        using (var window = Open("outline-edit.php", "<?php\nclass A {\n    function a() {\n        return 1;\n    }\n}\n"))
        {
            window.Buffer.Replace(4, 5, 4, 5, "\n    function b() {\n        return 2;\n    }");
            window.Buffer.Replace(1, 0, 1, 0, "\n");
            // Regions are read only once a parse has finished after both edits.
            Assert.True(window.WaitForParse());
            Assert.Equal(new[] { "2:7-9:1", "3:16-5:5", "6:16-8:5" }, window.Regions.Select(r => Show(r.tsHiddenText)));
        }
    });

    [Fact]
    public void Region_comments_line_comment_runs_and_doc_comments_are_outlined_and_unpaired_region_markers_are_warnings() => TestIde.Run(_ =>
    {
        using (var window = Open("comment-regions.php", "<?php\n// #region Helpers\n$a = 1;\n//#region\n$b = 2; // after code\n// #endregion\n// #endregion\n" +
            "# one\n# two\n\n# three\n// four\n// five\n$c = 3;\n// single\n/**\n * Doc\n */\nfunction f() { }\n// #endregion\n// #region Open\n"))
        {
            // A region is named by the text after its marker, else by its line; a comment run by its first line.
            var expected = new[] { ("1:0-6:13", "Helpers"), ("3:0-5:13", "//#region"), ("7:0-10:7", "# one"), ("11:0-12:7", "// four"), ("15:0-17:3", "") };
            var regions = window.Regions;
            Assert.Equal(expected.Select(e => e.Item1), regions.Select(r => Show(r.tsHiddenText)));
            // Zip pairs expected and actual banners by position, so this relies on the span order
            // checked above. The doc comment's empty expected banner accepts any banner.
            Assert.All(expected.Zip(regions, (e, r) => (e.Item2, r.pszBanner)), banner => Assert.StartsWith(banner.Item1, banner.Item2));
            // Warnings are the tasks of Normal priority; their line numbers are zero-based like
            // the buffer's.
            var warnings = window.Source.GetTaskProvider().Tasks.Cast<DocumentTask>().Where(t => t.Priority == TaskPriority.Normal);
            Assert.Equal(new[] { 19, 20 }, warnings.Select(t => t.Line));
        }
    });

    [Fact]
    public void An_unterminated_block_is_outlined_to_the_end_of_the_text_and_its_brace_has_no_match() => TestIde.Run(_ =>
    {
        using (var window = Open("unterminated.php", "<?php\nclass A {\n    function f() {\n        $x = 1;\n"))
        {
            Assert.Equal(new[] { "1:7-3:15", "2:16-3:15" }, window.Regions.Select(r => Show(r.tsHiddenText)));
            Assert.Equal(4, window.Source.GetTaskProvider().Tasks.Cast<DocumentTask>().Single().Line);
            Assert.Empty(MoveCaret(window, 1, 8));
        }
    });

    [Fact]
    public void Comment_selection_skips_blank_lines_and_leaves_php_tags_and_block_comments_alone() => TestIde.Run(_ =>
    {
        const string text = "<?php\n$a = 1;\n\n$b = 2;\n/* c */ $c = 3;\n";
        using (var window = Open("comment-rules.php", text))
        {
            Exec(window, VSConstants.VSStd2KCmdID.COMMENT_BLOCK, 0, 1);
            Exec(window, VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK, 4, 4);
            Assert.Equal(text, window.Buffer.Text);
            string marker = window.Source.GetCommentFormat().LineStart;
            Exec(window, VSConstants.VSStd2KCmdID.COMMENT_BLOCK, 1, 3);
            Assert.Equal("<?php\n" + marker + "$a = 1;\n\n" + marker + "$b = 2;\n/* c */ $c = 3;\n", window.Buffer.Text);
        }
    });

    [Fact]
    public void Navigation_bar_follows_declarations_moved_by_an_edit_before_the_next_parse() => TestIde.Run(_ =>
    {
        using (var window = Open("edit-navigation.php", "<?php\nclass A {\n    function a() {\n    }\n    function b() {\n    }\n}\n"))
        {
            window.Buffer.Replace(1, 0, 1, 0, "// one\n// two\n");
            MoveCaret(window, 6, 8);
            Assert.Equal(new[] { "*A" }, Entries(window, 0));
            Assert.Equal(new[] { "a", "*b" }, Entries(window, 1));
        }
        // An edit on an inner line of the class moves the members after it on that line.
        using (var window = Open("edit-line-navigation.php", "<?php\nclass A {\n    function a() { } function b() {\n    }\n}\n"))
        {
            window.Buffer.Replace(2, 0, 2, 0, "          ");
            MoveCaret(window, 2, 25);
            Assert.Equal(new[] { "*a", "b" }, Entries(window, 1));
        }
    });

    [Fact]
    public void Snippet_commands_are_enabled_in_php_code_only_and_refused_without_a_licence_as_is_word_completion() => TestIde.Run(_ =>
    {
        using (var window = Open("snippets.php", "<p>html</p>\n<?php\n/** doc */\n$a = 1;\n?>\n<b>x</b>\n"))
        {
            var filter = (IOleCommandTarget)window.View.Filters[0];
            // A refused snippet command reports SUPPORTED|LATCHED rather than SUPPORTED alone.
            // GOTOBRACE, queried alongside it, is expected to be enabled at every position.
            const OLECMDF enabled = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED, latched = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_LATCHED;
            // In HTML, an open or close tag or a doc comment no snippet goes; at their end or in code one does.
            foreach (var (line, column, status) in new[] { (0, 3, latched), (0, 11, enabled), (1, 2, latched), (1, 5, enabled),
                (2, 4, latched), (2, 10, enabled), (3, 2, enabled), (4, 1, latched) })
            {
                window.View.SetCaretPos(line, column);
                var group = VSConstants.VSStd2K;
                // cmdf starts at zero, and QueryStatus fills it for both commands in one call.
                var commands = new[] { new OLECMD { cmdID = (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET }, new OLECMD { cmdID = (uint)VSConstants.VSStd2KCmdID.GOTOBRACE } };
                Assert.Equal(VSConstants.S_OK, filter.QueryStatus(ref group, 2, commands, IntPtr.Zero));
                Assert.Equal((line, column, status, enabled), (line, column, (OLECMDF)commands[0].cmdf, (OLECMDF)commands[1].cmdf));
            }
            // The commands are taken, and with no licensing service they do nothing.
            foreach (var command in new[] { VSConstants.VSStd2KCmdID.COMPLETEWORD, VSConstants.VSStd2KCmdID.INSERTSNIPPET, VSConstants.VSStd2KCmdID.SURROUNDWITH })
                Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)command));
            // None of the three commands reached the editor beneath the filters, and no completion
            // session was started.
            Assert.Empty(window.View.Editor.Executed);
            Assert.False(window.Source.IsCompletorActive);
            // Tab with no completion list showing goes on to the editor, which indents.
            Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.TAB));
            // Executed records each command as "group:id", so only TAB went on to the editor.
            Assert.Equal(new[] { VSConstants.VSStd2K + ":" + (uint)VSConstants.VSStd2KCmdID.TAB }, window.View.Editor.Executed);
        }
    });

    // The handlers the contained language puts on an HTML view of a PHP source (PhpContainedLanguage2.GetTextViewFilter):
    // a second view of the document, wrapped for that source, whose frame has a view helper to chain.
    static FakeTextView ContainedView(DocumentWindow window, EditorCommandTarget frameHelper)
    {
        var view = new FakeTextView(window.Buffer) { Frame = new FakeWindowFrame { ViewHelper = frameHelper } };
        // The new handlers are not stored; the tests reach them only through the view's Exec and
        // the frame's ViewHelper.
        new TextViewWrapper(view, view.Editor, (PhpSource)window.Source);
        new SourceSelectionHandler(view);
        new OutliningCommandHandler(view, view.Frame);
        new TextChangeCommandHandler(view);
        return view;
    }

    [Fact]
    public void Outlining_commands_stop_outlining_and_collapse_to_definitions_and_pass_on_to_the_frame() => TestIde.Run(_ =>
    {
        using (var window = Open("outlining-commands.php", "<?php\nclass A {\n    function m() {\n        return 1;\n    }\n}\n/*\n x */\n"))
        {
            var next = new EditorCommandTarget();
            var frame = (IOleCommandTarget)ContainedView(window, next).Frame.ViewHelper;
            var group = VSConstants.VSStd2K;
            // Queries all three outlining commands in one call and returns their flags in the
            // order asked.
            OLECMDF[] Status()
            {
                var commands = new[] { VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING, VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL, VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF }
                    .Select(c => new OLECMD { cmdID = (uint)c }).ToArray();
                Assert.Equal(VSConstants.S_OK, frame.QueryStatus(ref group, 3, commands, IntPtr.Zero));
                return commands.Select(c => (OLECMDF)c.cmdf).ToArray();
            }
            // This local Exec hides the static EditorTests.Exec within the test and sends commands
            // to the frame's helper, not to the view.
            int Exec(VSConstants.VSStd2KCmdID command) => frame.Exec(ref group, (uint)command, 0, IntPtr.Zero, IntPtr.Zero);
            const OLECMDF on = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED, off = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_LATCHED;

            // Outlining starts on, so start-automatic-hiding is refused and the other two commands
            // are enabled. Stopping empties the regions and swaps the first two states.
            Assert.Equal(new[] { off, on, on }, Status());
            Assert.Equal(VSConstants.S_OK, Exec(VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL));
            Assert.Empty(window.Regions);
            Assert.Equal(new[] { on, off, on }, Status());

            // Collapse to definitions parses again with methods and comments collapsed, the class open.
            Assert.Equal(VSConstants.S_OK, Exec(VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF));
            Assert.True(window.WaitForParse());
            Assert.Equal(new[] { "1:7-5:1 1", "2:16-4:5 0", "6:0-7:5 0" }, window.Regions.Select(r => Show(r.tsHiddenText) + " " + r.dwState));
            // After collapsing, start-automatic-hiding is refused again, as it was at the start.
            Assert.Equal(new[] { off, on, on }, Status());

            // Each command goes on to the frame's previous helper, and so do others.
            Assert.Equal(VSConstants.S_OK, Exec(VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT));
            // next.Executed holds all three commands this frame ran, in order, including the two
            // the handlers acted on.
            Assert.Equal(new[] { VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL, VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF, VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT }
                .Select(id => group + ":" + (uint)id), next.Executed);
        }
    });

    [Fact]
    public void Format_and_paste_handlers_pass_the_command_on_and_format_nothing_without_a_licence() => TestIde.Run(_ =>
    {
        const string text = "<?php\nif($a){\nf( 1 );}\n";
        using (var window = Open("format-commands.php", text))
        {
            var view = ContainedView(window, new EditorCommandTarget());
            // FORMATDOCUMENT and Paste both go on to the editor beneath the handlers, in that
            // order, each recorded as "group:id".
            Assert.Equal(VSConstants.S_OK, view.Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.FORMATDOCUMENT));
            Assert.Equal(VSConstants.S_OK, view.Exec(VSConstants.GUID_VSStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.Paste));
            Assert.Equal(new[] { VSConstants.VSStd2K + ":" + (uint)VSConstants.VSStd2KCmdID.FORMATDOCUMENT, VSConstants.GUID_VSStandardCommandSet97 + ":" + (uint)VSConstants.VSStd97CmdID.Paste },
                view.Editor.Executed);
            // The badly spaced text must come through unchanged, and no compound edit may be left
            // open on the buffer.
            Assert.Equal(text, window.Buffer.Text);
            Assert.Equal(0, window.Buffer.CompoundActionDepth);
        }
    });
}
