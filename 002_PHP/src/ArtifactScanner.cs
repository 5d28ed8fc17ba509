using System.Collections.Generic;
using HtmlAgilityPack.Artifacts;
using PHP.Core.Parsers;

internal sealed partial class ArtifactScanner
{
    /// <summary>
    /// Yields one artifact per comment or doc comment token; Advance runs before the first end
    /// check, so at least one token is read.
    /// </summary>
    public IEnumerable<IArtifact> EnumerateArtifacts()
    {
        const Tokens commentToken = (Tokens)232;
        const Tokens docCommentToken = (Tokens)233;

        do
        {
            Tokens token = Advance();
            if (token == commentToken || token == docCommentToken)
                yield return ScanArtifact();
        }
        while (!AtEnd());
    }
}
