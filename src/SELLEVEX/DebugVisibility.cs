/*
 * Provides a WPF attached property that hides elements: assigning it any value other than the null
 * default, true or false, runs a callback that collapses the element if it is a FrameworkElement.
 * Debug and Release hold fixed Visibility values.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELLEVEX
{
   public static class DebugVisibility
   {
      public static readonly Visibility Debug = Visibility.Collapsed;
      public static readonly Visibility Release = Visibility.Visible;

      public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("Debug", typeof(bool?), typeof(DebugVisibility),

            new PropertyMetadata(null, new PropertyChangedCallback(IsVisibleChangedCallback)));

      private static void IsVisibleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         if (d is FrameworkElement lElement) lElement.Visibility = Visibility.Collapsed;
      }
   }
}
