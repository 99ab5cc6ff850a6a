using System;

namespace SELLEVEX
{
   /// <summary>
   /// The parts of a Guid as its constructor (int, short, short, byte[8]) takes them, unsigned.
   /// </summary>
   public class GuidMembers
   {
      public readonly uint Data1;
      public readonly ushort Data2;
      public readonly ushort Data3;
      public readonly byte[] Data4 = new byte[8];

      public GuidMembers(Guid aID)
      {
         byte[] lBytes = aID.ToByteArray();
         Data1 = BitConverter.ToUInt32(lBytes, 0);
         Data2 = BitConverter.ToUInt16(lBytes, 4);
         Data3 = BitConverter.ToUInt16(lBytes, 6);
         Array.Copy(lBytes, 8, Data4, 0, 8);
      }
   }
}
