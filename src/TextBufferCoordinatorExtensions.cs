/*
 * Wraps the coordinator's span mapping between the primary document and the secondary buffer in
 * extension methods. Positions are mapped as zero-width spans. Depending on the method, a failed
 * mapping throws, falls back to the input span, or is returned as an HRESULT. A null coordinator
 * means no mapping: positions and spans pass through unchanged and report success.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using PHP.VisualStudio.PhalangerLanguageService;

internal static class TextBufferCoordinatorExtensions
{
    public static int MapPrimaryToSecondaryPosition(this IVsTextBufferCoordinator coord, ref int line, ref int column, bool throwOnFailure)
    {
        if (coord == null)
            return VSConstants.S_OK;

        TextSpan span = new TextSpan();
        span.iStartLine = line;
        span.iStartIndex = column;
        span.iEndLine = line;
        span.iEndIndex = column;
        TextSpan[] spans = new TextSpan[1];
        int hr = coord.MapPrimaryToSecondarySpan(span, spans);
        // Line and column are written before hr is checked, so a failed mapping still changes
        // them.
        line = spans[0].iStartLine;
        column = spans[0].iStartIndex;

        // Without throwOnFailure, the caller must check the returned HRESULT.
        if (throwOnFailure)
            ErrorHandler.ThrowOnFailure(hr);

        return hr;
    }

    public static int MapSecondaryToPrimaryPosition(this IVsTextBufferCoordinator coord, ref int line, ref int column, bool throwOnFailure)
    {
        if (coord == null)
            return VSConstants.S_OK;

        TextSpan span = new TextSpan();
        span.iStartLine = line;
        span.iStartIndex = column;
        span.iEndLine = line;
        span.iEndIndex = column;
        TextSpan[] spans = new TextSpan[1];
        int hr = coord.MapSecondaryToPrimarySpan(span, spans);
        line = spans[0].iStartLine;
        column = spans[0].iStartIndex;

        if (throwOnFailure)
            ErrorHandler.ThrowOnFailure(hr);

        return hr;
    }

    public static TextSpan MapPrimaryToSecondarySpan(this IVsTextBufferCoordinator coord, TextSpan span)
    {
        if (coord == null)
            return span;

        TextSpan[] secondary = new TextSpan[1];
        // A failed mapping throws here instead of returning the input.
        ErrorHandler.ThrowOnFailure(coord.MapPrimaryToSecondarySpan(span, secondary));
        return secondary[0];
    }

    public static TextSpan MapSecondaryToPrimarySpan(this IVsTextBufferCoordinator coord, TextSpan span)
    {
        if (coord == null)
            return span;

        TextSpan[] primary = new TextSpan[1];
        ErrorHandler.ThrowOnFailure(coord.MapSecondaryToPrimarySpan(span, primary));
        return primary[0];
    }

    /// <summary>
    /// A failed mapping returns the input span unchanged instead of throwing.
    /// </summary>
    public static TextSpan TryMapSecondaryToPrimarySpan(this IVsTextBufferCoordinator coord, TextSpan span)
    {
        if (coord == null)
            return span;

        TextSpan[] primary = new TextSpan[1];

        if (ErrorHandler.Succeeded(coord.MapSecondaryToPrimarySpan(span, primary)))
            return primary[0];
        else
            return span;
    }

    /// <summary>
    /// Maps only spans[0] and writes the result back into the same array, replacing the caller's
    /// span.
    /// </summary>
    public static int MapSecondaryToPrimarySpanInPlace(this IVsTextBufferCoordinator coord, TextSpan[] spans, bool throwOnFailure)
    {
        if (coord == null)
            return VSConstants.S_OK;

        TextSpan span = spans[0];
        int hr = coord.MapSecondaryToPrimarySpan(span, spans);

        if (throwOnFailure)
            ErrorHandler.ThrowOnFailure(hr);

        return hr;
    }

    /// <summary>
    /// If the buffer cannot be obtained, this throws rather than returning null.
    /// </summary>
    public static IVsTextLines GetPrimaryTextLines(this IVsTextBufferCoordinator coord)
    {
        IVsTextLines textLines;
        ErrorHandler.ThrowOnFailure(coord.GetPrimaryBuffer(out textLines));
        return textLines;
    }

    public static IVsTextLines GetSecondaryTextLines(this IVsTextBufferCoordinator coord)
    {
        IVsTextLines textLines;
        ErrorHandler.ThrowOnFailure(coord.GetSecondaryBuffer(out textLines));
        return textLines;
    }
}
