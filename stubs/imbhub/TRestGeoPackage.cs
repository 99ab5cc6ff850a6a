// Part of the stand-in hub (stubs/imbhub): the GeoPackage form of a collection that the REST API
// gives for data/collection/{bin}/get/{collection}?format=gpkg, as the store editor reads it
// (GeoPackageReader): one layer named "{bin}/{collection}" with the column "id" and a column per
// schema field, and the number of objects before ?count in gpkg_contents ("ORIGINAL_RECORD_COUNT:n").
// The field named SHAPE, when it is a geometry, is the layer's geometry (a GeoPackage blob, its
// parts as polygon rings, or a point); the schema entries of the fields of plain types (numbers,
// bools, strings) are JSON in gpkg_data_columns; other fields (guids, other geometries in the
// requested geometry format, bytes in base64) are text columns without an entry. The rows are
// written by the core's GeoPackageWriter.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using SQLitePCL;

namespace imbhub
{
   /// <summary>
   /// Writes a collection's rows as a GeoPackage.
   /// </summary>
   public static class TRestGeoPackage
   {
      /// <summary>
      /// The GeoPackage of aRows (rows as the REST API gives them) of collection aCollection in bin
      /// aBin with schema aSchema; aTotalCount objects before any count limit.
      /// </summary>
      public static byte[] Write(string aBin, string aCollection, Dictionary<string, TWDSchemaEntry> aSchema, List<JObject> aRows, int aTotalCount)
      {
         TWDSchemaEntry? lShape = aSchema.Values.FirstOrDefault((f) => f.name.Equals("SHAPE", StringComparison.OrdinalIgnoreCase) && f.type == GeometryType);
         List<TWDSchemaEntry> lFields = aSchema.Values.Where((f) => f.name != TRestRows.ID && f != lShape).OrderBy((f) => f.name, StringComparer.Ordinal).ToList();
         DataTable lTable = new DataTable();
         lTable.Columns.Add("SHAPE", typeof(byte[]));
         lTable.Columns.Add(TRestRows.ID, typeof(string));
         foreach (TWDSchemaEntry lField in lFields)
            lTable.Columns.Add(lField.name, ColumnType(lField));
         foreach (JObject lRow in aRows)
         {
            DataRow lDataRow = lTable.NewRow();
            lDataRow["SHAPE"] = lShape != null && lRow.TryGetValue(lShape.name, out JToken? lShapeValue) && lShapeValue.Type == JTokenType.String ? GeometryBlob((string)lShapeValue!) : Array.Empty<byte>();
            lDataRow[TRestRows.ID] = (string?)lRow[TRestRows.ID];
            foreach (TWDSchemaEntry lField in lFields)
            {
               if (lRow.TryGetValue(lField.name, out JToken? lValue) && lValue.Type != JTokenType.Null)
                  lDataRow[lField.name] = lValue is JValue lJValue && lJValue.Type != JTokenType.String ? Convert.ChangeType(lJValue.Value!, lTable.Columns[lField.name]!.DataType, System.Globalization.CultureInfo.InvariantCulture) : lValue.Type == JTokenType.String ? (string)lValue! : lValue.ToString(Formatting.None);
            }
            lTable.Rows.Add(lDataRow);
         }
         string lFileName = Path.GetTempFileName();
         try
         {
            File.Delete(lFileName);
            GeoPackageWriter.ExportToStream(lTable, lFileName);
            string lLayer = aBin + "/" + aCollection;
            if (raw.sqlite3_open(lFileName, out sqlite3 lDataBase) != raw.SQLITE_OK)
               throw new IOException("cannot open the GeoPackage written");
            try
            {
               Execute(lDataBase, "CREATE TABLE gpkg_data_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, name TEXT, title TEXT, description TEXT, mime_type TEXT, constraint_name TEXT);");
               Execute(lDataBase, "ALTER TABLE features RENAME TO \"" + lLayer.Replace("\"", "\"\"") + "\";");
               Execute(lDataBase, "UPDATE gpkg_contents SET table_name = ?, identifier = ?, description = ? WHERE table_name = 'features';", lLayer, lLayer, "ORIGINAL_RECORD_COUNT:" + aTotalCount);
               Execute(lDataBase, "UPDATE gpkg_geometry_columns SET table_name = ? WHERE table_name = 'features';", lLayer);
               foreach (TWDSchemaEntry lField in lFields.Where((f) => PlainTypes.Contains(f.type)))
                  Execute(lDataBase, "INSERT INTO gpkg_data_columns (table_name, column_name, name, description) VALUES (?, ?, ?, ?);", lLayer, lField.name, lField.name,
                          new JObject { ["key"] = lField.key, ["type"] = lField.type, ["options"] = lField.options ?? "", ["name"] = lField.name }.ToString(Formatting.None));
            }
            finally
            {
               raw.sqlite3_close(lDataBase);
            }
            return File.ReadAllBytes(lFileName);
         }
         finally
         {
            File.Delete(lFileName);
         }
      }

      private const string GeometryType = "complex:geometry";
      private static readonly HashSet<string> PlainTypes = new HashSet<string> { "double", "single", "float", "int32", "int64", "uint32", "uint64", "bool", "string" };

      /// <summary>
      /// The GeoPackage blob (little endian, no envelope, srs 0) of a geometry's text: a point
      /// for one part of one point, else a polygon with a ring per part.
      /// </summary>
      private static byte[] GeometryBlob(string aGeometry)
      {
         TWDGeometry lGeometry = aGeometry.Trim() == "[]" ? new TWDGeometry() : TWDGeometry.CreateFromString(aGeometry);
         if (lGeometry.Parts.Count == 0)
            return Array.Empty<byte>();
         using MemoryStream lStream = new MemoryStream();
         using BinaryWriter lWriter = new BinaryWriter(lStream);
         lWriter.Write(new byte[] { (byte)'G', (byte)'P', 0, 1 });
         lWriter.Write(0);
         lWriter.Write((byte)1);
         if (lGeometry.Parts.Count == 1 && lGeometry.Parts[0].Points.Count == 1)
         {
            lWriter.Write(1u);
            lWriter.Write(lGeometry.Parts[0].Points[0].x);
            lWriter.Write(lGeometry.Parts[0].Points[0].y);
         }
         else
         {
            lWriter.Write(3u);
            lWriter.Write((uint)lGeometry.Parts.Count);
            foreach (TWDGeometryPart lPart in lGeometry.Parts)
            {
               lWriter.Write((uint)lPart.Points.Count);
               foreach (TWDGeometryPoint lPoint in lPart.Points)
               {
                  lWriter.Write(lPoint.x);
                  lWriter.Write(lPoint.y);
               }
            }
         }
         lWriter.Flush();
         return lStream.ToArray();
      }

      /// <summary>
      /// The column type of a field: double for 32 and 64 bit values, long for var ints, text for
      /// the others (strings, guids, geometries as text, bytes in base64).
      /// </summary>
      private static Type ColumnType(TWDSchemaEntry aField)
      {
         switch (TByteBuffer.KeyToWireType(aField.key))
         {
            case TByteBuffer.wt64Bit:
            case TByteBuffer.wt32Bit: return typeof(double);
            case TByteBuffer.wtVarInt: return typeof(long);
            default: return typeof(string);
         }
      }

      /// <summary>
      /// Runs aSQL with aValues bound to its parameters as text.
      /// </summary>
      private static void Execute(sqlite3 aDataBase, string aSQL, params string[] aValues)
      {
         if (raw.sqlite3_prepare_v2(aDataBase, aSQL, out sqlite3_stmt lStatement) != raw.SQLITE_OK)
            throw new IOException("GeoPackage: " + raw.sqlite3_errmsg(aDataBase).utf8_to_string());
         try
         {
            for (int i = 0; i < aValues.Length; i++)
               raw.sqlite3_bind_text(lStatement, i + 1, aValues[i]);
            if (raw.sqlite3_step(lStatement) != raw.SQLITE_DONE)
               throw new IOException("GeoPackage: " + raw.sqlite3_errmsg(aDataBase).utf8_to_string());
         }
         finally
         {
            raw.sqlite3_finalize(lStatement);
         }
      }
   }
}
