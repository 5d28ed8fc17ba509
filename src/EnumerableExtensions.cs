using System;
using System.Collections;
using System.Collections.Generic;

using PHP.Core.AST.Analysis;

/// <summary>
/// Defines PhalangerLanguageService-specific extensions to IEnumerable<T> type.
/// </summary>
internal static partial class EnumerableExtensions
{
    /// <summary>
    /// Runs the action for each item in order; an exception from the action stops the loop.
    /// </summary>
    internal static void ForEach<T>(this IEnumerable<T> array, Action<T> action)
    {
        foreach (T val in array) action(val);
    }

    /// <summary>
    /// Wraps IndexOf, so it is ordinal and tells whether the character occurs at least once.
    /// </summary>
    internal static bool Contains(this string str, char val)
    {
        return (str.IndexOf(val) != -1);
    }

    /// <summary>
    /// Return union of IEnumerables or created new special one or optimize new one when the first init by other.
    /// </summary>
    internal static IEnumerable<T> Concat<T>(this IEnumerable<T> first, IEnumerable<T> second)
    {
        // Returns the other sequence itself rather than a copy, so later changes to it show
        // through.
        if (first.IsKnownEmpty()) return second;
        if (second.IsKnownEmpty()) return first;

        // An existing chain is extended instead of nested; only the exact type counts, not
        // subclasses.
        if (first.GetType() == typeof(ChainedEnumerable<T>))
        {
            return ((ChainedEnumerable<T>)first).Append(second);
        }

        if (second.GetType() == typeof(ChainedEnumerable<T>))
        {
            return ((ChainedEnumerable<T>)second).Prepend(first);
        }

        var r = new ChainedEnumerable<T>();
        r.Add(first);
        r.Add(second);
        return r;
    }

    /// <summary>
    /// Return IEnumerable transformed by List or created new special one or optimize new one when the first init by other or has only Count 0.
    /// </summary>
    internal static IEnumerable<T> ConcatList<T>(this IEnumerable<T> first, List<T> second)
    {
        // Unlike Concat, the list is not checked for a known empty state, so a null list throws on
        // Count.
        if (first.IsKnownEmpty()) return second;

        if (second.Count == 0) return first;

        if (first.GetType() == typeof(ChainedEnumerable<T>))
        {
            return ((ChainedEnumerable<T>)first).Append(second);
        }

        var r = new ChainedEnumerable<T>();
        r.Add(first);
        r.Add(second);
        return r;
    }

    /// <summary>
    /// True only when emptiness is certain without enumerating: null, the shared empty symbol set,
    /// or a non-generic collection with Count 0.
    /// </summary>
    static bool IsKnownEmpty<T>(this IEnumerable<T> first)
    {
        if (first == null) return true;
        if (object.ReferenceEquals(first, BaseSymbol.EmptySymbols)) return true;
        var c = first as ICollection;
        if (c != null && c.Count == 0) return true;

        return false;
    }

    /// <summary>
    /// If it is not IList transply it to List. Otherwise return itself.
    /// </summary>
    internal static IEnumerable<T> AsBuffered<T>(this IEnumerable<T> enumerable)
    {
        if (enumerable == null) throw new ArgumentNullException("enumerable");
        // Lists and already buffered sequences can be enumerated again cheaply, so they are
        // returned as they are.
        if (enumerable.GetType() == typeof(BufferedEnumerable<T>) || enumerable is IList) return enumerable;
        return new BufferedEnumerable<T>(enumerable);
    }

    /// <summary>
    /// Reads the whole sequence till its end and returns self.
    /// </summary>
    internal static IEnumerable<T> Materialize<T>(this IEnumerable<T> enumerable)
    {
        // Only buffered sequences are read to the end; every other sequence is returned without
        // being enumerated.
        if (enumerable.GetType() == typeof(BufferedEnumerable<T>))
        {
            ((BufferedEnumerable<T>)enumerable).BufferAll();
        }
        return enumerable;
    }

    internal static Dictionary<K, T> ToDictionaryBy<K, T>(this IEnumerable<T> enumerable, Func<T, K> keyCreator)
    {
        if (enumerable == null) throw new ArgumentNullException("enumerable");
        if (keyCreator == null) throw new ArgumentNullException("keyCreator");

        // Preallocates when the count is known; a duplicate key keeps the last item instead of
        // throwing.
        int capacity = (enumerable is ICollection) ? ((ICollection)enumerable).Count : 0;
        var creation = new Dictionary<K, T>(capacity);
        foreach (T item in enumerable)
        {
            creation[keyCreator(item)] = item;
        }

        return creation;
    }
}
