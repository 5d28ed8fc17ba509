// Stands in for the IDE's buffer coordinator (IVsTextBufferCoordinator): a page's buffer, the secondary buffer of the code it contains, and the spans that map onto each other.
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

public class FakeBufferCoordinator : IVsTextBufferCoordinator
{
    readonly IVsTextLines primary, secondary;
    readonly TextSpanPair[] mappings;   // span1 in the primary buffer, span2 in the secondary one

    public FakeBufferCoordinator(IVsTextLines primary, IVsTextLines secondary, params TextSpanPair[] mappings)
    {
        this.primary = primary; this.secondary = secondary; this.mappings = mappings;
    }

    public int GetPrimaryBuffer(out IVsTextLines ppBuffer) { ppBuffer = primary; return 0; }
    public int GetSecondaryBuffer(out IVsTextLines ppBuffer) { ppBuffer = secondary; return 0; }
    public int MapPrimaryToSecondarySpan(TextSpan tsPrimary, TextSpan[] ptsSecondary) => Map(tsPrimary, ptsSecondary, true);
    public int MapSecondaryToPrimarySpan(TextSpan tsSecondary, TextSpan[] ptsPrimary) => Map(tsSecondary, ptsPrimary, false);

    /// A span within one mapped span moves with it to the other buffer; a span outside all of them has no mapping.
    int Map(TextSpan span, TextSpan[] result, bool toSecondary)
    {
        foreach (var pair in mappings)
        {
            TextSpan from = toSecondary ? pair.span1 : pair.span2, to = toSecondary ? pair.span2 : pair.span1;
            if (!Within(from, span.iStartLine, span.iStartIndex) || !Within(from, span.iEndLine, span.iEndIndex)) continue;
            result[0] = span;
            Move(from, to, ref result[0].iStartLine, ref result[0].iStartIndex);
            Move(from, to, ref result[0].iEndLine, ref result[0].iEndIndex);
            return 0;
        }
        return VSConstants.E_FAIL;
    }
    static bool Within(TextSpan s, int line, int index) =>
        (line > s.iStartLine || line == s.iStartLine && index >= s.iStartIndex) && (line < s.iEndLine || line == s.iEndLine && index <= s.iEndIndex);
    static void Move(TextSpan from, TextSpan to, ref int line, ref int index)
    {
        if (line == from.iStartLine) index += to.iStartIndex - from.iStartIndex;
        line += to.iStartLine - from.iStartLine;
    }

    public int SetBuffers(IVsTextLines pPrimaryBuffer, IVsTextLines pSecondaryBuffer) => VSConstants.E_NOTIMPL;
    public int SetSpanMappings(int cSpans, NewSpanMapping[] rgSpans) => VSConstants.E_NOTIMPL;
    public int EnableReplication(uint bcrd, int fEnable) => VSConstants.E_NOTIMPL;
    public int GetMappingOfPrimaryPosition(int lPosition, TextSpan[] ptsPrimary, TextSpan[] ptsSecondary) => VSConstants.E_NOTIMPL;
    public int SetBufferMappingModes(uint bcmmPrimary, uint bcmmSecondary) => VSConstants.E_NOTIMPL;
    public int EnumSpans(ref IVsEnumBufferCoordinatorSpans ppEnum) => VSConstants.E_NOTIMPL;
}
