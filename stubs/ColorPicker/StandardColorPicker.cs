// Stand-in for the ColorPicker library's StandardColorPicker (namespace ColorPicker, xmlns
// clr-namespace:ColorPicker;assembly=ColorPicker): a plain picker, a swatch and one slider for each
// of the channels A, R, G and B, over the Color its callers read and set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ColorPicker.Models;

namespace ColorPicker
{
   /// <summary>A colour picker: a swatch of the colour and a slider per channel.</summary>
   public class StandardColorPicker : UserControl
   {
      private readonly Border fSwatch;
      private readonly Slider[] fSliders = new Slider[4];
      private bool fUpdating;

      public StandardColorPicker()
      {
         Color = new ColorState();
         StackPanel lPanel = new StackPanel();
         fSwatch = new Border { Height = 60, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8) };
         lPanel.Children.Add(fSwatch);
         string[] lNames = { "A", "R", "G", "B" };
         for (int i = 0; i < fSliders.Length; i++)
         {
            lPanel.Children.Add(new TextBlock { Text = lNames[i] });
            fSliders[i] = new Slider { Minimum = 0, Maximum = 255, SmallChange = 1, LargeChange = 16, IsSnapToTickEnabled = true, TickFrequency = 1 };
            fSliders[i].ValueChanged += (_, _) => SlidersToColor();
            lPanel.Children.Add(fSliders[i]);
         }
         Content = lPanel;
         Color.Changed += (_, _) => ColorToSliders();
         ColorToSliders();
      }

      /// <summary>The colour shown; its channels can be read and set one by one.</summary>
      public ColorState Color { get; }

      /// <summary>Moves the sliders and the swatch to the channels of Color.</summary>
      private void ColorToSliders()
      {
         if (fUpdating)
            return;
         fUpdating = true;
         fSliders[0].Value = Color.A;
         fSliders[1].Value = Color.RGB_R;
         fSliders[2].Value = Color.RGB_G;
         fSliders[3].Value = Color.RGB_B;
         fUpdating = false;
         ShowSwatch();
      }

      /// <summary>Sets the channels of Color from the sliders.</summary>
      private void SlidersToColor()
      {
         if (fUpdating)
            return;
         fUpdating = true;
         Color.A = fSliders[0].Value;
         Color.RGB_R = fSliders[1].Value;
         Color.RGB_G = fSliders[2].Value;
         Color.RGB_B = fSliders[3].Value;
         fUpdating = false;
         ShowSwatch();
      }

      /// <summary>Paints the swatch in the colour of the channels.</summary>
      private void ShowSwatch()
      {
         fSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Color.A, (byte)Color.RGB_R, (byte)Color.RGB_G, (byte)Color.RGB_B));
      }
   }
}
