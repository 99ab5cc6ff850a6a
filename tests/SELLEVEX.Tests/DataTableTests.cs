/*
 * Tests of TWDDataTable. They cover how schema entries map to DataTable column types and to
 * conversion codes, and how rows become CSV, JSON and GeoJSON text. A round trip through a bin on
 * the fixture's hub writes rows as one event, loads them into a table, streams them out as CSV,
 * truncates, reads them back with FromCSV and compares them column by column. Helpers build a
 * schema entry of a given type and wire type, a two-point line and a five-column table with one
 * full row and one mostly empty row, so text output can show missing values beside filled ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   public class DataTableTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public DataTableTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// Packs a field tag and a wire type into one schema key; every Field entry uses tag 30, so
      /// only the wire type differs between cases.
      /// </summary>
      private static uint Key(uint aTag, uint aWireType) => TByteBuffer.TagAndWireTypeToKey(aTag, aWireType);

      /// <summary>
      /// A schema entry named "f" with no options, pairing the type name with a key of the given
      /// wire type.
      /// </summary>
      private static TWDSchemaEntry Field(string aType, uint aWireType) => new TWDSchemaEntry { name = "f", type = aType, options = "", key = Key(30, aWireType) };

      /// <summary>
      /// Coordinates mix fractions and whole numbers, so the outputs show whether a whole number
      /// prints as 2 or as 2.0.
      /// </summary>
      private static TWDGeometry Line()
      {
         TWDGeometry lGeometry = new TWDGeometry();
         lGeometry.AddPoint(1.25, 2);
         lGeometry.AddPoint(3, 4.5);
         return lGeometry;
      }

      /// <summary>
      /// A plain table with the kinds of columns a collection gives, one full row and one nearly
      /// empty row.
      /// </summary>
      private static DataTable Table(out DataRow aFull, out DataRow aEmpty)
      {
         DataTable lTable = new DataTable("things");
         lTable.Columns.Add("id", typeof(Guid));
         lTable.Columns.Add("VALUE", typeof(double));
         lTable.Columns.Add("COUNT", typeof(int));
         lTable.Columns.Add("NAME", typeof(string));
         lTable.Columns.Add("SHAPE", typeof(TWDGeometry));
         // NAME holds the separator, a space and double quotes, so CSV must quote it and double
         // the inner quotes.
         aFull = lTable.Rows.Add(new Guid("11111111-2222-3333-4444-555555555555"), 1.5, -3, "a;b \"c\"", Line());
         // DBNull in the number and geometry columns, but an empty string in NAME, to tell a
         // missing value from an empty one.
         aEmpty = lTable.Rows.Add(new Guid("66666666-2222-3333-4444-555555555555"), DBNull.Value, DBNull.Value, "", DBNull.Value);
         return lTable;
      }

      [Fact]
      public void SchemaTypesGiveColumnTypesAndEditorConversions()
      {
         Assert.Equal(typeof(double), TWDDataTable.SchemaTypeToColumnType(Field("double", TByteBuffer.wt64Bit)));
         Assert.Equal(typeof(float), TWDDataTable.SchemaTypeToColumnType(Field("single", TByteBuffer.wt32Bit)));
         Assert.Equal(typeof(int), TWDDataTable.SchemaTypeToColumnType(Field("int32", TByteBuffer.wtVarInt)));
         Assert.Equal(typeof(ulong), TWDDataTable.SchemaTypeToColumnType(Field("uint64", TByteBuffer.wtVarInt)));
         Assert.Equal(typeof(bool), TWDDataTable.SchemaTypeToColumnType(Field("bool", TByteBuffer.wtVarInt)));
         Assert.Equal(typeof(string), TWDDataTable.SchemaTypeToColumnType(Field("string", TByteBuffer.wtLengthDelimited)));
         Assert.Equal(typeof(Guid), TWDDataTable.SchemaTypeToColumnType(Field("guid", TByteBuffer.wtLengthDelimited)));
         Assert.Equal(typeof(TWDGeometry), TWDDataTable.SchemaTypeToColumnType(Field("complex:geometry", TByteBuffer.wtLengthDelimited)));
         // The palette type gives a class that TWDPalette derives from, not TWDPalette itself.
         Assert.True(typeof(TWDPalette).IsSubclassOf(TWDDataTable.SchemaTypeToColumnType(Field("complex:palette", TByteBuffer.wtLengthDelimited))));
         // the key's wire type decides how values are read: a type that does not fit it gives way
         Assert.Equal(typeof(long), TWDDataTable.SchemaTypeToColumnType(Field("double", TByteBuffer.wtVarInt)));
         Assert.Equal(typeof(byte[]), TWDDataTable.SchemaTypeToColumnType(Field("text", TByteBuffer.wtLengthDelimited)));

         // The code can come from a schema entry or, as for uint32 below, from a key and a type
         // name; bytes gives -1.
         Assert.Equal(0, TWDDataTable.SchemaTypeToKeyToType(Field("single", TByteBuffer.wt32Bit)));
         Assert.Equal(1, TWDDataTable.SchemaTypeToKeyToType(Field("int64", TByteBuffer.wtVarInt)));
         Assert.Equal(2, TWDDataTable.SchemaTypeToKeyToType(Key(30, TByteBuffer.wtVarInt), "uint32"));
         Assert.Equal(3, TWDDataTable.SchemaTypeToKeyToType(Field("string", TByteBuffer.wtLengthDelimited)));
         Assert.Equal(4, TWDDataTable.SchemaTypeToKeyToType(Field("complex:geometry", TByteBuffer.wtLengthDelimited)));
         Assert.Equal(7, TWDDataTable.SchemaTypeToKeyToType(Field("guid", TByteBuffer.wtLengthDelimited)));
         Assert.Equal(-1, TWDDataTable.SchemaTypeToKeyToType(Field("bytes", TByteBuffer.wtLengthDelimited)));
      }

      [Fact]
      public void RowsAsCSVAndJSONKeepNumbersInTheCultureAskedForAndLeaveEmptyValuesOut()
      {
         CultureInfo lCulture = CultureInfo.CurrentCulture;
         // With nl-NL as the current culture, any number formatted from the current culture
         // instead of the culture passed in would show a comma.
         CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
         try
         {
            DataTable lTable = Table(out DataRow lFull, out DataRow lEmpty);
            // Headers are the column names as given, joined by the separator.
            Assert.Equal("id;VALUE;COUNT;NAME;SHAPE", TWDDataTable.RowToCSVHeaders(lTable.Columns, ";"));
            // With the invariant culture, VALUE is 1.5 with a point and the geometry is nested
            // coordinate arrays with whole numbers unpadded. The next call gives a tab-separated
            // empty row; the one after uses sv-SE, where 1.5 becomes 1,5 and GeometryFormat.Line
            // writes the shape as MultiLineString WKT.
            Assert.Equal("11111111-2222-3333-4444-555555555555;1.5;-3;\"a;b \"\"c\"\"\";[[[1.25,2],[3,4.5]]]",
               TWDDataTable.RowToCSV(lFull, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, ";"));
            // an empty value is an empty field, the empty string a quoted one
            Assert.Equal("66666666-2222-3333-4444-555555555555\t\t\t\"\"\t",
               TWDDataTable.RowToCSV(lEmpty, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, "\t"));
            // numbers in the culture asked for, geometry as WKT for a line format
            Assert.EndsWith("\t1,5\t" + (-3).ToString(new CultureInfo("sv-SE")) + "\t\"a;b \"\"c\"\"\"\tMultiLineString ((1.25 2, 3 4.5))",
               TWDDataTable.RowToCSV(lFull, lTable.Columns, new CultureInfo("sv-SE"), GeometryFormat.Line, "\t"));

            // RowToJObject keeps number types: VALUE is a JSON float and COUNT an integer, while
            // the Guid and the geometry become strings.
            JObject lJSON = TWDDataTable.RowToJObject(lFull, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant);
            Assert.Equal(JTokenType.Float, lJSON["VALUE"]!.Type);
            Assert.Equal(1.5, (double)lJSON["VALUE"]!);
            Assert.Equal(-3, (int)lJSON["COUNT"]!);
            Assert.Equal("a;b \"c\"", (string)lJSON["NAME"]!);
            Assert.Equal("[[[1.25,2],[3,4.5]]]", (string)lJSON["SHAPE"]!);
            Assert.Equal("11111111-2222-3333-4444-555555555555", (string)lJSON["id"]!);
            // Null columns are left out of the object, and the empty-string NAME stays in.
            // RowToJSON puts the given prefix, a tab here, in front of the object text.
            JObject lEmptyJSON = JObject.Parse(TWDDataTable.RowToJSON(lEmpty, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, "\t"));
            Assert.Equal(new[] { "id", "NAME" }, lEmptyJSON.Properties().Select(p => p.Name));
            Assert.StartsWith("\t{\"id\"", TWDDataTable.RowToJSON(lFull, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, "\t"));
            // a geometry as JSON array, and a number JSON cannot hold as text
            lFull["VALUE"] = double.NaN;
            // GeometryFormat.JSONArray writes the shape as a real array of floats, hence 2.0 and
            // 3.0, and the NaN VALUE becomes the string "NaN".
            lJSON = TWDDataTable.RowToJObject(lFull, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.JSONArray);
            Assert.Equal("NaN", (string)lJSON["VALUE"]!);
            Assert.Equal("[[[1.25,2.0],[3.0,4.5]]]", lJSON["SHAPE"]!.ToString(Newtonsoft.Json.Formatting.None));
         }
         finally
         {
            // The previous culture is restored even when an assert throws, so later tests run
            // under their own culture.
            CultureInfo.CurrentCulture = lCulture;
         }
      }

      [Fact]
      public void GeoJSONFeatureHoldsTheGeometryApartFromTheProperties()
      {
         DataTable lTable = Table(out DataRow lFull, out DataRow lEmpty);
         // With no geometry column named, the TWDGeometry column SHAPE still becomes the feature's
         // geometry and is left out of the properties.
         JObject lFeature = JObject.Parse(TWDDataTable.RowToGeoJSON(lFull, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Line, "", null, null));
         Assert.Equal("Feature", (string)lFeature["type"]!);
         Assert.Equal("MultiLineString", (string)lFeature["geometry"]!["type"]!);
         Assert.Equal("[[[1.25,2],[3,4.5]]]", lFeature["geometry"]!["coordinates"]!.ToString(Newtonsoft.Json.Formatting.None));
         Assert.Equal(new[] { "id", "VALUE", "COUNT", "NAME" }, ((JObject)lFeature["properties"]!).Properties().Select(p => p.Name));
         // A row whose shape is DBNull gets a geometry that is present but JSON null.
         Assert.Equal(JTokenType.Null, JObject.Parse(TWDDataTable.RowToGeoJSON(lEmpty, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Line, "", null, null))["geometry"]!.Type);

         // a text column named as the geometry column is read as geometry
         DataTable lShapes = new DataTable();
         lShapes.Columns.Add("SHAPE", typeof(string));
         DataRow lRow = lShapes.Rows.Add("POINT (5 6)");
         // The string "POINT (5 6)" is parsed as geometry because its column is passed as the
         // geometry column. That column is then not a property, so the properties object is empty.
         lFeature = JObject.Parse(TWDDataTable.RowToGeoJSON(lRow, lShapes.Columns, CultureInfo.InvariantCulture, GeometryFormat.Point, "", null, lShapes.Columns["SHAPE"]));
         Assert.Equal("{\"type\":\"Point\",\"coordinates\":[5,6]}", lFeature["geometry"]!.ToString(Newtonsoft.Json.Formatting.None));
         Assert.Empty((JObject)lFeature["properties"]!);
      }

      [Fact]
      public void CSVToStreamAndFromCSVGiveTheSameRows()
      {
         TConnection lClient = fHub.Connect();
         // A fresh bin name per run keeps rows from other runs out of the table.
         string lBinName = "roundtrip" + Guid.NewGuid().ToString("N").Substring(0, 8);
         TWDBin lBin = new TWDData(lClient, "data").GetBin(lBinName);
         // Asks the world schema for the key of each named field in the things collection, so the
         // event written here and TWDDataTable use the same keys.
         uint Field(string aName, uint aWireType, string aType) => IMB5ProtocolWorld.SchemaReadKeyOnName(lClient, "things", aName, aWireType, aType);
         uint lName = Field("NAME", TByteBuffer.wtLengthDelimited, "string"), lValue = Field("VALUE", TByteBuffer.wt64Bit, "double"),
            lSmall = Field("SMALL", TByteBuffer.wt32Bit, "single"), lCount = Field("COUNT", TByteBuffer.wtVarInt, "int32"),
            lFlag = Field("FLAG", TByteBuffer.wtVarInt, "bool"), lRef = Field("REF", TByteBuffer.wtLengthDelimited, "guid"),
            lShape = Field("SHAPE", TByteBuffer.wtLengthDelimited, "complex:geometry");
         // lID3 serves both as the REF value of the first object and as the id of a third object
         // that has timed values only.
         Guid lID1 = Guid.NewGuid(), lID2 = Guid.NewGuid(), lID3 = Guid.NewGuid();
         Assert.True(lBin.OpenCollection("things"));
         TEventEntry lData = lClient.EventEntry(IMB5ProtocolWorld.EventNameCollection("data.bins." + lBinName, "things"));
         // Each ID key starts an object, and the keys that follow set its fields until the next
         // ID. The second object has only an empty NAME and a NaN VALUE; the third has only a
         // value at timestamp 12.5.
         lData.SignalEvent(TByteBuffer.BB_join(
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID1), TByteBuffer.BB_key_string(lName, "tab\tquote\"line\nend"),
            TByteBuffer.BB_key_double(lValue, 0.1), TByteBuffer.BB_key_single(lSmall, -2.5f), TByteBuffer.BB_key_int32(lCount, -7),
            TByteBuffer.BB_key_bool(lFlag, true), TByteBuffer.BB_key_guid(lRef, lID3), TByteBuffer.BB_key_bytes(lShape, Line().Encode()),
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID2), TByteBuffer.BB_key_string(lName, ""), TByteBuffer.BB_key_double(lValue, double.NaN),
            // a value of a timestamp only: no untimed row
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID3), TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, 12.5), TByteBuffer.BB_key_double(lValue, 3)));

         TWDDataTable lTable = new TWDDataTable(lBin, "things");
         // id comes first and the fields follow sorted by name, not in the order they were
         // written.
         Assert.Equal(new[] { "id", "COUNT", "FLAG", "NAME", "REF", "SHAPE", "SMALL", "VALUE" }, lTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
         // Only two rows: the third object's only value is at timestamp 12.5, which this load
         // leaves out.
         Assert.Equal(2, lTable.Rows.Count);
         // Rows.Find works by id, so id is the table's key column.
         Assert.Equal(-7, lTable.Rows.Find(lID1)!["COUNT"]);
         // A field never set for the second object reads as DBNull.
         Assert.Equal(DBNull.Value, lTable.Rows.Find(lID2)!["COUNT"]);
         MemoryStream lStream = new MemoryStream();
         lTable.CSVToStream(lStream);
         string lCSV = Encoding.UTF8.GetString(lStream.ToArray());
         // Splitting on \n also splits the quoted NAME of the first row, whose text holds a line
         // break, so that row spans the next two array entries.
         string[] lLines = lCSV.Split('\n');
         Assert.Equal("id\tCOUNT\tFLAG\tNAME\tREF\tSHAPE\tSMALL\tVALUE", lLines[0]);
         // Booleans are written as true, the inner quote is doubled, and the tab stays inside the
         // quotes.
         Assert.Equal($"{lID1}\t-7\ttrue\t\"tab\tquote\"\"line", lLines[1]);
         Assert.Equal($"end\"\t{lID3}\t[[[1.25,2],[3,4.5]]]\t-2.5\t0.1", lLines[2]);
         // The empty string is written as "", missing values as empty fields, and NaN as NaN.
         Assert.Equal($"{lID2}\t\t\t\"\"\t\t\t\tNaN", lLines[3]);
         // Each row ends with a line break, leaving an empty last piece.
         Assert.Equal("", lLines[4]);

         // Row values and column names are captured before Truncate empties the table.
         List<object[]> lWritten = lTable.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList()!;
         List<string> lColumns = lTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
         lTable.Truncate();
         // NaN as the timestamp writes the values untimed.
         lTable.FromCSV(lCSV, double.NaN);
         // A second table is loaded from the bin, so the comparison is with what the store holds,
         // not with the table that wrote it.
         TWDDataTable lRead = new TWDDataTable(lBin, "things");
         Assert.Equal(lWritten.Count, lRead.Rows.Count);
         foreach (object[] lRow in lWritten)
         {
            DataRow lReadRow = lRead.Rows.Find(lRow[0])!;
            for (int i = 0; i < lColumns.Count; i++)
            {
               // Geometries are compared by their JSON text, not as objects.
               if (lRow[i] is TWDGeometry lGeometry)
                  Assert.Equal(lGeometry.GetJSON(), ((TWDGeometry)lReadRow[lColumns[i]]).GetJSON());
               else
                  Assert.Equal(lRow[i], lReadRow[lColumns[i]]);
            }
         }

         // at a timestamp the values are written at it, and read back by it
         lTable.Truncate();
         // This time every value read from the CSV is written at timestamp 12.5.
         lTable.FromCSV(lCSV, 12.5);
         // A load at NaN finds no rows, because every value now carries timestamp 12.5; a load at
         // 12.5 brings the rows back, with the multi-line NAME whole.
         Assert.True(lRead.LoadInitialData("", double.NaN, double.NaN));
         Assert.Equal(0, lRead.Rows.Count);
         Assert.True(lRead.LoadInitialData("", 12.5, double.NaN));
         Assert.Equal("tab\tquote\"line\nend", lRead.Rows.Find(lID1)!["NAME"]);
         lRead.Dispose();
         lTable.Dispose();
         lClient.Disconnect();
      }
   }
}
