// Stands in for the outside HTML schema library's HtmlAgilityPack.Artifacts, which HtmlAgilityPack 1.13.1 lacks.
namespace HtmlAgilityPack.Artifacts
{
    /// <summary>A piece of a page that is not HTML (here: a PHP comment), as an artifact scanner yields it.</summary>
    public interface IArtifact
    {
    }
}
