// Stand-in for the ColorPicker library's colour model (namespace ColorPicker.Models): the colour a
// StandardColorPicker shows, as the channels its callers read and set (A, RGB_R, RGB_G, RGB_B,
// each 0..255 as a double).
using System;

namespace ColorPicker.Models
{
   /// <summary>The picker's colour as four channels 0..255; a change of any channel is told through Changed.</summary>
   public class ColorState
   {
      private double fA = 255;
      private double fR;
      private double fG;
      private double fB;

      /// <summary>Raised after any channel changed.</summary>
      public event EventHandler? Changed;

      /// <summary>Alpha, 0..255.</summary>
      public double A { get => fA; set => Set(ref fA, value); }
      /// <summary>Red, 0..255.</summary>
      public double RGB_R { get => fR; set => Set(ref fR, value); }
      /// <summary>Green, 0..255.</summary>
      public double RGB_G { get => fG; set => Set(ref fG, value); }
      /// <summary>Blue, 0..255.</summary>
      public double RGB_B { get => fB; set => Set(ref fB, value); }

      /// <summary>Clamps aValue to 0..255 and stores it in aField; tells Changed when it differs.</summary>
      private void Set(ref double aField, double aValue)
      {
         double lValue = Math.Clamp(aValue, 0, 255);
         if (lValue != aField)
         {
            aField = lValue;
            Changed?.Invoke(this, EventArgs.Empty);
         }
      }
   }
}
