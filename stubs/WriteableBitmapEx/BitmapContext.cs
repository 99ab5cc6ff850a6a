// Stand-in for WriteableBitmapEx's BitmapContext (namespace System.Windows.Media.Imaging): the pixels
// of a WriteableBitmap held while drawing on it, as 32-bit premultiplied BGRA values. Contexts of one
// bitmap nest: the pixels are read at the first and written back when the last is disposed.
using System.Collections.Generic;

namespace System.Windows.Media.Imaging
{
   /// <summary>The pixels of a bitmap while it is drawn on; dispose to write them back.</summary>
   public sealed class BitmapContext : IDisposable
   {
      private static readonly Dictionary<WriteableBitmap, (int[] Pixels, int Count)> fOpen = new Dictionary<WriteableBitmap, (int[] Pixels, int Count)>();

      private readonly WriteableBitmap fBitmap;
      private bool fDisposed;

      /// <summary>Opens (or joins the open) context of aBitmap.</summary>
      public BitmapContext(WriteableBitmap aBitmap)
      {
         fBitmap = aBitmap;
         Width = aBitmap.PixelWidth;
         Height = aBitmap.PixelHeight;
         lock (fOpen)
         {
            if (fOpen.TryGetValue(aBitmap, out var lOpen))
            {
               Pixels = lOpen.Pixels;
               fOpen[aBitmap] = (lOpen.Pixels, lOpen.Count + 1);
            }
            else
            {
               Pixels = new int[Width * Height];
               aBitmap.CopyPixels(Pixels, Width * 4, 0);
               fOpen[aBitmap] = (Pixels, 1);
            }
         }
      }

      /// <summary>The pixels, row by row, premultiplied BGRA (0xAARRGGBB).</summary>
      public int[] Pixels { get; }
      public int Width { get; }
      public int Height { get; }

      /// <summary>Leaves the context; the last one out writes the pixels back into the bitmap.</summary>
      public void Dispose()
      {
         if (fDisposed)
            return;
         fDisposed = true;
         bool lLast;
         lock (fOpen)
         {
            var lOpen = fOpen[fBitmap];
            lLast = lOpen.Count == 1;
            if (lLast)
               fOpen.Remove(fBitmap);
            else
               fOpen[fBitmap] = (lOpen.Pixels, lOpen.Count - 1);
         }
         if (lLast)
            fBitmap.WritePixels(new Int32Rect(0, 0, Width, Height), Pixels, Width * 4, 0);
      }
   }
}
