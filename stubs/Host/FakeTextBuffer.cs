// Stands in for the IDE's editor text buffer and its snapshots (ITextBuffer, ITextSnapshot, ITextSnapshotLine) over the text of a StringTextLines.
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

public class FakeTextBuffer : TextBufferStub
{
    public readonly StringTextLines Lines;
    FakeTextSnapshot snapshot;
    public FakeTextBuffer(StringTextLines lines) { Lines = lines; }
    public override PropertyCollection Properties { get; } = new PropertyCollection();
    /// Never raised: edits go through the IVsTextLines side (StringTextLines.Replace).
    public override event System.EventHandler<TextContentChangedEventArgs> Changed { add { Log("ITextBuffer.add_Changed"); } remove { Log("ITextBuffer.remove_Changed"); } }
    public override ITextSnapshot CurrentSnapshot
    {
        get
        {
            Log("ITextBuffer.get_CurrentSnapshot");
            if (snapshot == null || !ReferenceEquals(snapshot.Text, Lines.Text)) snapshot = new FakeTextSnapshot(this, Lines.Text);
            return snapshot;
        }
    }
}

public class FakeTextSnapshot : TextSnapshotStub
{
    public readonly string Text;
    readonly FakeTextBuffer buffer;
    public FakeTextSnapshot(FakeTextBuffer buffer, string text) { this.buffer = buffer; Text = text; }
    public override ITextBuffer TextBuffer => buffer;
    public override int Length => Text.Length;
    public override char this[int position] => Text[position];
    public override string GetText() => Text;
    public override string GetText(int startIndex, int length) => Text.Substring(startIndex, length);
    public override string GetText(Span span) => Text.Substring(span.Start, span.Length);

    // Lines end at "\n" (with a "\r" before it, that is part of the line break too).
    int[] starts;
    int[] Starts()
    {
        if (starts != null) return starts;
        var l = new List<int> { 0 };
        for (int i = 0; i < Text.Length; i++) if (Text[i] == '\n') l.Add(i + 1);
        return starts = l.ToArray();
    }
    public override int LineCount => Starts().Length;
    public override ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
    {
        var st = Starts();
        int start = st[lineNumber], next = lineNumber + 1 < st.Length ? st[lineNumber + 1] : Text.Length, end = next;
        if (end > start && Text[end - 1] == '\n') end--;
        if (end > start && Text[end - 1] == '\r') end--;
        return new FakeTextSnapshotLine(this, lineNumber, start, end - start, next - end);
    }
    public override ITextSnapshotLine GetLineFromPosition(int position)
    {
        int line = System.Array.BinarySearch(Starts(), position);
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
