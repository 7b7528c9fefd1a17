/*
 * Computes the MD5 digest of a byte array or of a stream's contents. The input is padded to a
 * multiple of 64 bytes, with its bit length at the end. ProcessBlock then mixes each 64-byte block
 * into four 32-bit state words, and the final words are copied out as the 16-byte hash. All state
 * is held in locals, so calls share nothing.
 */
using System;
using System.IO;

namespace TalraVan.Utils
{
    public class MD5Hash
    {
        /// <summary>
        /// The whole stream is read into memory first, so memory use grows with the stream's
        /// length.
        /// </summary>
        public static byte[] ComputeMD5(Stream stream) => ComputeMD5(StreamToByteArray(stream));

        public static byte[] ComputeMD5(byte[] input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            // These are the four fixed MD5 starting words. Every call starts from them, so the
            // same input always gives the same hash.
            uint[] state = new uint[4];
            state[0] = 0x67452301;
            state[1] = 0xEFCDAB89;
            state[2] = 0x98BADCFE;
            state[3] = 0x10325476;

            byte[] block = PadMessage(input);

            for (int chunkOffset = 0; chunkOffset < block.Length; chunkOffset += 64)
                ProcessBlock(block, chunkOffset, state);

            byte[] result = new byte[16];
            // Copies the four state words out as 16 bytes in memory order: a, then b, c and d.
            Buffer.BlockCopy(state, 0, result, 0, 16);
            return result;
        }

        private static byte[] PadMessage(byte[] input)
        {
            int messageLength = input.Length;
            ulong bitLength = (ulong)messageLength * 8;

            // Leaves room for the data, the 0x80 marker and the 8-byte length, rounded up to 64.
            // For 3 bytes, (3+72)/64*64 = 64. For 55 bytes the result is still 64. For 56 bytes it
            // is (56+72)/64*64 = 128. An empty input gives 64.
            int paddedLength = ((messageLength + 8 + 64) / 64) * 64;
            byte[] padded = new byte[paddedLength];
            Array.Copy(input, 0, padded, 0, messageLength);
            // The zero bytes between the marker and the length come from the new array.
            padded[messageLength] = 0x80;

            // The bit length is written low byte first into the last eight bytes.
            for (int i = 0; i < 8; i++)
                padded[paddedLength - 8 + i] = (byte)(bitLength >> (i * 8));

            return padded;
        }

        private static void ProcessBlock(byte[] block, int offset, uint[] state)
        {
            uint[] X = new uint[16];
            // Splits the 64-byte block into sixteen 32-bit words, which the rounds pick in
            // different orders.
            for (int i = 0; i < 16; i++)
                X[i] = BitConverter.ToUInt32(block, offset + i * 4);

            uint a = state[0];
            uint b = state[1];
            uint c = state[2];
            uint d = state[3];

            // There are four rounds of sixteen steps. Each round has its own mixing function (F,
            // G, H, I), word order, shift amounts and added constants, and each step updates a, b,
            // c or d in turn.
            a = FF(a, b, c, d, X[0], 7, 0xD76AA478);
            d = FF(d, a, b, c, X[1], 12, 0xE8C7B756);
            c = FF(c, d, a, b, X[2], 17, 0x242070DB);
            b = FF(b, c, d, a, X[3], 22, 0xC1BDCEEE);
            a = FF(a, b, c, d, X[4], 7, 0xF57C0FAF);
            d = FF(d, a, b, c, X[5], 12, 0x4787C62A);
            c = FF(c, d, a, b, X[6], 17, 0xA8304613);
            b = FF(b, c, d, a, X[7], 22, 0xFD469501);
            a = FF(a, b, c, d, X[8], 7, 0x698098D8);
            d = FF(d, a, b, c, X[9], 12, 0x8B44F7AF);
            c = FF(c, d, a, b, X[10], 17, 0xFFFF5BB1);
            b = FF(b, c, d, a, X[11], 22, 0x895CD7BE);
            a = FF(a, b, c, d, X[12], 7, 0x6B901122);
            d = FF(d, a, b, c, X[13], 12, 0xFD987193);
            c = FF(c, d, a, b, X[14], 17, 0xA679438E);
            b = FF(b, c, d, a, X[15], 22, 0x49B40821);

            a = GG(a, b, c, d, X[1], 5, 0xF61E2562);
            d = GG(d, a, b, c, X[6], 9, 0xC040B340);
            c = GG(c, d, a, b, X[11], 14, 0x265E5A51);
            b = GG(b, c, d, a, X[0], 20, 0xE9B6C7AA);
            a = GG(a, b, c, d, X[5], 5, 0xD62F105D);
            d = GG(d, a, b, c, X[10], 9, 0x02441453);
            c = GG(c, d, a, b, X[15], 14, 0xD8A1E681);
            b = GG(b, c, d, a, X[4], 20, 0xE7D3FBC8);
            a = GG(a, b, c, d, X[9], 5, 0x21E1CDE6);
            d = GG(d, a, b, c, X[14], 9, 0xC33707D6);
            c = GG(c, d, a, b, X[3], 14, 0xF4D50D87);
            b = GG(b, c, d, a, X[8], 20, 0x455A14ED);
            a = GG(a, b, c, d, X[13], 5, 0xA9E3E905);
            d = GG(d, a, b, c, X[2], 9, 0xFCEFA3F8);
            c = GG(c, d, a, b, X[7], 14, 0x676F02D9);
            b = GG(b, c, d, a, X[12], 20, 0x8D2A4C8A);

            a = HH(a, b, c, d, X[5], 4, 0xFFFA3942);
            d = HH(d, a, b, c, X[8], 11, 0x8771F681);
            c = HH(c, d, a, b, X[11], 16, 0x6D9D6122);
            b = HH(b, c, d, a, X[14], 23, 0xFDE5380C);
            a = HH(a, b, c, d, X[1], 4, 0xA4BEEA44);
            d = HH(d, a, b, c, X[4], 11, 0x4BDECFA9);
            c = HH(c, d, a, b, X[7], 16, 0xF6BB4B60);
            b = HH(b, c, d, a, X[10], 23, 0xBEBFBC70);
            a = HH(a, b, c, d, X[13], 4, 0x289B7EC6);
            d = HH(d, a, b, c, X[0], 11, 0xEAA127FA);
            c = HH(c, d, a, b, X[3], 16, 0xD4EF3085);
            b = HH(b, c, d, a, X[6], 23, 0x04881D05);
            a = HH(a, b, c, d, X[9], 4, 0xD9D4D039);
            d = HH(d, a, b, c, X[12], 11, 0xE6DB99E5);
            c = HH(c, d, a, b, X[15], 16, 0x1FA27CF8);
            b = HH(b, c, d, a, X[2], 23, 0xC4AC5665);

            a = II(a, b, c, d, X[0], 6, 0xF4292244);
            d = II(d, a, b, c, X[7], 10, 0x432AFF97);
            c = II(c, d, a, b, X[14], 15, 0xAB9423A7);
            b = II(b, c, d, a, X[5], 21, 0xFC93A039);
            a = II(a, b, c, d, X[12], 6, 0x655B59C3);
            d = II(d, a, b, c, X[3], 10, 0x8F0CCC92);
            c = II(c, d, a, b, X[10], 15, 0xFFEFF47D);
            b = II(b, c, d, a, X[1], 21, 0x85845DD1);
            a = II(a, b, c, d, X[8], 6, 0x6FA87E4F);
            d = II(d, a, b, c, X[15], 10, 0xFE2CE6E0);
            c = II(c, d, a, b, X[6], 15, 0xA3014314);
            b = II(b, c, d, a, X[13], 21, 0x4E0811A1);
            a = II(a, b, c, d, X[4], 6, 0xF7537E82);
            d = II(d, a, b, c, X[11], 10, 0xBD3AF235);
            c = II(c, d, a, b, X[2], 15, 0x2AD7D2BB);
            b = II(b, c, d, a, X[9], 21, 0xEB86D391);

            // The block's result is added to the running state, not put in its place, so each
            // block depends on every block before it.
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }

        private static uint F(uint x, uint y, uint z) => (x & y) | (~x & z);
        private static uint G(uint x, uint y, uint z) => (x & z) | (y & ~z);
        private static uint H(uint x, uint y, uint z) => x ^ y ^ z;
        private static uint I(uint x, uint y, uint z) => y ^ (x | ~z);
        /// <summary>
        /// The shifts used here are always between 4 and 23, so neither shift reaches 32.
        /// </summary>
        private static uint RotateLeft(uint x, int n) => (x << n) | (x >> (32 - n));

        /// <summary>
        /// All additions wrap modulo 2^32 in the default unchecked context, which MD5 relies on. In
        /// a checked context they would throw OverflowException.
        /// </summary>
        private static uint FF(uint a, uint b, uint c, uint d, uint x, int s, uint t) => b + RotateLeft(a + F(b, c, d) + x + t, s);
        private static uint GG(uint a, uint b, uint c, uint d, uint x, int s, uint t) => b + RotateLeft(a + G(b, c, d) + x + t, s);
        private static uint HH(uint a, uint b, uint c, uint d, uint x, int s, uint t) => b + RotateLeft(a + H(b, c, d) + x + t, s);
        private static uint II(uint a, uint b, uint c, uint d, uint x, int s, uint t) => b + RotateLeft(a + I(b, c, d) + x + t, s);

        public static byte[] StreamToByteArray(Stream sourceStream)
        {
            if (!sourceStream.CanRead)
                throw new ArgumentException("Stream cannot be read", nameof(sourceStream));

            // A MemoryStream is copied whole from the start, whatever its Position. Any other
            // stream is read from its current position to the end.
            if (sourceStream is MemoryStream memoryStream)
                return memoryStream.ToArray();

            using (var res = new MemoryStream())
            {
                sourceStream.CopyTo(res);
                return res.ToArray();
            }
        }
    }
}
