using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;

/// <summary>
/// Container of data bound to lang tree elements.
/// </summary>
internal static class ElementDataStore
{
    /// <summary>
    /// Each thread has its own table, so data bound on one thread cannot be seen from another, and
    /// Reset clears only the calling thread's table.
    /// </summary>
    [System.ThreadStatic]
    static Dictionary<LangElement, TypeValueCache> elements;

    /// <summary>
    /// Drops collection of bound data.
    /// </summary>
    public static void Reset()
    {
        elements = null;
    }

    /// <summary>
    /// Gets <see cref="TypeValueCache"/> associated with given element.
    /// </summary>
    public static TypeValueCache GetData(this LangElement element)
    {
        // The table is created lazily, so it is rebuilt on the first lookup after a Reset.
        if (elements == null)
        {
            elements = new Dictionary<LangElement, TypeValueCache>();
        }

        TypeValueCache result;
        // A lookup never returns null; an element seen for the first time gets a new empty cache
        // that stays for later lookups.
        if (!elements.TryGetValue(element, out result))
        {
            elements[element] = result = new TypeValueCache();
        }

        return result;
    }
}
