// Stands in for the outside HTML schema library: element facts from the schema file beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Devsense.VisualStudio.Html.Schemas
{
    public static class Helpers
    {
        private static HashSet<string> emptyElements;

        /// <summary>
        /// Tells whether the element has no content and no end tag (br, img, ...): marked empty="true" in
        /// Data/Schemas/xhtml.xml beside this assembly.
        /// </summary>
        public static bool IsEmptyHtmlElement(string element)
        {
            if (emptyElements == null)
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "Data", "Schemas", "xhtml.xml");
                emptyElements = new HashSet<string>(XDocument.Load(file).Root.Elements("element")
                    .Where(e => (bool?)e.Attribute("empty") == true).Select(e => (string)e.Attribute("name")), StringComparer.OrdinalIgnoreCase);
            }
            return emptyElements.Contains(element);
        }
    }
}
