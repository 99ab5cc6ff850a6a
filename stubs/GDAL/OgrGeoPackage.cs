// Part of the stand-in for GDAL's OSGeo.OGR (see OSGeo.OGR.cs): the "GPKG" driver. A GeoPackage
// is an SQLite file (SQLitePCLRaw) with the GeoPackage tables gpkg_spatial_ref_sys, gpkg_contents,
// gpkg_geometry_columns and gpkg_data_columns; each layer is a table with an "fid" key and a
// "geom" column holding GeoPackage geometry blobs (NetTopologySuite.IO.GeoPackage). A layer's
// DESCRIPTION goes to gpkg_contents.description, a field's comment to gpkg_data_columns.description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OSGeo.OSR;
using SQLitePCL;

namespace OSGeo.OGR
{
   /// <summary>A GeoPackage file and its feature layers.</summary>
   internal class TGeoPackageDataSource : DataSource
   {
      private readonly sqlite3 fDataBase;

      static TGeoPackageDataSource()
      {
         Batteries_V2.Init();
      }

      private TGeoPackageDataSource(sqlite3 aDataBase)
      {
         fDataBase = aDataBase;
      }

      /// <summary>True when aFileName exists and starts as an SQLite file does.</summary>
      public static bool IsSQLiteFile(string aFileName)
      {
         if (!File.Exists(aFileName))
            return false;
         byte[] lHeader = new byte[16];
         using FileStream lStream = File.OpenRead(aFileName);
         return lStream.Read(lHeader, 0, 16) == 16 && Encoding.ASCII.GetString(lHeader, 0, 15) == "SQLite format 3";
      }

      /// <summary>Opens an existing GeoPackage; null when the file is no GeoPackage.</summary>
      public static TGeoPackageDataSource? Open(string aFileName, bool aUpdate)
      {
         if (!IsSQLiteFile(aFileName))
            return null;
         Check(raw.sqlite3_open_v2(aFileName, out sqlite3 lDataBase, aUpdate ? raw.SQLITE_OPEN_READWRITE : raw.SQLITE_OPEN_READONLY, null), lDataBase, "open");
         TGeoPackageDataSource lResult = new TGeoPackageDataSource(lDataBase);
         if (lResult.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'gpkg_contents'").Count == 0)
         {
            lResult.Close();
            return null;
         }
         // Only tables with data_type 'features' become layers here, and each gets wkbUnknown as
         // its geometry type. GDAL also lists 'attributes' tables as layers without geometry, and
         // it reports the type named in gpkg_geometry_columns.geometry_type_name.
         foreach (object?[] lRow in lResult.Query("SELECT c.table_name, g.column_name, g.srs_id FROM gpkg_contents c JOIN gpkg_geometry_columns g ON g.table_name = c.table_name WHERE c.data_type = 'features'"))
            lResult.fLayers.Add(new TGeoPackageLayer(lResult, (string)lRow[0]!, (string)lRow[1]!, lResult.SpatialReferenceOf(Convert.ToInt32(lRow[2], CultureInfo.InvariantCulture))));
         return lResult;
      }

      /// <summary>Creates a new GeoPackage with its metadata tables (an existing file is replaced).</summary>
      public static TGeoPackageDataSource Create(string aFileName)
      {
         if (File.Exists(aFileName))
            File.Delete(aFileName);
         Check(raw.sqlite3_open(aFileName, out sqlite3 lDataBase), lDataBase, "create");
         TGeoPackageDataSource lResult = new TGeoPackageDataSource(lDataBase);
         lResult.Execute("PRAGMA application_id = 1196444487");
         lResult.Execute("PRAGMA user_version = 10300");
         lResult.Execute("CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)");
         lResult.Execute("CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER, CONSTRAINT fk_gc_r_srs_id FOREIGN KEY (srs_id) REFERENCES gpkg_spatial_ref_sys(srs_id))");
         lResult.Execute("CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, CONSTRAINT pk_geom_cols PRIMARY KEY (table_name, column_name))");
         lResult.Execute("CREATE TABLE gpkg_data_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, name TEXT, title TEXT, description TEXT, mime_type TEXT, constraint_name TEXT, CONSTRAINT pk_gdc PRIMARY KEY (table_name, column_name))");
         lResult.Execute("INSERT INTO gpkg_spatial_ref_sys VALUES ('Undefined cartesian SRS', -1, 'NONE', -1, 'undefined', 'undefined cartesian coordinate reference system')");
         lResult.Execute("INSERT INTO gpkg_spatial_ref_sys VALUES ('Undefined geographic SRS', 0, 'NONE', 0, 'undefined', 'undefined geographic coordinate reference system')");
         lResult.AddSpatialReference(4326, KnownName(4326), StandIn.Geo.TSpatialReferences.FindByCode(4326)!.Wkt);
         return lResult;
      }

      private static string KnownName(int aCode) => StandIn.Geo.TSpatialReferences.FindByCode(aCode)?.Name ?? $"EPSG:{aCode}";

      /// <summary>Adds srs aCode to gpkg_spatial_ref_sys when it is not there yet.</summary>
      internal void AddSpatialReference(int aCode, string aName, string? aWkt)
      {
         Execute("INSERT OR IGNORE INTO gpkg_spatial_ref_sys (srs_name, srs_id, organization, organization_coordsys_id, definition) VALUES (?, ?, ?, ?, ?)", aName, aCode, aCode > 0 ? "EPSG" : "NONE", aCode, aWkt ?? "undefined");
      }

      /// <summary>The reference system stored as srs aSrsID.</summary>
      internal SpatialReference SpatialReferenceOf(int aSrsID)
      {
         List<object?[]> lRows = Query("SELECT definition, organization, organization_coordsys_id FROM gpkg_spatial_ref_sys WHERE srs_id = ?", aSrsID);
         if (lRows.Count == 0)
            return new SpatialReference("");
         string lDefinition = Convert.ToString(lRows[0][0], CultureInfo.InvariantCulture) ?? "";
         SpatialReference lResult = new SpatialReference(lDefinition == "undefined" ? "" : lDefinition);
         if (lResult.GetAuthorityCode(null) == null && string.Equals(Convert.ToString(lRows[0][1], CultureInfo.InvariantCulture), "EPSG", StringComparison.OrdinalIgnoreCase))
            lResult.ImportFromEPSG(Convert.ToInt32(lRows[0][2], CultureInfo.InvariantCulture));
         return lResult;
      }

      internal override Layer? NewLayer(string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType, string? aDescription)
      {
         if (GetLayerByName(aName) != null)
            return null;
         int lSrsID = int.TryParse(aSpatialReference.GetAuthorityCode(null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lCode) ? lCode : 0;
         if (lSrsID != 0)
            AddSpatialReference(lSrsID, aSpatialReference.GetAttrValue("PROJCS", 0) ?? aSpatialReference.GetAttrValue("GEOGCS", 0) ?? $"EPSG:{lSrsID}", aSpatialReference.Wkt);
         int lFlat = (int)aGeometryType & 0x7FFFFFFF;
         string lTypeName = lFlat switch { 1 => "POINT", 2 => "LINESTRING", 3 => "POLYGON", 4 => "MULTIPOINT", 5 => "MULTILINESTRING", 6 => "MULTIPOLYGON", 7 => "GEOMETRYCOLLECTION", _ => "GEOMETRY" };
         // Only the feature table and its metadata rows are written here. GDAL by default also
         // builds an R-tree spatial index on the geometry column and fills the layer's extent
         // (min_x to max_y) in gpkg_contents, which this stub leaves null.
         Execute($"CREATE TABLE {Quote(aName)} (\"fid\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, \"geom\" {lTypeName})");
         Execute("INSERT INTO gpkg_contents (table_name, data_type, identifier, description, srs_id) VALUES (?, 'features', ?, ?, ?)", aName, aName, aDescription ?? "", lSrsID);
         Execute("INSERT INTO gpkg_geometry_columns (table_name, column_name, geometry_type_name, srs_id, z, m) VALUES (?, 'geom', ?, ?, ?, 0)", aName, lTypeName, lSrsID, ((int)aGeometryType & unchecked((int)0x80000000)) != 0 ? 1 : 2);
         return new TGeoPackageLayer(this, aName, "geom", aSpatialReference);
      }

      protected override void OnClose()
      {
         raw.sqlite3_close_v2(fDataBase);
      }

      internal static string Quote(string aName) => "\"" + aName.Replace("\"", "\"\"") + "\"";

      private static void Check(int aResult, sqlite3 aDataBase, string aWhat)
      {
         if (aResult != raw.SQLITE_OK)
         {
            string lMessage = raw.sqlite3_errmsg(aDataBase).utf8_to_string();
            raw.sqlite3_close_v2(aDataBase);
            throw new IOException($"GeoPackage {aWhat}: {lMessage}");
         }
      }

      private sqlite3_stmt Prepare(string aSQL, object?[] aArguments)
      {
         if (raw.sqlite3_prepare_v2(fDataBase, aSQL, out sqlite3_stmt lStatement) != raw.SQLITE_OK)
            throw new IOException($"GeoPackage: {raw.sqlite3_errmsg(fDataBase).utf8_to_string()} in {aSQL}");
         for (int i = 0; i < aArguments.Length; i++)
         {
            switch (aArguments[i])
            {
               case null:
                  raw.sqlite3_bind_null(lStatement, i + 1);
                  break;
               case byte[] lBytes:
                  raw.sqlite3_bind_blob(lStatement, i + 1, lBytes);
                  break;
               case int or long or short or byte or bool:
                  raw.sqlite3_bind_int64(lStatement, i + 1, Convert.ToInt64(aArguments[i], CultureInfo.InvariantCulture));
                  break;
               case double or float:
                  raw.sqlite3_bind_double(lStatement, i + 1, Convert.ToDouble(aArguments[i], CultureInfo.InvariantCulture));
                  break;
               case DateTime lDateTime:
                  raw.sqlite3_bind_text(lStatement, i + 1, lDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                  break;
               default:
                  raw.sqlite3_bind_text(lStatement, i + 1, Convert.ToString(aArguments[i], CultureInfo.InvariantCulture));
                  break;
            }
         }
         return lStatement;
      }

      /// <summary>Runs one statement with ? arguments.</summary>
      internal void Execute(string aSQL, params object?[] aArguments)
      {
         sqlite3_stmt lStatement = Prepare(aSQL, aArguments);
         try
         {
            int lResult = raw.sqlite3_step(lStatement);
            if (lResult != raw.SQLITE_DONE && lResult != raw.SQLITE_ROW)
               throw new IOException($"GeoPackage: {raw.sqlite3_errmsg(fDataBase).utf8_to_string()} in {aSQL}");
         }
         finally
         {
            raw.sqlite3_finalize(lStatement);
         }
      }

      /// <summary>The rows of a query with ? arguments.</summary>
      internal List<object?[]> Query(string aSQL, params object?[] aArguments)
      {
         List<object?[]> lRows = new List<object?[]>();
         sqlite3_stmt lStatement = Prepare(aSQL, aArguments);
         try
         {
            while (raw.sqlite3_step(lStatement) == raw.SQLITE_ROW)
            {
               object?[] lRow = new object?[raw.sqlite3_column_count(lStatement)];
               for (int i = 0; i < lRow.Length; i++)
               {
                  lRow[i] = raw.sqlite3_column_type(lStatement, i) switch
                  {
                     raw.SQLITE_INTEGER => raw.sqlite3_column_int64(lStatement, i),
                     raw.SQLITE_FLOAT => raw.sqlite3_column_double(lStatement, i),
                     raw.SQLITE_TEXT => raw.sqlite3_column_text(lStatement, i).utf8_to_string(),
                     raw.SQLITE_BLOB => raw.sqlite3_column_blob(lStatement, i).ToArray(),
                     _ => null
                  };
               }
               lRows.Add(lRow);
            }
         }
         finally
         {
            raw.sqlite3_finalize(lStatement);
         }
         return lRows;
      }
   }

   /// <summary>A feature table of a GeoPackage.</summary>
   internal class TGeoPackageLayer : Layer
   {
      private readonly TGeoPackageDataSource fDataSource;
      private readonly string fGeometryColumn;

      /// <summary>A layer on table aName; the fields of an existing table are read from it.</summary>
      public TGeoPackageLayer(TGeoPackageDataSource aDataSource, string aName, string aGeometryColumn, SpatialReference aSpatialReference) : base(aName, aSpatialReference, wkbGeometryType.wkbUnknown)
      {
         fDataSource = aDataSource;
         fGeometryColumn = aGeometryColumn;
         Dictionary<string, string> lComments = new Dictionary<string, string>();
         foreach (object?[] lRow in fDataSource.Query("SELECT column_name, description FROM gpkg_data_columns WHERE table_name = ?", aName))
         {
            if (lRow[0] is string lColumn && lRow[1] is string lDescription)
               lComments[lColumn] = lDescription;
         }
         foreach (object?[] lRow in fDataSource.Query($"PRAGMA table_info({TGeoPackageDataSource.Quote(aName)})"))
         {
            string lName = (string)lRow[1]!;
            if (Convert.ToInt64(lRow[5], CultureInfo.InvariantCulture) != 0 || lName == aGeometryColumn)
               continue;
            string lType = (Convert.ToString(lRow[2], CultureInfo.InvariantCulture) ?? "").ToUpperInvariant();
            FieldDefn lField = new FieldDefn(lName, lType switch
            {
               "INTEGER" => FieldType.OFTInteger64,
               "INT" or "MEDIUMINT" or "SMALLINT" or "TINYINT" or "BOOLEAN" => FieldType.OFTInteger,
               "REAL" or "DOUBLE" or "FLOAT" => FieldType.OFTReal,
               "DATE" => FieldType.OFTDate,
               "DATETIME" => FieldType.OFTDateTime,
               "BLOB" => FieldType.OFTBinary,
               _ => FieldType.OFTString
            });
            if (lType == "BOOLEAN")
               lField.SetSubType(FieldSubType.OFSTBoolean);
            else if (lType == "FLOAT")
               lField.SetSubType(FieldSubType.OFSTFloat32);
            if (lComments.TryGetValue(lName, out string? lComment))
               lField.SetComment(lComment);
            fDefn.Add(lField);
         }
      }

      public override long GetFeatureCount(int aForce) => Convert.ToInt64(fDataSource.Query($"SELECT COUNT(*) FROM {TGeoPackageDataSource.Quote(Name)}")[0][0], CultureInfo.InvariantCulture);

      protected override void OnCreateField(FieldDefn aField)
      {
         string lType = aField.Type switch
         {
            FieldType.OFTInteger => aField.SubType == FieldSubType.OFSTBoolean ? "BOOLEAN" : "MEDIUMINT",
            FieldType.OFTInteger64 => "INTEGER",
            FieldType.OFTReal => aField.SubType == FieldSubType.OFSTFloat32 ? "FLOAT" : "REAL",
            FieldType.OFTDate => "DATE",
            FieldType.OFTDateTime => "DATETIME",
            FieldType.OFTBinary => "BLOB",
            _ => "TEXT"
         };
         fDataSource.Execute($"ALTER TABLE {TGeoPackageDataSource.Quote(Name)} ADD COLUMN {TGeoPackageDataSource.Quote(aField.Name)} {lType}");
         if (aField.Comment != null)
            fDataSource.Execute("INSERT OR REPLACE INTO gpkg_data_columns (table_name, column_name, name, description) VALUES (?, ?, ?, ?)", Name, aField.Name, aField.Name, aField.Comment);
      }

      protected override void OnStartTransaction() => fDataSource.Execute("BEGIN");

      protected override void OnCommitTransaction() => fDataSource.Execute("COMMIT");

      /// <summary>Inserts the feature: its geometry as a GeoPackage blob in the layer's srs, its set fields.</summary>
      protected override void OnCreateFeature(Feature aFeature)
      {
         List<string> lColumns = new List<string> { TGeoPackageDataSource.Quote(fGeometryColumn) };
         List<object?> lValues = new List<object?>();
         Geometry? lGeometry = aFeature.GetGeometryRef();
         if (lGeometry != null)
         {
            int lSrsID = int.TryParse(fSpatialReference.GetAuthorityCode(null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lCode) ? lCode : 0;
            NetTopologySuite.Geometries.Geometry lNts = lGeometry.ToNts(new GeometryFactory(new PrecisionModel(), lSrsID));
            bool lHasZ = ((int)lGeometry.GetGeometryType() & unchecked((int)0x80000000)) != 0;
            lValues.Add(new GeoPackageGeoWriter { HandleOrdinates = lHasZ ? Ordinates.XYZ : Ordinates.XY }.Write(lNts));
         }
         else
            lValues.Add(null);
         for (int i = 0; i < fDefn.GetFieldCount(); i++)
         {
            lColumns.Add(TGeoPackageDataSource.Quote(fDefn.GetFieldDefn(i).Name));
            lValues.Add(aFeature.GetValue(i));
         }
         // The fid that SQLite assigns is not handed back. GDAL's CreateFeature sets the new
         // feature's FID.
         fDataSource.Execute($"INSERT INTO {TGeoPackageDataSource.Quote(Name)} ({string.Join(", ", lColumns)}) VALUES ({string.Join(", ", lColumns.Select(c => "?"))})", lValues.ToArray());
      }
   }
}
