/*
 * Wraps a GDAL/OGR vector data source: it opens or creates a file with a driver taken from the
 * extension, and opens or creates named layers as GDALDataLayer objects. GDAL is registered once
 * in the static constructor before any of these calls run. Each factory returns null instead of a
 * wrapper when GDAL hands back no object.
 */
using System;
using System.Collections.Generic;
using MaxRev.Gdal.Core;
using NetTopologySuite.Geometries;
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;

namespace SELLEVEX
{
	public class GDALDataSource
	{
		public readonly DataSource DataSource;

		public GDALDataSource(DataSource aDataSource)
		{
			DataSource = aDataSource;
		}

		/// <summary>
		/// Runs once before first use, so drivers are registered before Ogr.GetDriverByName is
		/// called.
		/// </summary>
		static GDALDataSource()
		{
			GdalBase.ConfigureAll();
			Gdal.AllRegister();
			Ogr.RegisterAll();
		}

		public static GDALDataSource Open(string aFileName, OSGeo.GDAL.Access aAccess = OSGeo.GDAL.Access.GA_ReadOnly, string aDriver = null)
		{
			// Only .shp and .gpkg, in any letter case, get a driver by default. Other extensions
			// need aDriver, or null is returned.
			if (string.IsNullOrEmpty(aDriver))
			{
				string ext = System.IO.Path.GetExtension(aFileName);
				if (ext.Equals(".shp", StringComparison.OrdinalIgnoreCase))
					aDriver = "ESRI Shapefile";
				else if (ext.Equals(".gpkg", StringComparison.OrdinalIgnoreCase))
					aDriver = "GPKG";
			}
			if (!string.IsNullOrEmpty(aDriver))
			{
				Driver driver = Ogr.GetDriverByName(aDriver); //ESRI Shapefile for .shp 
				DataSource dataSource = driver.Open(aFileName, (int)aAccess); //update enabled when 1
				return dataSource == null ? null : new GDALDataSource(dataSource);
			}
			return null;
		}

		public static GDALDataSource Create(string aFileName, string aDriver = null, List<string> aMetaData = null)
		{
			if (string.IsNullOrEmpty(aDriver))
			{
				string ext = System.IO.Path.GetExtension(aFileName);
				if (ext.Equals(".shp", StringComparison.OrdinalIgnoreCase))
					aDriver = "ESRI Shapefile";
				else if (ext.Equals(".gpkg", StringComparison.OrdinalIgnoreCase))
					aDriver = "GPKG";
			}
			if (!string.IsNullOrEmpty(aDriver))
			{
				Driver driver = Ogr.GetDriverByName(aDriver); //ESRI Shapefile for .shp 
				DataSource dataSource = driver.CreateDataSource(aFileName, aMetaData == null ? Array.Empty<string>() : aMetaData.ToArray());
				return dataSource == null ? null : new GDALDataSource(dataSource);
			}
			return null;
		}

		public GDALDataLayer OpenLayer(string aName)
		{
			OSGeo.OGR.Layer layer = DataSource.GetLayerByName(aName);
			return layer == null ? null : new GDALDataLayer(layer);
		}

		public GDALDataLayer OpenLayer(int aIndex)
		{
			OSGeo.OGR.Layer layer = DataSource.GetLayerByIndex(aIndex);
			return layer == null ? null : new GDALDataLayer(layer);
		}

		/// <summary>
		/// The EPSG code defaults to 28992. A description is passed as a DESCRIPTION= creation
		/// option, and an empty one passes no options.
		/// </summary>
		public GDALDataLayer CreateLayer(string aName, wkbGeometryType aCreateGeometryType = wkbGeometryType.wkbPolygon, int aEPSG = 28992, string aDescription = null)
		{
			SpatialReference spatialReference = new SpatialReference("");
			spatialReference.ImportFromEPSG(aEPSG);
			OSGeo.OGR.Layer layer = DataSource.CreateLayer(aName, spatialReference, aCreateGeometryType, string.IsNullOrEmpty(aDescription) ? Array.Empty<string>() : new string[] { "DESCRIPTION=" + aDescription });
			return layer == null ? null : new GDALDataLayer(layer);
		}

		public GDALDataLayer OpenOrCreateLayer(string aName, wkbGeometryType aCreateGeometryType = wkbGeometryType.wkbPolygon, int aEPSG = 28992)
		{
			// A layer created here never gets a description.
			return OpenLayer(aName) ?? CreateLayer(aName, aCreateGeometryType, aEPSG);
		}
	}
}
