// Stand-in for WriteableBitmapEx's BitmapFactory (namespace System.Windows.Media.Imaging): New, a
// real WPF WriteableBitmap of the asked size, 96 dpi, Pbgra32, all pixels transparent.
namespace System.Windows.Media.Imaging
{
   /// <summary>Makes bitmaps to draw on.</summary>
   public static class BitmapFactory
   {
      /// <summary>A transparent aPixelWidth x aPixelHeight bitmap (at least 1 x 1), 96 dpi, Pbgra32.</summary>
      public static WriteableBitmap New(int aPixelWidth, int aPixelHeight)
      {
         return new WriteableBitmap(Math.Max(1, aPixelWidth), Math.Max(1, aPixelHeight), 96, 96, PixelFormats.Pbgra32, null);
      }
   }
}
