/*
 * Drives each Tools > Options page of the package through its real window and through the settings
 * store, then checks what the language service and the editor do with the result. Show asks the
 * package for a page's property sheet by the page type's GUID, turns the returned handle back into
 * the managed control and hosts it in an OptionsDialog form. Page fetches the package's DialogPage
 * instance, which tests compare by identity with what PhpLanguage hands out. SaveAndReload saves,
 * overwrites the value in memory and loads again, so a passing check proves the value came from
 * the store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.VisualStudio.PhalangerLanguageService.OptionPages;
using Xunit;

// Tools > Options: each page's window hosted in a form as the options dialog hosts it, the settings saved to
// the IDE's settings store and read back by the language service. Tests that change a setting put it back.
public class OptionsTests
{
    /// <summary>
    /// Tests compare this object with Assert.Same against the language service's pages, so
    /// GetOptionPage must give back one instance per page type.
    /// </summary>
    static T Page<T>(PhalangerPackage package) where T : DialogPage => (T)package.GetOptionPage(typeof(T));

    /// Opens the page as Tools > Options does: through the package, by the page's GUID.
    static Form Show(IVsPackage package, Guid page)
    {
        // GetPropertyPage fills a one-element array, and only a result of 0 (S_OK) lets the test
        // go on to read hwndDlg.
        var pages = new VSPROPSHEETPAGE[1];
        Assert.Equal(0, package.GetPropertyPage(ref page, pages));
        // FromHandle returns the managed control behind the native handle, so tests can check the
        // page window's own type and find its child controls.
        var window = Control.FromHandle(pages[0].hwndDlg);
        var form = new OptionsDialog();
        form.Controls.Add(window);
        form.Show();
        // Pumps pending messages so the hosted window has its handle and reports Visible before
        // the caller asserts on it.
        Application.DoEvents();
        return form;
    }

    /// Closed, the dialog leaves each page its window, which the page shows again the next time.
    class OptionsDialog : Form
    {
        /// <summary>
        /// Clearing first detaches the page's window, so base.Dispose does not dispose it with the
        /// form and Show can host it in a new form.
        /// </summary>
        protected override void Dispose(bool disposing) { Controls.Clear(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Searches the whole tree in pre-order; with no name the first control of type T wins. First
    /// throws when nothing matches, which fails the test.
    /// </summary>
    static T Find<T>(Control parent, string name = null) where T : Control => All(parent).OfType<T>().First(c => name == null || c.Name == name);

    /// <summary>
    /// Yields each child and then all of its descendants, so a form holding a panel with a button
    /// yields the panel, then the button.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// Saves the page, drops what is set afterwards and loads it back from the store.
    static void SaveAndReload(DialogPage page, Action afterSave)
    {
        page.SaveSettingsToStorage();
        // The value set here lives only in memory, so if the reload brings the earlier value back,
        // it can only have come from the store.
        afterSave();
        page.LoadSettingsFromStorage();
    }

    /// <summary>
    /// Each row pairs a page type with the control its window must be: the advanced page is a bare
    /// PropertyGrid, the IntelliSense page a custom control, and both formatting pages a page with
    /// a preview.
    /// </summary>
    [Theory]
    [InlineData(typeof(AdvancedOptions.GeneralPage), typeof(PropertyGrid))]
    [InlineData(typeof(IntelliSenseOptions.GeneralPage), typeof(GeneralPageControl))]
    [InlineData(typeof(ReformatterOptions.GeneralPage), typeof(DialogPageWithPreview))]
    [InlineData(typeof(ReformatterOptions.WrappingPage), typeof(DialogPageWithPreview))]
    public void Each_option_page_opens_as_its_window(Type pageType, Type windowType) => TestIde.Run(package =>
    {
        using (var form = Show(package, pageType.GUID))
        {
            // Assert.Single also proves the dialog holds the page window and nothing else.
            var window = Assert.Single(form.Controls.Cast<Control>());
            Assert.IsType(windowType, window);
            Assert.True(window.IsHandleCreated && window.Visible);
        }
    });

    [Fact]
    public void Language_service_reads_the_pages_the_package_shows_with_their_defaults() => TestIde.Run(package =>
    {
        // The language service's option getters must return the very objects the package shows, so
        // edits made on a page are what the service reads.
        var language = PhpLanguage.GetInstance();
        var advanced = language.GetAdvancedOptions().GetGeneralPage();
        Assert.Same(Page<AdvancedOptions.GeneralPage>(package), advanced);
        // Expected defaults in order: outlining, regions, PHPDoc and comments on, script tags off,
        // reference highlighting and PHPDoc generation on.
        Assert.Equal((true, true, true, true, false, true, true), (advanced.OutliningEnabled, advanced.OutlineRegions, advanced.OutlinePhpDoc,
            advanced.OutlineComments, advanced.OutlinePhpScriptTags, advanced.HighlightRefs, advanced.GeneratePHPDoc));

        var intelliSense = language.GetIntelliSenseOptions().GetGeneralPage();
        Assert.Same(Page<IntelliSenseOptions.GeneralPage>(package), intelliSense);
        // By default only '.' commits, the spacebar commits too, and variables are not
        // preselected.
        Assert.Equal((".", true, false), (intelliSense.CommitCharacters, intelliSense.SpacebarCommits, intelliSense.PreselectVariables));

        var formatting = language.GetReformatterOptions();
        Assert.Same(Page<ReformatterOptions.GeneralPage>(package), formatting.GetGeneralPage());
        Assert.Equal((true, true, true), (formatting.GetGeneralPage().AutomaticFormatOnSemicolon, formatting.GetGeneralPage().AutomaticFormatOnRightBrace,
            formatting.GetGeneralPage().AutomaticFormatOnPaste));
        Assert.Same(Page<ReformatterOptions.WrappingPage>(package), formatting.GetWrappingPage());
        Assert.True(formatting.GetWrappingPage().LeaveSingleLineBlock);

        // The editor preferences the package sets; with no settings version stored (the IDE offers no DTE) smart indent and
        // format selection are put back on.
        var preferences = language.GetLanguagePreferences();
        // Asked twice to check that the same cached preferences object comes back.
        Assert.Same(preferences, language.GetLanguagePreferences());
        Assert.Equal((IndentingStyle.Smart, true, true, 2000), (preferences.IndentStyle, preferences.EnableFormatSelection, preferences.EnableAsyncCompletion, preferences.MaxRegionTime));
    });

    /// <summary>
    /// True only if the source has outlining on and at least one region appears within five
    /// seconds; the window is closed again on return.
    /// </summary>
    static bool OpensOutlined()
    {
        using (var window = EditorTests.Open("outlined.php", "<?php\nfunction f()\n{\n    return 1;\n}\n"))
            return window.Source.OutliningEnabled && Ide.RunUntil(() => window.Regions.Count > 0, 5000);
    }

    [Fact]
    public void Outlining_switched_off_on_the_advanced_page_is_saved_and_files_then_open_without_it() => TestIde.Run(package =>
    {
        var page = Page<AdvancedOptions.GeneralPage>(package);
        try
        {
            using (var form = Show(package, page.GetType().GUID))
            {
                // The advanced page's window is the PropertyGrid itself, so its SelectedObject
                // must be the page.
                var grid = (PropertyGrid)form.Controls[0];
                Assert.Same(page, grid.SelectedObject);
                // Writing through the property descriptor goes the way an edit in the grid does,
                // not by assigning the property directly.
                TypeDescriptor.GetProperties(grid.SelectedObject)[nameof(page.OutliningEnabled)].SetValue(page, false);
            }
            // The value is set back to true after the save, so the false read afterwards can only
            // be the stored one.
            SaveAndReload(page, () => page.OutliningEnabled = true);
            Assert.False(page.OutliningEnabled);
            Assert.False(OpensOutlined());
        }
        finally
        {
            // Puts the default back and saves it even when an assert above throws, so later tests
            // find outlining on.
            page.OutliningEnabled = true;
            page.SaveSettingsToStorage();
        }
        // Runs after the finally to show that the restored setting turns outlining back on for
        // newly opened files.
        Assert.True(OpensOutlined());
    });

    static int[] RegionStartLines()
    {
        using (var window = EditorTests.Open("regions.php",
            "<?php\n// #region Helpers\n$a = 1;\n// #endregion\n/**\n * Doc.\n */\nfunction f() { }\n// one\n// two\n?>\n<p>\n<?php\necho 1;\n?>\n"))
        {
            Ide.RunUntil(() => window.Regions.Count > 0, 5000);
            return window.Regions.Select(r => r.tsHiddenText.iStartLine).ToArray();
        }
    }

    /// <summary>
    /// Each row names a boolean option and the zero-based line where the block it governs starts in
    /// RegionStartLines' file.
    /// </summary>
    [Theory]
    [InlineData(nameof(AdvancedOptions.GeneralPage.OutlineRegions), 1)]
    [InlineData(nameof(AdvancedOptions.GeneralPage.OutlinePhpDoc), 4)]
    [InlineData(nameof(AdvancedOptions.GeneralPage.OutlineComments), 8)]
    [InlineData(nameof(AdvancedOptions.GeneralPage.OutlinePhpScriptTags), 12)]
    public void Each_outlining_option_decides_whether_its_kind_of_block_is_outlined(string option, int line) => TestIde.Run(package =>
    {
        var page = Page<AdvancedOptions.GeneralPage>(package);
        var property = TypeDescriptor.GetProperties(page)[option];
        bool initial = (bool)property.GetValue(page);
        try
        {
            // Tries the current value first, then its opposite, so each option is checked on and
            // off whatever it holds. The page is not saved in between, so the outliner must read
            // the live page object.
            foreach (bool on in new[] { initial, !initial })
            {
                property.SetValue(page, on);
                Assert.Equal(on, RegionStartLines().Contains(line));
            }
        }
        finally
        {
            // Restores the value read at the start, in memory only, because nothing above saved
            // it.
            property.SetValue(page, initial);
        }
    });

    [Fact]
    public void Commit_characters_typed_on_the_IntelliSense_page_are_saved_and_commit_a_completion() => TestIde.Run(package =>
    {
        var page = Page<IntelliSenseOptions.GeneralPage>(package);
        try
        {
            using (var form = Show(package, page.GetType().GUID))
            {
                // These are the names of the IntelliSense page's controls; Find throws if either
                // is missing.
                var characters = Find<TextBox>(form, "commitCharactersTextBox");
                var spacebar = Find<CheckBox>(form, "spacebarCommitsCheckBox");
                Assert.Equal((".", true), (characters.Text, spacebar.Checked));
                // The page is expected to keep '.(' from this: each character once, in the order
                // first seen.
                characters.Text = "..(.";
                spacebar.Checked = false;
            }
            // Nothing applies the dialog here, yet the page already holds the typed values once
            // the form is disposed.
            Assert.Equal((".(", false), (page.CommitCharacters, page.SpacebarCommits));
            // After the save the defaults go back into memory, so the reload must bring '.(' and
            // false back from the store.
            SaveAndReload(page, () => { page.CommitCharacters = "."; page.SpacebarCommits = true; });

            // The list that completion makes once the licence check has passed.
            var list = new PhpCompletionDeclarations(PhpLanguage.GetInstance(), new BaseSymbol[0], "ab", new TextSpan(), null);
            var span = new TextSpan();
            // With the saved set '.(' the result is the typed character for '(' and '.', and the
            // text "ab" for space, which no longer commits, and for ';', which is not in the set.
            Assert.Equal("(", list.OnCommit(null, "ab", '(', -1, ref span));
            Assert.Equal(".", list.OnCommit(null, "ab", '.', -1, ref span));
            Assert.Equal("ab", list.OnCommit(null, "ab", ' ', -1, ref span));
            Assert.Equal("ab", list.OnCommit(null, "ab", ';', -1, ref span));
        }
        finally
        {
            // Defaults are restored and saved even when an assert fails, so later tests start with
            // '.' and spacebar commits.
            page.CommitCharacters = ".";
            page.SpacebarCommits = true;
            page.SaveSettingsToStorage();
        }
    });

    [Fact]
    public void Single_line_blocks_unchecked_on_the_wrapping_page_are_saved_and_broken_by_the_formatter() => TestIde.Run(package =>
    {
        var page = Page<ReformatterOptions.WrappingPage>(package);
        // One single-line function, an if/else whose else block is empty, and an if whose block
        // holds inline HTML, each on one line.
        string text = "<?php\nfunction g() { return 1; }\nif ($a) { $b = 1; $c = 2; } else {}\nif ($b) { ?><p></p><?php }\n";
        try
        {
            // Run as format document runs it once the licence check has passed: while checked, blocks stay on their line.
            Assert.Equal(text, FormatTests.FormatDocument(text));
            using (var form = Show(package, page.GetType().GUID))
                Find<TreeViewNoDblClick>(form).Nodes[0].Checked = false;
            // True goes back into memory after the save, so only the stored false can survive the
            // reload.
            SaveAndReload(page, () => page.LeaveSingleLineBlock = true);
            // Empty blocks and blocks holding HTML are left.
            Assert.Equal("<?php\nfunction g() {\n    return 1;\n}\nif ($a) {\n    $b = 1; $c = 2;\n} else {}\nif ($b) { ?><p></p><?php }\n",
                FormatTests.FormatDocument(text));
        }
        finally
        {
            // Checked again on the page's window, which the next opening shows.
            using (var form = Show(package, page.GetType().GUID))
                Find<TreeViewNoDblClick>(form).Nodes[0].Checked = true;
            // Saves the true that the node set on the page, so the store holds the default again.
            page.SaveSettingsToStorage();
        }
    });

    [Fact]
    public void Formatting_pages_are_disabled_without_a_licence_and_preview_each_option_as_it_is_toggled() => TestIde.Run(package =>
    {
        // Each option's BrowsePropertyAttribute names two of these resources: AltName is the
        // preview shown while it is off, KeyName while it is on.
        var texts = CoreMessages.GetResourceManager();
        foreach (DialogPage page in new DialogPage[] { Page<ReformatterOptions.GeneralPage>(package), Page<ReformatterOptions.WrappingPage>(package) })
            using (var form = Show(package, page.GetType().GUID))
            {
                var tree = Find<TreeViewNoDblClick>(form);
                var preview = Find<TextBox>(form);
                // No licensing service is offered, so the tree is disabled and the preview hidden,
                // while the link label is shown.
                Assert.False(tree.Enabled || preview.Visible);
                Assert.True(Find<LinkLabel>(form).Visible);

                // The tree is disabled, yet setting Checked in code still writes the bound
                // property and swaps the preview text.
                foreach (TreeNode node in tree.Nodes)
                {
                    // Each node's Tag holds the PropertyInfo of the boolean option it controls.
                    var property = (PropertyInfo)node.Tag;
                    var previews = property.GetCustomAttribute<BrowsePropertyAttribute>();
                    node.Checked = false;
                    Assert.False((bool)property.GetValue(page));
                    Assert.Equal(texts.GetString(previews.AltName), preview.Text);
                    string offText = preview.Text;
                    node.Checked = true;
                    Assert.True((bool)property.GetValue(page));
                    Assert.Equal(texts.GetString(previews.KeyName), preview.Text);
                    Assert.NotEqual(offText, preview.Text);
                    // Checking a node also selects it.
                    Assert.Same(node, tree.SelectedNode);
                }
                // One node per property with a DisplayNameAttribute, so an option that gets no
                // node fails here.
                Assert.Equal(page.GetType().GetProperties().Count(p => p.GetCustomAttribute<DisplayNameAttribute>() != null), tree.Nodes.Count);
            }
    });
}
