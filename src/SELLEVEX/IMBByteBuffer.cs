/*
 * Reads and writes protobuf-style wire data: base-128 varints, zigzag-signed integers, fixed-size
 * values in the machine byte order used by BitConverter, and length-prefixed strings, bytes, GUIDs
 * and struct arrays. TByteBuffer wraps one byte array with a read cursor fOffset and an end mark
 * fLimit. Every BB_read_* call advances fOffset, so fields must be read in the order they were
 * written. The static BB_* writers each return a fresh array, and the BB_key_* writers put a
 * varint key in front of the value. Callers gather such chunks in TByteBuffers and join them once.
 * TByteBuffers also reads bytes across its chunk list, writes and reads packets framed by a 32-bit
 * length, and scans keys across chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SELLEVEX
{
    /// <summary>
    /// a byte buffer with support for reading protobuffer compatible encoded data
    /// </summary>
    public class TByteBuffer
    {

        #region Constants

        /// <summary>
        /// Wire-type codes kept in the low three bits of every key. Codes 3 and 4 remain only as
        /// obsolete markers, and using them is a compile error.
        /// </summary>
        public const int wtVarInt = 0;
        public const int wt64Bit = 1;
        public const int wtLengthDelimited = 2;
        [Obsolete ("Do not use this const value. Groups are no longer supported.", true)]
        public const int wtStartGroup = 3;
        [Obsolete ("Do not use this const value. Groups are no longer supported.", true)]
        public const int wtEndGroup = 4;
        public const int wt32Bit = 5;

        /// <summary>
        /// Extracts the wire type as key &amp; 7; e.g. key 0x1A (26) gives wire type 2 and tag 26
        /// &gt;&gt; 3 = 3.
        /// </summary>
        public const uint WT_MASK = 7u;
        /// <summary>
        /// Complement of WT_MASK (0xFFFFFFF8): key &amp; this keeps the shifted tag bits and clears
        /// the wire type.
        /// </summary>
        public const uint KEY_WITHOUT_WT_MASK = 4294967288u;

        #endregion

        #region Private fields

        /// <summary>
        /// Backing array; null for an empty buffer, and it can be longer than fLimit because
        /// lowering Limit never shrinks it.
        /// </summary>
        private byte[] fBuffer;
        /// <summary>
        /// Read cursor: index of the next byte the BB_read_* methods consume.
        /// </summary>
        private int fOffset;
        /// <summary>
        /// End of valid data. Remaining is fLimit - fOffset, and CheckedLength bounds
        /// length-prefixed reads against it.
        /// </summary>
        private int fLimit;

        #endregion

        #region Constructors

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aCapacity"></param>
        public TByteBuffer (int aCapacity)
        {
            // A zero or negative capacity yields a null array rather than an empty one, so IsEmpty
            // and the null checks cover both cases.
            fBuffer = (aCapacity > 0) ? new byte[aCapacity] : null;
            fOffset = 0;
            fLimit = fBuffer?.Length ?? 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aBuffer"></param>
        public TByteBuffer (byte[] aBuffer)
        {
            // Wraps the caller's array without copying, so later writes through Buffer or
            // ShiftLeft are visible to the caller.
            fBuffer = aBuffer;
            fOffset = 0;
            fLimit = fBuffer?.Length ?? 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aBuffers"></param>
        public TByteBuffer (params byte[][] aBuffers)
        {
            // Concatenates all chunks into one new array, and null entries count as zero length;
            // e.g. {1,2}, null, {3} gives [1,2,3] with fLimit 3 and fOffset 0.
            int totalLength = 0;
            foreach (byte[] buffer in aBuffers)
            {
                totalLength += buffer?.Length ?? 0;
            }
            fBuffer = totalLength > 0 ? new byte[totalLength] : null;
            foreach (byte[] buffer in aBuffers)
            {
                if ((buffer != null) && (buffer.Length > 0))
                {
                    // fLimit doubles as the write position during the copy and ends equal to the
                    // total length.
                    System.Buffer.BlockCopy (buffer, 0, fBuffer, fLimit, buffer.Length);
                    fLimit += buffer.Length;
                }
            }
        }

        /// <summary>
        /// Same concatenation as the params overload, but a null list yields a null array with
        /// fLimit 0.
        /// </summary>
        public TByteBuffer (List<byte[]> aBuffers)
        {
            int totalLength = 0;
            if (aBuffers != null)
            {
                foreach (byte[] buffer in aBuffers)
                {
                    totalLength += buffer?.Length ?? 0;
                }
                fBuffer = totalLength > 0 ? new byte[totalLength] : null;
                foreach (byte[] buffer in aBuffers)
                {
                    if ((buffer != null) && (buffer.Length > 0))
                    {
                        System.Buffer.BlockCopy (buffer, 0, fBuffer, fLimit, buffer.Length);
                        fLimit += buffer.Length;
                    }
                }
            }
            else
            {
                fBuffer = null;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aStream"></param>
        public TByteBuffer (Stream aStream)
        {
            // MemoryStream.ToArray copies the stream's whole contents, regardless of its current
            // position.
            fBuffer = (aStream as MemoryStream).ToArray ();
            fOffset = 0;
            fLimit = fBuffer?.Length ?? 0;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// 
        /// </summary>
        public byte[] Buffer
        {
            // Exposes the live backing array, not a copy, and it may extend beyond Limit.
            get { return fBuffer; }
        }

        /// <summary>
        /// 
        /// </summary>
        public int Offset
        {
            get { return fOffset; }
            // No range check: the cursor can be placed anywhere, including past Limit, which makes
            // Remaining negative.
            set { fOffset = value; }
        }


        /// <summary>
        /// 
        /// </summary>
        public int Limit
        {
            get { return fLimit; }
            set
            {
                // Raising the limit past the array length resizes the array, keeping existing
                // bytes and zero-filling the rest; a null array is allocated at the requested
                // size. Lowering it only moves the mark.
                if (value > (fBuffer?.Length ?? 0))
                {
                    Array.Resize (ref fBuffer, value);
                }
                fLimit = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public int Remaining
        {
            // Negative when Offset has been moved past Limit.
            get { return fLimit - fOffset; }
        }

        /// <summary>
        /// 
        /// </summary>
        public byte FirstByte
        {
            // Always index 0 of the array, independent of Offset.
            get { return fBuffer[0]; }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public TByteBuffer Copy ()
        {
            // The copy gets an array of exactly Limit bytes and the same cursor; bytes beyond
            // Limit in the source array are not carried over.
            TByteBuffer copy = new TByteBuffer (Limit)
            {
                fOffset = fOffset,
            };
            // The copy's array is null when Limit is zero, so both arrays are checked before
            // copying.
            if ((fBuffer != null) && (copy.fBuffer != null))
            {
                System.Buffer.BlockCopy (fBuffer, 0, copy.fBuffer, 0, Limit);
            }
            return copy;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aMostRightByte"></param>
        public void ShiftLeft (byte aMostRightByte)
        {
            // Slides the whole array, not just up to Limit, one byte left: byte 0 is dropped and
            // the new byte goes at the end; e.g. [1,2,3] with 9 becomes [2,3,9]. Offset and Limit
            // are unchanged.
            if ((fBuffer != null) && (fBuffer.Length > 0))
            {
                System.Buffer.BlockCopy (fBuffer, 1, fBuffer, 0, fBuffer.Length - 1);
                fBuffer[fBuffer.Length - 1] = aMostRightByte;
            }
        }

        /// <summary>
        /// Returns null rather than an instance, so calling a member such as IsEmpty on it throws
        /// NullReferenceException.
        /// </summary>
        public static TByteBuffer Empty
        {
            get => null;
        }

        public bool IsEmpty
        {
            // Tests the array only, not Offset or Limit, so a fully read buffer is still non-empty
            // by this test.
            get { return (fBuffer == null) || (fBuffer.Length == 0); }
        }

        /// <summary>
        /// Drops only this instance's reference; an array passed to the constructor is left as it
        /// was.
        /// </summary>
        public void Clear ()
        {
            fBuffer = null;
            fOffset = 0;
            fLimit = 0;
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Walks key/value pairs from the current Offset up to Limit, consuming the buffer. It adds
        /// one per key plus a value: the number itself for varints, and FingerprintRaw of the bytes
        /// for fixed and length-delimited fields. Other wire types count only the key. Sums wrap on
        /// overflow in C#'s default unchecked context.
        /// </summary>
        public ulong Fingerprint ()
        {
            ulong sum = 0;
            while (Remaining > 0)
            {
                uint key = BB_read_uint32 ();
                // E.g. bytes 08 96 01 are key 8 (wire type 0) and varint 150, so the sum becomes 1
                // + 150 = 151.
                sum++;
                uint wireType = key & 7;
                switch (wireType)
                {
                    case wtVarInt:
                        ulong iVar = BB_read_uint64 ();
                        sum += iVar;
                        break;
                    case wt64Bit:
                        // Fixed-width values are fingerprinted as raw bytes, not as decoded
                        // numbers.
                        byte[] i64Buf = BB_read_raw (8);
                        sum += FingerprintRaw (i64Buf);
                        break;
                    case wtLengthDelimited:
                        // The length prefix is read before the payload. BB_read_raw rejects
                        // lengths beyond Remaining, and it also rejects lengths above
                        // int.MaxValue, which become negative when cast.
                        uint nLen = BB_read_uint32 ();
                        byte[] nBuf = BB_read_raw ((int)nLen);
                        sum += FingerprintRaw (nBuf);
                        break;
                    case wt32Bit:
                        byte[] i32Buf = BB_read_raw (4);
                        sum += FingerprintRaw (i32Buf);
                        break;
                }
            }
            return sum;
        }

        /// <summary>
        /// Packs bytes little-endian into 64-bit words and adds them: byte i lands at bit (i % 8) *
        /// 8, so bytes 0 and 8 share the lowest position; e.g. {1,2} gives 1 + (2 &lt;&lt; 8) =
        /// 513.
        /// </summary>
        private ulong FingerprintRaw (byte[] aBytes)
        {
            ulong sum = 0;
            for (int i = 0; i < aBytes.Length; i++)
            {
                sum += (ulong)aBytes[i] << ((i % 8) * 8);
            }
            return sum;
        }

        /// <summary>
        /// Reads a Uint64 from the buffer.
        /// </summary>
        /// <returns></returns>
        public ulong BB_read_uint64 ()
        {
            // Decodes a base-128 varint: each byte contributes its low seven bits at increasing
            // 7-bit offsets, and a top bit set (>= 128) means another byte follows; e.g. 0x96 0x01
            // gives 0x16 | (1 << 7) = 150.
            int shift = 0;
            ulong b;
            ulong result = 0;
            do
            {
                // Bounded only by the array length, not by Limit; running off the array throws
                // IndexOutOfRangeException.
                b = fBuffer[fOffset++];
                result |= (b & 0x7F) << shift;
                shift += 7;
            } while (b >= 128);
            return result;
        }

        /// <summary>
        /// Reads an Int64 from the buffer.
        /// </summary>
        /// <returns></returns>
        public Int64 BB_read_int64 ()
        {
            // Reverses zigzag encoding: the low bit is the sign and the rest is the magnitude;
            // e.g. 3 gives magnitude 1 with the sign bit set, so -(1 + 1) = -2, and 4 gives 2.
            ulong val = BB_read_uint64 ();
            Int64 value = (Int64)(val >> 1);
            if ((val & 1) == 1)
            {
                value = -(value + 1);
            }
            return value;
        }

        /// <summary>
        /// Reads a Uint32 from the buffer.
        /// </summary>
        /// <returns></returns>
        public uint BB_read_uint32 ()
        {
            // Same loop as BB_read_uint64, accumulating into a uint. It is used for keys and
            // lengths, and the cursor always ends just after the final byte.
            int shift = 0;
            uint b;
            uint result = 0;
            do
            {
                b = fBuffer[fOffset++];
                result |= (b & 0x7Fu) << shift;
                shift += 7;
            } while (b >= 128);
            return result;
        }

        /// <summary>
        /// Reads an Int32 from the buffer.
        /// </summary>
        /// <returns></returns>
        public Int32 BB_read_int32 ()
        {
            // Zigzag decoding as in BB_read_int64; e.g. 1 gives -1 and 2 gives 1.
            uint val = BB_read_uint32 ();
            Int32 value = (Int32)(val >> 1);
            if ((val & 1) == 1)
            {
                value = -(value + 1);
            }
            return value;
        }

        /// <summary>
        /// Reads a fixed size U16 from the buffer.
        /// </summary>
        /// <returns></returns>
        public UInt16 BB_read_uint16 ()
        {
            // Fixed two bytes in BitConverter's byte order, matching BB_uint16; no varint and no
            // Limit check.
            UInt16 value = BitConverter.ToUInt16 (fBuffer, fOffset);
            fOffset += 2;
            return value;
        }

        /// <summary>
        /// Reads a Boolean from the buffer.
        /// </summary>
        /// <returns></returns>
        public Boolean BB_read_bool ()
        {
            // Any nonzero byte reads as true; BB_bool writes 1 or 0.
            return fBuffer[fOffset++] != 0;
        }

        /// <summary>
        /// Reads a Double from the buffer.
        /// </summary>
        /// <returns></returns>
        public double BB_read_double ()
        {
            // Eight raw bytes in BitConverter order, the counterpart of BB_double.
            double value = BitConverter.ToDouble (fBuffer, fOffset);
            fOffset += 8;
            return value;
        }

        /// <summary>
        /// Reads a Single from the buffer.
        /// </summary>
        /// <returns></returns>
        public float BB_read_single ()
        {
            // Four raw bytes, the counterpart of BB_single.
            float value = BitConverter.ToSingle (fBuffer, fOffset);
            fOffset += 4;
            return value;
        }

        /// <summary>
        /// Reads a GUID from the buffer.
        /// </summary>
        /// <returns></returns>
        public Guid BB_read_guid ()
        {
            // Reads a length-prefixed byte array, as BB_guid writes it. The Guid constructor
            // throws unless the array is exactly 16 bytes.
            return new Guid (BB_read_bytes ());
        }

        /// <summary>
        /// Reads a String from the buffer.
        /// </summary>
        /// <returns></returns>
        public String BB_read_string ()
        {
            // The varint length is checked against Remaining before decoding, and a zero length
            // returns an empty string without touching the array.
            int count = CheckedLength (BB_read_uint64 ());
            if (count > 0)
            {
                // Decodes exactly count bytes; Encoding.UTF8 replaces invalid sequences with
                // replacement characters by default.
                string value = Encoding.UTF8.GetString (fBuffer, fOffset, count);
                fOffset += count;
                return value;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Reads a Byte[] from the buffer.
        /// </summary>
        /// <returns></returns>
        public Byte[] BB_read_bytes ()
        {
            // A zero length gives an empty array, and a length above Remaining throws
            // InvalidDataException before anything is allocated.
            int count = CheckedLength (BB_read_uint64 ());
            byte[] value = new byte[count];
            System.Buffer.BlockCopy (fBuffer, fOffset, value, 0, count);
            fOffset += count;
            return value;
        }

        /// <summary>
        /// Reads a T[] from the buffer (assuming that its encoded as length delimited array without specifying the number of elements).
        /// </summary>
        /// <returns></returns>
        public T[] BB_read_vector_data<T> () where T : struct
        {
            // Reinterprets the length-prefixed bytes as T in memory layout. MemoryMarshal.Cast
            // drops a trailing partial element and throws if T contains references.
            return MemoryMarshal.Cast<byte, T> (BB_read_bytes ()).ToArray ();
        }

        public T[] BB_read_vector_raw<T> (int aCount) where T : struct
        {
            // No length prefix: reads aCount times the element size in bytes; e.g. 3 ints take 12
            // bytes.
            int sizeOfT = Marshal.SizeOf (typeof (T));
            return MemoryMarshal.Cast<byte, T> (BB_read_raw (aCount * sizeOfT)).ToArray ();
        }

        /// <summary>
        /// Reads a fixed count of bytes with no prefix. Negative counts and counts above Remaining
        /// throw InvalidDataException.
        /// </summary>
        public byte[] BB_read_raw (int aValueSize)
        {
            if (aValueSize < 0)
            {
                throw new InvalidDataException ("Invalid length (" + aValueSize.ToString () + ") in TByteBuffer");
            }
            CheckedLength ((ulong)aValueSize);
            byte[] value = new byte[aValueSize];
            System.Buffer.BlockCopy (fBuffer, fOffset, value, 0, aValueSize);
            fOffset += aValueSize;
            return value;
        }

        /// <summary>
        /// Checks a decoded length against Remaining and narrows it to int; e.g. with Remaining 5,
        /// a length of 5 passes and 6 throws. A negative Remaining (cursor past Limit) makes every
        /// length fail.
        /// </summary>
        private int CheckedLength (ulong aLength)
        {
            int remaining = Remaining;
            if ((remaining < 0) || (aLength > (ulong)remaining))
            {
                throw new InvalidDataException ("Length (" + aLength.ToString () + ") exceeds remaining data (" + remaining.ToString () + ") in TByteBuffer");
            }
            return (int)aLength;
        }

        #region BB_read methods that link to the BB_read_* methods

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public ulong BB_read (ref ulong aValue) { aValue = BB_read_uint64 (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public long BB_read (ref long aValue) { aValue = BB_read_int64 (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public uint BB_read (ref uint aValue) { aValue = BB_read_uint32 (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public int BB_read (ref int aValue) { aValue = BB_read_int32 (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public ushort BB_read (ref ushort aValue) { aValue = BB_read_uint16 (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public bool BB_read (ref bool aValue) { aValue = BB_read_bool (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public double BB_read (ref double aValue) { aValue = BB_read_double (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public float BB_read (ref float aValue) { aValue = BB_read_single (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public Guid BB_read (ref Guid aValue) { aValue = BB_read_guid (); return aValue; }

        /// <summary>
        /// Gets information from the current buffer at the specified offset.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public string BB_read (ref string aValue) { aValue = BB_read_string (); return aValue; }
        #endregion

        /// <summary>
        /// Advances past one field value, given its key or bare wire type; the key itself must
        /// already have been read. Varints are decoded to find their end, fixed types jump 4 or 8
        /// bytes, length-delimited values jump their prefixed length, and any other wire type
        /// throws.
        /// </summary>
        public void BB_read_skip (uint aWireTypeOrKey)
        {
            switch (aWireTypeOrKey & 7u)
            {
                case wtVarInt:
                    BB_read_uint64 ();
                    break;
                case wt32Bit:
                    fOffset += 4;
                    break;
                case wt64Bit:
                    fOffset += 8;
                    break;
                case wtLengthDelimited:
                    ulong nLen = BB_read_uint64 ();
                    // The prefix is consumed first, so the jump starts at the payload.
                    fOffset += (int)nLen;
                    break;
                default:
                    throw new Exception ("Unsupported wire type (" + (aWireTypeOrKey & 7u).ToString () + ") in TByteBuffer.BB_read_skip");
            }
        }

        /// <summary>
        /// Skips exactly as BB_read_skip does but returns the bytes skipped, including the prefix
        /// for length-delimited values; e.g. prefix 0x03 plus 3 bytes returns 4.
        /// </summary>
        public int BB_read_skip_len (uint aWireTypeOrKey)
        {
            int oldOffset = fOffset;
            switch (aWireTypeOrKey & 7u)
            {
                case wtVarInt:
                    BB_read_uint64 ();
                    break;
                case wt32Bit:
                    fOffset += 4;
                    break;
                case wt64Bit:
                    fOffset += 8;
                    break;
                case wtLengthDelimited:
                    ulong nLen = BB_read_uint64 ();
                    fOffset += (int)nLen;
                    break;
                default:
                    throw new Exception ("Unsupported wire type (" + (aWireTypeOrKey & 7u).ToString () + ") in TByteBuffer.BB_read_skip");
            }
            return fOffset - oldOffset;
        }

        /// <summary>
        /// Moves the cursor by any amount, negative included, with no checks.
        /// </summary>
        public void BB_read_skip_bytes (int aNumberOfBytes)
        {
            fOffset += aNumberOfBytes;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static byte[] BB_join (params byte[][] aBuffers)
        {
            // Null entries count as zero length and are skipped, so BB_join(prefix, null) returns
            // just the prefix. With no entries the result is an empty array, never null.
            int totalLength = 0;
            foreach (byte[] buffer in aBuffers)
            {
                totalLength += buffer?.Length ?? 0;
            }
            byte[] joined = new byte[totalLength];
            int nexttarget = 0;
            foreach (byte[] buffer in aBuffers)
            {
                if ((buffer != null) && (buffer.Length > 0))
                {
                    System.Buffer.BlockCopy (buffer, 0, joined, nexttarget, buffer.Length);
                    nexttarget += buffer.Length;
                }
            }
            return joined;
        }

        /// <summary>
        /// A null list returns null, and each entry must be non-null because entries are not
        /// checked.
        /// </summary>
        public static byte[] BB_join (List<byte[]> aBuffers)
        {
            if (aBuffers != null)
            {
                int totalLength = 0;
                foreach (byte[] buffer in aBuffers)
                {
                    totalLength += buffer.Length;
                }
                byte[] joined = new byte[totalLength];
                int nextTarget = 0;
                foreach (byte[] buffer in aBuffers)
                {
                    System.Buffer.BlockCopy (buffer, 0, joined, nextTarget, buffer.Length);
                    nextTarget += buffer.Length;
                }
                return joined;
            }
            return null;
        }

        /// <summary>
        /// Builds a TByteBuffer of exact size with Offset 0 and Limit equal to the total. A zero
        /// total gives a buffer with a null array, and a null list returns null.
        /// </summary>
        public static TByteBuffer BB_join2 (List<byte[]> aBuffers)
        {
            if (aBuffers != null)
            {
                int totalLength = 0;
                foreach (byte[] buffer in aBuffers)
                {
                    totalLength += buffer?.Length ?? 0;
                }
                TByteBuffer joined = new TByteBuffer (totalLength);
                int nextTarget = 0;
                foreach (byte[] buffer in aBuffers)
                {
                    if ((buffer != null) && (buffer.Length > 0))
                    {
                        // Writes straight into the new instance's private array, which code inside
                        // the same class may do.
                        System.Buffer.BlockCopy (buffer, 0, joined.fBuffer, nextTarget, buffer.Length);
                        nextTarget += buffer.Length;
                    }
                }
                return joined;
            }
            return null;
        }

        // Methods to write values into separate buffer chunks

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_bool (bool aValue) { if (aValue) { return new byte[] { 0x01 }; } else { return new byte[1]; } }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_uint16 (ushort aValue) { return BitConverter.GetBytes (aValue); }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        private static int BB_var_int_length (ulong aValue)
        {
            // Counts varint bytes: one per started group of seven significant bits, and 1 for
            // zero. Below 2^7, 2^14 and 2^21 the answer is 1, 2 and 3. Otherwise it starts at 4
            // for up to 28 bits and adds one per further seven bits; e.g. 300 takes 2 bytes and
            // 2^35 takes 6.
            if (aValue < 0x80UL) { return 1; }
            if (aValue < 0x4000UL) { return 2; }
            if (aValue < 0x00200000UL) { return 3; }
            int index = 4;
            aValue >>= 28;
            while (aValue > 0) { aValue >>= 7; index++; }
            return index;
        }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_uint64 (ulong aValue)
        {
            // The exact size is allocated first, so the loop fills it with no slack: low seven
            // bits first, with the top bit set on all but the last byte; e.g. 300 gives 0xAC 0x02.
            byte[] Out = new byte[BB_var_int_length (aValue)];
            int index = 0;
            while (aValue >= 0x80)
            {
                Out[index] = (byte)((aValue & 0x7F) | 0x80);
                aValue >>= 7;
                index++;
            }
            Out[index] = (byte)aValue;
            return Out;
        }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_uint32 (uint aValue)
        {
            // Same encoder for 32-bit values; e.g. 1 gives 0x01 and 128 gives 0x80 0x01.
            byte[] Out = new byte[BB_var_int_length (aValue)];
            int index = 0;
            while (aValue >= 0x80)
            {
                Out[index] = (byte)((aValue & 0x7F) | 0x80);
                aValue >>= 7;
                index++;
            }
            Out[index] = (byte)aValue;
            return Out;
        }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_int64 (Int64 aValue) { if (aValue < 0L) { return BB_uint64 ((ulong)(((-(aValue + 1L)) << 1) | 1)); } else { return BB_uint64 ((ulong)(aValue << 1)); } }

        /// <summary>
        /// Puts information into an own buffer (using zigzag encoding).
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_int32 (Int32 aValue) { if (aValue < 0) { return BB_uint32 ((uint)(((-(aValue + 1)) << 1) | 1)); } else { return BB_uint32 ((uint)(aValue << 1)); } }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_single (Single aValue) { return BitConverter.GetBytes (aValue); }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_double (Double aValue) { return BitConverter.GetBytes (aValue); }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_bytes (Byte[] aValue) { ulong BufLen = (ulong)aValue?.Length; return BB_join (BB_uint64 (BufLen), aValue); }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_string (string aValue)
        {
            // The prefix is the UTF-8 byte count, not the character count; e.g. "é" is written as
            // prefix 2 then two bytes. GetBytes throws on a null string.
            byte[] buf = Encoding.UTF8.GetBytes (aValue);
            ulong BufLen = (ulong)buf.Length;
            return BB_join (BB_uint64 (BufLen), buf);
        }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_guid (Guid aValue)
        {
            // Written as a length-prefixed 16-byte array (prefix 0x10), which BB_read_guid reads
            // back through BB_read_bytes.
            byte[] buf = aValue.ToByteArray ();
            ulong BufLen = (ulong)buf.Length;
            return BB_join (BB_uint64 (BufLen), buf);
        }

        /// <summary>
        /// Puts information into an own buffer.
        /// </summary>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_vector_data<T> (T[] aValue) where T : struct
        {
            // Writes the elements' raw memory bytes after a varint byte count; e.g. 3 ints give
            // prefix 12 then 12 bytes. The element count is not stored, so the reader divides by
            // the element size.
            byte[] buf = MemoryMarshal.Cast<T, byte> (aValue).ToArray ();
            ulong BufLen = (ulong)buf.Length;
            return BB_join (BB_uint64 (BufLen), buf);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static byte[] BB_vector_data<T> (T[] aValue, int aStart, int aCount) where T : struct
        {
            // Only the range aStart..aStart+aCount is converted, and Slice throws if that range
            // falls outside the array.
            ArraySegment<T> segment = new ArraySegment<T> (aValue);
            byte[] buf = MemoryMarshal.Cast<T, byte> (segment.Slice (aStart, aCount)).ToArray ();
            ulong BufLen = (ulong)buf.Length;
            return BB_join (BB_uint64 (BufLen), buf);
        }

        // Methods to write keyed values into separate buffer chunks

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static byte[] BB_key_int32 (uint aKey, Int32 aValue) { return BB_join (BB_uint32 (aKey), BB_int32 (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_uint32 (uint aKey, uint aValue) { return BB_join (BB_uint32 (aKey), BB_uint32 (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_int64 (uint aKey, Int64 aValue) { return BB_join (BB_uint32 (aKey), BB_int64 (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_uint64 (uint aKey, ulong aValue) { return BB_join (BB_uint32 (aKey), BB_uint64 (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_bool (uint aKey, bool aValue) { return BB_join (BB_uint32 (aKey), BB_bool (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_single (uint aKey, float aValue) { return BB_join (BB_uint32 (aKey), BB_single (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_double (uint aKey, double aValue) { return BB_join (BB_uint32 (aKey), BB_double (aValue)); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_guid (uint aKey, Guid aValue)
        {
            // Key, then 16 as a varint length, then the GUID bytes, all joined in one copy.
            byte[] buf = aValue.ToByteArray ();
            ulong BufLen = (ulong)buf.Length;
            return BB_join (BB_uint32 (aKey), BB_uint64 (BufLen), buf);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_string (uint aKey, string aValue)
        {
            // A null string is written as the key plus a zero length, and BB_read_string reads
            // that back as an empty string; BB_join skips the null payload.
            byte[] buf = (aValue != null) ? Encoding.UTF8.GetBytes (aValue) : null;
            ulong BufLen = (ulong)(buf?.Length ?? 0);
            return BB_join (BB_uint32 (aKey), BB_uint64 (BufLen), buf);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_bytes (uint aKey, byte[] aValue)
        {
            // A null array also encodes as a zero length and reads back as an empty array.
            ulong BufLen = (ulong)(aValue?.Length ?? 0);
            return BB_join (BB_uint32 (aKey), BB_uint64 (BufLen), aValue);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_vector_data<T> (uint aKey, T[] aValue) where T : struct
        {
            // The key is written as given; its wire-type bits are not set here.
            return BB_join (BB_uint32 (aKey), BB_vector_data<T> (aValue));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        public static byte[] BB_key_vector_data<T> (uint aKey, T[] aValue, int aStart, int aCount) where T : struct
        {
            // Only aCount elements from aStart are written, so the reader gets back just those.
            return BB_join (BB_uint32 (aKey), BB_vector_data<T> (aValue, aStart, aCount));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aTag"></param>
        /// <param name="aWireTypeOrKey"></param>
        /// <returns></returns>
        public static uint TagAndWireTypeToKey (uint aTag, uint aWireTypeOrKey) { return aTag << 3 | (aWireTypeOrKey & 7u); }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <returns></returns>
        public static uint KeyToTag (uint aKey) { return aKey >> 3; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aKey"></param>
        /// <returns></returns>
        public static uint KeyToWireType (uint aKey) { return aKey & 7u; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aWireTypeOrKey"></param>
        /// <returns></returns>
        public static string WireTypeToStr (uint aWireTypeOrKey)
        {
            // Only the low three bits are tested, so a bare wire type or a full key both work.
            // Unknown values print the whole argument; e.g. key 0x0B gives "##(11)".
            switch (aWireTypeOrKey & 7u)
            {
                case wt32Bit: return "32Bit";
                case wt64Bit: return "64Bit";
                case wtLengthDelimited: return "LenDelim";
                case wtVarInt: return "VarInt";
            }
            return "##(" + aWireTypeOrKey.ToString () + ")";
        }
        #endregion
    }

    /// <summary>
    /// Treats a queue of byte chunks as one stream. fTotalLimit is the sum of the queued chunk
    /// lengths, and fTotalOffset is the read position inside the first chunk, so TotalRemaining
    /// counts unread bytes across all chunks.
    /// </summary>
    public class TByteBuffers
    {
        private int fTotalLimit = 0;
        private int fTotalOffset = 0;
        /// <summary>
        /// Chunks are kept by reference, not copied, in insertion order.
        /// </summary>
        private readonly List<byte[]> fBuffers = new List<byte[]> ();

        public TByteBuffers ()
        {
        }

        public TByteBuffers (byte[] aBuffer)
        {
            Add (aBuffer);
        }

        public TByteBuffers (Stream aStream)
        {
            // Takes a copy of the whole MemoryStream contents as a single chunk.
            Add ((aStream as MemoryStream).ToArray ());
        }

        public byte[] Join ()
        {
            // Concatenates the chunks without consuming them. The read position is ignored, so
            // bytes already read are included.
            return TByteBuffer.BB_join (fBuffers);
        }

        public TByteBuffer BB_join ()
        {
            // Same join, wrapped in a TByteBuffer positioned at 0.
            return TByteBuffer.BB_join2 (fBuffers);
        }

        public int TotalRemaining
        {
            get { return fTotalLimit - fTotalOffset; }
        }

        public void Add (byte[] aBuffer)
        {
            // Null chunks are ignored; empty chunks are kept but add nothing to the total.
            if (aBuffer != null)
            {
                fBuffers.Add (aBuffer);
                fTotalLimit += aBuffer.Length;
            }
        }

        public void Add (TByteBuffers aBuffers)
        {
            if (aBuffers != null)
            {
                // Adds the other instance's chunks whole and by reference; its read position is
                // not applied.
                foreach (var buffer in aBuffers.Buffers)
                {
                    Add (buffer);
                }
            }
        }

        public static TByteBuffers operator + (TByteBuffers aBuffers, byte[] aBuffer)
        {
            // Mutates and returns the left operand, so a + b changes a; a null left operand stays
            // null.
            aBuffers?.Add (aBuffer);
            return aBuffers;
        }

        public void Clear ()
        {
            fBuffers.Clear ();
            fTotalLimit = 0;
            fTotalOffset = 0;
        }

        /// <summary>
        /// Copies aLimit - aOffset bytes into aBuffer starting at aOffset, all or nothing: when
        /// fewer bytes remain it returns false and consumes nothing. Chunks that are fully read are
        /// dropped from the list as it goes.
        /// </summary>
        public bool Read (byte[] aBuffer, int aOffset, int aLimit)
        {
            int AllLen = aLimit - aOffset;
            if (AllLen <= TotalRemaining)
            {
                byte[] buf = fBuffers.Count > 0 ? fBuffers[0] : null;
                // First discards chunks the position has already passed, rebasing the position and
                // total onto the next chunk.
                while (fTotalOffset >= buf.Length)
                {
                    fTotalOffset -= buf.Length;
                    fTotalLimit -= buf.Length;
                    fBuffers.RemoveAt (0);
                    buf = fBuffers.Count > 0 ? fBuffers[0] : null;
                }
                int sourcelen = AllLen;
                int buflen = buf.Length - fTotalOffset;
                // Copies the smaller of what is still wanted and what is left in the current
                // chunk, then moves on when the chunk is used up. E.g. with chunks of 3 and 5
                // bytes, reading 6 copies 3 then 3, leaving position 3 and total 5, so
                // TotalRemaining is 2.
                while (sourcelen > 0)
                {
                    // An empty chunk reached during the copy throws instead of looping forever.
                    if (buflen == 0) { throw new Exception ("dead lock reading 0 bytes in loop from buffer"); }
                    if (sourcelen > buflen) { sourcelen = buflen; }
                    Buffer.BlockCopy (buf, fTotalOffset, aBuffer, aOffset, sourcelen);
                    fTotalOffset += sourcelen;
                    aOffset += sourcelen;
                    AllLen -= sourcelen;
                    buflen -= sourcelen;
                    if (buflen == 0)
                    {
                        fBuffers.RemoveAt (0);
                        buf = fBuffers.Count > 0 ? fBuffers[0] : null;
                        // The bytes read from the finished chunk equal its length here, and they
                        // are removed from the total before the position resets for the next
                        // chunk.
                        fTotalLimit -= fTotalOffset;
                        fTotalOffset = 0;
                        buflen = buf?.Length ?? 0;
                    }
                    sourcelen = AllLen;
                }
                return true;
            }
            return false;
        }

        public void WritePacket (string aFileName)
        {
            // FileMode.Append creates the file if absent, so repeated calls build a sequence of
            // packets that ReadPacket can read one by one.
            using (FileStream Stream = new FileStream (aFileName, FileMode.Append))
            {
                WritePacket (Stream);
            }
        }

        public void WritePacket (Stream aStream)
        {
            // The header counts TotalRemaining while every chunk is written in full; before any
            // Read, the two are equal.
            uint BufLen = (uint)TotalRemaining;
            // BinaryWriter writes the uint as four little-endian bytes, and disposing it also
            // closes aStream.
            using (BinaryWriter Writer = new BinaryWriter (aStream))
            {
                Writer.Write (BufLen);
                foreach (byte[] buffer in Buffers)
                {
                    // Chunks are written with no separators, so the reader sees one continuous
                    // payload.
                    Writer.Write (buffer);
                }
            }
        }

        public static TByteBuffer ReadPacket (BinaryReader aReader)
        {
            // Reads one packet in WritePacket's framing: a four-byte length, then that many bytes.
            // A zero length returns null, and ReadBytes returns fewer bytes at end of stream,
            // giving a shorter buffer.
            uint len = aReader.ReadUInt32 ();
            if (len <= 0) { return null; }
            return new TByteBuffer (aReader.ReadBytes ((int)len));
        }

        /// <summary>
        /// Sums TByteBuffer.Fingerprint over each chunk separately, so each chunk must hold whole
        /// fields. Fresh wrappers are used, so this instance's position is untouched.
        /// </summary>
        public ulong Fingerprint ()
        {
            ulong sum = 0;
            foreach (var buffer in Buffers)
            {
                TByteBuffer bb = new TByteBuffer (buffer);
                sum += bb.Fingerprint ();
            }
            return sum;
        }

        /// <summary>
        /// Scans each chunk independently from its start, reading keys and skipping values until
        /// aKey matches. The full key is compared, so tag and wire type must both match, and the
        /// read position is not used.
        /// </summary>
        public bool ContainsKey (uint aKey)
        {
            foreach (var buffer in Buffers)
            {
                TByteBuffer bb = new TByteBuffer (buffer);
                while (bb.Remaining > 0)
                {
                    uint key = bb.BB_read_uint32 ();
                    if (key == aKey)
                    {
                        return true;
                    }
                    bb.BB_read_skip (key);
                }
            }
            return false;
        }

        public List<byte[]> Buffers
        {
            get { return fBuffers; }
        }
    }

}
