/*
 * Converts 16- and 32-bit unsigned integers to and from bytes in a byte order the caller chooses,
 * at index 0 or at a given index. Store overloads write into an existing array and Fetch overloads
 * read from one, and the shorter overloads just forward with index 0. Nothing checks bounds here,
 * so an array shorter than index plus width throws IndexOutOfRangeException.
 */
using System;

namespace Symbol.BSCR.Internal
{
    internal class StoreFetch
    {
        /// <summary>
        /// The private constructor keeps this holder of static helpers from being created.
        /// </summary>
        private StoreFetch()
        {
        }


        // Store methods for converting number types to byte arrays.
        internal enum Endian { MSBFirst, LSBFirst };
        internal static void StoreUInt16(
            UInt16 ui16, 
            ref Byte[] b,
            Endian e)
        {
            StoreUInt16(ui16, ref b, e, 0);
        }
        /// <summary>
        /// For example, 0x1234 at index 2 writes 0x12 then 0x34 into b[2] and b[3] for MSBFirst,
        /// and 0x34 then 0x12 for LSBFirst. The casts keep only the low 8 bits of each shifted
        /// value.
        /// </summary>
        internal static void StoreUInt16(
            UInt16 ui16,
            ref Byte[] b,
            Endian e,
            int i)
        {
            switch (e)
            {
                case Endian.MSBFirst:
                    b[i + 0] = (byte)(ui16 >> 8);
                    b[i + 1] = (byte)(ui16);
                    break;
                case Endian.LSBFirst:
                    b[i + 1] = (byte)(ui16 >> 8);
                    b[i + 0] = (byte)(ui16);
                    break;
            }
        }

        internal static void StoreUInt32(
            UInt32 ui32,
            ref Byte[] b,
            Endian e)
        {
            StoreUInt32(ui32, ref b, e, 0);
        }
        internal static void StoreUInt32(
            UInt32 ui32,
            ref Byte[] b,
            Endian e,
            int i)
        {
            // For example, 0x01020304 becomes the bytes 01 02 03 04 with MSBFirst and 04 03 02 01
            // with LSBFirst. An Endian value outside the two cases writes nothing.
            switch (e)
            {
                case Endian.MSBFirst:
                    b[i + 0] = (byte)(ui32 >> 24);
                    b[i + 1] = (byte)(ui32 >> 16);
                    b[i + 2] = (byte)(ui32 >> 8);
                    b[i + 3] = (byte)(ui32);
                    break;
                case Endian.LSBFirst:
                    b[i + 3] = (byte)(ui32 >> 24);
                    b[i + 2] = (byte)(ui32 >> 16);
                    b[i + 1] = (byte)(ui32 >> 8);
                    b[i + 0] = (byte)(ui32);
                    break;
            }
        }


        // Fetch methods for getting number types from byte arrays.
        internal static UInt16 FetchUInt16(
            Byte[] b, 
            Endian e)
        {
            return FetchUInt16(b, e, 0);
        }
        /// <summary>
        /// Any Endian value outside the two cases leaves the result at 0.
        /// </summary>
        internal static UInt16 FetchUInt16(
            Byte[] b,
            Endian e,
            int i)
        {
            UInt16 ui16 = 0;

            switch (e)
            {
                case Endian.MSBFirst:
                    ui16 = b[i + 0];
                    ui16 = (UInt16)(ui16 << 8);
                    ui16 = (UInt16)(ui16 | b[i + 1]);
                    break;
                case Endian.LSBFirst:
                    ui16 = b[i + 1];
                    ui16 = (UInt16)(ui16 << 8);
                    ui16 = (UInt16)(ui16 | b[i + 0]);
                    break;
            }
            return ui16;
        }

        internal static UInt32 FetchUInt32(
            Byte[] b, 
            Endian e)
        {
            return FetchUInt32(b, e, 0);
        }
        /// <summary>
        /// Builds the value by shifting left 8 bits and adding the next byte, most significant
        /// first. Adding acts like OR because the low byte is zero after each shift. Bytes 01 02 03
        /// 04 read as 0x01020304 with MSBFirst and as 0x04030201 with LSBFirst.
        /// </summary>
        internal static UInt32 FetchUInt32(
            Byte[] b,
            Endian e,
            int i)
        {
            UInt32 ret = 0;

            switch (e)
            {
                case Endian.MSBFirst:
                    ret = b[i + 0];
                    ret = ret << 8;
                    ret = ret + b[i + 1];
                    ret = ret << 8;
                    ret = ret + b[i + 2];
                    ret = ret << 8;
                    ret = ret + b[i + 3];
                    break;
                case Endian.LSBFirst:
                    ret = b[i + 3];
                    ret = ret << 8;
                    ret = ret + b[i + 2];
                    ret = ret << 8;
                    ret = ret + b[i + 1];
                    ret = ret << 8;
                    ret = ret + b[i + 0];
                    break;
            }
            return ret;
        }
    }
}
