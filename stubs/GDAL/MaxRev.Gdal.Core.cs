// Stand-in for MaxRev.Gdal.Core: GdalBase.ConfigureAll, which the real package uses to find and
// set up GDAL's native libraries. The stand-in has no native libraries, so there is nothing to
// set up: a plain stand-in.
namespace MaxRev.Gdal.Core
{
   /// <summary>Set-up of the GDAL stand-in.</summary>
   public static class GdalBase
   {
      /// <summary>Nothing to configure: the stand-in's drivers need no native libraries.</summary>
      public static void ConfigureAll()
      {
      }
   }
}
