using System;
using System.IO;

namespace SELLEVEX
{
    /// <summary>
    /// Reads the chunked files of an archive (a collection's or key/value set's "deltas" and
    /// "values"): each chunk is its length as 4 bytes in machine byte order (BitConverter), then its
    /// bytes, as Archive writes them.
    /// </summary>
    public static class WorldChunkedFile
    {
        /// <summary>
        /// Hands each chunk of aStream, in order, to aOnChunk; a stream that ends inside a chunk
        /// throws EndOfStreamException.
        /// </summary>
        public static void ParseStream2(Stream aStream, Action<byte[]> aOnChunk)
        {
            byte[] lLength = new byte[sizeof(uint)];
            int lRead;
            while ((lRead = aStream.ReadAtLeast(lLength, lLength.Length, false)) > 0)
            {
                if (lRead < lLength.Length)
                    throw new EndOfStreamException("chunk length cut off");
                byte[] lChunk = new byte[BitConverter.ToUInt32(lLength, 0)];
                aStream.ReadExactly(lChunk);
                aOnChunk(lChunk);
            }
        }
    }
}
