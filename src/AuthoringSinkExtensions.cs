using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal static class AuthoringSinkExtensions
{
    /// <summary>
    /// Adds a collapsible outlining region over the span, with the banner as the text shown while
    /// collapsed.
    /// </summary>
    public static void AddHiddenTextRegion(this AuthoringSink aSink, bool collapsed, TextSpan ts, string banner)
    {
        NewHiddenRegion hiddenRegion = new NewHiddenRegion();
        hiddenRegion.dwBehavior = 0;
        hiddenRegion.dwClient = (System.IntPtr)25;
        // A state of 0 (hrsDefault) collapses the region and 1 (hrsExpanded) leaves it expanded.
        hiddenRegion.dwState = collapsed ? 0u : 1u;
        hiddenRegion.iType = 1;
        hiddenRegion.tsHiddenText = ts;
        hiddenRegion.pszBanner = banner;

        aSink.AddHiddenRegion(hiddenRegion);
    }
}
