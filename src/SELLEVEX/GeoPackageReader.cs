using Newtonsoft.Json.Linq;
using Proj4Net.Core;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace SELLEVEX {
  /// <summary>
  /// Loads one GeoPackage layer from memory into a DataTable, turning geometry blobs into the JSON
  /// of the internal geometry model.
  /// </summary>
  public static class GeoPackageReader {
    static GeoPackageReader () {
      // Initialises the SQLitePCL native provider once, before any raw call in this class.
      Batteries.Init ();
    }

    /// <summary>
    /// read a GeoPackage from a Stream and convert it to a DataTable
    /// Uses SQLitePCL.raw.
    /// </summary>
    /// <param name="aStream">Input Stream</param>
    /// <param name="aLayerName">from the datasource url</param>
    /// <param name="aSchema">optional output schema with the (registered or derived) DataTable schema</param>
    /// <returns>parsed GeoPackage content as a DataTable</returns>
    public static DataTable ReadFromStream (Stream aStream, string aLayerName, out int aOriginalRecordCount, Dictionary<string, TWDSchemaEntry>? aSchema = null) {
      // Only a MemoryStream is supported; any other stream type makes the cast null and the call
      // throws.
      byte[] bytes = (aStream as MemoryStream).ToArray ();
      // Open an in-memory SQLite database
      SQLitePCL.raw.sqlite3_open (":memory:", out sqlite3 db);

      // Deserialize the blob into the in-memory database
      GCHandle handle = GCHandle.Alloc (bytes, GCHandleType.Pinned);
      try {
        IntPtr ptr = handle.AddrOfPinnedObject ();

        // 4: SQLITE_DESERIALIZE_READONLY
        int rc = SQLitePCL.raw.sqlite3_deserialize (db, "main", ptr, (long)bytes.Length, (long)bytes.Length, 4);
        if (rc != 0) {
          throw new Exception ($"sqlite3_deserialize failed with code {rc}");
        }

        // Query the gpkg_data_columns table to get the column names and types
        if (aSchema is not null) QueryToSchema (db, aLayerName, aSchema);
        aOriginalRecordCount = QueryToOriginalRecordCount (db, aLayerName);
        // Query the features table and convert it to a DataTable
        return QueryToDataTable (db, aLayerName, aSchema);
      } finally {
        // Close the database
        SQLitePCL.raw.sqlite3_close (db);
        // Unpin memory
        handle.Free ();
      }

    }

    /// <summary>
    /// Each description in gpkg_data_columns is expected to hold a JSON schema entry with key,
    /// type, options and name; the entries are stored by name.
    /// </summary>
    private static void QueryToSchema (sqlite3 aDataBase, string aLayerName, Dictionary<string, TWDSchemaEntry> aSchema) {
      SQLitePCL.raw.sqlite3_prepare_v2 (aDataBase, "SELECT description FROM gpkg_data_columns WHERE table_name = ?;", out var stmt);
      SQLitePCL.raw.sqlite3_bind_text (stmt, 1, aLayerName);
      try {
        while (SQLitePCL.raw.sqlite3_step (stmt) == SQLitePCL.raw.SQLITE_ROW) {
          string columnName = SQLitePCL.raw.sqlite3_column_text (stmt, 0).utf8_to_string ();
          var jSon = JObject.Parse(columnName);
          var schemaEntry = new TWDSchemaEntry () { key = jSon.Value<uint> ("key"), type = jSon.Value<string> ("type"), options = jSon.Value<string> ("options"), name = jSon.Value<string> ("name") };
          aSchema[schemaEntry.name] = schemaEntry;
        }
      } catch (Exception ex) {
        // A malformed row stops the loop and is only logged, so entries read before it are kept.
        Log.WriteLn(ex);
      }
      SQLitePCL.raw.sqlite3_finalize(stmt);
    }

    /// <summary>
    /// convert the SQLite query to a DataTable
    /// </summary>
    /// <returns></returns>
    static DataTable QueryToDataTable (sqlite3 aDataBase, string aLayerName, Dictionary<string, TWDSchemaEntry>? aSchema) {
      var dataTable = new DataTable (aLayerName);

      // Double quotes in the layer name are doubled so the name stays one quoted identifier.
      SQLitePCL.raw.sqlite3_prepare_v2 (aDataBase, $"SELECT * FROM \"{aLayerName.Replace ("\"", "\"\"")}\"", out var stmt);
      int columnCount = SQLitePCL.raw.sqlite3_column_count(stmt);
      int dataTableColumIdx = 0;
      List<int> columnMapping = new();
      int geomColumnMapIdx = -1;
      // Define DataTable columns based on SQLite column types
      for (int i = 0; i < columnCount; i++) {
        string columName = SQLitePCL.raw.sqlite3_column_name (stmt, i).utf8_to_string ();
        // The fid column is skipped and marked -1 in the mapping, so map entries line up with
        // SQLite columns while DataTable indices leave it out.
        if (columName != "fid") {
          if (columName != "geom" && columName != "SHAPE") {
            TWDSchemaEntry? entry = null;
            if (aSchema is not null && aSchema.TryGetValue(columName,out entry)) {
              dataTable.Columns.Add (columName, TWDDataTable.SchemaTypeToColumnType(entry));
            } else {
              // Map SQLite types to .NET types
              dataTable.Columns.Add (columName, SqliteTypeToColumnType(DeclTypeToSqliteType(SQLitePCL.raw.sqlite3_column_decltype(stmt, i).utf8_to_string ())));
            }
            columnMapping.Add (dataTableColumIdx);
            dataTableColumIdx++;
          } else {
            // map the geometry interpretation according to the geometry format (we need a DT blob column)
            dataTable.Columns.Add("SHAPE");
            columnMapping.Add (dataTableColumIdx);
            dataTableColumIdx++;
            // This holds the SQLite column index, which the row loop compares against i.
            geomColumnMapIdx = i;
            if (aSchema is not null) {
              aSchema["SHAPE"] = new TWDSchemaEntry () { key = 0u, name = "SHAPE", type = "complex:geometry" };
            }
          }
        } else {
          columnMapping.Add (-1);
        }
      }

      // Read data and populate rows

      while (SQLitePCL.raw.sqlite3_step (stmt) == SQLitePCL.raw.SQLITE_ROW) {
        DataRow row = dataTable.NewRow ();

        for (int i = 0; i < columnCount; i++) {
          var colMapIdx = columnMapping[i];
          if (colMapIdx >= 0) {
            if (i != geomColumnMapIdx) {
              row[colMapIdx] = SQLitePCL.raw.sqlite3_column_type(stmt, i) switch {
                raw.SQLITE_INTEGER => SQLitePCL.raw.sqlite3_column_int64 (stmt, i),
                raw.SQLITE_FLOAT => SQLitePCL.raw.sqlite3_column_double (stmt, i),
                raw.SQLITE_TEXT => SQLitePCL.raw.sqlite3_column_text (stmt, i).utf8_to_string (),
                raw.SQLITE_BLOB => SQLitePCL.raw.sqlite3_column_blob (stmt, i).ToArray (),
                raw.SQLITE_NULL => DBNull.Value,
                _ => DBNull.Value,
              };
            } else {
              var wkbBytes = SQLitePCL.raw.sqlite3_column_blob (stmt, i).ToArray ();
              // An empty geometry blob leaves the cell unset, so it stays DBNull.
              if (wkbBytes is not null && wkbBytes.Length > 0) {
                var geom = CreateWDGeometryFromGeom(wkbBytes);
                row[colMapIdx] = geom is not null ? geom.GetJSON () : DBNull.Value;
              }
            }
          }
        }
        dataTable.Rows.Add (row);
      }

      SQLitePCL.raw.sqlite3_finalize (stmt);
      return dataTable;
    }
    /// <summary>
    /// map SQLite type to .NET type
    /// </summary>
    /// <param name="aSqliteColumnType"></param>
    /// <returns></returns>
    static Type SqliteTypeToColumnType(int aSqliteColumnType) => aSqliteColumnType switch {
      SQLitePCL.raw.SQLITE_INTEGER => typeof(Int64),
      SQLitePCL.raw.SQLITE_FLOAT => typeof(Double),
      SQLitePCL.raw.SQLITE_BLOB => typeof(byte[]),
      _ => typeof(string)
    };

    /// <summary>
    /// map a declared SQLite column type to a SQLite storage type using the affinity rules
    /// </summary>
    private static int DeclTypeToSqliteType(string? aDeclType) {
      string t = (aDeclType ?? "").ToUpperInvariant ();
      if (t.Contains ("INT")) return SQLitePCL.raw.SQLITE_INTEGER;
      if (t.Contains ("CHAR") || t.Contains ("CLOB") || t.Contains ("TEXT")) return SQLitePCL.raw.SQLITE_TEXT;
      if (t.Contains ("BLOB")) return SQLitePCL.raw.SQLITE_BLOB;
      if (t.Contains ("REAL") || t.Contains ("FLOA") || t.Contains ("DOUB")) return SQLitePCL.raw.SQLITE_FLOAT;
      return SQLitePCL.raw.SQLITE_TEXT;
    }

    /// <summary>
    /// Parses a GeoPackage geometry blob and converts it to a TWDGeometry.
    /// </summary>
    private static TWDGeometry? CreateWDGeometryFromGeom (byte[] aGPKGBlob) {

      // Skip the GPKG header and convert to WKB
      byte[]? wkb = GetWkbFromGpkg(aGPKGBlob);
      if (wkb is not null) {
        using (var ms = new MemoryStream (wkb)) {
          using (var br = new BinaryReader(ms)) {
            byte byteOrder = br.ReadByte ();
            if (byteOrder == 0) {
              Log.WriteLn ("GeoPackageReader.CreateWDGeometryFromGeom: unsupported big-endian data encountered", LogLevel.llError);
              return null;
            }
            uint wkbType = br.ReadUInt32 ();
            // Only the 1000-range ISO Z codes set hasZ; for example 1003 is a polygon with Z, and
            // each point is then three doubles.
            bool hasZ = 1000 <= wkbType && wkbType < 2000;
            switch (wkbType) {
              case 1: // wkbPoint
              case 1001: // wkbPointZ
                var pt = new TWDGeometry ();
                double xx = br.ReadDouble();
                double xy = br.ReadDouble();
                double xz = hasZ ? br.ReadDouble() : double.NaN;
                pt.AddPoint( xx, xy, xz );
                return pt;
              case 2: // wkbLineString
              case 1002: // wkbLineStringZ
                var ls = new TWDGeometry();
                uint numLSPoints = br.ReadUInt32();
                for (int p = 0; p < numLSPoints; p++) {
                  double x = br.ReadDouble ();
                  double y = br.ReadDouble ();
                  double z = hasZ ? br.ReadDouble () : double.NaN;
                  ls.AddPoint (x, y, z);
                }
                return ls;
              case 3: // wkbPolygon
              case 1003: //wkbPolygonZ
                var polygon = new TWDGeometry();
                uint numRings = br.ReadUInt32();
                for (int r = 0; r < numRings; r++) {
                  // Each ring starts a new part, so later AddPoint calls go into that ring.
                  polygon.AddPart ();
                  uint numPoints = br.ReadUInt32();
                  for (int p = 0; p < numPoints; p++) {
                    double x = br.ReadDouble();
                    double y = br.ReadDouble();
                    double z = hasZ ? br.ReadDouble() : double.NaN;
                    polygon.AddPoint(x, y, z);
                  }
                }
                return polygon;
              case 5: // wkbMultiLineString
              case 1005: // wkbMultiLineStringZ
                var multiLineString = new TWDGeometry();
                uint numLinestrings = br.ReadUInt32();
                for (int r = 0; r < numLinestrings; r++) {
                  multiLineString.AddPart();
                  // Every inner line string has its own byte order and type header; both are read
                  // only to skip them, and the outer hasZ decides whether Z is read.
                  byte byteOrder3 = br.ReadByte ();
                  var wkbType3 = br.ReadUInt32 ();
                  uint numPoints = br.ReadUInt32();
                  for (int p = 0; p < numPoints; p++) {
                    double x = br.ReadDouble();
                    double y = br.ReadDouble();
                    double z = hasZ ? br.ReadDouble() : double.NaN;
                    multiLineString.AddPoint(x, y, z);
                  }
                }
                return multiLineString;
              default:
                Log.WriteLn ($"unsupported geometry type {wkbType} encountered in GeoPackageReader.CreateWDGeometryFromGeom", LogLevel.llError);
                return null;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Extracts the WKB geometry from GeoPackage binary blob
    /// The GeoPackage blob contains a small header before the actual WKB. The header size depends on the envelope size.
    /// </summary>
    public static byte[]? GetWkbFromGpkg(byte[] aGPKGBlob) {
      // Fixed header: 2 magic bytes, 1 version, 1 flags, 4 bytes srs_id; the magic bytes are not
      // checked.
      int gpkgHeaderSize = 8; // 2 (magic) + 1 (version) + 1 (flags) + 4 (srs_id)
      if (aGPKGBlob == null || aGPKGBlob.Length < gpkgHeaderSize) {
        return null; // Invalid GeoPackage blob
      }
      int flags = aGPKGBlob[3];
      // Bits 1 to 3 of the flags byte give the envelope kind; for example flags 0x03 give
      // indicator 1, a 32-byte envelope and WKB starting at offset 40.
      int envelopeIndicator = (flags & 0b00001110) >> 1;

      int envelopeSize = envelopeIndicator switch {
        1 => 4 * 8,  // XY: 4 doubles (32 bytes)
        2 => 6 * 8,  // XYZ: 6 doubles (48 bytes)
        3 => 6 * 8,  // XYM: 6 doubles (48 bytes)
        4 => 8 * 8,  // XYZM: 8 doubles (64 bytes)
        _ => 0       // None
      };

      int wkbOffset = gpkgHeaderSize + envelopeSize;
      return aGPKGBlob.Skip (wkbOffset).ToArray ();
    }

    /// <summary>
    /// use the GeoPackage_original_record_count metadata for the original_record_count (or -1 if not set)
    /// </summary>
    private static int QueryToOriginalRecordCount (sqlite3 aDataBase, string aLayerName) {
      int originalRecordCount = -1;
      SQLitePCL.raw.sqlite3_prepare_v2 (aDataBase, $"SELECT description FROM gpkg_contents WHERE table_name = ?;", out var stmt);
      SQLitePCL.raw.sqlite3_bind_text (stmt,1, aLayerName);
      if (SQLitePCL.raw.sqlite3_step (stmt) == SQLitePCL.raw.SQLITE_ROW) {
        string description = SQLitePCL.raw.sqlite3_column_text (stmt, 0).utf8_to_string ();
        if (description is not null && description.StartsWith ($"ORIGINAL_RECORD_COUNT:")) {
          if (!int.TryParse (description.Substring ($"ORIGINAL_RECORD_COUNT:".Length), out originalRecordCount)) {
            originalRecordCount = -1;
          }
        }
      }

      SQLitePCL.raw.sqlite3_finalize (stmt);
      return originalRecordCount;
    }
  }
}
