/*
 * Checks how the package meets the IDE: the services it offers, where breakpoints bind, which
 * variables the debugger is offered, the licence gate, and the registry keys its registration
 * attributes write. All but the registration test run inside TestIde.Run. The registration test
 * needs no IDE: it hands an in-memory Registry to each attribute's Register and Unregister, then
 * reads the key table they leave. Open joins the given lines into a PHP document, and Expressions
 * drains an IVsEnumBSTR into a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using Xunit;

public class PackageTests
{
    [Fact]
    public void Package_offers_its_services_and_gets_idle_time() => TestIde.Run(package =>
    {
        // Other packages get the services through the IDE's global provider.
        var language = PhpLanguage.GetInstance();
        // The package must be the language service's site, and the global provider must return the
        // language's own project registry as the library service.
        Assert.Same(package, language.Site);
        Assert.Same(language.GetProjectRegistry(), Package.GetGlobalService(typeof(SLibraryService)));
        Assert.IsType<DocDataFileResolver>(Package.GetGlobalService(typeof(SDocDataProvider)));

        // Nothing but the idle loop starts the first parse of an opened file: the package's FDoIdle, then PhpLanguage.OnIdle.
        using (var window = new DocumentWindow(typeof(PhpLanguage).GUID, System.IO.Path.GetTempPath() + "idle.php", "<?php echo 1;"))
            Assert.True(window.WaitForParse());
    });

    static DocumentWindow Open(string name, params string[] lines) =>
        EditorTests.Open(name, string.Join("\n", lines) + "\n");

    [Theory]
    [InlineData(1, 0, "1:0-1:7")]     // a statement: its span
    [InlineData(7, 0, "7:4-7:22")]    // in the indentation of a statement: the statement
    [InlineData(5, 0, "5:4-5:6")]     // a compound statement: its condition
    [InlineData(10, 4, "10:4-10:18")]  // in a closure: the statement there, not the assignment around it
    [InlineData(2, 0, null)]          // blank line
    [InlineData(3, 0, null)]          // line comment
    [InlineData(4, 0, null)]          // block comment
    [InlineData(6, 0, null)]          // "{"
    [InlineData(13, 0, null)]         // inline HTML
    public void Breakpoint_binds_to_the_statement_of_its_line_and_is_refused_where_none_runs(int line, int column, string span) => TestIde.Run(_ =>
    {
        Assert.True(LibraryLoader.UseExtendedLibraries());
        using (var window = Open("breakpoints.php", "<?php", "$a = 1;", "", "// note", "/* note */", "if ($a)", "{",
            "    $a = $b + foo($c);", "}", "$f = function ($x) {", "    return $x + 1;", "};", "?>", "<b>text</b>"))
        {
            var result = new TextSpan[1];
            // Any result other than S_OK means no breakpoint may go there, and the row then
            // expects null.
            int hr = PhpLanguage.GetInstance().ValidateBreakpointLocation(window.Buffer, line, column, result);
            Assert.Equal(span, hr == VSConstants.S_OK ? EditorTests.Show(result[0]) : null);
        }
    });

    /// <summary>
    /// Next may fetch fewer names than asked for, so only the fetched ones are kept: asking for 10
    /// with 3 left gives 3.
    /// </summary>
    static List<string> Expressions(IVsEnumBSTR list, uint count)
    {
        var names = new string[count];
        list.Next(count, names, out uint fetched);
        return names.Take((int)fetched).ToList();
    }

    [Fact]
    public void Debugger_gets_the_variables_of_the_lines_around_the_caret_and_a_language_id() => TestIde.Run(_ =>
    {
        using (var window = Open("proximity.php", "<?php", "$x = 1;", "$a = $b + foo($c);", "$a = $a . $d;", "$z = 2;"))
        {
            var language = PhpLanguage.GetInstance();
            Assert.Equal(VSConstants.S_OK, language.GetProximityExpressions(window.Buffer, 2, 0, 0, out var list));
            Assert.Equal(new[] { "$a", "$b", "$c" }, Expressions(list, 10));

            // One line each side, each variable once; enumerated in parts as the debugger may.
            language.GetProximityExpressions(window.Buffer, 2, 5, 1, out list);
            Assert.Equal(VSConstants.S_OK, list.GetCount(out uint count));
            Assert.Equal(5u, count);
            Assert.Equal(new[] { "$x", "$a" }, Expressions(list, 2));
            // The clone starts where the original stands, after two names, and moves on its own
            // from then on.
            Assert.Equal(VSConstants.S_OK, list.Clone(out var clone));
            Assert.Equal(new[] { "$b", "$c", "$d" }, Expressions(clone, 5));
            // The clone has fetched all three remaining names, so skipping past the end yields
            // S_FALSE.
            Assert.Equal(VSConstants.S_FALSE, clone.Skip(1));
            // Skipping two leaves only $d. After it Next yields S_FALSE, and Reset goes back to
            // $x.
            Assert.Equal(VSConstants.S_OK, list.Skip(2));
            Assert.Equal(new[] { "$d" }, Expressions(list, 5));
            Assert.Equal(VSConstants.S_FALSE, list.Next(1, new string[1], out uint none));
            list.Reset();
            Assert.Equal(new[] { "$x" }, Expressions(list, 1));

            Assert.Equal(VSConstants.S_OK, language.GetLanguageID(window.Buffer, 2, 0, out Guid id));
            Assert.NotEqual(Guid.Empty, id);
        }
    });

    [Fact]
    public void Every_licence_gate_refuses_every_feature_when_the_IDE_has_no_licensing_service() => TestIde.Run(_ =>
    {
        // The test IDE offers no licensing service, so CheckFeature must refuse every Features
        // value whether its second argument is true or false. The failure message names the
        // feature.
        Assert.Null(Package.GetGlobalService(typeof(SLicensingService)));
        foreach (Features feature in Enum.GetValues(typeof(Features)))
            Assert.False(PhpLanguage.CheckFeature(feature, true) || PhpLanguage.CheckFeature(feature, false), feature.ToString());
    });

    /// What the IDE's installer (regpkg) hands registration attributes: keys with their values, kept here in a table.
    class Registry : RegistrationAttribute.RegistrationContext
    {
        /// <summary>
        /// Key paths compare case-insensitively. Each path maps to its value names, and the default
        /// value sits under the empty name.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, object>> Keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        class RegistryKey : RegistrationAttribute.Key
        {
            readonly Dictionary<string, object> values;
            readonly Registry registry;
            readonly string path;
            public RegistryKey(Registry registry, string path)
            {
                this.registry = registry;
                this.path = path;
                // Opening a path that is already there reuses its value table, so attributes
                // writing the same key merge their values.
                if (!registry.Keys.TryGetValue(path, out values)) registry.Keys[path] = values = new Dictionary<string, object>();
            }
            public override void Close() { }
            /// <summary>
            /// Subkeys are kept flat, under their full backslash-joined path.
            /// </summary>
            public override RegistrationAttribute.Key CreateSubkey(string name) => new RegistryKey(registry, path + "\\" + name);
            /// <summary>
            /// A null value name lands under the empty name, so Value(key, "") reads a key's
            /// default value.
            /// </summary>
            public override void SetValue(string valueName, object value) => values[valueName ?? ""] = value;
        }

        /// <summary>
        /// Fixed answers the attributes may read while registering; the template and snippet paths
        /// checked below are built from ComponentPath.
        /// </summary>
        public override Type ComponentType => typeof(PhalangerPackage);
        public override string ComponentPath => "/extensions/php";
        public override string CodeBase => "file:///extensions/php/PhpLanguageService.dll";
        public override string InprocServerPath => "mscoree.dll";
        public override RegistrationMethod RegistrationMethod => RegistrationMethod.CodeBase;
        public override string EscapePath(string str) => str;
        public override RegistrationAttribute.Key CreateKey(string name) => new RegistryKey(this, name);
        public override void RemoveKey(string name)
        {
            // Removes the key and everything below it. The trailing backslash keeps a sibling such
            // as "Formatting2" from matching "Formatting", and ToList copies the matches first,
            // because the dictionary cannot change while it is enumerated.
            foreach (var key in Keys.Keys.Where(k => k.Equals(name, StringComparison.OrdinalIgnoreCase) || k.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
                Keys.Remove(key);
        }
        public override TextWriter Log => TextWriter.Null;
        public override string RootFolder => throw new NotImplementedException();
        public override void RemoveValue(string keyname, string valuename) => throw new NotImplementedException();
        public override void RemoveKeyIfEmpty(string name) => throw new NotImplementedException();
    }

    [Fact]
    public void Registration_attributes_write_the_keys_the_IDE_reads_and_remove_them_again()
    {
        var registry = new Registry();
        // Inherited attributes are included. The three from the package's own assembly, plus any
        // language editor option page and language service attributes, are the ones registered.
        var attributes = typeof(PhalangerPackage).GetCustomAttributes(typeof(RegistrationAttribute), true).Cast<RegistrationAttribute>().ToList();
        var own = attributes.Where(a => a.GetType().Assembly == typeof(PhalangerPackage).Assembly).ToList();
        Assert.Equal(3, own.Count);
        foreach (var attribute in attributes.Where(a => own.Contains(a) || a is ProvideLanguageEditorOptionPageAttribute || a is ProvideLanguageServiceAttribute))
            attribute.Register(registry);

        // Null when the key or the value is missing, so the comparisons below fail rather than
        // throw.
        string Value(string key, string name) => registry.Keys.TryGetValue(key, out var values) && values.TryGetValue(name, out var v) ? v.ToString() : null;
        string package = typeof(PhalangerPackage).GUID.ToString("B"), folder = registry.ComponentPath;
        string services = @"Languages\Language Services\";
        // The language's key name is found as the language service key whose default value is
        // PhpLanguage's GUID in braces, with the common prefix cut off.
        string language = registry.Keys.Single(k => k.Key.StartsWith(services) && Value(k.Key, "") == typeof(PhpLanguage).GUID.ToString("B")).Key.Substring(services.Length);

        // The Formatting node of Tools > Options > Text Editor > (language): the parent of its pages, named and owned by the package.
        string formatting = services + language + @"\EditorToolsOptions\Formatting";
        Assert.Contains(formatting + @"\General", registry.Keys.Keys);
        Assert.Equal(("#203", package), (Value(formatting, ""), Value(formatting, "Package")));
        Assert.DoesNotContain(registry.Keys.Keys, k => k.StartsWith(@"Menus\"));

        string provider = @"Languages\IntellisenseProviders\" + language + "CodeProvider";
        // The provider key carries the provider's GUID, the package, the language, the .php
        // extension and a short name list made of "php" plus the lower-cased language name.
        Assert.Equal(new[] { typeof(PhpIntellisenseProvider).GUID.ToString("B"), package, language, ".php", "php;" + language.ToLowerInvariant() },
            new[] { "", "Package", "Language", "DefaultExtension", "ShortLanguageName" }.Select(n => Value(provider, n)));
        string templates = @"Projects\{E24C65DC-7377-472B-9ABA-BC803B73C61A}\AddItemTemplates\TemplateDirs\" + package + @"\/1";
        Assert.Equal((language, Path.Combine(folder, @"Templates\Web\" + language)), (Value(templates, ""), Value(templates, "TemplatesDir")));

        string snippets = @"Languages\CodeExpansions\PHP";
        Assert.Equal(new[] { typeof(PhpLanguage).GUID.ToString("B"), "131", Path.Combine(folder, @"CodeSnippets\SnippetsIndex.xml"), "PHP", package, "0" },
            new[] { "", "DisplayName", "IndexPath", "LangStringId", "Package", "ShowRoots" }.Select(n => Value(snippets, n)));
        Assert.Equal(Path.Combine(folder, @"CodeSnippets\Snippets\"), Value(snippets + @"\Paths", "PHP"));
        Assert.Equal(Path.Combine(folder, @"CodeSnippets\Snippets\"), Value(snippets + @"\ForceCreateDirs", "PHP"));

        // Only the three own attributes are unregistered, so their keys must be gone while the
        // IntelliSense options key written during registration stays.
        foreach (var attribute in own)
            attribute.Unregister(registry);
        foreach (var key in new[] { formatting, provider, templates, snippets, snippets + @"\Paths" })
            Assert.DoesNotContain(key, registry.Keys.Keys);
        Assert.Contains(services + language + @"\EditorToolsOptions\IntelliSense", registry.Keys.Keys);
    }
}
