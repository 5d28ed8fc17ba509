using System;

/// <summary>
/// Small array helpers; a null array throws a NullReferenceException on its first use.
/// </summary>
internal static class ArrayExtensions
{
    /// <summary>
    /// Gets the index of the first item in the array satisfying the specified <paramref name="match"/> condition.
    /// If there is no such item, <b>-1</b> is returned.
    /// </summary>
    /// <typeparam name="T">Type of array item.</typeparam>
    /// <param name="array">Array to be searched in.</param>
    /// <param name="match">Condition by which the search takes place.</param>
    public static int FindIndex<T>(this T[] array, Predicate<T> match)
    {
        // A null array fails later, inside the loop, because only the predicate is checked here.
        if (match == null) throw new ArgumentNullException("match");

        for (int i = 0; i < array.Length; i++)
        {
            if (match(array[i]))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Swaps <paramref name="array"/> elements at specified positions.
    /// </summary>
    /// <typeparam name="T">Type of array item.</typeparam>
    /// <param name="array">Array where the swap is done.</param>
    /// <param name="pos1">Zero-based index of first element to swap.</param>
    /// <param name="pos2">Zero-based index of second element to swap.</param>
    public static void Swap<T>(this T[] array, int pos1, int pos2)
    {
        // Equal positions are left alone; out of range positions throw IndexOutOfRangeException.
        if (pos1 != pos2)
        {
            // swap the items
            T item = array[pos1];
            array[pos1] = array[pos2];
            array[pos2] = item;
        }
    }

    /// <summary>
    /// Appends <paramref name="item"/> to the end of <paramref name="array"/>.
    /// Makes a copy of the array and adds the new element.
    /// </summary>
    /// <typeparam name="T">Type of array item.</typeparam>
    /// <param name="array">The array to be extended.</param>
    /// <param name="item">Item to by add to the end of the array.</param>
    /// <returns>A new extended array.</returns>
    public static T[] Append<T>(this T[] array, T item)
    {
        // Every call allocates and copies the whole array, so appending n items one by one costs
        // O(n squared).
        T[] result = new T[array.Length + 1];
        array.CopyTo(result, 0);
        result[result.Length - 1] = item;
        return result;
    }

    /// <summary>
    /// Gets last item of the array or default of <typeparamref name="T"/>/null if the array has no items.
    /// </summary>
    public static T LastOrDefault<T>(this T[] array)
    {
        // An empty array gives default(T), which cannot be told apart from a stored default value.
        return (array.Length > 0) ? array[array.Length - 1] : default(T);
    }
}
