/*
 * Passes compiler errors to the editor: each error the compiler adds is converted to a zero-based
 * text span and an editor severity and handed to the wrapped authoring sink, while a running count
 * of reported errors is kept for GetErrorCount.
 */
using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;

/// <summary>
/// Forwards compiler errors to the editor's authoring sink.
/// </summary>
internal sealed class AuthoringErrorSink : ErrorSink
{
    private AuthoringSink sink;
    private int errorCount;

    public AuthoringErrorSink(AuthoringSink sink)
    {
        this.sink = sink;
    }

    public int GetErrorCount()
    {
        return errorCount;
    }

    /// <summary>
    /// Fatal errors are shown as ordinary errors; every severity other than error, warning and
    /// fatal error becomes a hint.
    /// </summary>
    private Severity ToSeverity(ErrorSeverity severity)
    {
        switch (severity.Value)
        {
            case ErrorSeverity.Values.Error:
                return Severity.Error;
            case ErrorSeverity.Values.Warning:
                return Severity.Warning;
            case ErrorSeverity.Values.FatalError:
                return Severity.Error;
            default:
                return Severity.Hint;
        }
    }

    /// <summary>
    /// The error id and group are not passed on; only path, message, position and severity reach
    /// the sink.
    /// </summary>
    protected override bool Add(int id, string message, ErrorSeverity severity, int group, string fullPath, ErrorPosition pos)
    {
        return ReportError(fullPath, message, pos, severity);
    }

    public bool ReportError(string path, string message, ErrorPosition position, ErrorSeverity severity)
    {
        // An invalid position leaves the span all zero, placing the error at the very start of the
        // file.
        TextSpan span = default(TextSpan);
        if (position.IsValid)
        {
            // Compiler positions are one-based: start line and column are shifted to zero-based
            // and clamped at 0, the end line is shifted, and the end column is kept as is, so a
            // token in columns 5 to 7 gets start index 4 and end index 7, one past its last
            // zero-based column.
            span.iStartLine = Math.Max(0, position.FirstLine - 1);
            span.iStartIndex = Math.Max(0, position.FirstColumn - 1);
            span.iEndLine = position.LastLine - 1;
            span.iEndIndex = position.LastColumn;
        }

        sink.AddError(path, message, span, ToSeverity(severity));
        // Every report is counted, and true is always returned.
        errorCount++;
        return true;
    }
}
