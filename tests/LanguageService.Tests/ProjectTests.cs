using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using Xunit;

public class ProjectTests
{
    const string Cart = "<?php\nnamespace Shop;\n\nclass Cart {\n    public $items;\n    /** Adds one item. */\n    function addItem($item) { }\n}\n\nfunction formatPrice($price) { return $price; }\n";
    const string Invoice = "<?php\nclass Invoice extends \\Shop\\Cart {\n    function total() { }\n}\n";

    /// A solution holding one project of a folder on disk. While it is open, .php is mapped to the package's
    /// PHP editor in the user's settings (Tools > Options > Text Editor > File Extension), so the project's
    /// watcher takes .php files for PHP.
    sealed class Project : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "shop" + Guid.NewGuid().ToString("N").Substring(0, 6));
        public readonly FakeHierarchy Hierarchy;
        public readonly PhpLanguage.ProjectWatcher Watcher;
        static readonly string mapping = MiniShell.LocalRegistry.UserRoot + @"\Default Editors\php";

        /// Opens the project with these files on disk and waits until its watcher has parsed its PHP file.
        public Project(string name, string text, params (string name, string text)[] others)
        {
            Directory.CreateDirectory(Folder);
            foreach (var f in others.Append((name, text))) Write(f.name, f.text);
            using (var key = Registry.CurrentUser.CreateSubKey(mapping))
                key.SetValue("Custom", "{" + StringTable.GetString(1632550517) + "}");
            Hierarchy = Ide.OpenSolution(Folder);
            Watcher = Listener.GetProjectWatcher(Hierarchy);
            Assert.True(WaitForFiles(1));
        }

        public static PhpLanguage.SolutionListener Listener => PhpLanguage.GetInstance().parseController.GetSolutionListener();
        public string PathOf(string name) => Path.Combine(Folder, name);
        public void Write(string name, string text) { Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))); File.WriteAllText(PathOf(name), text); }
        public bool WaitForFiles(int count) => Ide.RunUntil(() => Watcher.GetFileCount() == count, 20000);
        public GlobalCodeSymbol Symbols(string name) => Watcher.GetFileSymbol(PathOf(name));

        /// A file joins the project (the project reports the item added); the watcher parses it from disk.
        public void Add(string name, string text)
        {
            Write(name, text);
            int count = Watcher.GetFileCount();
            Hierarchy.AddFile(PathOf(name));
            Assert.True(WaitForFiles(count + 1));
        }

        public void Dispose()
        {
            MiniShell.Solution.Close(Hierarchy);
            Registry.CurrentUser.DeleteSubKeyTree(mapping, false);
            Directory.Delete(Folder, true);
        }
    }

    static List<string> Names(IEnumerable<BaseSymbol> symbols) => symbols.Select(s => s.GetName()).ToList();

    [Fact]
    public void Watcher_parses_the_project_files_and_a_class_of_one_file_is_found_from_the_other() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
        {
            project.Add("invoice.php", Invoice);

            Assert.Equal(new[] { "Shop\\Cart" }, Names(project.Symbols("cart.php").GetClasses()));
            // the lookup that completion and the class-name snippet make from a file's global code
            Assert.Contains("Shop\\Cart", Names(project.Symbols("invoice.php").LookupMembers(new DebugTreeTracer(), BaseSymbol.SymbolTypes.Type)));
            Assert.Contains("Invoice", Names(project.Symbols("cart.php").LookupMembers(new DebugTreeTracer(), BaseSymbol.SymbolTypes.Type)));
            // a file with a syntax error is indexed with what its parse recovers
            project.Add("ticket.php", "<?php\nfunction priceOf($age) { return $age < 12 ? 5 : 10 }\nclass Ticket { public $price; }\n");
            Assert.Equal(new[] { "Ticket" }, Names(project.Symbols("ticket.php").GetClasses()));
            // a file that joins while its work is running is parsed once that run is over
            string key = (string)typeof(PhpLanguage.ProjectWatcher).GetMethod("GetWorkKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(project.Watcher, new object[] { project.PathOf("late.php") });
            using (var running = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                PhpLanguage.GetInstance().GetWorkQueue().Enqueue(key, () => { running.Set(); release.WaitOne(); });
                Assert.True(running.WaitOne(20000));
                project.Write("late.php", "<?php class Late { }");
                project.Hierarchy.AddFile(project.PathOf("late.php"));
                release.Set();
                Assert.True(project.WaitForFiles(4));
            }
        }
    });

    // The IDE's object browser: it reads an item's text, a description and the lists below an item.
    sealed class Description : IVsObjectBrowserDescription3
    {
        public readonly List<string> Texts = new List<string>();
        public int AddDescriptionText3(string pText, VSOBDESCRIPTIONSECTION obdSect, IVsNavInfo pHyperJump) { Texts.Add(pText); return 0; }
        public int ClearDescriptionText() { Texts.Clear(); return 0; }
    }

    static List<string> Texts(IVsSimpleObjectList2 list)
    {
        list.GetItemCount(out uint count);
        return Enumerable.Range(0, (int)count).Select(i => { list.GetTextWithOwnership((uint)i, VSTREETEXTOPTIONS.TTO_DEFAULT, out string text); return text; }).ToList();
    }

    static IVsSimpleObjectList2 Expand(IVsSimpleObjectList2 list, string text, _LIB_LISTTYPE type)
    {
        int index = Texts(list).IndexOf(text);
        Assert.True(index >= 0, text + " not in " + string.Join(", ", Texts(list)));
        Assert.Equal(VSConstants.S_OK, list.GetList2((uint)index, (uint)type, 0, null, out IVsSimpleObjectList2 child));
        return child;
    }

    /// The root list of the class view as PhpLibraryService.GetList2 makes it once the licence check has
    /// passed: the registry keeps it and feeds it its updates.
    static IVsSimpleObjectList2 ClassView()
    {
        var registry = (PhpLibraryService)Package.GetGlobalService(typeof(SLibraryService));
        var list = new ProjectList(Project.Listener);
        typeof(PhpLibraryService).GetField("_partial", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(registry, list);
        return list;
    }

    [Fact]
    public void Object_browser_is_refused_by_the_licence_check_and_behind_it_lists_project_namespaces_classes_and_members() => TestIde.Run(_ =>
    {
        // a declared field that a method sets is listed once, as is a field that is only set
        using (var project = new Project("cart.php", Cart.Replace("addItem($item) { }", "addItem($item) { $this->items = $item; $this->items->last = $item; $this->count = 1; }")))
        {
            project.Add("invoice.php", Invoice);
            var registry = (IVsSimpleLibrary2)Package.GetGlobalService(typeof(SLibraryService));
            Assert.Equal(VSConstants.E_FAIL, registry.GetList2((uint)_LIB_LISTTYPE.LLT_PHYSICALCONTAINERS, 0, null, out IVsSimpleObjectList2 refused));
            Assert.Null(refused);

            var namespaces = Expand(ClassView(), Path.GetFileName(project.Folder), _LIB_LISTTYPE.LLT_NAMESPACES);
            Assert.Equal(new[] { ".GLOBAL", "Shop" }, Texts(namespaces));
            Assert.Equal(new[] { "Invoice" }, Texts(Expand(namespaces, ".GLOBAL", _LIB_LISTTYPE.LLT_CLASSES)));
            var classes = Expand(namespaces, "Shop", _LIB_LISTTYPE.LLT_CLASSES);
            Assert.Equal(new[] { "Cart" }, Texts(classes));
            Assert.Equal(new[] { "Shop\\formatPrice($price)" }, Texts(Expand(namespaces, "Shop", _LIB_LISTTYPE.LLT_MEMBERS)));
            var members = Expand(classes, "Cart", _LIB_LISTTYPE.LLT_MEMBERS);
            Assert.Equal(new[] { "count", "items", "addItem($item)" }, Texts(members));
            // each is public, as the browser's access filter reads it
            uint Access(int i) { members.GetCategoryField2((uint)i, (int)LIB_CATEGORY.LC_MEMBERACCESS, out uint access); return access; }
            Assert.All(Enumerable.Range(0, 3), i => Assert.Equal((uint)_LIBCAT_MEMBERACCESS.LCMA_PUBLIC, Access(i)));
            var description = new Description();
            members.FillDescription2(2, 0, description);
            Assert.Contains("Adds one item.", description.Texts);
            // going to a class's source opens its file with the caret at the declaration
            Assert.Equal(VSConstants.S_OK, classes.GoToSource(0, VSOBJGOTOSRCTYPE.GS_DEFINITION));
            using (var opened = Ide.Windows.Last())
                Assert.Equal((project.PathOf("cart.php"), 3, 0), (opened.Path, opened.View.CaretLine, opened.View.CaretColumn));
        }
    });

    sealed class Found : INavigateToCallback
    {
        public readonly List<NavigateToItem> Items = new List<NavigateToItem>();
        public bool Finished;
        public void AddItem(NavigateToItem item) => Items.Add(item);
        public void Done() => Finished = true;
        public void Invalidate() { }
        public void ReportProgress(int current, int maximum) { }
        public INavigateToOptions Options => null;
    }

    /// Navigate To as the IDE runs it: the exported factory makes a provider over the IDE's services, and a search reports what it found.
    static List<NavigateToItem> NavigateTo(string search)
    {
        var factory = new CompositionContainer(new TypeCatalog(typeof(NavigateToProviderFactory))).GetExportedValues<INavigateToItemProviderFactory>().Single();
        Assert.True(factory.TryCreateNavigateToItemProvider(ServiceProvider.GlobalProvider, out INavigateToItemProvider provider));
        var found = new Found();
        provider.StartSearch(found, search);
        Assert.True(found.Finished);
        return found.Items;
    }

    [Fact]
    public void Navigate_to_finds_a_class_and_a_function_by_part_of_the_name() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
        {
            var cart = Assert.Single(NavigateTo("art"));
            Assert.Equal(("Shop\\Cart", "class"), (cart.Name, cart.Kind));
            // the found item shows its file and line (from 1); going to it opens the file with the caret at the declaration
            var display = cart.DisplayFactory.CreateItemDisplay(cart);
            Assert.Equal(new[] { project.PathOf("cart.php"), "4" }, display.DescriptionItems.Select(d => d.Details.Single().Text).Skip(1).Take(2));
            display.NavigateTo();
            using (var opened = Ide.Windows.Last())
                Assert.Equal((project.PathOf("cart.php"), 3, 0), (opened.Path, opened.View.CaretLine, opened.View.CaretColumn));
            var price = Assert.Single(NavigateTo("Price"));
            Assert.Equal(("Shop\\formatPrice", "function"), (price.Name, price.Kind));
        }
    });

    [Fact]
    public void Changing_a_file_on_disk_and_letting_the_watcher_run_updates_the_lists() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
        {
            var classes = Expand(Expand(ClassView(), Path.GetFileName(project.Folder), _LIB_LISTTYPE.LLT_NAMESPACES), "Shop", _LIB_LISTTYPE.LLT_CLASSES);
            Assert.Equal(new[] { "Cart" }, Texts(classes));
            classes.UpdateCounter(out uint before);

            // the project reports the changed file again (removed, then added back), and the watcher parses it from disk
            project.Hierarchy.RemoveItem(project.Hierarchy.Find(project.PathOf("cart.php")));
            project.Add("cart.php", Cart.Replace("class Cart", "class Basket").Replace("addItem", "removeItem"));

            classes.UpdateCounter(out uint after);
            Assert.NotEqual(before, after);
            Assert.Equal(new[] { "Basket" }, Texts(classes));
            Assert.Equal(new[] { "items", "removeItem($item)" }, Texts(Expand(classes, "Basket", _LIB_LISTTYPE.LLT_MEMBERS)));
        }
    });

    [Theory]
    [InlineData("cart", "Shop\\Cart class")]                          // lower case: case is ignored
    [InlineData("CART", "")]                                          // an upper-case letter: case counts
    [InlineData("Item", "addItem function")]                          // ... so the field "items" is not found
    [InlineData("item add", "addItem function")]                      // every word, in any order
    [InlineData("aI", "")]                                            // no camel-case humps
    [InlineData("$item", "items field")]                              // '$': variables and fields only
    public void Navigate_to_matches_every_word_as_a_substring_with_case_only_when_asked(string search, string expected) => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
            Assert.Equal(expected, string.Join(", ", NavigateTo(search).Select(i => i.Name + " " + i.Kind)));
    });

    [Fact]
    public void Removing_a_file_a_folder_or_the_project_removes_their_symbols() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart, ("lib/read.me", ""), ("library/read.me", "")))
        {
            project.Add("lib/a.php", "<?php class Apple { }");
            project.Add("library/b.php", "<?php class Banana { }");
            var classView = ClassView();
            var global = Expand(Expand(classView, Path.GetFileName(project.Folder), _LIB_LISTTYPE.LLT_NAMESPACES), ".GLOBAL", _LIB_LISTTYPE.LLT_CLASSES);
            Assert.Equal(new[] { "Apple", "Banana" }, Texts(global));

            // a folder takes only the files under it ("lib" not "library"), a file only itself
            project.Hierarchy.RemoveItem(project.Hierarchy.Find(project.PathOf("lib")));
            project.Hierarchy.RemoveItem(project.Hierarchy.Find(project.PathOf("cart.php")));
            Assert.Equal(new[] { project.Symbols("library/b.php") }, project.Watcher.GetFileSymbols());
            Assert.Equal(new[] { "Banana" }, Texts(global));
            Assert.Empty(NavigateTo("Cart"));

            // a closed project leaves the class view
            MiniShell.Solution.Close(project.Hierarchy);
            Assert.DoesNotContain(Path.GetFileName(project.Folder), Texts(classView));
        }
    });

    [Fact]
    public void An_open_document_is_parsed_into_the_watcher_of_its_project_or_else_of_the_miscellaneous_files() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
        {
            var outside = Path.Combine(Path.GetTempPath(), "outside.php");
            PhpLanguage.ProjectWatcher misc;
            using (Ide.OpenDocument(typeof(PhpLanguage), project.PathOf("cart.php"), Cart.Replace("class Cart", "class Basket")))
            using (Ide.OpenDocument(typeof(PhpLanguage), outside, "<?php class Outside { }"))
            {
                Assert.Equal(new[] { "Shop\\Basket" }, Names(project.Symbols("cart.php").GetClasses()));
                Assert.Null(project.Watcher.GetFileSymbol(outside));
                misc = Project.Listener.GetProjectWatcher(MiniShell.MiscFiles);
                Assert.Equal(new[] { "Outside" }, Names(misc.GetFileSymbol(outside).GetClasses()));
                Assert.DoesNotContain("Outside", Names(project.Symbols("cart.php").LookupMembers(new DebugTreeTracer(), BaseSymbol.SymbolTypes.Type)));
            }
            // closed, it leaves the miscellaneous files and their model
            Assert.Null(misc.GetFileSymbol(outside));
        }
    });

    [Fact]
    public void A_class_library_named_in_the_project_settings_is_read_through_reflection_with_its_xml_documentation() => TestIde.Run(_ =>
    {
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "geometry" + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;
        var dll = Path.Combine(bin, "Geometry.dll");
        var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = dll, CompilerOptions = "/doc:" + Path.ChangeExtension(dll, "xml") },
            "namespace Shapes {\n/// <summary>A round shape.</summary>\npublic class Circle {\n" +
            "  /// <summary>Makes a circle.</summary>\n  public Circle(double radius) { Radius = radius; }\n" +
            "  /// <summary>How far the edge is.</summary>\n  public double Radius;\n" +
            "  /// <summary>Area of the circle,\n  /// scaled.</summary>\n  /// <param name=\"scale\">The factor.</param>\n" +
            "  public double Area(double scale) { return 3.14 * Radius * Radius * scale; }\n" +
            "  /// <summary>Twice the radius.</summary>\n  public double Diameter { get { return 2 * Radius; } }\n}\n" +
            "/// <summary>Holds one thing.</summary>\npublic class Box<T> { }\n}\n");
        Assert.Empty(compiled.Errors);
        try
        {
            // the project's settings file names the library once the project is open (its watcher reads it again);
            // a settings file in a subfolder is not the project's
            var library = "<configuration><php><library path=\"{0}\"/><languageFeatures AspTags=\"true\"/></php></configuration>";
            using (var project = new Project("cart.php", Cart, ("app.config", "<configuration/>"), ("sub/app.config", string.Format(library, typeof(Ide).Assembly.Location))))
            {
                List<BaseSymbol> Types() => project.Symbols("cart.php").LookupMembers(new DebugTreeTracer(), BaseSymbol.SymbolTypes.Type).ToList();
                Assert.DoesNotContain("Shapes\\Circle", Names(Types()));
                project.Write("app.config", string.Format(library, dll));
                ClassSymbol circle = null;
                Assert.True(Ide.RunUntil(() => (circle = Types().OfType<ClassSymbol>().SingleOrDefault(c => c.GetName() == "Shapes\\Circle")) != null));
                Assert.DoesNotContain("DocumentWindow", Names(Types()));
                // its language features reach the parse of the project's files
                project.Add("asp.php", "<% class Aspy { } %>");
                Assert.Equal(new[] { "Aspy" }, Names(project.Symbols("asp.php").GetClasses()));
                // the quick info text of each: its signature or name, then the summary
                Assert.EndsWith("A round shape.", circle.GetDescription());
                var area = (MethodSymbol)circle.GetMethods().Single(m => m.GetName() == "Area");
                Assert.Equal("Area(float $scale)\n\nArea of the circle, scaled.", area.GetDescription());
                Assert.Equal("The factor.", area.GetParamSummary("scale"));
                Assert.EndsWith("Makes a circle.", circle.GetMethods().Single(m => m.GetName() == "__construct").GetDescription());
                Assert.EndsWith("Radius: How far the edge is.", circle.GetFields().Single(f => f.GetName() == "Radius").GetDescription());
                Assert.EndsWith("Diameter: Twice the radius.", circle.GetFields().Single(f => f.GetName() == "Diameter").GetDescription());
                // a generic class goes by its name without the number of its type parameters
                Assert.EndsWith("Holds one thing.", Types().Single(c => c.GetName() == "Shapes\\Box").GetDescription());
            }
        }
        finally { Directory.Delete(bin, true); }
    });

    [Fact]
    public void A_library_data_file_of_the_package_is_read_while_another_reader_has_it_open() => TestIde.Run(_ =>
    {
        // the IDE's working folder is not the package's, so the library's name is no file there
        string name = "library" + Guid.NewGuid().ToString("N").Substring(0, 6), path = LibraryLoader.GetDocumentationPath(name), folder = Environment.CurrentDirectory;
        File.WriteAllText(path, "<library/>");
        Environment.CurrentDirectory = Path.GetTempPath();
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.NotNull(LibraryLoader.LoadLibrary(null, null, name));
        }
        finally { Environment.CurrentDirectory = folder; File.Delete(path); }
    });

    [Fact]
    public void Each_parse_of_an_edited_document_updates_the_class_view_lists() => TestIde.Run(_ =>
    {
        using (var project = new Project("cart.php", Cart))
        using (var window = Ide.OpenDocument(typeof(PhpLanguage), project.PathOf("cart.php")))
        {
            void Edit(string text) { window.Source.SetText(text); Assert.True(window.WaitForParse()); }
            var namespaces = Expand(ClassView(), Path.GetFileName(project.Folder), _LIB_LISTTYPE.LLT_NAMESPACES);
            var functions = Expand(namespaces, "Shop", _LIB_LISTTYPE.LLT_MEMBERS);
            var members = Expand(Expand(namespaces, "Shop", _LIB_LISTTYPE.LLT_CLASSES), "Cart", _LIB_LISTTYPE.LLT_MEMBERS);

            Edit(Cart.Replace("function addItem", "function clear() { }\n    function addItem"));
            Assert.Equal(new[] { "items", "addItem($item)", "clear()" }, Texts(members));
            // a new class renews the class list (the object browser asks it for its members again)
            Edit(Cart.Replace("function formatPrice", "class Basket { }\nfunction round($x) { }\nfunction formatPrice"));
            var classes = Expand(namespaces, "Shop", _LIB_LISTTYPE.LLT_CLASSES);
            Assert.Equal(new[] { "Basket", "Cart" }, Texts(classes));
            Assert.Equal(new[] { "Shop\\formatPrice($price)", "Shop\\round($x)" }, Texts(functions));
            Edit(Cart);
            Assert.Equal(new[] { "Cart" }, Texts(classes));
            Assert.Equal(new[] { "Shop\\formatPrice($price)" }, Texts(functions));
            Edit(Cart + "\nnamespace Billing;\nclass Bill { }\n");
            Assert.Equal(new[] { ".GLOBAL", "Billing", "Shop" }, Texts(namespaces));
        }
    });
}
