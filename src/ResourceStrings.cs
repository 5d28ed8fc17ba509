/// <summary>
/// The strings of the build asked for by their other numbering; like <see cref="StringTable"/>, an id
/// gives a placeholder made from the id alone, the data not being part of the sources.
/// </summary>
internal static class ResourceStrings
{
    public static string Get(int id)
    {
        return StringTable.Get(id);
    }
}
