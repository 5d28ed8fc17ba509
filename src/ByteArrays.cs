/// <summary>
/// Byte array helpers.
/// </summary>
internal static class ByteArrays
{
    /// <summary>
    /// Whether both arrays hold the same bytes; two nulls are equal.
    /// </summary>
    public static bool AreEqual(byte[] first, byte[] second)
    {
        if (first == null || second == null)
            return first == second;

        if (first.Length != second.Length)
            return false;

        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
                return false;
        }
        return true;
    }
}
