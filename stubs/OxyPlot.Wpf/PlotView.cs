// Stand-in for OxyPlot.Wpf's PlotView (xmlns http://oxyplot.org/wpf): the control its callers bind a
// PlotModel (OxyPlot.Core) to through Model. A plain view: it holds the model and shows its title in
// a frame, but does not render the axes and series.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using OxyPlot;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
   /// <summary>A view of a PlotModel; plain: it frames the model's title only.</summary>
   public class PlotView : Control
   {
      /// <summary>The dependency property behind Model.</summary>
      public static readonly DependencyProperty ModelProperty =
         DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

      /// <summary>The plot model shown.</summary>
      public PlotModel? Model
      {
         get => (PlotModel?)GetValue(ModelProperty);
         set => SetValue(ModelProperty, value);
      }

      /// <summary>Draws a frame and the model's title in its top left corner.</summary>
      protected override void OnRender(DrawingContext aContext)
      {
         base.OnRender(aContext);
         Rect lFrame = new Rect(0, 0, ActualWidth, ActualHeight);
         aContext.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), lFrame);
         string? lTitle = Model?.Title;
         if (!string.IsNullOrEmpty(lTitle))
         {
            FormattedText lText = new FormattedText(lTitle, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               new Typeface("Segoe UI"), 12, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            aContext.DrawText(lText, new Point(4, 4));
         }
      }
   }
}
