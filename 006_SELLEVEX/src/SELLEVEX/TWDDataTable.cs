using System;
using System.Data;

namespace SELLEVEX
{
    /// <summary>
    /// A collection of a bin as a DataTable. This file holds only what the geo classes call
    /// (the type, for WorldShapeFile.ReadShapeFile, and SchemaTypeToColumnType, for
    /// GeoPackageReader); the full class comes with the data table work and replaces it.
    /// </summary>
    public class TWDDataTable : DataTable
    {
        /// <summary>
        /// The column type of a field: double, float, int, long, uint, ulong, bool, string, Guid,
        /// byte[] for "bytes", TWDGeometry for "complex:geometry", TWDComplexValue for another
        /// complex type and string for an unknown type.
        /// </summary>
        public static Type SchemaTypeToColumnType(TWDSchemaEntry aSchemaEntry)
        {
            string lType = (aSchemaEntry.type ?? "").ToLowerInvariant();
            return lType switch
            {
                "double" => typeof(double),
                "single" or "float" => typeof(float),
                "int32" => typeof(int),
                "int64" => typeof(long),
                "uint32" => typeof(uint),
                "uint64" => typeof(ulong),
                "bool" => typeof(bool),
                "string" => typeof(string),
                "guid" => typeof(Guid),
                "bytes" => typeof(byte[]),
                "complex:geometry" => typeof(TWDGeometry),
                _ => lType.StartsWith("complex:") ? typeof(TWDComplexValue) : typeof(string)
            };
        }
    }
}
