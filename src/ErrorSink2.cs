using System;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Parser sink used to allow different behavior for intellisense, colorizing and other
/// service features.
/// </summary>
internal sealed class ErrorSink2 : Microsoft.VisualStudio.Package.AuthoringSink
{
    /// <summary>
    /// The <see cref="IVsTextBufferCoordinator"/> used to retrieve other buffers
    /// attached to the same file.
    /// </summary>
    private readonly IVsTextBufferCoordinator bufferCoordinator;

    /// <summary>
    /// Creats a new <see cref="ErrorSink2"/> instance.
    /// </summary>
    /// <param name="reason">The reason for the parsing.</param>
    /// <param name="line">Line index in the source code.</param>
    /// <param name="col">Column index in the source code.</param>
    /// <param name="flags">Parsing flags.</param>
    /// <param name="bufferCoordinator">The <see cref="IVsTextBufferCoordinator"/>.</param>
    public ErrorSink2(Microsoft.VisualStudio.Package.ParseReason reason, int line, int col, int flags, IVsTextBufferCoordinator bufferCoordinator)
        : base(reason, line, col, flags)
    {
        // The base constructor receives only the reason, position and flags, so the coordinator is
        // kept here alongside them.
        this.bufferCoordinator = bufferCoordinator;
    }

    /// <summary>
    /// Add a new hidden region.
    /// </summary>
    /// <param name="region">The <see cref="NewHiddenRegion"/>.</param>
    public override void AddHiddenRegion(Microsoft.VisualStudio.TextManager.Interop.NewHiddenRegion region)
    {
        // Forwards the region to the base sink unchanged.
        base.AddHiddenRegion(region);
    }

    /// <summary>
    /// Adds an error.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="message">The message.</param>
    /// <param name="span">The span.</param>
    /// <param name="severity">Type of error.</param>
    public override void AddError(string fileName, string message, Microsoft.VisualStudio.TextManager.Interop.TextSpan span, Microsoft.VisualStudio.Package.Severity severity, Microsoft.VisualStudio.Shell.TaskCategory category)
    {
        // Forwards to the base sink unchanged, with the same file name, message, span,
        // severity and category.
        base.AddError(fileName, message, span, severity, category);
    }
}
