using System;
using System.Collections.Generic;
using PHP.Core.AST.Analysis;
using PHP.Core.AST;
using System.Xml;
using Microsoft.VisualStudio.TextManager.Interop;

internal static class NamespaceExtensions
{
    #region Methods

    /// <summary>
    /// Decomposes namespaces to single elements including all intermediate namespaces.
    /// E.g. &lt;code&gt;Foo\Bah\Bla&lt;/code&gt; is decomposed to &lt;code&gt;Foo, Foo\Bah, Foo\Bah\Bla&lt;/code&gt;.
    /// </summary>
    /// <param name="namespaces">A <see cref="HashSet{T}">set</see> of strings that is used to store
    /// the decomposed namespaces.</param>
    /// <param name="namespaceName">The namespace to be decomposed.</param>
    /// <returns>A bool indicating whether a new element has been added to the set.</returns>
    /// <example>
    /// <code>
    /// HashSet&lt;string&gt; enteredElements = new HashSet&lt;string&gt;(EqualityComparer&lt;string&gt;.Default);
    /// string str = "Foo\Bah\Bla";
    /// enteredElements.AddWithParentNamespaces(str);
    /// </code>
    /// </example>
    public static bool AddWithParentNamespaces(this HashSet<string> namespaces, string namespaceName)
    {
        var added = false;

        // Stops at the first prefix already in the set, since its parents were added along with
        // it. For "Foo\Bah\Bla" the set gets "Foo\Bah\Bla", "Foo\Bah" and "Foo".
        while (!string.IsNullOrEmpty(namespaceName) && namespaces.Add(namespaceName))
        {
            added = true;

            int lastBackSlashIndex = namespaceName.LastIndexOf('\\');
            if (lastBackSlashIndex == -1)
                break;

            namespaceName = namespaceName.Remove(lastBackSlashIndex);
        }

        return added;
    }

    /// <summary>
    /// Decomposes the namespace of an element to single elements including all intermediate namespaces.
    /// </summary>
    /// <param name="namespaces">A <see cref="HashSet{T}">set</see> of strings that is used to store
    /// the decomposed namespaces.</param>
    /// <param name="symbol">The <see cref="BaseSymbol"/> whose namespace will be decomposed.</param>
    /// <returns>A bool indicating whether a new element has been added to the set.</returns>
    public static bool AddWithParentNamespaces(this HashSet<string> namespaces, BaseSymbol symbol)
    {
        if (symbol != null)
        {
            // The backslash is found in the lowercase name but cut from the original name, so both
            // are assumed to be the same length.
            int lastBackSlashIndex = symbol.GetLowerName().LastIndexOf('\\');

            if (lastBackSlashIndex != -1)
                return AddWithParentNamespaces(namespaces, symbol.GetName().Remove(lastBackSlashIndex));
        }

        return false;
    }

    /// <summary>
    /// Gets the namespace of a <see cref="BaseSymbol"/>.
    /// </summary>
    /// <param name="value">The <see cref="BaseSymbol"/> whose namespace will be returned.</param>
    /// <returns>The namespace of the current element or <see cref="string.Empty"/> if the element is not
    /// a function, method, type or constant.</returns>
    public static string GetNamespace(this BaseSymbol value)
    {
        string namespaceName = string.Empty;

        // Only functions, methods, types and constants have a namespace. Everything else gives an
        // empty string.
        if (SymbolFlags.HasAnyOf(value.GetSymbolTypes(), BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Constant))
        {
            string name = value.GetName();
            int lastBackSlashIndex = name.LastIndexOf('\\');

            if (lastBackSlashIndex != -1)
                namespaceName = name.Remove(lastBackSlashIndex);
        }

        return namespaceName;
    }

    /// <summary>
    /// Reads the trimmed text of the first matching element in the snippet file.
    /// </summary>
    /// <param name="expansionInfo">Represents an available code snippet.</param>
    /// <returns>The trimmed text, or null if it cannot be read.</returns>
    public static string ReadExpansionTagText(this VsExpansion? expansionInfo)
    {
        if (expansionInfo.HasValue)
        {
            string snippetPath = expansionInfo.Value.path;

            try
            {
                XmlDocument doc = new XmlDocument();
                // Setting the resolver to null stops the load from fetching external DTDs or
                // entities.
                doc.XmlResolver = null;
                doc.Load(snippetPath);
                XmlNodeList nodes = doc.DocumentElement.GetElementsByTagName(StringTable.GetString(1632534872));
                if (nodes != null && nodes.Count > 0)
                    return nodes[0].InnerText.Trim();
            }
            catch
            {
            }
        }

        return null;
    }

    #endregion
}
