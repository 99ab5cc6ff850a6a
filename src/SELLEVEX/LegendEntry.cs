/*
 * One legend row: a description, a brush colour and a Min/Max value range, with each setter
 * raising change notification through NotifyPropertyChangedBase. AlphaRGBPixel converts between
 * the brush and a TAlphaRGBPixel in both directions.
 */
using System.Windows.Media;
using System.Windows;

namespace SELLEVEX
{
    public class LegendEntry : NotifyPropertyChangedBase
    {
        private string fDescription;
        public string Description
        {
            get
            {
                return fDescription;
            }
            set
            {
                fDescription = value;
                // The name is passed as a literal, so it must be changed along with the property
                // name, or bindings will stop updating.
                NotifyPropertyChanged("Description");
            }
        }

        private SolidColorBrush fColor;
        public SolidColorBrush Color
        {
            get
            {
                return fColor;
            }
            set
            {
                fColor = value;
                NotifyPropertyChanged("Color");
            }
        }

        private double fMin;
        public double Min
        {
            get
            {
                return fMin;
            }
            set
            {
                fMin = value;
                NotifyPropertyChanged("Min");
            }
        }

        private double fMax;
        public double Max
        {
            get
            {
                return fMax;
            }
            set
            {
                fMax = value;
                NotifyPropertyChanged("Max");
            }
        }

        public TAlphaRGBPixel AlphaRGBPixel
        {
            get
            {
                // With no brush set, this returns channels 0, 0, 0 with alpha 255, using the same
                // order as the line below.
                if (Color == null)
                {
                    return new TAlphaRGBPixel(0, 0, 0, 255);
                }
                return new TAlphaRGBPixel(Color.Color.R, Color.Color.G, Color.Color.B, Color.Color.A);
            }
            set
            {
                // Each channel is cast to byte in an unchecked context, so a value of 256 becomes
                // 0. The change notification is raised for Color and not for AlphaRGBPixel.
                Color = new SolidColorBrush(new Color() { R = (byte)value.R, G = (byte)value.G, B = (byte)value.B, A = (byte)value.A });
            }
        }
    }
}
