/*
 * Checks TByteBuffer's encodings against known bytes and round trips. The first test covers bare
 * varint and zigzag values. The second covers keyed fields, where each value is preceded by a key
 * that joins a tag and a wire type. There a reader skips the fields it does not know by their wire
 * type.
 */
using System;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   public class ByteBufferTests
   {
      [Fact]
      public void VarIntAndZigZagEncodings()
      {
         // 300 is 0b1_0010_1100. Its low seven bits 0x2C get the continuation bit (0xAC), and the
         // rest, 300 >> 7 = 2, ends the varint as 0x02.
         Assert.Equal(new byte[] { 0xAC, 0x02 }, TByteBuffer.BB_uint32(300));
         // Zigzag maps a negative n to -2n-1 and a non-negative n to 2n, so -2 becomes 3 and 2
         // becomes 4, each one byte.
         Assert.Equal(new byte[] { 0x03 }, TByteBuffer.BB_int32(-2));
         Assert.Equal(new byte[] { 0x04 }, TByteBuffer.BB_int32(2));
         // The extremes of each width are read back in order; Remaining at 0 proves that each read
         // took exactly the bytes its value was written with.
         TByteBuffer lBuffer = new TByteBuffer(TByteBuffer.BB_join(
            TByteBuffer.BB_uint64(ulong.MaxValue), TByteBuffer.BB_int32(int.MinValue), TByteBuffer.BB_int32(int.MaxValue),
            TByteBuffer.BB_int64(long.MinValue), TByteBuffer.BB_int64(-1), TByteBuffer.BB_uint32(300)));
         Assert.Equal(ulong.MaxValue, lBuffer.BB_read_uint64());
         Assert.Equal(int.MinValue, lBuffer.BB_read_int32());
         Assert.Equal(int.MaxValue, lBuffer.BB_read_int32());
         Assert.Equal(long.MinValue, lBuffer.BB_read_int64());
         Assert.Equal(-1L, lBuffer.BB_read_int64());
         Assert.Equal(300u, lBuffer.BB_read_uint32());
         Assert.Equal(0, lBuffer.Remaining);
      }

      [Fact]
      public void KeyedFieldsReadBackAndUnknownKeysAreSkipped()
      {
         Guid lID = Guid.NewGuid();
         TByteBuffer lBuffer = new TByteBuffer(TByteBuffer.BB_join(
            TByteBuffer.BB_key_double(TByteBuffer.TagAndWireTypeToKey(1, TByteBuffer.wt64Bit), 2.5),
            TByteBuffer.BB_key_string(TByteBuffer.TagAndWireTypeToKey(2, TByteBuffer.wtLengthDelimited), "héllo"),
            TByteBuffer.BB_key_single(TByteBuffer.TagAndWireTypeToKey(3, TByteBuffer.wt32Bit), 1.5f),
            TByteBuffer.BB_key_int32(TByteBuffer.TagAndWireTypeToKey(4, TByteBuffer.wtVarInt), -1000),
            TByteBuffer.BB_key_bytes(TByteBuffer.TagAndWireTypeToKey(5, TByteBuffer.wtLengthDelimited), new byte[] { 1, 2, 3 }),
            TByteBuffer.BB_key_guid(TByteBuffer.TagAndWireTypeToKey(6, TByteBuffer.wtLengthDelimited), lID)));
         // A keyed field is read as its key first and then a value read to match the key's wire
         // type.
         uint lKey = lBuffer.BB_read_uint32();
         Assert.Equal(1u, TByteBuffer.KeyToTag(lKey));
         Assert.Equal(2.5, lBuffer.BB_read_double());
         lKey = lBuffer.BB_read_uint32();
         Assert.Equal((uint)TByteBuffer.wtLengthDelimited, TByteBuffer.KeyToWireType(lKey));
         Assert.Equal("héllo", lBuffer.BB_read_string());
         // the fields of tags 3, 4 and 5 are unknown to this reader: each is skipped on its wire type
         for (int i = 0; i < 3; i++)
            lBuffer.BB_read_skip(lBuffer.BB_read_uint32());
         // After the three skips the next key must be tag 6, so each skip consumed exactly one
         // whole field.
         Assert.Equal(6u, TByteBuffer.KeyToTag(lBuffer.BB_read_uint32()));
         Assert.Equal(lID, lBuffer.BB_read_guid());
         Assert.Equal(0, lBuffer.Remaining);
      }
   }
}
