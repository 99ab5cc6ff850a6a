using Proj4Net.Core;
using SQLitePCL;
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace SELLEVEX {
  /// <summary>
  /// Writes a DataTable to a new GeoPackage file with one "features" table in a single CRS.
  /// </summary>
  public class GeoPackageWriter {
    static GeoPackageWriter () {
      Batteries.Init ();
    }
    public static string TmpFileName => Path.GetTempFileName();
    /// <summary>
    /// Convert the DataTable to GeoPackage and write it to a file
    /// </summary>
    /// <param name="aDataTable"></param>
    /// <param name="aOutputFileName"></param>
    /// <param name="aEPSG">defaults to 4326</param>
    /// <exception cref="Exception"></exception>
    public static void ExportToStream (DataTable aDataTable, string aOutputFileName, int aEPSG = 4326) {

      string srsParams = $"EPSG:{aEPSG}";
      var factory = new CoordinateReferenceSystemFactory ();
      // Proj4Net resolves the EPSG code, and its parameter string is stored as the CRS definition.
      var crs = factory.CreateFromName (srsParams);
      var aDefinition = crs.Parameters.ToString ();

      // Create a new SQLite database file
      if (raw.sqlite3_open (aOutputFileName, out var aDBHandle) != 0) {
        throw new Exception ("Failed to create GeoPackage.");
      }

      try {
        // Create GeoPackage metadata tables for 
        // spatial_ref_sys (reference systems), 
        // contents (geo packages content) and 
        // geometry_columns (geometry meta data)
        SetupMetadataTables (aDBHandle, aEPSG, aDefinition);

        // SHAPE and FID are left out because the table defines them itself, fid as the
        // autoincrement key and SHAPE as the geometry blob.
        var dataColumns = aDataTable.Columns.Cast<System.Data.DataColumn> ().Where (c => !c.ColumnName.Equals ("SHAPE", StringComparison.OrdinalIgnoreCase) && !c.ColumnName.Equals ("FID", StringComparison.OrdinalIgnoreCase)).ToList ();
        string columnDefinitions = string.Join (", ", dataColumns.Select (c => "\"" + c.ColumnName.Replace ("\"", "\"\"") + "\" " + MapType (c.DataType)));
        ExecuteSql (aDBHandle, $"CREATE TABLE features (fid INTEGER PRIMARY KEY AUTOINCREMENT, SHAPE BLOB, {columnDefinitions});");

        // Register the layer in GeoPackage metadata
        RegisterLayer (aDBHandle, "features", "SHAPE", "GEOMETRY", aEPSG);



        // Insert data into the features table
        ExecuteSql (aDBHandle, "BEGIN TRANSACTION;");
        string columnNames = string.Join (", ", dataColumns.Select (c => "\"" + c.ColumnName.Replace ("\"", "\"\"") + "\""));
        string placeholders = string.Join (", ", dataColumns.Select (_ => "?"));
        string insertSQL = $"INSERT INTO features (SHAPE, {columnNames}) VALUES (?, {placeholders});";
        if (raw.sqlite3_prepare_v2 (aDBHandle, insertSQL, out var stmt) == raw.SQLITE_OK) {
          foreach (DataRow row in aDataTable.Rows) {
            raw.sqlite3_reset (stmt);

            // Every row must hold a byte array in SHAPE; a DBNull or any other type makes this
            // cast throw.
            var shapeBlob = (byte[])row["SHAPE"];
            raw.sqlite3_bind_blob (stmt, 1, shapeBlob);

            for (int i = 0; i < dataColumns.Count; i++) {
              // Parameter 1 is SHAPE, so the data columns bind from 2 onward in the same order as
              // the column list.
              BindValue (stmt, i + 2, row[dataColumns[i]]);
            }

            // A failed insert stops the export; the open transaction is not committed.
            if (raw.sqlite3_step (stmt) != raw.SQLITE_DONE) {
              raw.sqlite3_finalize (stmt);
              throw new Exception ("Failed to insert row into GeoPackage.");
            }
          }
          raw.sqlite3_finalize (stmt);
        } else {
          throw new Exception ("Failed to prepare insert statement.");
        }
        ExecuteSql (aDBHandle, "COMMIT;");

      } finally {
        // Clean up
        raw.sqlite3_close (aDBHandle);
      }

    }

    /// <summary>
    /// Create GeoPackage metadata tables for 
    ///   spatial_ref_sys (reference systems), 
    ///   contents (geo packages content) and 
    ///   geometry_columns (geometry meta data)
    /// </summary>
    /// <param name="aDataBase"></param>
    /// <param name="aEPSG"></param>
    /// <param name="aDefinition"></param>
    private static void SetupMetadataTables (sqlite3 aDataBase, int aEPSG, string aDefinition) {
      // according to https://www.geopackage.org/spec130/index.html#_gpkg_contents  we need three metadata tables
      string createSRS = @"
                CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT);
                CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER);
                CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, CONSTRAINT pk_geom_cols PRIMARY KEY (table_name, column_name));";
      ExecuteSql (aDataBase, createSRS);

      // Add coordinate reference systems depending on our geometry format
      string insertCrs = $@"INSERT INTO gpkg_spatial_ref_sys (srs_name, srs_id, organization, organization_coordsys_id, definition) VALUES ('EPSG:{aEPSG}', {aEPSG}, 'EPSG', {aEPSG}, '{aDefinition.Replace ("'", "''")}');";
      ExecuteSql (aDataBase, insertCrs);
    }

    private static void RegisterLayer(sqlite3 aDataBase, string aTable, string aShapeColumnName, string aType, int aEPSG) {
      // The geometry is registered as a generic GEOMETRY type with z and m set to 0, whatever the
      // rows actually hold.
      string registerContent = $"INSERT INTO gpkg_contents (table_name, data_type, identifier, srs_id) VALUES ('{aTable}', 'features', '{aTable}', {aEPSG});";
      ExecuteSql (aDataBase, registerContent);

      string registerGeometry = $"INSERT INTO gpkg_geometry_columns (table_name, column_name, geometry_type_name, srs_id, z, m) VALUES ('{aTable}', '{aShapeColumnName}', '{aType}', {aEPSG}, 0, 0);";
      ExecuteSql (aDataBase, registerGeometry);

    }
    private static string MapType (Type aType) { 
      if (aType == typeof (int) || aType == typeof (long)) return "INTEGER";
      if (aType == typeof (double) || aType == typeof (float)) return "DOUBLE";
      return "TEXT";
    }
    /// <summary>
    /// Only int and double are bound as numbers; long, float and every other type are bound as
    /// their ToString text.
    /// </summary>
    private static void BindValue (sqlite3_stmt aStatement, int aIndex, object aValue) {
      if (aValue == null || aValue == DBNull.Value) {
        raw.sqlite3_bind_null (aStatement, aIndex);
      } else if (aValue is int) {
        var _aValue = (int)aValue;
        raw.sqlite3_bind_int (aStatement, aIndex, _aValue);

      } else if (aValue is double) {
        var _aValue = (double)aValue;
        raw.sqlite3_bind_double (aStatement, aIndex, _aValue);
      } else {
        raw.sqlite3_bind_text (aStatement, aIndex, aValue.ToString ());
      }
    }
    private static void ExecuteSql (sqlite3 aDataBase, string aSQL) {

      // SQL errors are thrown, so callers stop when a statement failed.
      if (raw.sqlite3_exec (aDataBase, aSQL, null, null, out var errMsg) != raw.SQLITE_OK) {
        throw new Exception ("SQL execution failed: " + errMsg);
      }
    }


  }
}
