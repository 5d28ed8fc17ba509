// Stands in for the outside HTML schema library: the schema's elements, attributes and values.
using System.Collections.Generic;

namespace Devsense.VisualStudio.Html.Schemas
{
    /// <summary>An element of the schema; the schema itself is the root element.</summary>
    public interface IHtmlElement
    {
        string Name { get; }
        /// <summary>The element allowed inside this one under the given name (case-insensitive), or null.</summary>
        IHtmlElement GetChild(string name);
        ICollection<IHtmlElement> GetChildren();
        IHtmlAttribute GetAttribute(string name);
        ICollection<IHtmlAttribute> GetAttributes();
    }

    /// <summary>A loaded schema; its children are the elements that may stand at the top of a page.</summary>
    public interface IHtmlSchema : IHtmlElement
    {
    }

    public interface IHtmlAttribute
    {
        string Name { get; }
        /// <summary>The property's text, or null when the attribute has none.</summary>
        string GetPropertyValue(AttributeProperty property);
        ICollection<IHtmlAttributeValue> GetValues();
    }

    public interface IHtmlAttributeValue
    {
        string Value { get; }
    }

    /// <summary>Properties an attribute can carry, written in the schema file under their names.</summary>
    public enum AttributeProperty
    {
        /// <summary>Names the attribute this one repeats (xml:lang of lang); completion leaves such ones out.</summary>
        Duplicate = 1,
        /// <summary>The kind of the attribute's value (event, url, ...).</summary>
        Type = 20,
    }
}
