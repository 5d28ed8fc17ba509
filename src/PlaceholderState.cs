/// <summary>
/// Marks an element whose names are looked up in the global naming context of the file.
/// </summary>
internal sealed class PlaceholderState
{
}
