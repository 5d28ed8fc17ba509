// Stands in for the IDE's WPF editor view behind a text view (IWpfTextViewHost, IWpfTextView), without WPF.
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

public class FakeWpfTextViewHost : WpfTextViewHostStub
{
    readonly FakeWpfTextView view;
    public FakeWpfTextViewHost(FakeWpfTextView view) { this.view = view; }
    public override IWpfTextView TextView => view;
}

public class FakeWpfTextView : WpfTextViewStub
{
    readonly FakeTextBuffer buffer;
    public FakeWpfTextView(FakeTextBuffer buffer) { this.buffer = buffer; }
    public override PropertyCollection Properties { get; } = new PropertyCollection();
    public override ITextBuffer TextBuffer => buffer;
    public override ITextSnapshot TextSnapshot => buffer.CurrentSnapshot;
}
