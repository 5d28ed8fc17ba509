/*
 * Base class for documentation readers, which report summary, return and parameter text through
 * callbacks.
 */
using System;

internal abstract class DocCommentSource
{
    #region Methods

    public abstract void ReadDocumentation(Action<string> onSummary, Action<string, string> onReturns, Action<string, string, string> onParam);

    #endregion
}
