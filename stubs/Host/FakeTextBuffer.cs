// Stands in for the IDE's editor text buffer and its snapshots (ITextBuffer, ITextSnapshot, ITextSnapshotLine) over the text of a StringTextLines.
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

public class FakeTextBuffer : TextBufferStub
{
    public readonly StringTextLines Lines;
    FakeTextSnapshot snapshot;
    public FakeTextBuffer(StringTextLines lines) { Lines = lines; }
    public override PropertyCollection Properties { get; } = new PropertyCollection();
    /// Never raised: edits go through the IVsTextLines side (StringTextLines.Replace).
    public override event System.EventHandler<TextContentChangedEventArgs> Changed { add { } remove { } }
    public override ITextSnapshot CurrentSnapshot
    {
        get
        {
            if (snapshot == null || !ReferenceEquals(snapshot.Text, Lines.Text)) snapshot = new FakeTextSnapshot(this, Lines.Text, Lines.Starts());
            return snapshot;
        }
    }
}

public class FakeTextSnapshot : TextSnapshotStub
{
    public readonly string Text;
    readonly FakeTextBuffer buffer;
    public FakeTextSnapshot(FakeTextBuffer buffer, string text, int[] starts) { this.buffer = buffer; Text = text; this.starts = starts; }
    public override ITextBuffer TextBuffer => buffer;
    public override int Length => Text.Length;
    public override char this[int position] => Text[position];
    public override string GetText() => Text;
    public override string GetText(int startIndex, int length) => Text.Substring(startIndex, length);
    public override string GetText(Span span) => Text.Substring(span.Start, span.Length);

    // Lines end at "\n" (with a "\r" before it, that is part of the line break too), as in the IVsTextLines side.
    readonly int[] starts;
    public override int LineCount => starts.Length;
    public override ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
    {
        var st = starts;
        int start = st[lineNumber], next = lineNumber + 1 < st.Length ? st[lineNumber + 1] : Text.Length, end = next;
        // A lone "\r" ends no line here, where the editor's own snapshots also break lines at it.
        if (end > start && Text[end - 1] == '\n') end--;
        if (end > start && Text[end - 1] == '\r') end--;
        return new FakeTextSnapshotLine(this, lineNumber, start, end - start, next - end);
    }
    public override ITextSnapshotLine GetLineFromPosition(int position)
    {
        int line = System.Array.BinarySearch(starts, position);
        return GetLineFromLineNumber(line >= 0 ? line : ~line - 1);
    }
}

public class FakeTextSnapshotLine : TextSnapshotLineStub
{
    readonly FakeTextSnapshot snapshot; readonly int start, length, breakLength;
    public FakeTextSnapshotLine(FakeTextSnapshot snapshot, int number, int start, int length, int breakLength)
    { this.snapshot = snapshot; LineNumber = number; this.start = start; this.length = length; this.breakLength = breakLength; }
    public override ITextSnapshot Snapshot => snapshot;
    public override int LineNumber { get; }
    public override SnapshotPoint Start => new SnapshotPoint(snapshot, start);
    public override SnapshotPoint End => new SnapshotPoint(snapshot, start + length);
    public override int Length => length;
    public override int LengthIncludingLineBreak => length + breakLength;
    public override SnapshotSpan Extent => new SnapshotSpan(snapshot, start, length);
    public override string GetText() => snapshot.Text.Substring(start, length);
}
