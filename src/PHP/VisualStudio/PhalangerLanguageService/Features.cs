/*
 * Numbers the features the language service provides, from code completion to HTML support, each
 * with a fixed explicit value.
 */
namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Features provided by the language service.
    /// </summary>
    public enum Features : int
    {
        /// <summary>
        /// Values run without gaps from 0 to 20, and the explicit numbers keep each member's value
        /// even if members are moved.
        /// </summary>
        CodeCompletion = 0,
        MethodAssist = 1,
        Debugging = 2,
        ProjectTemplates = 3,
        ItemTemplates = 4,
        NavigationBar = 5,
        SyntaxHighlight = 6,
        CodeCollapsing = 7,
        PhpDocumentation = 8,
        PhpDoc = 9,
        CustomFileExtensions = 10,
        AutomaticUpdates = 11,
        CodeSense = 12,
        ErrorsDetection = 13,
        ColorableItems = 14,
        CodeSnippets = 15,
        CodeFormatting = 16,
        SmartIndent = 17,
        F1Help = 18,
        ClassView = 19,
        HtmlSupport = 20,
    }
}
