using System;

/// <summary>
/// The string table of the build: the code asks for its own strings (names, messages, file extensions,
/// GUIDs, resource and tag names) by numeric id. The table's data is not part of the sources and is
/// not decoded here, so each id gives a stable placeholder made from the id alone: the same text for
/// the same id, different texts for different ids. The placeholder is GUID-shaped (the id in the first
/// group), so a caller that reads a GUID from it gets one, though not the real one. Where a caller
/// needs the real text, that behaviour cannot be had.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return new Guid(id, 0, 0, new byte[8]).ToString();
    }

    public static string GetString(int id)
    {
        return Get(id);
    }
}
