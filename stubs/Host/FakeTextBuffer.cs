// Stands in for the IDE's editor text buffer and its snapshots (ITextBuffer, ITextSnapshot) over the text of a StringTextLines.
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

public class FakeTextBuffer : TextBufferStub
{
    public readonly StringTextLines Lines;
    FakeTextSnapshot snapshot;
    public FakeTextBuffer(StringTextLines lines) { Lines = lines; }
    public override PropertyCollection Properties { get; } = new PropertyCollection();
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
}
