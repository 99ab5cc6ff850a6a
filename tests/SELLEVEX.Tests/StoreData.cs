using System;
using SELLEVEX;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// Writes items into the stand-in store through the data classes.
   /// </summary>
   public static class StoreData
   {
      public static string Bin(string aName)
      {
         return aName + Guid.NewGuid().ToString("N").Substring(0, 6);
      }

      /// <summary>
      /// Writes objects (id, name, value) into collection aName of a bin.
      /// </summary>
      public static void Items(TConnection aConnection, string aBin, string aName, params (Guid aID, string aName, double aValue)[] aObjects)
      {
         TWDCollection<DataTests.TItem> lItems = new TWDData(aConnection).GetBin(aBin).GetCollection<DataTests.TItem>(aName);
         uint lKeyName = lItems.Register_field_string("Name", (i, o, k, t, v) => o.Name = v);
         uint lKeyValue = lItems.Register_field_double("Value", (i, o, k, t, v) => o.Value = v);
         foreach ((Guid lID, string lName, double lValue) in aObjects)
         {
            DataTests.TItem lItem = lItems.SetObject(lID);
            lItems.SetValue(lID, lKeyName, ref lItem.Name, lName);
            lItems.SetValue(lID, lKeyValue, ref lItem.Value, lValue);
         }
         lItems.Commit();
         // a request on the same connection comes back after the commit reached the store
         lItems.Inquire();
      }

      /// <summary>
      /// Writes a matrix of doubles: field Trips over columns aColumns and rows aRows.
      /// </summary>
      public static void Matrix(TConnection aConnection, string aBin, string aName, int[] aColumns, int[] aRows, double[] aTrips)
      {
         IMB5ProtocolWorld.SchemaReadKeyOnName(aConnection, aName, "Trips", TByteBuffer.wt64Bit, "double");
         ODMatrix4<double> lMatrix = new TWDData(aConnection).GetBin(aBin).GetMatrixDouble(aName);
         foreach (int lColumn in aColumns)
            lMatrix.CheckAddToIndexX(lColumn);
         foreach (int lRow in aRows)
            lMatrix.CheckAddToIndexY(lRow);
         lMatrix.SignalIndex();
         TWDField<double> lTrips = lMatrix.RegisterField("Trips", true);
         lTrips.Data = aTrips;
         lTrips.SignalAllData();
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
      }
   }
}
