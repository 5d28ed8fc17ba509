/// <summary>
/// Names used in the XML descriptions of library symbols.
/// </summary>
internal static class XmlData
{
    public const string Name = "name";
    public const string Summary = "summary";
    public const string Static = "static";
    public const string True = "true";

    /// <summary>
    /// Prefix of the navigation kind of functions.
    /// </summary>
    public const string Function = "F:";
}
