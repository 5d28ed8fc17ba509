/// <summary>
/// Marks a keyword with the text to display for it.
/// </summary>
internal sealed class KeywordMarker
{
    /// <summary>
    /// Stays null until the creator assigns it.
    /// </summary>
    public string DisplayName;

    /// <summary>
    /// The keyword the element is marked with.
    /// </summary>
    public string Keyword;
}
