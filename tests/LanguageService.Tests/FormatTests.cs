/*
 * Tests the PHP language service's format document and selection, smart indent and snippet
 * functions by calling the source, the view filter and the expansion provider directly inside a
 * TestIde run. Open sets the language's tab preferences around one document window and always puts
 * them back. Edit gathers a pass's changes in an EditArray and applies them. FormatDocument chains
 * the spacing pass and the indenting pass over the whole document and returns the buffer text.
 * Private members, such as FindLastLineIndent, are reached through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.PhalangerLanguageService;
using Xunit;

// Format document/selection, smart indent and snippets, called as their gated entry points call them once
// the licence check has passed.
public class FormatTests
{
    /// Opens the text with the language's tab settings (Tools > Options > Text Editor > PHP > Tabs) set, runs
    /// the body, and sets them back.
    static void Open(string text, int indentSize, bool insertTabs, Action<DocumentWindow, PhpSource> body)
    {
        // The preferences belong to the language singleton, so they are shared by every test that
        // opens a PHP document.
        var prefs = PhpLanguage.GetInstance().Preferences;
        // The old values are saved as one tuple so that the finally block can restore all three at
        // once; TabSize is always set to 4 for the test.
        var old = (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs);
        (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs) = (indentSize, 4, insertTabs);
        // The finally block restores the preferences even when an assertion in the body throws, so
        // one failing test cannot change the tab settings of later tests.
        try
        {
            using (var window = EditorTests.Open("format.php", text))
                body(window, (PhpSource)window.Source);
        }
        finally { (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs) = old; }
    }

    /// Applies the edits the action adds, as the view filter's edit arrays do.
    static void Edit(DocumentWindow window, Action<EditArray> action)
    {
        // Each pass gets its own EditArray over the window's source and view.
        using (var edits = new EditArray(window.Source, window.View, true, "format"))
        {
            action(edits);
            // The changes reach the buffer only here, before the array is disposed.
            edits.ApplyEdits();
        }
    }

    /// What PhpViewFilter.ReformatDocument does once formatting is allowed: the spacing pass over the
    /// document, then (MPF's ReformatDocument) the indenting pass, PhpSource.ReformatSpan.
    internal static string FormatDocument(string text, int indentSize = 4, bool insertTabs = false)
    {
        // The text is copied out inside the body because the window is disposed once Open returns.
        string result = null;
        Open(text, indentSize, insertTabs, (window, source) =>
        {
            // The spacing pass goes first and is applied on its own, so the indenting pass below
            // reads the buffer with the spacing changes already made.
            Edit(window, edits => source.ReformatSpanText(edits, source.GetDocumentSpan()));
            Edit(window, edits => source.ReformatSpan(edits, source.GetDocumentSpan()));
            result = window.Buffer.Text;
        });
        return result;
    }

    /// <summary>
    /// Joins the lines with "\n" and adds a final newline, so expected texts end the same way as
    /// the buffers they are compared with.
    /// </summary>
    static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

    [Fact]
    public void Format_document_indents_by_the_indent_size_and_spaces_operators_and_braces() => TestIde.Run(_ =>
    {
        string text = Lines("<?php", "class Shop {", "      private $items=array();", "  function total($tax){", "$sum=0;",
            "        foreach($this->items as $item){", "    if($item->price>0){", "  $sum+=$item->price*$tax;", "          }else{",
            "$sum-=1;", "}", "}", "            return $sum;", "}", "}");
        // Each "#" stands for one indent unit; with unit "  ", for example, "##$sum = 0;" becomes
        // four spaces and then "$sum = 0;".
        Func<string, string> expected = unit => Lines("<?php", "class Shop {", "#private $items = array();", "#function total($tax) {",
            "##$sum = 0;", "##foreach ($this->items as $item) {", "###if ($item->price > 0) {", "####$sum += $item->price * $tax;",
            "###} else {", "####$sum -= 1;", "###}", "##}", "##return $sum;", "#}", "}").Replace("#", unit);

        Assert.Equal(expected("    "), FormatDocument(text));
        // The same input with an indent size of 2 must give the same shape at half the width.
        Assert.Equal(expected("  "), FormatDocument(text, indentSize: 2));
    });

    /// <summary>
    /// Looked up by name as a non-public static method; if it is renamed this field is null and the
    /// tests using it fail at Invoke.
    /// </summary>
    static readonly MethodInfo SmartIndent = typeof(PhpViewFilter).GetMethod("FindLastLineIndent", BindingFlags.NonPublic | BindingFlags.Static);

    /// The indent HandleSmartIndent gives a new line once smart indent is allowed (its width, and the text that follows it).
    static (int, string) NewLineIndent(DocumentWindow window, int line)
    {
        // The fourth argument is the method's out parameter; Invoke writes its value back into
        // args[3], which is read on the next line.
        var args = new object[] { window.Buffer, PhpLanguage.GetInstance(), line, null };
        return ((int)SmartIndent.Invoke(null, args), (string)args[3]);
    }

    [Fact]
    public void Smart_indent_goes_one_level_in_after_an_open_brace_and_back_out_after_a_close_brace() => TestIde.Run(_ =>
    {
        Open(Lines("<?php", "class A {", "    function f() {", "        if ($a) {", "", "            echo 1;", "              }", ""), 4, false, (window, source) =>
        {
            Assert.Equal((12, null), NewLineIndent(window, 4));
            // a close brace written too far in: the new line lines up with the if the brace closes
            Assert.Equal((8, null), NewLineIndent(window, 7));
        });
    });

    /// The document's snippet provider once a shortcut has been looked up in the view (Tab after it): it
    /// then knows the view (the host has no snippets to find).
    static ExpansionProvider Snippets(DocumentWindow window, PhpSource source)
    {
        // The provider is fetched from the source, then used to look up a shortcut so that it
        // learns the view.
        var provider = source.GetExpansionProvider();
        // The shortcut "x", the title and the path do not matter here; only the view passed in is
        // kept by the provider.
        provider.FindExpansionByShortcut(window.View, "x", new TextSpan(), false, out string title, out string path);
        return provider;
    }

    [Fact]
    public void Snippet_functions_give_the_enclosing_class_and_a_counter_that_counts_up() => TestIde.Run(_ =>
    {
        Open(Lines("<?php", "namespace App;", "class Cart {", "    function f() {", "        ", "    }", "}", "function g() {", "    ", "}"), 4, false, (window, source) =>
        {
            var provider = Snippets(window, source);
            // The snippet engine asks the client for each function a snippet field names (their names are hidden strings).
            string className = StringTable.GetString(1632550575), counter = StringTable.GetString(1632550560);
            // Wraps the call text in a Function element, as a snippet declares it, and asks the
            // provider for the function of a field named "field".
            IVsExpansionFunction Function(string call, ExpansionProvider of = null) => (of ?? provider).GetExpansionFunction(
                (XmlElement)new XmlDocument { InnerXml = "<Function>" + call + "</Function>" }.DocumentElement, "field");

            string Value(bool current, IVsExpansionFunction function)
            {
                string value; int has;
                // The current or the default value is read by the flag; the second out value is
                // ignored.
                Assert.Equal(VSConstants.S_OK, current ? function.GetCurrentValue(out value, out has) : function.GetDefaultValue(out value, out has));
                return value;
            }

            // The caret is inside f of class Cart, so the class-name function gives "Cart".
            window.View.SetSelection(4, 8, 4, 8);
            Assert.Equal("Cart", Value(false, Function(className + "()")));
            // The caret is inside g, outside every class, so the same function gives null.
            window.View.SetSelection(8, 4, 8, 4);
            Assert.Null(Value(false, Function(className + "()")));
            // asked for its list before the document's first parse, the field offers no class
            using (var unparsed = new DocumentWindow(typeof(PhpLanguage).GUID, Path.Combine(Path.GetTempPath(), "unparsed.php"), "<?php class Cart { }"))
            {
                // The window is built directly, so the document has not been parsed yet when the
                // list is asked for.
                Assert.Equal(VSConstants.S_OK, Function(className + "()", Snippets(unparsed, (PhpSource)unparsed.Source)).GetListCount(out int count));
                Assert.Equal(0, count);
            }

            // each function made counts one up from the one before; asked again, it keeps its number
            var counters = new[] { "item", "i", "item" }.Select(arg => Function(counter + "(" + arg + ")")).ToArray();
            // Substring(4) drops the "item" prefix and leaves the counter's number; the test does
            // not assume where the counter starts.
            int first = int.Parse(Value(true, counters[0]).Substring(4));
            // With a first value of "item7", for example, the three functions give "item7", "i8"
            // and "item9", and asking the first again still gives "item7".
            Assert.Equal(new[] { "item" + first, "i" + (first + 1), "item" + (first + 2), "item" + first }, counters.Concat(counters.Take(1)).Select(f => Value(true, f)));
            // A function name the provider does not know gives no function.
            Assert.Null(Function("Other()"));
        });
    });

    [Fact]
    public void Without_a_licence_format_smart_indent_and_snippet_commands_refuse() => TestIde.Run(_ =>
    {
        // The text has loose spacing and a wrong indent, so any formatting would change it.
        Open(Lines("<?php", "if($a){", "  f( 1 );}", "    if ($b) {", ""), 4, false, (window, source) =>
        {
            // The text is kept so that it can be compared after both format commands.
            string text = window.Buffer.Text;
            window.View.SetSelection(1, 0, 2, 0);
            foreach (var command in new[] { VSConstants.VSStd2KCmdID.FORMATDOCUMENT, VSConstants.VSStd2KCmdID.FORMATSELECTION })
                window.View.Exec(VSConstants.VSStd2K, (uint)command);
            // Neither format command has changed the buffer.
            Assert.Equal(text, window.Buffer.Text);

            // Enter: the new line takes the indent of the line above, not one level more
            window.View.SetCaretPos(4, 0);
            Assert.True(window.View.Filters.OfType<PhpViewFilter>().Single().HandleSmartIndent());
            // The ungated indent copies the 4 columns of the line above instead of going in to 8.
            Assert.Equal("    ", source.GetLine(4));

            // Insert Snippet is taken, and no snippet browser is asked for
            int requests = MiniShell.Services.Requests.Count;
            // The request count was taken before the command, so the check below looks only at the
            // requests this command makes.
            Assert.Equal(VSConstants.S_OK, window.View.Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET));
            Assert.DoesNotContain(MiniShell.Services.Requests.Skip(requests), request => request.Contains(typeof(SVsTextManager).GUID.ToString()));
            Assert.Empty(window.View.Editor.Executed);
        });
    });

    // ---- the rules these rest on ----

    [Fact]
    public void Strings_heredocs_comments_and_html_keep_their_text_and_php_sections_indent_from_their_tag() => TestIde.Run(_ =>
    {
        // The string, the heredoc body, the comments and the HTML keep their inner spacing, and
        // the code after the second "<?php" tag is indented from that tag's column 2.
        Assert.Equal(Lines("<?php", "function f() {", "    $s = 'a  =  b", "      c';", "    $h = <<<EOT", "   x  =  y", "EOT;",
            "    // a  =  b", "    echo \"x=$a  ,  y\";", "    /**", "     * doc  =  x", "     */", "    $t = 1;", "?>", "    <p>  html  </p>",
            "  <?php", "  if ($a) {", "      echo 1;", "  }", "?>", "}"),
            FormatDocument(Lines("<?php", "function f() {", "$s = 'a  =  b", "      c';", "  $h = <<<EOT", "   x  =  y", "EOT;",
            "      // a  =  b", "  echo \"x=$a  ,  y\";", " /**", "* doc  =  x", "  */", "    $t = 1;", "?>", "    <p>  html  </p>",
            "  <?php", "     if ($a) {", "  echo 1;", "  }", "?>", "}")));
    });

    [Fact]
    public void Spacing_goes_around_binary_operators_but_not_after_unary_ones_references_or_inside_brackets() => TestIde.Run(_ =>
    {
        // For example "=- 1" becomes "= -1", "( & $a" becomes "(&$a", and "->", "::" and the
        // brackets lose their inner spaces.
        Assert.Equal(Lines("<?php", "function f(&$a, $b = -1) {", "    $x = $a ? $b : -$c;", "    $o->m(1, 2) . A::B[0];",
            "    $y = !$x && $z || $i++ > --$j;", "    $r = &$a;", "    $f = function ($q) use (&$a) { return $q & $a; };", "}"),
            FormatDocument(Lines("<?php", "function f( & $a,$b=- 1){", "$x=$a?$b:-$c ;", "$o -> m( 1 ,2 ).A :: B[ 0 ];",
            "$y=! $x&&$z||$i ++>-- $j;", "$r=& $a;", "$f=function($q)use(&$a){return $q&$a;};", "}")));
    });

    [Fact]
    public void Format_selection_changes_only_the_selected_lines() => TestIde.Run(_ =>
    {
        Open(Lines("<?php", "function f() {", "$a = 1;", "if ($a) {", "echo $a;", "}", "return $a;", "}"), 4, false, (window, source) =>
        {
            // what MPF's ReformatSelection does after PhpViewFilter.ReformatSelection's check
            Edit(window, edits => source.ReformatSpan(edits, new TextSpan { iStartLine = 3, iEndLine = 4, iEndIndex = 8 }));
            Assert.Equal(Lines("<?php", "function f() {", "$a = 1;", "    if ($a) {", "        echo $a;", "}", "return $a;", "}"), window.Buffer.Text);
        });
    });

    /// <summary>
    /// Each level counts units of 4 columns past the method body's 8, and a fraction marks a
    /// continuation line.
    /// </summary>
    [Theory]
    [InlineData("switch ($x) {|case 1:|case 2:|echo 1;|break;|default:|echo 2;|}", "0|1|1|2|2|1|2|0")]
    [InlineData("switch ($x):|case 1:|echo 1;|endswitch;", "0|1|2|0")]
    [InlineData("if ($x):|echo 1;|elseif ($y):|echo 2;|else:|echo 3;|endif;", "0|1|0|1|0|1|0")]
    [InlineData("foreach ($a as $b):|for ($i = 0; $i < 2; $i++):|echo $i;|endfor;|endforeach;|while ($x):|$x--;|endwhile;", "0|1|2|1|0|0|1|0")]
    [InlineData("if ($x)|echo 1;|else|echo 2;|do {|$x--;|}|while ($x);", "0|1|0|1|0|1|0|0")]
    [InlineData("$a = array(1,|        2,|  3);|f($a,|  $b);", "0|2|0.5|0|0.5")]
    public void Case_labels_alternative_syntax_and_bodies_without_braces_are_indented_like_blocks(string body, string levels) => TestIde.Run(_ =>
    {
        // in a method, so that every line moves; a continuation line keeps its place relative to the line it continues
        var lines = body.Split('|');
        // Level "2" gives 2 × 4 + 8 = 16 spaces and "0.5" gives 10; InvariantCulture makes "0.5"
        // parse the same in any locale.
        string Indent(string level) => new string(' ', (int)(double.Parse(level, System.Globalization.CultureInfo.InvariantCulture) * 4) + 8);
        // The input's body lines keep their own indent and the method's lines start at column 0,
        // so every line of the body has to move.
        Assert.Equal(Lines(new[] { "<?php", "class A {", "    function f() {" }.Concat(levels.Split('|').Select((level, i) => Indent(level) + lines[i].Trim())).Concat(new[] { "    }", "}" }).ToArray()),
            FormatDocument(Lines(new[] { "<?php", "class A {", "function f() {" }.Concat(lines).Concat(new[] { "}", "}" }).ToArray())));
    });

    [Fact]
    public void A_syntax_error_leaves_the_rest_of_the_file_indented_from_the_recovered_tree() => TestIde.Run(_ =>
    {
        // The statements after the broken assignment still get the indent of their blocks.
        Assert.Equal(Lines("<?php", "class A {", "    function f() {", "        $x =;", "        if ($a) {", "            echo 1;", "        }", "    }", "}"),
            FormatDocument(Lines("<?php", "class A {", "        function f() {", "  $x = ;", "          if ($a) {", "echo 1;", "}", "}", "}")));
    });

    [Fact]
    public void Indents_are_tabs_and_spaces_by_the_tab_options_and_lines_at_the_right_width_are_left() => TestIde.Run(_ =>
    {
        string text = Lines("<?php", "function f() {", "if ($a) {", "if ($b) {", "\t  echo 1;", "}", "}", "\t$c = 1;", "}");
        // With tabs and an indent of 4, each level is one tab.
        Assert.Equal(Lines("<?php", "function f() {", "\tif ($a) {", "\t\tif ($b) {", "\t\t\techo 1;", "\t\t}", "\t}", "\t$c = 1;", "}"), FormatDocument(text, 4, true));
        // With tabs and an indent of 2, level 1 is 2 spaces, level 2 is 4 columns, one tab, and
        // level 3 is a tab and 2 spaces; lines already at those widths are left as they are.
        Assert.Equal(Lines("<?php", "function f() {", "  if ($a) {", "\tif ($b) {", "\t  echo 1;", "\t}", "  }", "  $c = 1;", "}"), FormatDocument(text, 2, true));
        // With spaces, each level is 4 spaces, but "\t$c = 1;" is already 4 columns wide and
        // stays.
        Assert.Equal(Lines("<?php", "function f() {", "    if ($a) {", "        if ($b) {", "            echo 1;", "        }", "    }", "\t$c = 1;", "}"), FormatDocument(text, 4, false));
    });

    /// <summary>
    /// Each case gives the lines after "function f() {" and the indent of the new line that follows
    /// them.
    /// </summary>
    [Theory]
    [InlineData("    $a = 1;", 4)]
    [InlineData("    if ($a)", 8)]
    [InlineData("    if ($a)|        echo 1;", 4)]
    [InlineData("    $b = $a +", 8)]
    [InlineData("    g($a,", 8)]
    [InlineData("    $x = f(|        1);", 4)]
    [InlineData("    return array(|        1,|    );", 4)]
    [InlineData("    foreach ($a as $b):", 8)]
    [InlineData("    switch ($a) {|        case 1:", 12)]
    [InlineData("    if ($a) {|        echo 1;|    } else {", 8)]
    public void Smart_indent_follows_statements_open_expressions_and_labels(string lines, int indent) => TestIde.Run(_ =>
    {
        Open(Lines(new[] { "<?php", "function f() {" }.Concat(lines.Split('|')).Concat(new[] { "", "}" }).ToArray()), 4, false, (window, source) =>
            Assert.Equal((indent, null), NewLineIndent(window, lines.Split('|').Length + 2)));
    });

    /// <summary>
    /// The expected value is the column of the case label the last given line belongs to, or -1
    /// when it belongs to none.
    /// </summary>
    [Theory]
    [InlineData("switch ($a) {|    case 1:|        echo 1;", 4)]
    [InlineData("switch ($a) {", -1)]
    [InlineData("switch ($a) {|    case 1:|        switch ($b) {", -1)]
    [InlineData("switch ($a):|    default:|        if ($x) {|            echo 1;|        }", 4)]
    [InlineData("switch ($a) {|    case 1:|        switch ($b) {|            case 2:|                echo 2;|        }", 4)]
    public void A_case_label_typed_lines_up_with_the_case_labels_of_its_switch(string lines, int column) => TestIde.Run(_ =>
    {
        // what PhpSource.FormatOnColon asks once smart indent is allowed: the column of the case label the line before belongs to, -1 for none
        Open(Lines(new[] { "<?php" }.Concat(lines.Split('|')).Concat(new[] { "case 3:" }).ToArray()), 4, false, (window, source) =>
            Assert.Equal(column, PhpViewFilter.GetIndentLevel(PhpLanguage.GetInstance(), window.Buffer, lines.Split('|').Length)));
    });

    [Fact]
    public void Inserted_snippet_lines_are_indented_from_the_insertion_column_and_formatted() => TestIde.Run(_ =>
    {
        Open(Lines("<?php", "class A {", "    function f() {", "        if ($x) {", "$y = 1;", "}", "    }", "}"), 4, false, (window, source) =>
        {
            // the snippet engine has inserted "if ($x) {...}" at column 8 and asks the client to format it
            Assert.Equal(VSConstants.S_OK, ((IVsExpansionClient)Snippets(window, source)).FormatSpan(window.Buffer,
                new[] { new TextSpan { iStartLine = 3, iStartIndex = 8, iEndLine = 5, iEndIndex = 1 } }));
            // The snippet's inner line goes in to 12 columns and its closing brace lines up with
            // the if at 8.
            Assert.Equal(Lines("<?php", "class A {", "    function f() {", "        if ($x) {", "            $y = 1;", "        }", "    }", "}"), window.Buffer.Text);
        });
    });
}
