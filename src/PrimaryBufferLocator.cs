/*
 * Finds the first non-projection buffer beneath a buffer, recursing depth first through the
 * projection source buffers in order.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;

internal static class PrimaryBufferLocator
{
    public static ITextBuffer FindSourceBuffer(ITextBuffer buffer)
    {
        // A buffer of the excluded content type yields null, so the search moves on to its
        // siblings.
        if (string.Equals(buffer.ContentType.TypeName, StringTable.GetString(1632545621), StringComparison.OrdinalIgnoreCase))
            return null;
        IProjectionBuffer projection = buffer as IProjectionBuffer;
        if (projection == null)
            return buffer;
        var sourceBuffers = projection.SourceBuffers;
        for (int i = 0; i < sourceBuffers.Count; i++)
        {
            var found = FindSourceBuffer(sourceBuffers[i]);
            if (found != null) return found;
        }
        return null;
    }
}
