using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using PHP.Core.AST.Analysis;
using System.Drawing;
using Microsoft.VisualStudio.TextManager.Interop;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// Provides navigation features to the whole PHP project - lists the symbols (classes, methods, variables...)
/// </summary>
/// <remarks>
/// The instance of this class must be MEF-exported. 
/// </remarks>
[Export(typeof(INavigateToItemProviderFactory))]
internal sealed partial class NavigateToProviderFactory : INavigateToItemProviderFactory
{
    /// <summary>
    /// Cached provider name. It stays null until a language is available, so it is filled on the
    /// first call that finds one.
    /// </summary>
    string navigateToItemKind;
    /// <summary>
    /// Typesafe service object to LanguageService on which the factory is attached
    /// </summary>
    /// <remarks>
    /// Filled by TryCreateNavigateToItemProvider, at that time we have service provider available
    /// </remarks>
    PhpLanguage _language;

    /// <summary>
    /// Typesafe service to LanguageService service
    /// </summary>
    /// <returns></returns>
    public PhpLanguage Language()
    {
        return _language;
    }
    
    /// <summary>
    /// Typesafe service to LanguageService service
    /// </summary>
    private void SetLanguage(PhpLanguage value)
    {
        _language = value;
    }

    /// <summary>
    /// Gets the navigation item kind.
    /// </summary>
    /// <returns>The name of the language, just a nice string to be shown in Navigate To window.</returns>
    public string GetProviderName()
    {
        // The name is cached only once the language is set. Calls made before
        // TryCreateNavigateToItemProvider return null and try again next time.
        if (navigateToItemKind == null && Language() != null)
            navigateToItemKind = Language().Name;

        return navigateToItemKind;
    }

    /// <summary>
    /// Creates the <see cref="INavigateToItemProvider"/> instance.
    /// </summary>
    /// <param name="serviceProvider">Service provider. Cannot be null.</param>
    /// <param name="itemProvider">The <see cref="INavigateToItemProvider"/> to create.</param>
    /// <returns>True if the item provider was created.</returns>
    /// <remarks>
    /// VS initializes the list of instances derived from <see cref="INavigateToItemProviderFactory"/> that are then
    /// used upon user request to find symbols in all opened projects.
    /// </remarks>
    bool INavigateToItemProviderFactory.TryCreateNavigateToItemProvider(System.IServiceProvider serviceProvider, out INavigateToItemProvider itemProvider)
    {
        // The language is taken from the service provider each time a provider is created, so the
        // most recent call decides which language every provider from this factory sees. If the
        // service is not registered, the cast yields null and GetProviderName keeps returning
        // null.
        SetLanguage((PhpLanguage)serviceProvider.GetService(typeof(PhpLanguage)));

        // The provider gets the factory rather than the language, so it reads the language that
        // the line above currently holds.
        itemProvider = new PhpNavigateToItemProvider(this);
        return true;
    }

    /// <summary>
    /// Gets the single <see cref="INavigateToItemDisplay"/> factory for this extension.
    /// </summary>
    /// <returns>The item display factory.</returns>
    public static INavigateToItemDisplayFactory GetDisplayFactory()
    {
        return DisplayFactory.Instance;
    }

    /// <summary>
    /// A factory class for the package to get the <see cref="ItemDisplay"/>.
    /// </summary>
    private sealed partial class DisplayFactory : INavigateToItemDisplayFactory
    {
        /// <summary>
        /// One shared instance serves every display request. It keeps no per-item state, so sharing
        /// it is enough.
        /// </summary>
        public static INavigateToItemDisplayFactory Instance = new DisplayFactory();

        /// <summary>
        /// Creates the display helper object for a given <see cref="NavigateToItem"/>.
        /// </summary>
        /// <param name="item">The item to get display information for.</param>
        /// <returns>A <see cref="ItemDisplay"/> based on the item type.</returns>
        /// <remarks>
        /// This method is called from the UI thread so only very lightweight processing should
        /// be performed in it.
        /// </remarks>
        public INavigateToItemDisplay CreateItemDisplay(NavigateToItem item)
        {
            // Only items tagged with a BaseSymbol can be displayed. Any other tag yields null, so
            // the caller gets no display object for it.
            if (item.Tag is BaseSymbol)
                return new ItemDisplay((BaseSymbol)item.Tag);

            return null;
        }

        /// <summary>
        /// Impl of <see cref="INavigateToItemDisplay"/>.
        /// </summary>
        /// <remarks>
        /// If needed, more additional information fields are provided by DescriptionItems property.
        /// </remarks>
        internal sealed partial class ItemDisplay : INavigateToItemDisplay
        {
            private readonly BaseSymbol item;

            /// <summary>
            /// Initializes a new instance of the <see cref="ItemDisplay"/> class.
            /// </summary>
            /// <param name="item">The navigable item we are getting information for.</param>
            public ItemDisplay(BaseSymbol item)
            {
                this.item = item;
            }

            private PhpLanguage GetLanguage()
            {
                return PhpLanguage.GetInstance();
            }

            private static DescriptionItem CreateSimpleItem(string category, string details)
            {
                return new DescriptionItem(
                    new ReadOnlyCollection<DescriptionRun>(new[] { new DescriptionRun(category, true) }),
                    new ReadOnlyCollection<DescriptionRun>(new[] { new DescriptionRun(details) }));
            }

            /// <summary>
            /// Gets a single line of additional information for the item.
            /// </summary>
            public string AdditionalInformation
            {
                get
                {
                    // Members of a class are shown with both the class name and the file name.
                    // Everything else, including namespace-level symbols, is shown with the file
                    // name only.
                    if (item.GetParent() is ClassSymbol)
                        return string.Format(ErrorMessages.ResourceText29(), item.GetParent().GetName(), item.GetGlobalCodeSymbol().GetProjectWatcher().GetProjectName());

                    return string.Format(ErrorMessages.ResourceText28(), item.GetGlobalCodeSymbol().GetProjectWatcher().GetProjectName());
                }
            }

            /// <summary>
            /// Gets the item description used for the tooltip in the left nav bar of the preview.
            /// </summary>
            public string Description { get { return item.GetDisplayName(); } }

            /// <summary>
            /// Gets a read only list of <see cref="DescriptionItem"/>s used to describe the navigable
            /// item.  This is displayed as a tooltip when the mouse is hovered over the item in the navigate
            /// dialog or on the preview pane to the left on the preview page.
            /// </summary>
            /// <remarks>
            /// This method is called from the UI thread so only very lightweight processing should
            /// be performed on it.
            /// </remarks>
            public ReadOnlyCollection<DescriptionItem> DescriptionItems
            {
                get
                {
                    // The capacity of 4 matches the most entries added below: three fixed ones
                    // plus an optional display name.
                    List<DescriptionItem> items = new List<DescriptionItem>(4);

                    items.Add(CreateSimpleItem(ErrorMessages.ResourceText32(), item.GetGlobalCodeSymbol().GetProjectWatcher().GetProjectName()));
                    items.Add(CreateSimpleItem(ErrorMessages.ResourceText30(), item.GetFilePath()));
                    // The span's start line counts from 0; it is shown counted from 1, as the editor counts it.
                    items.Add(CreateSimpleItem(ErrorMessages.ResourceText31(), (item.GetSpan().iStartLine + 1).ToString()));

                    // The display-name row is added only when there is text for it, so items
                    // without one show three rows.
                    if (!string.IsNullOrEmpty(item.GetDisplayName()))
                        items.Add(CreateSimpleItem(ErrorMessages.ResourceText33(), item.GetDisplayName()));

                    return new ReadOnlyCollection<DescriptionItem>(items);
                }
            }

            /// <summary>
            /// Gets the glyph to be displayed with the <see cref="Name"/>.
            /// </summary>
            public Icon Glyph { get { return null; } }

            /// <summary>
            /// Gets the item name as it should be displayed in the overview table
            /// </summary>
            public string Name
            {
                get
                {
                    // SymbolTypes is a flag set, so the test is a bitwise AND. It prefixes the
                    // name of any symbol carrying a variable-or-field bit, even when other bits
                    // are also set.
                    if ((item.GetSymbolTypes() & BaseSymbol.SymbolTypes.VariableOrField) != 0)
                        return StringTable.GetString(1632540422) + item.GetName();
                    else
                        return item.GetName();
                }
            }

            /// <summary>
            /// Causes the item to navigate itself - this method is called when a navigable
            /// item is selected and the user hits Enter or double-clicks on it in the navigate dialog.
            /// </summary>
            public void NavigateTo()
            {
                try
                {
                    TextSpan span;
                    // The path and span come from the cached file location, not the live buffer.
                    // The span is filled through the out parameter before Navigate uses its start
                    // line and column.
                    string filename = item.GetCacheFilePath(out span);
                    DocumentNavigator.OpenDocumentAtLine(this.GetLanguage().Site, filename, span.iStartLine, span.iStartIndex);
                }
                catch (Exception ex)
                {
                    // Navigation runs on the UI thread in response to Enter or a double-click. A
                    // failure is logged instead of rethrown, so it does not escape into the
                    // navigate dialog.
                    ActivityLog.LogException(ex);
                }
            }
        }
    }
}
