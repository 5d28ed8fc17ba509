/*
 * Returns a list's last item, or the element type's default when empty.
 */
using System.Collections.Generic;

internal static class ListExtensions
{
    public static T LastItemOrDefault<T>(this List<T> m)
    {
        return (m.Count > 0) ? m[m.Count - 1] : default(T);
    }
}
