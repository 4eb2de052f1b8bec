namespace Universal.Common
{
    /// <summary>
    /// Static class for bitwise rotations.
    /// </summary>
    public static class Rotate
    {
        /// <summary>
        /// Rotates the bits of an integer one place to the left.
        /// </summary>
        /// <param name="x">The integer.</param>
        /// <returns></returns>
        public static int RotateLeft( int x )
        {
            return RotateLeft( x, 1 );
        }

        /// <summary>
        /// Rotates the bits of an integer number of places to the left.
        /// </summary>
        /// <param name="x">The integer.</param>
        /// <param name="bits">The numbers of bits to rotate.</param>
        /// <returns></returns>
        public static int RotateLeft( int x, int bits )
        {
            // The right shift goes through uint so the vacated high bits fill with zeros, not
            // copies of the sign bit. Example: bit pattern 0x80000001 rotated by 1 gives
            // 0x00000003. C# masks shift counts to five bits, so bits of 0 or 32 return x
            // unchanged.
            return (x << bits) | (int)(((uint)x) >> (32 - bits));
        }

        /// <summary>
        /// Rotates the bits of an integer one place to the right.
        /// </summary>
        /// <param name="x">The integer.</param>
        /// <returns></returns>
        public static int RotateRight( int x )
        {
            return RotateRight( x, 1 );
        }

        /// <summary>
        /// Rotates the bits of an integer number of places to the right.
        /// </summary>
        /// <param name="x">The integer.</param>
        /// <param name="bits">The numbers of bits to rotate.</param>
        /// <returns></returns>
        public static int RotateRight( int x, int bits )
        {
            // The unsigned cast keeps the sign bit from spreading. Example: RotateRight(1, 1)
            // gives int.MinValue, bit pattern 0x80000000.
            return (int)(((uint)x) >> bits) | (x << (32 - bits));
        }
    }
}
