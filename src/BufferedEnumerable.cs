using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Wraps an enumerable data set, maintaining an internal cache of items as the wrapped sequence
/// is iterated. Useful for preventing redundant enumeration of non-trivial (i.e. IEnumerable-wrapping) sequences.
/// </summary>
/// <typeparam name="T">The type of data the sequence holds.</typeparam>
internal sealed class BufferedEnumerable<T> : IEnumerable<T>
{
    /// <summary>
    /// The enumerator for this list.
    /// </summary>
    private readonly IEnumerator<T> enumerator;

    /// <summary>
    /// Buffer of values from the enumerator which this list has seen.
    /// </summary>
    /// <remarks>
    /// Indexes are presumed to count 1:1 with items from <see cref="enumerator"/>.
    /// </remarks>
    private readonly List<T> cache;

    /// <summary>
    /// The set is per thread, so it only stops the same thread from pulling the source again while
    /// it is already doing so.
    /// </summary>
    [ThreadStatic]
    private static HashSet<BufferedEnumerable<T>> lockedset;

    /// <summary>
    /// Constructs a new pseudo-lazy wrapper.
    /// </summary>
    /// <param name="enumerable">The collection to wrap.</param>
    public BufferedEnumerable(IEnumerable<T> enumerable)
    {
        // The source enumerator is taken once here, and every enumeration is served from it and
        // the cache.
        if (enumerable == null) throw new ArgumentNullException("enumerable");

        var countable = enumerable as System.Collections.ICollection;
        int capacity = (countable != null) ? countable.Count : 0;

        cache = new List<T>(capacity);
        enumerator = enumerable.GetEnumerator();
    }

    /// <summary>
    /// Returns an object which enumerates the wrapped data with this list's special properties.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        // Items already cached are returned first, without touching the source.
        int position = 0;

        while (position < this.cache.Count)
        {
            yield return this.cache[position++];
        }

        if (lockedset == null) lockedset = new HashSet<BufferedEnumerable<T>>();
        // If this thread is already reading the source, for example through nested enumeration,
        // this enumerator ends after the cached items.
        if (!lockedset.Add(this)) yield break;

        try
        {
            // take into account other enumerators consuming our 'enumerator'
            while (position < this.cache.Count || this.Next(16))
            {
                yield return this.cache[position++];
            }
        }
        finally
        {
            // Runs when the loop ends or the caller disposes the enumerator early, so later
            // enumerations can read the source again.
            lockedset.Remove(this);
        }
    }

    /// <summary>
    /// Retrieves the <paramref name="count"/> of items from the IEnumerable.
    /// If <paramref name="count"/> is <see cref="int.MaxValue"/>, all items are retrieved.
    /// </summary>
    /// <returns>Returns whether any item was retrieved.</returns>
    private bool Next(int count)
    {
        int n = 0;
        // Adds at most count items and returns false once the source gives no more.
        while (count-- > 0 && enumerator.MoveNext())
        {
            cache.Add(enumerator.Current);
            n++;
        }
        return n > 0;
    }

    /// <summary>
    /// Grabs the entire remainder of the wrapped enumeration into a list, if it has not 
    /// been exhausted already.
    /// </summary>
    /// <returns>Returns <b>this</b> with all items loaded.</returns>
    internal BufferedEnumerable<T> BufferAll()
    {
        // Reads the source to its end with no reentrancy check, unlike GetEnumerator.
        while (enumerator.MoveNext()) cache.Add(enumerator.Current);
        return this;
    }

    #region IEnumerable Members
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }
    #endregion
}
