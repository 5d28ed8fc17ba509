/// <summary>
/// Scrambles a block of bytes in place by XOR-ing it with a key-derived pseudo-random stream.
/// </summary>
internal static class XorKeystreamHelper
{
    #region XorWithKeystream

    public static byte[] XorWithKeystream(byte[] bkey, byte[] block)
    {
        byte bkey0 = bkey[1];
        int length = block.Length;
        // The seed depends on the block length, so the same key yields different streams for
        // different lengths.
        byte curbk = (byte)(length + 11 ^ bkey0 + 7); //Initial

        uint dkey = (((uint)bkey[0]) | (((uint)bkey[2]) << 8)) + (((uint)curbk) << 3);
        ushort rndkey = 0;

        for (int i = 0; i < length; i++)
        {
            if ((i & 0x1) == 0) // each 2 byte change random key 
            {
                // This is a linear congruential step. Each step supplies two stream bytes from
                // bits 16-31 of dkey, low byte first.
                dkey = dkey * 214013 + 2531011;
                rndkey = (ushort)(dkey >> 16);
            }

            byte val = (byte)rndkey;
            rndkey >>= 8;

            byte old_val = block[i];

            block[i] = (byte)(old_val ^ bkey0 ^ (curbk + 3) ^ val);

            // Chaining on the original byte makes the output depend on the previous input byte, so
            // applying this twice does not undo it.
            curbk = (byte)old_val;

        }

        return block;
    }

    #endregion
}
