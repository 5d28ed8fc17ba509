// Stands in for the outside HTML schema library: loads a schema from its XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Devsense.VisualStudio.Html.Schemas
{
    /// <summary>Gives the schemas kept as XML files (name + ".xml") in one folder.</summary>
    public sealed class Manager
    {
        private readonly string xmlFolder;

        public Manager(string xmlFolder)
        {
            this.xmlFolder = xmlFolder;
        }

        /// <summary>Reads the named schema; throws when its file is missing or malformed.</summary>
        public IHtmlSchema GetSchema(string name)
        {
            return new HtmlSchema(name, XDocument.Load(Path.Combine(xmlFolder, name + ".xml")).Root);
        }

        internal static string[] Split(string list)
        {
            return (list ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    internal class HtmlElement : IHtmlElement
    {
        private readonly Dictionary<string, IHtmlElement> children = new Dictionary<string, IHtmlElement>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IHtmlAttribute> attributes = new Dictionary<string, IHtmlAttribute>(StringComparer.OrdinalIgnoreCase);

        public HtmlElement(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IHtmlElement GetChild(string name)
        {
            return name != null && children.TryGetValue(name, out var child) ? child : null;
        }

        public ICollection<IHtmlElement> GetChildren() => children.Values;

        public IHtmlAttribute GetAttribute(string name)
        {
            return name != null && attributes.TryGetValue(name, out var attribute) ? attribute : null;
        }

        public ICollection<IHtmlAttribute> GetAttributes() => attributes.Values;

        internal void Add(IHtmlElement child) => children[child.Name] = child;

        internal void Add(IHtmlAttribute attribute) => attributes[attribute.Name] = attribute;
    }

    /// <summary>
    /// The file holds &lt;global&gt; attributes (given to every element without global="false"), &lt;group&gt;s
    /// of element names and &lt;element&gt;s with their attributes and children (names, or %group).
    /// </summary>
    internal sealed class HtmlSchema : HtmlElement, IHtmlSchema
    {
        public HtmlSchema(string name, XElement root)
            : base(name)
        {
            var groups = root.Elements("group").ToDictionary(g => (string)g.Attribute("name"), g => Manager.Split(g.Value));
            var global = root.Elements("global").Elements("attribute").Select(a => new HtmlAttribute(a)).ToList();
            var declarations = root.Elements("element").ToList();

            // PHP files mostly hold fragments of a page, so any element may stand at the top.
            foreach (var declaration in declarations)
                Add(new HtmlElement((string)declaration.Attribute("name")));

            foreach (var declaration in declarations)
            {
                var element = (HtmlElement)GetChild((string)declaration.Attribute("name"));
                foreach (var attribute in declaration.Elements("attribute"))
                    element.Add(new HtmlAttribute(attribute));
                if ((bool?)declaration.Attribute("global") != false)
                    foreach (var attribute in global)
                        element.Add(attribute);
                foreach (var child in Manager.Split((string)declaration.Attribute("children")))
                    foreach (var childName in child[0] == '%' ? groups[child.Substring(1)] : new[] { child })
                        element.Add(GetChild(childName) ?? throw new InvalidDataException("Unknown element: " + childName));
            }
        }
    }

    /// <summary>An &lt;attribute&gt;: its name, its values (space separated) and properties as XML attributes.</summary>
    internal sealed class HtmlAttribute : IHtmlAttribute
    {
        private readonly Dictionary<AttributeProperty, string> properties;
        private readonly List<IHtmlAttributeValue> values;

        public HtmlAttribute(XElement declaration)
        {
            Name = (string)declaration.Attribute("name");
            properties = declaration.Attributes().Where(a => a.Name != "name" && a.Name != "values")
                .ToDictionary(a => (AttributeProperty)Enum.Parse(typeof(AttributeProperty), a.Name.LocalName, true), a => a.Value);
            values = Manager.Split((string)declaration.Attribute("values")).Select(v => (IHtmlAttributeValue)new HtmlAttributeValue(v)).ToList();
        }

        public string Name { get; }

        public string GetPropertyValue(AttributeProperty property)
        {
            return properties.TryGetValue(property, out var value) ? value : null;
        }

        public ICollection<IHtmlAttributeValue> GetValues() => values;
    }

    internal sealed class HtmlAttributeValue : IHtmlAttributeValue
    {
        public HtmlAttributeValue(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
