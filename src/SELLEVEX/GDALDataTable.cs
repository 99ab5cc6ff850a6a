/*
 * Writes a DataTable into a GDAL vector layer: it chooses a geometry type, opens or creates the
 * destination file and layer, maps columns to OGR fields, then writes one feature per row inside a
 * single transaction. It also resolves the gdal_native library for direct P/Invoke and reads whole
 * GDAL virtual files, including in-memory /vsimem/ paths, into byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NetTopologySuite.Geometries;
using OSGeo.GDAL;
using OSGeo.OGR;

/// <summary>
/// Links a source column to its OGR field index and type in the destination layer.
/// </summary>
public class FieldConversion
{
	public DataColumn DataColumn;
	public int FieldIndex;
	public FieldType FieldType;
}

public class GDALDataTable
{
	[DllImport("gdal_native")] public static extern UIntPtr VSIFReadL(IntPtr pvBuffer, UIntPtr nSize, UIntPtr nCount, IntPtr fp);

	public static void ConvertFromDataTable(DataTable aDataTable, string aBinName, string aCollectionName, string aDestinationPath, int aDestinationEPSG, bool aDispose, SELLEVEX.GeometryFormat aOverrideDestinationGeometryFormat = SELLEVEX.GeometryFormat.None, int aMaxCount = int.MaxValue, Dictionary<string, SELLEVEX.TWDSchemaEntry> aSchema = null, Action<int> aProgress = null)
	{
		SELLEVEX.TWDSchemaEntry schema;
		int shpIndex = -1, xIndex = -1, yIndex = -1;
		// Collections with line geometry become multi-linestring layers and all others
		// multipolygon, unless the point rule below applies.
		wkbGeometryType geometryType = SELLEVEX.TWDGeometry.HasLineGeometry(aCollectionName) ? wkbGeometryType.wkbMultiLineString : wkbGeometryType.wkbMultiPolygon;
		if (aDataTable.Columns.Contains("SHAPE"))
			shpIndex = aDataTable.Columns.IndexOf("SHAPE");
		// Without a SHAPE column, or when Point is forced, rows become points from X/Y, or
		// X_CENTROID/Y_CENTROID when X is absent. If neither exists the indexes stay -1 and
		// features get no geometry.
		if (shpIndex == -1 || aOverrideDestinationGeometryFormat == SELLEVEX.GeometryFormat.Point)
		{
			if (aDataTable.Columns.Contains("X") || aDataTable.Columns.Contains("X_CENTROID"))
			{
				xIndex = aDataTable.Columns.IndexOf("X");
				if (xIndex >= 0)
					yIndex = aDataTable.Columns.IndexOf("Y");
				else
				{
					xIndex = aDataTable.Columns.IndexOf("X_CENTROID");
					yIndex = aDataTable.Columns.IndexOf("Y_CENTROID");
				}
			}
			geometryType = wkbGeometryType.wkbPoint;
		}

		// Layer name joins bin and collection, e.g. "bin/roads".
		string collectionAccess = aBinName + "/" + aCollectionName;
		SELLEVEX.GDALDataLayer collection = null;
		SELLEVEX.GDALDataSource dataSource = null;
		// An existing file is opened for update so new layers are added next to the present ones.
		if (Path.Exists(aDestinationPath))
			dataSource = SELLEVEX.GDALDataSource.Open(aDestinationPath, OSGeo.GDAL.Access.GA_Update);
		if (dataSource == null)
			dataSource = SELLEVEX.GDALDataSource.Create(aDestinationPath);
		if (dataSource != null)
			collection = dataSource.OpenLayer(collectionAccess);
		// A new layer records the source row count in its description. An existing layer keeps its
		// geometry type and EPSG, and a mismatch with aDestinationEPSG is only logged at
		// debug-warning level.
		if (collection == null)
			collection = dataSource.CreateLayer(collectionAccess, geometryType, aDestinationEPSG, $"ORIGINAL_RECORD_COUNT:{aDataTable.Rows.Count}");
		else
			SELLEVEX.Log.WriteLn("using existing destination epsg " + collection.EPSG, collection.EPSG == ("EPSG:" + aDestinationEPSG) ? SELLEVEX.LogLevel.llSuccess : SELLEVEX.LogLevel.llDebugWarning);
		//we are using layer geometry definition for non ambiguous
		//GDAL: we shall not mix geometries
		//besides, GeoPackage does not shere this freedom with us (surprisingly)
		List<FieldConversion> fieldConversions = new List<FieldConversion>();

		int fieldIndex = 0;
		foreach (object oc in aDataTable.Columns)
		{
			if (oc is DataColumn dc && dc.ColumnName.Length > 0)
			{
				if (dc.ColumnName != "SHAPE")
				{
					FieldType fieldType = FieldType.OFTNull;
					FieldSubType fieldSubType = FieldSubType.OFSTNone;
					// Type map: Guid becomes String/UUID, string becomes String, double becomes
					// Real, float becomes Real/Float32, int and uint become Integer, Int64 and
					// UInt64 become Integer64, bool becomes Integer/Boolean. Other column types
					// are logged and skipped.
					if (dc.DataType == typeof(Guid))
					{
						fieldType = FieldType.OFTString;
						fieldSubType = FieldSubType.OFSTUUID;
					}
					else if (dc.DataType == typeof(string))
						fieldType = FieldType.OFTString;
					else if (dc.DataType == typeof(double))
						fieldType = FieldType.OFTReal;
					else if (dc.DataType == typeof(float))
					{
						fieldType = FieldType.OFTReal;
						fieldSubType = FieldSubType.OFSTFloat32;
					}
					else if (dc.DataType == typeof(int))
						fieldType = FieldType.OFTInteger;
					else if (dc.DataType == typeof(uint))
						fieldType = FieldType.OFTInteger;
					else if (dc.DataType == typeof(UInt64))
						fieldType = FieldType.OFTInteger64;
					else if (dc.DataType == typeof(Int64))
						fieldType = FieldType.OFTInteger64;
					else if (dc.DataType == typeof(bool))
					{
						fieldType = FieldType.OFTInteger;
						fieldSubType = FieldSubType.OFSTBoolean;
					}
					if (fieldType != FieldType.OFTNull)
					{
						// The second argument 1 asks for an exact name match.
						int fdi = collection.Layer.FindFieldIndex(dc.ColumnName, 1);
						if (fdi == -1)
						{
							string title = dc.ColumnName;
							FieldDefn defn = new FieldDefn(title, fieldType);
							defn.SetSubType(fieldSubType);
							// A schema entry is stored as the field comment in compact JSON with
							// key, type, options and name.
							if (aSchema?.TryGetValue(title, out schema) == true)
								defn.SetComment(new Newtonsoft.Json.Linq.JObject { { "key", schema.key }, { "type", schema.type }, { "options", schema.options }, { "name", schema.name } }.ToString(Newtonsoft.Json.Formatting.None));
							collection.Layer.CreateField(defn, 1);
							// The index is looked up again after creation, since the driver sets
							// the final position.
							fieldConversions.Add(new FieldConversion { DataColumn = dc, FieldIndex = collection.Layer.FindFieldIndex(title, 1), FieldType = fieldType });
							fieldIndex++;
						}
						else
						{
							FieldType existingFieldType = collection.Layer.GetLayerDefn().GetFieldDefn(fdi).GetFieldType();
							// An existing field is reused only when its type matches; otherwise
							// the column is left out of every feature.
							if (existingFieldType == fieldType)
								fieldConversions.Add(new FieldConversion { DataColumn = dc, FieldIndex = fdi, FieldType = fieldType }); //reuse
							else
								SELLEVEX.Log.WriteLn($"existing field type mismatch ({dc.ColumnName}) source type: {dc.DataType.GetType().Name}: existing {existingFieldType} != new {fieldType}", SELLEVEX.LogLevel.llWarning);
						}
					}
					else
						SELLEVEX.Log.WriteLn("unsupported field (" + dc.ColumnName + ") type: " + dc.DataType.GetType().Name, SELLEVEX.LogLevel.llWarning);
				}
			}
		}

		FeatureDefn layerDefn = collection.Layer.GetLayerDefn();
		int importCount = 0;
		// All features go into one transaction, committed after the loop.
		collection.Layer.StartTransaction();
		foreach (object or in aDataTable.Rows)
		{
			if (or is DataRow row)
			{
				Feature feature = new Feature(layerDefn);
				if (geometryType == wkbGeometryType.wkbPoint || geometryType == wkbGeometryType.wkbPoint25D)
				{
					// If the X/Y values are not doubles, the exception is swallowed and the row is
					// still written without geometry.
					try
					{
						if (xIndex >= 0 && yIndex >= 0)
							SELLEVEX.GDALDataLayer.WDGeometry2Geom((double)row.ItemArray[xIndex], (double)row.ItemArray[yIndex], double.NaN, wkbGeometryType.wkbPoint, feature);
					}
					catch
					{
					}
				}
				else if (!row.IsNull(shpIndex))
					// A loaded collection holds its geometry as JSON text.
					SELLEVEX.GDALDataLayer.WDGeometry2Geom(row.ItemArray[shpIndex] is string shapeText ? new SELLEVEX.TWDGeometry(shapeText) : (SELLEVEX.TWDGeometry)row.ItemArray[shpIndex], geometryType, feature);
				foreach (FieldConversion fc in fieldConversions)
				{
					// Values are matched by their runtime type, not by the column's type, and
					// DBNull or an unmatched type writes a null field.
					object v = row[fc.DataColumn];
					if (v != null)
					{
						switch (v)
						{
							case Guid:
								Guid guidValue = (Guid)v;
								feature.SetField(fc.FieldIndex, guidValue.ToString());
								break;
							case string _:
								feature.SetField(fc.FieldIndex, (string)v);
								break;
							case double:
								double dbl = (double)v;
								feature.SetField(fc.FieldIndex, dbl);
								break;
							case float:
								float flt = (float)v;
								feature.SetField(fc.FieldIndex, flt);
								break;
							case int:
								int intValue = (int)v;
								feature.SetField(fc.FieldIndex, intValue);
								break;
							case uint unsigned:
								feature.SetField(fc.FieldIndex, (int)unsigned);
								break;
							case ulong:
								ulong ulValue = (ulong)v;
								feature.SetFieldInteger64(fc.FieldIndex, (long)ulValue);
								break;
							case long:
								long longValue = (long)v;
								feature.SetFieldInteger64(fc.FieldIndex, longValue);
								break;
							case DBNull:
								feature.SetFieldNull(fc.FieldIndex);
								break;
							default:
								feature.SetFieldNull(fc.FieldIndex);
								break;
						}
					}
					else
						feature.SetFieldNull(fc.FieldIndex);
				}
				collection.Layer.CreateFeature(feature);
				// Stops once aMaxCount features exist; aMaxCount 1 writes exactly one feature.
				if (++importCount >= aMaxCount)
					break;
				aProgress?.Invoke(importCount);
			}
		}
		collection.Layer.CommitTransaction();
		// Without aDispose the data source is left open.
		if (aDispose)
		{
			dataSource.DataSource.Close();
			dataSource.DataSource.Dispose();
		}
	}

	/// <summary>
	/// Builds a unique in-memory GDAL path from a new Guid each call, e.g. for use with
	/// GetBytesFromVSIPath.
	/// </summary>
	public static string TempVSIPath(string aExt) => $"/vsimem/{Guid.NewGuid():X}{aExt}";

	static GDALDataTable()
	{
		// Only "gdal_native" is resolved here: gdal.dll on Windows and libgdal.so.38 on Linux,
		// with other platforms throwing. Other names return IntPtr.Zero, which leaves them to
		// default resolution.
		NativeLibrary.SetDllImportResolver(typeof(GDALDataTable).Assembly, (string name, Assembly assembly, DllImportSearchPath? path) =>
		{
			if (name != "gdal_native")
				return IntPtr.Zero;
			string libName;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				libName = "gdal.dll";
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				libName = "libgdal.so.38";
			else
				throw new PlatformNotSupportedException();
			return NativeLibrary.Load(libName, assembly, path);
		});
	}

	/// <summary>
	/// Reads exactly size bytes through an unmanaged buffer and throws on a short read. The buffer
	/// is freed in finally on both paths.
	/// </summary>
	public static byte[] VSFReadLM(IntPtr fp, int size)
	{
		IntPtr unm = Marshal.AllocHGlobal(size);
		try
		{
			// Item size 1 and count size make the return value a byte count that can be compared
			// to size.
			ulong u = (ulong)VSIFReadL(unm, (UIntPtr)1, (UIntPtr)size, fp);
			if ((long)u != size)
				throw new Exception($"VSIFReadL read {u} bytes, expected {size}");
			byte[] b = new byte[size];
			Marshal.Copy(unm, b, 0, size);
			return b;
		}
		finally
		{
			Marshal.FreeHGlobal(unm);
		}
	}

	public static byte[] GetBytesFromVSIPath(string aVSIPath)
	{
		IntPtr fp = Gdal.VSIFOpenL(aVSIPath, "rb");
		Gdal.VSIFSeekL(fp, 0, 2); //EOF = 2 ; given VSIFTellL does not seek to the end
		// After seeking to the end, the position equals the file length.
		int size = Gdal.VSIFTellL(fp);
		Gdal.VSIFSeekL(fp, 0, 0); //seek back to 0
		byte[] rv = VSFReadLM(fp, size);
		Gdal.VSIFCloseL(fp);

		return rv;
	}
}
