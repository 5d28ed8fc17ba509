using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;
using Xunit;

// Completion, quick info, parameter info and go to definition on Samples/analysis.php: the editor's parse
// (PhpLanguage.ParseSource for the reason it asks) returns the authoring scope; no licensing service is
// offered, so the tests call what the scope's entry points call once the licence check has passed.
public class AnalysisTests
{
    static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples", "analysis.php");
    static readonly string[] Lines = File.ReadAllLines(Sample);
    const BaseSymbol.SymbolTypes Tip = BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.AccessStatic;
    static readonly MethodInfo getSymbols = typeof(PhpAuthoringScope).GetMethod("GetSymbols", BindingFlags.NonPublic | BindingFlags.Instance, null,
        new[] { typeof(int), typeof(int), typeof(SymbolInfo), typeof(bool) }, null);

    /// The position just after the first occurrence of the text in the sample.
    static (int Line, int Col) After(string text)
    {
        int line = Array.FindIndex(Lines, l => l.Contains(text));
        return (line, Lines[line].IndexOf(text) + text.Length);
    }

    static void Open(Action<DocumentWindow> body) => TestIde.Run(_ => { using (var w = Ide.OpenDocument(typeof(PhpLanguage), Sample)) body(w); });

    static PhpAuthoringScope Parse(DocumentWindow w, ParseReason reason, (int Line, int Col) at, AuthoringSink sink = null) =>
        (PhpAuthoringScope)PhpLanguage.GetInstance().ParseSource(new ParseRequest(at.Line, at.Col, new TokenInfo(), w.Source.GetText(), w.Path, reason, w.View,
            sink ?? new AuthoringSink(reason, at.Line, at.Col, 100), true));

    /// The symbols the scope's entry points look up at the position once the licence check has passed.
    internal static List<BaseSymbol> Symbols(PhpAuthoringScope scope, (int Line, int Col) at, SymbolInfo match = null, bool members = false) =>
        ((IEnumerable<BaseSymbol>)getSymbols.Invoke(scope, new object[] { at.Line, at.Col, match, members })).ToList();

    /// Names completion lists after the text: the editor's parse, then what GetDeclarations looks up.
    static string[] Completion(DocumentWindow w, string text, ParseReason reason = ParseReason.MemberSelect)
    {
        var at = After(text);
        return Symbols(Parse(w, reason, at), at, null, true).Select(s => s.GetName()).ToArray();
    }

    static void Lists(string[] listed, string names, string notNames = "")
    {
        foreach (var name in names.Split(' ')) Assert.Contains(name, listed);
        foreach (var name in notNames.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Assert.DoesNotContain(name, listed);
    }

    [Fact]
    public void Completion_lists_members_after_an_arrow_statics_after_a_class_name_and_matches_of_a_partial_name() => Open(w =>
    {
        Lists(Completion(w, "$kid->"), "toy parentOf play run pub count create hello", "LIMIT");
        Lists(Completion(w, "Base::"), "count LIMIT create", "pub run");
        Lists(Completion(w, "$x = re", ParseReason.CompleteWord), "App\\render result return require", "toy");
        // a built-in variable is offered as it is written
        var at = After("$_SE");
        var offered = new PhpCompletionDeclarations(PhpLanguage.GetInstance(), Symbols(Parse(w, ParseReason.CompleteWord, at), at, null, true), "$_SE", new TextSpan(), null);
        Assert.Contains("$_SERVER", Enumerable.Range(0, offered.GetCount()).Select(offered.GetDisplayText));
        // an assigned array element gives its value's members, through an object's field too, and after an element of
        // another class's static array was assigned; a variable given an array and an element of it gets the members of both
        Lists(Completion(w, "cell[1]->"), "toy");
        Lists(Completion(w, "$list[0]->"), "toy");
        Lists(Completion(w, "$either->"), "toy pub");
    });

    [Fact]
    public void Quick_info_over_a_call_shows_the_signature_and_the_doc_comment() => Open(w =>
    {
        var at = After("= render");
        var tip = Symbols(Parse(w, ParseReason.QuickInfo, at), at).Single().GetDescription();
        Assert.Contains("render(Kid $child[,$times = 2])", tip);
        Assert.EndsWith("Renders a value.", tip);
        // a function returning by reference shows "&" before its name, a static method none
        foreach (var (call, signature) in new[] { ("= refs", "&App\\refs()"), ("Base::create", "create()") })
            Assert.StartsWith(signature, Symbols(Parse(w, ParseReason.QuickInfo, After(call)), After(call)).Single().GetDescription());
    });

    [Fact]
    public void Parameter_info_inside_a_call_shows_the_parameters_and_the_current_one() => Open(w =>
    {
        var sink = new MethodTipSink(After("render($kid, "));
        var scope = Parse(w, ParseReason.MethodTip, After("render($kid, "), sink);
        Assert.Equal(("render", 1), (sink.Names, sink.Parameter));

        // the editor asks GetMethods at the start of the call's name, which looks one column further
        var methods = new SymbolMethodList(Symbols(scope, (sink.Name.iStartLine, sink.Name.iStartIndex + 1), new SymbolInfo { StartsWithMatch = true, Type = Tip }));
        Assert.Equal((1, 2), (methods.GetCount(), methods.GetParameterCount(0)));
        methods.GetParameterInfo(0, sink.Parameter, out var name, out var display, out var description);
        Assert.Equal(("times", "[$times = 2]"), (name, display));
        methods.GetParameterInfo(0, 0, out name, out display, out description);
        Assert.Equal(("Kid $child", "the child"), (display, description));
    });

    [Fact]
    public void Go_to_definition_on_a_class_name_puts_the_caret_at_its_declaration_in_the_open_document() => Open(w =>
    {
        // and on a function's or a method's name, at the start of theirs; from another open file too (on its "Kid")
        using (var calf = Ide.OpenDocument(typeof(PhpLanguage), Path.Combine(Path.GetTempPath(), "calf.php"), "<?php\nclass Calf extends \\App\\Kid { }\n"))
            foreach (var (from, at, name, declaration) in new[] { (calf, (1, 26), "App\\Kid", "class Kid"), (w, After("= rend"), "App\\render", "function render"), (w, After("$kid->pare"), "parentOf", "function parentOf") })
            {
                var found = Symbols(Parse(from, ParseReason.Goto, at), at, new SymbolInfo { StartsWithMatch = true, Type = BaseSymbol.SymbolTypes.Any | BaseSymbol.SymbolTypes.AccessStatic });
                Assert.Equal(name, found.Single().GetName());
                DocumentNavigator.OpenDocumentAtLine(PhpLanguage.GetInstance().Site, found[0].GetCacheFilePath(out var span), span.iStartLine, span.iStartIndex);
                var start = After(declaration);
                Assert.Same(w, Ide.Windows.Last());
                Assert.Equal((start.Line, start.Col - declaration.Length), (w.View.CaretLine, w.View.CaretColumn));
            }
    });

    [Fact]
    public void Where_nothing_is_known_the_answers_are_empty() => Open(w =>
    {
        foreach (var at in new[] { After("// nothing"), (After("// nothing").Line + 1, 0), After("$nobody->"), After("missing") })
        {
            var scope = Parse(w, ParseReason.CompleteWord, at);
            Assert.Empty(Symbols(scope, at, null, true));
            Assert.Empty(Symbols(scope, at));
            Assert.Equal(0, new SymbolMethodList(Symbols(scope, at, new SymbolInfo { StartsWithMatch = true, Type = Tip })).GetCount());
        }
    });

    [Fact]
    public void Gated_entry_points_refuse_without_a_licensing_service() => Open(w =>
    {
        var at = After("$kid->");
        var scope = Parse(w, ParseReason.MemberSelect, at);
        Assert.Null(scope.GetDeclarations(w.View, at.Line, at.Col, new TokenInfo(), ParseReason.MemberSelect));
        Assert.Null(scope.GetDataTipText(at.Line, at.Col, out var span));
        Assert.Null(scope.GetMethods(at.Line, at.Col, "render"));
        Assert.Null(scope.Goto(VSConstants.VSStd97CmdID.GotoDefn, w.View, at.Line, at.Col, out span));
        Assert.Equal(default(TextSpan), span);
    });

    [Fact]
    public void Private_members_are_listed_only_inside_their_class_or_from_a_trait() => Open(w =>
    {
        Lists(Completion(w, "own() { $this->"), "priv hidden pub");
        Lists(Completion(w, "play() { $this->"), "secret pub", "priv hidden");
        Lists(Completion(w, "$kid->"), "secret", "priv hidden");
    });

    [Fact]
    public void This_self_and_parent_stand_for_the_class_and_its_base() => Open(w =>
    {
        Lists(Completion(w, "play() { $this->"), "toy play hello run");
        Lists(Completion(w, "self::"), "play LIMIT create");
        Lists(Completion(w, "parent::"), "run own create count LIMIT", "toy play hello");
    });

    [Fact]
    public void Class_names_resolve_in_the_namespace_through_use_aliases_and_fully_qualified() => Open(w =>
    {
        Lists(Completion(w, "$h->"), "tool make", "pub");
        Lists(Completion(w, "$t->"), "tool make", "pub");
        Lists(Completion(w, "new \\Tools\\He", ParseReason.CompleteWord), "Tools\\Helper");
        // a call's result follows the namespace of the call: $got is given App\pick() and Tools\pick()
        Lists(Completion(w, "$got->"), "tool toy");
    });

    [Fact]
    public void Doc_comment_types_give_members_of_parameters_returned_values_variables_and_array_elements_and_class_tags_add_members() => Open(w =>
    {
        Lists(Completion(w, "{ $child->"), "toy pub");
        Lists(Completion(w, "parentOf()->"), "pub run", "toy");
        Lists(Completion(w, "$local->"), "pub run", "toy");
        Lists(Completion(w, "$kid->"), "age grow");
        Lists(Completion(w, "grow(1)->"), "toy");
        Lists(Completion(w, "$one->"), "toy");
    });
}

/// The editor's sink for a method tip parse, keeping the call's name and the parameter the caret is in.
class MethodTipSink : AuthoringSink
{
    public TextSpan Name; public string Names; public int Parameter;
    public MethodTipSink((int Line, int Col) at) : base(ParseReason.MethodTip, at.Line, at.Col, 100) { }
    public override void StartName(TextSpan span, string name) { Name = span; Names += name; base.StartName(span, name); }
    public override void NextParameter(TextSpan span) { Parameter++; base.NextParameter(span); }
}
