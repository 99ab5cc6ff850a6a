/*
 * Static helpers that open shapefiles through DotSpatial and copy their geometry into TWDGeometry
 * objects, with one part per sub-geometry and one point per coordinate carrying X, Y and Z.
 * ReadFirstGeometry converts only the first feature and ReadGeometries converts all of them.
 * ReadShapeFile walks every feature the same way but only reports whether the file opened. Other
 * helpers locate the .prj file beside a shapefile and name its coordinate system, and close a
 * coordinate ring by appending its first point.
 */
namespace SELLEVEX;

using DotSpatial.Data;
using DotSpatial.Projections;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.IO;

public class WorldShapeFile
{
    /// <summary>
    /// Path.ChangeExtension replaces the last extension, so "roads.shp" becomes "roads.prj", and a
    /// name with no extension just gets ".prj" added.
    /// </summary>
    public static string DeriveProjectionFileName(string aFileName)
    {
        // The projection file should always have the same name as the shape file. It should just have another extension.
        return Path.ChangeExtension(aFileName, ".prj");
    }

    public static string ReadEPSGFromProjectionFile(string aFileName)
    {
        // Read the data from file if it exists. It contains the coordinate system in esri wkt format,
        // so re-create a ProjectionInfo class from esri wkt format and return its name.
        if (File.Exists(aFileName))
        {
            ProjectionInfo projection = ProjectionInfo.Open(aFileName);
            // A WGS 84 geographic system is reported as the EPSG code string, and any other system
            // returns the ProjectionInfo Name as it stands.
            if (projection.GeographicInfo.Name == "GCS_WGS_1984")
            {
                return "EPSG:4326";
            }

            return projection.Name;
        }

        // A missing file gives null rather than an empty string.
        return null;
    }

    public static TWDGeometry ReadFirstGeometry(String aShapeFileName)
    {
        Shapefile shapeFile = Shapefile.OpenFile(aShapeFileName);
        if (shapeFile is not null)
        {
            Shapefile data = shapeFile;

            // Null comes back for a file with no features or for a first feature with no
            // geometries. Features after the first are ignored.
            if (data.Features.Count > 0)
            {
                var feature = data.Features[0];

                if (feature.Geometry.NumGeometries > 0)
                {
                    TWDGeometry result = new();

                    // A multi-geometry with three members, such as a MultiPolygon of three
                    // polygons, yields three parts, while a single polygon yields one.
                    for (int geometryIndex = 0; geometryIndex < feature.Geometry.NumGeometries; geometryIndex++)
                    {
                        TWDGeometryPart part = result.AddPart();

                        // For a polygon with holes, Coordinates lists the shell and hole points
                        // together, so they end up in the same part.
                        foreach (Coordinate coordinate in feature.Geometry.GetGeometryN(geometryIndex).Coordinates)
                        {
                            // For 2D data, Coordinate.Z is NaN, and that value is passed through
                            // unchanged.
                            part.AddPoint(coordinate.X, coordinate.Y, coordinate.Z);
                        }
                    }

                    return result;
                }

                return null;
            }

            return null;
        }

        return null;
    }

    public static List<TWDGeometry> ReadGeometries(String aShapeFileName)
    {
        Shapefile shapeFile = Shapefile.OpenFile(aShapeFileName);
        if (shapeFile is not null)
        {
            Shapefile data = shapeFile;

            List<TWDGeometry> result = new List<TWDGeometry>();

            // Every feature adds one entry, even one with no geometries, which gives a TWDGeometry
            // with no parts, so list positions match feature order.
            foreach (var feature in data.Features)
            {
                TWDGeometry geometry = new TWDGeometry();

                for (int geometryIndex = 0; geometryIndex < feature.Geometry.NumGeometries; geometryIndex++)
                {
                    TWDGeometryPart part = geometry.AddPart();

                    foreach (Coordinate coordinate in feature.Geometry.GetGeometryN(geometryIndex).Coordinates)
                    {
                        part.AddPoint(coordinate.X, coordinate.Y, coordinate.Z);
                    }
                }

                result.Add(geometry);
            }

            return result;
        }

        return null;
    }

    public static bool ReadShapeFile(String aShapeFileName, TWDDataTable aDataTable, bool aSkipCheckPoints = false)
    {
        bool success;

        // Open the shapefile and read the geometries.
        Shapefile shapeFile = Shapefile.OpenFile(aShapeFileName);
        if (shapeFile is not null)
        {
            Shapefile baseShapeFile = shapeFile;

            foreach (var feature in baseShapeFile.Features)
            {
                TWDGeometry geometry = new TWDGeometry();

                for (int geometryIndex = 0; geometryIndex < feature.Geometry.NumGeometries; geometryIndex++)
                {
                    TWDGeometryPart part = geometry.AddPart();

                    foreach (Coordinate coordinate in feature.Geometry.GetGeometryN(geometryIndex).Coordinates)
                    {
                        part.AddPoint(coordinate.X, coordinate.Y, coordinate.Z);
                    }
                }
            }
            // Success depends only on the file opening, whatever the features contain.
            success = true;
        }
        else
        {
            success = false;
        }

        return success;
    }

    /// <summary>
    /// The given list is changed in place, and the return value tells whether a point was added.
    /// </summary>
    public static bool ClosePolygon(List<Coordinate> aCoordinates)
    {
        // Lists with fewer than two points are left unchanged. Only X and Y are compared, so
        // [(0,0),(1,0),(1,1)] gains (0,0) and returns true, while [(0,0),(1,1),(0,0)] stays as it
        // is and returns false.
        if (aCoordinates.Count >= 2)
        {
            // Dataset may happen to have a missing closing point.
            if ((aCoordinates[0].X != aCoordinates[aCoordinates.Count - 1].X) ||
                (aCoordinates[0].Y != aCoordinates[aCoordinates.Count - 1].Y))
            {
                // The added point copies only X and Y of the first point, so any Z value is not
                // carried over.
                aCoordinates.Add(new Coordinate(aCoordinates[0].X, aCoordinates[0].Y));
                return true;
            }
            return false;
        }
        return false;
    }
}
