/// <summary>
/// Marks an element looked up in the global code of the file; when active, only symbols that have a
/// parent are kept.
/// </summary>
internal sealed class FlagHolder
{
    public bool IsActive;
}
