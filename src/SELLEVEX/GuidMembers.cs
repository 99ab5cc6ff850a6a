using System;

namespace SELLEVEX
{
   /// <summary>
   /// The parts of a Guid as its constructor (int, short, short, byte[8]) takes them, unsigned.
   /// </summary>
   public class GuidMembers
   {
      public uint Data1;
      public ushort Data2;
      public ushort Data3;
      public byte[] Data4 = new byte[8];

      public GuidMembers(Guid aID)
      {
         byte[] lBytes = aID.ToByteArray();
         Data1 = BitConverter.ToUInt32(lBytes, 0);
         Data2 = BitConverter.ToUInt16(lBytes, 4);
         Data3 = BitConverter.ToUInt16(lBytes, 6);
         Array.Copy(lBytes, 8, Data4, 0, 8);
      }

      /// <summary>
      /// The Guid of the (changed) parts.
      /// </summary>
      public Guid ToGuid()
      {
         return new Guid(unchecked((int)Data1), unchecked((short)Data2), unchecked((short)Data3), Data4);
      }
   }
}
