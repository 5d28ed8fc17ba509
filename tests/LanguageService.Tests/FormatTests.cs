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
    internal static void Open(string text, int indentSize, bool insertTabs, Action<DocumentWindow, PhpSource> body)
    {
        var prefs = PhpLanguage.GetInstance().Preferences;
        var old = (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs);
        (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs) = (indentSize, 4, insertTabs);
        try
        {
            using (var window = Ide.OpenDocument(typeof(PhpLanguage), Path.Combine(Path.GetTempPath(), "format.php"), text))
                body(window, (PhpSource)window.Source);
        }
        finally { (prefs.IndentSize, prefs.TabSize, prefs.InsertTabs) = old; }
    }

    /// Applies the edits the action adds, as the view filter's edit arrays do.
    static void Edit(DocumentWindow window, Action<EditArray> action)
    {
        using (var edits = new EditArray(window.Source, window.View, true, "format"))
        {
            action(edits);
            edits.ApplyEdits();
        }
    }

    /// What PhpViewFilter.ReformatDocument does once formatting is allowed: the spacing pass over the
    /// document, then (MPF's ReformatDocument) the indenting pass, PhpSource.ReformatSpan.
    internal static string FormatDocument(string text, int indentSize = 4, bool insertTabs = false)
    {
        string result = null;
        Open(text, indentSize, insertTabs, (window, source) =>
        {
            Edit(window, edits => source.ReformatSpanText(edits, source.GetDocumentSpan()));
            Edit(window, edits => source.ReformatSpan(edits, source.GetDocumentSpan()));
            result = window.Buffer.Text;
        });
        return result;
    }

    static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

    [Fact]
    public void Format_document_indents_by_the_indent_size_and_spaces_operators_and_braces() => TestIde.Run(_ =>
    {
        string text = Lines("<?php", "class Shop {", "      private $items=array();", "  function total($tax){", "$sum=0;",
            "        foreach($this->items as $item){", "    if($item->price>0){", "  $sum+=$item->price*$tax;", "          }else{",
            "$sum-=1;", "}", "}", "            return $sum;", "}", "}");
        Func<string, string> expected = unit => Lines("<?php", "class Shop {", "#private $items = array();", "#function total($tax) {",
            "##$sum = 0;", "##foreach ($this->items as $item) {", "###if ($item->price > 0) {", "####$sum += $item->price * $tax;",
            "###} else {", "####$sum -= 1;", "###}", "##}", "##return $sum;", "#}", "}").Replace("#", unit);

        Assert.Equal(expected("    "), FormatDocument(text));
        Assert.Equal(expected("  "), FormatDocument(text, indentSize: 2));
    });

    static readonly MethodInfo SmartIndent = typeof(PhpViewFilter).GetMethod("FindLastLineIndent", BindingFlags.NonPublic | BindingFlags.Static);

    /// The indent HandleSmartIndent gives a new line once smart indent is allowed (its width, and the text that follows it).
    internal static (int, string) NewLineIndent(DocumentWindow window, int line)
    {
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

    [Fact]
    public void Snippet_functions_give_the_enclosing_class_and_a_counter_that_counts_up() => TestIde.Run(_ =>
    {
        Open(Lines("<?php", "namespace App;", "class Cart {", "    function f() {", "        ", "    }", "}", "function g() {", "    ", "}"), 4, false, (window, source) =>
        {
            // Tab after a shortcut: the provider takes the view (the host has no snippets to find).
            var provider = source.GetExpansionProvider();
            provider.FindExpansionByShortcut(window.View, "cls", new TextSpan(), false, out string title, out string path);
            // The snippet engine asks the client for each function a snippet field names.
            IVsExpansionFunction Function(int name, string args) => provider.GetExpansionFunction(
                (XmlElement)new XmlDocument { InnerXml = "<Function>" + StringTable.GetString(name) + "(" + args + ")</Function>" }.DocumentElement, "field");

            string Value(bool current, IVsExpansionFunction function)
            {
                string value; int has;
                Assert.Equal(VSConstants.S_OK, current ? function.GetCurrentValue(out value, out has) : function.GetDefaultValue(out value, out has));
                return value;
            }

            window.View.SetSelection(4, 8, 4, 8);
            Assert.Equal("Cart", Value(false, Function(1632550575, "")));
            window.View.SetSelection(8, 4, 8, 4);
            Assert.Null(Value(false, Function(1632550575, "")));

            // each function made counts one up from the one before; asked again, it keeps its number
            var counters = new[] { "item", "i", "item" }.Select(arg => Function(1632550560, arg)).ToArray();
            int first = int.Parse(Value(true, counters[0]).Substring(4));
            Assert.Equal(new[] { "item" + first, "i" + (first + 1), "item" + (first + 2), "item" + first }, counters.Concat(counters.Take(1)).Select(f => Value(true, f)));
            Assert.Null(Function(1632550574, ""));
        });
    });
}
