// Stand-in for WriteableBitmapEx's drawing extensions (namespace System.Windows.Media.Imaging), those
// that 006's DebugDrawing calls: GetBitmapContext, Clear, FillRectangle, DrawRectangle, DrawLine,
// DrawEllipseCentered, RotateFree and Blit. Plain drawing: no anti-aliasing, nearest-neighbour
// scaling and rotation; shapes overwrite pixels, Blit blends its source over the target.
namespace System.Windows.Media.Imaging
{
   /// <summary>Drawing on WriteableBitmaps of 32-bit premultiplied BGRA.</summary>
   public static class WriteableBitmapExtensions
   {
      /// <summary>Holds the bitmap's pixels until disposed, so several drawing calls share them.</summary>
      public static BitmapContext GetBitmapContext(this WriteableBitmap aBitmap)
      {
         return new BitmapContext(aBitmap);
      }

      /// <summary>Sets every pixel to aColor.</summary>
      public static void Clear(this WriteableBitmap aBitmap, Color aColor)
      {
         using (BitmapContext lContext = aBitmap.GetBitmapContext())
            Array.Fill(lContext.Pixels, ToPixel(aColor));
      }

      /// <summary>Fills the rectangle from (aX1, aY1) up to (aX2, aY2), clipped to the bitmap.</summary>
      public static void FillRectangle(this WriteableBitmap aBitmap, int aX1, int aY1, int aX2, int aY2, Color aColor)
      {
         using (BitmapContext lContext = aBitmap.GetBitmapContext())
         {
            int lPixel = ToPixel(aColor);
            int lLeft = Math.Max(0, Math.Min(aX1, aX2));
            int lRight = Math.Min(lContext.Width, Math.Max(aX1, aX2));
            int lTop = Math.Max(0, Math.Min(aY1, aY2));
            int lBottom = Math.Min(lContext.Height, Math.Max(aY1, aY2));
            for (int y = lTop; y < lBottom; y++)
               for (int x = lLeft; x < lRight; x++)
                  lContext.Pixels[y * lContext.Width + x] = lPixel;
         }
      }

      /// <summary>Draws the outline of the rectangle with corners (aX1, aY1) and (aX2, aY2).</summary>
      public static void DrawRectangle(this WriteableBitmap aBitmap, int aX1, int aY1, int aX2, int aY2, Color aColor)
      {
         using (BitmapContext lContext = aBitmap.GetBitmapContext())
         {
            int lPixel = ToPixel(aColor);
            Line(lContext, aX1, aY1, aX2, aY1, lPixel);
            Line(lContext, aX2, aY1, aX2, aY2, lPixel);
            Line(lContext, aX2, aY2, aX1, aY2, lPixel);
            Line(lContext, aX1, aY2, aX1, aY1, lPixel);
         }
      }

      /// <summary>Draws a one pixel line from (aX1, aY1) to (aX2, aY2).</summary>
      public static void DrawLine(this WriteableBitmap aBitmap, int aX1, int aY1, int aX2, int aY2, Color aColor)
      {
         using (BitmapContext lContext = aBitmap.GetBitmapContext())
            Line(lContext, aX1, aY1, aX2, aY2, ToPixel(aColor));
      }

      /// <summary>Draws the outline of the ellipse centred on (aXC, aYC) with radii aXR and aYR.</summary>
      public static void DrawEllipseCentered(this WriteableBitmap aBitmap, int aXC, int aYC, int aXR, int aYR, Color aColor)
      {
         using (BitmapContext lContext = aBitmap.GetBitmapContext())
         {
            int lPixel = ToPixel(aColor);
            int lSteps = 4 * (Math.Abs(aXR) + Math.Abs(aYR)) + 8;
            int lPrevX = aXC + aXR;
            int lPrevY = aYC;
            for (int i = 1; i <= lSteps; i++)
            {
               double lAngle = 2 * Math.PI * i / lSteps;
               int lX = aXC + (int)Math.Round(aXR * Math.Cos(lAngle));
               int lY = aYC + (int)Math.Round(aYR * Math.Sin(lAngle));
               Line(lContext, lPrevX, lPrevY, lX, lY, lPixel);
               lPrevX = lX;
               lPrevY = lY;
            }
         }
      }

      /// <summary>
      /// A new bitmap holding aBitmap turned aAngle degrees clockwise about its centre; aCrop keeps
      /// the size of aBitmap, otherwise the new bitmap holds all of the turned one.
      /// </summary>
      public static WriteableBitmap RotateFree(this WriteableBitmap aBitmap, double aAngle, bool aCrop = true)
      {
         double lRadians = aAngle * Math.PI / 180;
         double lCos = Math.Cos(lRadians);
         double lSin = Math.Sin(lRadians);
         int lWidth = aBitmap.PixelWidth;
         int lHeight = aBitmap.PixelHeight;
         int lNewWidth = aCrop ? lWidth : (int)Math.Ceiling(Math.Abs(lWidth * lCos) + Math.Abs(lHeight * lSin));
         int lNewHeight = aCrop ? lHeight : (int)Math.Ceiling(Math.Abs(lWidth * lSin) + Math.Abs(lHeight * lCos));
         WriteableBitmap lResult = BitmapFactory.New(lNewWidth, lNewHeight);
         using (BitmapContext lSource = aBitmap.GetBitmapContext())
         using (BitmapContext lTarget = lResult.GetBitmapContext())
         {
            double lSourceCX = lWidth / 2.0;
            double lSourceCY = lHeight / 2.0;
            double lTargetCX = lTarget.Width / 2.0;
            double lTargetCY = lTarget.Height / 2.0;
            for (int y = 0; y < lTarget.Height; y++)
               for (int x = 0; x < lTarget.Width; x++)
               {
                  // Each target pixel takes the source pixel that the turn brings onto it.
                  double lDX = x + 0.5 - lTargetCX;
                  double lDY = y + 0.5 - lTargetCY;
                  int lSX = (int)Math.Floor(lSourceCX + lDX * lCos + lDY * lSin);
                  int lSY = (int)Math.Floor(lSourceCY - lDX * lSin + lDY * lCos);
                  if (lSX >= 0 && lSX < lWidth && lSY >= 0 && lSY < lHeight)
                     lTarget.Pixels[y * lTarget.Width + x] = lSource.Pixels[lSY * lWidth + lSX];
               }
         }
         return lResult;
      }

      /// <summary>
      /// Copies aSourceRect of aSource onto aDestRect of aBitmap, scaled to fit and blended over the
      /// pixels there by the source's alpha.
      /// </summary>
      public static void Blit(this WriteableBitmap aBitmap, Rect aDestRect, WriteableBitmap aSource, Rect aSourceRect)
      {
         if (aDestRect.Width <= 0 || aDestRect.Height <= 0 || aSourceRect.Width <= 0 || aSourceRect.Height <= 0)
            return;
         using (BitmapContext lTarget = aBitmap.GetBitmapContext())
         using (BitmapContext lSource = aSource.GetBitmapContext())
         {
            double lScaleX = aSourceRect.Width / aDestRect.Width;
            double lScaleY = aSourceRect.Height / aDestRect.Height;
            int lLeft = Math.Max(0, (int)Math.Floor(aDestRect.X));
            int lTop = Math.Max(0, (int)Math.Floor(aDestRect.Y));
            int lRight = Math.Min(lTarget.Width, (int)Math.Ceiling(aDestRect.X + aDestRect.Width));
            int lBottom = Math.Min(lTarget.Height, (int)Math.Ceiling(aDestRect.Y + aDestRect.Height));
            for (int y = lTop; y < lBottom; y++)
               for (int x = lLeft; x < lRight; x++)
               {
                  int lSX = (int)Math.Floor(aSourceRect.X + (x - aDestRect.X) * lScaleX);
                  int lSY = (int)Math.Floor(aSourceRect.Y + (y - aDestRect.Y) * lScaleY);
                  if (lSX >= 0 && lSX < lSource.Width && lSY >= 0 && lSY < lSource.Height)
                  {
                     int lIndex = y * lTarget.Width + x;
                     lTarget.Pixels[lIndex] = BlendOver(lSource.Pixels[lSY * lSource.Width + lSX], lTarget.Pixels[lIndex]);
                  }
               }
         }
      }

      /// <summary>aColor as a premultiplied BGRA pixel.</summary>
      private static int ToPixel(Color aColor)
      {
         int lA = aColor.A;
         return (lA << 24) | ((aColor.R * lA / 255) << 16) | ((aColor.G * lA / 255) << 8) | (aColor.B * lA / 255);
      }

      /// <summary>Premultiplied aSource over aTarget.</summary>
      private static int BlendOver(int aSource, int aTarget)
      {
         int lInverse = 255 - ((aSource >> 24) & 0xFF);
         if (lInverse == 0)
            return aSource;
         int lResult = 0;
         for (int lShift = 0; lShift < 32; lShift += 8)
         {
            int lChannel = ((aSource >> lShift) & 0xFF) + ((aTarget >> lShift) & 0xFF) * lInverse / 255;
            lResult |= Math.Min(255, lChannel) << lShift;
         }
         return lResult;
      }

      /// <summary>A Bresenham line of aPixel, points outside the bitmap skipped.</summary>
      private static void Line(BitmapContext aContext, int aX1, int aY1, int aX2, int aY2, int aPixel)
      {
         int lDX = Math.Abs(aX2 - aX1);
         int lDY = -Math.Abs(aY2 - aY1);
         int lStepX = aX1 < aX2 ? 1 : -1;
         int lStepY = aY1 < aY2 ? 1 : -1;
         int lError = lDX + lDY;
         int lX = aX1;
         int lY = aY1;
         while (true)
         {
            if (lX >= 0 && lX < aContext.Width && lY >= 0 && lY < aContext.Height)
               aContext.Pixels[lY * aContext.Width + lX] = aPixel;
            if (lX == aX2 && lY == aY2)
               break;
            int lError2 = 2 * lError;
            if (lError2 >= lDY)
            {
               lError += lDY;
               lX += lStepX;
            }
            if (lError2 <= lDX)
            {
               lError += lDX;
               lY += lStepY;
            }
         }
      }
   }
}
