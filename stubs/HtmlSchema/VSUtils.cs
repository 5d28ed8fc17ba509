// Stands in for the outside HTML schema library: the HTML editor options the PHP editor follows.
namespace Devsense.VisualStudio.Html
{
    /// <summary>The HTML editor's options; both are on, as the IDE has them by default.</summary>
    public static class VSUtils
    {
        /// <summary>Insert the end tag when the start tag's '>' is typed.</summary>
        public static bool HtmlAutoInsertCloseTag { get; set; } = true;

        /// <summary>Offer tags, attributes and values while typing.</summary>
        public static bool HtmlAutoListMembers { get; set; } = true;
    }
}
