using System.Globalization;

/// <summary>
/// The string table of the build: the code asks for its own strings (names, messages, file extensions,
/// GUIDs, resource and tag names) by numeric id. The table's data is not part of the sources and is
/// not decoded here, so each id gives a stable placeholder made from the id alone: the same text for
/// the same id, different texts for different ids. Where a caller needs the real text, that
/// behaviour cannot be had.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return "#" + id.ToString(CultureInfo.InvariantCulture);
    }

    public static string GetString(int id)
    {
        return Get(id);
    }

    public static string aim(int id)
    {
        return Get(id);
    }
}
