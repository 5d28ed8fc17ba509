using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal static class AuthoringSinkExtensions
{
    /// <summary>
    /// Adds a collapsible outlining region over the span, collapsed when fExpanded is false, with
    /// the banner as the text shown while collapsed.
    /// </summary>
    public static void AddHiddenTextRegion(this AuthoringSink aSink, bool fExpanded, TextSpan ts, string banner)
    {
        NewHiddenRegion hiddenRegion = new NewHiddenRegion();
        hiddenRegion.dwBehavior = 0;
        hiddenRegion.dwClient = (System.IntPtr)25;
        // A state of 0 leaves the region expanded and 1 collapses it.
        hiddenRegion.dwState = fExpanded ? 0u : 1u;
        hiddenRegion.iType = 1;
        hiddenRegion.tsHiddenText = ts;
        hiddenRegion.pszBanner = banner;

        aSink.AddHiddenRegion(hiddenRegion);
    }
}
