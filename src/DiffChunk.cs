/// <summary>
/// One edit found by the differ: the start and length of a span in the source, and the text that
/// replaces it. The internal setters let the differ grow an existing chunk in place.
/// </summary>
internal sealed class DiffChunk
{
    private int start;
    private int length;
    private string text;

    public DiffChunk(int start, int length, string text)
    {
        SetText(text);
        SetLength(length);
        SetStart(start);
    }

    public int GetStart()
    {
        return start;
    }

    internal void SetStart(int value)
    {
        start = value;
    }

    public int GetLength()
    {
        return length;
    }

    internal void SetLength(int value)
    {
        length = value;
    }

    public string GetText()
    {
        return text;
    }

    internal void SetText(string value)
    {
        text = value;
    }
}
