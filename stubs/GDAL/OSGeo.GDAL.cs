// Stand-in for GDAL's OSGeo.GDAL: the members the suite's GDAL code calls (Gdal.AllRegister,
// Gdal.OpenEx for vector files, Dataset.GetLayer, Access, and the VSIF* file calls). OpenEx hands
// on to the OGR stand-in's GeoPackage and shapefile drivers; the VSIF* calls work on plain files
// (GDAL's /vsimem/ in-memory files need GDAL itself: a plain stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OSGeo.GDAL
{
   /// <summary>How a data set is opened.</summary>
   public enum Access
   {
      GA_ReadOnly = 0,
      GA_Update = 1
   }

   /// <summary>An opened vector data set: its layers.</summary>
   public class Dataset
   {
      private readonly OSGeo.OGR.DataSource fDataSource;

      internal Dataset(OSGeo.OGR.DataSource aDataSource)
      {
         fDataSource = aDataSource;
      }

      /// <summary>Layer aIndex, null when there is none.</summary>
      public OSGeo.OGR.Layer? GetLayer(int aIndex) => fDataSource.GetLayerByIndex(aIndex);
   }

   /// <summary>Driver registration, opening and GDAL's file calls.</summary>
   public static class Gdal
   {
      private static readonly Dictionary<long, FileStream> fFiles = new Dictionary<long, FileStream>();
      private static long fLastHandle = 0;

      /// <summary>The stand-in's drivers are always there.</summary>
      public static void AllRegister()
      {
      }

      /// <summary>
      /// Opens a GeoPackage or shapefile (by extension or content) for reading, or for update when
      /// flag 1 is set; null when it cannot be opened.
      /// </summary>
      public static Dataset? OpenEx(string aFileName, uint aOpenFlags, string[] aAllowedDrivers, string[] aOpenOptions, string[] aSiblingFiles)
      {
         OSGeo.OGR.Driver? lDriver = OSGeo.OGR.Ogr.DriverForFile(aFileName);
         OSGeo.OGR.DataSource? lDataSource = lDriver?.Open(aFileName, (int)(aOpenFlags & 1));
         return lDataSource == null ? null : new Dataset(lDataSource);
      }

      /// <summary>Opens a file ("r", "rb", "w", "wb", "a", "r+" …); IntPtr.Zero when that fails.</summary>
      public static IntPtr VSIFOpenL(string aFileName, string aAccess)
      {
         try
         {
            FileMode lMode = aAccess.StartsWith("w") ? FileMode.Create : (aAccess.StartsWith("a") ? FileMode.Append : FileMode.Open);
            FileAccess lAccess = aAccess.StartsWith("r") && !aAccess.Contains('+') ? FileAccess.Read : FileAccess.ReadWrite;
            if (lMode == FileMode.Append)
               lAccess = FileAccess.Write;
            FileStream lStream = new FileStream(aFileName, lMode, lAccess);
            long lHandle = Interlocked.Increment(ref fLastHandle);
            lock (fFiles)
               fFiles[lHandle] = lStream;
            return new IntPtr(lHandle);
         }
         catch (Exception)
         {
            return IntPtr.Zero;
         }
      }

      private static FileStream File(IntPtr aHandle)
      {
         lock (fFiles)
            return fFiles.TryGetValue(aHandle.ToInt64(), out FileStream? lStream) ? lStream : throw new ArgumentException("unknown VSI file handle");
      }

      /// <summary>Moves the position: aWhence 0 from the start, 1 from the position, 2 from the end. Returns 0.</summary>
      public static int VSIFSeekL(IntPtr aHandle, long aOffset, int aWhence)
      {
         File(aHandle).Seek(aOffset, aWhence == 2 ? SeekOrigin.End : (aWhence == 1 ? SeekOrigin.Current : SeekOrigin.Begin));
         return 0;
      }

      /// <summary>The position in the file.</summary>
      public static int VSIFTellL(IntPtr aHandle) => (int)File(aHandle).Position;

      /// <summary>Closes the file. Returns 0.</summary>
      public static int VSIFCloseL(IntPtr aHandle)
      {
         FileStream? lStream;
         lock (fFiles)
         {
            if (fFiles.Remove(aHandle.ToInt64(), out lStream))
               lStream.Dispose();
         }
         return 0;
      }
   }
}
